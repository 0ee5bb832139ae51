namespace AlnoTo.Layout.Formel;

/// <summary>Fill colours for formulas.</summary>
internal static class Farbe
{
    /// <summary>Black as one grey component.</summary>
    public static IReadOnlyList<double> Schwarz { get; } = [0.0];
}
