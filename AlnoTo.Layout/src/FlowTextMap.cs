using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>Glyphenkarte des fliessenden Textes. Jeder Glyph traegt Block,
/// Teil, Zeichen und Platz.</summary>
public sealed class FlowTextMap
{
    private readonly IReadOnlyList<FlowTextGlyph> _glyphs;

    public FlowTextMap(IReadOnlyList<FlowTextGlyph> glyphs)
        => _glyphs = glyphs ?? throw new ArgumentNullException(nameof(glyphs));

    public IReadOnlyList<FlowTextGlyph> Glyphs => _glyphs;

    /// <summary>
    /// Scans every glyph on each call and returns a new list in map order.
    /// </summary>
    public IReadOnlyList<FlowTextGlyph> GlyphsOf(int block, int part)
        => _glyphs.Where(g => g.Block == block && g.Part == part).ToList();

    /// <summary>Richtet Text und Glyphen: fuer jedes Zeichen des Textes der
    /// Index des zugeordneten Glyphs. Leerraum, weiche Trennzeichen und
    /// Zeichen ohne passenden Glyph tragen -1.</summary>
    public static int[] Align(string source, IReadOnlyList<FlowTextGlyph> glyphs)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(glyphs);
        var result = new int[source.Length];
        int gi = 0;

        for (int i = 0; i < source.Length; i++)
        {
            // Every entry starts at -1, so skipped and unmatched characters keep it.
            result[i] = -1;
            char c = source[i];

            // Zeichen ohne Glyphen: Whitespace und Silbentrennung.
            if (char.IsWhiteSpace(c) || c == '\u00AD')
                continue;

            // Gezeichnete Trennstriche, die nicht im Text stehen, ueberspringen.
            int j = gi;
            // Only drawn hyphens that differ from the current character are skipped. A source '-'
            // still matches a drawn '-'. For source "ab" over glyphs "a-b", the result is [0, 2].
            while (j < glyphs.Count && !Same(glyphs[j].Char, c)
                                      && glyphs[j].Char == '-')
                j++;

            // Without a match gi stays put, so an unmatched character consumes no glyph and the
            // next character searches from the same place.
            if (j < glyphs.Count && Same(glyphs[j].Char, c))
            {
                result[i] = j;
                gi = j + 1;
            }
        }
        return result;
    }

    /// <summary>Gleiches Zeichen, auch ohne Beachtung der Gross- und
    /// Kleinschreibung (A/a, Ü/ü und so weiter).</summary>
    private static bool Same(char drawn, char source)
        => drawn == source
           || char.ToUpperInvariant(drawn) == char.ToUpperInvariant(source);

    // ----- aus fertigen Seiten -------------------------------------

    /// <summary>Baut die Karte aus bereits gesetzten Seiten. Der Seitenindex
    /// ist die Position der Seite in der Liste.</summary>
    public static FlowTextMap FromPages(IReadOnlyList<IReadOnlyList<SourceGlyph>> pages)
    {
        var list = new List<FlowTextGlyph>();
        for (int page = 0; page < pages.Count; page++)
            foreach (var g in pages[page])
                list.Add(new FlowTextGlyph(
                    g.Block, g.Part, g.Char, page,
                    g.X, g.Baseline, g.Width, g.FontSize));
        return new FlowTextMap(list);
    }
}
