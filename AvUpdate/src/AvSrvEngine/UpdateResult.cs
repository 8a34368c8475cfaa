/*
 * Outcome codes for a database update; only Error is negative.
 */
namespace AvSrvEngine
{
    public enum UpdateResult
    {
        Error = -1,
        Success = 0,
        NothingToUpdate = 1,
        UpdateAvailable = 2,
        Canceled = 4
    }
}
