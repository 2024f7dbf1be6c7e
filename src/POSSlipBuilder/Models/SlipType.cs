/*
 * Slip kinds; FormattedPrinting names each print job after the member.
 */
namespace POSSlipBuilder.Models
{
    public enum SlipType
    {
        Receipt,
        Report
    }
}
