/*
 * Detects a pickup bar and renumbers the score from 0. All parts need at least two measures and
 * one shared positive time signature in their first measure. Each part that does not open with a
 * whole-measure rest must open short and close with the remainder. If any part qualifies, all
 * parts get renumbered measure copies and the report gets a note.
 */
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Der Auftakt: ein erster Takt, der kuerzer ist als die Taktart, mit einem
/// letzten Takt, der ihn ergaenzt — der Takt zaehlt dann von 0 an, damit die
/// Rundung im Schlag aufgeht.
/// </summary>
internal static class PickupReader
{
    private const double Genau = 1e-6;

    public static void Erkennen(Score score, MusicRecognitionReport report)
    {
        if (score.Parts.Count == 0 || score.Parts.Any(p => p.Measures.Count < 2))
        {
            return;
        }
        var taktart = score.Parts[0].Measures[0].Time;
        if (taktart is not { QuartersPerMeasure: > 0 }
            || score.Parts.Any(p => p.Measures[0].Time != taktart))
        {
            return;
        }

        var takt = taktart.Value.QuartersPerMeasure;
        var auftakt = false;
        foreach (var part in score.Parts)
        {
            var ersterTakt = part.Measures[0];
            var letzterTakt = part.Measures[^1];
            if (Taktpause(ersterTakt))
            {
                continue;
            }
            // A closing whole-measure rest cannot complete a pickup, so the whole detection stops.
            if (Taktpause(letzterTakt))
            {
                return;
            }
            var erster = Dauer(ersterTakt);
            var letzter = Dauer(letzterTakt);
            // With 4 quarters per measure, a 1-quarter opening and a 3-quarter close pass (1 + 3 =
            // 4); a full 4-quarter opening fails.
            if (erster <= Genau || erster >= takt - Genau || Math.Abs(erster + letzter - takt) > Genau)
            {
                return;
            }
            auftakt = true;
        }
        if (!auftakt)
        {
            return;
        }

        for (var p = 0; p < score.Parts.Count; p++)
        {
            var part = score.Parts[p];
            var takte = new List<Measure>();
            foreach (var m in part.Measures)
            {
                // The first copy gets number 0 and the pickup flag; each next number is the
                // previous copy's number plus SystemFinder.Spanne of that copy.
                takte.Add(Kopie(m, takte.Count == 0 ? 0 : takte[^1].Number + SystemFinder.Spanne(takte[^1]),
                    takte.Count == 0));
            }
            score.Parts[p] = new Part { Name = part.Name, Instrument = part.Instrument, Measures = takte };
        }
        report.Add("OMR_AUFTAKT",
            "Der erste Takt ist kuerzer als die Taktart, und der letzte ergaenzt ihn zu einem vollen "
            + "Takt — er wird als Auftakt gelesen (Takt 0), die uebrigen Takte zaehlen ab 1.");
    }

    /// <summary>
    /// True only if there is a voice and every voice holds exactly one whole-measure rest.
    /// </summary>
    private static bool Taktpause(Measure takt)
        => takt.Voices.Count > 0 && takt.Voices.All(v =>
            v.Elements.Count == 1 && v.Elements[0] is MusicRest r && r.FullMeasure);

    /// <summary>
    /// A measure without voices counts as 0 quarters and so fails the pickup test.
    /// </summary>
    private static double Dauer(Measure takt) => takt.Voices.Count == 0 ? 0 : takt.Voices.Max(v => v.Quarters);

    private static Measure Kopie(Measure m, int nummer, bool auftakt)
        => new()
        {
            Number = nummer,
            Clef = m.Clef,
            Key = m.Key,
            Time = m.Time,
            Pickup = auftakt,
            Voices = m.Voices,
        };
}
