namespace Wellavik.PDFTools.Archives;

/// <summary>How the volumes of a multi-part archive are named and chained.</summary>
public enum ArchiveVolumeScheme
{
    /// <summary>
    /// None is value zero and stands for a single volume with no chained parts.
    /// </summary>
    None,
    NumericSplit,
    ZipSplit,
    RarPart,
    RarOld,
    CabChain,
}
