/*
 * Resolves a configured folder path, and blank input gives the Documents folder. %USERPROFILE% and
 * %DOCUMENTS% are first replaced case-insensitively with those known folders, and any remaining
 * environment variables are then expanded normally.
 */
namespace TipificadorPDF.Core.Utilities;

public static class PathExpander
{
    public static string Expand(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        return Environment.ExpandEnvironmentVariables(path.Replace("%USERPROFILE%", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)
            .Replace("%DOCUMENTS%", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringComparison.OrdinalIgnoreCase));
    }
}
