/*
 * Describes one grouping level: a data path, an optional head and foot, and a flag for repeating
 * the head. It is an immutable value with record-style behaviour written out by hand. Equality and
 * hashing cover the exact type plus all four properties, so instances built from the same values
 * act as the same dictionary key. Clone copies through the private constructor, and ToString
 * prints the properties between fixed texts from the string table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Resources;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Eine Gruppierung nach dem Wert eines Datenpfads, mit optionalem Kopf und Fuß.
/// </summary>
/// <param name="Schluessel">Datenpfad, dessen Wert die Gruppen bildet.</param>
/// <param name="Kopf">Kopf der Gruppe oder null.</param>
/// <param name="Fuss">Fuß der Gruppe oder null.</param>
/// <param name="KopfWiederholen">Gibt an, ob der Gruppenkopf wiederholt wird.</param>
public sealed class GruppierungsAngabe(DatenPfad Schluessel, string? Kopf = null,
    string? Fuss = null, bool KopfWiederholen = true) : IEquatable<GruppierungsAngabe>
{
    /// <summary>
    /// Copies all four properties through the primary constructor; Clone is its only caller.
    /// </summary>
    private GruppierungsAngabe(GruppierungsAngabe original)
        : this(original.Schluessel, original.Kopf, original.Fuss, original.KopfWiederholen)
    {
    }

    private Type EqualityContract => typeof(GruppierungsAngabe);

    public DatenPfad Schluessel { get; init; } = Schluessel;

    public string? Kopf { get; init; } = Kopf;

    public string? Fuss { get; init; } = Fuss;

    public bool KopfWiederholen { get; init; } = KopfWiederholen;

    public GruppierungsAngabe Clone() => new(this);

    public void Deconstruct(out DatenPfad Schluessel, out string? Kopf, out string? Fuss,
        out bool KopfWiederholen)
    {
        Schluessel = this.Schluessel;
        Kopf = this.Kopf;
        Fuss = this.Fuss;
        KopfWiederholen = this.KopfWiederholen;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.GetString222());
        builder.Append(StringTable.GetString9());
        // AppendMembers always returns true, so the space before the closing brace is always
        // written.
        if (AppendMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool AppendMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, stopping
        // deep nesting through Schluessel's own ToString before it overflows.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString223());
        // The object overload calls Schluessel's ToString; a null value here, or a null Kopf or
        // Fuss below, appends nothing.
        builder.Append((object)Schluessel);
        builder.Append(StringTable.GetString224());
        builder.Append(Kopf);
        builder.Append(StringTable.GetString225());
        builder.Append(Fuss);
        builder.Append(StringTable.GetString226());
        builder.Append(KopfWiederholen.ToString());
        return true;
    }

    /// <summary>
    /// True for the same reference or two nulls; a null left side with a non-null right side gives
    /// false without calling Equals.
    /// </summary>
    public static bool operator ==(GruppierungsAngabe? left, GruppierungsAngabe? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public static bool operator !=(GruppierungsAngabe? left, GruppierungsAngabe? right) =>
        !(left == right);

    /// <summary>
    /// Anything that is not a GruppierungsAngabe becomes null here and so compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as GruppierungsAngabe);

    public bool Equals(GruppierungsAngabe? other) =>
        ReferenceEquals(this, other)
        || (other is not null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<DatenPfad>.Default.Equals(Schluessel, other.Schluessel)
            && EqualityComparer<string?>.Default.Equals(Kopf, other.Kopf)
            && EqualityComparer<string?>.Default.Equals(Fuss, other.Fuss)
            && EqualityComparer<bool>.Default.Equals(KopfWiederholen, other.KopfWiederholen));

    public override int GetHashCode()
    {
        int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        // Each step multiplies by the constant and adds the next hash, wrapping on overflow in the
        // default unchecked context; a null Kopf or Fuss adds 0.
        hash = hash * -1521134295 + EqualityComparer<DatenPfad>.Default.GetHashCode(Schluessel!);
        hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Kopf!);
        hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Fuss!);
        hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(KopfWiederholen);
        return hash;
    }
}
