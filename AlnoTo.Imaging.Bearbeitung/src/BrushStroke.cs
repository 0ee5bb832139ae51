/*
 * Describes one brush stroke as a polyline of points with a radius, a feather and a flow, the last
 * two as percentages from 0 to 100, and works out how strongly it covers a point. SegmentDistance
 * measures the distance from an already scaled point to one segment, FalloffAt turns a distance
 * into a strength, and MinimumDistance combines both over all segments. BrushMask calls
 * SegmentDistance and FalloffAt directly per grid cell, so both must keep the same X scaling by
 * the aspect ratio. A stroke with one point acts as a single zero-length segment.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Linq;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ein Bürstenstrich.
/// </summary>
public sealed class BrushStroke : IEquatable<BrushStroke>
{
    #region Felder

    /// <summary>
    /// ToArray in the constructor copies the caller's points, so later changes to the caller's list
    /// do not reach the stroke.
    /// </summary>
    private readonly IReadOnlyList<BrushPoint> points;
    private readonly double radius;
    private readonly double feather;
    private readonly double flow;

    #endregion

    #region Eigenschaften

    private Type EqualityContract => typeof(BrushStroke);

    /// <summary>
    /// Erstellt eine neue <see cref="BrushStroke"/>-Instanz.
    /// </summary>
    /// <param name="points">Die Bürstenstrichpunkte.</param>
    /// <param name="radius">Der Radius.</param>
    /// <param name="feather">Die Randweichzeichnung.</param>
    /// <param name="flow">Die Flußrate.</param>
    public BrushStroke(IReadOnlyList<BrushPoint> points, double radius, double feather = 50, double flow = 100)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0)
        {
            throw new ArgumentException("Der Bürstenstrich muss wenigstens einen Punkt enthalten.", nameof(points));
        }
        foreach (var pointItem in points)
        {
            ArgumentNullException.ThrowIfNull(pointItem, nameof(points));
        }
        // A radius of 0 would make FalloffAt divide by zero, so only positive finite radii pass.
        if (!double.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), radius, "Der Radius muss endlich und größer als 0 sein.");
        }
        // Feather and flow are percentages; FalloffAt divides both by 100.
        if (!double.IsFinite(feather) || feather < 0 || feather > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(feather), feather, "Die Weichzeichnung des Striches muss endlich und im Bereich von 0 bis 100 liegen.");
        }
        if (!double.IsFinite(flow) || flow < 0 || flow > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(flow), flow, "Die Flußrate des Striches muss endlich und im Bereich von 0 bis 100 liegen.");
        }

        this.points = new ReadOnlyArrayWrapper<BrushPoint>(points.ToArray());
        this.radius = radius;
        this.feather = feather;
        this.flow = flow;
    }

    /// <summary>
    /// Die Bürstenstrichpunkte.
    /// </summary>
    public IReadOnlyList<BrushPoint> Points => points;

    /// <summary>
    /// Der Radius.
    /// </summary>
    public double Radius => radius;

    /// <summary>
    /// Die Randweichzeichnung.
    /// </summary>
    public double Feather => feather;

    /// <summary>
    /// Die Flußrate.
    /// </summary>
    public double Flow => flow;

    /// <summary>
    /// A stroke with one point reports one segment, so SegmentDistance and the grid both treat it
    /// as a segment from the point to itself.
    /// </summary>
    internal int SegmentCount
    {
        get
        {
            if (Points.Count == 1)
            {
                return 1;
            }
            return Points.Count - 1;
        }
    }

    /// <summary>
    /// Despite its name this returns a strength from FalloffAt, using the nearest of all segments,
    /// not the raw distance.
    /// </summary>
    internal double MinimumDistance(double x, double y, double aspectRatio)
    {
        // Alle Werte sind in der Auflösung des Fotos; aspectRatio skaliert die X-Koordinate.
        var penX = x * aspectRatio;
        var minimumDistance = double.PositiveInfinity;

        for (var segment = 0; segment < SegmentCount; segment++)
        {
            minimumDistance = Math.Min(minimumDistance, SegmentDistance(segment, penX, y, aspectRatio));
        }

        return FalloffAt(minimumDistance, aspectRatio);
    }

    internal double SegmentDistance(int segment, double x, double y, double aspectRatio)
    {
        var start = Points[segment];
        // For a one-point stroke segment 0 uses the same point as start and end.
        var end = Points.Count == 1 ? start : Points[segment + 1];

        return DistanceToSegment(x, y, start.X * aspectRatio, start.Y, end.X * aspectRatio, end.Y);
    }

    internal double FalloffAt(double distance, double aspectRatio)
    {
        // Distance is measured in scaled units, so the radius is scaled the same way: radius 10,
        // aspect ratio 1 and distance 7 give 0.7.
        var relativeDistance = distance / (Radius * aspectRatio);
        if (relativeDistance >= 1)
        {
            return 0;
        }

        // With a feather of 50 the inner half of the radius is at full pressure; at 0.7 Smoothstep
        // receives (1 - 0.7) / 0.5 = 0.6.
        var brushFeather = Feather / 100;
        // With a feather of 0 every distance below the radius meets the first test, so the
        // division by brushFeather is never reached.
        var pressure = relativeDistance <= 1 - brushFeather ? 1 : PhotoMask.Smoothstep((1 - relativeDistance) / brushFeather);

        // Flow scales the result, so a flow of 100 keeps it and a flow of 0 makes the stroke paint
        // nothing.
        return pressure * Flow / 100;
    }

    /// <summary>
    /// Projects the point onto the segment, clamps the projection to the segment's ends and returns
    /// the distance to that nearest point.
    /// </summary>
    private static double DistanceToSegment(double x, double y, double firstX, double firstY, double secondX, double secondY)
    {
        var lengthX = secondX - firstX;
        var lengthY = secondY - firstY;
        var lengthSquare = lengthX * lengthX + lengthY * lengthY;

        // Fallen beide Punkte zusammen, wird der Abstand zum ersten Punkt gemessen.
        var portion = lengthSquare == 0 ? 0 : Math.Clamp(((x - firstX) * lengthX + (y - firstY) * lengthY) / lengthSquare, 0, 1);
        // For the segment (0,0)-(10,0) and the point (15,3), the portion 1.5 is clamped to 1, so
        // the nearest point is (10,0) and the distance is √34 ≈ 5.83.
        var pointX = x - (firstX + portion * lengthX);
        var pointY = y - (firstY + portion * lengthY);
        return Math.Sqrt(pointX * pointX + pointY * pointY);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(@"IDWellavik.Global.Imaging.Bearbeitung.BrushStroke");
        stringBuilder.Append(@" { ");

        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');

        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(Points));
        builder.Append(" = ");
        builder.Append(Points);
        builder.Append(", ");

        builder.Append(nameof(Radius));
        builder.Append(" = ");
        builder.Append(Radius.ToString());
        builder.Append(", ");

        builder.Append(nameof(Feather));
        builder.Append(" = ");
        builder.Append(Feather.ToString());
        builder.Append(", ");

        builder.Append(nameof(Flow));
        builder.Append(" = ");
        builder.Append(Flow.ToString());

        return true;
    }

    /// <inheritdoc/>
    public static bool operator !=(BrushStroke? left, BrushStroke? right) => !(left == right);

    /// <inheritdoc/>
    public static bool operator ==(BrushStroke? left, BrushStroke? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // The points list enters the hash through the default comparer for IReadOnlyList, in the
        // same order as the fields in Equals.
        var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        hashCode = hashCode * -1521134295 + EqualityComparer<IReadOnlyList<BrushPoint>>.Default.GetHashCode(points);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(radius);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(feather);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(flow);

        return hashCode;
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as BrushStroke);

    /// <inheritdoc/>
    public bool Equals(BrushStroke? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyList<BrushPoint>>.Default.Equals(points, other.points) && EqualityComparer<double>.Default.Equals(radius, other.radius) && EqualityComparer<double>.Default.Equals(feather, other.feather) && EqualityComparer<double>.Default.Equals(flow, other.flow));
    #endregion

    /// <summary>
    /// Erstellt eine Kopie dieser Instanz.
    /// </summary>
    /// <returns>Die Kopie der Instanz.</returns>
    public BrushStroke Clone() => new(this);

    /// <summary>
    /// Used by Clone; the copy shares the same points list, which is never changed after
    /// construction.
    /// </summary>
    private BrushStroke(BrushStroke original)
    {
        points = original.points;
        radius = original.radius;
        feather = original.feather;
        flow = original.flow;
    }
}
