using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>
/// Die Kopfangaben einer Modulargruppe: ob der Gesamtbaum gilt, die gewichtete Vorhersage und die Überführungen.
/// </summary>
internal sealed class JpegXlModularGroupHeader
{
    /// <summary>Ob die Gruppe den Gesamtbaum nutzt statt eines eigenen Baums.</summary>
    public bool UseGlobalTree { get; set; }

    /// <summary>Die Kopfangaben der gewichteten Vorhersage.</summary>
    public JpegXlWeightedHeader WpHeader { get; set; } = new();

    /// <summary>Die Transformationen der Liste.</summary>
    public List<JpegXlTransform> Transforms { get; } = new();
}

/// <summary>Die Einstellungen der modularen Dekodierung.</summary>
internal sealed class JpegXlModularOptions
{
    /// <summary>Ein Kanal hinter den Metakanälen, der breiter oder höher ist, beendet mit allen folgenden die Dekodierung.</summary>
    public int MaxChannelSize { get; set; } = (1 << 24) - 1;
}

/// <summary>Ein modularer Teilstrom als Bild: die Kanäle, getrennt von allem Dateiformat.</summary>
internal sealed class JpegXlModularImage
{
    /// <summary>
    /// This is set once through init. Each channel holds its own W and H, and the decoding loops
    /// and tree-size limit use only those.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// This is fixed through init like Width; a channel's H may differ from it.
    /// </summary>
    public int Height { get; init; }

    /// <summary>Zahl der vorderen Kanäle, die mit der Überführung ziehen.</summary>
    public int MetaChannels { get; set; }

    /// <summary>Die angegebene Bittiefe (<c>bit_depth</c>).</summary>
    public int BitDepth { get; init; } = 8;

    /// <summary>Die Kanäle, zunächst die aus dem Strom, dann die aufgebrochenen.</summary>
    public List<JpegXlModularChannel> Channels { get; } = new();

    /// <summary>Die Überführungen, die der Dekodierer rückwärts durchgeht.</summary>
    public List<JpegXlTransform> Transforms { get; set; } = new();
}
