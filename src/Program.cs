using System;
using System.Timers;

namespace POSPrintingQueue
{
    /// <summary>
    /// The start: POSPrintingQueue.exe &lt;apiUrl&gt; &lt;venueID&gt; polls the service every few seconds
    /// until Enter is pressed.
    /// </summary>
    public class Program
    {
        #region Public Methods
        public static void Main( string[] pArgs )
        {
            int _VenueID;
            if( pArgs.Length < 2 || !int.TryParse( pArgs[1], out _VenueID ) )
            {
                Console.WriteLine( "Usage: POSPrintingQueue.exe <apiUrl> <venueID>" );
                return;
            }
            QueueManager _Manager = new QueueManager( pArgs[0], _VenueID );
            // Restarted only after each poll has finished, so one poll runs at a time.
            Timer _Timer = new Timer( 5000 ) { AutoReset = false };
            _Timer.Elapsed += ( pSender, pEvent ) =>
            {
                _Manager.PrintSlips().Wait();
                _Timer.Start();
            };
            _Timer.Start();
            Console.WriteLine( "Polling " + pArgs[0] + " for venue " + _VenueID.ToString() + "; press Enter to stop." );
            Console.ReadLine();
            _Timer.Stop();
        }
        #endregion
    }
}
