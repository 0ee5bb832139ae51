using AlnoTo.Fonts;
using AlnoTo.Layout.Svg;
using AlnoTo.Pdf.Content;

namespace Wellavik.PDFTools.Svg;

/// <summary>
/// Geparstes SVG als abstrakte Grafik des PDF-Kerns.
/// </summary>
public sealed class SvgGraphic
{
    /// <summary>
    /// The constructor is private, so Parse is the only way to get an instance. With Strict set,
    /// every instance has therefore passed the findings check.
    /// </summary>
    private SvgGraphic(
        double widthPoints,
        double heightPoints,
        SvgViewport viewport,
        byte[] content,
        IReadOnlyList<SvgAlphaState> alphaStates,
        IReadOnlyList<SvgShadingPattern> shadingPatterns,
        IReadOnlyList<SvgImageResource> images,
        IReadOnlyList<SvgTransparencyGroup> groups,
        IReadOnlyList<SvgSoftMask> softMasks,
        IReadOnlyDictionary<string, StandardFont> fonts,
        IReadOnlyList<SvgEmbeddedFont> embeddedFonts,
        IReadOnlyList<SvgForeignObjectRegion> foreignObjects,
        DeviceColorSpaces deviceColorSpaces,
        SvgConversionReport report)
    {
        WidthPoints = widthPoints;
        HeightPoints = heightPoints;
        Viewport = viewport;
        // The arrays and lists are stored as passed in by Render, without a copy.
        Content = content;
        AlphaStates = alphaStates;
        ShadingPatterns = shadingPatterns;
        Images = images;
        Groups = groups;
        SoftMasks = softMasks;
        Fonts = fonts;
        EmbeddedFonts = embeddedFonts;
        ForeignObjects = foreignObjects;
        DeviceColorSpaces = deviceColorSpaces;
        Report = report;
    }

    /// <summary>Natuerliche Breite der SVG-Grafik in PDF-Punkten.</summary>
    public double WidthPoints { get; }

    /// <summary>Natuerliche Hoehe der SVG-Grafik in PDF-Punkten.</summary>
    public double HeightPoints { get; }

    /// <summary>Quittierungsbericht (no-silent-drop).</summary>
    public SvgConversionReport Report { get; }

    internal byte[] Content { get; }

    internal IReadOnlyList<SvgAlphaState> AlphaStates { get; }

    internal IReadOnlyList<SvgShadingPattern> ShadingPatterns { get; }

    internal IReadOnlyList<SvgImageResource> Images { get; }

    internal IReadOnlyList<SvgTransparencyGroup> Groups { get; }

    internal IReadOnlyList<SvgSoftMask> SoftMasks { get; }

    internal IReadOnlyDictionary<string, StandardFont> Fonts { get; }

    internal IReadOnlyList<SvgEmbeddedFont> EmbeddedFonts { get; }

    internal IReadOnlyList<SvgForeignObjectRegion> ForeignObjects { get; }

    internal DeviceColorSpaces DeviceColorSpaces { get; }

    internal SvgViewport Viewport { get; }

    internal SvgMatrix Matrix => Viewport.Matrix;

    // Zielrechteck-Breite/-Hoehe der Viewport-Abbildung.
    internal double BBoxWidth => Viewport.BBoxX1 - Viewport.BBoxX0;

    /// <summary>
    /// For example, BBoxY0 20 and BBoxY1 220 give a height of 200.
    /// </summary>
    internal double BBoxHeight => Viewport.BBoxY1 - Viewport.BBoxY0;

