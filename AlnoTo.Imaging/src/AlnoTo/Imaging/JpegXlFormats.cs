namespace AlnoTo.Imaging;

// JPEG XL constants and concepts (ISO/IEC 18181-1). Used by the bitstream + Modular reader; keyed by this spec's terms.

internal enum JpegXlTransformId
{
    /// <summary>Reversible colour transform.</summary>
    Rct = 0,

    /// <summary>Palette transform.</summary>
    Palette = 1,

    /// <summary>Squeeze (Haar-like) transform.</summary>
    Squeeze = 2,
}

/// <summary>JXL predictor ids.</summary>
internal enum JpegXlPredictor
{
    /// <summary>
    /// The explicit values are the predictor ids read from the stream and must stay unchanged.
    /// </summary>
    Zero = 0,
    Left = 1,
    Top = 2,
    Average0 = 3,
    Select = 4,
    Gradient = 5,
    Weighted = 6,
    TopRight = 7,
    TopLeft = 8,
    LeftLeft = 9,
    Average1 = 10,
    Average2 = 11,
    Average3 = 12,
    Average4 = 13,
}

public enum JpegXlColourSpace
{
    /// <summary>
    /// Rgb is value 0 and therefore the default of an unset field.
    /// </summary>
    Rgb,
    Grey,
    Xyb,
    Unknown,
}

/// <summary>JXL extra-channel type ids.</summary>
public enum JpegXlExtraChannelType
{
    Alpha = 0,
    Depth = 1,
    SpotColour = 2,
    SelectionMask = 3,
    Black = 4,
    ColourFilterArray = 5,
    Thermal = 6,
    /// <summary>
    /// Unknown and Optional have fixed ids 15 and 16, separate from the run 0–6, so the explicit
    /// values must be kept.
    /// </summary>
    Unknown = 15,
    Optional = 16,
}

internal enum JpegXlColorTransform
{
    /// <summary>
    /// Xyb is value 0 and therefore the default of an unset field.
    /// </summary>
    Xyb,
    YCbCr,
    None,
}

/// <summary>One alias-table entry.</summary>
internal struct JpegXlAliasEntry
{
    public ushort Cutoff;
    public ushort RightValue;
    public ushort Freq0;
    public ushort Offsets1;
    public ushort Freq1XorFreq0;
}

internal struct JpegXlHuffmanCode
{
    public byte Bits;
    public ushort Value;
}

internal struct JpegXlTreeNode
{
    public int Property;
    public int SplitVal;
    public int LChild;
    public int RChild;
    public JpegXlPredictor Predictor;
    public long Offset;
    public int Multiplier;
}

internal enum JpegXlFrameEncoding
{
    /// <summary>
    /// VarDct is value 0 and therefore the default.
    /// </summary>
    VarDct,
    Modular,
}
