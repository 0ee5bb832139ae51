namespace Wellavik.PDFTools.Music;

/// <summary>Ein Notenwert mit Punktierung.</summary>
public readonly record struct NoteDuration(DurationValue Value, int Dots = 0)
{
    /// <summary>Die Dauer in Viertelnoten: 4/Wert, jeder Punkt fuegt die Haelfte des vorigen Zusatzes an (Viertel mit einem Punkt: 1,5).</summary>
    public double Quarters
    {
        get
        {
            double basis = 4.0 / (int)Value;
            return basis * (2.0 - Math.Pow(0.5, Dots));
        }
    }

    /// <summary>Ganze und halbe Noten haben einen hohlen Kopf.</summary>
    public bool IsHollow => Value is DurationValue.Whole or DurationValue.Half;

    /// <summary>Alle Werte ausser der ganzen Note haben einen Hals.</summary>
    public bool HasStem => Value != DurationValue.Whole;

    /// <summary>Die Zahl der Faehnchen: Achtel 1, Sechzehntel 2, Zweiunddreissigstel 3, sonst 0.</summary>
    public int FlagCount => Value switch
    {
        DurationValue.Eighth => 1,
        DurationValue.Sixteenth => 2,
        DurationValue.ThirtySecond => 3,
        _ => 0,
    };

    /// <summary>Der Notenwert mit hoechstens zwei Punkten, dessen Dauer <paramref name="quarters"/> Viertel genau trifft.</summary>
    public static bool TryFromQuarters(double quarters, out NoteDuration duration)
    {
        foreach (DurationValue wert in Enum.GetValues<DurationValue>())
        {
            for (int punkte = 0; punkte <= 2; punkte++)
            {
                var kandidat = new NoteDuration(wert, punkte);
                if (Math.Abs(kandidat.Quarters - quarters) < 1e-9)
                {
                    duration = kandidat;
                    return true;
                }
            }
        }
        duration = default;
        return false;
    }
}

/// <summary>Ein Notenschluessel.</summary>
public readonly record struct Clef(ClefKind Kind)
{
    public static Clef Treble { get; } = new(ClefKind.Treble);

    public static Clef Bass { get; } = new(ClefKind.Bass);

    public static Clef Alto { get; } = new(ClefKind.Alto);

    public static Clef Tenor { get; } = new(ClefKind.Tenor);

    /// <summary>Die Linie (von unten, 1–5), auf der das Schluesselzeichen sitzt: G-Schluessel 2, F-Schluessel 4, Alt 3, Tenor 4.</summary>
    public int SymbolLine => Kind switch
    {
        ClefKind.Bass => 4,
        ClefKind.Alto => 3,
        ClefKind.Tenor => 4,
        _ => 2,
    };

    /// <summary>Die diatonische Stufe (<see cref="Pitch.DiatonicIndex"/>) der untersten Linie: E4, G2, F3 bzw. D3.</summary>
    public int BottomLineDiatonic => Kind switch
    {
        ClefKind.Bass => (2 * 7) + (int)Step.G,
        ClefKind.Alto => (3 * 7) + (int)Step.F,
        ClefKind.Tenor => (3 * 7) + (int)Step.D,
        _ => (4 * 7) + (int)Step.E,
    };
}

/// <summary>Eine Tonart als Zahl der Vorzeichen: positiv Kreuze, negativ Bes.</summary>
public readonly record struct KeySignature(int Fifths)
{
    public static KeySignature None { get; } = new(0);

    /// <summary>Die Tonart steht mit Kreuzen.</summary>
    public bool UsesSharps => Fifths > 0;

    /// <summary>Die Zahl der Vorzeichen.</summary>
    public int Count => Math.Abs(Fifths);
}

/// <summary>Eine Taktart (Zaehler und Nenner).</summary>
public readonly record struct TimeSignature(int Beats, int BeatType)
{
    public static TimeSignature CommonTime { get; } = new(4, 4);

    /// <summary>Die Taktlaenge in Viertelnoten (6/8: 3).</summary>
    public double QuartersPerMeasure => BeatType > 0 ? Beats * 4.0 / BeatType : 0;
}
