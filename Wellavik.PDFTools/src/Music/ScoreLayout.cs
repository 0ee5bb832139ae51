using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.Music;

/// <summary>
/// Breiten der Aufladungen (Schluessel, Tonart, Taktart) und Verteilung der Takte
/// eines Satzes auf Zeilen.
/// </summary>
internal static class ScoreLayout
{
    /// <summary>
    /// Gemessene Ausmasse und Vorzeichen der Stimmen eines Taktes - die Messgrundlage
    /// fuer die Verteilung der Takte auf Zeilen.
    /// </summary>
    internal sealed record MeasureState(Clef Clef, KeySignature Key, TimeSignature Time, bool ClefChanged,
        bool KeyChanged, bool TimeChanged, double ContentWidth, double LinePrefix = 0, double MidPrefix = 0,
        bool SystemBreakBefore = false, bool PageBreakBefore = false, double ExtraDistance = 0);

    /// <summary>Eine Zeile: erster Takt, Anzahl Takte, Aufladung und Spaltenbreiten.</summary>
    /// <remarks><c>PageBreakBefore</c> erzwingt einen Seitenwechsel vor dieser Zeile.</remarks>
    internal sealed record ScoreLine(int First, int Count, double Prefix, IReadOnlyList<double> Columns,
        bool PageBreakBefore = false, double ExtraDistance = 0);
    /// <summary>Breite der Schluessel-Aufladung in Punkt.</summary>
    internal static double ClefWidth(EngravingRules r)
    {
        return r.ToPoints(r.ClefWidth);
    }
    /// <summary>Breite des Vorzeichen-Abschnitts in Punkt.</summary>
    /// <remarks>Bei leerer Tonart 0, sonst samt Trenner.</remarks>
    internal static double KeyWidth(EngravingRules r, KeySignature key)
    {
        if (key.Count <= 0)
        {
            return 0;
        }
        return key.Count * r.ToPoints(r.KeyAccidentalWidth) + r.ToPoints(0.4);
    }

    /// <summary>Breite der Taktart-Aufladung in Punkt.</summary>
    internal static double TimeWidth(EngravingRules r)
    {
        return r.ToPoints(r.TimeSignatureWidth);
    }

    /// <summary>Breite der in diesem Takt innerhalb einer Zeile gewechselten Aufladungen.</summary>
    internal static double MidPrefixWidth(EngravingRules r, MeasureState? state)
    {
        if (state is null)
        {
            return 0;
        }
        var width = 0.0;
        if (state.ClefChanged)
        {
            width += ClefWidth(r);
        }
        if (state.KeyChanged)
        {
            width += KeyWidth(r, state.Key);
        }
        if (state.TimeChanged)
        {
            width += TimeWidth(r);
        }
        return width;
    }

    /// <summary>Breite der Aufladung am Zeilenanfang: Schluessel, Tonart und bei
    /// Wechsel oder im ersten Takt die Taktart.</summary>
    internal static double LinePrefixWidth(EngravingRules r, MeasureState? state,
        int measureIndex)
    {
        if (state is null)
        {
            return 0;
        }
        // The time signature is repeated at a line start only when it changes there or in the very
        // first measure.
        return ClefWidth(r) + KeyWidth(r, state.Key)
            + ((state.TimeChanged || measureIndex == 0) ? TimeWidth(r) : 0);
    }

    /// <summary>Verteilt die Takte auf Zeilen.</summary>
    /// <remarks>Eine Zeile endet vor einem erzwungenen Umbruch oder wenn der naechste
    /// Takt die Zeilenbreite ueberschreiten wuerde. Ausser der letzten Zeile werden
    /// die Spalten auf die volle Zeilenbreite gestreckt.</remarks>
    internal static IReadOnlyList<ScoreLine> BreakIntoLines(EngravingRules r,
        IReadOnlyList<IReadOnlyList<MeasureState>> states, int measureCount)
    {
        var lines = new List<(int First, int Count, double Prefix, List<double> Columns)>();
        var limit = r.LineWidthPoints;
        var i = 0;
        while (i < measureCount)
        {
            var start = i;
            var prefix = 0.0;
            foreach (var state in states)
            {
                // The prefix is the widest line prefix among the staves, so the first measures
                // line up.
                prefix = Math.Max(prefix, state[start]?.LinePrefix ?? 0);
            }
            var columns = new List<double>();
            var total = prefix;
            while (i < measureCount)
            {
                // The first measure of a line is always taken, so a forced break on the measure
                // that opens the line does not produce an empty line, and the loop always
                // advances.
                if (columns.Count > 0 && BrichtHier(states, i))
                {
                    break;
                }
                var width = 0.0;
                foreach (var state in states)
                {
                    if (state[i] is { } s)
                    {
                        // At the start of a line the changed clef, key or time is already covered
                        // by the line prefix, so MidPrefix counts only inside a line.
                        var contribution = s.ContentWidth
                            + (i == start ? 0 : s.MidPrefix);
                        // The column width is the maximum over all staves, so a measure occupies
                        // the same width in every staff.
                        width = Math.Max(width, contribution);
                    }
                }
                // A measure wider than the limit still gets a line of its own. A limit of zero or
                // less disables width-based breaking.
                if (columns.Count > 0 && limit > 0 && total + width > limit)
                {
                    break;
                }
                columns.Add(width);
                total += width;
                i++;
            }
            lines.Add((start, columns.Count, prefix, columns));
        }
        var result = new List<ScoreLine>(lines.Count);
        for (var index = 0; index < lines.Count; index++)
        {
            var (first, count, prefix, columns) = lines[index];
            var sum = columns.Sum();
            var lastLine = index == lines.Count - 1;
            var scale = 1.0;
            if (!lastLine && limit > 0 && sum > 0)
            {
                // Columns are only ever stretched, never shrunk. Example: limit 500, prefix 50,
                // columns summing to 300 give scale 1.5, so the columns fill 450. The last line
                // keeps its natural widths.
                scale = Math.Max(1.0, (limit - prefix) / sum);
            }
            // The first line never carries a page break of its own.
            var startsHere = index > 0 && AngabeAn(states, first,
                s => s.PageBreakBefore);
            result.Add(new ScoreLine(first, count, prefix,
                [.. columns.Select(c => c * scale)],
                PageBreakBefore: startsHere,
                ExtraDistance: Abstand(states, first)));
        }
        return result;
    }

    private static bool BrichtHier(IReadOnlyList<IReadOnlyList<MeasureState>> states,
        int measureIndex) => AngabeAn(states, measureIndex,
            s => s.SystemBreakBefore || s.PageBreakBefore);

    private static bool AngabeAn(IReadOnlyList<IReadOnlyList<MeasureState>> states,
        int measureIndex, Func<MeasureState, bool> frage)
    {
        foreach (var state in states)
        {
            // Staves may hold fewer measures than others. A missing or null entry counts as no
            // flag.
            if (measureIndex < state.Count && state[measureIndex] is { } s
                && frage(s))
            {
                return true;
            }
        }
        return false;
    }

    private static double Abstand(IReadOnlyList<IReadOnlyList<MeasureState>> states,
        int measureIndex)
    {
        var extra = 0.0;
        foreach (var state in states)
        {
            if (measureIndex < state.Count && state[measureIndex] is { } s)
            {
                // The largest extra distance among the staves wins, and it is 0 when no staff has
                // an entry.
                extra = Math.Max(extra, s.ExtraDistance);
            }
        }
        return extra;
    }
}
