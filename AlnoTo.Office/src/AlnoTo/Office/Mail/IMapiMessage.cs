namespace AlnoTo.Office.Mail;

/// <summary>Ein MAPI-Property: PropertyTag = (PropertyId &lt;&lt; 16) | PropertyType.</summary>
public sealed record MapiProperty(ushort PropertyId, ushort PropertyType, object? Value, NamedPropertyName? Name = null)
{
    /// <summary>Der 32-Bit-PropertyTag.</summary>
    public uint Tag => ((uint)PropertyId << 16) | PropertyType;
}

/// <summary>Der Name einer Named Property (PropertyID ≥ 0x8000).</summary>
public sealed record NamedPropertyName(Guid PropertySet, uint? Id, string? Name)
{
    /// <summary>PS_MAPI.</summary>
    public static readonly Guid PsMapi = new("00020328-0000-0000-C000-000000000046");
    /// <summary>PS_PUBLIC_STRINGS.</summary>
    public static readonly Guid PsPublicStrings = new("00020329-0000-0000-C000-000000000046");

    /// <summary>
    /// Id wins over Name. The Id is printed as at least four hex digits, e.g. 0x8233 gives
    /// "{set}/0x8233".
    /// </summary>
    public override string ToString() => Id is { } id ? $"{PropertySet}/0x{id:X4}" : $"{PropertySet}/{Name}";
}
