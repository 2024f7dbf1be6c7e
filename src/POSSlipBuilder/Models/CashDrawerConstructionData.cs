namespace POSSlipBuilder.Models
{
    /// <summary>
    /// A request to open the cash drawer behind the named printer.
    /// </summary>
    public class CashDrawerConstructionData
    {
        public int SlipQueueID { get; set; }
        public string PrinterName { get; set; }
    }
}
