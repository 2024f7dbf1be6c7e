/*
 * Runs QueueManager.PrintSlips for venue 1 against a PosService on a free loopback port, loading
 * it with one kind of job per test. Each test then checks the outcomes the service recorded: which
 * queue IDs were posted back, whether each job printed, and why not. Each job list pairs a job
 * that must succeed with one that must fail, so both branches are covered in one poll. Two more
 * tests cover failures before any job is handled: a poll with nothing listening, and
 * CommunicationWrapper.Post on both a refused connection and an unknown call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NUnit.Framework;
using POSPrintingQueue.Communication;
using POSPrintingQueue.Models;
using POSPrintingQueue.Stubs;
using POSSlipBuilder.Models;

namespace POSPrintingQueue.Tests
{
    /// <summary>
    /// Each job runs through QueueManager.PrintSlips against the service stand-in and the printers
    /// that stubs/setup.sh adds: "Receipt" and "Drawer".
    /// </summary>
    [TestFixture]
    public class QueueManagerTests
    {
        #region Helpers
        /// <summary>
        /// Binds to port 0 so the system picks an unused loopback port, reads that port back, then
        /// releases it for the service or client to take.
        /// </summary>
        private static int FreePort()
        {
            TcpListener _Listener = new TcpListener( IPAddress.Loopback, 0 );
            _Listener.Start();
            int _Port = ( (IPEndPoint)_Listener.LocalEndpoint ).Port;
            _Listener.Stop();
            return _Port;
        }

        /// <summary>
        /// Waits up to ten seconds for what the program or CUPS finishes after the call returns.
        /// </summary>
        private static void WaitFor( Func<bool> pDone )
        {
            // 100 tries of 100 ms give the ten seconds. On a timeout the method just returns,
            // leaving the assertion that follows to report the failure.
            for( int _Try = 0; _Try < 100 && !pDone(); _Try++ )
            {
                Thread.Sleep( 100 );
            }
        }

        /// <summary>
        /// One poll; outcomes are posted without waiting, so they are awaited here for a bounded time.
        /// </summary>
        private static List<UpdateQueueModel> Poll( PrintingData pJobs, int pOutcomes )
        {
            // A new service on a fresh port for each call, so no test sees another test's jobs or
            // recorded updates.
            int _Port = FreePort();
            PosService _Service = new PosService( _Port, pJobs );
            _Service.Start();
            try
            {
                new QueueManager( "http://127.0.0.1:" + _Port.ToString(), 1 ).PrintSlips().Wait();
                WaitFor( () => _Service.Updates.Count >= pOutcomes );
                // Sorting by queue ID lets the tests assert by index, whatever order the posts
                // arrived in.
                return _Service.Updates.OrderBy( pUpdate => pUpdate.QueueID ).ToList();
            }
            finally
            {
                // Stopping inside finally frees the listener's port even when PrintSlips throws.
                _Service.Stop();
            }
        }
        #endregion

        [Test]
        public void PollWithoutServiceIsLogged()
        {
            // The same path CustomLogger builds for LordaliaLogType.POSLogs. Deleting it first
            // stops text left by an earlier run from passing the check.
            string _Log = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "POSLogs.log" );
            File.Delete( _Log );
            Task _Poll = new QueueManager( "http://127.0.0.1:" + FreePort().ToString(), 1 ).PrintSlips();
            _Poll.Wait();
            // Nothing listens on the free port, so the fetch fails, and the poll must turn that
            // into a log entry instead of faulting its task.
            Assert.That( _Poll.IsFaulted, Is.False );
            Assert.That( File.ReadAllText( _Log ), Does.Contain( "Error when getting printing data slips to print" ) );
        }

        [Test]
        public void FailedCallsThrowTheirDetails()
        {
            int _Port = FreePort();
            string _Url = "http://127.0.0.1:" + _Port.ToString() + "/";
            // With nothing listening, Post throws an Exception whose message is the JSON of
            // LordaliaExceptionDetails, and a refused connection is reported with code 400.
            Exception _Refused = Assert.Throws<Exception>( () => new CommunicationWrapper( _Url, 1 ).Post<PrintingData>( "GetPOSPrintingData", new List<string>() ) );
            CommunicationWrapper.LordaliaExceptionDetails _Details = JsonConvert.DeserializeObject<CommunicationWrapper.LordaliaExceptionDetails>( _Refused.Message );
            Assert.That( _Details.Code, Is.EqualTo( 400 ) );
            Assert.That( _Details.Exception.Message, Does.Contain( "refused" ) );

            // The service now listens on that same port, so the next failure comes from an HTTP
            // reply rather than from the connection.
            PosService _Service = new PosService( _Port, new PrintingData() );
            _Service.Start();
            try
            {
                // PosService answers 404 with no body for any request it does not recognise, which
                // comes back as code 404 and type NotFound.
                Exception _NotFound = Assert.Throws<Exception>( () => new CommunicationWrapper( _Url, 1 ).Post<PrintingData>( "NoSuchCall", new List<string>() ) );
                _Details = JsonConvert.DeserializeObject<CommunicationWrapper.LordaliaExceptionDetails>( _NotFound.Message );
                Assert.That( _Details.Code, Is.EqualTo( 404 ) );
                Assert.That( _Details.Type, Is.EqualTo( "NotFound" ) );
            }
            finally
            {
                _Service.Stop();
            }
        }

        [Test]
        public void SlipsArePrintedOrReportTheirMissingPrinter()
        {
            // Slip 1 targets the installed Receipt printer and must print. Slip 2 names a printer
            // that is not installed and must report it.
            List<UpdateQueueModel> _Updates = Poll( new PrintingData()
            {
                SlipData = new List<SlipData>()
                {
                    new SlipData() { SlipQueueID = 1, SlipType = SlipType.Receipt, PrinterName = "Receipt", SlipText = "Table 4\nTotal 9.00" },
                    new SlipData() { SlipQueueID = 2, SlipType = SlipType.Receipt, PrinterName = "NoSuchPrinter", SlipText = "Table 5" }
                }
            }, 2 );
            Assert.That( _Updates.Select( pUpdate => pUpdate.QueueID ), Is.EqualTo( new[] { 1, 2 } ) );
            Assert.That( _Updates[0].Printed, Is.True );
            Assert.That( _Updates[1].Printed, Is.False );
            Assert.That( _Updates[1].FailureReason, Does.Contain( "NoSuchPrinter" ) );
        }

        [Test]
        public void DocketsArePrintedWithTheirDataOrReportTheirMissingPrinter()
        {
            List<UpdateQueueModel> _Updates = Poll( new PrintingData()
            {
                DocketData = new List<DocketConstructionData>()
                {
                    new DocketConstructionData() { SlipQueueID = 1, POSTerminal = new POSTerminal() { Printer = "Receipt" }, Heading = "KITCHEN", Lines = new List<string>() { "1 x Soup" } },
                    new DocketConstructionData() { SlipQueueID = 2, POSTerminal = new POSTerminal() { Printer = "NoSuchPrinter" }, Heading = "BAR", Lines = new List<string>() { "1 x Tea" } }
                }
            }, 2 );
            Assert.That( _Updates.Select( pUpdate => pUpdate.QueueID ), Is.EqualTo( new[] { 1, 2 } ) );
            Assert.That( _Updates[0].Printed, Is.True );
            // A printed docket posts its construction data back with its outcome, while the failed
            // docket, checked below, posts none.
            Assert.That( _Updates[0].DocketData.Heading, Is.EqualTo( "KITCHEN" ) );
            Assert.That( _Updates[1].Printed, Is.False );
            // The exact text that FormattedPrinting.Print returns when the printer is not
            // installed.
            Assert.That( _Updates[1].FailureReason, Is.EqualTo( "Printer: NoSuchPrinter not available" ) );
            Assert.That( _Updates[1].DocketData, Is.Null );
        }

        [Test]
        public void CashDrawerGetsTheKickOrReportsWhyNot()
        {
            string _DrawerFile = "/var/spool/drawer/Drawer.bin";
            // Earlier runs may have left bytes in the drawer file, so its current length marks
            // where this run's output begins.
            long _Before = File.Exists( _DrawerFile ) ? new FileInfo( _DrawerFile ).Length : 0;
            List<UpdateQueueModel> _Updates = Poll( new PrintingData()
            {
                CashDrawerData = new List<CashDrawerConstructionData>()
                {
                    new CashDrawerConstructionData() { SlipQueueID = 1, PrinterName = "Drawer" },
                    new CashDrawerConstructionData() { SlipQueueID = 2, PrinterName = "" }
                }
            }, 2 );
            Assert.That( _Updates.Select( pUpdate => pUpdate.QueueID ), Is.EqualTo( new[] { 1, 2 } ) );
            Assert.That( _Updates[0].Printed, Is.True );
            // An empty printer name must come back as not printed, with some reason attached. The
            // test does not pin down which step failed.
            Assert.That( _Updates[1].Printed, Is.False );
            Assert.That( _Updates[1].FailureReason, Is.Not.Empty );
            // CUPS hands the job to the drawer's backend after the call returns.
            WaitFor( () => File.Exists( _DrawerFile ) && new FileInfo( _DrawerFile ).Length >= _Before + 5 );
            // Only the bytes appended since the test started are compared, and they must be
            // exactly the five-byte pulse that CashDrawer writes.
            Assert.That( File.ReadAllBytes( _DrawerFile ).Skip( (int)_Before ), Is.EqualTo( new byte[] { 27, 112, 0, 25, 250 } ) );
        }
    }
}
