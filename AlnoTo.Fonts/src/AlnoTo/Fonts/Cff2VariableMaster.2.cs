namespace AlnoTo.Fonts;

/// <summary>
/// The result of resolving one specific location in a variable font space to a
/// concrete CFF2 master.
/// </summary>
/// <param name="Font">
/// The CFF2 table bytes.
/// </param>
/// <param name="Coordinates">
/// The resulting coordinate map, keyed by axis.
/// </param>
public sealed record Cff2VariableMaster(ReadOnlyMemory<byte> Font,
    IReadOnlyDictionary<string, double> Coordinates);
