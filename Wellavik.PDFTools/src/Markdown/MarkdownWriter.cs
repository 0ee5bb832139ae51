using System.Globalization;
using System.Text;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Markdown;

/// <summary>
/// Writes a <see cref="FlowDocument"/> as CommonMark — what a blog, a static-site
/// generator or a README wants.
///
/// <para><b>Markdown is not a page description — say what that costs.</b> It has no
/// pages, no fixed sizes, no columns, no floating images and no headers or footers; so
/// a document <i>loses</i> those things rather than gaining a Markdown rendering. Text,
/// headings, lists, tables, the inline emphasis and links, images and formulas as
/// <c>```latex</c> blocks carry over. Everything else is reported in <see cref="MarkdownWriteReport"/>.</para>
///
/// <para>Output is deterministic: the same document always yields the same bytes. UTF-8
/// without a byte-order mark.</para>
/// </summary>
public static class MarkdownWriter
{
    /// <summary>Writes a <see cref="FlowDocument"/> as CommonMark.</summary>
    public static MarkdownWriteResult Write(FlowDocument document, MarkdownWriteOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var markdown = WriteText(document, options, out var report);
        // Encoding.UTF8.GetBytes writes no byte-order mark; that would come only from the
        // preamble, which is not added.
        return new MarkdownWriteResult(Encoding.UTF8.GetBytes(markdown), report);
    }

    /// <summary>Like <see cref="Write(FlowDocument, MarkdownWriteOptions?)"/>, but the text.</summary>
    public static string WriteText(FlowDocument document, MarkdownWriteOptions? options, out MarkdownWriteReport report)
    {
        ArgumentNullException.ThrowIfNull(document);
        // FlowDocument carries its own title/author — flow them into the export metadata.
        var withMeta = LayoutContentExport.FromFlow(document) with
        {
            Metadata = new FlowExportMetadata(
                document.Title,
                document.Author,
                document.Subject,
                document.Keywords),
        };
        return WriteText(withMeta, options, out report);
    }

    /// <summary>Writes a <see cref="LayoutDocument"/> as CommonMark.</summary>
    public static MarkdownWriteResult Write(LayoutDocument document, MarkdownWriteOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var markdown = WriteText(document, options, out var report);
        return new MarkdownWriteResult(Encoding.UTF8.GetBytes(markdown), report);
    }

    /// <summary>Like <see cref="Write(LayoutDocument, MarkdownWriteOptions?)"/>, but the text.</summary>
    public static string WriteText(LayoutDocument document, MarkdownWriteOptions? options, out MarkdownWriteReport report)
    {
        ArgumentNullException.ThrowIfNull(document);
        return WriteText(LayoutContentExport.FromLayout(document), options, out report);
    }

    // One exporter for both instance kinds.
    internal static string WriteText(FlowExportDocument export, MarkdownWriteOptions? options, out MarkdownWriteReport report)
    {
        ArgumentNullException.ThrowIfNull(export);
        IReadOnlyList<FlowContentItem> items = export.Items;
        // Without options FrontMatter is false, so metadata is reported rather than written.
        var opt = options ?? new MarkdownWriteOptions();
        var notes = new List<string>();
        var blocks = new List<string>();
        var footnotes = new List<(int Number, string Text)>();
        FlowAnnotations annotations = export.Annotations;
        // Notes are numbered before any block is written, so the marks in the text and the
        // definitions share one number.
        IReadOnlyDictionary<string, int> noteNumbers = AlnoTo.Layout.FlowDocumentLevel.NumberNotes(items, annotations);

        // Front matter is the first block so its "---" line opens the file, where the front-matter
        // convention expects it.
        AppendFrontMatter(blocks, export.Metadata ?? new FlowExportMetadata(), opt, notes);
        foreach (var item in items)
        {
            string? block = Block(item, notes, footnotes, annotations, noteNumbers, export.CrossReferencePages);
            // Empty blocks are dropped so the join never writes stacked blank lines.
            if (block is not null && block.Length > 0) blocks.Add(block);
        }
        // Document-level losses are reported after those of the items.
        ReportDocumentLevel(export, noteNumbers, notes);
        if (footnotes.Count > 0)
        {
            var sb = new StringBuilder();
            foreach (var (number, text) in footnotes)
                sb.Append("[^").Append(number.ToString(CultureInfo.InvariantCulture)).Append("]: ").Append(Inline(text)).Append('\n');
            // All definitions form one block, one per line. The trailing newline is trimmed
            // because the join adds the blank line between blocks.
            blocks.Add(sb.ToString().TrimEnd('\n'));
        }
        AppendComments(blocks, annotations, notes, export.FramePages);

        report = new MarkdownWriteReport(notes);
        // Blocks are separated by one blank line and the text ends with a newline. A document with
        // no block yields the empty string, not a lone newline.
        return blocks.Count > 0 ? string.Join("\n\n", blocks) + "\n" : string.Empty;
    }

