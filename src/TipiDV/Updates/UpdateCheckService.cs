/*
 * Asks AppReleaseClient for the latest published release, compares its version with the running
 * one and returns the outcome as an UpdateCheckResult.
 */
using TipificadorPDF.Core.Licensing;

namespace TipificadorPDF.Updates;

public sealed class UpdateCheckService
{
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = AppReleaseClient.CurrentAppVersion();
        var client = new AppReleaseClient(null);
        var release = await client.GetLatestAsync(cancellationToken);
        // When no release is found, the result reports no update and leaves Release unset.
        // Exceptions from the fetch are not caught here and reach the caller.
        if (release is null)
        {
            return new UpdateCheckResult { UpdateAvailable = false, CurrentVersion = current };
        }

        // The flag is whatever IsRemoteNewer reports for the remote version against the current
        // one.
        var newer = AppReleaseClient.IsRemoteNewer(release.Version, current);
        return new UpdateCheckResult
        {
            UpdateAvailable = newer,
            CurrentVersion = current,
            Release = release,
        };
    }
}
