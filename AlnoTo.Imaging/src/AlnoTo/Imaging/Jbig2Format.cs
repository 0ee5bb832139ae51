namespace AlnoTo.Imaging;

/// <summary>
/// The vertical modes name the offset from the reference changing element: VR to the right and VL
/// to the left, by 1 to 3 pixels. V0 means no offset.
/// </summary>
internal enum CcittMode
{
    Pass,
    Horizontal,
    V0,
    VR1,
    VR2,
    VR3,
    VL1,
    VL2,
    VL3,
    EndOfBlock,
}

/// <summary>JBIG2 standalone segment type values (NOT configurable here).</summary>
public static class Jbig2SegmentType
{
    /// <summary>Symbol dictionary.</summary>
    public const int SymbolDictionary = 0;

    /// <summary>Immediate text region.</summary>
    public const int ImmediateTextRegion = 6;

    /// <summary>Immediate lossless text region.</summary>
    public const int ImmediateLosslessTextRegion = 7;

    /// <summary>Pattern dictionary.</summary>
    public const int PatternDictionary = 16;

    /// <summary>Immediate halftone region.</summary>
    public const int ImmediateHalftoneRegion = 22;

    /// <summary>Immediate generic region.</summary>
    public const int ImmediateGenericRegion = 38;

    /// <summary>Immediate lossless generic region.</summary>
    public const int ImmediateLosslessGenericRegion = 39;

    /// <summary>Page information.</summary>
    public const int PageInformation = 48;

    /// <summary>End of page.</summary>
    public const int EndOfPage = 49;

    /// <summary>End of stripe.</summary>
    public const int EndOfStripe = 50;

    /// <summary>End of file.</summary>
    public const int EndOfFile = 51;
}
