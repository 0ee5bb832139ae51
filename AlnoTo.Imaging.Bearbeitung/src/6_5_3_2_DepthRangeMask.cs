namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine Maske, die Bildstellen nach ihrer Tiefe wählt: die Tiefenvariante von <see cref="ColorRangeMask"/>.
/// Sie trägt die vier Grenzen eines Bereichs mit glatt abfallenden Flanken.
/// </summary>
/// <remarks>
/// Die Grenzen liegen zwischen 0 und 1 und steigen an.
/// </remarks>
public sealed record DepthRangeMask : PhotoMask
{
    private readonly double _lowerEdge;
    private readonly double _lowerFull;
    private readonly double _upperFull;
    private readonly double _upperEdge;
    private readonly MaskRaster? _depthMap;
    private readonly IReadOnlyDictionary<string, string>? _lightroomFields;

    /// <summary>
    /// Erstellt die Maske aus den vier Grenzen; <paramref name="lowerFull"/> und
    /// <paramref name="upperFull"/> markieren die Grenzen des vollen Bereichs.
    /// </summary>
    public DepthRangeMask(double lowerEdge, double lowerFull, double upperFull, double upperEdge)
    {
        // The limits are validated before any field is assigned.
        RangeMath.Validate(lowerEdge, lowerFull, upperFull, upperEdge);
        _lowerEdge = lowerEdge;
        _lowerFull = lowerFull;
        _upperFull = upperFull;
        _upperEdge = upperEdge;
    }

    /// <summary>Die untere Grenze des ansteigenden Übergangs; darunter ist die Maske leer.</summary>
    public double LowerEdge => _lowerEdge;

    /// <summary>Die untere Grenze des vollen Bereichs.</summary>
    public double LowerFull => _lowerFull;

    /// <summary>Die obere Grenze des vollen Bereichs; ab ihr beginnt der Abfall.</summary>
    public double UpperFull => _upperFull;

    /// <summary>Die obere Grenze des abfallenden Übergangs.</summary>
    public double UpperEdge => _upperEdge;

    /// <summary>
    /// Die Tiefenkarte des Bildes. Sie steht nicht im Sidecar, deshalb muss man sie setzen,
    /// bevor man rechnet.
    /// </summary>
    public MaskRaster? DepthMap
    {
        get => _depthMap;
        init => _depthMap = value;
    }

    /// <summary>Die aus Lightroom übernommenen Felder der Maske, sonst <c>null</c>.</summary>
    public IReadOnlyDictionary<string, string>? LightroomFields
    {
        get => _lightroomFields;
        init => _lightroomFields = value;
    }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio)
    {
        // The depth map arrives through init after construction, so its presence can only be
        // checked here, at render time.
        if (DepthMap is null)
        {
            throw new InvalidOperationException(
                $"Die Tiefen-Bereichsmaske{MaskLabel(Name)} braucht die Tiefenkarte des " +
                $"Bildes; sie steht nicht im Sidecar und ist nicht gesetzt ({nameof(DepthRangeMask)}.{nameof(DepthMap)}).");
        }

        return RangeMath.Trapezoid(DepthMap.SampleAt(u, v), LowerEdge, LowerFull, UpperFull, UpperEdge);
    }

    /// <summary>
    /// Returns an empty string when there is no name, otherwise a leading space and the quoted
    /// name, so the message reads correctly either way.
    /// </summary>
    internal static string MaskLabel(string? name) => name is null ? string.Empty : $" \"{name}\"";
}

/// <summary>Die Bereichsgeometrie mit glatt abfallenden Flanken.</summary>
internal static class RangeMath
{
    /// <summary>Prüft die Grenzen eines abfallenden Bereichs: auf [0, 1] und in aufsteigender Folge.</summary>
    /// <param name="lowerEdge">Die untere Grenze des ansteigenden Übergangs.</param>
    /// <param name="lowerFull">Die untere Grenze des vollen Bereichs.</param>
    /// <param name="upperFull">Die obere Grenze des vollen Bereichs.</param>
    /// <param name="upperEdge">Die obere Grenze des abfallenden Übergangs.</param>
    internal static void Validate(double lowerEdge, double lowerFull, double upperFull, double upperEdge)
    {
        foreach (double edge in new[] { lowerEdge, lowerFull, upperFull, upperEdge })
        {
            if (!double.IsFinite(edge) || edge < 0.0 || edge > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(lowerEdge), edge, "Die Grenzen eines Bereichs liegen zwischen 0 und 1.");
            }
        }

        // Equal neighbours pass and give a hard edge. This order keeps the flank denominators in
        // Trapezoid from ever being negative.
        if (lowerEdge > lowerFull || lowerFull > upperFull || upperFull > upperEdge)
        {
            throw new ArgumentOutOfRangeException(nameof(lowerFull), "Die Grenzen eines Bereichs muessen ansteigen: unterer Rand <= untere volle Grenze <= obere volle Grenze <= oberer Rand.");
        }
    }

    /// <summary>
    /// Die glatt abfallende Trapezform des Bereichs; die Flanken laufen über
    /// <see cref="PhotoMask.Smooth"/> zwischen Rand und voller Grenze.
    /// </summary>
    /// <param name="value">Der Wert, der zugeordnet wird; auf den vollen Grenzen zählt die volle, auf den Rändern keine Zuordnung.</param>
    /// <param name="lowerEdge">Die untere Grenze des ansteigenden Übergangs.</param>
    /// <param name="lowerFull">Die untere Grenze des vollen Bereichs.</param>
    /// <param name="upperFull">Die obere Grenze des vollen Bereichs.</param>
    /// <param name="upperEdge">Die obere Grenze des abfallenden Übergangs.</param>
    internal static double Trapezoid(double value, double lowerEdge, double lowerFull, double upperFull, double upperEdge)
    {
        // If lowerEdge equals lowerFull, any value below lowerFull is also at or below lowerEdge.
        // It returns 0 before the division, so a zero-width flank never divides by zero. With
        // limits 0.2, 0.4, 0.6 and 0.8, value 0.3 gives Smooth(0.2 / 0.4) = Smooth(0.5).
        if (value < lowerFull)
        {
            return value <= lowerEdge ? 0.0 : PhotoMask.Smooth((value - lowerEdge) / (lowerFull - lowerEdge));
        }

        // The upper flank has the same guard. Value 0.7 gives Smooth((0.8 - 0.7) / 0.2) =
        // Smooth(0.5).
        if (value > upperFull)
        {
            return value >= upperEdge ? 0.0 : PhotoMask.Smooth((upperEdge - value) / (upperEdge - upperFull));
        }

        // Values from lowerFull through upperFull, both inclusive, are fully covered.
        return 1.0;
    }
}
