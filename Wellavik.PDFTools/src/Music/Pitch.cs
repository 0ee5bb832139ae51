namespace Wellavik.PDFTools.Music;

/// <summary>
/// Eine notierte Tonhoehe: Stammton, Oktave (4 ist die Oktave des eingestrichenen C),
/// Versetzung in Halbtoenen und eine Feinstimmung in Cent.
/// </summary>
public readonly record struct Pitch(Step Step, int Octave, int Alter = 0)
{
    // Halbtonabstand der Stammtoene C bis B vom C ihrer Oktave.
    private static readonly int[] Halbtoene = [0, 2, 4, 5, 7, 9, 11];

    /// <summary>Die Feinstimmung in Cent (0 ohne Angabe).</summary>
    public int Cents { get; init; }

    /// <summary>Die Stufe auf der diatonischen Leiter ohne Versetzung: Oktave mal 7 plus Stammton (C4 = 28).</summary>
    public int DiatonicIndex => (Octave * 7) + (int)Step;

    /// <summary>Die MIDI-Nummer samt Versetzung (C4 = 60).</summary>
    public int MidiNumber => (12 * (Octave + 1)) + Halbtoene[(int)Step] + Alter;
}
