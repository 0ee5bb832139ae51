namespace Wellavik.PDFTools.Music;

/// <summary>Eine N-tole: <see cref="ActualNotes"/> Noten in der Zeit von <see cref="NormalNotes"/>.</summary>
public sealed record TupletSpan(int ActualNotes, int NormalNotes, TupletPosition Position)
{
    /// <summary>Der Zeitfaktor der Noten in der N-tole (Triole: 2/3).</summary>
    public double TimeFactor => (double)NormalNotes / ActualNotes;
}

/// <summary>Eine freie Beischrift am Ereignis (Tempo- oder Ausdrucksangabe).</summary>
public sealed record MusicDirection(string Text)
{
    public DirectionStyle Style { get; init; } = DirectionStyle.Expression;

    public DirectionPlacement Placement { get; init; } = DirectionPlacement.Default;
}

/// <summary>Eine Silbe des Liedtextes in ihrer Strophe.</summary>
public sealed record LyricSyllable(string Text, int Verse, SyllabicKind Syllabic, bool Extend);

/// <summary>Eine Fussnote eines Taktes: Zeichen im Takt und Text am Seitenfuss.</summary>
public sealed record MusicFootnote(string Mark, string Text);

/// <summary>Eine Systemgruppe von Stimme <see cref="FirstPart"/> bis <see cref="LastPart"/>.</summary>
public sealed record PartGroup(int FirstPart, int LastPart, PartGroupKind Kind);

/// <summary>Eine Transposition: um so viele Stammtoene und Halbtoene klingt das Instrument anders als notiert.</summary>
public readonly record struct Transposition(int DiatonicSteps, int Semitones)
{
    // Quintenzahl der Stammtoene C bis B.
    private static readonly int[] Quinten = [0, 2, 4, -1, 1, 3, 5];

    public static Transposition None { get; } = new(0, 0);

    public bool IsTransposing => DiatonicSteps != 0 || Semitones != 0;

    /// <summary>Die klingende Tonhoehe zur notierten.</summary>
    public Pitch ToSounding(Pitch written)
    {
        int index = written.DiatonicIndex + DiatonicSteps;
        int octave = (int)Math.Floor(index / 7.0);
        Step step = (Step)(index - (octave * 7));
        int natural = new Pitch(step, octave).MidiNumber;
        return new Pitch(step, octave, written.MidiNumber + Semitones - natural) { Cents = written.Cents };
    }

    /// <summary>Die klingende Tonart zur notierten.</summary>
    public KeySignature KeyToSounding(KeySignature written)
    {
        Pitch c = ToSounding(new Pitch(Step.C, 4));
        return new KeySignature(written.Fifths + Quinten[(int)c.Step] + (7 * c.Alter));
    }
}

/// <summary>Ein Instrument: Name, Schluessel, klingender Umfang, Transposition und Notenzeilen.</summary>
public sealed record Instrument(
    string Name,
    string Abbreviation,
    Clef DefaultClef,
    Pitch LowestSounding,
    Pitch HighestSounding,
    Transposition Transposition,
    int StaffCount)
{
    /// <summary>Ohne Angabe: Violinschluessel, Umfang C-1 bis B9, eine Notenzeile, keine Transposition.</summary>
    public static Instrument Neutral { get; } = new(
        string.Empty, string.Empty, Clef.Treble, new Pitch(Step.C, -1), new Pitch(Step.B, 9), Transposition.None, 1);

    /// <summary>Die Schluessel der Notenzeilen; leer, wenn jede Zeile den Vorgabeschluessel hat.</summary>
    public IReadOnlyList<Clef> StaffClefs { get; init; } = [];

    public InstrumentFamily Family { get; init; }

    /// <summary>Der Schluessel der Notenzeile <paramref name="staffIndex"/>.</summary>
    public Clef ClefForStaff(int staffIndex)
    {
        if (staffIndex >= 0 && staffIndex < StaffClefs.Count) return StaffClefs[staffIndex];
        // Ohne Angabe traegt die erste Zeile den Vorgabeschluessel, jede weitere den Bassschluessel.
        return staffIndex <= 0 ? DefaultClef : Clef.Bass;
    }
}

/// <summary>Was eine Instrumentenfamilie spielen kann; ohne Familie gilt alles.</summary>
internal static class InstrumentAbilities
{
    private static readonly string[] Streichertechniken =
        ["pizz", "arco", "col legno", "sul pont", "sul tasto", "spiccato"];

    public static bool UsesSustainPedal(InstrumentFamily family)
        => family is InstrumentFamily.Unspecified or InstrumentFamily.Keyboard;

    public static bool UsesBow(InstrumentFamily family)
        => family is InstrumentFamily.Unspecified or InstrumentFamily.Strings;

    /// <summary>Blaeser und Singstimme bringen nur einen Ton zugleich hervor.</summary>
    public static bool IsMonophonic(InstrumentFamily family)
        => family is InstrumentFamily.Woodwind or InstrumentFamily.Brass or InstrumentFamily.Voice;

    public static bool UsesDoubleTremolo(InstrumentFamily family) => !IsMonophonic(family);

    public static bool Uses(PlayingTechnique technique, InstrumentFamily family)
    {
        if (family == InstrumentFamily.Unspecified) return true;
        return technique switch
        {
            PlayingTechnique.Harmonic => family is InstrumentFamily.Strings or InstrumentFamily.Plucked,
            PlayingTechnique.MuteOn or PlayingTechnique.MuteOff => family is InstrumentFamily.Strings or InstrumentFamily.Brass,
            _ => family == InstrumentFamily.Strings,
        };
    }

    /// <summary>Die Anweisung benennt eine Bogen- oder Zupftechnik der Streicher.</summary>
    public static bool ErkenntStreichertechnik(string text)
        => Streichertechniken.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));
}
