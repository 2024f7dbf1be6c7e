/*
 * Builds a PrintDocument aimed at the docket terminal's printer without printing it. When the
 * caller starts the print, PrintPage draws the bold heading and then each line below it, from the
 * top-left corner of the margins. Both fonts are created for that page and disposed of after it.
 */
using System.Drawing;
using System.Drawing.Printing;
using POSSlipBuilder.Models;

namespace POSSlipBuilder.Formatted
{
    /// <summary>
    /// Lays out a kitchen docket: its heading in bold, then each of its lines.
    /// </summary>
    public class DocketSlip
    {
        #region Public Methods
        public PrintDocument GetPrintDocument( DocketConstructionData pDocketData )
        {
            PrintDocument _Document = new PrintDocument();
            _Document.PrinterSettings.PrinterName = pDocketData.POSTerminal.Printer;
            _Document.DocumentName = "Docket " + pDocketData.SlipQueueID.ToString();
            // The handler lays out a single page and never sets HasMorePages, so the job ends
            // after this one call.
            _Document.PrintPage += ( pSender, pArgs ) =>
            {
                using( Font _Font = new Font( FontFamily.GenericSansSerif, 10 ) )
                using( Font _Bold = new Font( _Font, FontStyle.Bold ) )
                {
                    float _X = pArgs.MarginBounds.Left;
                    float _Y = pArgs.MarginBounds.Top;
                    pArgs.Graphics.DrawString( pDocketData.Heading, _Bold, Brushes.Black, _X, _Y );
                    _Y += _Bold.GetHeight( pArgs.Graphics );
                    foreach( string _Line in pDocketData.Lines )
                    {
                        pArgs.Graphics.DrawString( _Line, _Font, Brushes.Black, _X, _Y );
                        _Y += _Font.GetHeight( pArgs.Graphics );
                    }
                }
            };
            return _Document;
        }
        #endregion
    }
}
