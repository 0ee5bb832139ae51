namespace AlnoTo.Fonts;

/// <summary>
/// A MATH table value record: a signed value in design units and the offset of its device table
/// (0 when there is none).
/// </summary>
public readonly record struct MathValueRecord(short Value, ushort DeviceOffset)
{
    /// <summary>The value in design units.</summary>
    public static explicit operator short(MathValueRecord record) => record.Value;
}
