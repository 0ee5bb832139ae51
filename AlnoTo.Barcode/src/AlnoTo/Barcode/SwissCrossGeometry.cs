using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Immutable artwork rectangles and derived data for a Swiss cross payment code.
/// </summary>
/// <remarks>
/// The symbol encoded by a payment code contains data and a white symbol margin. The cross is centered within
/// <see cref="SymbolSize" />. <see cref="Size" /> is the square cross bounding box and <see cref="BlackSquareSize" /> is
/// the central black square. Dimensions are in the caller's length unit.
/// </remarks>
public readonly struct SwissCrossGeometry : IEquatable<SwissCrossGeometry>
{
    /// <summary>
    /// Symbol size, in millimetres, for which the standard specifies a 7 mm cross.
    /// </summary>
    public const double SpecifiedSymbolSizeMillimetres = 46;

    /// <summary>
    /// Cross size, in millimetres, specified by the standard for a 46 mm symbol.
    /// </summary>
    public const double SpecifiedCrossSizeMillimetres = 7;
    // 6.5 / 7.
    private const double BlackSquareToCross = 0.9285714285714286;
    // 3.9 / 7.
    private const double ArmLengthToCross = 0.5571428571428572;
    // 1.17 / 7.
    private const double ArmWidthToCross = 0.16714285714285712;

    /// <summary>
    /// Creates geometry from the logical size of a QR symbol, including its margin.
    /// </summary>
    /// <param name="symbolSize">Logical symbol size, including the margin. Must be finite and greater than zero.</param>
    public static SwissCrossGeometry ForSymbol(double symbolSize)
    {
        // NaN fails the IsFinite test, so NaN, infinities, zero and negative sizes all end here;
        // otherwise every derived dimension would be NaN, infinite, zero or negative.
        if (!double.IsFinite(symbolSize) || symbolSize <= 0)
        {
            throw new ArgumentException(
                $"The explicit symbol size must be finite and greater than zero. Actual value: {symbolSize}.",
                nameof(symbolSize));
        }

        // The cross scales linearly with the symbol: a 46 unit symbol gives a 7 unit cross, and a
        // 92 unit symbol gives a 14 unit cross.
        return new SwissCrossGeometry(
            symbolSize,
            symbolSize * SpecifiedCrossSizeMillimetres / SpecifiedSymbolSizeMillimetres);
    }

    /// <summary>
    /// Only these two values are stored. Every other dimension is derived on each read, so equality
    /// and hashing need only these two.
    /// </summary>
    private SwissCrossGeometry(double symbolSize, double size)
    {
        SymbolSize = symbolSize;
        Size = size;
    }

    /// <summary>
    /// Gets the logical source symbol size, in caller units.
    /// </summary>
    public double SymbolSize { get; }

    /// <summary>
    /// Gets the square bounding box used for the cross, in caller units.
    /// </summary>
    public double Size { get; }

    /// <summary>
    /// Gets the cross bounding box offset from the upper-left corner of the symbol, in caller units.
    /// </summary>
    public double Offset => (SymbolSize - Size) / 2;

    /// <summary>
    /// Gets the black square size, in caller units.
    /// </summary>
    public double BlackSquareSize => Size * BlackSquareToCross;

    /// <summary>
    /// Gets the black square's upper-left offset within <see cref="Size" />, in caller units.
    /// </summary>
    public double BlackSquareOffset => (Size - BlackSquareSize) / 2;

    /// <summary>
    /// Gets the length of each intersecting cross arm, in caller units.
    /// </summary>
    public double ArmLength => Size * ArmLengthToCross;

    /// <summary>
    /// Gets the thickness of each intersecting cross arm, in caller units.
    /// </summary>
    public double ArmWidth => Size * ArmWidthToCross;

    /// <summary>
    /// Gets the horizontal and vertical offset of each arm within <see cref="Size" />, in caller units.
    /// </summary>
    public double ArmOffsetAlong => (Size - ArmLength) / 2;

    /// <summary>
    /// Gets the lateral arm offset within <see cref="Size" />, in caller units.
    /// </summary>
    public double ArmOffsetAcross => (Size - ArmWidth) / 2;

    /// <inheritdoc />
    public override string ToString()
    {
        // The output follows the "Name { Member = value, ... }" layout. PrintMembers always
        // returns true, so a space always precedes the closing brace.
        StringBuilder builder = new();
        builder.Append(nameof(SwissCrossGeometry));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(SymbolSize));
        builder.Append(" = ");
        // Parameterless double.ToString uses the current culture, so the decimal separator in this
        // text can vary by thread culture.
        builder.Append(SymbolSize.ToString());
        builder.Append(", ");
        builder.Append(nameof(Size));
        builder.Append(" = ");
        builder.Append(Size.ToString());
        builder.Append(", ");
        builder.Append(nameof(Offset));
        builder.Append(" = ");
        builder.Append(Offset.ToString());
        builder.Append(", ");
        builder.Append(nameof(BlackSquareSize));
        builder.Append(" = ");
        builder.Append(BlackSquareSize.ToString());
        builder.Append(", ");
        builder.Append(nameof(BlackSquareOffset));
        builder.Append(" = ");
        builder.Append(BlackSquareOffset.ToString());
        builder.Append(", ");
        builder.Append(nameof(ArmLength));
        builder.Append(" = ");
        builder.Append(ArmLength.ToString());
        builder.Append(", ");
        builder.Append(nameof(ArmWidth));
        builder.Append(" = ");
        builder.Append(ArmWidth.ToString());
        builder.Append(", ");
        builder.Append(nameof(ArmOffsetAlong));
        builder.Append(" = ");
        builder.Append(ArmOffsetAlong.ToString());
        builder.Append(", ");
        builder.Append(nameof(ArmOffsetAcross));
        builder.Append(" = ");
        builder.Append(ArmOffsetAcross.ToString());
        return true;
    }

    public static bool operator !=(SwissCrossGeometry left, SwissCrossGeometry right) => !(left == right);

    public static bool operator ==(SwissCrossGeometry left, SwissCrossGeometry right) => left.Equals(right);

    /// <summary>
    /// Combines only the two stored fields. The derived values are functions of them, so equal
    /// geometries always hash equally.
    /// </summary>
    public override int GetHashCode()
        => EqualityComparer<double>.Default.GetHashCode(SymbolSize) * -1521134295
            + EqualityComparer<double>.Default.GetHashCode(Size);

    public override bool Equals(object? obj) => obj is SwissCrossGeometry other && Equals(other);

    /// <summary>
    /// Exact double comparison: sizes that differ by rounding produce unequal geometries. For a 46
    /// unit symbol, the offset is 19.5, the black square is 6.5 at 0.25, the arm length is 3.9 at
    /// 1.55, and the arm width is 1.17 at 2.915.
    /// </summary>
    public bool Equals(SwissCrossGeometry other)
        => SymbolSize.Equals(other.SymbolSize) && Size.Equals(other.Size);
}
