using AlnoTo.Fonts;
using AlnoTo.Grafik;
namespace AlnoTo.Layout;

/// <summary>Inhalt einer Tabellenzelle (spec §5.4): LayoutObjects, Hintergrund (Farbe, Verlauf, Bild) und
/// optionaler <see cref="TableLineStyle"/> je Kante, dazu Abstand, Polsterung und vertikale Ausrichtung.</summary>
public sealed class TableCell
{
    /// <summary>Layoutobjekte (Text oder Grafik).</summary>
    public IReadOnlyList<LayoutObject> Objects { get; }

    /// <param name="objects">Layoutobjekte der Zelle.</param>
    public TableCell(params LayoutObject[] objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        // The array is stored as passed, so a caller who keeps it can still change the cell's
        // objects. Clone builds a fresh array.
        Objects = objects;
    }

    /// <summary>Farbe als RGB (0–1) oder CMYK (0–1).</summary>
    public IReadOnlyList<double>? Background { get; set; }

    /// <summary>Verlauf (alternativ zu <see cref="Background"/>).</summary>
    public FrameGradient? BackgroundGradient { get; set; }

    /// <summary>Hintergrundbild (alternativ zu <see cref="Background"/> und <see cref="BackgroundGradient"/>).</summary>
    public ReadOnlyMemory<byte>? BackgroundImage { get; set; }

    /// <summary>Anpassungsverhalten von <see cref="BackgroundImage"/> (Default <see cref="ImageFit.Cover"/>).</summary>
    public ImageFit BackgroundImageFit { get; set; } = ImageFit.Cover;

    /// <summary>Quelle eines Hintergrundbildes.</summary>
    public string? BackgroundImageSource { get; set; }

    /// <summary>Optionaler Schlagschatten.</summary>
    public TableShadow? Shadow { get; set; }

    /// <summary>Trennungseinstellung für diese Zelle.</summary>
    public AlnoTo.Text.Hyphenation.HyphenationSetting? Hyphenation { get; set; }

    /// <summary>Innenabstand der Zelle an allen vier Kanten.</summary>
    public double Padding { get; set; } = 4;

    /// <summary>Zusätzlicher Abstand in der Zelle.</summary>
    public double Spacing { get; set; }

    /// <summary>Vertikale Ausrichtung der Belegung innerhalb der Zelle.</summary>
    public VerticalAlignment VerticalAlignment { get; set; }

    /// <summary>Zellenrand oben.</summary>
    public TableLineStyle? BorderTop { get; set; }
    /// <summary>Zellenrand rechts.</summary>
    public TableLineStyle? BorderRight { get; set; }
    /// <summary>Zellenrand unten.</summary>
    public TableLineStyle? BorderBottom { get; set; }
    /// <summary>Zellenrand links.</summary>
    public TableLineStyle? BorderLeft { get; set; }

    /// <summary>Ob die Zelle an mindestens einer Kante einen eigenen Randstil hat.</summary>
    public bool HasLineStyle => BorderTop != null || BorderRight != null || BorderBottom != null || BorderLeft != null;

    /// <summary>
    /// Each layout object is replaced by its own Clone(). Every reference-typed setting is shared
    /// with the original, such as the colour list, gradient, image memory, shadow and border
    /// styles.
    /// </summary>
    public TableCell Clone()
    {
        // An empty cell yields an empty array. The clone never shares its object array with the
        // original.
        var nextObjects = new LayoutObject[Objects.Count];
        for (var i = 0; i < Objects.Count; i++)
            nextObjects[i] = Objects[i].Clone();

        // Every settable property must be listed here. One left out falls back to its default in
        // the clone, e.g. Padding to 4 and BackgroundImageFit to Cover.
        return new TableCell(nextObjects)
        {
            Background = Background,
            BackgroundGradient = BackgroundGradient,
            BackgroundImage = BackgroundImage,
            BackgroundImageFit = BackgroundImageFit,
            BackgroundImageSource = BackgroundImageSource,
            Shadow = Shadow,
            Hyphenation = Hyphenation,
            Padding = Padding,
            Spacing = Spacing,
            VerticalAlignment = VerticalAlignment,
            BorderTop = BorderTop,
            BorderRight = BorderRight,
            BorderBottom = BorderBottom,
            BorderLeft = BorderLeft,
        };
    }

    /// <summary>Erzeugt eine Textzelle.</summary>
    public static TableCell Text(string text, TextStyle? style = null)
        => new(new TextFrame(text, style));

    /// <summary>Erzeugt eine leere Zelle.</summary>
    public static TableCell Empty()
        => new(Array.Empty<LayoutObject>());
}
