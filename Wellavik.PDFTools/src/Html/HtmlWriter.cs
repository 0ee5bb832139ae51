/*
 * Turns either a flow document or a layout document into one standalone HTML page, returned as a
 * string or as UTF-8 bytes together with a report of everything that could not be carried over.
 * All public overloads first reduce their input to a FlowExportDocument and then call the internal
 * WriteText, which walks the items in order and appends each block to a body builder. Two lists
 * travel through every block writer: the warnings that become the report, and the footnotes
 * gathered from paragraphs, notes and table cells. The note numbering is computed once up front,
 * so that in-text marks and the closing footnote list use the same numbers. The head, holding the
 * metadata and @page rules, is built only after the body is complete, and the body is then copied
 * into it.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Html;

/// <summary>
/// Schreibt ein Layout aus <see cref="AlnoTo.Layout"/> nach HTML.
/// </summary>
/// <remarks>
/// Die Entnahme geht ueber <see cref="FlowExportDocument"/>, die nach aussen gehende Sicht des Layout-Moduls.
///
/// Abbildung: Ueberschriften → h1..h6 (darueber hinaus als <c>div role="heading"</c>),
/// Absaetze/Listen/Tabellen/Bilder/Formeln → p, ul/ol, table, img (data:-URI),
/// Abbruch → <c>break-after:page</c>, nicht abbildbar → Hinweis, der im Bericht landet.
/// Schrift wird ueber Groesse, Fett, Kursiv, Unterstrichen und Farbe erhalten.
/// </remarks>
public static partial class HtmlWriter
{
    /// <summary>Schreibt ein Layout als eigenstaendige HTML-Datei (UTF-8).</summary>
    public static HtmlWriteResult Write(FlowDocument document, HtmlWriteOptions? options = null)
    {
        // The null check runs before the conversion, so a null document fails here and not inside
        // the flow export.
        ArgumentNullException.ThrowIfNull(document);
        // The text is produced by the string overload, which also fills the report that is handed
        // on unchanged.
        var text = WriteText(document, options, out var report);
        // The encoder writes no byte order mark, so the bytes begin directly with "<!DOCTYPE
        // html>" and agree with the meta charset="utf-8" written in the head.
        return new HtmlWriteResult(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text), report);
    }

    /// <summary>Schreibt ein editierbares Fliesselement-Modell nach HTML.</summary>
    /// <remarks>
    /// Diese Sicht ergaenzt die Metadaten des Dokuments, die ausserhalb der Fliesselement-Liste liegen.
    /// </remarks>
    public static string WriteText(FlowDocument document, HtmlWriteOptions? options, out HtmlWriteReport report)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The with expression keeps everything FromFlow produced and overrides only Metadata,
        // taking the five values from the document itself; they later become the title element and
        // the author, description, keywords and generator meta tags.
        var export = LayoutContentExport.FromFlow(document) with
        {
            Metadata = new FlowExportMetadata(
                document.Title, document.Author, document.Subject, document.Keywords, document.Creator)
        };
        // From here on the flow path and the layout path share one writer.
        return WriteText(export, options, out report);
    }

    /// <summary>Schreibt ein Layout als eigenstaendige HTML-Datei (UTF-8).</summary>
    public static HtmlWriteResult Write(LayoutDocument document, HtmlWriteOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var text = WriteText(document, options, out var report);
        // Same encoding step as the flow overload: UTF-8 without a byte order mark.
        return new HtmlWriteResult(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text), report);
    }

    /// <summary>Schreibt ein Layout nach HTML.</summary>
    public static string WriteText(LayoutDocument document, HtmlWriteOptions? options, out HtmlWriteReport report)
    {
        ArgumentNullException.ThrowIfNull(document);
        // No metadata is added here, so the title and meta tags depend only on what FromLayout
        // puts into the export; if it leaves Metadata null, the internal writer falls back to an
        // all-null record.
        return WriteText(LayoutContentExport.FromLayout(document), options, out report);
    }

    internal static string WriteText(FlowExportDocument export, HtmlWriteOptions? options, out HtmlWriteReport report)
    {
        ArgumentNullException.ThrowIfNull(export);
        var items = export.Items;
        // With no options a default instance is used; a language that is null or whitespace leads
        // to an html element with no lang attribute.
        var writeOptions = options ?? new HtmlWriteOptions(null);
        // An all-null record still gives a title element (an empty one) but suppresses every meta
        // tag, because AppendMeta skips empty values.
        var metadata = export.Metadata ?? new FlowExportMetadata(null, null, null, null, null);
        // Every step appends human-readable warnings here, and the list becomes the
        // HtmlWriteReport at the very end.
        var warnings = new List<string>();
        // Entries are collected in document order but are written sorted by number in
        // WriteFootnoteSection.
        var footnotes = new List<(int Number, string Content)>();
        // The base size is computed once over all items; runs at this size get no font-size
        // declaration, which keeps the inline styles short.
        var baseSize = MostCommonFontSize(items);
        var annotations = export.Annotations;
        // Abschnitte liegen nicht in der Fliesselement-Liste, sondern als Grenzmarken zwischen
        // ihnen: jede Grenze wird zu einem <section>, das die Bloecke bis zur naechsten Grenze umschliesst.
        var namedSections = items.Any(i => i is FlowSectionBreakItem);
        // The numbers are fixed for the whole document before any block is written, so a note mark
        // and its footnote entry always carry the same number.
        var noteNumbers = FlowDocumentLevel.NumberNotes(items, annotations);
        var body = new StringBuilder();
        // Counts the currently open section elements; because each boundary closes the previous
        // one before opening its own, it never goes above 1.
        var openSections = 0;
        foreach (var item in items)
        {
            if (item is FlowSectionBreakItem boundary)
            {
                // Sections are not nested. For the items [A, boundary 0, B, boundary 1, C], A
                // stays outside any section, B goes into section "abschnitt1" and C into
                // "abschnitt2".
                if (openSections > 0)
                {
                    body.Append("</section>\n");
                    openSections--;
                }
                // The class comes from the boundary's SectionIndex via SectionClass, the same
                // naming AppendSectionRules uses for position i in export.Sections, which is how
                // the element and its page rule find each other.
                body.Append("<section class=\"").Append(SectionClass(boundary.SectionIndex)).Append("\">\n");
                openSections++;
                // A boundary writes no block of its own.
                continue;
            }
            // All other items go through WriteBlock, which appends to the body and to the shared
            // warning and footnote lists.
            WriteBlock(body, item, baseSize, warnings, footnotes, annotations, noteNumbers, export.CrossReferencePages);
        }
        // The post-decrement loop closes whatever is still open after the last item; with at most
        // one open section it runs once or not at all.
        while (openSections-- > 0)
        {
            body.Append("</section>\n");
        }

        // The footnote list is written after all sections are closed, so it sits at body level and
        // holds the entries from every block.
        WriteFootnoteSection(body, footnotes);
        // The comment aside follows the footnotes and gets the frame-to-page map so each comment
        // can show its page.
        WriteCommentSection(body, annotations, warnings, export.FramePages);
        // Document-level losses are reported after the body, so the orphan count is checked
        // against the final note numbering.
        ReportDocumentLevel(export, noteNumbers, warnings);

        // The outer document is assembled only now; AppendPageStyle may still add warnings, which
        // is why the report is created after it.
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n");
        sb.Append("<html");
        // Only a language with visible characters produces a lang attribute; the value is escaped
        // as an attribute.
        if (!string.IsNullOrWhiteSpace(writeOptions.Language))
        {
            sb.Append(" lang=\"").Append(EscapeAttribute(writeOptions.Language!)).Append('"');
        }
        sb.Append(">\n<head>\n<meta charset=\"utf-8\">\n");
        // The title element is always present, and it is empty when the metadata has no title.
        sb.Append("<title>").Append(Escape(metadata.Title ?? string.Empty)).Append("</title>\n");
        // Each of these four meta tags is left out when its value is null or empty.
        AppendMeta(sb, "author", metadata.Author);
        AppendMeta(sb, "description", metadata.Subject);
        AppendMeta(sb, "keywords", metadata.Keywords);
        AppendMeta(sb, "generator", metadata.Creator);
        // Page size, margins and columns go into a style element in the head; this call can also
        // add warnings.
        AppendPageStyle(sb, export, namedSections, warnings);
        sb.Append("</head>\n<body>\n");
        sb.Append(body);
        sb.Append("</body>\n</html>\n");
        // The report is built last, so it holds the warnings from the body, the comment section,
        // the document level and the page style.
        report = new HtmlWriteReport(warnings);
        return sb.ToString();
    }

    private static void AppendPageStyle(
        StringBuilder sb, FlowExportDocument export, bool namedSections, List<string> notes)
    {
        // @page ist die einzig brauchbare Abbildung von Papierformat und Raendern nach HTML. Jeder
        // Abschnitt mit Grenzmarke bekommt eine eigene benannte Seitenregel.
        var rules = new StringBuilder();
        if (namedSections)
        {
            // Index i here must match the SectionIndex carried by the boundaries, since both are
            // turned into class names through SectionClass.
            for (var i = 0; i < export.Sections.Count; i++)
            {
                AppendSectionRules(rules, export.Sections[i].Section, SectionClass(i));
            }
        }
        else
        {
            // Ohne Grenzmarke wird nur die Einrichtung des ersten Abschnitts geschrieben;
            // mehrere Abschnitte werden gemeldet.
            var section = export.Sections.Count > 0 ? export.Sections[0].Section : null;
            // With neither a first section nor an export page size there is nothing to describe,
            // and no style element is written at all.
            if (section is null && export.PageSize is null)
            {
                return;
            }
            // A null class yields an unnamed "@page{...}" and a "body{...}" selector; the page
            // size is used only when there is no section.
            AppendSectionRules(rules, section, null, export.PageSize);
            // Only the first section's setup was written, so every further section is reported as
            // a single warning that gives the count.
            if (export.Sections.Count > 1)
            {
                notes.Add(
                    $"Das Dokument hat {export.Sections.Count} Abschnitte — geschrieben ist nur die " +
                    "Einrichtung des ersten: die Export-Sicht kennt ihre Grenzen nicht, und sie zu raten waere schlimmer, als es zu sagen.");
            }
        }

        // A style element appears only when some rule was produced; a section with no page size
        // and one column adds nothing.
        if (rules.Length > 0)
        {
            sb.Append("<style>\n").Append(rules).Append("</style>\n");
        }
        // Checked in both modes and across all sections; any one section with ordinary, first-page
        // or even-page running text triggers the warning once.
        if (export.Sections.Any(r => r.Section is not null && (
                r.Section.RunningText is not null ||
                r.Section.FirstPageRunningText is not null ||
                r.Section.EvenPageRunningText is not null)))
        {
            // HTML kennt keine Seiten, also auch keine laufenden Kopf- und Fusszeilen.
            notes.Add(
                "Die laufenden Kopf- und Fusszeilen eines Abschnitts gehen verloren — HTML kennt " +
                "keine Seiten und damit keinen laufenden Kolumnentitel.");
        }
    }

    /// <summary>
    /// Eine Seitenregel je Abschnitt. <paramref name="fallbackSize"/> deckt die Sicht ohne Abschnitts-
    /// form ab.
    /// </summary>
    private static void AppendSectionRules(
        StringBuilder rules, FlowSection? section, string? cssClass, PageSize? fallbackSize = null)
    {
        // A section's own PageSize wins even when it is null; in that case the fallback is not
        // consulted and no @page rule is written for the section.
        var size = section is not null ? section.PageSize : fallbackSize;
        // The pattern match also covers the null case, so only a present size produces an @page
        // rule.
        if (size is PageSize pageSize)
        {
            rules.Append("@page");
            if (cssClass is not null)
            {
                rules.Append(' ').Append(cssClass);
            }
            // For the class "abschnitt1" with a width of 595.276 and a height of 841.89, this
            // yields "@page abschnitt1{size:595.276pt 841.89pt", followed by margins when a
            // section is present.
            rules.Append("{size:").Append(Number(pageSize.WidthPoints)).Append("pt ")
                 .Append(Number(pageSize.HeightPoints)).Append("pt");
            // Margins are in top, right, bottom, left order, as the CSS margin shorthand expects;
            // without a section the rule carries only the size.
            if (section is not null)
            {
                rules.Append(";margin:").Append(Number(section.MarginTop)).Append("pt ")
                     .Append(Number(section.MarginRight)).Append("pt ")
                     .Append(Number(section.MarginBottom)).Append("pt ")
                     .Append(Number(section.MarginLeft)).Append("pt");
            }
            rules.Append("}\n");
        }

        // Named sections are addressed by their class, and the single unnamed case by the body
        // element.
        var selector = cssClass is null ? "body" : "." + cssClass;
        var declarations = new StringBuilder();
        // page ties the section element to its named @page rule, and break-before:page starts each
        // section on a new page in paged media; both need a class and a size.
        if (cssClass is not null && size is not null)
        {
            declarations.Append("page:").Append(cssClass).Append(";break-before:page");
        }
        // Columns are only declared for more than one column; the gap uses the section's gutter in
        // points.
        if (section is not null && section.ColumnCount > 1)
        {
            if (declarations.Length > 0)
            {
                declarations.Append(';');
            }
            // The count is written with the invariant culture and the gap through Number, so the
            // CSS never contains a locale-specific decimal separator.
            declarations.Append("column-count:")
                .Append(section.ColumnCount.ToString(CultureInfo.InvariantCulture))
                .Append(";column-gap:")
                .Append(Number(section.ColumnGutter))
                .Append("pt");
        }
        // Without any declarations no empty selector rule is written.
        if (declarations.Length > 0)
        {
            rules.Append(selector).Append('{').Append(declarations).Append("}\n");
        }
    }

    /// <summary>
    /// Class names are 1-based: section index 0 becomes "abschnitt1", and index 2 becomes
    /// "abschnitt3".
    /// </summary>
    private static string SectionClass(int sectionIndex)
        => "abschnitt" + (sectionIndex + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Comments are matched to a block by the item's FrameName.
    /// </summary>
    private static IReadOnlyList<FlowComment> AnchoredComments(FlowAnnotations? annotations, FlowContentItem item)
        => FlowDocumentLevel.CommentsFor(annotations, item.FrameName);

    /// <summary>Die Zeichen-Anker der Kommentare, gefolgt von denen der verankerten Notizen.</summary>
    private static List<int> MarkOffsets(IReadOnlyList<FlowComment> comments, IReadOnlyList<FlowNote> anchoredNotes)
    {
        // The order is fixed: all comment anchors first, then all note anchors. WriteMark relies
        // on this, since an index below the comment count means a comment and any other index
        // means note (index − comment count).
        var offsets = new List<int>(comments.Count + anchoredNotes.Count);
        offsets.AddRange(comments.Select(c => c.Anchor.Offset));
        offsets.AddRange(anchoredNotes.Select(n => n.Anchor.Offset));
        return offsets;
    }

    /// <summary>
    /// Schreibt einen Kommentar-Randbereich am Dokumentende: jeden Wurzel-Kommentar als Artikel
    /// (auf den die Marke am Block verweist), mit seinen Antworten geschachtelt und
    /// <c>resolved</c> als Datenattribut.
    /// </summary>
    private static void WriteCommentSection(
        StringBuilder sb, FlowAnnotations? annotations, List<string> notes,
        IReadOnlyDictionary<string, int>? framePages = null)
    {
        // Without comments neither the aside nor its warning is written.
        if (!FlowDocumentLevel.HasComments(annotations))
        {
            return;
        }
        sb.Append("<aside class=\"kommentare\">\n");
        // Die Wurzeln des Antworten-Baums, jede mit ihren Antworten darunter (WriteComment).
        foreach (var root in FlowDocumentLevel.CommentRoots(annotations!))
        {
            // Each root gets a fresh set of seen ids, so the check in WriteComment stops repeats
            // and cycles inside one reply tree only.
            WriteComment(sb, annotations!, root, new HashSet<string>(StringComparer.Ordinal), framePages);
        }
        sb.Append("</aside>\n");
        // The warning is added once per document, regardless of how many comments were written.
        notes.Add(
            "Die Kommentare stehen als aside am Dokumentende und sind ueber eine Marke am Block " +
            "verknuepft — HTML kennt keinen Kommentar-Randbereich, und die kommentierte Stelle " +
            "INNERHALB eines Blocks laesst sich aus der Export-Sicht nicht bestimmen.");
    }

    /// <summary>
    /// Writes one comment as an article with a header line (author, time, page) and its text, then
    /// recurses into its replies, so replies end up nested inside their parent's article.
    /// </summary>
    private static void WriteComment(
        StringBuilder sb, FlowAnnotations annotations, FlowComment comment, HashSet<string> seen,
        IReadOnlyDictionary<string, int>? framePages)
    {
        // HashSet.Add returns false for an id already written in this tree, which ends the
        // recursion if replies refer back to a comment.
        if (!seen.Add(comment.Id))
        {
            return;
        }
        // The id "kommentar-<id>" is the target of the "#kommentar-<id>" link that
        // WriteCommentMark places in the text.
        sb.Append("<article class=\"kommentar\" id=\"kommentar-").Append(EscapeAttribute(comment.Id)).Append('"');
        if (comment.Resolved)
        {
            sb.Append(" data-erledigt=\"true\"");
        }
        sb.Append(">\n<p class=\"kommentar-kopf\"><span class=\"kommentar-autor\">")
          .Append(Escape(comment.Author)).Append("</span>");
        // The timestamp is used as given, both as the datetime attribute and as visible text; a
        // null or empty value writes no time element.
        var zeitpunkt = comment.Timestamp;
        if (zeitpunkt is not null && zeitpunkt.Length > 0)
        {
            sb.Append(" <time datetime=\"").Append(EscapeAttribute(zeitpunkt)).Append("\">")
              .Append(Escape(zeitpunkt)).Append("</time>");
        }
        // Frame pages are zero-based and shown 1-based: a stored 0 appears as "S. 1". A frame
        // missing from the map, or a missing map, shows no page.
        if (framePages is not null && framePages.TryGetValue(comment.Anchor.FrameName, out var seite))
        {
            sb.Append(" <span class=\"kommentar-seite\">S. ")
              .Append((seite + 1).ToString(CultureInfo.InvariantCulture)).Append("</span>");
        }
        sb.Append("</p>\n<p>").Append(Escape(comment.Text)).Append("</p>\n");
        // Replies are written before the closing tag, which is what nests them.
        foreach (var reply in annotations.Replies(comment.Id))
        {
            WriteComment(sb, annotations, reply, seen, framePages);
        }
        sb.Append("</article>\n");
    }

    /// <summary>
    /// Schreibt die Segmente eines nachverfolgt geaenderten Absatzes (<see cref="FlowRevisionSegment"/>) als
    /// <c>ins</c>- und <c>del</c>-Markierungen. HTML kennt dabei nur Text, also geht die Auszeichnung der
    /// Laeufe (fett, kursiv, Farbe) verloren.
    /// </summary>
    private static void WriteRevisionSegments(
        StringBuilder sb, IReadOnlyList<FlowRevisionSegment> segments, List<string> notes)
    {
        // Writes a tracked-change paragraph with no marks: inserted text becomes ins, deleted text
        // becomes del, and everything else is plain escaped text.
        foreach (var segment in segments)
        {
            switch (segment.Kind)
            {
                case FlowRevisionKind.Inserted:
                    AppendRevision(sb, "ins", segment);
                    break;
                case FlowRevisionKind.Deleted:
                    AppendRevision(sb, "del", segment);
                    break;
                // Any other kind, including a segment with no kind, is written as unchanged text.
                default:
                    sb.Append(Escape(segment.Text));
                    break;
            }
        }
        // The warning is added once for each paragraph written this way, even if no segment was
        // actually inserted or deleted.
        notes.Add(
            "Ein Absatz mit nachverfolgten Aenderungen wurde aus seiner Markup-Sicht gesetzt (ins/del): " +
            "die Auszeichnung seiner Laeufe (fett, kursiv, Farbe) geht dabei verloren, weil die " +
            "Markup-Sicht nur Text kennt.");
    }

    /// <summary>Geschrieben als <c>ins</c>/<c>del</c> mit dem Autor im <c>title</c>-Attribut, wenn einer bekannt ist.</summary>
    private static void AppendRevision(StringBuilder sb, string tag, FlowRevisionSegment segment)
    {
        sb.Append('<').Append(tag);
        // The title attribute is written only for a non-empty author.
        if (segment.Author is { Length: > 0 } author)
        {
            sb.Append(" title=\"").Append(EscapeAttribute(author)).Append('"');
        }
        sb.Append('>').Append(Escape(segment.Text)).Append("</").Append(tag).Append('>');
    }

    /// <summary>
    /// Schreibt die geaenderten Segmente mit den Kommentar- und Notiz-Marken: eine Marke, die mitten in
    /// ein Segment faellt, teilt das Segment an ihrer Position; geloeschte Segmente tragen keine Marke.
    /// </summary>
    private static void WriteRevisionSegmentsWithMarks(
        StringBuilder sb, IReadOnlyList<FlowRevisionSegment> segments, List<string> notes,
        IReadOnlyList<FlowComment> anchoredComments, IReadOnlyList<FlowNote> anchoredNotes,
        IReadOnlyDictionary<string, int> noteNumbers)
    {
        // With nothing anchored in the paragraph, the plain segment writer is enough.
        if (anchoredComments.Count == 0 && anchoredNotes.Count == 0)
        {
            WriteRevisionSegments(sb, segments, notes);
            return;
        }
        // Each offset keeps its original index, which WriteMark needs. Sorting by offset and then
        // by index places a comment before a note at the same offset, because comments have the
        // lower indices.
        var marks = MarkOffsets(anchoredComments, anchoredNotes)
            .Select((offset, i) => (Offset: offset, Index: i))
            .OrderBy(m => m.Offset).ThenBy(m => m.Index)
            .ToList();
        // next walks the sorted marks, and position is the offset at which the current segment
        // starts. Deleted segments do not advance position, so anchor offsets count only text that
        // has not been deleted.
        var next = 0;
        var position = 0;
        foreach (var segment in segments)
        {
            // Deleted text is written whole and never split, so a mark that falls on it is placed
            // on the surrounding text.
            if (segment.Kind == FlowRevisionKind.Deleted)
            {
                // Text, der weggefallen ist, traegt keine Marke.
                AppendRevision(sb, "del", segment);
                continue;
            }
            var text = segment.Text;
            var last = 0;
            // A mark exactly at the end of a segment (offset = position + length) is written at
            // the end of this segment, not at the start of the next. With "Hallo " (unchanged) and
            // "Welt" (inserted) and marks at 3 and 6, the output is "Hal", mark, "lo ", mark, then
            // <ins>Welt</ins>.
            while (next < marks.Count && marks[next].Offset <= position + text.Length)
            {
                // The clamp keeps the split point inside the segment, so an offset lying before
                // this segment puts the mark at the segment's start.
                var inSegment = Math.Clamp(marks[next].Offset - position, 0, text.Length);
                // Equal split points write no empty piece, so two marks at the same offset sit
                // directly next to each other.
                if (inSegment > last)
                {
                    // Each piece keeps the segment's kind and author, so an inserted segment cut
                    // by a mark becomes two ins elements.
                    AppendSegmentPiece(sb, segment, text[last..inSegment]);
                    last = inSegment;
                }
                WriteMark(sb, marks[next].Index, anchoredComments, anchoredNotes, noteNumbers);
                next++;
            }
            if (last < text.Length)
            {
                AppendSegmentPiece(sb, segment, text[last..]);
            }
            // Only text that is not deleted moves the running position.
            position += text.Length;
        }
        // Marks whose offset lies beyond the paragraph's remaining text are written at its end, in
        // sorted order.
        for (; next < marks.Count; next++)
        {
            WriteMark(sb, marks[next].Index, anchoredComments, anchoredNotes, noteNumbers);
        }
        // The same loss warning as in the unmarked path, again once per paragraph.
        notes.Add(
            "Ein Absatz mit nachverfolgten Aenderungen wurde aus seiner Markup-Sicht gesetzt (ins/del): " +
            "die Auszeichnung seiner Laeufe (fett, kursiv, Farbe) geht dabei verloren, weil die " +
            "Markup-Sicht nur Text kennt.");
    }

    private static void AppendSegmentPiece(
        StringBuilder sb, FlowRevisionSegment segment, string text)
    {
        // A piece of a segment with a kind is wrapped through AppendRevision, using a copy of the
        // segment with only the text replaced so the author is kept; a segment with no kind is
        // written as plain escaped text.
        if (segment.Kind is { } kind)
        {
            var tag = kind == FlowRevisionKind.Inserted ? "ins" : "del";
            var piece = segment with { Text = text };
            AppendRevision(sb, tag, piece);
            return;
        }
        sb.Append(Escape(text));
    }

    private static void ReportDocumentLevel(
        FlowExportDocument export, IReadOnlyDictionary<string, int> noteNumbers, List<string> notes)
    {
        // A note counts as orphaned when its id is empty or it received no number; such notes get
        // no mark and no footnote entry, and a null annotation set counts as zero.
        var orphaned = export.Annotations?.Notes.Count(
            n => string.IsNullOrEmpty(n.Id) || !noteNumbers.ContainsKey(n.Id)) ?? 0;
        if (orphaned > 0)
        {
            notes.Add(FlowDocumentLevel.VerwaisteNoteHinweis(orphaned));
        }
        // One warning covers any number of fields.
        if (export.Fields.Count > 0)
        {
            notes.Add(
                "Das Feld-Verzeichnis (Seitenzahl, Datum, Querverweis) geht verloren: im Text steht der " +
                "zuletzt berechnete Wert, und wo der Platzhalter stand, sagt die Export-Sicht nicht.");
        }
    }

    /// <summary>
    /// A null or empty value writes no meta tag; only the value is escaped, since the names are
    /// fixed strings.
    /// </summary>
    private static void AppendMeta(StringBuilder sb, string name, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        sb.Append("<meta name=\"").Append(name).Append("\" content=\"")
          .Append(EscapeAttribute(value!)).Append("\">\n");
    }

    // Die ueberwiegende Schriftgroesse; nur Laeufe, die davon abweichen, bekommen eine eigene font-size.
    private static double MostCommonFontSize(IReadOnlyList<FlowContentItem> items)
    {
        // Sizes are counted per run, not per character, so a long run weighs the same as a short
        // one.
        var counts = new Dictionary<double, int>();
        void Count(FlowContentRun run)
        {
            // Empty runs do not count toward any size.
            if (run.Text.Length == 0)
            {
                return;
            }
            counts[run.FontSize] = counts.TryGetValue(run.FontSize, out var c) ? c + 1 : 1;
        }
        // Only paragraph runs and table-cell runs count; headings, lists and other items do not
        // influence the base size.
        foreach (var item in items)
        {
            switch (item)
            {
                case FlowParagraphItem p:
                    foreach (var run in p.Runs)
                    {
                        Count(run);
                    }
                    break;
                case FlowTableItem t:
                    foreach (var cell in t.Cells)
                    {
                        foreach (var run in cell.Runs)
                        {
                            Count(run);
                        }
                    }
                    break;
            }
        }
        var best = 0.0;
        var bestCount = 0;
        // Keys are taken in ascending order and only a strictly higher count replaces the current
        // best, so ties go to the smaller size. For {10: 5, 12: 5, 14: 2} the result is 10. With
        // no counted runs the result is 0, and InlineStyle then writes no font size.
        foreach (var kv in counts.OrderBy(k => k.Key))
        {
            if (kv.Value > bestCount)
            {
                best = kv.Key;
                bestCount = kv.Value;
            }
        }
        return best;
    }

    /// <summary>
    /// Writes one block and afterwards moves that block's footnotes and numbered notes into the
    /// shared footnote list. Item kinds not handled below write nothing.
    /// </summary>
    private static void WriteBlock(
        StringBuilder sb, FlowContentItem item, double baseSize, List<string> notes,
        List<(int Number, string Content)> footnotes, FlowAnnotations? annotations,
        IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // Kommentar- und Notiz-Marken werden an ihrer Anker-Position im Block gesetzt; der Text der
        // Notizen kommt mit den Fussnoten am Schluss (CollectNotes).
        switch (item)
        {
            // Headings get their marks inline and their note texts collected afterward, just like
            // paragraphs.
            case FlowHeadingItem heading:
                WriteHeading(sb, heading, item.LinkUrl, baseSize, notes,
                        annotations, noteNumbers, crossReferencePages);
                CollectNotes(footnotes, annotations, heading, noteNumbers);
                break;
            case FlowParagraphItem paragraph:
                sb.Append("<p>");
                // When tracked-change segments exist for the paragraph, the revision path is taken
                // and a paragraph link is not written at all.
                var byLayout = FlowDocumentLevel.SegmentsFor(annotations, item, paragraph.Runs);
                if (byLayout is not null)
                {
                    WriteRevisionSegmentsWithMarks(sb, byLayout, notes,
                        AnchoredComments(annotations, item),
                        FlowDocumentLevel.NotesFor(annotations, item), noteNumbers);
                }
                else if (!string.IsNullOrEmpty(item.LinkUrl))
                {
                    // With a paragraph link, every text piece between marks is wrapped in its own
                    // link.
                    WriteLinkedRunsWithMarks(sb, item.LinkUrl!, paragraph.Runs, baseSize, notes,
                        AnchoredComments(annotations, item),
                        FlowDocumentLevel.NotesFor(annotations, item), noteNumbers, crossReferencePages);
                }
                else
                {
                    WriteRunsWithMarks(sb, paragraph.Runs, baseSize, notes,
                        annotations, item, noteNumbers, crossReferencePages);
                }
                sb.Append("</p>\n");
                // Footnotes carried by the paragraph are added with the numbers they already have.
                if (paragraph.Footnotes is { Count: > 0 } pageFootnotes)
                {
                    footnotes.AddRange(pageFootnotes);
                }
                // Anchored notes follow the paragraph's own footnotes; the final order comes from
                // sorting by number anyway.
                CollectNotes(footnotes, annotations, item, noteNumbers);
                break;
            case FlowListItem list:
                // Lists get no marks and no notes; their entries are written as plain text.
                WriteList(sb, list);
                break;
            case FlowTableItem table:
                WriteTable(sb, table, baseSize, notes,
                    annotations, noteNumbers, crossReferencePages);
                // Notes are looked up by each cell's own frame name, the same key WriteTable uses
                // to place their marks, and notes without a number are left out.
                foreach (var cell in table.Cells)
                {
                    foreach (var note in FlowDocumentLevel.NotesFor(annotations, cell.FrameName!))
                    {
                        if (noteNumbers.TryGetValue(note.Id, out var number))
                        {
                            footnotes.Add((number, note.Text));
                        }
                    }
                }
                break;
            case FlowImageItem image:
                // Images are written through WriteLinked, so an item link wraps the img element.
                WriteImage(sb, image, item.LinkUrl, notes);
                break;
            case FlowPageBreakItem:
                // The empty div carries the break as an inline CSS rule and is reported as a loss,
                // because HTML has no fixed pages.
                sb.Append("<div class=\"pagebreak\" style=\"break-after:page\"></div>\n");
                notes.Add("Ein Seitenumbruch wurde als CSS-Umbruch geschrieben; HTML kennt keine festen Seiten.");
                break;
            case FlowFormulaItem formula:
                // Ohne MathML-/KaTeX-Motor nicht setzbar — bewusst als LaTeX-Quelltext gezeigt.
                sb.Append("<p><span class=\"formula\">\\(").Append(Escape(formula.Latex)).Append("\\)</span></p>\n");
                notes.Add(
                    "Eine Formel wurde als LaTeX-Quelltext geschrieben — HTML setzt sie ohne MathJax/KaTeX " +
                    "nicht (MathML wird nicht erzeugt).");
                break;
            // Nothing is written to the body; only the item's description is reported.
            case FlowUnsupportedItem unsupported:
                notes.Add("Nicht nach HTML abbildbar und weggelassen: " + unsupported.Description + ".");
                break;
        }
    }

    /// <summary>
    /// Sammelt die nummerierten Notizen eines Blocks in die Fussnotenliste, deren Zaehlung der volle Export
    /// vorgibt.
    /// </summary>
    private static void CollectNotes(
        List<(int Number, string Content)> footnotes, FlowAnnotations? annotations, FlowContentItem item,
        IReadOnlyDictionary<string, int> noteNumbers)
    {
        // Only notes that have a number are added; the rest are counted as orphaned in
        // ReportDocumentLevel.
        foreach (var note in FlowDocumentLevel.NotesFor(annotations, item))
        {
            if (noteNumbers.TryGetValue(note.Id, out var number))
            {
                footnotes.Add((number, note.Text));
            }
        }
    }

    private static void WriteHeading(
        StringBuilder sb, FlowHeadingItem heading, string? link, double baseSize, List<string> notes,
        FlowAnnotations? annotations, IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // Levels below 1 are raised to 1 and levels from 7 up are kept. A level of 0 gives h1, and
        // a level of 8 gives a div with aria-level="8".
        var level = heading.Level < 1 ? 1 : heading.Level;
        var anchoredComments = AnchoredComments(annotations, heading);
        var anchoredNotes = FlowDocumentLevel.NotesFor(annotations, heading);
        // A local function, so the h1–h6 path and the div path write identical content.
        void WriteContent(StringBuilder target)
        {
            if (!string.IsNullOrEmpty(link))
            {
                // A linked heading goes through the full run writer, with one link per piece
                // between marks; without a link only the escaped text and the marks are written.
                WriteLinkedRunsWithMarks(target, link!, HeadingRuns(heading), baseSize, notes,
                    anchoredComments, anchoredNotes, noteNumbers, crossReferencePages);
            }
            else
            {
                WriteRunsWithMarksPlain(target, HeadingRuns(heading),
                    anchoredComments, anchoredNotes, noteNumbers);
            }
        }

        if (level <= 6)
        {
            sb.Append("<h").Append(level).Append('>');
            WriteContent(sb);
            sb.Append("</h").Append(level).Append(">\n");
            return;
        }
        // The level is written with the invariant culture and a warning is added for each such
        // heading.
        sb.Append("<div role=\"heading\" aria-level=\"").Append(level.ToString(CultureInfo.InvariantCulture)).Append("\">");
        WriteContent(sb);
        sb.Append("</div>\n");
        notes.Add(
            $"Ueberschrift der Ebene {level}: HTML kennt nur h1..h6 — geschrieben als " +
            "div mit aria-level; der eigene Leser macht daraus wieder einen Absatz.");
    }

    /// <summary>
    /// A heading is written as a single synthetic run that carries its text; the remaining
    /// constructor arguments are false, null and 0.
    /// </summary>
    private static IReadOnlyList<FlowContentRun> HeadingRuns(FlowHeadingItem heading)
        => [new FlowContentRun(heading.Text, false, false, false, null, 0)];

    private static void WriteList(StringBuilder sb, FlowListItem list)
    {
        // Ordered lists become ol and unordered lists become ul.
        var tag = list.Ordered ? "ol" : "ul";
        sb.Append('<').Append(tag);
        // The start attribute is needed only when an ordered list begins above 1.
        if (list.Ordered && list.StartNumber > 1)
        {
            sb.Append(" start=\"").Append(list.StartNumber.ToString(CultureInfo.InvariantCulture)).Append('"');
        }
        sb.Append(">\n");
        foreach (var entry in list.Items)
        {
            // Each entry is escaped text in its own li element.
            sb.Append("<li>").Append(Escape(entry)).Append("</li>\n");
        }
        sb.Append("</").Append(tag).Append(">\n");
    }

    /// <summary>
    /// Writes a table with th cells for the first HeaderRows rows inside thead and td cells inside
    /// tbody, with merges turned into colspan and rowspan.
    /// </summary>
    private static void WriteTable(
        StringBuilder sb, FlowTableItem table, double baseSize, List<string> notes,
        FlowAnnotations? annotations, IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // The span map is computed once, before any row is written.
        var (spanCols, spanRows, covered) = SpanMap(table);
        sb.Append("<table>\n");
        var openHead = false;
        // With HeaderRows = 1 and Rows = 3, row 0 opens thead, row 1 closes it and opens tbody,
        // and the closing line ends tbody. With HeaderRows = 0, row 0 opens tbody directly.
        for (var row = 0; row < table.Rows; row++)
        {
            if (row < table.HeaderRows && !openHead)
            {
                sb.Append("<thead>\n");
                openHead = true;
            }
            else if (row == table.HeaderRows && openHead)
            {
                sb.Append("</thead>\n<tbody>\n");
                openHead = false;
            }
            else if (row == table.HeaderRows && table.HeaderRows == 0 && row == 0)
            {
                sb.Append("<tbody>\n");
            }
            sb.Append("<tr>");
            for (var col = 0; col < table.Columns; col++)
            {
                // Cells covered by a merge are skipped completely; the anchor cell's colspan and
                // rowspan take up their space.
                if (covered.Contains((row, col)))
                {
                    continue;
                }
                var tag = row < table.HeaderRows ? "th" : "td";
                sb.Append('<').Append(tag);
                // Spans of 1 are not written, since they are the HTML default.
                if (spanCols.TryGetValue((row, col), out var cs) && cs > 1)
                {
                    sb.Append(" colspan=\"").Append(cs.ToString(CultureInfo.InvariantCulture)).Append('"');
                }
                if (spanRows.TryGetValue((row, col), out var rs) && rs > 1)
                {
                    sb.Append(" rowspan=\"").Append(rs.ToString(CultureInfo.InvariantCulture)).Append('"');
                }
                sb.Append('>');
                // Cells are found by row and column on each pass; a position with no cell gets an
                // empty element.
                var cell = table.Cells.FirstOrDefault(c => c.Row == row && c.Col == col);
                if (cell is not null)
                {
                    // Marks in a cell are keyed by the cell's frame name, not by the table's.
                    WriteRunsWithMarks(sb, cell.Runs, baseSize, notes,
                        annotations, cell.FrameName!, noteNumbers, crossReferencePages);
                }
                sb.Append("</").Append(tag).Append('>');
            }
            sb.Append("</tr>\n");
        }
        // If every row is a header row, thead is still open at this point and is the one that gets
        // closed.
        sb.Append(openHead ? "</thead>\n" : "</tbody>\n");
        sb.Append("</table>\n");
    }

    /// <summary>
    /// <see cref="FlowTableItem.Merges"/> → colspan/rowspan am oberen linken Anker; die
    /// vom Anker bedeckten Zellen werden uebersprungen.
    /// </summary>
    private static (
        Dictionary<(int Row, int Col), int> Cols,
        Dictionary<(int Row, int Col), int> Rows,
        HashSet<(int Row, int Col)> Covered) SpanMap(FlowTableItem table)
    {
        // Returns, for each merge's top-left anchor, its width and height in cells, together with
        // the set of all other cells the merge covers.
        var widths = new Dictionary<(int Row, int Col), int>();
        var heights = new Dictionary<(int Row, int Col), int>();
        var covered = new HashSet<(int Row, int Col)>();
        foreach (var (fromRow, fromCol, toRow, toCol) in table.Merges)
        {
            // Corners are normalized, so a merge can be given in either direction. The merge (2,
            // 3, 1, 1) becomes top 1, left 1, bottom 2, right 3, which is colspan 3 and rowspan 2
            // at (1, 1), covering (1, 2), (1, 3), (2, 1), (2, 2) and (2, 3).
            var top = Math.Min(fromRow, toRow);
            var left = Math.Min(fromCol, toCol);
            var bottom = Math.Max(fromRow, toRow);
            var right = Math.Max(fromCol, toCol);
            // A later merge with the same anchor overwrites the earlier span values.
            widths[(top, left)] = right - left + 1;
            heights[(top, left)] = bottom - top + 1;
            for (var r = top; r <= bottom; r++)
            {
                for (var c = left; c <= right; c++)
                {
                    if (r != top || c != left)
                    {
                        covered.Add((r, c));
                    }
                }
            }
        }
        return (widths, heights, covered);
    }

    private static void WriteImage(
        StringBuilder sb, FlowImageItem image, string? link, List<string> notes)
    {
        // The MIME type is found from the leading bytes of the image data; anything unrecognized
        // is dropped with a warning instead of being embedded.
        var mime = MimeOf(image.Bytes.Span);
        if (mime is null)
        {
            notes.Add("Ein Bild in einem unbekannten Format wurde weggelassen.");
            return;
        }
        WriteLinked(sb, link, inner =>
        {
            // The image is embedded as a base64 data URI, so the page needs no separate file.
            // Width and height are set in points, and alt is left empty.
            inner.Append("<img src=\"data:").Append(mime).Append(";base64,")
                 .Append(Convert.ToBase64String(image.Bytes.Span))
                 .Append("\" style=\"width:").Append(Number(image.Width)).Append("pt;height:")
                 .Append(Number(image.Height)).Append("pt\" alt=\"\">");
        });
        sb.Append('\n');
    }

    private static string? MimeOf(ReadOnlySpan<byte> bytes)
    {
        var length = bytes.Length;
        if (length >= 2)
        {
            // The first bytes are compared with the PNG, JPEG and GIF signatures, each guarded by
            // a length check so short data cannot index past the end.
            switch (bytes[0])
            {
                case 0x89 when length >= 4 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G':
                    return "image/png";
                case 0xFF when bytes[1] == 0xD8:
                    return "image/jpeg";
                case (byte)'G' when length >= 3 && bytes[1] == (byte)'I' && bytes[2] == (byte)'F':
                    return "image/gif";
            }
        }
        // WebP is recognized from the RIFF container header, with "WEBP" at offsets 8 to 11.
        if (length >= 12 &&
            bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F' &&
            bytes[8] == (byte)'W' && bytes[9] == (byte)'E' && bytes[10] == (byte)'B' && bytes[11] == (byte)'P')
        {
            return "image/webp";
        }
        return null;
    }

    private static void WriteLinked(StringBuilder sb, string? link, Action<StringBuilder> inner)
    {
        // With an empty link or a script scheme, the content is written without any anchor, so the
        // text stays visible.
        if (string.IsNullOrEmpty(link) || HasScriptScheme(link))
        {
            inner(sb);
            return;
        }
        // The link is escaped as an attribute value inside double quotes.
        sb.Append("<a href=\"").Append(EscapeAttribute(link!)).Append("\">");
        inner(sb);
        sb.Append("</a>");
    }

    /// <summary>
    /// Ein Link mit einem Schema, das im Browser Code ausfuehrt (javascript:, vbscript:, data:), wird
    /// nicht als href geschrieben; der Text bleibt stehen.
    /// </summary>
    private static bool HasScriptScheme(string? url)
    {
        // An empty or null URL has no scheme.
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }
        // Browser ueberlesen fuehrende Steuer- und Leerzeichen sowie Tabs und Zeilenumbrueche im URL.
        var compact = new StringBuilder(url.Length);
        // Tabs and line breaks are removed anywhere, while spaces and control characters are
        // removed only before the first kept character. "  Java\tScript:x" therefore becomes
        // "JavaScript:x".
        foreach (var c in url)
        {
            if (c is '\t' or '\n' or '\r' || (compact.Length == 0 && c <= ' '))
            {
                continue;
            }
            compact.Append(c);
        }
        var text = compact.ToString();
        var colon = text.IndexOf(':');
        // No colon, or a colon at the very start, means there is no scheme, as with relative URLs.
        if (colon <= 0)
        {
            return false;
        }
        var scheme = text[..colon];
        // Everything before the first colon is compared case-insensitively against the three
        // scheme names.
        return scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("data", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteLinkedRunsWithMarks(
        StringBuilder sb, string link, IReadOnlyList<FlowContentRun> runs, double baseSize,
        List<string> notes, IReadOnlyList<FlowComment> anchoredComments,
        IReadOnlyList<FlowNote> anchoredNotes, IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // Without marks the whole run list sits inside one link.
        if (anchoredComments.Count == 0 && anchoredNotes.Count == 0)
        {
            WriteLinked(sb, link, inner => WriteRuns(inner, runs, baseSize, notes, crossReferencePages));
            return;
        }
        // Jedes Textstueck zwischen den Marken bekommt seinen eigenen Link; die Marken stehen ausserhalb.
        foreach (var piece in FlowDocumentLevel.PlaceMarks(
            runs, MarkOffsets(anchoredComments, anchoredNotes)))
        {
            // Pieces with a negative MarkIndex are text; any other piece is a mark, whose index
            // follows the order MarkOffsets built.
            if (piece.MarkIndex < 0)
            {
                // Each text piece gets its own link element, so marks end up between links instead
                // of inside one.
                WriteLinked(sb, link, inner => WriteRun(inner, Fragment(piece), baseSize, notes, crossReferencePages));
                continue;
            }
            WriteMark(sb, piece.MarkIndex, anchoredComments, anchoredNotes, noteNumbers);
        }
    }

    /// <summary>
    /// Takes the comments and notes for the item through its FrameName and passes on to the
    /// frame-name overload.
    /// </summary>
    private static void WriteRunsWithMarks(
        StringBuilder sb, IReadOnlyList<FlowContentRun> runs, double baseSize, List<string> notes,
        FlowAnnotations? annotations, FlowContentItem item, IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
        // Kommentare verankern am Layout-Block (FrameName).
        => WriteRunsWithMarks(sb, runs, baseSize, notes, annotations, item.FrameName!, noteNumbers, crossReferencePages);

    /// <summary>
    /// Schreibt Laeufe, an deren Zeichen-Positionen Kommentar- und Notiz-Marken sitzen:
    /// die Laeufe bleiben voll ausgezeichnet, jedes Stueck trennt nur dort, wo eine Marke steht.
    /// </summary>
    private static void WriteRunsWithMarks(
        StringBuilder sb, IReadOnlyList<FlowContentRun> runs, double baseSize, List<string> notes,
        FlowAnnotations? annotations, string frameName,
        IReadOnlyDictionary<string, int> noteNumbers,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // Comments and notes are both keyed by the frame name, which is how table cells and blocks
        // share this writer.
        var comments = FlowDocumentLevel.CommentsFor(annotations, frameName);
        var notices = FlowDocumentLevel.NotesFor(annotations, frameName);
        // Without marks the runs are written whole, and their footnote numbers are kept.
        if (comments.Count == 0 && notices.Count == 0)
        {
            WriteRuns(sb, runs, baseSize, notes, crossReferencePages);
            return;
        }
        foreach (var piece in FlowDocumentLevel.PlaceMarks(
            runs, MarkOffsets(comments, notices)))
        {
            if (piece.MarkIndex < 0)
            {
                // Fragment keeps full formatting on each piece, while a run split by a mark loses
                // its footnote number.
                WriteRun(sb, Fragment(piece), baseSize, notes, crossReferencePages);
                continue;
            }
            WriteMark(sb, piece.MarkIndex, comments, notices, noteNumbers);
        }
    }

    /// <summary>Wie <c>WriteRunsWithMarks</c>, aber nur mit dem reinen Text der Laeufe (fuer Ueberschriften).</summary>
    private static void WriteRunsWithMarksPlain(
        StringBuilder sb, IReadOnlyList<FlowContentRun> runs, IReadOnlyList<FlowComment> anchoredComments,
        IReadOnlyList<FlowNote> anchoredNotes, IReadOnlyDictionary<string, int> noteNumbers)
    {
        // Headings skip all run formatting; only the escaped text and the marks are written.
        if (anchoredComments.Count == 0 && anchoredNotes.Count == 0)
        {
            foreach (var run in runs)
            {
                sb.Append(Escape(run.Text));
            }
            return;
        }
        foreach (var piece in FlowDocumentLevel.PlaceMarks(
            runs, MarkOffsets(anchoredComments, anchoredNotes)))
        {
            if (piece.MarkIndex < 0)
            {
                sb.Append(Escape(piece.Text));
                continue;
            }
            WriteMark(sb, piece.MarkIndex, anchoredComments, anchoredNotes, noteNumbers);
        }
    }

    private static void WriteMark(
        StringBuilder sb, int markIndex, IReadOnlyList<FlowComment> anchoredComments,
        IReadOnlyList<FlowNote> anchoredNotes, IReadOnlyDictionary<string, int> noteNumbers)
    {
        // Indices below the comment count address comments; the others address notes, following
        // the order MarkOffsets built.
        if (markIndex < anchoredComments.Count)
        {
            WriteCommentMark(sb, anchoredComments[markIndex]);
            return;
        }
        var note = anchoredNotes[markIndex - anchoredComments.Count];
        // A note without a number writes no mark, which matches its absence from the footnote
        // list.
        if (noteNumbers.TryGetValue(note.Id, out var number))
        {
            WriteNoteMark(sb, number);
        }
    }

    /// <summary>
    /// For note 3 this writes the link "#fn3" with id "fnref3", pairing with the list entry id
    /// "fn3" and its back link "#fnref3".
    /// </summary>
    private static void WriteNoteMark(StringBuilder sb, int number)
    {
        var text = number.ToString(CultureInfo.InvariantCulture);
        sb.Append("<sup class=\"footnote-ref\"><a href=\"#fn").Append(text)
          .Append("\" id=\"fnref").Append(text).Append("\">").Append(text).Append("</a></sup>");
    }

    /// <summary>
    /// The mark is a linked asterisk whose own id is derived from the comment id, and it points at
    /// the comment's article.
    /// </summary>
    private static void WriteCommentMark(StringBuilder sb, FlowComment comment)
    {
        var escaped = EscapeAttribute(comment.Id);
        sb.Append("<a class=\"kommentar-marke\" id=\"kommentar-marke-").Append(escaped)
          .Append("\" href=\"#kommentar-").Append(escaped).Append("\">*</a>");
    }

    /// <summary>
    /// Ein Stueck eines Laufes zwischen zwei Marken: traegt es nur einen Teil des Textes, entfaellt
    /// die Fussnotenziffer des ganzen Laufes.
    /// </summary>
    private static FlowContentRun Fragment(FlowTextPiece piece)
    {
        // A piece that covers the whole run returns the run unchanged, with its footnote number. A
        // partial piece drops the number, so the superscript is not repeated for every fragment.
        var run = piece.Run;
        return string.Equals(run.Text, piece.Text, StringComparison.Ordinal)
            ? run
            : run with { Text = piece.Text, FootnoteNumber = null };
    }

    private static void WriteRuns(
        StringBuilder sb, IReadOnlyList<FlowContentRun> runs, double baseSize, List<string> notes,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        foreach (var run in runs)
        {
            WriteRun(sb, run, baseSize, notes, crossReferencePages);
        }
    }

    private static void WriteRun(
        StringBuilder sb, FlowContentRun run, double baseSize, List<string> notes,
        IReadOnlyDictionary<string, int>? crossReferencePages = null)
    {
        // Eine Fussnotenziffer im Lauf wird direkt als hochgestellter Verweis geschrieben.
        if (run.FootnoteNumber is { } superscript)
        {
            // A run with a footnote number writes only the superscript reference; its text and
            // formatting are not written, because of the early return.
            var superText = superscript.ToString(CultureInfo.InvariantCulture);
            sb.Append("<sup class=\"footnote-ref\"><a href=\"#fn").Append(superText)
              .Append("\" id=\"fnref").Append(superText).Append("\">").Append(superText).Append("</a></sup>");
            return;
        }
        // Opening tags are built in the order link, mark, strong, em, u, span, and the text goes
        // between open and close.
        var open = new StringBuilder();
        // Die Schliessungen werden in umgekehrter Reihenfolge der Oeffnungen gesammelt.
        var close = new StringBuilder();
        // Inserting at the front reverses the order, so bold plus italic gives "<strong><em>" …
        // "</em></strong>" and the tags nest correctly.
        void Close(string tag) => close.Insert(0, tag);

        // Externer Link, interner Verweis auf eine Marke oder nur eine Sprungmarke.
        var runLink = HasScriptScheme(run.RunLinkUrl) ? null : run.RunLinkUrl;
        // A run link with a script scheme has been set to null, so the run falls through to the
        // internal-target or anchor-only branches.
        if (!string.IsNullOrEmpty(runLink))
        {
            open.Append("<a");
            if (!string.IsNullOrEmpty(run.Anchor))
            {
                open.Append(" id=\"").Append(EscapeAttribute(run.Anchor!)).Append('"');
            }
            open.Append(" href=\"").Append(EscapeAttribute(runLink!)).Append("\">");
            Close("</a>");
        }
        else if (!string.IsNullOrEmpty(run.LinkTarget))
        {
            // Internal links point at "#" plus the target, and the run's own anchor, if any,
            // becomes the id of the same element.
            open.Append("<a");
            if (!string.IsNullOrEmpty(run.Anchor))
            {
                open.Append(" id=\"").Append(EscapeAttribute(run.Anchor!)).Append('"');
            }
            open.Append(" href=\"#").Append(EscapeAttribute(run.LinkTarget!)).Append("\">");
            Close("</a>");
        }
        else if (!string.IsNullOrEmpty(run.Anchor))
        {
            // A bare anchor becomes an a element with only an id.
            open.Append("<a id=\"").Append(EscapeAttribute(run.Anchor!)).Append("\">");
            Close("</a>");
        }
        // The highlight color is converted with the same HexColor rules as the text color.
        if (run.HighlightColor is { Count: > 0 } highlight)
        {
            open.Append("<mark style=\"background-color:").Append(HexColor(highlight)).Append("\">");
            Close("</mark>");
        }
        if (run.Bold)
        {
            open.Append("<strong>");
            Close("</strong>");
        }
        if (run.Italic)
        {
            open.Append("<em>");
            Close("</em>");
        }
        if (run.Underline)
        {
            open.Append("<u>");
            Close("</u>");
        }
        // Color and size are written only when they differ from black and from the base size.
        var style = InlineStyle(run, baseSize);
        // Die Sprache des Laufes wird als lang-Attribut geschrieben.
        var languageAttr = string.IsNullOrEmpty(run.Language) ? null : run.Language;
        // Ein Querverweis bekommt die Seite seines Ziels, sobald sie bekannt ist.
        var crossRefName = string.IsNullOrEmpty(run.CrossReferenceName) ? null : run.CrossReferenceName;
        // Target pages are stored zero-based; a target on stored page 4 appends " (S. 5)" after
        // the span.
        var crossRefSeite = crossRefName is not null && crossReferencePages is not null
            && crossReferencePages.TryGetValue(crossRefName, out var ziel)
            ? ziel + 1
            : (int?)null;
        // One span carries the cross-reference class, the lang attribute and the style together,
        // and it is written only if at least one of them is present.
        if (style is not null || languageAttr is not null || crossRefName is not null)
        {
            open.Append("<span");
            if (crossRefName is not null)
            {
                open.Append(" class=\"xref\" data-ref=\"").Append(EscapeAttribute(crossRefName)).Append('"');
                // Each run with an unresolved cross-reference adds its own warning that names the
                // target.
                if (crossRefSeite is null)
                {
                    notes.Add(
                        "Querverweis auf „" + crossRefName + "“: die Seitenzahl steht erst beim Rendern fest " +
                        "und laesst sich in HTML nicht einsetzen.");
                }
            }
            if (languageAttr is not null)
            {
                open.Append(" lang=\"").Append(EscapeAttribute(languageAttr)).Append('"');
            }
            if (style is not null)
            {
                open.Append(" style=\"").Append(style).Append('"');
            }
            open.Append('>');
            Close("</span>");
        }
        // The text is escaped and placed between the collected opening and closing tags.
        sb.Append(open).Append(Escape(run.Text)).Append(close);
        // The page number is written after the closing tags, so it is not part of the link or
        // span.
        if (crossRefSeite is { } seite)
        {
            sb.Append(" (S. ").Append(seite.ToString(CultureInfo.InvariantCulture))
              .Append(')');
        }
    }

    /// <summary>
    /// Builds the style attribute value from color and font size, or returns null when neither is
    /// needed.
    /// </summary>
    private static string? InlineStyle(FlowContentRun run, double baseSize)
    {
        // Farbe nur, wenn sie von Schwarz abweicht; Groesse nur, wenn sie von der ueberwiegenden abweicht.
        var parts = new List<string>();
        if (run.Color is { Count: > 0 } color)
        {
            var hex = HexColor(color);
            // Black is never written, whichever color space it came from: RGB (0, 0, 0) and CMYK
            // (0, 0, 0, 1) both give "#000000".
            if (!string.Equals(hex, "#000000", StringComparison.Ordinal))
            {
                parts.Add("color:" + hex);
            }
        }
        // Differences of up to 0.01 pt count as equal, and a size or base of 0 writes no font
        // size.
        if (run.FontSize > 0 && baseSize > 0 && Math.Abs(run.FontSize - baseSize) > 0.01)
        {
            parts.Add("font-size:" + Number(run.FontSize) + "pt");
        }
        // Declarations are joined by ';', matching the style attribute syntax.
        return parts.Count == 0 ? null : string.Join(";", parts);
    }

    private static string HexColor(IReadOnlyList<double> color)
    {
        // Each component is clamped to 0..1, scaled to 255 and rounded with the default
        // Math.Round, which rounds halves to even. For example, 0.5 gives 127.5, which becomes
        // 128, written as "80".
        static string Byte(double v) => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("x2", CultureInfo.InvariantCulture);
        double r, g, b;
        switch (color.Count)
        {
            // For CMYK, each channel is (1 − ink) × (1 − K). With C = 0, M = 1, Y = 1, K = 0, this
            // gives r = 1, g = 0, b = 0, which is "#ff0000". Components beyond the fourth are
            // ignored.
            case >= 4: // CMYK
                r = (1 - color[0]) * (1 - color[3]);
                g = (1 - color[1]) * (1 - color[3]);
                b = (1 - color[2]) * (1 - color[3]);
                break;
            case 3: // RGB
                r = color[0];
                g = color[1];
                b = color[2];
                break;
            // A single component is gray and is used for all three channels.
            case 1: // Grau
            {
                var v = color[0];
                r = g = b = v;
                break;
            }
            // Component counts of 0 and 2 are written as black.
            default:
                r = g = b = 0;
                break;
        }
        return "#" + Byte(r) + Byte(g) + Byte(b);
    }

    /// <summary>
    /// Sammelliste der Fussnoten und Notizen am Dokumentende, nach Nummer geordnet, jede mit
    /// einem Ruecksprung zu ihrem Verweis im Text.
    /// </summary>
    private static void WriteFootnoteSection(
        StringBuilder sb, List<(int Number, string Content)> footnotes)
    {
        // Without footnotes no list is written.
        if (footnotes.Count == 0)
        {
            return;
        }
        sb.Append("<section class=\"footnotes\">\n<ol>\n");
        // Sorting by number restores the document order even though entries arrive per block.
        foreach (var (number, content) in footnotes.OrderBy(f => f.Number))
        {
            var text = number.ToString(CultureInfo.InvariantCulture);
            // Each entry gets the id "fn<n>" and a back link to "fnref<n>", the id that the
            // in-text reference carries.
            sb.Append("<li id=\"fn").Append(text).Append("\">").Append(Escape(content))
              .Append(" <a href=\"#fnref").Append(text).Append("\" class=\"footnote-back\">&#8617;</a></li>\n");
        }
        sb.Append("</ol>\n</section>\n");
    }

    /// <summary>
    /// At most three decimals, trailing zeros dropped and always a dot: 841.8898 becomes "841.89"
    /// and 12.0 becomes "12".
    /// </summary>
    private static string Number(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Text fuer den Elementkoerper — &lt;, &gt;, &amp; und Anfuehrungszeichen werden zu Entities.</summary>
    private static string Escape(string? text)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(text.Length);
        // Only the five characters &, <, >, " and ' are replaced; every other character is copied
        // as it is.
        foreach (var c in text)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both quote characters are among those replaced, so the same routine serves the double-quoted
    /// attribute values written throughout.
    /// </summary>
    private static string EscapeAttribute(string value) => Escape(value);
}
