/*
 * Records where each laid-out character landed and lines source text up with those characters.
 * FromPages flattens per-page glyph lists into one ordered list, tagging each glyph with its page
 * position; GlyphsOf filters that list by block and part; Align walks a source string against the
 * same order to give each source character its glyph index.
 */
namespace AlnoTo.Layout;
// Ein Schriftzeichen eines ausgelegten Flusses: der Quell-Fluss (Block/part) und die
// Lage auf der ausgelegten Seite.
public readonly record struct FlowTextGlyph
{
    public int Block { get; init; }
    public int Part { get; init; }
    public char Char { get; init; }
    public int PageIndex { get; init; }
    public double X { get; init; }
    public double Baseline { get; init; }
    public double Width { get; init; }
    public double FontSize { get; init; }

    public FlowTextGlyph(int Block, int Part, char Char, int PageIndex, double X, double Baseline, double Width, double FontSize)
    {
        this.Block = Block;
        this.Part = Part;
        this.Char = Char;
        this.PageIndex = PageIndex;
        this.X = X;
        this.Baseline = Baseline;
        this.Width = Width;
        this.FontSize = FontSize;
    }

    public void Deconstruct(out int Block, out int Part, out char Char, out int PageIndex, out double X, out double Baseline, out double Width, out double FontSize)
    {
        Block = this.Block;
        Part = this.Part;
        Char = this.Char;
        PageIndex = this.PageIndex;
        X = this.X;
        Baseline = this.Baseline;
        Width = this.Width;
        FontSize = this.FontSize;
    }
}

// Zeichenlagen eines ausgelegten Satzes — für Markup ► READ
public sealed class FlowTextMap
{
    /// <summary>
    /// The list is stored as given, not copied; a null list throws ArgumentNullException.
    /// </summary>
    public FlowTextMap(IReadOnlyList<FlowTextGlyph> glyphs) => Glyphs = glyphs ?? throw new ArgumentNullException(nameof(glyphs));

    // Alle Zeichen in Reihenfolge der Ausgabe ► READ
    public IReadOnlyList<FlowTextGlyph> Glyphs { get; }

    // Die Zeichen eines einzelnen Flusses einer Quell-Stelle ► READ
    public IReadOnlyList<FlowTextGlyph> GlyphsOf(int block, int part) => Glyphs.Where(g => g.Block == block && g.Part == part).ToList();

    // Zeichendeckung ► READ
    public static int[] Align(string source, IReadOnlyList<FlowTextGlyph> glyphs)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(glyphs);
        // Every entry starts at -1, so whitespace and soft hyphens (U+00AD) keep -1: they have no
        // glyph to match.
        int[] map = new int[source.Length];
        int playhead = 0;
        for (int i = 0; i < source.Length; i++)
        {
            map[i] = -1;
            char c = source[i];
            if (char.IsWhiteSpace(c) || c == '\u00AD') continue;
            int j = playhead;
            while (j < glyphs.Count && !Same(glyphs[j].Char, c) && glyphs[j].Char == '-') j++;
            if (j >= glyphs.Count) continue;
            // If the glyph at j is neither a match nor '-', the character stays -1 and playhead
            // stays put, so the next source character is tried against the same glyph.
            if (Same(glyphs[j].Char, c))
            {
                map[i] = j;
                playhead = j + 1;
            }
        }

        return map;
    }

    // Groß-/Kleinschreibung unterscheiden die Zeichenlagen nicht ► READ
    private static bool Same(char glyph, char source) => glyph == source || char.ToUpperInvariant(glyph) == char.ToUpperInvariant(source);

    // Zeichenlagen aus einer Schicht ausgelegter Seiten (für die Zeichenliste) ► READ
    public static FlowTextMap FromPages(IReadOnlyList<IReadOnlyList<SourceGlyph>> pages)
    {
        var list = new List<FlowTextGlyph>();
        // PageIndex is the page's position in pages, and glyph order within a page is kept as
        // given.
        for (int p = 0; p < pages.Count; p++) foreach (SourceGlyph g in pages[p]) list.Add(new FlowTextGlyph(g.Block, g.Part, g.Char, p, g.X, g.Baseline, g.Width, g.FontSize));
        return new FlowTextMap(list);
    }
}
