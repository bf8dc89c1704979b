/*
 * Wraps a description into at most a given number of lines of bounded length, splitting words that
 * are too long and ending truncated text with an ellipsis.
 */
namespace TipificadorPDF.Ui;

internal static class TypeCaptionHelper
{
    /// <summary>
    /// Parte el significado en espacios: como mucho <paramref name="maxLines"/> líneas de
    /// <paramref name="maxCharsPerLine"/> caracteres; la última termina en «…» si quedó texto fuera.
    /// </summary>
    public static string WrapDescription(string? text, int maxCharsPerLine, int maxLines)
    {
        var words = new Queue<string>();
        foreach (var word in (text ?? string.Empty).Split([' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // Words longer than a line are cut into chunks of maxCharsPerLine.
            for (var i = 0; i < word.Length; i += maxCharsPerLine)
            {
                words.Enqueue(word.Substring(i, Math.Min(maxCharsPerLine, word.Length - i)));
            }
        }

        var lines = new List<string>();
        while (words.Count > 0 && lines.Count < maxLines)
        {
            var line = words.Dequeue();
            // Greedy packing; the 1 counts the joining space.
            while (words.Count > 0 && line.Length + 1 + words.Peek().Length <= maxCharsPerLine)
            {
                line += " " + words.Dequeue();
            }

            lines.Add(line);
        }

        if (words.Count > 0 && lines.Count > 0)
        {
            var last = lines[lines.Count - 1];
            // E.g. "abc defgh" with 4 characters and 2 lines gives the chunks abc, defg and h. The
            // lines are "abc" and "defg" with h left over, so the full last line is cut to "def"
            // and becomes "def…".
            if (last.Length >= maxCharsPerLine)
            {
                last = last.Substring(0, maxCharsPerLine - 1).TrimEnd();
            }

            lines[lines.Count - 1] = last + "…";
        }

        return string.Join(Environment.NewLine, lines);
    }
}
