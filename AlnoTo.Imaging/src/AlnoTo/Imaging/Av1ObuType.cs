namespace AlnoTo.Imaging;

/// <summary>AV1 OBU types (AV1 §5.3.1, obu_type values 0..15; 9..14 reserved); Padding is OBU type 15.</summary>
public enum Av1ObuType
{
    /// <summary>
    /// Reserved0 holds value 0 so that SequenceHeader gets 1, as in the bitstream.
    /// </summary>
    Reserved0,
    SequenceHeader,
    TemporalDelimiter,
    FrameHeader,
    TileGroup,
    Metadata,
    Frame,
    RedundantFrameHeader,
    TileList,
    Padding = 15,
}
