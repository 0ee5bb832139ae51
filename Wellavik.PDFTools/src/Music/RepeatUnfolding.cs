namespace Wellavik.PDFTools.Music;

/// <summary>
/// Entfaltet Wiederholungen, Volten und Sprunganweisungen zur Reihenfolge der Takte.
/// </summary>
/// <remarks>
/// Die Partitur schreibt ihre Takte einmal hin — die Wiederholung steht an den Taktstrichen. Die Folge
/// von Takten, die erklingt, ist nicht diejenige, die auf dem Papier steht; sie wird hier berechnet.
/// Sprunganweisungen ohne Ziel werden gemeldet und uebergangen statt geraten.
/// </remarks>
public static class RepeatUnfolding
{
    /// <summary>Obergrenze der Ausfuehrungsreihenfolge, damit sich widersprechende Anweisungen nicht endlos laufen.</summary>
    public const int MaxOrderLength = 100_000;

    /// <summary>
    /// Die Ausfuehrungsreihenfolge als Taktindizes.
    /// </summary>
    public static IReadOnlyList<int> Unfold(IList<Measure> measures, PlaybackReport report)
    {
        ArgumentNullException.ThrowIfNull(measures);
        ArgumentNullException.ThrowIfNull(report);

        // An empty measure list gives an empty order.
        var order = new List<int>();
        if (measures.Count == 0)
            return order;

        // Only the first Segno and the first Coda count; -1 means there is none.
        int segno = FindeMarke(measures, JumpMark.Segno);
        int coda = FindeMarke(measures, JumpMark.Coda);

        // durchlaeufe counts passes through each end repeat; lauf counts entries into each start,
        // so voltas know which pass is playing.
        var durchlaeufe = new Dictionary<int, int>();   // end index → schon gespielt
        var lauf = new Dictionary<int, int>();          // start index → laufende Durchlaufnummer
        // An end repeat with no start repeat before it goes back to the beginning, or, after a
        // jump, to the jump target.
        int startIndex = 0;
        int laufNr = 1;
        // Only one D.C. or D.S. is ever taken; after it all further jump marks are ignored.
        bool gesprungen = false;
        bool rueckweltFine = false;     // nach einer Ruecksprunganweisung gilt fuer sie "al Fine"
        bool rueckweltCoda = false;     // … oder "al Coda"

        int i = 0;
        while (i >= 0 && i < measures.Count)
        {
            // Entries are indices into measures, not measure numbers. The cap stops repeat and
            // jump marks that send playback round forever.
            if (order.Count >= MaxOrderLength)
            {
                report.Add("MUSIK_AUSFUEHRUNG_ABGEBROCHEN",
                    $"Die Ausfuehrungsreihenfolge ueberschreitet {MaxOrderLength} Takte und wurde dort "
                    + "abgebrochen. Vermutlich widersprechen sich Wiederholung und Sprunganweisung.");
                break;
            }

            Measure measure = measures[i];
            // Each entry into a start-repeat measure raises its pass number, and that number
            // selects the volta.
            if (measure.BarlineLeft == BarlineStyle.RepeatStart)
            {
                startIndex = i;
                lauf.TryGetValue(i, out int vorher);
                laufNr = vorher + 1;
                lauf[i] = laufNr;
            }

            // e.g. a measure with volta "1" on pass 2 is skipped together with the rest of that
            // volta.
            if (measure.Volta is { } volta && !GiltInRunde(volta, laufNr))
            {
                // Takt, den dieser Durchlauf ueberspringt: bis hinter das Ende der Volte.
                int jenseits = EndeDerVolte(measures, i);
                // Guarantees progress of at least one measure.
                i = jenseits > i ? jenseits : i + 1;
                continue;
            }

            order.Add(i);

            // Fine and To Coda are honoured only after an "al Fine" or "al Coda" jump; on the
            // first pass they are played through.
            if (rueckweltFine && measure.Jumps.Contains(JumpMark.Fine))
                break;
            if (rueckweltCoda && measure.Jumps.Contains(JumpMark.ToCoda))
            {
                if (coda < 0)
                {
                    // Ohne Coda-Marke kein Sprung; gemeldet statt geraten.
                    report.Add("MUSIK_SPRUNG_OHNE_ZIEL",
                        $"Takt {measure.Number}: 'To Coda' steht da, aber kein Takt traegt die Coda-Marke. "
                        + "Der Sprung wird uebergangen statt geraten.");
                    // Cleared so the missing target is reported only once.
                    rueckweltCoda = false;
                }
                else
                {
                    i = coda;
                    continue;
                }
            }

            // Wiederholung an diesem Takt: zurueck zum Start, solange noch Durchlaeufe fehlen.
            if (measure.BarlineRight == BarlineStyle.RepeatEnd)
            {
                // RepeatTimes 0 or 1 means the usual two passes; with 3 the section is sent back
                // twice and played three times.
                int wiederholungen = measure.RepeatTimes > 1 ? measure.RepeatTimes : 2;
                durchlaeufe.TryGetValue(i, out int schon);
                schon++;
                durchlaeufe[i] = schon;
                // Once the count is reached the counter stays, so this end repeat is not taken
                // again until a jump clears the counters.
                if (schon < wiederholungen)
                {
                    i = startIndex;
                    // A start without a RepeatStart barline is not counted by the check above on
                    // re-entry, so its pass number is raised here.
                    if (measures[startIndex].BarlineLeft != BarlineStyle.RepeatStart)
                    {
                        lauf.TryGetValue(startIndex, out int voriger);
                        laufNr = voriger + 1;
                        lauf[startIndex] = laufNr;
                    }
                    continue;
                }
            }

            // Repeats at this measure are finished before its jump mark is followed.
            if (!gesprungen)
            {
                var sprung = FindeSprung(measure);
                if (sprung != null)
                {
                    JumpMark jump = sprung.Value;
                    // D.C. targets the first measure; D.S. targets the first Segno.
                    int ziel = jump is JumpMark.DalSegno or JumpMark.DalSegnoAlFine or JumpMark.DalSegnoAlCoda
                        ? segno : 0;
                    if (ziel < 0)
                    {
                        report.Add("MUSIK_SPRUNG_OHNE_ZIEL",
                            $"Takt {measure.Number}: '{MusicJumps.TextFor(jump)}' steht da, aber kein Takt traegt "
                            + "die Segno-Marke. Der Sprung wird uebergangen statt geraten.");
                    }
                    else
                    {
                        gesprungen = true;
                        rueckweltFine = jump is JumpMark.DaCapoAlFine or JumpMark.DalSegnoAlFine;
                        rueckweltCoda = jump is JumpMark.DaCapoAlCoda or JumpMark.DalSegnoAlCoda;
                        // Counters are reset so that repeats after the jump are played again.
                        durchlaeufe.Clear();
                        lauf.Clear();
                        startIndex = ziel;
                        laufNr = 1;
                        i = ziel;
                        continue;
                    }
                }
            }

            i++;
        }

        return order;
    }

