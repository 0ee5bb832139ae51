namespace AlnoTo.Barcode;

/// <summary>
/// Configures Code 93 symbol generation.
/// </summary>
public sealed class Code93Options
{
    /// <summary>
    /// Gets or sets a value determining whether the encoder accepts any ASCII text, mapping
    /// each character that the standard set lacks to a shift character plus a letter.
    /// When <see langword="false"/> (the default) the encoder refuses any character outside
    /// Code 93's standard 43-character set.
    /// </summary>
    public bool FullAscii { get; set; }
}
