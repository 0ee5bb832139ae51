namespace AlnoTo.Layout;

/// <summary>Die geometrische Form eines Linienendes — unabhängig davon, in welchem Projekt die Linie steht.</summary>
/// <remarks>
/// Diese Datenklasse beschreibt nur <em>welche</em> Form und <em>wie gross</em>, nicht <em>wohin die Spitze
/// zeigt</em>. Die Richtung liefert die Route, an der die Linie steht: vorne am Ende, hinten am Anfang.
/// </remarks>
/// <param name="Kind">Die Form des Endes.</param>
/// <param name="Length">Die Länge des Symbols in der Abrollrichtung, in PDF-Punkten.</param>
/// <param name="Width">Die halbe Breite des Symbols quer zur Linie oder sein Radius, in PDF-Punkten.</param>
public readonly record struct LineEnd(LineEndKind Kind, double Length, double Width)
{
    /// <summary>Ein Linienende derselben Form mit den Grössen, die diese Form üblicherweise hat.</summary>
    public static LineEnd Of(LineEndKind kind) => new(kind, DefaultLength(kind), DefaultWidth(kind));

    /// <summary>Die übliche Länge des Symbols einer Form, in PDF-Punkten.</summary>
    public static double DefaultLength(LineEndKind kind) => kind switch
    {
        LineEndKind.OpenArrow            => 8.3,
        LineEndKind.FilledArrow          => 8.2,
        LineEndKind.HollowArrow          => 10.1,
        LineEndKind.FilledStealth        => 5.8,
        LineEndKind.HollowStealth        => 10.0,
        LineEndKind.DoubleFilledArrow    => 15.0,
        LineEndKind.BackSlash            => 11.3,
        LineEndKind.HollowDiamond        => 20.3,
        LineEndKind.One                  => 10.0,
        LineEndKind.OnlyOne              => 10.1,
        LineEndKind.Many                 => 8.9,
        LineEndKind.OneOrMany            => 9.3,
        LineEndKind.ZeroOrMany           => 9.3,
        LineEndKind.ZeroOrOne            => 4.3,
        LineEndKind.BarAndFilledCircle   => 12.4,
        _                                => 0d,
    };

    /// <summary>Die übliche Breite des Symbols einer Form, in PDF-Punkten.</summary>
    public static double DefaultWidth(LineEndKind kind) => kind switch
    {
        LineEndKind.None               => 0d,
        LineEndKind.HollowArrow
         or LineEndKind.HollowStealth
         or LineEndKind.HollowDiamond  => 5.8,
        LineEndKind.FilledCircleCentered => 3.3,
        LineEndKind.FilledSquareCentered => 3.4,
        LineEndKind.FilledCircle
         or LineEndKind.HollowCircle
         or LineEndKind.BarAndFilledCircle => 4.75,
        _                              => 4.85,
    };

    /// <summary>Wahr, wenn das Ende ein Symbol trägt, dessen Grössen endlich sind und dessen Breite positiv ist.</summary>
    public bool IsVisible => Kind != LineEndKind.None
        && double.IsFinite(Length) && double.IsFinite(Width) && Width > 0;
}
