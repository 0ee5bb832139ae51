using System.Text;

namespace AlnoTo.Layout;

/// <summary>SPEC §4.10 placeholder substitution — <c>{{key}}</c> tokens replaced by the per-page resolver (eval-time only).</summary>
public static class PlaceholderSubstitution
{
    private const string Open = "{{";
    private const string Close = "}}";

    /// <summary>Replaces each <c>{{key}}</c> token with the value from <paramref name="resolve"/> (keys are trimmed; a <c>null</c> value yields nothing); from an unterminated <c>{{</c> on, the text is kept unchanged.</summary>
    /// <param name="text">The stored text containing <c>{{key}}</c> tokens.</param>
    /// <param name="resolve">Maps a key to its value, or <c>null</c> for no value.</param>
    /// <returns>The text with placeholders substituted — the result is display/caret text and must never be written back to the stored body (it would destroy the tokens).</returns>
    /// <example><code>string printed = PlaceholderSubstitution.Substitute(run.Text, key =&gt; page.Placeholders.GetValueOrDefault(key));</code></example>
    public static string Substitute(string text, Func<string, string?> resolve)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(resolve);
        // Text without an opener comes back as the same instance.
        if (text.IndexOf(Open, StringComparison.Ordinal) < 0)
        {
            return text;
        }

        StringBuilder builder = new StringBuilder(text.Length);
        int position = 0;
        while (position < text.Length)
        {
            int open = text.IndexOf(Open, position, StringComparison.Ordinal);
            if (open < 0)
            {
                builder.Append(text, position, text.Length - position);
                break;
            }

            // The closer is the first }} after the opener, so {{a{{b}} yields the key "a{{b".
            int close = text.IndexOf(Close, open + Open.Length, StringComparison.Ordinal);
            if (close < 0)
            {
                // From an unterminated {{ on, the rest is copied verbatim. Earlier tokens are
                // already substituted.
                builder.Append(text, position, text.Length - position);
                break;
            }

            builder.Append(text, position, open - position);
            // {{}} and {{ }} pass an empty key to the resolver.
            string key = text[(open + Open.Length)..close].Trim();
            // The resolver runs once per token in text order, repeated keys included.
            // StringBuilder appends nothing for null.
            builder.Append(resolve(key));
            position = close + Close.Length;
        }

        return builder.ToString();
    }
}