    /// <summary>
    /// Gilt die Volte im Durchlauf Nr. <paramref name="lauf"/>?
    /// </summary>
    /// <remarks>
    /// Ohne Nummern gilt sie immer. Die Nummern im Text sind durch beliebige Nicht-Ziffern getrennt.
    /// </remarks>
    public static bool GiltInRunde(Volta volta, int lauf)
    {
        ArgumentNullException.ThrowIfNull(volta);
        bool gefunden = false;
        int zahl = 0;
        foreach (char c in volta.Numbers)
        {
            // Digits build up into one number per run. E.g. "1, 2." matches passes 1 and 2, while
            // "1-3" matches 1 and 3 but not 2.
            if (char.IsAsciiDigit(c))
            {
                zahl = zahl * 10 + (c - '0');
                gefunden = true;
            }
            else if (gefunden && zahl == lauf)
            {
                return true;
            }
            else
            {
                zahl = 0;
            }
        }
        // && binds before ||, so a text with no digits at all makes the volta apply to every pass.
        return gefunden && zahl == lauf || !gefunden;
    }

    /// <summary>Der erste Takt nach dem Ende der Volte.</summary>
    private static int EndeDerVolte(IList<Measure> measures, int start)
    {
        // Stops at the first measure without a volta, or just after the one marked Stop or
        // StartStop; a second ending that directly follows is therefore not skipped.
        for (int i = start; i < measures.Count; i++)
        {
            Volta? volta = measures[i].Volta;
            if (volta == null)
                return i;
            if (volta.Position is VoltaPosition.Stop or VoltaPosition.StartStop)
                return i + 1;
        }
        return measures.Count;
    }

    private static int FindeMarke(IList<Measure> measures, JumpMark marke)
    {
        for (int i = 0; i < measures.Count; i++)
            if (measures[i].Jumps.Contains(marke))
                return i;
        return -1;
    }

    private static JumpMark? FindeSprung(Measure takt)
    {
        // The first D.C. or D.S. kind in list order wins; Fine, To Coda, Segno and Coda are not
        // treated as jumps here.
        foreach (JumpMark jump in takt.Jumps)
            if (jump is JumpMark.DaCapo or JumpMark.DaCapoAlFine or JumpMark.DaCapoAlCoda
                or JumpMark.DalSegno or JumpMark.DalSegnoAlFine or JumpMark.DalSegnoAlCoda)
                return jump;
        return null;
    }
}
