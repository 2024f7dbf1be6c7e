/* Stand-in for the Windows spooler's raw calls (winspool.drv) under Mono: only the functions that
   CashDrawer calls, each raw job handed on to CUPS. src/App.config maps winspool.Drv to this library. */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *pDocName; char *pOutputFile; char *pDatatype; } DOC_INFO_1A;
typedef struct { char *name; int job; } printer;

int OpenPrinterA( const char *pName, void **pHandle, void *pDefault )
{
    cups_dest_t *dest = ( pName && *pName ) ? cupsGetNamedDest( CUPS_HTTP_DEFAULT, pName, NULL ) : NULL;
    if( !dest )
        return 0;
    cupsFreeDests( 1, dest );
    printer *p = calloc( 1, sizeof *p );
    p->name = strdup( pName );
    *pHandle = p;
    return 1;
}

int StartDocPrinterA( printer *pPrinter, int pLevel, DOC_INFO_1A *pInfo )
{
    const char *title = pInfo && pInfo->pDocName ? pInfo->pDocName : "raw";
    pPrinter->job = cupsCreateJob( CUPS_HTTP_DEFAULT, pPrinter->name, title, 0, NULL );
    if( !pPrinter->job || cupsStartDocument( CUPS_HTTP_DEFAULT, pPrinter->name, pPrinter->job, title, CUPS_FORMAT_RAW, 1 ) != HTTP_STATUS_CONTINUE )
        return 0;
    return pPrinter->job;
}

int WritePrinter( printer *pPrinter, const char *pBytes, int pCount, int *pWritten )
{
    if( cupsWriteRequestData( CUPS_HTTP_DEFAULT, pBytes, pCount ) != HTTP_STATUS_CONTINUE )
        return 0;
    *pWritten = pCount;
    return 1;
}

int EndDocPrinter( printer *pPrinter )
{
    return cupsFinishDocument( CUPS_HTTP_DEFAULT, pPrinter->name ) == IPP_STATUS_OK;
}

int StartPagePrinter( printer *pPrinter ) { return 1; }
int EndPagePrinter( printer *pPrinter ) { return 1; }

int ClosePrinter( printer *pPrinter )
{
    free( pPrinter->name );
    free( pPrinter );
    return 1;
}
