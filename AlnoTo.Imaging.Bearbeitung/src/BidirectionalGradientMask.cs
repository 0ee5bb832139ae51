#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
 
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Unendlicher Verlauf zwischen zwei Bereichspunkten - volle Stärke um die Mitte zwischen den Punkten, zu beiden Bereichspunkten hin auf 0 auslaufend.
/// </summary>
public sealed record BidirectionalGradientMask : PhotoMask, IEquatable<BidirectionalGradientMask>
{
    #region Felder

    private readonly double fullPointDistance;
    private readonly double zeroX;
    private readonly double zeroY;
    private readonly double zero2X;
    private readonly double zero2Y;

    #endregion

    #region Eigenschaften

    /// <inheritdoc/>
    protected override Type EqualityContract => typeof(BidirectionalGradientMask);

    /// <summary>
    /// Both range points are checked for finiteness. FullPointDistance is assigned through its init
    /// accessor, so its 0 to 1 check applies here and in with-expressions.
    /// </summary>
    public BidirectionalGradientMask(double zeroX, double zeroY, double zero2X, double zero2Y, double fullPointDistance)
    {
            // X des ersten Bereichspunktes.
            this.zeroX = RequireFinite(zeroX, nameof(zeroX));

            // Y des ersten Bereichspunktes.
            this.zeroY = RequireFinite(zeroY, nameof(zeroY));

            // X des zweiten Bereichspunktes.
            this.zero2X = RequireFinite(zero2X, nameof(zero2X));

            // Y des zweiten Bereichspunktes.
            this.zero2Y = RequireFinite(zero2Y, nameof(zero2Y));

            // Coincident points would make the squared line length zero, and ComputeCoverage
            // divides by it.
            if (zeroX == zero2X && zeroY == zero2Y)
        {
            throw new ArgumentOutOfRangeException(nameof(zero2X), "Die beiden Bereichspunkte müssen unterschiedlich sein.");
        }

        FullPointDistance = fullPointDistance;
    }

    /// <summary>
    /// X des ersten Bereichspunktes.
    /// </summary>
    public double ZeroX => zeroX;

    /// <summary>
    /// Y des ersten Bereichspunktes.
    /// </summary>
    public double ZeroY => zeroY;

    /// <summary>
    /// X des zweiten Bereichspunktes.
    /// </summary>
    public double Zero2X => zero2X;

    /// <summary>
    /// Y des zweiten Bereichspunktes.
    /// </summary>
    public double Zero2Y => zero2Y;

        /// <summary>
        /// Relativer Abstand von der Mitte (0 bis 1), bis zu dem die volle Stärke gilt.
        /// </summary>
        public double FullPointDistance
        {
            get => fullPointDistance;
            init
            {
                if (!double.IsFinite(value) || value < 0d || value > 1d)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Vollstärke-Entfernung muss im Bereich von 0 bis 1 liegen.");
                }
                fullPointDistance = value;
            }
        }

    /// <inheritdoc/>
    private protected override double ComputeCoverage(double x, double y, double aspectRatio)
    {
        // In der X-koordinate aufs Seitenverhältnis bringen, damit der Verlauf in Auflösungseinheiten transformierbar ist.
        var length2 = (Zero2X - ZeroX) * aspectRatio;
        // Only X carries the aspect ratio, here and for the sample point below, so distances are
        // measured in scaled X units.
        var length = Zero2Y - ZeroY;

        // Das Skalarquadrat der Länge der Bereichslinie.
        var lengthSquare = length2 * length2 + length * length;

        // Relativer Abstand der Projektion auf die Bereichslinie von deren Mitte: 0 in der Mitte, 1 an den Bereichspunkten.
        var distancePercent = Math.Abs((((x - ZeroX) * aspectRatio * length2 + (y - ZeroY) * length) / lengthSquare) - 0.5) / 0.5;

        // Example with points (0,0) and (1,0), ratio 1 and FullPointDistance 0.5. x 0.5 projects
        // onto the middle, giving 0 and coverage 1. x 0.125 gives |0.125 − 0.5| / 0.5 = 0.75, so
        // it falls into the smoothstep of (1 − 0.75) / 0.5 = 0.5. x 0 gives 1 and x 1.5 gives 2,
        // and both get coverage 0.
        if (distancePercent <= FullPointDistance)
        {
            return 1;
        }

        if (!(distancePercent >= 1))
        {
            // This only runs when FullPointDistance < distancePercent < 1, so the divisor is
            // positive. At FullPointDistance 1, every point closer than the range points has
            // already returned 1 above.
            return Smoothstep((1 - distancePercent) / (1 - FullPointDistance));
        }

        return 0;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(@"IDWellavik.Global.Imaging.Bearbeitung.BidirectionalGradientMask");
        stringBuilder.Append(@" { ");

        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');

        return stringBuilder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(ZeroX));
        builder.Append(" = ");
        builder.Append(ZeroX.ToString());
        builder.Append(", ");

        builder.Append(nameof(ZeroY));
        builder.Append(" = ");
        builder.Append(ZeroY.ToString());
        builder.Append(", ");

        builder.Append(nameof(Zero2X));
        builder.Append(" = ");
        builder.Append(Zero2X.ToString());
        builder.Append(", ");

        builder.Append(nameof(Zero2Y));
        builder.Append(" = ");
        builder.Append(Zero2Y.ToString());
        builder.Append(", ");

        builder.Append(nameof(FullPointDistance));
        builder.Append(" = ");
        builder.Append(FullPointDistance.ToString());

        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hashCode = base.GetHashCode();
        // Hashes the same five fields that Equals compares, so equal masks hash equal.
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(fullPointDistance);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(zeroX);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(zeroY);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(zero2X);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(zero2Y);

        return hashCode;
    }

    /// <inheritdoc/>
    public bool Equals(BidirectionalGradientMask? other) => ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<double>.Default.Equals(fullPointDistance, other!.fullPointDistance) && EqualityComparer<double>.Default.Equals(zeroX, other.zeroX) && EqualityComparer<double>.Default.Equals(zeroY, other.zeroY) && EqualityComparer<double>.Default.Equals(zero2X, other.zero2X) && EqualityComparer<double>.Default.Equals(zero2Y, other.zero2Y));
    #endregion

    /// <summary>
    /// Copy constructor for with-expressions. It copies fields directly because the source was
    /// already checked.
    /// </summary>
    private BidirectionalGradientMask(BidirectionalGradientMask original) : base(original)
    {
        fullPointDistance = original.fullPointDistance;
        zeroX = original.zeroX;
        zeroY = original.zeroY;
        zero2X = original.zero2X;
        zero2Y = original.zero2Y;
    }
}
