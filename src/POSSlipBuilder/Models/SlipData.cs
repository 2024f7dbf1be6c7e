namespace POSSlipBuilder.Models
{
    /// <summary>
    /// A plain slip: its text, printed as it stands on the named printer.
    /// </summary>
    public class SlipData
    {
        public int SlipQueueID { get; set; }
        public SlipType SlipType { get; set; }
        public string PrinterName { get; set; }
        public string SlipText { get; set; }
    }
}
