using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Rendering options for the index: page references are separated from a term with
    /// <see cref="TermPageSeparator"/>; optionally grouped under letter headings.
    /// </summary>
    public sealed class IndexOptions
    {
        /// <summary>Index title heading; empty to omit.</summary>
        public string Title { get; set; } = "Índice";

        /// <summary>
        /// When null, the title uses 16 pt Helvetica Bold.
        /// </summary>
        public TextStyle TitleStyle { get; set; }

        /// <summary>Style of the entries; a 10 pt standard font when null.</summary>
        public TextStyle EntryStyle { get; set; }

        /// <summary>Indent applied to sub-term entries; defaults to 12 pt.</summary>
        public double SubEntryIndent { get; set; } = 12;

        /// <summary>Separator between the term and its page references.</summary>
        public string TermPageSeparator { get; set; } = " · ";

        /// <summary>When true, entries are grouped under their initial letter headings.</summary>
        public bool GroupByLetter { get; set; }

        /// <summary>
        /// When null, letter headings use 12 pt Helvetica Bold.
        /// </summary>
        public TextStyle LetterHeadingStyle { get; set; }

        /// <summary>Label for a "see" cross-reference.</summary>
        public string SeeLabel { get; set; } = "See ";

        /// <summary>Label for "see also" cross-references.</summary>
        public string SeeAlsoLabel { get; set; } = "See also ";

        /// <summary>Style of cross-reference lines; entry style when null.</summary>
        public TextStyle CrossReferenceStyle { get; set; }

        /// <summary>
        /// Link target attached to each entry and sub-entry frame, computed from the entry that
        /// frame shows. It takes precedence over <see cref="AutoLink"/>.
        /// </summary>
        public Func<IndexEntry, string> EntryLinkTarget { get; set; }

        /// <summary>
        /// When true, every top-level entry links to the index row named by
        /// <see cref="IndexAnchorNaming.For"/> for its text, unless <see cref="EntryLinkTarget"/>
        /// is set. Off by default.
        /// </summary>
        public bool AutoLink { get; set; } = false;
    }

    /// <summary>Naming of the link destination of an index row.</summary>
    public static class IndexAnchorNaming
    {
        /// <summary>Returns the link destination name of the index row for <paramref name="term"/>.</summary>
        public static string For(string term)
        {
            // The term is appended verbatim, with no escaping. For example, "Apple" gives
            // "#named_dest_Apple".
            return "#named_dest_" + term;
        }
    }

    /// <summary>Creates the index objects (title, letter headings, entries and cross-references) for a width.</summary>
    public static class IndexRenderer
    {
        /// <summary>
        /// Output order is the title, then for each entry an optional letter heading, the entry,
        /// its cross-references, and each sub-entry followed by its own cross-references.
        /// </summary>
        public static IReadOnlyList<LayoutObject> CreateObjects(DocumentIndex index, double width, IndexOptions options = null)
        {
            ArgumentNullException.ThrowIfNull(index);
            // An empty index yields no objects at all, not even the title.
            if (index.IsEmpty)
            {
                return Array.Empty<LayoutObject>();
            }

            IndexOptions opts = options ?? new IndexOptions();
            TextStyle titleStyle = opts.TitleStyle ?? new TextStyle(StandardFont.HelveticaBold, 16, null, TextAlignment.Left, 0, 0, null, null);
            TextStyle entryStyle = opts.EntryStyle ?? new TextStyle(StandardFont.Helvetica, 10, null, TextAlignment.Left, 0, 0, null, null);
            // A NaN, infinite, zero or negative indent falls back to 0, so sub-entries then sit
            // flush with their entries.
            double indent = double.IsFinite(opts.SubEntryIndent) && opts.SubEntryIndent > 0 ? opts.SubEntryIndent : 0;
            // A null separator joins the term and pages with nothing between them.
            string separator = opts.TermPageSeparator ?? string.Empty;

            var objects = new List<LayoutObject>();
            if (!string.IsNullOrEmpty(opts.Title))
            {
                objects.Add(new TextFrame(opts.Title, titleStyle) { FrameSize = new Size(width, 0) });
            }

            TextStyle letterStyle = opts.LetterHeadingStyle ?? new TextStyle(StandardFont.HelveticaBold, 12, null, TextAlignment.Left, 0, 0, null, null);
            TextStyle crossReferenceStyle = opts.CrossReferenceStyle ?? entryStyle;
            string currentLetter = null;

            // EntryLinkTarget takes precedence over AutoLink, and AutoLink links only top-level
            // entries.
            Func<IndexEntry, string> entryLink = opts.EntryLinkTarget;
            if (entryLink is null)
            {
                entryLink = opts.AutoLink
                    ? entry => IndexAnchorNaming.For(entry.Text)
                    : entry => null;
            }

            // Sub-entries get a link only from EntryLinkTarget and never from AutoLink.
            Func<IndexEntry, string> subEntryLink = opts.EntryLinkTarget ?? (entry => null);

            foreach (IndexEntry entry in index.Entries)
            {
                // A heading is emitted whenever LetterGroup differs from the previous entry's
                // group, compared ordinally. Entries must be ordered so each group is contiguous,
                // or a letter will repeat. Leading entries with a null group get no heading,
                // because null equals the initial null.
                if (opts.GroupByLetter && !string.Equals(currentLetter, entry.LetterGroup, StringComparison.Ordinal))
                {
                    currentLetter = entry.LetterGroup;
                    objects.Add(new TextFrame(currentLetter, letterStyle) { FrameSize = new Size(width, 0) });
                }

                // Top-level entries take the full width with no X offset.
                objects.Add(new TextFrame(FormatEntry(entry, separator), entryStyle)
                {
                    FrameSize = new Size(width, 0),
                    LinkTarget = entryLink(entry),
                });

                foreach (string line in CrossReferenceLines(entry, opts))
                {
                    // The width is clamped to at least 1. For example, width 10 with indent 12
                    // gives 1 rather than -2.
                    objects.Add(new ObjectGroup().Add(new TextFrame(line, crossReferenceStyle)
                    {
                        X = indent,
                        FrameSize = new Size(Math.Max(1, width - indent), 0),
                        Sizing = SizingMode.AutoSize,
                    }));
                }

                foreach (IndexEntry subEntry in entry.SubEntries)
                {
                    var subFrame = new TextFrame(FormatEntry(subEntry, separator), entryStyle)
                    {
                        X = indent,
                        FrameSize = new Size(Math.Max(1, width - indent), 0),
                        Sizing = SizingMode.AutoSize,
                        LinkTarget = subEntryLink(subEntry),
                    };
                    objects.Add(new ObjectGroup().Add(subFrame));

                    foreach (string line in CrossReferenceLines(subEntry, opts))
                    {
                        // Sub-entry cross-references are indented twice. For example, indent 12
                        // and width 200 give X 24 and a width of 176.
                        objects.Add(new ObjectGroup().Add(new TextFrame(line, crossReferenceStyle)
                        {
                            X = indent * 2,
                            FrameSize = new Size(Math.Max(1, width - indent * 2), 0),
                            Sizing = SizingMode.AutoSize,
                        }));
                    }
                }
            }

            return objects;
        }

        private static IEnumerable<string> CrossReferenceLines(IndexEntry entry, IndexOptions options)
        {
            // Each empty list produces no line. "See" always comes before "see also", and each
            // list is comma-joined after its label.
            if (entry.See.Count > 0)
            {
                yield return options.SeeLabel + string.Join(", ", entry.See);
            }

            if (entry.SeeAlso.Count > 0)
            {
                yield return options.SeeAlsoLabel + string.Join(", ", entry.SeeAlso);
            }
        }

        private static string FormatEntry(IndexEntry entry, string separator)
        {
            // With no page references, only the text is returned, with no trailing separator.
            if (entry.FormattedPages.Length != 0)
            {
                return entry.Text + separator + entry.FormattedPages;
            }

            return entry.Text;
        }
    }

    /// <summary>An index section: a category filter and its rendering options, compared by value.</summary>
    public sealed record IndexSection(string Category, IndexOptions Options = null);

    /// <summary>Paragraph flow control as a value type: keep rules, breaks and the minimum lines kept together.</summary>
    public sealed record FlowBreakControl(
        bool KeepTogether = false,
        bool KeepWithNext = false,
        bool BreakBefore = false,
        bool BreakAfter = false,
        int MinLinesTogether = 0)
    {
        /// <summary>True when no flow control is set.</summary>
        public bool IsEmpty => !KeepTogether && !KeepWithNext && !BreakBefore && !BreakAfter && MinLinesTogether == 0;
    }
}
