using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Ipp;

/// <summary>
/// A delimiter-led cluster of attributes in an IPP message (§3.1.4.1.2). The common
/// operation-attributes group is <c>tag=0x01</c>; per-job groups use <c>tag=0x02</c>;
/// per-printer groups use <c>tag=0x04</c>; etc.
/// </summary>
public sealed class IppAttributeGroup
{
    /// <summary>
    /// List order is wire order, and the writer emits attributes exactly in this sequence.
    /// Duplicate names are kept; Find returns the first.
    /// </summary>
    private readonly List<IppAttribute> _attributes = [];

    public IppAttributeGroup(IppDelimiterTag tag)
    {
        Tag = tag;
    }

    public IppDelimiterTag Tag { get; }

    /// <summary>The attributes in declaration order. Order matters for §3.1.4 — the decoder reproduces it.</summary>
    public IReadOnlyList<IppAttribute> Attributes => _attributes;

    /// <summary>Append an attribute and return the group for easy construction.</summary>
    public IppAttributeGroup Add(IppAttribute attribute)
    {
        ArgumentNullException.ThrowIfNull(attribute);
        _attributes.Add(attribute);
        return this;
    }

    /// <summary>Find the first attribute with the given name regardless of value-tag, or <see langword="null"/>.</summary>
    public IppAttribute? Find(string name)
        => _attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.Ordinal));

    /// <summary>Replace the most recently added attribute (internal — used by the decoder when continuing a 1setOf).</summary>
    internal void ReplaceLast(IppAttribute attribute)
    {
        // Precondition: the group already holds at least one attribute. On an empty group, ^1
        // throws ArgumentOutOfRangeException. The reader only calls this after Add.
        _attributes[^1] = attribute;
    }
}
