namespace Wellavik.PDFTools.Music;

/// <summary>Die Kurzschrift einer Dynamikangabe ("pp", "mf", "sfz" ...).</summary>
public static class DynamicText
{
    public static string For(DynamicLevel level)
        => level == DynamicLevel.None ? string.Empty : level.ToString().ToLowerInvariant();
}

/// <summary>
/// Die mitgelieferte Notenschrift: Bravura (SMuFL, SIL Open Font License 1.1, Lizenz in Fonts/OFL.txt),
/// eingebettet in die Baugruppe und beim ersten Gebrauch geladen.
/// </summary>
public static class BundledMusicFont
{
    private static readonly Lazy<SmuflMusicFont> Geladen = new(Laden);

    public static SmuflMusicFont? Font => Geladen.Value;

    private static SmuflMusicFont Laden()
    {
        using Stream quelle = typeof(BundledMusicFont).Assembly.GetManifestResourceStream("Wellavik.PDFTools.Music.Bravura.ttf")
            ?? throw new InvalidOperationException("Die eingebettete Notenschrift fehlt.");
        using MemoryStream daten = new();
        quelle.CopyTo(daten);
        return SmuflMusicFont.Load(daten.ToArray());
    }
}

/// <summary>Die Lage der Vorzeichen einer Tonart auf dem Notensystem.</summary>
public static class KeySignatureLayout
{
    // Die Vorzeichen im Violinschluessel als diatonische Stufen (Oktave * 7 + Stammton).
    private static readonly int[] Kreuze = [38, 35, 39, 36, 33, 37, 34];   // F5 C5 G5 D5 A4 E5 B4
    private static readonly int[] Bes = [34, 37, 33, 36, 32, 35, 31];      // B4 E5 A4 D5 G4 C5 F4

    /// <summary>Die Stufen ueber der untersten Linie, je Vorzeichen in der Reihenfolge ihres Auftretens.</summary>
    public static IReadOnlyList<int> StaffSteps(KeySignature key, Clef clef)
    {
        int[] folge = key.UsesSharps ? Kreuze : Bes;
        // Das Muster des Violinschluessels wird um ganze Oktaven verschoben, bis es im anderen
        // Schluessel an derselben Stelle des Systems steht.
        int treble = Clef.Treble.BottomLineDiatonic;
        int oktaven = (int)Math.Round((clef.BottomLineDiatonic - treble) / 7.0);
        List<int> steps = new(key.Count);
        for (int i = 0; i < Math.Min(key.Count, 7); i++) steps.Add(folge[i] + (7 * oktaven) - clef.BottomLineDiatonic);
        return steps;
    }
}

/// <summary>Ein Ton ausserhalb des klingenden Umfangs seines Instruments.</summary>
public sealed record InstrumentRangeFinding(
    int MeasureNumber, string PartName, Instrument Instrument, Pitch WrittenPitch, Pitch SoundingPitch,
    RangeDeviation Deviation, Pitch Limit);

/// <summary>Prueft jede notierte Tonhoehe gegen den klingenden Umfang ihres Instruments.</summary>
public static class InstrumentRangeCheck
{
    public static IReadOnlyList<InstrumentRangeFinding> Check(Score score)
    {
        List<InstrumentRangeFinding> findings = [];
        foreach (Part part in score.Parts)
        {
            Instrument instrument = part.Instrument;
            for (int s = 0; s < part.StaffCount; s++)
                foreach (Measure measure in part.MeasuresOfStaff(s))
                    foreach (Voice voice in measure.Voices)
                        foreach (MusicElement element in voice.Elements)
                        {
                            if (element is not Note note || note.Unpitched) continue;
                            foreach (Pitch written in note.Pitches)
                            {
                                Pitch sounding = instrument.Transposition.ToSounding(written);
                                if (sounding.MidiNumber < instrument.LowestSounding.MidiNumber)
                                    findings.Add(new(measure.Number, part.Name, instrument, written, sounding, RangeDeviation.TooLow, instrument.LowestSounding));
                                else if (sounding.MidiNumber > instrument.HighestSounding.MidiNumber)
                                    findings.Add(new(measure.Number, part.Name, instrument, written, sounding, RangeDeviation.TooHigh, instrument.HighestSounding));
                            }
                        }
        }
        return findings;
    }
}