    /// <summary>
    /// The comments of an <b>instance</b>. Anchored to flow items, they reach Markdown
    /// as an appendix — Markdown has no margin; replies indent beneath what they answer.
    /// </summary>
    private static void AppendComments(
        List<string> blocks,
        FlowAnnotations annotations,
        List<string> notes,
        IReadOnlyDictionary<string, int>? framePages = null)
    {
        // Without comments there is no "Kommentare" heading.
        if (!FlowDocumentLevel.HasComments(annotations)) return;

        var sb = new StringBuilder("## Kommentare\n\n");
        // The visited set: a replies chain is an author's array and may loop — without
        // it this would not terminate.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (FlowComment root in FlowDocumentLevel.CommentRoots(annotations))
            AppendComment(sb, annotations, root, depth: 0, seen, framePages);
        blocks.Add(sb.ToString().TrimEnd('\n'));
        // Said once per document, however many comments there are.
        notes.Add("Die Kommentare stehen als angehaengter Abschnitt „Kommentare“, nicht an ihrer Textstelle — Markdown kennt keinen Kommentar-Randbereich.");
    }

    private static void AppendComment(
        StringBuilder sb,
        FlowAnnotations annotations,
        FlowComment comment,
        int depth,
        HashSet<string> seen,
        IReadOnlyDictionary<string, int>? framePages)
    {
        // The visited set also means a comment reached twice is printed once, at its first place.
        // A loop in the replies ends at the repeated id.
        if (!seen.Add(comment.Id)) return;

        // Two spaces per depth, so a reply to a reply starts with four spaces.
        sb.Append(new string(' ', depth * 2)).Append("- **").Append(Inline(comment.Author)).Append("**");
        if (comment.Timestamp is { Length: > 0 } stamp)
            sb.Append(" (").Append(Inline(stamp)).Append(')');
        if (framePages is not null && framePages.TryGetValue(comment.Anchor.FrameName, out int page))
            sb.Append(" (S. ").Append((page + 1).ToString(CultureInfo.InvariantCulture)).Append(')');
        sb.Append(": ").Append(Inline(comment.Text));
        if (comment.Resolved) sb.Append(" [erledigt]");
        sb.Append('\n');
        foreach (FlowComment reply in annotations.Replies(comment.Id))
            AppendComment(sb, annotations, reply, depth + 1, seen, framePages);
    }

    /// <summary>
    /// Notes what the document level holds that Markdown cannot carry — each its own
    /// sentence, so 'what was this document worth in Markdown' is countable afterwards.
    /// Change marks are no loss: the text already carries the accepted state, exactly
    /// as in the plain-text export.
    /// </summary>
    private static void ReportDocumentLevel(
        FlowExportDocument export,
        IReadOnlyDictionary<string, int> noteNumbers,
        List<string> notes)
    {
        if (FlowDocumentLevel.HasRevisions(export.Annotations))
            notes.Add("Die Aenderungsverfolgung geht verloren: im Text steht die Endfassung (alle Aenderungen angenommen). Markdown hat kein Gegenstueck zu ins/del, und ein geloeschtes Stueck als rohes HTML einzuschieben wuerde Text hinzufuegen, der in der Endfassung gar nicht steht.");

        // Orphans are notes with no id, or with an id NumberNotes left unnumbered. With no
        // annotations the count is 0.
        int orphans = export.Annotations?.Notes.Count(n =>
            string.IsNullOrEmpty(n.Id) || !noteNumbers.ContainsKey(n.Id)) ?? 0;
        if (orphans > 0)
            notes.Add(FlowDocumentLevel.VerwaisteNoteHinweis(orphans));

        if (export.Sections.Count > 0)
            notes.Add("Die Abschnitte (Seitenformat, Raender, Spalten, laufende Kopf- und Fusszeilen) gehen verloren — Markdown kennt keine Seiten; und wo ein Abschnitt beginnt, sagt die flache Export-Sicht nicht.");
        if (export.Fields.Count > 0)
            notes.Add("Das Feld-Verzeichnis (Seitenzahl, Datum, Querverweis) geht verloren: im Text steht der zuletzt berechnete Wert, und wo der Platzhalter stand, sagt die Export-Sicht nicht.");
    }

