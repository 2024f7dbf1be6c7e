using System;
using System.IO;
using Infrastructure.Common.Enums;

namespace Logging
{
    /// <summary>
    /// Appends plain-text entries to one log file per log type in the program's folder.
    /// </summary>
    public static class CustomLogger
    {
        #region Fields
        private static readonly object mLock = new object();
        #endregion

        #region Public Methods
        /// <summary>
        /// pFlag is passed as false by every caller and has no behaviour.
        /// </summary>
        public static void CreateLog( int pVenueID, LordaliaLogType pLogType, string pMessage, Exception pException, bool pFlag )
        {
            string _Entry = string.Format( "{0:yyyy-MM-dd HH:mm:ss} venue {1}: {2}{3}{4}{3}{5}{3}", DateTime.Now, pVenueID, pMessage, Environment.NewLine, pException.Message, pException.StackTrace );
            lock( mLock )
            {
                File.AppendAllText( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, pLogType.ToString() + ".log" ), _Entry );
            }
        }
        #endregion
    }
}
