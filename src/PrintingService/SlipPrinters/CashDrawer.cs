/*
 * Opens a cash drawer by writing the five pulse bytes to a printer as one raw spooler job, through
 * the Win32 winspool functions declared below. OpenCashDrawer calls these functions in the order
 * the spooler needs: open the printer, start a document, start a page, write, end the page, end
 * the document. Once the open has succeeded, the handle is closed in every case. Any step that
 * reports failure throws at once, so the steps after it are skipped.
 */
using System;
using System.Runtime.InteropServices;

namespace PrintingService.SlipPrinters
{
    /// <summary>
    /// Opens the cash drawer behind a printer by sending it the drawer-kick pulse as one raw job
    /// through the Windows spooler.
    /// </summary>
    public static class CashDrawer
    {
        #region Fields
        // ESC p 0 25 250: pulse pin 2 for 50 ms on, 500 ms off.
        private static readonly byte[] mPulse = { 27, 112, 0, 25, 250 };
        #endregion

        #region Spooler
        /// <summary>
        /// Matches the Win32 DOC_INFO_1 layout that level 1 of StartDocPrinter reads, so the order
        /// of the fields must not change. The "RAW" data type passes the bytes to the printer
        /// unrendered, and a null output file sends the job to the printer's port.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi )]
        private class DocInfo
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        /// <summary>
        /// The ANSI entry point is named outright because ExactSpelling stops the runtime from
        /// adding the A suffix by itself.
        /// </summary>
        [DllImport( "winspool.Drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, ExactSpelling = true )]
        private static extern bool OpenPrinter( string pPrinterName, out IntPtr pPrinter, IntPtr pDefault );

        [DllImport( "winspool.Drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, ExactSpelling = true )]
        private static extern bool StartDocPrinter( IntPtr pPrinter, int pLevel, [In] DocInfo pDocInfo );

        /// <summary>
        /// These spooler calls take no strings, so they have no A or W forms and need no entry
        /// point.
        /// </summary>
        [DllImport( "winspool.Drv", ExactSpelling = true )]
        private static extern bool StartPagePrinter( IntPtr pPrinter );

        [DllImport( "winspool.Drv", ExactSpelling = true )]
        private static extern bool WritePrinter( IntPtr pPrinter, byte[] pBytes, int pCount, out int pWritten );

        [DllImport( "winspool.Drv", ExactSpelling = true )]
        private static extern bool EndPagePrinter( IntPtr pPrinter );

        [DllImport( "winspool.Drv", ExactSpelling = true )]
        private static extern bool EndDocPrinter( IntPtr pPrinter );

        [DllImport( "winspool.Drv", ExactSpelling = true )]
        private static extern bool ClosePrinter( IntPtr pPrinter );
        #endregion

        #region Public Methods
        /// <summary>
        /// If OpenPrinter fails, Check throws before the try block is entered, so ClosePrinter is
        /// only ever called on a handle that was actually opened.
        /// </summary>
        public static void OpenCashDrawer( string pPrinterName )
        {
            IntPtr _Printer;
            Check( OpenPrinter( pPrinterName, out _Printer, IntPtr.Zero ), "OpenPrinter", pPrinterName );
            try
            {
                int _Written;
                Check( StartDocPrinter( _Printer, 1, new DocInfo() { pDocName = "Cash drawer", pDataType = "RAW" } ), "StartDocPrinter", pPrinterName );
                Check( StartPagePrinter( _Printer ), "StartPagePrinter", pPrinterName );
                // WritePrinter can succeed yet accept fewer bytes than it was given, so a short
                // write also counts as a failure.
                Check( WritePrinter( _Printer, mPulse, mPulse.Length, out _Written ) && _Written == mPulse.Length, "WritePrinter", pPrinterName );
                Check( EndPagePrinter( _Printer ), "EndPagePrinter", pPrinterName );
                Check( EndDocPrinter( _Printer ), "EndDocPrinter", pPrinterName );
            }
            finally
            {
                ClosePrinter( _Printer );
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The message names both the printer and the step, for example "Could not open the cash
        /// drawer of printer 'Drawer': WritePrinter failed".
        /// </summary>
        private static void Check( bool pSucceeded, string pStep, string pPrinterName )
        {
            if( !pSucceeded )
            {
                throw new Exception( "Could not open the cash drawer of printer '" + pPrinterName + "': " + pStep + " failed" );
            }
        }
        #endregion
    }
}
