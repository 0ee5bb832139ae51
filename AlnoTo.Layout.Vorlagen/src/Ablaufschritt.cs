namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Basis aller Schritte eines Platzierablaufs.
/// </summary>
public abstract record AblaufSchritt
{
    /// <summary>
    /// Both alignments are optional; null leaves that axis unset for the step.
    /// </summary>
    public TextausrichtungX? Textausrichtung_X { get; init; }

    public TextausrichtungY? Textausrichtung_Y { get; init; }
}
