using System.Collections.Generic;

namespace POSSlipBuilder.Models
{
    /// <summary>
    /// Reply of GetPOSPrintingData: the venue's queued slips, dockets and cash-drawer requests.
    /// </summary>
    public class PrintingData
    {
        public List<SlipData> SlipData { get; set; }
        public List<DocketConstructionData> DocketData { get; set; }
        public List<CashDrawerConstructionData> CashDrawerData { get; set; }
    }
}
