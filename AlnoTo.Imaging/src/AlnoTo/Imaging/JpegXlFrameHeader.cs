namespace AlnoTo.Imaging;

/// <summary>
/// Der Kopf eines JPEG-XL-Rahmens, wie ihn <see cref="JpegXlFrameReader.Read"/> liest.
/// </summary>
internal sealed class JpegXlFrameHeader
{
    /// <summary>Die Art: 0 gewoehnlich, 1 LF-Rahmen, 2 nur Bezug, 3 ohne Verfeinerung.</summary>
    public uint FrameType { get; init; }
    public JpegXlFrameEncoding Encoding { get; init; }
    /// <summary>Die Merkmale (Rauschen, Flicken, Kurven, LF-Rahmen ...).</summary>
    public ulong Flags { get; init; }
    public JpegXlColorTransform ColorTransform { get; init; }
    public uint Upsampling { get; init; } = 1;
    public uint[] ExtraChannelUpsampling { get; init; } = [];
    /// <summary>Die Gruppengroesse ist 128 &lt;&lt; GroupSizeShift.</summary>
    public uint GroupSizeShift { get; init; } = 1;
    public uint NumPasses { get; init; } = 1;
    public bool CustomSizeOrOrigin { get; init; }
    public uint FrameWidth { get; init; }
    public uint FrameHeight { get; init; }
    public bool IsLast { get; init; } = true;
    public int[] ChromaHShift { get; init; } = new int[3];
    public int[] ChromaVShift { get; init; } = new int[3];
}

/// <summary>
/// Die Gruppenaufteilung eines Rahmens: Gruppen von <see cref="GroupDim"/> Bildpunkten im
/// Quadrat und LF-Gruppen von achtmal so viel.
/// </summary>
internal sealed class JpegXlFrameDimensions
{
    public int Width { get; private init; }
    public int Height { get; private init; }
    public int GroupDim { get; private init; }
    public int GroupsX { get; private init; }
    public int GroupsY { get; private init; }
    public int NumGroups => GroupsX * GroupsY;
    public int DcGroupsX { get; private init; }
    public int DcGroupsY { get; private init; }
    public int NumDcGroups => DcGroupsX * DcGroupsY;

    public static JpegXlFrameDimensions From(int breite, int hoehe, JpegXlFrameHeader rahmen)
    {
        int gruppe = 128 << (int)rahmen.GroupSizeShift;
        int dcGruppe = gruppe * 8;
        return new JpegXlFrameDimensions
        {
            Width = breite,
            Height = hoehe,
            GroupDim = gruppe,
            GroupsX = (breite + gruppe - 1) / gruppe,
            GroupsY = (hoehe + gruppe - 1) / gruppe,
            DcGroupsX = (breite + dcGruppe - 1) / dcGruppe,
            DcGroupsY = (hoehe + dcGruppe - 1) / dcGruppe
        };
    }
}
