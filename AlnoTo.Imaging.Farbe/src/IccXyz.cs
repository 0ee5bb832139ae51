using System;
using System.Collections.Generic;
using System.Globalization;
using App.Resources;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Represents an XYZ value.
/// </summary>
public readonly struct IccXyz : IEquatable<IccXyz>
{
    /// <summary>Initializes a new instance.</summary>
    public IccXyz(Double X, Double Y, Double Z)
    {
        // The components are stored as given, with no range enforced. Equality compares them with
        // Double.Equals, so a NaN component equals NaN, and == on two such values is true.
        this.X = X;
        this.Y = Y;
        this.Z = Z;
    }

    /// <summary>Gets X.</summary>
    public Double X { get; init; }

    /// <summary>Gets Y.</summary>
    public Double Y { get; init; }

    /// <summary>Gets Z.</summary>
    public Double Z { get; init; }

    /// <summary>
    /// Returns a text representation of this instance, formatted with the invariant culture.
    /// </summary>
    /// <returns>The text representation.</returns>
    public override String ToString()
    {
        // The invariant culture keeps the number text the same under every current culture. The
        // format, the separator and the surrounding text come from StringTable.
        var provider = CultureInfo.InvariantCulture;
        var format = StringTable.GetString5();
        var separator = StringTable.GetString6();

        return String.Concat(
            StringTable.GetString61(),
            X.ToString(format, provider),
            separator,
            Y.ToString(format, provider),
            separator,
            Z.ToString(format, provider),
            StringTable.GetString7());
    }

    /// <summary>Determines whether two operands differ.</summary>
    /// <param name="left">The first operand.</param>
    /// <param name="right">The second operand.</param>
    /// <returns><see langword="true"/> if the operands differ; otherwise, <see langword="false"/>.</returns>
    public static Boolean operator !=(IccXyz left, IccXyz right) => !(left == right);

    /// <summary>
    /// Compares two operands for equality.
    /// </summary>
    /// <param name="left">The left-hand operand.</param>
    /// <param name="right">The right-hand operand.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="left"/> equals <paramref name="right"/>, or
    /// <see langword="false"/> otherwise.
    /// </returns>
    public static Boolean operator ==(IccXyz left, IccXyz right) => left.Equals(right);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override Int32 GetHashCode() =>
        (((EqualityComparer<Double>.Default.GetHashCode(X) * -1521134295) +
         EqualityComparer<Double>.Default.GetHashCode(Y)) * -1521134295) +
         EqualityComparer<Double>.Default.GetHashCode(Z);

    /// <summary>
    /// Determines whether the specified System.Object is equal to the current instance.
    /// </summary>
    /// <param name="obj">The object to compare with the current instance. This can be <see langword="null"/>.</param>
    /// <returns>
    /// <see langword="true"/> if the specified object is equal to the current instance; otherwise,
    /// <see langword="false"/>.
    /// </returns>
    public override Boolean Equals(Object obj) => obj is IccXyz _ && this.Equals((IccXyz)obj);
    /// <summary>Determines whether the specified instance is equal to this instance.</summary>
    /// <param name="other">The value to compare to this instance.</param>
    /// <returns><see langword="true"/> if the two instances are equal; otherwise, <see langword="false"/>.</returns>
    public Boolean Equals(IccXyz other) =>
        EqualityComparer<Double>.Default.Equals(X, other.X) &&
        EqualityComparer<Double>.Default.Equals(Y, other.Y) &&
        EqualityComparer<Double>.Default.Equals(Z, other.Z);

    /// <summary>Deconstructs this instance.</summary>
    /// <param name="X">When this method returns, contains the extracted value.</param>
    /// <param name="Y">When this method returns, contains the extracted value.</param>
    /// <param name="Z">When this method returns, contains the extracted value.</param>
    public void Deconstruct(out Double X, out Double Y, out Double Z)
    {
        // The order X, Y, Z matches the constructor, so positional deconstruction gives back the
        // constructor arguments.
        X = this.X;
        Y = this.Y;
        Z = this.Z;
    }
}
