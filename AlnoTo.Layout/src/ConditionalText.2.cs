using System.Text;

namespace AlnoTo.Layout;

/// <summary>
/// SPEC §4.7.1 — eval-time evaluation of <c>[[cond:name]]…[[/cond]]</c>.
/// </summary>
/// <remarks>
/// The canonical form is <c>[[cond:name]]text[[/cond]]</c>. <see cref="Apply"/> retains or drops bodies per visibility.
/// Unknown names default to visible. An opening marker without its closing <c>]]</c> passes through verbatim;
/// an opening marker without a <c>[[/cond]]</c> is dropped and the rest of the text is kept.
/// </remarks>
public static class ConditionalText
{
    private const string OpenPrefix = "[[cond:";
    private const string OpenSuffix = "]]";
    private const string Close = "[[/cond]]";

    /// <summary>Applies conditional visibility; unknown condition names default to visible.</summary>
    /// <param name="text">Text containing conditional markers.</param>
    /// <param name="visibility">Name → visible mapping (names are trimmed before lookup).</param>
    /// <returns>The filtered text.</returns>
    /// <example><code>string rendered = ConditionalText.Apply(runText, new Dictionary&lt;string, bool&gt; { ["private"] = false });</code></example>
    public static string Apply(string text, IReadOnlyDictionary<string, bool> visibility)
    {
        // A null or empty text, or one with no opener, comes back as the same instance with no
        // allocation.
        if (string.IsNullOrEmpty(text) || text.IndexOf(OpenPrefix, StringComparison.Ordinal) < 0)
        {
            return text;
        }

        StringBuilder builder = new StringBuilder(text.Length);
        int position = 0;
        while (position < text.Length)
        {
            int open = text.IndexOf(OpenPrefix, position, StringComparison.Ordinal);
            if (open < 0) { builder.Append(text, position, text.Length - position); break; }
            int nameEnd = text.IndexOf(OpenSuffix, open + OpenPrefix.Length, StringComparison.Ordinal);
            // An opener without its closing ]] stops the scan. Everything from the current
            // position on is copied verbatim, marker included.
            if (nameEnd < 0) { builder.Append(text, position, text.Length - position); break; }
            builder.Append(text, position, open - position);
            // The name is trimmed, so [[cond: private ]] looks up "private". An empty name is
            // looked up as an empty key.
            string name = text[(open + OpenPrefix.Length)..nameEnd].Trim();
            int bodyStart = nameEnd + OpenSuffix.Length;
            // The first [[/cond]] after the name closes the block, so blocks do not nest. An inner
            // opener stays inside the body as plain text.
            int close = text.IndexOf(Close, bodyStart, StringComparison.Ordinal);
            // Without a closer the marker is dropped and the remaining body is kept, whatever the
            // visibility.
            if (close < 0) { builder.Append(text, bodyStart, text.Length - bodyStart); break; }
            // A name missing from the map is visible. A present name uses its flag. Name matching
            // follows the dictionary's own comparer.
            bool visible = !visibility.TryGetValue(name, out bool configured) || configured;
            if (visible) { builder.Append(text, bodyStart, close - bodyStart); }
            position = close + Close.Length;
        }
        return builder.ToString();
    }
}
