/*
 * Groups positioned PDF text runs into paragraphs and makes a source PDF's embedded fonts usable
 * for the layout import. A Paragraph starts from one run and tracks the current baseline, the
 * right edges and the line drops. MatchDistance scores whether a run continues the current line or
 * starts the next one, and Append adds a run. Build then produces a TextFrame, either as plain
 * text or as one styled run per segment when styles vary or a language is present. FontTakeover
 * exports the PDF's TrueType and OpenType/CFF fonts once, then registers each in the document on
 * first use and caches the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Extraction;

namespace Wellavik.PDFTools.PdfImport;

public static partial class PdfToLayoutDocument
{
    private sealed class Paragraph
    {
        /// <summary>
        /// Starts with one empty builder so the constructor can append the first run to index 0;
        /// each builder holds one wrapped line and stays in step with _segments.
        /// </summary>
        private readonly List<StringBuilder> _lines = [new()];
        /// <summary>
        /// One list of styled pieces per line, parallel to _lines; Build reads it only on the
        /// per-run path.
        /// </summary>
        private readonly List<List<Seg>> _segments = [];
        private readonly string? _fontName;
        private readonly bool _bold, _italic;
        private readonly string? _xObjectPath;
        private readonly double _size;
        private bool _mixed; // any glyph deviates from the paragraph style -> per-run frame
        private double _lineY; // baseline PDF-y of the current wrapped line
        /// <summary>
        /// Right edge of the current line, reset to LeftX when a new line starts; _maxRight keeps
        /// the widest edge over all lines for the frame width and link matching.
        /// </summary>
        private double _lineRight;
        private double _maxRight;
        /// <summary>
        /// Baseline drops between consecutive lines, averaged in Build into line spacing: baselines
        /// 700, 686, 672 give a sum of 28 over 2 drops, so spacing is 14.
        /// </summary>
        private double _spacingSum;
        private int _spacingCount;
        private readonly IReadOnlyList<double>? _color;
        private readonly TextRenderMode _renderMode;
        private bool _hasLanguage;
    
        public Paragraph(
            TextRun first, string? fontName, bool bold, bool italic, IReadOnlyList<double>? color
          , TextRenderMode renderMode = TextRenderMode.Fill, string? language = null)
        {
            _color = color;
            _hasLanguage = language is { Length: > 0 };
            _renderMode = renderMode;
            _fontName = fontName; _bold = bold; _italic = italic; _xObjectPath = first.XObjectPath;
            // A non-positive visible size falls back to 12, so every size-scaled tolerance below
            // stays positive.
            _size = first.VisibleFontSize > 0d ? first.VisibleFontSize : 12d;
            LeftX = first.X;
            FirstY = first.Y;
            _lineY = first.Y;
            FirstOperation = first.OperationIndex;
            _lineRight = RightEdge(first);
            _maxRight = _lineRight;
            _lines[0].Append(first.Text);
            _segments.Add([new Seg(first.Text, bold, italic, fontName, color, renderMode, language)]);
        }

        /// <summary>
        /// Fixed by the first run; new lines reset their right edge to it, and the next-line test
        /// aligns against it.
        /// </summary>
        public double LeftX { get; }

        public double FirstY { get; }

        /// <summary>
        /// The smallest operation index of any run added, whatever order they are appended in.
        /// </summary>
        public int FirstOperation { get; private set; }

        /// <summary>Distance of a run to the current line or to the line below it (smaller is
        /// closer); infinity when the run does not belong to this paragraph.</summary>
        public double MatchDistance(TextRun run)
        {
            double size = run.VisibleFontSize > 0d ? run.VisibleFontSize : 12d;
            // Runs from another XObject, or whose size differs by more than 5%, never join: size
            // 10 accepts 9.5 to 10.5.
            if (run.XObjectPath != _xObjectPath
                || Math.Abs(size - _size) > 0.05 * _size)
                return double.PositiveInfinity;
            // Same line: baseline within the descender tolerance, start no more than half a size
            // left of the paragraph, gap after the right edge at most two sizes; size 10, right
            // edge 150, run at x 160 on the same baseline gives 10.
            if (Math.Abs(run.Y - _lineY) <= BaselineToBottomFactor * _size
                && run.X >= LeftX - 0.5 * _size
                && run.X - _lineRight <= 2d * _size)
                return Math.Abs(run.Y - _lineY) + Math.Abs(run.X - _lineRight);
            // Next line: drop between 0.5 and 2.2 sizes and start within 1.5 sizes of LeftX; size
            // 10, line at 700, run at 686 and LeftX+3 scores 17, so a close same-line run (lower
            // score) beats it.
            double drop = _lineY - run.Y; // baselines run top to bottom, each lower by drop
            return drop >= 0.5 * _size && drop <= 2.2 * _size
                && Math.Abs(run.X - LeftX) <= 1.5 * _size
                    ? drop + Math.Abs(run.X - LeftX)
                    : double.PositiveInfinity;
        }

        /// <summary>Appends a run to the current line, with a space where the run leaves a visible
        /// gap, or starts a new line when its baseline differs.</summary>
        public void Append(
            TextRun run, bool bold, bool italic, string? fontName, IReadOnlyList<double>? color, TextRenderMode renderMode = TextRenderMode.Fill, string? language = null)
        {
            _hasLanguage |= language is { Length: > 0 };
            // Uses the same baseline tolerance as MatchDistance but does not call it; a run
            // outside the tolerance always opens a new line.
            if (Math.Abs(run.Y - _lineY) <= BaselineToBottomFactor * _size)
            {
                double gap = run.X - _lineRight;
                string part = run.Text;
                // A space goes in only for a gap of at least 0.15 size (1.5 at size 10), when the
                // line does not already end in a space and the run does not start with one; the
                // space segment carries the run's style.
                if (gap >= 0.15 * _size
                    && (_lines[^1].Length is 0 || _lines[^1][^1] is not ' ')
                    && !part.StartsWith(' '))
                {
                    _lines[^1].Append(' ');
                    _segments[^1].Add(new Seg(" ", bold, italic, fontName, color, renderMode, language));
                }
                _lines[^1].Append(part);
                _segments[^1].Add(new Seg(part, bold, italic, fontName, color, renderMode, language));
            }
            else
            {
                // The new line's right edge restarts at LeftX, and the later Max raises it to this
                // run's right edge.
                _spacingSum += _lineY - run.Y;
                _spacingCount++;
                _lineY = run.Y;
                _lines.Add(new StringBuilder(run.Text));
                _lineRight = LeftX;
                _segments.Add([new Seg(run.Text, bold, italic, fontName, color, renderMode, language)]);
            }
            // Compared with the first run's style, not the previous run's; once set, the flag
            // stays set, sending Build to the per-run path.
            if (bold != _bold || italic != _italic
                || !string.Equals(fontName, _fontName, StringComparison.Ordinal)
                || !SameColor(color, _color)
                || renderMode != _renderMode)
                _mixed = true;
            FirstOperation = Math.Min(FirstOperation, run.OperationIndex);
            _lineRight = Math.Max(_lineRight, RightEdge(run));
            _maxRight = Math.Max(_maxRight, _lineRight);
        }

        /// <summary>
        /// Returns the first link not yet in consumed whose rectangle covers the paragraph's box
        /// within half a size; it does not add the link to consumed itself.
        /// </summary>
        public ExtractedLink? MatchLink(IReadOnlyList<ExtractedLink> links, HashSet<ExtractedLink> consumed)
        {
            if (links.Count is 0) return null;
            double tolerance = 0.5 * _size;
            foreach (ExtractedLink link in links)
            {
                PdfRectangle r = link.Rect;
                // Min and Max normalise rectangles whose corners are given in either order.
                double l = Math.Min(r.Left, r.Right), right = Math.Max(r.Left, r.Right);
                double bottom = Math.Min(r.Bottom, r.Top), top = Math.Max(r.Bottom, r.Top);
                if (!consumed.Contains(link)
                    && l <= LeftX + tolerance && right >= _maxRight - tolerance
                    && bottom <= _lineY + tolerance && top >= FirstY - tolerance)
                    return link;
            }
            return null;
        }

        /// <summary>
        /// x0 and y0 are subtracted, so the frame position is relative to that origin.
        /// </summary>
        public TextFrame Build(double x0, double y0)
        {
            // A single-line paragraph has no drops, so spacing is 0.
            double spacing = _spacingCount > 0 ? _spacingSum / _spacingCount : 0d;
            StandardFont style = StandardFontFor(_bold, _italic);
            TextStyle baseStyle = _fontName is not null
                ? new TextStyle(
                    style, _size, _color, TextAlignment.Left, spacing, FontName: _fontName)
                { RenderMode = _renderMode }
                : new TextStyle(
                    style, _size, _color, TextAlignment.Left, spacing) { RenderMode = _renderMode };
            // One bold/italic flag describes a whole frame; when glyph styles deviate, a styled run
            // per constant style keeps the text identical on a re-reading.
            double width = Math.Max(1d, _maxRight - LeftX)
                + 0.5d * _size; // column reserve so the renderer's own letter spacing can't re-wrap the line
            double x = LeftX - x0;
            // The frame's bottom lies the descender tolerance below the last baseline.
            double y = _lineY - y0 - _size * BaselineToBottomFactor;
            // The height reaches one font size above the first baseline, so writers that take the
            // frame as it stands (IDML) hold every line.
            double height = FirstY - _lineY + _size * (1d + BaselineToBottomFactor);
            if (_mixed || _hasLanguage)
            {
                List<StyledRun> runs = [];
                for (int l = 0; l < _segments.Count; l++)
                {
                    List<Seg> segments = _segments[l];
                    for (int j = 0; j < segments.Count; j++)
                    {
                        Seg segment = segments[j];
                        string text = segment.Text;
                        // A newline ends the last segment of every line but the final one, giving
                        // the same line breaks as the plain path's join.
                        if (j == segments.Count - 1 && l < _segments.Count - 1)
                            text += "\n"; // keep the PDF's line break
                        StandardFont segStyle = StandardFontFor(segment.Bold, segment.Italic);
                        TextStyle segBase = segment.FontName is not null
                            ? new TextStyle(
                                segStyle, _size, segment.Color, TextAlignment.Left, spacing,
                                FontName: segment.FontName)
                                { RenderMode = segment.RenderMode }
                            : new TextStyle(
                                segStyle, _size, segment.Color, TextAlignment.Left, spacing) { RenderMode = segment.RenderMode };
                        // Each segment keeps its own font, color and render mode, but all share
                        // the paragraph size and spacing.
                        runs.Add(new StyledRun(text, segBase) { Language = segment.Language });
                    }
                }
                return new TextFrame(runs, baseStyle)
                {
                    Sizing = SizingMode.AutoSize,
                    FrameSize = new Size(width, height),
                    X = x,
                    Y = y,
                };
            }
            // Uniform style and no language: lines are joined with newlines under the single base
            // style.
            return new TextFrame(string.Join("\n", _lines.Select(line => line.ToString())), baseStyle)
            {
                Sizing = SizingMode.AutoSize,
                FrameSize = new Size(width, height),
                X = x,
                Y = y,
            };
        }

        /// <summary>
        /// Start x plus the advance width multiplied by the visible font size.
        /// </summary>
        private static double RightEdge(TextRun run) =>
            run.X + run.AdvanceWidth * run.VisibleFontSize;

        /// <summary>Same fill color within tolerance; null (no explicit fill) only matches null.</summary>
        private static bool SameColor(IReadOnlyList<double>? a, IReadOnlyList<double>? b)
        {
            // Components may differ by at most 0.001, and lists of different lengths never match.
            if (a is null || b is null) return a is null && b is null;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (Math.Abs(a[i] - b[i]) > 0.001) return false;
            return true;
        }

        /// <summary>Piece of text with its own style.</summary>
        private readonly record struct Seg(
            string Text
          , bool Bold
          , bool Italic
          , string? FontName
          , IReadOnlyList<double>? Color
          , TextRenderMode RenderMode
          , string? Language = null)
        {
            public string Text { get; init; } = Text;

            public bool Bold { get; init; } = Bold;

            public bool Italic { get; init; } = Italic;

            public string? FontName { get; init; } = FontName;

            public IReadOnlyList<double>? Color { get; init; } = Color;

            public TextRenderMode RenderMode { get; init; } = RenderMode;

            public string? Language { get; init; } = Language;
        }
    }

    /// <summary>
    /// Eingebettete CFF/TrueType-Fonts der Quelle als Schriftenbibliothek — volle Glyphendeckung
    /// (Umlaute, Sonderzeichen) statt Standardschriftart-Familienabbildung. Andere Eingebettungen
    /// fallen auf die Familie zurück.
    /// </summary>
    private sealed class FontTakeover
    {
        /// <summary>
        /// Only fonts whose Format is exactly one of these strings are kept; runs in any other
        /// embedded font resolve to null and use the standard-font mapping.
        /// </summary>
        private static readonly string[] SfntFormats = ["TrueType", "OpenType/CFF"];
        /// <summary>
        /// Keyed ordinally by BaseFont; TryAdd keeps the first exported font when several share a
        /// name.
        /// </summary>
        private readonly Dictionary<string, ExportedFont> _byBaseFont;
        /// <summary>
        /// Caches each base font's outcome, including null after a failed add, so a failing font is
        /// tried only once.
        /// </summary>
        private readonly Dictionary<string, string?> _registered = new(StringComparer.Ordinal);
        private readonly FontLibrary _library;
        private readonly LayoutDocument _document;

        private FontTakeover(
            Dictionary<string, ExportedFont> byBaseFont, LayoutDocument document)
        {
            _byBaseFont = byBaseFont;
            _library = document.Fonts;
            _document = document;
        }

        public static FontTakeover Build(ReadOnlyMemory<byte> pdf, LayoutDocument document)
        {
            Dictionary<string, ExportedFont> byBaseFont = new(StringComparer.Ordinal);
            // If export throws a recoverable exception, the fonts gathered up to that point stay
            // in the map.
            try
            {
                foreach (ExportedFont font in FontExporter.Export(pdf))
                    if (Array.Exists(SfntFormats, f => string.Equals(f, font.Format, StringComparison.Ordinal)))
                        byBaseFont.TryAdd(font.BaseFont, font);
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
            }
            return new FontTakeover(byBaseFont, document);
        }

        /// <summary>
        /// Library font name of a page text run — <c>null</c> where the standard-font
        /// mapping applies (runs inside XObjects, fonts not taken over).
        /// </summary>
        public string? ResolveFontName(ObjectResolver resolver, PdfDictionary page, TextRun run)
        {
            // Runs inside XObjects and PDFs without usable fonts skip the resource lookup
            // entirely.
            if (run.XObjectPath is not null || _byBaseFont.Count is 0) return null;
            string? baseFont = BaseFontOfResource(resolver, page, run.FontResource);
            if (baseFont is null || !_byBaseFont.TryGetValue(baseFont, out ExportedFont? font)) return null;
            if (_registered.TryGetValue(baseFont, out string? name)) return name;
            string? registered = null;
            try
            {
                // The library add runs first; if it throws, the font is not put into EmbeddedFonts
                // and null is cached.
                _library.Add(baseFont, font.Data);
                // Also embed this PDF's font data as-is under its base font name.
                _document.EmbeddedFonts[baseFont] = font.Data;
                registered = baseFont;
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
            }
            _registered[baseFont] = registered;
            return registered;
        }

        /// <summary>
        /// Resolves a run's font resource name, via the page's effective resources, to its font
        /// dictionary's <c>BaseFont</c> name.
        /// </summary>
        private static string? BaseFontOfResource(
            ObjectResolver resolver, PdfDictionary page, string resource)
        {
            // Walks the effective resources to /Font, then the run's entry, then its /BaseFont
            // name; any missing step or wrong object type yields null.
            PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
            PdfDictionary? fonts = resolver.Resolve(
                resources?.TryGetValue("Font", out PdfObject? f) == true ? f : null) as PdfDictionary;
            if (fonts is null
                || resolver.Resolve(fonts.TryGetValue(resource, out PdfObject? e) ? e : null) is not PdfDictionary entry)
                return null;
            return (resolver.Resolve(entry.TryGetValue("BaseFont", out PdfObject? b) ? b : null)
                as PdfName)?.Value;
        }
    }

    internal readonly partial record struct PageGeometry(
        double TrimX0,
        double TrimY0,
        double TrimWidth,
        double TrimHeight,
        PageBleed? Bleed,
        PageBleed? Pasteboard,
        int Rotation);
}
