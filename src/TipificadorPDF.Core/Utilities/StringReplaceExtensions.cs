/*
 * Replaces every match of oldValue under the given StringComparison. It scans left to right with
 * IndexOf, copies the text between matches and appends newValue in each match's place (nothing
 * when newValue is null), then appends the tail.
 */
namespace TipificadorPDF.Core.Utilities;

/// <summary>string.Replace(string, string, StringComparison), que net48 no trae (lo usa PathExpander).</summary>
internal static class StringReplaceExtensions
{
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder(text.Length);
        var start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return result.Append(text, start, text.Length - start).ToString();
    }
}
