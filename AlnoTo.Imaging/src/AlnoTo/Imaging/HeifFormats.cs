namespace AlnoTo.Imaging;

/// <summary>The HEVC chroma format from the sequence parameter set.</summary>
public enum HevcChromaFormat
{
    /// <summary>
    /// The values equal the stream's chroma format number, so a read value of 0 has no named
    /// member.
    /// </summary>
    Yuv420 = 1,
    Yuv422 = 2,
    Yuv444 = 3,
}

/// <summary>The codec carried in the HEIF container.</summary>
public enum HeifCodec
{
    Hevc,
    Av1,
}
