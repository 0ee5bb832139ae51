namespace AlnoTo.Layout;

/// <summary>Ränder eines Rechtecks als Bruchteile seiner Breite bzw. Höhe.</summary>
/// <param name="Left">Linker Rand.</param>
/// <param name="Top">Oberer Rand.</param>
/// <param name="Right">Rechter Rand.</param>
/// <param name="Bottom">Unterer Rand.</param>
public readonly record struct FractionalInsets(double Left, double Top, double Right, double Bottom)
{
    /// <summary>Keine Ränder.</summary>
    public static FractionalInsets None => default;
}
