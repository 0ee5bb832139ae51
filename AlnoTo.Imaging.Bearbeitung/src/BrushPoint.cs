/*
 * Holds one immutable point of a brush stroke, with both coordinates passed through
 * PhotoMask.RequireFinite. Equality, hashing and ToString follow the pattern of a record by
 * comparing the type and both coordinates, and Clone copies the two values.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ein Punkt auf dem Pinsel.
/// </summary>
public sealed class BrushPoint : IEquatable<BrushPoint>
{
    #region Felder

    private readonly double x;
    private readonly double y;

    #endregion

    #region Eigenschaften

    /// <summary>
    /// BrushPoint is sealed, so this is always typeof(BrushPoint) and the type check in Equals only
    /// matches another BrushPoint.
    /// </summary>
    private Type EqualityContract => typeof(BrushPoint);

    /// <summary>
    /// Erstellt einen <see cref="BrushPoint"/>.
    /// </summary>
    /// <param name="x">X-Koordinate des Bürstenstrichpunktes.</param>
    /// <param name="y">Y-Koordinate des Bürstenstrichpunktes.</param>
    public BrushPoint(double x, double y)
    {
        // X-Koordinate des Bürstenstrichpunktes.
        this.x = PhotoMask.RequireFinite(x, nameof(x));
        // Y-Koordinate des Bürstenstrichpunktes.
        this.y = PhotoMask.RequireFinite(y, nameof(y));
    }

    /// <summary>
    /// X-Koordinate des Bürstenstrichpunktes.
    /// </summary>
    public double X => x;

    /// <summary>
    /// Y-Koordinate des Bürstenstrichpunktes.
    /// </summary>
    public double Y => y;

    /// <inheritdoc/>
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(@"IDWellavik.Global.Imaging.Bearbeitung.BrushPoint");
        stringBuilder.Append(@" { ");

        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');

        return stringBuilder.ToString();
    }

    /// <summary>
    /// EnsureSufficientExecutionStack throws InsufficientExecutionStackException instead of
    /// overflowing the stack when ToString is reached through deep nesting.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(X));
        builder.Append(" = ");
        builder.Append(X.ToString());
        builder.Append(", ");

        builder.Append(nameof(Y));
        builder.Append(" = ");
        builder.Append(Y.ToString());

        // Returning true makes ToString add a space before the closing brace.
        return true;
    }

    /// <inheritdoc/>
    public static bool operator !=(BrushPoint? left, BrushPoint? right) => !(left == right);

    /// <inheritdoc/>
    public static bool operator ==(BrushPoint? left, BrushPoint? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Type and both coordinates are combined in a fixed order, so points that are equal by
        // Equals get the same hash.
        var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(x);
        hashCode = hashCode * -1521134295 + EqualityComparer<double>.Default.GetHashCode(y);

        return hashCode;
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as BrushPoint);

    /// <inheritdoc/>
    public bool Equals(BrushPoint? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<double>.Default.Equals(x, other.x) && EqualityComparer<double>.Default.Equals(y, other.y));
    #endregion

    /// <summary>
    /// Erstellt eine Kopie dieser Instanz.
    /// </summary>
    /// <returns>Die Kopie der Instanz.</returns>
    public BrushPoint Clone() => new(this);

    /// <summary>
    /// Used only by Clone; both coordinates are copied as values.
    /// </summary>
    private BrushPoint(BrushPoint original)
    {
        x = original.x;
        y = original.y;
    }
}
