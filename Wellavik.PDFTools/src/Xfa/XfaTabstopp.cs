/*
 * Turns a tabStops attribute into tab stops sorted by position; a kind word applies only to the
 * next measure, with before and after read as left and right.
 */
namespace Wellavik.PDFTools.Xfa;

using System;
using System.Collections.Generic;
using System.Linq;


internal sealed record XfaTabstopp(string Art, double Lage)
{
    /// <summary>Die <c>tabStops</c> des Absatzstils: eine durch Leerraum
    /// oder Komma getrennte Reihe von Maßen, vor jedem wahlweise die Art;
    /// Füllangaben (<c>leader(…)</c>) werden übergangen.</summary>
    internal static IReadOnlyList<XfaTabstopp> Liste(string angabe)
    {
        var alle = new List<XfaTabstopp>();
        var art = "left";
        foreach (var teil in angabe.Split(new[] { ' ', ',' },
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (teil is "left" or "center" or "right" or "decimal"
                or "before" or "after")
            {
                art = teil switch
                {
                    "before" => "left",
                    "after" => "right",
                    _ => teil,
                };
                continue;
            }
            // Leader tokens are skipped, as is any token not starting with a digit, minus sign or
            // dot.
            if (teil.StartsWith("leader", StringComparison.Ordinal)
                || !char.IsDigit(teil[0])
                && teil[0] is not ('-' or '.'))
            {
                continue;
            }
            alle.Add(new XfaTabstopp(art, XfaVorlage.Mass(teil, 0)));
            // The kind resets after each measure, so "center 1in 2in" centres only the 1in stop.
            art = "left";
        }
        // OrderBy is stable, so stops at equal positions keep their input order.
        return [.. alle.OrderBy(t => t.Lage)];
    }
}
