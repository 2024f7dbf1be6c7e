using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using POSPrintingQueue.Models;
using POSSlipBuilder.Models;

namespace POSPrintingQueue.Stubs
{
    /// <summary>
    /// Stand-in for the venue's POS web service (the real one can't be had here): serves one queue of
    /// print jobs at /POSApp/Slips/ on 127.0.0.1 and records each outcome posted back.
    /// </summary>
    public class PosService
    {
        #region Fields
        private readonly HttpListener mListener = new HttpListener();
        private readonly PrintingData mQueue;
        private readonly List<UpdateQueueModel> mUpdates = new List<UpdateQueueModel>();
        #endregion

        #region Constructors
        public PosService( int pPort, PrintingData pQueue )
        {
            mQueue = pQueue;
            mListener.Prefixes.Add( "http://127.0.0.1:" + pPort.ToString() + "/" );
        }
        #endregion

        #region Public Methods
        public static void Main( string[] pArgs )
        {
            if( pArgs.Length < 2 )
            {
                Console.WriteLine( "Usage: PosService.exe <port> <jobs file>" );
                return;
            }
            PosService _Service = new PosService( int.Parse( pArgs[0] ), JsonConvert.DeserializeObject<PrintingData>( File.ReadAllText( pArgs[1] ) ) );
            _Service.Start();
            Console.WriteLine( "POS service stand-in on http://127.0.0.1:" + pArgs[0] + "; press Enter to stop." );
            Console.ReadLine();
            _Service.Stop();
        }

        public List<UpdateQueueModel> Updates
        {
            get
            {
                lock( mUpdates )
                {
                    return new List<UpdateQueueModel>( mUpdates );
                }
            }
        }

        public void Start()
        {
            mListener.Start();
            new Thread( Listen ) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }
        #endregion

        #region Private Methods
        private void Listen()
        {
            while( mListener.IsListening )
            {
                HttpListenerContext _Context;
                try
                {
                    _Context = mListener.GetContext();
                }
                catch( Exception )
                {
                    return;
                }
                string _Body = new StreamReader( _Context.Request.InputStream ).ReadToEnd();
                string _Reply = Answer( _Context.Request.HttpMethod + " " + _Context.Request.Url.AbsolutePath, _Context.Request.QueryString["pVenueID"], _Body );
                _Context.Response.StatusCode = _Reply == null ? 404 : 200;
                if( _Reply != null )
                {
                    byte[] _Bytes = Encoding.UTF8.GetBytes( _Reply );
                    _Context.Response.ContentType = "application/json; charset=utf-8";
                    _Context.Response.OutputStream.Write( _Bytes, 0, _Bytes.Length );
                }
                _Context.Response.Close();
            }
        }

        /// <summary>
        /// Returns the reply's JSON, or null for a request the service does not know.
        /// </summary>
        private string Answer( string pRequest, string pVenueID, string pBody )
        {
            lock( mUpdates )
            {
                switch( pRequest )
                {
                    case "POST /POSApp/Slips/GetPOSPrintingData":
                        Console.WriteLine( "Fetch: venue " + pVenueID + ", printers: " + string.Join( ", ", JsonConvert.DeserializeObject<List<string>>( pBody ) ) );
                        return JsonConvert.SerializeObject( mQueue );
                    case "POST /POSApp/Slips/UpdatePrinterQueue":
                        UpdateQueueModel _Update = JsonConvert.DeserializeObject<UpdateQueueModel>( pBody );
                        mUpdates.Add( _Update );
                        mQueue.SlipData?.RemoveAll( pJob => pJob.SlipQueueID == _Update.QueueID );
                        mQueue.DocketData?.RemoveAll( pJob => pJob.SlipQueueID == _Update.QueueID );
                        mQueue.CashDrawerData?.RemoveAll( pJob => pJob.SlipQueueID == _Update.QueueID );
                        Console.WriteLine( "Update: queue " + _Update.QueueID.ToString() + ": " + ( _Update.Printed ? "printed" : "not printed: " + _Update.FailureReason ) + "; docket data " + ( _Update.DocketData != null ? "sent back" : "none" ) );
                        return "true";
                    default:
                        return null;
                }
            }
        }
        #endregion
    }
}
