using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using POSSlipBuilder.Models;

namespace PrintingService.SlipPrinters
{
    /// <summary>
    /// Prints slips and laid-out documents on this machine's printers; an empty result means the
    /// print went through.
    /// </summary>
    public class FormattedPrinting
    {
        #region Public Methods
        /// <summary>
        /// A printer that is not installed is reported as the result, not thrown.
        /// </summary>
        public string Print( SlipType pSlipType, string pPrinterName, string pSlipText )
        {
            if( !PrinterSettings.InstalledPrinters.Cast<string>().Contains( pPrinterName ) )
            {
                return "Printer: " + pPrinterName + " not available";
            }
            using( PrintDocument _Document = new PrintDocument() )
            {
                _Document.PrinterSettings.PrinterName = pPrinterName;
                _Document.DocumentName = pSlipType.ToString();
                _Document.PrintPage += ( pSender, pArgs ) =>
                {
                    using( Font _Font = new Font( FontFamily.GenericMonospace, 9 ) )
                    {
                        pArgs.Graphics.DrawString( pSlipText, _Font, Brushes.Black, pArgs.MarginBounds.Location );
                    }
                };
                return Print( _Document );
            }
        }

        public string Print( PrintDocument pDocument )
        {
            pDocument.Print();
            return string.Empty;
        }
        #endregion
    }
}
