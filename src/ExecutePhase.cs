/*
 * Names the phases of an execution, declared in order from Prepare through downloading and
 * installing to Complete.
 */
namespace TorneTor
{
    public enum ExecutePhase
    {
        Prepare,
        Downloading,
        DownloadStart,
        DownloadEnd,
        Verifying,
        Installing,
        Activating,
        Cleanup,
        Complete
    }
}
