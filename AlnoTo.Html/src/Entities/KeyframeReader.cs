/*
 * Cuts a keyframes body into "selector { body }" segments by scanning for braces and turns each
 * comma-separated selector into offsets in [0, 1]. It emits one CssKeyframe per offset, and all of
 * them share that segment's declarations. Declaration parsing is delegated to the caller's
 * function, and declarations flagged important are discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;
using AlnoTo.Html.Css;

namespace Entities;

/// <summary>
/// Parses keyframe stops out of a <c>@keyframes</c> block body into
/// <see cref="CssKeyframe"/> values. Normal-flow declarations only.
/// </summary>
internal static class KeyframeReader
{
    public static IReadOnlyList<CssKeyframe> ParseKeyframes(string text, Func<string, IReadOnlyList<CssDeclaration>> parseDeclarations)
    {
        var keyframes = new List<CssKeyframe>();
        int pos = 0;
        // The 1000 cap is checked only at the top of the loop, so a multi-offset selector can
        // overshoot it: 999 stops plus a three-offset selector gives 1002.
        while (pos < text.Length && keyframes.Count < 1000)
        {
            int open = text.IndexOf('{', pos);
            if (open < 0) break;
            // The body runs to the first closing brace after the opening one. The selector is all
            // text between the previous closing brace and this opening brace.
            int close = text.IndexOf('}', open + 1);
            if (close < 0) break;
            string selector = text[pos..open], body = text[(open + 1)..close];
            pos = close + 1;
            var offsets = new List<double>();
            bool valid = true;
            // One invalid stop discards the whole segment; an empty part, as in "0%,", fails too.
            foreach (string stop in selector.Split(','))
            {
                if (TryParseStop(stop.Trim(), out double offset)) offsets.Add(offset);
                else { valid = false; break; }
            }
            // A skipped segment has already advanced pos, so scanning continues after it.
            if (!valid || offsets.Count == 0) continue;
            // One filtered list instance is shared by every keyframe created from this selector.
            var decls = parseDeclarations(body).Where(d => !d.IsImportant).ToList();
            foreach (double offset in offsets) keyframes.Add(new CssKeyframe(offset, decls));
        }
        return keyframes;
    }

    /// <summary>
    /// "50%" yields 0.5. Values below 0% or above 100% are rejected, and the stop is expected to be
    /// trimmed already.
    /// </summary>
    private static bool TryParseStop(string stop, out double offset)
    {
        offset = 0;
        string lower = stop.ToLowerInvariant();
        // The first keyword returns true with the offset left at 0.
        if (lower == StringTable.CachedString4537()) return true;
        if (lower == StringTable.CachedString4538()) { offset = 1; return true; }
        if (lower.EndsWith('%')
            && double.TryParse(lower[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double pct)
            && pct >= 0 && pct <= 100)
        {
            offset = pct / 100;
            return true;
        }
        return false;
    }
}