    /// <summary>
    /// Erstellt eine PDF-taugliche SVG-Grafik aus natuerlichem SVG-XML.
    /// Die Parameter <paramref name="options"/> steuern Strenge, Grenzen und
    /// die optional uebergebenen Schriftverzeichnisse.
    /// </summary>
    public static SvgGraphic Parse(
        ReadOnlyMemory<byte> svgBytes,
        SvgOptions? options = null)
    {
        // Without options the defaults apply: 100,000 elements, 64 × 1024 × 1024 = 67,108,864
        // characters, depth 100 and 200,000 path segments.
        var svgOptions = options ?? new SvgOptions();
        var limits = svgOptions.ToLimits();
        // The limits are handed to the loader, so size and depth are enforced while the XML is
        // read, before any viewBox or rendering work.
        var document = SvgXmlLoader.Load(svgBytes, limits);
        var box = SvgViewport.ParseViewBox(document.Attribute("viewBox"));
        // The natural size is taken from the document together with the viewBox. It becomes
        // WidthPoints and HeightPoints and is also the target size for the viewport.
        var (width, height) = SvgViewport.NaturalSize(document, box);
        // The viewport combines the natural size, the viewBox and preserveAspectRatio. Its Matrix
        // and bounding box are what the rendered content is placed with.
        var viewport = SvgViewport.Create(
            width,
            height,
            box,
            document.Attribute("preserveAspectRatio"));
        var (
            content,
            alphaStates,
            shadingPatterns,
            images,
            groups,
            softMasks,
            fonts,
            embeddedFonts,
            foreignObjects,
            deviceColorSpaces,
            report) =
            SvgRenderer.Render(
                document,
                limits,
                viewport,
                svgOptions.FontDirectories);
        // Strict mode checks findings only after the whole drawing has been rendered. Any finding
        // at all aborts the parse, whatever its count; without strict mode the same findings only
        // appear in Report.
        if (svgOptions.Strict && report.Findings.Count > 0)
        {
            // Each finding becomes one indented line, for example "  [Code] (3×) Message" for a
            // finding counted three times.
            var entries = string.Join(
                Environment.NewLine,
                report.Findings.Select(finding =>
                    $"  [{finding.Code}] ({finding.Count}×) {finding.Message}"));
            throw new NotSupportedException(
                "SVG: die Datei benutzt Eigenschaften, die nicht umgesetzt werden koennen " +
                "(strenger Modus):" + Environment.NewLine + entries);
        }

        return new SvgGraphic(
            width,
            height,
            viewport,
            content,
            alphaStates,
            shadingPatterns,
            images,
            groups,
            softMasks,
            fonts,
            embeddedFonts,
            foreignObjects,
            deviceColorSpaces,
            report);
    }
}

/// <summary>Parseroptionen fuer SVG-Eingaben.</summary>
public sealed class SvgOptions
{
    /// <summary>
    /// Strenger Modus: enthaelt der Bericht Befunde, wird eine
    /// <see cref="NotSupportedException"/> geworfen (no-silent-drop).
    /// </summary>
    public bool Strict { get; init; }

    /// <summary>
    /// Zusaetzliche Verzeichnisse mit Schriften fuer SVG-Text.
    /// </summary>
    public IReadOnlyList<string> FontDirectories { get; init; }

    /// <summary>
    /// Only the four size limits are copied; Strict and FontDirectories are read directly in Parse.
    /// </summary>
    internal SvgLimits ToLimits() => new()
    {
        MaxElements = MaxElements,
        MaxCharacters = MaxCharacters,
        MaxDepth = MaxDepth,
        MaxPathSegments = MaxPathSegments,
    };

    /// <summary>Maximale Anzahl Elemente je SVG-Dokument.</summary>
    public int MaxElements { get; init; } = 100_000;

    /// <summary>Maximale Anzahl Zeichen je SVG-Dokument.</summary>
    public long MaxCharacters { get; init; } = 64L * 1024 * 1024;

    /// <summary>Maximale XML-Tiefe je SVG-Dokument.</summary>
    public int MaxDepth { get; init; } = 100;

    /// <summary>Maximale Anzahl Pfadsegmente je SVG-Dokument.</summary>
    public int MaxPathSegments { get; init; } = 200_000;
}

/// <summary>
/// Alpha-Zustand (Fuell- und Konturdeckkraft) unter einem Ressourcennamen.
/// </summary>
internal sealed record SvgAlphaState(string ResourceName, double FillAlpha, double StrokeAlpha);

/// <summary>
/// Bild-Ressource unter einem Ressourcennamen.
/// </summary>
internal sealed record SvgImageResource(string ResourceName, byte[] Bytes);

/// <summary>
/// Ein im SVG-Quelltext gefundenes <c>&lt;foreignObject&gt;</c> samt seinem
/// Rechteck.
/// </summary>
/// <param name="Element">SVG-Element des foreignObject-Knotens.</param>
/// <param name="X0">Linke Ecke des Rechtecks.</param>
/// <param name="Y0">Untere Ecke des Rechtecks.</param>
/// <param name="X1">Rechte Ecke des Rechtecks.</param>
/// <param name="Y1">Obere Ecke des Rechtecks.</param>
internal sealed record SvgForeignObjectRegion(
    AlnoTo.Layout.Svg.SvgElement Element,
    double X0,
    double Y0,
    double X1,
    double Y1);

/// <summary>
/// Einzubettende Schrift der SVG-Grafik.
/// </summary>
/// <param name="ResourceName">Ressourcenschluessel.</param>
/// <param name="Bytes">Rohdaten der Schrift.</param>
/// <param name="GlyphToText">
/// Optionale Zuordnung von Glyphen-ID zu Text.
/// </param>
internal sealed record SvgEmbeddedFont(
    string ResourceName,
    byte[] Bytes,
    IReadOnlyDictionary<int, string>? GlyphToText = null);
