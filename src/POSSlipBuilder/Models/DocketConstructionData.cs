using System.Collections.Generic;

namespace POSSlipBuilder.Models
{
    /// <summary>
    /// A kitchen docket: a heading and its lines, for the printer of a POS terminal.
    /// </summary>
    public class DocketConstructionData
    {
        public int SlipQueueID { get; set; }
        public POSTerminal POSTerminal { get; set; }
        public string Heading { get; set; }
        public List<string> Lines { get; set; }
    }
}
