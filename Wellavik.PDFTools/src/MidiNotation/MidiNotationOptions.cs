using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MidiNotation;

/// <summary>Einstellungen der Umwandlung MIDI nach Notenschrift.</summary>
public sealed class MidiNotationOptions
{
    public string Title { get; init; } = string.Empty;

    public string Composer { get; init; } = string.Empty;

    /// <summary>Die Tonart, wenn der Datenstrom keine nennt.</summary>
    public KeySignature Key { get; init; } = KeySignature.None;

    /// <summary>Die Tonart <see cref="Key"/> gilt auch dann, wenn der Datenstrom eine nennt.</summary>
    public bool ForceKey { get; init; }

    /// <summary>Das Raster, auf das Anfang und Dauer gezogen werden.</summary>
    public DurationValue Quantization { get; init; } = DurationValue.Sixteenth;

    /// <summary>Die hoechste Zahl der Takte je Stimme.</summary>
    public int MaxMeasures { get; init; } = 1000;
}

/// <summary>Eine Notiz der Umwandlung: Kennung (<see cref="MidiNotationCodes"/>) und Meldung.</summary>
public sealed record MidiNotationNote(string Code, string Message);

/// <summary>Die Notizen der Umwandlung in der Reihenfolge ihrer Entstehung.</summary>
public sealed class MidiNotationReport
{
    private readonly List<MidiNotationNote> _notes = new();

    public IReadOnlyList<MidiNotationNote> Notes => _notes;

    public void Add(string code, string message) => _notes.Add(new MidiNotationNote(code, message));
}

/// <summary>Die Partitur samt Bericht ueber die Umwandlung.</summary>
public sealed record MidiScoreResult(Score Score, MidiNotationReport Report);

/// <summary>Schreibt eine MIDI-Tonnummer als Tonhoehe in einer Tonart.</summary>
internal static class MidiPitchSpelling
{
    // Stammton und Versetzung je Halbton, einmal mit Kreuzen, einmal mit Bes.
    private static readonly (Step Step, int Alter)[] MitKreuzen =
    [
        (Step.C, 0), (Step.C, 1), (Step.D, 0), (Step.D, 1), (Step.E, 0), (Step.F, 0),
        (Step.F, 1), (Step.G, 0), (Step.G, 1), (Step.A, 0), (Step.A, 1), (Step.B, 0),
    ];

    private static readonly (Step Step, int Alter)[] MitBes =
    [
        (Step.C, 0), (Step.D, -1), (Step.D, 0), (Step.E, -1), (Step.E, 0), (Step.F, 0),
        (Step.G, -1), (Step.G, 0), (Step.A, -1), (Step.A, 0), (Step.B, -1), (Step.B, 0),
    ];

    // Reihenfolge, in der die Vorzeichen hinzukommen.
    private static readonly Step[] KreuzFolge = [Step.F, Step.C, Step.G, Step.D, Step.A, Step.E, Step.B];
    private static readonly Step[] BeFolge = [Step.B, Step.E, Step.A, Step.D, Step.G, Step.C, Step.F];

    /// <summary>Die Versetzung je Stammton (Index C..B), die die Vorzeichnung vorgibt.</summary>
    public static int[] AlterationsOf(KeySignature key)
    {
        int[] result = new int[7];
        Step[] folge = key.UsesSharps ? KreuzFolge : BeFolge;
        int sign = key.UsesSharps ? 1 : -1;
        for (int i = 0; i < Math.Min(key.Count, 7); i++) result[(int)folge[i]] = sign;
        return result;
    }

    /// <summary>Die Tonhoehe zur Tonnummer: ein Ton der Tonart, wo einer passt, sonst mit Kreuz oder Be nach der Tonart.</summary>
    public static Pitch Spell(int midiNumber, KeySignature key)
    {
        int octave = (midiNumber / 12) - 1;
        int semitone = midiNumber % 12;
        int[] alterations = AlterationsOf(key);

        // Zuerst die Schreibweise, die in der Vorzeichnung steht.
        foreach ((Step step, int alter) in new[] { MitKreuzen[semitone], MitBes[semitone] })
        {
            if (alterations[(int)step] == alter) return new Pitch(step, octave, alter);
        }

        (Step s, int a) = key.Fifths < 0 ? MitBes[semitone] : MitKreuzen[semitone];
        return new Pitch(s, octave, a);
    }
}
