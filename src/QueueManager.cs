/*
 * Fetches pending print jobs for a venue from the web API, carries them out on this machine and
 * reports each job's outcome back. PrintSlips runs DoAllSlips on the thread pool. DoAllSlips posts
 * the installed printer names and receives slips, formatted dockets and cash drawer requests,
 * handling them in that order. Each item ends with updatePrintQueue, which posts a result without
 * waiting for the server. A new CommunicationWrapper is built for every call, so no request state
 * is shared between the fetch and the updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Printing;
using System.Timers;
using PrintingService.SlipPrinters;
using POSSlipBuilder.Models;
using POSSlipBuilder.Formatted;
using POSPrintingQueue.Models;
using Logging;
using Infrastructure.Common.Enums;

namespace POSPrintingQueue
{
    public class QueueManager
    {
        #region Fields
        /// <summary>
        /// An empty value makes every server call throw ArgumentException from
        /// GetCommunicationWrapper.
        /// </summary>
        private string mAPIUrl = string.Empty;
        /// <summary>
        /// Sent both as the x-VenueID header and as the pVenueID query value, and used as the venue
        /// in some logs.
        /// </summary>
        private int mVenueID = -1;
        #endregion

        #region Constructors
        public QueueManager(string pAPIUrl, int pActiveVenueID)
        {
            mVenueID = pActiveVenueID;
            mAPIUrl = pAPIUrl;
        }
        #endregion

        #region Public Methods
        private Communication.CommunicationWrapper GetCommunicationWrapper()
        {
            if( string.IsNullOrEmpty( mAPIUrl ) )
            {
                throw new ArgumentException( "Connection string not set" );
            }
            // Each call builds a fresh wrapper rooted at mAPIUrl plus /POSApp/Slips/, so the
            // endpoints passed to Post and PostAsync are relative to it.
            return new Communication.CommunicationWrapper( mAPIUrl + "/POSApp/Slips/", mVenueID );
        }
        public Task PrintSlips()
        {
            // The returned task does not fault on print or server errors, because DoAllSlips
            // catches and logs them instead of rethrowing.
            return Task.Run( () =>
            {
                DoAllSlips();
            } );
        }

        private void DoAllSlips()
        {
            try
            {
                List<string> _PrinterNames = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<String>().ToList();
                if( _PrinterNames == null || _PrinterNames.Count <= 0 )
                {
                    _PrinterNames = new List<string>();
                }
                // The List<string> binds to the Post overload taking object and goes out as a JSON
                // array; a non-200 reply throws and is logged below, so no list is processed.
                PrintingData _Data = GetCommunicationWrapper().Post<PrintingData>( "GetPOSPrintingData?pVenueID=" + mVenueID.ToString(), _PrinterNames );
                if( null != _Data )
                {
                    // The three lists run in order; an exception rethrown from one handler reaches
                    // the catch below and skips the lists after it.
                    if( _Data.SlipData != null && _Data.SlipData.Count > 0 )
                    {
                        doSlipsToPrint( _Data.SlipData );
                    }
                    if( _Data.DocketData != null && _Data.DocketData.Count > 0 )
                    {
                        doFormattedDocketsToPrint( _Data.DocketData );
                    }
                    if( _Data.CashDrawerData != null && _Data.CashDrawerData.Count > 0 )
                    {
                        doCashDrawersToOpen( _Data.CashDrawerData );
                    }
                }
            }
            catch( Exception ex )
            {
                CustomLogger.CreateLog( mVenueID, LordaliaLogType.POSLogs, "Error when getting printing data slips to print", ex, false );
            }
        }

        private void doSlipsToPrint( List<SlipData> pSlips )
        {
            try
            {
                if( null == pSlips || pSlips.Count <= 0 )
                {
                    return;
                }
                foreach( var _SlipData in pSlips )
                {
                    // Stays empty when Print throws, so that failure is reported once from the
                    // catch and not again below.
                    string _Result = "";
                    try
                    {
                        // An empty result counts as success; any other text is treated as the
                        // failure reason.
                        _Result = new FormattedPrinting().Print( _SlipData.SlipType, _SlipData.PrinterName, _SlipData.SlipText );
                        //ensure queue gets marked as complete if code hasnt hit catch
                        if( string.IsNullOrEmpty( _Result ) )
                        {
                            updatePrintQueue( _SlipData.SlipQueueID );
                        }
                    }
                    catch( Exception Ex )
                    {
                        updatePrintQueue( _SlipData.SlipQueueID, Ex.InnerException != null ? Ex.InnerException.Message : Ex.Message );
                    }
                    //Examine result for extra printing feedback here.
                    if( !string.IsNullOrEmpty( _Result ) )
                    {
                        updatePrintQueue( _SlipData.SlipQueueID, _Result );
                    }
                }
            }
            catch( Exception ex )
            {
                 //This exception is thrown when the service is about to go offline.
                if (ex.Message.Contains("ServiceUnavailable"))
                {
                    return;
                }
                
                CustomLogger.CreateLog( -1, LordaliaLogType.POSLogs, "", ex, false );
                // Other errors are logged with venue -1 and rethrown to DoAllSlips, which logs
                // them again and skips the remaining lists.
                throw;
            }
        }

        private void doFormattedDocketsToPrint( List<DocketConstructionData> pDockets )
        {
            try
            {
                if( null == pDockets || pDockets.Count <= 0 )
                {
                    return;
                }
                // Declared outside the try so the catch can pass the printer name to
                // updatePrintQueue, which appends it to errors mentioning a printer name.
                string _Printer = "";
                foreach( var _DocketData in pDockets )
                {
                    string _Result = "";
                    try
                    {
                        _Printer = _DocketData.POSTerminal.Printer;
                        DocketSlip _DocketSlip = new DocketSlip();
                        //Ensure printer is available - Some legacy slip code send failures if no printer is connected,
                        //but we want to ensure as little slip particulars appear in the logs as possible
                        if (!IsPrinterAvailable(_Printer))
	                    {
                            // An unavailable printer is reported as a failure and skipped before
                            // any print document is built from the docket.
                            updatePrintQueue(_DocketData.SlipQueueID, "Printer: " + _Printer + " not available", null, _Printer);
                            continue;
	                    }
                        _Result = new FormattedPrinting().Print( _DocketSlip.GetPrintDocument( _DocketData ) );
                        if( string.IsNullOrEmpty( _Result ) )
                        {
                            // Only a successful docket sends its construction data back with the
                            // update; failure updates pass null.
                            updatePrintQueue( _DocketData.SlipQueueID, "", _DocketData );
                        }
                    }
                    catch( Exception Ex )
                    {
                          updatePrintQueue(_DocketData.SlipQueueID, Ex.InnerException != null ? Ex.InnerException.Message : Ex.Message, null, _Printer);
                          // Dockets also log each failure with the venue ID, whereas slips and
                          // cash drawers only post the failure.
                          CustomLogger.CreateLog(mVenueID, LordaliaLogType.POSLogs, string.Concat("Could not print docket:", _DocketData.SlipQueueID.ToString()), Ex, false);
                    }
                    //Examine result for extra printing feedback here.
                    if( !string.IsNullOrEmpty( _Result ) )
                    {
                        updatePrintQueue( _DocketData.SlipQueueID, _Result );
                    }
                }
            }
            catch( Exception ex )
            {
                 //This exception is thrown when the service is about to go offline.
                if (ex.Message.Contains("ServiceUnavailable"))
                {
                    return;
                }
                
                CustomLogger.CreateLog( -1, LordaliaLogType.POSLogs, "", ex, false );
                throw;
            }
        }

        private bool IsPrinterAvailable(string printerName)
        {
            // The comparison is exact and case-sensitive against each installed name; with no
            // installed printers the result is false.
            foreach (var printer in PrinterSettings.InstalledPrinters)
            {
                if (printer.Equals(printerName))
                {
                    return true;
                }
            }
            return false;

        }

        private void doCashDrawersToOpen( List<CashDrawerConstructionData> pDrawerItems )
        {
            try
            {
                if( null == pDrawerItems || pDrawerItems.Count <= 0 )
                {
                    return;
                }
                foreach( var _Drawer in pDrawerItems )
                {
                    try
                    {
                        string _PrinterName = "";
                        // A null or empty name is passed on as an empty string; any other name is
                        // Unicode-normalized to form C first.
                        if( !string.IsNullOrEmpty( _Drawer.PrinterName ) )
                        {
                            //Cleanse printername
                            _PrinterName = _Drawer.PrinterName.Normalize();
                        }
                        CashDrawer.OpenCashDrawer( _PrinterName );
                        // The drawer is reported done as soon as OpenCashDrawer returns without
                        // throwing.
                        updatePrintQueue( _Drawer.SlipQueueID );
                    }
                    catch( Exception Ex )
                    {
                        updatePrintQueue( _Drawer.SlipQueueID, Ex.InnerException != null ? Ex.InnerException.Message : Ex.Message );
                    }
                }
            }
            catch( Exception ex )
            {
                 //This exception is thrown when the service is about to go offline.
                if (ex.Message.Contains("ServiceUnavailable"))
                {
                    return;
                }
                
                CustomLogger.CreateLog( -1, LordaliaLogType.POSLogs, "", ex, false );
                throw;
            }
        }

        private void updatePrintQueue(int pQueueID, string pReason = "", DocketConstructionData pDocketData = null, string pPrinterName = "")
        {
            try
            {
                //Append Printer info to error
                if (!string.IsNullOrEmpty(pReason) && pReason.Contains("printer name"))
                {
                    // Example: reason "Invalid printer name" with printer "Kitchen" becomes
                    // "Invalid printer name - Printer Name =Kitchen"; the match is case-sensitive,
                    // and callers that pass no printer append an empty name.
                    pReason += " - Printer Name =" + pPrinterName;
                }
                // Printed is derived from the reason, so a caller that passes no reason marks the
                // entry printed.
                UpdateQueueModel _Update = new UpdateQueueModel()
                {
                    QueueID = pQueueID,
                    Printed = string.IsNullOrEmpty( pReason ),
                    FailureReason = pReason,
                    DocketData = pDocketData
                };
                // The response to this post is never examined, so a rejected update raises nothing
                // here.
                GetCommunicationWrapper().PostAsync( "UpdatePrinterQueue?pVenueID=" + mVenueID.ToString(), _Update );
            }
            catch( Exception ex )
            {
                // A ServiceUnavailable message is swallowed here; anything else is logged and
                // rethrown into the calling handler's catch.
                if (ex.Message.Contains("ServiceUnavailable"))
                {
                    return;
                }
                CustomLogger.CreateLog( mVenueID, LordaliaLogType.POSLogs, "", ex, false );
                throw;
            }
        }
        #endregion
    }
}
