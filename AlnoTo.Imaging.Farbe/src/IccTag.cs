using System;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Represents one entry of the tag table, identifying a tag by signature together with the location
/// and type of its element.
/// </summary>
public readonly struct IccTag : IEquatable<IccTag>
{
    /// <summary>Initializes a new instance.</summary>
    public IccTag(String Signature, Int32 Offset, Int32 Length, String TypeSignature)
    {
        // Nothing is validated. Either string may be null, as in a default instance, and Offset
        // and Length are taken as given. Equality and hashing compare the strings ordinally, and
        // the default comparers also accept null.
        this.Signature = Signature;
        this.Offset = Offset;
        this.Length = Length;
        this.TypeSignature = TypeSignature;
    }

    /// <summary>Gets the tag signature, such as <c>rXYZ</c>.</summary>
    public String Signature { get; init; }

    /// <summary>Gets the byte offset of the tag element from the start of the profile.</summary>
    public Int32 Offset { get; init; }

    /// <summary>Gets the length in bytes of the tag element.</summary>
    public Int32 Length { get; init; }

    /// <summary>
    /// Gets the element type signature.
    /// </summary>
    public String TypeSignature { get; init; }

    /// <summary>
    /// Returns a text representation of this instance.
    /// </summary>
    /// <returns>The text representation.</returns>
    public override String ToString()
    {
        var strB = new StringBuilder();
        strB.Append("IccTag { ");

        // AppendMembers always returns true, so a space always comes before the closing brace.
        if (AppendMembers(strB))
        {
            strB.Append(' ');
        }

        strB.Append('}');
        return strB.ToString();
    }
    /// <summary>
    /// Appends every member in declaration order. The result tells the caller whether anything was
    /// written.
    /// </summary>
    private Boolean AppendMembers(StringBuilder builder)
    {
        const String signatureLabel = " Signature = ";
        const String offsetLabel = ", Offset = ";
        const String lengthLabel = ", Length = ";
        const String typeSignatureLabel = ", TypeSignature = ";

        builder.Append(signatureLabel);
        builder.Append(Signature);
        builder.Append(offsetLabel);
        // The parameterless ToString formats Offset and Length with the current culture.
        builder.Append(Offset.ToString());
        builder.Append(lengthLabel);
        builder.Append(Length.ToString());
        builder.Append(typeSignatureLabel);
        builder.Append(TypeSignature);
        return true;
    }
    /// <summary>Determines whether two operands differ.</summary>
    /// <param name="left">The first operand.</param>
    /// <param name="right">The second operand.</param>
    /// <returns><see langword="true"/> if the operands differ; otherwise, <see langword="false"/>.</returns>
    public static Boolean operator !=(IccTag left, IccTag right) => !(left == right);

    /// <summary>
    /// Compares two operands for equality.
    /// </summary>
    /// <param name="left">The left-hand operand.</param>
    /// <param name="right">The right-hand operand.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="left"/> equals <paramref name="right"/>, or
    /// <see langword="false"/> otherwise.
    /// </returns>
    public static Boolean operator ==(IccTag left, IccTag right) => left.Equals(right);

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override Int32 GetHashCode() =>
        (((((EqualityComparer<String>.Default.GetHashCode(Signature) * -1521134295) +
         EqualityComparer<Int32>.Default.GetHashCode(Offset)) * -1521134295) +
         EqualityComparer<Int32>.Default.GetHashCode(Length)) * -1521134295) +
         EqualityComparer<String>.Default.GetHashCode(TypeSignature);

    /// <summary>
    /// Determines whether the specified System.Object is equal to the current instance.
    /// </summary>
    /// <param name="obj">The object to compare with the current instance. This can be <see langword="null"/>.</param>
    /// <returns>
    /// <see langword="true"/> if the specified object is equal to the current instance; otherwise,
    /// <see langword="false"/>.
    /// </returns>
    public override Boolean Equals(Object obj) => obj is IccTag _ && this.Equals((IccTag)obj);
    /// <summary>Determines whether the specified instance is equal to this instance.</summary>
    /// <param name="other">The value to compare to this instance.</param>
    /// <returns><see langword="true"/> if the two instances are equal; otherwise, <see langword="false"/>.</returns>
    public Boolean Equals(IccTag other) =>
        EqualityComparer<String>.Default.Equals(Signature, other.Signature) &&
        EqualityComparer<Int32>.Default.Equals(Offset, other.Offset) &&
        EqualityComparer<Int32>.Default.Equals(Length, other.Length) &&
        EqualityComparer<String>.Default.Equals(TypeSignature, other.TypeSignature);

    /// <summary>Deconstructs this instance.</summary>
    /// <param name="Signature">When this method returns, contains the extracted value.</param>
    /// <param name="Offset">When this method returns, contains the extracted value.</param>
    /// <param name="Length">When this method returns, contains the extracted value.</param>
    /// <param name="TypeSignature">When this method returns, contains the extracted value.</param>
    public void Deconstruct(out String Signature, out Int32 Offset, out Int32 Length, out String TypeSignature)
    {
        // The members come out in constructor order, so positional patterns line up with the
        // constructor's parameters.
        Signature = this.Signature;
        Offset = this.Offset;
        Length = this.Length;
        TypeSignature = this.TypeSignature;
    }
}
