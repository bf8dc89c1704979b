/*
 * Turns user-entered color text into a Color, returning the caller's fallback on blank or
 * unparsable input, and writes colors back as #RRGGBB.
 */
using System.Drawing;

namespace TipificadorPDF.Ui;

internal static class ColorParser
{
    public static Color ParseOrDefault(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        try
        {
            var normalized = value.Trim();
            // Adds a missing '#' so bare hex such as "F26C20" is read as hex by FromHtml.
            if (!normalized.StartsWith('#'))
            {
                normalized = "#" + normalized;
            }

            return ColorTranslator.FromHtml(normalized);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Alpha is dropped: (242, 108, 32) becomes "#F26C20".
    /// </summary>
    public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
