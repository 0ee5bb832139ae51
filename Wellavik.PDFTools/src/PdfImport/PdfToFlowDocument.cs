using System.Linq;
using System.Text;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>
/// Semantic PDF→<see cref="FlowDocument"/> conversion: paragraphs with heading
/// detection from font size, bullet and numbered lists, tables, images and
/// running headers/footers. Each further source page starts after a page
/// break; unsupported object kinds are dropped.
/// </summary>
public static class PdfToFlowDocument
{
    /// <summary>A text line this much larger than the estimated body size is a heading.</summary>
    private const double HeadingSizeFactor = 1.35;

    /// <summary>
    /// Converts a PDF into an editable <see cref="FlowDocument"/>.
    /// <paramref name="skipped"/> names content kinds that were dropped;
    /// <paramref name="pageCount"/> reports the source page count.
    /// </summary>
    public static FlowDocument Convert(ReadOnlyMemory<byte> pdf, out IReadOnlyList<string> skipped, out int pageCount)
    {
        LayoutDocument layout = PdfToLayoutDocument.Convert(pdf);
        var skippedList = new List<string>();
        FlowDocument doc = Build(layout, skippedList);
        skipped = skippedList;
        pageCount = layout.Pages.Count;
        return doc;
    }

    /// <summary>
    /// Builds a <see cref="FlowDocument"/> from a <see cref="LayoutDocument"/>
    /// by linearizing each page top-to-bottom.
    /// </summary>
    private static FlowDocument Build(LayoutDocument layout, List<string> skipped)
    {
        // The whole flow takes the first page's size; A4 is used only when the document has no
        // pages.
        PageSize pageSize = layout.Pages.Count > 0 ? layout.Pages[0].Size : PageSize.A4;
        var flow = new FlowDocument(pageSize);
        double body = EstimateBodySize(layout);
        // Detected once, before the page loop, so the repeated header and footer frames are
        // removed from every page's body.
        HashSet<LayoutObject> excluded = DetectHeaderFooter(layout, out string? header, out string? footer);
        flow.HeaderText = header;
        flow.FooterText = footer;
        bool emittedAny = false;
        for (int p = 0; p < layout.Pages.Count; p++)
        {
            LayoutPage page = layout.Pages[p];
            // No break goes before the first page that produces content, so leading blank or fully
            // dropped pages do not leave an empty page at the start.
            if (p > 0 && emittedAny)
            {
                flow.PageBreak();
            }

            // Reading order: row from the top (descending top edge), columns left→right.
            List<LayoutObject> ordered = page.Objects
                .Where(o => !excluded.Contains(o))
                .OrderByDescending(o => o.Y + o.FrameSize.Height)
                .ThenBy(o => o.X)
                .ToList();
            List<string>? pending = null;
            bool pendingOrdered = false;
            foreach (LayoutObject obj in ordered)
            {
                // Consecutive list-looking paragraphs collapse into one list.
                if (obj is TextFrame tf && DetectListItems(tf) is var (ordered2, items))
                {
                    // A switch between bullets and numbers closes the current list, so the two
                    // kinds never merge into one list.
                    if (pending is not null && pendingOrdered != ordered2)
                    {
                        FlushList(flow, ref pending, pendingOrdered);
                    }

                    pending ??= [];
                    pending.AddRange(items);
                    pendingOrdered = ordered2;
                    emittedAny = true;
                    continue;
                }

                // Any other object closes a pending list, even a blank text frame that emits
                // nothing, so a whitespace-only frame splits two runs of list items.
                FlushList(flow, ref pending, pendingOrdered);
                emittedAny |= Emit(flow, obj, body, skipped);
            }

            // Pending items are flushed at the end of every page, so a list never continues across
            // a page break.
            FlushList(flow, ref pending, pendingOrdered);
        }

        return flow;
    }

    /// <summary>Emits a pending bullet/number list as a <see cref="FlowList"/>.</summary>
    private static void FlushList(FlowDocument flow, ref List<string>? items, bool ordered)
    {
        if (items is not null && items.Count > 0)
        {
            flow.List(items, ordered ? ListMarker.Decimal : ListMarker.Bullet);
        }

        // Always reset, even when the list was empty, so the next list item starts a fresh list.
        items = null;
    }

