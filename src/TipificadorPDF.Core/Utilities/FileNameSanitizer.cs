/*
 * Makes a string usable as a file or folder name by replacing characters invalid for the platform
 * with underscores and trimming spaces and trailing dots. Blank input, or a result that ends up
 * blank, returns the fallback instead.
 */
namespace TipificadorPDF.Core.Utilities;

public static class FileNameSanitizer
{
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();

    public static string Sanitize(string? value, string fallback = "DOCUMENTO")
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var clean = new System.Text.StringBuilder(value.Length);
        var source = value.Trim();
        for (var i = 0; i < source.Length; i++)
        {
            var character = source[i];
            clean.Append(InvalidChars.Contains(character) ? '_' : character);
        }

        // For example, " a/b. " is trimmed to "a/b.", becomes "a_b." and ends as "a_b"; "..."
        // trims to nothing and returns the fallback.
        var result = clean.ToString().Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(result) ? fallback : result;
    }

    public static string SanitizeFolderName(string? value, string fallback = "SALIDA") => Sanitize(value, fallback);
}
