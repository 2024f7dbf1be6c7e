/*
 * A POS terminal, carrying the name of the printer that its dockets go to.
 */
namespace POSSlipBuilder.Models
{
    public class POSTerminal
    {
        public string Printer { get; set; }
    }
}