    /// <summary>
    /// Detects a running document header and footer: the topmost
    /// / bottommost text line of every page whose normalized text (page numbers
    /// folded to <c>#</c>) repeats on a clear majority of the (>= 2) pages.
    /// Returns the frames to drop from the body; writes the repeated texts into
    /// <paramref name="headerText"/> / <paramref name="footerText"/>.
    /// </summary>
    private static HashSet<LayoutObject> DetectHeaderFooter(
        LayoutDocument layout, out string? headerText, out string? footerText)
    {
        headerText = null;
        footerText = null;
        var excluded = new HashSet<LayoutObject>();
        if (layout.Pages.Count < 2)
        {
            return excluded;
        }

        var topCandidates = new List<(TextFrame Frame, string Normalized, int Page)>();
        var bottomCandidates = new List<(TextFrame Frame, string Normalized, int Page)>();
        for (int p = 0; p < layout.Pages.Count; p++)
        {
            // Page heights can differ, so each page's thresholds use that page's own height.
            double pageHeight = layout.Pages[p].Size.HeightPoints;
            TextFrame? topmost = null;
            TextFrame? bottommost = null;
            double maxTop = double.NegativeInfinity;
            double minBottom = double.PositiveInfinity;
            foreach (LayoutObject obj in layout.Pages[p].Objects)
            {
                // Single-line frames only: a multi-line frame is real flowing body text.
                if (obj is not TextFrame t || string.IsNullOrWhiteSpace(t.Text)
                    || t.Text.Contains('\n', System.StringComparison.Ordinal))
                {
                    continue;
                }

                double top = t.Y + t.FrameSize.Height;
                if (top > maxTop)
                {
                    maxTop = top;
                    topmost = t;
                }

                if (t.Y < minBottom)
                {
                    minBottom = t.Y;
                    bottommost = t;
                }
            }

            // Y grows upward, so the top edge must lie in the upper 20 % of the page; on an 842pt
            // page that is at least 673.6.
            if (topmost is not null && maxTop >= pageHeight * 0.8)
            {
                topCandidates.Add((topmost, topmost.Text.Trim(), p));
            }

            // A page with a single qualifying line supplies it as a header candidate when it lies
            // high enough, else as a footer candidate. The bottom edge must lie in the lower 20 %,
            // at most 168.4 on an 842pt page.
            if (bottommost is not null && (bottommost != topmost || maxTop < pageHeight * 0.8)
                && minBottom <= pageHeight * 0.2)
            {
                bottomCandidates.Add((bottommost, bottommost.Text.Trim(), p));
            }
        }

        // A real header/footer appears once per page; require a clear majority
        // (>50 %, minimum 2 pages). Within that, prefer the most repetitive
        // candidate (distinct pages wins, most frequent normalized text next).
        headerText = PickRepeated(topCandidates, layout.Pages.Count, excluded);
        footerText = PickRepeated(bottomCandidates, layout.Pages.Count, excluded);
        return excluded;
    }

    /// <summary>
    /// Among edge candidates, picks the line whose normalized text (digits /
    /// page numbers folded to <c>#</c>) repeats on the most pages, marks those
    /// frames as excluded from the body and returns the repeated text —
    /// the most frequent variant of it. Null when nothing reaches the
    /// majority threshold.
    /// </summary>
    private static string? PickRepeated(
        List<(TextFrame Frame, string Normalized, int Page)> candidates,
        int pageCount,
        HashSet<LayoutObject> excluded)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        // Group by the de-numbered key used here only for matching.
        var byKey = new Dictionary<string, List<(TextFrame Frame, string Normalized, int Page)>>(StringComparer.Ordinal);
        foreach ((TextFrame frame, string normalized, int page) in candidates)
        {
            // Page-numbered lines then share a key: "Page 3 of 10" and "Page 4 of 10" both become
            // "Page # of #".
            string key = NormalizeRepeated(normalized);
            if (key.Length == 0)
            {
                continue;
            }

            if (!byKey.TryGetValue(key, out List<(TextFrame Frame, string Normalized, int Page)>? set))
            {
                set = [];
                byKey[key] = set;
            }

            set.Add((frame, normalized, page));
        }

