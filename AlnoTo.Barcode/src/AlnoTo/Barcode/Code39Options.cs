namespace AlnoTo.Barcode;

/// <summary>
/// Configures Code 39 symbol generation.
/// </summary>
public sealed class Code39Options
{
    /// <summary>
    /// Gets or sets how the encoder treats the optional modulo-43 check digit.
    /// </summary>
    public CheckDigitMode CheckDigitMode { get; set; } = CheckDigitMode.None;

    /// <summary>
    /// Gets or sets a value determining whether a check digit is calculated and
    /// included in the symbol. Setting a value is equivalent to choosing
    /// <see cref="Barcode.CheckDigitMode.Calculate"/> or <see cref="Barcode.CheckDigitMode.None"/>.
    /// </summary>
    /// <remarks>
    /// This is the compatibility face of <see cref="CheckDigitMode"/>: it can express the
    /// calculate and none modes but not <see cref="Barcode.CheckDigitMode.Verify"/>.
    /// </remarks>
    public bool IncludeCheckDigit
    {
        // Reads true only for Calculate, so a Verify mode reads as false here.
        get => CheckDigitMode == CheckDigitMode.Calculate;
        // Assigning false also replaces a Verify mode with None, and assigning true replaces it
        // with Calculate; only CheckDigitMode keeps Verify.
        set => CheckDigitMode = value ? CheckDigitMode.Calculate : CheckDigitMode.None;
    }

    /// <summary>
    /// Gets or sets a value determining whether the full ASCII extension of Code 39 is
    /// used, encoding each ASCII character that the standard character set lacks as a
    /// pair of symbol characters from the standard's punctuation and letter set.
    /// </summary>
    public bool FullAscii { get; set; }

    /// <summary>
    /// Gets or sets the ratio of a wide element to a narrow one: two or three.
    /// </summary>
    public int WideToNarrowRatio { get; set; } = 2;

    /// <summary>
    /// Gets or sets a value determining whether the symbol's human-readable text shows
    /// the encoded characters between their start and stop asterisks in place of the data.
    /// </summary>
    public bool ShowStartStopInCaption { get; set; }
}