    // ---- front matter -------------------------------------------------------

    /// <summary>
    /// The document metadata as YAML front matter — the convention static-site
    /// generators read. The default is off, and without the option the metadata is
    /// dropped and <b>said</b> dropped — Markdown's loss is never silent.
    /// </summary>
    private static void AppendFrontMatter(
        List<string> blocks, FlowExportMetadata meta,
        MarkdownWriteOptions opt, List<string> notes)
    {
        var fields = new List<(string Key, string Value)>
        {
            ("title", meta.Title),
            ("author", meta.Author),
            ("description", meta.Subject),
            ("keywords", meta.Keywords),
        }.Where(f => !string.IsNullOrEmpty(f.Value)).ToList();
        // With no non-empty field nothing is written and nothing is reported, whatever the option
        // says.
        if (fields.Count == 0) return;

        if (!opt.FrontMatter)
        {
            // This note is added on every run where metadata exists and the option is off.
            notes.Add("Die Metadaten wurden nicht geschrieben — Markdown hat kein Metadaten-Feld; mit FrontMatter = true gehen sie als YAML-Vorspann hinaus.");
            return;
        }

        var sb = new StringBuilder("---\n");
        foreach (var (key, value) in fields) sb.Append(key).Append(": \"").Append(value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal).Replace("\r", "\\r", StringComparison.Ordinal)).Append("\"\n");
        sb.Append("---");
        blocks.Add(sb.ToString());
    }

    // ---- blocks -------------------------------------------------------------

    private static string? Block(
        FlowContentItem item,
        List<string> notes,
        List<(int Number, string Text)> footnotes,
        FlowAnnotations annotations,
        IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        if (item is FlowHeadingItem heading)
        {
            // Levels are first held to 1–9, so the note never names a level above 9. A level below
            // 1 becomes 1 without a note.
            int level = Math.Clamp(heading.Level, 1, 9);
            if (level > 6)
            {
                notes.Add($"Ueberschrift der Ebene {level} auf 6 herabgestuft — Markdown kennt nur " +
                          "sechs Ebenen.");
                level = 6;
            }
            // LineStart: a leading '#', '+', '-', '=' or a digit run followed by '.'
            // or ')' would open another block.
            string hText = LineStart(HeadingText(heading, annotations, noteNumbers, footnotes, notes));
            // LineStart works on the text alone, before WrapLink; when there is a link, its "["
            // then opens the line.
            return new string('#', level) + " " + WrapLink(hText, item.LinkUrl);
        }

        if (item is FlowParagraphItem paragraph)
        {
            // Definitions go out in the order they are collected here, not sorted by number.
            if (paragraph.Footnotes is { Count: > 0 } bodyNotes) footnotes.AddRange(bodyNotes);
            // Document-level notes join the reference mark BEFORE Runs(): the
            // `[^n]` syntax the footnote pipeline already writes out. Two note paths
            // must not both write a block's notes — double would be the lie.
            IReadOnlyList<FlowNote> linked = FlowDocumentLevel.NotesFor(annotations, item);
            // Marks are inserted only when notes are linked; otherwise the runs go through
            // unchanged.
            IReadOnlyList<FlowContentRun> body = linked.Count > 0
                ? FlowDocumentLevel.InsertNoteMarks(paragraph.Runs, linked, noteNumbers)
                : paragraph.Runs;
            // A linked note without a number gets no definition line.
            foreach (FlowNote linkedNote in linked)
                if (noteNumbers.TryGetValue(linkedNote.Id, out int noteMark))
                    footnotes.Add((noteMark, linkedNote.Text));
            string text = Runs(body, notes, crossReferencePages);
            return text.Length == 0 ? null : WrapLink(LineStart(text), item.LinkUrl);
        }

        if (item is FlowListItem list)
        {
            var sb = new StringBuilder();
            // A start number below 1 becomes 1. With StartNumber 3 the items read "3.", "4.", and
            // so on.
            int number = list.StartNumber < 1 ? 1 : list.StartNumber;
            foreach (string line in list.Items)
            {
                // The model has no list level, so every item goes out flush.
                sb.Append(list.Ordered ? (number++).ToString(CultureInfo.InvariantCulture) + ". " : "- ");
                sb.Append(Inline(line)).Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        if (item is FlowTableItem table) return Table(table, notes, crossReferencePages);

        if (item is FlowImageItem image)
        {
            // Only PNG, JPEG, GIF and WebP are recognised by their leading bytes. Any other format
            // is dropped with a note.
            string? mime = MimeOf(image.Bytes.Span);
            if (mime is null)
            {
                notes.Add("Ein Bild in einem unbekannten Format wurde weggelassen.");
                return null;
            }
            // The whole image is inlined. Base64 makes it about a third larger, so 30,000 bytes
            // become 40,000 characters.
            string dataUrl = $"data:{mime};base64,{Convert.ToBase64String(image.Bytes.Span)}";
            // One note per image, not one per document.
            notes.Add("Ein Bild ging als Daten-URL hinaus; Markdown kennt keine Bildmasse — Breite und Hoehe gehen verloren.");
            return WrapLink($"![](" + dataUrl + ")", item.LinkUrl);
        }

        if (item is FlowPageBreakItem)
        {
            notes.Add("Ein Seitenumbruch wurde weggelassen — Markdown kennt keine Seiten, und eine Trennlinie waere etwas anderes.");
            return null;
        }

        if (item is FlowFormulaItem formula)
        {
            // The source, not a rendering — Markdown has no math mode.
            notes.Add("Eine Formel ging als latex-Codeblock hinaus — Markdown setzt sie nicht.");
            // The LaTeX source goes out unchanged inside a fence tagged latex.
            return "```latex\n" + formula.Latex + "\n```";
        }

        if (item is FlowUnsupportedItem u)
        {
            notes.Add("Nicht nach Markdown abbildbar und weggelassen: " + u.Description + ".");
            return null;
        }

        return null;
    }

    private static string Table(FlowTableItem table, List<string> notes, IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        if (table.Merges.Count > 0)
            notes.Add("Die Tabelle traegt verbundene Zellen; eine Pipe-Tabelle kennt keinen Verbund — die Tabelle bleibt rechteckig, jede Zelle steht einzeln da.");
        // The merge note comes before this check, so an empty table with merges still reports
        // them. The empty string is then dropped by the caller, like a null block.
        if (table.Columns == 0 || table.Rows == 0) return string.Empty;

        var sb = new StringBuilder();
        for (int row = 0; row < table.Rows; row++)
        {
            sb.Append('|');
            for (int col = 0; col < table.Columns; col++)
            {
                // Cells are found by position. A missing cell stays empty, and of two cells at one
                // position the first in Cells wins.
                var cell = table.Cells.FirstOrDefault(c => c.Row == row && c.Col == col);
                string content = cell is null ? string.Empty : Runs(cell.Runs, notes, crossReferencePages);
                // A table cell is a line: a line break is one space, '|' is escaped.
                content = content.Replace("\n", " ", StringComparison.Ordinal).Trim();
                sb.Append(' ').Append(content).Append(" |");
            }
            sb.Append('\n');

            // The delimiter row after the first row; a pipe table has one header row.
            if (row == 0)
            {
                sb.Append('|');
                // One " --- |" per column, so three columns give "| --- | --- | --- |".
                for (int col = 0; col < table.Columns; col++) sb.Append(" --- |");
                sb.Append('\n');
            }
        }
        return sb.ToString().TrimEnd('\n');
    }

    private static string HeadingText(
        FlowHeadingItem heading,
        FlowAnnotations annotations,
        IReadOnlyDictionary<string, int> noteNumbers,
        List<(int Number, string Text)> footnotes,
        List<string> notes)
    {
        IReadOnlyList<FlowNote> linked = AlnoTo.Layout.FlowDocumentLevel.NotesFor(annotations, heading);
        // Without linked notes the heading is escaped directly. With notes it goes through Runs,
        // which escapes the same way but gets no page map.
        if (linked.Count == 0) return Inline(heading.Text);
        foreach (FlowNote n in linked)
            if (noteNumbers.TryGetValue(n.Id, out int number)) footnotes.Add((number, n.Text));
        return Runs(AlnoTo.Layout.FlowDocumentLevel.InsertNoteMarks(
            new[] { new FlowContentRun(heading.Text) }, linked, noteNumbers), notes);
    }

    // ---- inline -------------------------------------------------------------

    private static string Runs(IReadOnlyList<FlowContentRun> runs, List<string> notes, IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        var sb = new StringBuilder();
        foreach (var run in runs) sb.Append(Run(run, notes, crossReferencePages));
        return sb.ToString();
    }

    private static string Run(FlowContentRun run, List<string> notes, IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // A footnote run is only its mark. Its text and formatting are not written.
        if (run.FootnoteNumber is int number)
            return "[^" + number.ToString(CultureInfo.InvariantCulture) + "]";

        string text = Inline(run.Text);
        // Text that is empty after escaping writes nothing, not even its anchor or link.
        if (text.Length == 0) return string.Empty;

        // M2-C: a text mark asking for a PAGE NUMBER — the page is resolved. Markdown
        // has no pages; said once.
        string? crossPage = null;
        if (run.CrossReferenceName is { Length: > 0 } mark)
        {
            // A resolved page is appended as " (S. n)", the zero-based page plus one. An
            // unresolved mark adds a note for every occurrence, not once.
            if (crossReferencePages is not null && crossReferencePages.TryGetValue(mark, out int page))
                crossPage = " (S. " + (page + 1).ToString(CultureInfo.InvariantCulture) + ")";
            else
                notes.Add("Querverweis auf „" + mark + "“: die Seitenzahl steht erst beim Rendern fest und laesst sich in Markdown nicht einsetzen.");
        }

        // The text marks with no Markdown equivalent go out as the HTML they mean —
        // CommonMark allows raw inline HTML, and the note says it was used.
        if (run.Language is { Length: > 0 } language)
        {
            RawHtml(notes);
            text = "<span lang=\"" + AttributeValue(language) + "\">" + text + "</span>";
        }
        if (run.Underline)
        {
            RawHtml(notes);
            text = "<u>" + text + "</u>";
        }
        // Wrapping order, innermost first, is language span, underline, emphasis, mark, then link,
        // then the anchor in front. So bold, underlined, linked "x" becomes "[**<u>x</u>**](url)".
        if (run.Bold && run.Italic) text = "***" + text + "***";
        else if (run.Bold) text = "**" + text + "**";
        else if (run.Italic) text = "*" + text + "*";
        if (run.HighlightColor is { Count: > 0 })
        {
            RawHtml(notes);
            text = "<mark>" + text + "</mark>";
        }
        if (run.RunLinkUrl is { Length: > 0 } url)
            text = "[" + text + "](" + Url(url) + ")";
        else if (run.LinkTarget is { Length: > 0 } target)
            text = "[" + text + "](" + Url("#" + target) + ")";
        if (run.Anchor is { Length: > 0 } anchor)
        {
            RawHtml(notes);
            // The anchor goes in front of the link, not inside it. The page suffix comes after
            // both.
            text = "<a id=\"" + AttributeValue(anchor) + "\"></a>" + text;
        }
        if (crossPage is not null) text += crossPage;
        return text;
    }

    /// <summary>Wraps a block's text in an inline link — the text-flow model's block link.</summary>
    private static string WrapLink(string text, string? link) =>
        string.IsNullOrEmpty(link) ? text : "[" + text + "](" + Url(link) + ")";

    /// <summary>
    /// A destination as Markdown reads it: as-is, or — when it holds a space, a
    /// parenthesis or an angle bracket — in the angle-bracket form.
    /// </summary>
    private static string Url(string url) =>
        url.Any(c => c is ' ' or '(' or ')' or '<' or '>')
            ? "<" + url.Replace("<", "%3C", StringComparison.Ordinal)
                       .Replace(">", "%3E", StringComparison.Ordinal) + ">"
            : url;

    /// <summary>An HTML attribute value, with '&amp;', '"' and '&lt;' escaped.</summary>
    private static string AttributeValue(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
             .Replace("\"", "&quot;", StringComparison.Ordinal)
             .Replace("<", "&lt;", StringComparison.Ordinal);

    /// <summary>
    /// The text marks Markdown has no syntax for went out as HTML — CommonMark renders
    /// inline HTML, and the writer says so, once.
    /// </summary>
    private static void RawHtml(List<string> notes)
    {
        const string note = "Unterstrichen, Hervorhebung, Sprache und Sprungmarken kennt Markdown nicht — sie gingen als rohes HTML hinaus.";
        if (!notes.Contains(note)) notes.Add(note);
    }

    /// <summary>
    /// The model is plain text, so Markdown punctuation in it would ATTACH to the text
    /// and become formatting. Escaped with the backslash CommonMark defines, with '&'
    /// and the angle brackets — which CommonMark would also read as raw HTML.
    /// </summary>
    private static string Inline(string text)
    {
        // Null and empty input both give the empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // Only '&' and the angle brackets become entities. '#', '+', '-' and digits are left
            // to LineStart, since they matter only at a line's start. Line breaks pass through.
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '*': case '[': case '\\': case ']': case '_': case '`': case '|':
                    sb.Append('\\').Append(ch); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes the block markers CommonMark reads at the START of a line: an ATX
    /// heading, a list bullet, a thematic break, an ordered-list prefix, or a
    /// setext-heading underline. Applied to headings and paragraphs only — list
    /// items and table rows carry their own line context.
    /// </summary>
    private static string LineStart(string text)
    {
        if (text.Length == 0) return text;
        if (text.Contains('\n')) return string.Join('\n', text.Split('\n').Select(LineStart));
        // '*' and '_' need nothing here because Inline has already escaped them.
        if (text[0] is '#' or '+' or '-' or '=') return "\\" + text;
        int i = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        // Only a digit run followed by '.' or ')' is escaped, right after the digits. "12. Mai"
        // becomes "12\. Mai", while "12" or "12a" stay as they are.
        return i > 0 && i < text.Length && (text[i] == ')' || text[i] == '.')
            ? text[..i] + "\\" + text[i..]
            : text;
    }

    /// <summary>The MIME type of a raster image by its magic bytes; null when unknown.</summary>
    private static string? MimeOf(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G' ? "image/png"
        : bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg"
        : bytes.Length >= 3 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' ? "image/gif"
        : bytes.Length >= 12 && bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F' && bytes[8] == (byte)'W' && bytes[9] == (byte)'E' && bytes[10] == (byte)'B' && bytes[11] == (byte)'P' ? "image/webp"
        : null;
}

/// <summary>What is asked of the Markdown export.</summary>
public sealed record MarkdownWriteOptions
{
    /// <param name="FrontMatter">The document metadata (title, author, description) as YAML front matter — the convention static-site generators read.</param>
    public MarkdownWriteOptions(bool FrontMatter = false) => this.FrontMatter = FrontMatter;

    /// <summary>
    /// The document metadata as YAML front matter — <c>title</c> / <c>author</c> /
    /// <c>description</c>, the convention every static-site generator reads. Off by
    /// default: a document's metadata is not always for a Markdown consumer. With the
    /// option off, the metadata is dropped — and said dropped, on every run.
    /// </summary>
    public bool FrontMatter { get; init; }

    /// <summary>
    /// Lets the options be deconstructed positionally, matching the constructor.
    /// </summary>
    public void Deconstruct(out bool FrontMatter) => FrontMatter = this.FrontMatter;
}
