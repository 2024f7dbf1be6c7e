/*
 * Reports one queue entry's print result, with failure text or, for printed dockets, their data.
 */
using POSSlipBuilder.Models;

namespace POSPrintingQueue.Models
{
    public class UpdateQueueModel
    {
        public int QueueID { get; set; }
        public bool Printed { get; set; }
        public string FailureReason { get; set; }
        public DocketConstructionData DocketData { get; set; }
    }
}
