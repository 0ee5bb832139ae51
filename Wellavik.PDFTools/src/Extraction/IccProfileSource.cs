namespace Wellavik.PDFTools.Extraction;

/// <summary>Where an ICC profile was found: in an output intent or in an ICCBased color space.</summary>
public enum IccProfileSource
{
    /// <summary>
    /// OutputIntent is value zero and therefore the default source.
    /// </summary>
    OutputIntent,
    IccBased,
}
