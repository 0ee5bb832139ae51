namespace AlnoTo.Layout;

/// <summary>
/// Innenabstände eines Container-Rahmens auf den vier Seiten.
/// </summary>
public readonly record struct BoxInsets(double Top, double Right, double Bottom, double Left)
{
    /// <summary>Die Null-Inset, die nichts einrückt.</summary>
    public static BoxInsets Zero => default;

    /// <summary>Gleichmäßige Innenabstände auf allen vier Seiten.</summary>
    public static BoxInsets All(double value) => new(value, value, value, value);

    /// <summary>
    /// Innenabstände mit gleichem vertikalem (Top + Bottom) und horizontalem
    /// (Left + Right) Wert.
    /// </summary>
    public static BoxInsets Symmetric(double vertical, double horizontal)
        => new(vertical, horizontal, vertical, horizontal);

    /// <summary>Der Gesamt-Innenabstand horizontal (links + rechts).</summary>
    public double Horizontal => Left + Right;

    /// <summary>Der Gesamt-Innenabstand vertikal (oben + unten).</summary>
    public double Vertical => Top + Bottom;
}
