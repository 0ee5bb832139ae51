namespace AlnoTo.Imaging;

/// <summary>
/// Options for <see cref="TgaEncoder.Encode"/>.
/// </summary>
public sealed record TgaEncodeOptions(bool RunLengthEncode = false);