        List<(TextFrame Frame, string Normalized, int Page)>? best = null;
        int bestPages = 0;
        foreach (List<(TextFrame Frame, string Normalized, int Page)> set in byKey.Values)
        {
            int distinctPages = set.Select(c => c.Page).Distinct().Count();
            // Strict majority of all pages, with a floor of two: 5 pages need 3, 4 pages need 3, 2
            // pages need 2. Among sets with equal counts, the one found first stays, because only
            // a larger count replaces it.
            if (distinctPages >= 2 && distinctPages * 2 > pageCount && distinctPages > bestPages)
            {
                bestPages = distinctPages;
                best = set;
            }
        }

        if (best is null)
        {
            return null;
        }

        foreach ((TextFrame frame, _, _) in best)
        {
            excluded.Add(frame);
        }

        // Variants differing in page numbers: expose the most frequent one.
        return best.GroupBy(c => c.Normalized, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .First()
            .Key;
    }

    /// <summary>Folds every run of digits to a single <c>#</c> for de-numbering.</summary>
    private static string NormalizeRepeated(string text)
    {
        var builder = new StringBuilder(text.Length);
        bool inDigits = false;
        foreach (char c in text)
        {
            // char.IsDigit also matches non-ASCII decimal digits, so those fold to # too.
            if (char.IsDigit(c))
            {
                if (!inDigits)
                {
                    builder.Append('#');
                    inDigits = true;
                }

                continue;
            }

            builder.Append(c);
            inDigits = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Emits one layout object into the flow; returns whether it contributed
    /// content. Dropped kinds are recorded in <paramref name="skipped"/>.
    /// </summary>
    private static bool Emit(FlowDocument flow, LayoutObject obj, double bodySize, List<string> skipped)
    {
        switch (obj)
        {
            // The guarded case must come before the bare TextFrame case. Blank text then returns
            // false without being listed as skipped and does not count as content for page breaks.
            case TextFrame text when !string.IsNullOrWhiteSpace(text.Text):
                EmitText(flow, text, bodySize);
                return true;
            case TextFrame:
                return false;
            case TableFrame table:
                flow.Table(table);
                return true;
            // An image with empty bytes falls through to default and is reported under its type
            // name.
            case ImageFrame { ImageBytes.IsEmpty: false } image:
                return EmitImage(flow, image, skipped);
            default:
                skipped.Add(obj.GetType().Name);
                return false;
        }
    }

    /// <summary>Emits a text line/paragraph, promoting large type to a heading.</summary>
    private static void EmitText(FlowDocument flow, TextFrame text, double bodySize)
    {
        // A frame without a font size takes the body size, which keeps it below the heading
        // threshold.
        double size = text.Style.FontSize > 0 ? text.Style.FontSize : bodySize;

        // Only single-line frames become headings; multi-line frames are real
        // flowing paragraphs.
        if (!text.Text.Contains('\n', System.StringComparison.Ordinal) && size >= bodySize * HeadingSizeFactor)
        {
            double ratio = size / bodySize;
            // With a 10pt body: 18pt is level 1, 15pt is level 2, 14pt is level 3, and 13pt stays
            // a paragraph.
            int level = ratio >= 1.8 ? 1 : ratio >= 1.5 ? 2 : 3;
            flow.Heading(text.Text, level);
        }
        else
        {
            // The explicit size means frames that had no font size are written at the body size.
            flow.Paragraph(text.Text, text.Style with { FontSize = size });
        }

        // A URL-annotated text run becomes a real clickable link right after
        // its paragraph.
        string? linkUrl = text.LinkUrl;
        if (linkUrl is not null && linkUrl.Length > 0)
        {
            // The link follows whatever was emitted for the frame, whether a heading or a
            // paragraph.
            flow.Link(linkUrl);
        }
    }

    /// <summary>
    /// A text frame that looks like a list: every non-blank line starts with a
    /// bullet glyph or an enumeration marker, all of the same kind.
    /// </summary>
    private static (bool Ordered, IReadOnlyList<string> Items)? DetectListItems(TextFrame frame)
    {
        if (string.IsNullOrWhiteSpace(frame.Text))
        {
            return null;
        }

        var items = new List<string>();
        bool? ordered = null;
        foreach (string line in frame.Text.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            (bool kind, string item)? parsed = TryListLine(line);
            if (parsed is null)
            {
                return null;
            }

            if (ordered is null)
            {
                ordered = parsed.Value.kind;
            }
            else if (ordered.Value != parsed.Value.kind)
            {
                return null; // mixed bullets and numbers: render as plain text
            }

            items.Add(parsed.Value.item);
        }

        // A non-empty item list means at least one line set the kind, so the null-forgiving access
        // holds.
        return items.Count > 0 ? (ordered!.Value, items) : null;
    }

    /// <summary>
    /// Splits one text line into (ordered, remainder) when it starts with a list
    /// marker: a bullet glyph (<c>•‣●○▪◦⁃∙·–—-*</c>) or an enumeration
    /// (<c>1.</c> / <c>1)</c> / <c>a)</c> / <c>b.</c>), both
    /// requiring whitespace behind the marker.
    /// </summary>
    private static (bool Ordered, string Item)? TryListLine(string line)
    {
        string trimmed = line.TrimStart();
        // A marker needs at least one character after it; single-character lines are never items.
        if (trimmed.Length < 2)
        {
            return null;
        }

        const string bullets = "•‣●○▪◦⁃∙·–—-*";
        // Requiring whitespace after the glyph keeps "-5" or "*bold" from being read as bullets.
        if (bullets.IndexOf(trimmed[0]) >= 0 && char.IsWhiteSpace(trimmed[1]))
        {
            string item = trimmed.Substring(1).TrimStart();
            return item.Length > 0 ? (false, item) : null;
        }

        // Enumeration: leading digits or one letter, then ')' or '.', then space.
        int i = 0;
        // Only one letter is accepted, so "e.g. foo" is not a list line ('g' follows the letter),
        // while "12) foo" gives i = 2.
        if (char.IsAsciiDigit(trimmed[0]))
        {
            while (i < trimmed.Length && char.IsAsciiDigit(trimmed[i]))
            {
                i++;
            }
        }
        else if (char.IsAsciiLetter(trimmed[0]))
        {
            i = 1;
        }

        // i > 0 means a digit run or a letter was found. A marker followed only by whitespace
        // yields no item.
        if (i > 0 && i < trimmed.Length && (trimmed[i] == ')' || trimmed[i] == '.')
            && i + 1 < trimmed.Length && char.IsWhiteSpace(trimmed[i + 1]))
        {
            string item = trimmed.Substring(i + 1).TrimStart();
            return item.Length > 0 ? (true, item) : null;
        }

        return null;
    }

    /// <summary>
    /// Adds an image to the flow with its frame size and fit; decode failures
    /// are recorded in <paramref name="skipped"/>.
    /// </summary>
    private static bool EmitImage(FlowDocument flow, ImageFrame image, List<string> skipped)
    {
        try
        {
            flow.Image(image.ImageBytes, image.FrameSize.Width,
                image.FrameSize.Height, image.Fit);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.InvalidDataException
            or NotSupportedException)
        {
            skipped.Add("Image(undecodable)");
            return false;
        }
    }

    /// <summary>
    /// The body font size: the most common text size on the PDF (counted per
    /// text frame). Falls back to 12pt for pages without embedded text.
    /// </summary>
    private static double EstimateBodySize(LayoutDocument layout)
    {
        var weights = new Dictionary<double, int>();
        foreach (LayoutPage page in layout.Pages)
        {
            foreach (LayoutObject obj in page.Objects)
            {
                if (obj is TextFrame text && text.Text?.Length > 0 && text.Style.FontSize > 0)
                {
                    // Rounding to 0.1pt merges near-equal sizes: 11.96 and 12.04 both count as
                    // 12.0.
                    double size = Math.Round(text.Style.FontSize, 1);
                    weights[size] = weights.TryGetValue(size, out int n) ? n + 1 : 1;
                }
            }
        }

        if (weights.Count == 0)
        {
            return 12;
        }

        // Equal counts resolve to the smaller size, so the result does not depend on dictionary
        // order.
        return weights.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
    }
}
