namespace Wellavik.PDFTools.Music;

/// <summary>
/// A tablature position on a fretted instrument: <paramref name="StringNumber"/> counts top-down
/// (1 is the highest-pitched course; the last is the lowest pitch), <paramref name="Fret"/> is 0
/// for open or a positive fret number.
/// </summary>
/// <param name="StringNumber">1-based course index.</param>
/// <param name="Fret">0 for an open string, <c>≥ 1</c> for a fretted note.</param>
public readonly record struct TabPosition(int StringNumber, int Fret);

/// <summary>
/// A chord diagram for guitar-style instruments. <paramref name="Frets"/> is the per-string fret
/// (0 = open, -1 = muted/absent X), top-down;
/// <paramref name="FirstFret"/> is the first fret shown in the grid (1 for open-position chords);
/// <paramref name="Fingers"/> is optional per-string finger numbers (0 = no label, 1…n = barre or
/// labelled). <paramref name="BarreFret"/> / <paramref name="BarreFrom"/> / <paramref name="BarreTo"/>
/// draw a barre bar at the string indices given inclusive.
/// </summary>
public sealed record ChordDiagram(
    IReadOnlyList<int> Frets,
    int FirstFret = 1,
    IReadOnlyList<int>? Fingers = null,
    int BarreFret = 0,
    int BarreFrom = 0,
    int BarreTo = 0)
{
    /// <summary>True when the diagram carries a meaningful barre.</summary>
    public bool HasBarre => BarreFret > 0 && BarreFrom >= 1 && BarreTo >= 1 && BarreFrom != BarreTo
        && Frets.Count > 0;
}

/// <summary>
/// Standard tunings of common fretted instruments, expressed top-down.
/// </summary>
public static class StringTunings
{
    /// <summary>
    /// The nearest free course for <paramref name="pitch"/> on the instrument described by the
    /// top-down <paramref name="tuning"/>: courses from the highest-pitched down, returning the
    /// first whose fret fits (<c>0</c> open … <paramref name="maxFret"/>) and that is not already
    /// taken (<paramref name="belegt"/>). <c>null</c> when the note fits no free course.
    /// </summary>
    public static TabPosition? Locate(
        IReadOnlyList<Pitch> tuning,
        Pitch pitch,
        ISet<int>? belegt = null,
        int maxFret = 24)
    {
        // A null or empty tuning yields null instead of throwing.
        if (tuning is null || tuning.Count == 0)
        {
            return null;
        }
        int midi = pitch.MidiNumber;
        // Courses are tried in tuning order and the first fit wins, which is not always the lowest
        // fret. On the reentrant Ukulele, G4 lands on course 2 at fret 3 before the open G4 course
        // is reached.
        for (int course = 0; course < tuning.Count; course++)
        {
            // belegt holds the 1-based course numbers used by TabPosition, not 0-based list
            // indices.
            int number = course + 1;
            if (belegt is not null && belegt.Contains(number))
            {
                continue;
            }
            // The fret is the semitone distance above the open string. C4 on Guitar is negative
            // against E4 and lands on course 2 (B3) at fret 1.
            int fret = midi - tuning[course].MidiNumber;
            // A negative fret means the pitch lies below the course's open string; maxFret itself
            // is allowed.
            if (fret >= 0 && fret <= maxFret)
            {
                return new TabPosition(number, fret);
            }
        }
        // Reached when every course is taken, too high for the pitch, or would need a fret past
        // maxFret.
        return null;
    }

    /// <summary>Standard guitar: high e, B, G, D, A, low E (top-down).</summary>
    public static IReadOnlyList<Pitch> Guitar { get; } =
    [
        new Pitch(Step.E, 4),
        new Pitch(Step.B, 3),
        new Pitch(Step.G, 3),
        new Pitch(Step.D, 3),
        new Pitch(Step.A, 2),
        new Pitch(Step.E, 2)
    ];

    /// <summary>Standard four-string bass guitar: high G, D, A, low E (top-down).</summary>
    public static IReadOnlyList<Pitch> Bass { get; } =
    [
        new Pitch(Step.G, 2),
        new Pitch(Step.D, 2),
        new Pitch(Step.A, 1),
        new Pitch(Step.E, 1)
    ];

    /// <summary>Reentrant ukulele: A4 E4 C4 G4 (top-down).</summary>
    public static IReadOnlyList<Pitch> Ukulele { get; } =
    [
        new Pitch(Step.A, 4),
        new Pitch(Step.E, 4),
        new Pitch(Step.C, 4),
        new Pitch(Step.G, 4)
    ];
}
