/*
 * Result of an update check: whether an update exists, the current version, and release details.
 */
using TipificadorPDF.Core.Licensing;

namespace TipificadorPDF.Updates;

public sealed class UpdateCheckResult
{
    public bool UpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public AppReleaseInfo? Release { get; init; }
}
