/*
 * Bundles one page's scene: its size, the commands, the address rectangles and the positioned
 * words, plus an optional font library. The constructor stores each list as passed, with no
 * copying or null checks, so the caller's lists stay shared.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public sealed class Seitenszene
{
    public Seitenszene(PageSize groesse,
                       System.Collections.Generic.IReadOnlyList<SzenenBefehl> befehle,
                       System.Collections.Generic.IReadOnlyList<SzenenVerweis> verweise,
                       System.Collections.Generic.IReadOnlyList<SzenenWort> woerter,
                       FontLibrary? schriften = null)
    {
        Groesse = groesse;
        Befehle = befehle;
        Verweise = verweise;
        Woerter = woerter;
        Schriften = schriften;
    }

    public PageSize Groesse { get; }
    public System.Collections.Generic.IReadOnlyList<SzenenBefehl> Befehle { get; }
    public System.Collections.Generic.IReadOnlyList<SzenenVerweis> Verweise { get; }
    public System.Collections.Generic.IReadOnlyList<SzenenWort> Woerter { get; }

    /// <summary>
    /// Null when no font library was supplied.
    /// </summary>
    public FontLibrary? Schriften { get; }
}
