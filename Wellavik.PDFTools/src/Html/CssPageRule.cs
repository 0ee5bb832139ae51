/*
 * Reads page size and page margins from the unnamed @page rules of a stylesheet into this record,
 * and keeps everything it does not apply as readable text in Ignoriert. Lesen removes comments,
 * finds each @page block with BlockEnde, and splits the block into name/value pairs with
 * Deklarationen. It applies size through LiesGroesse and margins through CssLength, resolving
 * lengths against a context built from the caller's font size. A later valid value overwrites an
 * earlier one across all blocks, and an invalid value keeps the previous one.
 */
using AlnoTo.Html.Css;
using AlnoTo.Layout;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Wellavik.PDFTools.Html;

/// <summary>Auswertung der CSS-Paged-Media-Wurzelregeln.</summary>
internal sealed record CssPageRule(
    PageSize? Size,
    double? Top,
    double? Right,
    double? Bottom,
    double? Left,
    IReadOnlyList<string> Ignoriert)
{
    /// <summary>
    /// Only size and margins count; a result that carries nothing but Ignoriert entries is still
    /// empty.
    /// </summary>
    public bool Leer => Size is null && Top is null && Right is null && Bottom is null && Left is null;
    /// <summary>
    /// Lazy match with Singleline, so comments spanning lines are removed one at a time; the
    /// one-second timeout limits time spent on very large input.
    /// </summary>
    private static readonly Regex Kommentar = new(@"/\*.*?\*/", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>Liest alle Wurzelregeln aus der Eingabe.</summary>
    public static CssPageRule Lesen(string css, double fontSize)
    {
        PageSize? groesse = null;
        double? oben = null;
        double? rechts = null;
        double? unten = null;
        double? links = null;
        var ignoriert = new List<string>();
        // Quick exit: without any @page, matched case-insensitively, the regex is never run.
        if (string.IsNullOrEmpty(css) || css.IndexOf("@page", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return new CssPageRule(null, null, null, null, null, ignoriert);
        }

        // A space instead of nothing keeps the tokens around a comment apart, and a commented-out
        // @page is no longer found.
        var text = Kommentar.Replace(css, " ");
        var kontext = new CssLengthContext(fontSize, fontSize, 0d, 0d, 0d);
        int position = 0;
        while ((position = text.IndexOf("@page", position, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var auf = text.IndexOf('{', position);
            if (auf < 0)
            {
                // Without an opening brace no further block can follow, so scanning stops.
                break;
            }

            // Skips the five characters of "@page"; e.g. "@page :first {" yields ":first", which
            // is recorded as "@page :first" and not applied.
            var selektor = text[(position + 5)..auf].Trim();
            // On unbalanced braces BlockEnde returns text.Length, so the block runs to the end and
            // the clamp below keeps the next IndexOf within range.
            var ende = BlockEnde(text, auf);
            var block = text[(auf + 1)..ende];
            position = Math.Min(ende + 1, text.Length);
            if (selektor.Length > 0)
            {
                ignoriert.Add("@page " + selektor);
                continue;
            }

            foreach ((var name, var wert) in Deklarationen(block, ignoriert))
            {
                switch (name)
                {
                    case "size":
                        // "auto" is valid CSS but leaves the size unchanged and is not reported.
                        if (LiesGroesse(wert, kontext, out var gelesene))
                        {
                            groesse = gelesene;
                        }
                        else if (!wert.Equals("auto", StringComparison.OrdinalIgnoreCase))
                        {
                            ignoriert.Add("size: " + wert);
                        }

                        break;
                    case "margin":
                        var teile = wert.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
                        var maße = new double[teile.Length];
                        // Every one of the 1 to 4 parts must parse, or all four margins stay as
                        // they were; e.g. "10mm 20mm" sets top/bottom from 10mm and right/left
                        // from 20mm.
                        if (teile.Length is < 1 or > 4 || teile.Select((t, i) => CssLength.TryParse(t, kontext, out maße[i])).Contains(false))
                        {
                            ignoriert.Add("margin: " + wert);
                        }
                        else
                        {
                            (oben, rechts, unten, links) = maße.Length switch
                            {
                                1 => (maße[0], maße[0], maße[0], maße[0]),
                                2 => (maße[0], maße[1], maße[0], maße[1]),
                                3 => (maße[0], maße[1], maße[2], maße[1]),
                                _ => (maße[0], maße[1], maße[2], maße[3])
                            };
                        }

                        break;
                    case "margin-top":
                        // Laenge returns null on a bad value, so ?? keeps the earlier margin.
                        oben = Laenge(wert, kontext, name, ignoriert) ?? oben;
                        break;
                    case "margin-right":
                        rechts = Laenge(wert, kontext, name, ignoriert) ?? rechts;
                        break;
                    case "margin-bottom":
                        unten = Laenge(wert, kontext, name, ignoriert) ?? unten;
                        break;
                    case "margin-left":
                        links = Laenge(wert, kontext, name, ignoriert) ?? links;
                        break;
                    default:
                        // Any other property is recorded as "name: value" and otherwise dropped.
                        ignoriert.Add(name + ": " + wert);
                        break;
                }
            }
        }

        return new CssPageRule(groesse, oben, rechts, unten, links, ignoriert);
    }

    private static double? Laenge(string wert, in CssLengthContext kontext, string name, List<string> ignoriert)
    {
        if (CssLength.TryParse(wert, kontext, out var laenge))
        {
            return laenge;
        }

        ignoriert.Add(name + ": " + wert);
        return null;
    }

    /// <summary>
    /// Depth becomes 1 at the opening brace and the method returns the brace that brings it back to
    /// 0; for "{a{b}c}" starting at 0 it returns 6.
    /// </summary>
    private static int BlockEnde(string text, int auf)
    {
        var tiefe = 0;
        for (int i = auf; i < text.Length; i++)
        {
            if (text[i] == '{')
            {
                tiefe++;
            }
            else if (text[i] == '}' && --tiefe == 0)
            {
                return i;
            }
        }

        return text.Length;
    }

    private static IEnumerable<(string name, string wert)> Deklarationen(string block, List<string> ignoriert)
    {
        var tiefe = 0;
        var start = 0;
        var rückgabe = new List<(string, string)>();
        for (int i = 0; i <= block.Length; i++)
        {
            // One pass beyond the end reads as a virtual ';', so a last declaration without a
            // semicolon is still emitted.
            var zeichen = i < block.Length ? block[i] : ';';
            if (zeichen == '{')
            {
                tiefe++;
            }
            else if (zeichen == '}')
            {
                if (--tiefe == 0)
                {
                    var rest = block[start..(i + 1)].Trim();
                    // A nested block such as a margin box is not parsed; only the text before its
                    // brace goes to the ignored list.
                    ignoriert.Add(rest[..Math.Max(0, rest.IndexOf('{'))].Trim());
                    start = i + 1;
                }
            }
            else if (zeichen == ';' && tiefe == 0)
            {
                var eintrag = block[start..Math.Min(i, block.Length)].Trim();
                start = i + 1;
                var doppelpunkt = eintrag.IndexOf(':');
                // Entries without a colon, or starting with one, are dropped without a note.
                if (doppelpunkt > 0)
                {
                    // Names are lowercased so the switch in Lesen matches any case, and
                    // "!important" is removed from values.
                    rückgabe.Add((eintrag[..doppelpunkt].Trim().ToLowerInvariant(),
                        eintrag[(doppelpunkt + 1)..].Replace("!important", string.Empty, StringComparison.OrdinalIgnoreCase).Trim()));
                }
            }
        }

        return rückgabe;
    }

    private static bool LiesGroesse(string wert, in CssLengthContext kontext, out PageSize size)
    {
        // A4 is only the out value on failure; callers use it only when true is returned.
        size = PageSize.A4;
        var teile = wert.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        PageSize? grund = null;
        // True stands for landscape, false for portrait and null for no keyword; the last keyword
        // wins.
        var hochkant = (bool?)null;
        var längen = new List<double>();
        foreach (var teil in teile)
        {
            var sonst = teil.ToLowerInvariant();
            if (sonst == "landscape")
            {
                hochkant = true;
            }
            else if (sonst == "portrait")
            {
                hochkant = false;
            }
            else if (CssLength.TryParse(teil, kontext, out var länge) && länge > 0d)
            {
                längen.Add(länge);
            }
            else
            {
                try
                {
                    grund = PageSize.FromName(teil);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }

        if (längen.Count > 0)
        {
            // A length cannot be combined with a page name, and more than two lengths are
            // rejected.
            if (grund is not null || längen.Count > 2)
            {
                return false;
            }

            // A single length gives equal sides.
            grund = new PageSize(längen[0], längen.Count == 2 ? längen[1] : längen[0]);
        }

        if (grund is null && hochkant is null)
        {
            return false;
        }

        // An orientation without a base rotates A4, e.g. "landscape" gives A4.Landscape(); a base
        // alone is used unchanged.
        size = hochkant is null ? grund ?? PageSize.A4 : hochkant.Value ? (grund ?? PageSize.A4).Landscape() : (grund ?? PageSize.A4).Portrait();
        return true;
    }

    /// <summary>PDF-Punkt in Millimeter.</summary>
    internal static string Mm(double points)
        => Math.Round(points * 25.4 / 72d, 1).ToString("0.#", CultureInfo.InvariantCulture);
}
