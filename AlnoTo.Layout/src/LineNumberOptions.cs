using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Einstellungen der Zeilennummerierung: welche Zeilen stehen wie.
/// </summary>
public sealed class LineNumberOptions
{
    /// <summary>Die erste Zahl.</summary>
    public int Start { get; init; } = 1;

    /// <summary>Jede wievielte Zeile eine Nummer hat; 1 = alle.</summary>
    public int Interval { get; init; } = 1;

    /// <summary>Abstand zwischen Zahl und Textkolonne, in Punkten.</summary>
    public double Gutter { get; init; } = 8;

    /// <summary>Die Schrift der Zahlen; null nimmt den Absatz der Zeile.</summary>
    public TextStyle? Style { get; init; }

    /// <summary>Zählt je Seite neu.</summary>
    public bool RestartEachPage { get; init; }
}
