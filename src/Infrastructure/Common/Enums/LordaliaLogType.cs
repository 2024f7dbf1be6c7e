/*
 * Log kinds; CustomLogger names each log file after its member, as POSLogs.log.
 */
namespace Infrastructure.Common.Enums
{
    public enum LordaliaLogType
    {
        POSLogs
    }
}
