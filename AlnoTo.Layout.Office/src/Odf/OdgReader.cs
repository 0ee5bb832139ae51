/*
 * Converts an OpenDocument drawing package, given as bytes, into a LayoutDocument of pages and
 * frames plus an ordered list of distinct warnings. Read copies the input and turns parse failures
 * into InvalidDataException, and ReadCore opens the zip, loads the required content part and the
 * optional styles part, then drives one OdgAssembler. The assembler first indexes styles,
 * master-page sizes and layer states, then walks each draw:page, dispatching every child element
 * by name to a builder that computes a box, flips it into bottom-up page coordinates, copies fill
 * and stroke from the style chain and may add a text frame on top. Layer bindings collected during
 * the walk are applied only after all pages exist, and fixed caps on entry size, pages, shapes,
 * group depth and path points bound the work.
 */
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;

namespace AlnoTo.Layout.Office.Odf;

/// <summary>
/// Reads an OpenDocument Graphics file (.odg) into the layout object model.
/// </summary>
public static class OdgReader
{
    /// <summary>
    /// Namespace URIs used to build every XName lookup; an element or attribute in any other
    /// namespace URI is not matched.
    /// </summary>
    private const string OfficeNamespace = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private const string TextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string DrawingNamespace = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private const string StyleNamespace = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private const string FoNamespace = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private const string SvgNamespace = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private const string TableNamespace = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string XLinkNamespace = "http://www.w3.org/1999/xlink";
    /// <summary>
    /// 64 MiB (67,108,864). Used as the uncompressed-length limit for XML parts and image entries
    /// and as the XmlReader character limit.
    /// </summary>
    private const long MaxContentCharacters = 64L * 1024L * 1024L;
    /// <summary>
    /// Checked against shapeCount, which is never reset and is shared by all pages and nested
    /// groups, so the cap bounds the element count of the whole document.
    /// </summary>
    private const int MaxShapesPerPart = 100_000;
    /// <summary>
    /// A group found at this depth or deeper is dropped with a warning; page children start at
    /// depth 0.
    /// </summary>
    private const int MaxGroupDepth = 32;
    /// <summary>
    /// Caps both the points kept for a polyline or polygon and the segment count SvgPathParser is
    /// asked to produce.
    /// </summary>
    private const int MaxPathSegments = 100_000;
    /// <summary>
    /// Once this many pages exist, the page loop warns and stops; later draw:page elements are
    /// ignored.
    /// </summary>
    private const int MaxPages = 2000;

    /// <summary>Parses an .odg package. The optional callback turns embedded SVG images into frames.</summary>
    public static OdgReadResult Read(ReadOnlyMemory<byte> bytes, Func<ReadOnlyMemory<byte>, ISvgRahmen>? svgRahmen = null)
    {
        try
        {
            // ToArray copies the bytes, so the zip reads from its own array whatever the caller
            // later does with its memory.
            return ReadCore(bytes.ToArray(), svgRahmen);
        }
        // Everything a malformed package can raise becomes InvalidDataException;
        // programmer errors are not caught and surface unchanged.
        catch (Exception ex) when (ex is System.Xml.XmlException or System.IO.IOException
            or ArgumentException or InvalidOperationException or FormatException
            or OverflowException or NotSupportedException or IndexOutOfRangeException)
        {
            // The original message is appended to the fixed prefix and the original exception kept
            // as the inner exception.
            throw new InvalidDataException(OdfSafeProps.InvalidPackage + ex.Message, ex);
        }
    }

    // -- package / part loading ---------------------------------------------

    private static OdgReadResult ReadCore(byte[] data, Func<ReadOnlyMemory<byte>, ISvgRahmen>? svgRahmen)
    {
        // Disposing the archive at the end of ReadCore means every entry, images included, must be
        // read during the page walk; ImageContent copies image bytes out eagerly for that reason.
        using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
        // LoadXml returns null for a missing entry, which makes the content part mandatory here.
        var content = LoadXml(zip, OdfSafeProps.ContentXmlEntry)
            ?? throw new InvalidDataException(OdfSafeProps.NoContentXml);
        // May be null; each Resolve method returns early on a null document.
        var styles = LoadXml(zip, OdfSafeProps.StylesXmlEntry);

        // Styles are indexed from the styles part first and the content part second, so a content
        // style with the same family and name overwrites the earlier entry.
        var parts = new OdgAssembler(zip, svgRahmen);
        parts.ResolveStyles(styles);
        parts.ResolveStyles(content);
        // Page sizes and layer states are read only from the styles part.
        parts.ResolvePageSizes(styles);
        parts.ResolveLayers(styles);

        // Both the body and the drawing element must exist; a missing one throws
        // InvalidDataException before any page is built.
        var drawPage = content.Root?.Element(Ns(OfficeNamespace, OdfSafeProps.Body))
            ?.Element(Ns(OfficeNamespace, OdfSafeProps.Drawing))
            ?? throw new InvalidDataException(OdfSafeProps.NoDrawingBody);

        var document = new LayoutDocument();
        // Only direct draw:page children of the drawing element are read, in document order.
        foreach (var drawPageElement in drawPage.Elements(Ns(DrawingNamespace, OdfSafeProps.Page)))
        {
            // A crafted package must not be able to exhaust memory with thousands of pages
            if (document.Pages.Count >= MaxPages)
            {
                // Warn de-duplicates, so this message appears once however the loop is reached.
                parts.Warn($"{OdfSafeProps.Prefix}{MaxPages}{OdfSafeProps.PageContentSuffix}");
                break;
            }

            // A page without a master-page name, or naming a master that had no valid layout, gets
            // PageSize.A4.
            var pageSize = parts.ResolvePageSize(GetAttribute(drawPageElement, DrawingNamespace, OdfSafeProps.MasterPageName));
            var dtpPage = document.AddPage(pageSize);

            // The page height is passed down so each builder can flip ODF's top-down y into the
            // layout's bottom-up Y.
            foreach (var obj in parts.ToLayoutObjects(drawPageElement, pageSize.HeightPoints, groupDepth: 0))
            {
                dtpPage.Add(obj);
            }
        }

        // A page with no shapes still counts, so this only throws when no draw:page element was
        // present.
        if (document.Pages.Count == 0)
        {
            throw new InvalidDataException(OdfSafeProps.NoRenderablePages);
        }

        // Runs after the walk because pendingLayers is filled while shapes are built; layers are
        // created only for names actually used.
        parts.SynchronizeDocumentLayers(document);
        return new OdgReadResult(document, parts.Warnings);
    }

    /// <summary>Namespaced element name.</summary>
    private static XName Ns(string ns, string localName) => XName.Get(localName, ns);

    /// <summary>Namespaced attribute value, or null.</summary>
    private static string? GetAttribute(XElement element, string ns, string localName)
        => element.Attribute(Ns(ns, localName))?.Value;

    /// <summary>Loads a well-known XML part, or null when the archive has no such entry.</summary>
    private static XDocument? LoadXml(ZipArchive zip, string entryName)
    {
        // A missing entry yields null rather than an exception, leaving the caller to decide
        // whether the part is required.
        var entry = zip.GetEntry(entryName);
        if (entry is null) return null;
        // The declared uncompressed length is checked before opening, so an oversized part is
        // rejected without decompressing it.
        if (entry.Length > MaxContentCharacters)
        {
            throw new InvalidDataException(entryName + OdfSafeProps.EntryTooLargeSuffix);
        }

        // A DOCTYPE makes the reader throw XmlException, which Read maps to InvalidDataException;
        // with no resolver, nothing outside the stream is fetched, and the character cap is
        // enforced again while parsing.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxContentCharacters
        };
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }

    // -- lengths and numbers ---------------------------------------------------

    /// <summary>
    /// Parses an ODF &lt;number&gt;&lt;unit&gt; length ("2.1cm", "6pt", "1in") into points.
    /// Returns null when the string is not a length at all. A bare number without a unit is
    /// treated as points.
    /// </summary>
    public static double? Length(string? value)
    {
        // Null, empty or whitespace-only input is not a length.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // Scans backwards over trailing letters to find where the unit begins; for "2.1cm"
        // unitStart ends at 3, giving number "2.1" and unit "cm".
        var unitStart = text.Length;
        while (unitStart > 0 && char.IsLetter(text[unitStart - 1])) unitStart--;

        var numberText = text[..unitStart];
        // The unit is lowercased, so "CM" and "cm" are equal; a value like "50%" has no trailing
        // letters, keeps "%" in the number text and fails to parse.
        var unit = text[unitStart..].ToLowerInvariant();
        // NumberStyles.Float allows surrounding whitespace and an exponent, so "12 pt" parses as
        // 12 and "1e3pt" as 1000; NaN and infinities are rejected.
        if (!double.TryParse(numberText, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
        {
            return null;
        }

        // Worked example: "2.1cm" gives 2.1 × 72 / 2.54 ≈ 59.53 pt, and "1in" gives 72 pt; an
        // unknown unit yields null.
        var factor = unit switch
        {
            "pt" or "" => 1.0,
            "cm" => 72.0 / 2.54,
            "mm" => 72.0 / 25.4,
            "in" or OdfSafeProps.InchUnit => 72.0,
            "pc" => 12.0,
            "px" => 0.75,
            _ => (double?)null
        };
        if (factor is null) return null;

        var points = number * factor.Value;
        // Negative lengths are allowed, but any result whose magnitude reaches 10,000,000 pt is
        // treated as not a length.
        return Math.Abs(points) < 10_000_000d ? points : null;
    }

    private static double? Number(string? value)
    {
        // A null value makes TryParse fail, so null, blank, unparseable and non-finite input all
        // give null.
        return double.TryParse(value?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
            && double.IsFinite(number) ? number : null;
    }

    /// <summary>"#rrggbb" -> normalised RGB, or null when the string is not a hex colour.</summary>
    private static double[]? HexColour(string? value)
    {
        // Exactly seven characters starting with '#' are required, so three-digit forms give null.
        if (value is not { Length: 7 } || value[0] != '#'
            || !int.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb))
        {
            return null;
        }
        // Each byte is scaled to 0..1; "#3366FF" gives [0.2, 0.4, 1.0].
        return [((rgb >> 16) & 0xff) / 255.0, ((rgb >> 8) & 0xff) / 255.0, (rgb & 0xff) / 255.0];
    }

    /// <summary>"40%" -> 0.4, otherwise null.</summary>
    private static double? Percentage(string? value)
    {
        // Only values ending in '%' are considered.
        if (value is null || !value.EndsWith('%')) return null;
        // The number is trimmed and clamped, so "150%" gives 1 and "-5%" gives 0.
        return Number(value[..^1]) is { } number ? Math.Clamp(number / 100.0, 0, 1) : null;
    }

    /// <summary>
    /// Shapes on these layers are still added to the page; only their layer binding is skipped in
    /// ToLayoutObjects.
    /// </summary>
    private static readonly HashSet<string> NonRenderableImageLayers = new(StringComparer.Ordinal)
    {
        OdfInternalAttributes.CacheLayer,
        OdfAppanMarkers.BackgroundLayer,
        OdfAppanMarkers.BackgroundObjectsLayer,
        OdfAppanMarkers.ControlsLayer,
        OdfAppanMarkers.MeasurementsLayer
    };

    /// <summary>
    /// Holds all per-document state for one ReadCore call: the style index, page sizes, layer
    /// states, warnings, the running shape count and deferred layer bindings. It keeps the open
    /// archive so images can be read during the walk.
    /// </summary>
    private sealed class OdgAssembler(ZipArchive package, Func<ReadOnlyMemory<byte>, ISvgRahmen>? svgRahmen)
    {
        private readonly ZipArchive package = package;
        private readonly Func<ReadOnlyMemory<byte>, ISvgRahmen>? svgRahmen = svgRahmen;
        // family:name -> style element
        private readonly Dictionary<string, XElement> graphicStyles = new(StringComparer.Ordinal);
        // family -> default style element
        private readonly Dictionary<string, XElement> defaultStyles = new(StringComparer.Ordinal);
        /// <summary>
        /// Master-page name to page size, filled by ResolvePageSizes.
        /// </summary>
        private readonly Dictionary<string, PageSize> pageSizes = new(StringComparer.Ordinal);
        // layer name -> [visible, printable, locked]
        private readonly Dictionary<string, (bool Visible, bool Printable, bool Locked)> layerStates = new(StringComparer.Ordinal);
        /// <summary>
        /// Warnings in first-seen order; seenWarnings blocks duplicates.
        /// </summary>
        private readonly List<string> warnings = [];
        private readonly HashSet<string> seenWarnings = new(StringComparer.Ordinal);
        /// <summary>
        /// Incremented for every child element visited at any depth; never reset.
        /// </summary>
        private int shapeCount;
        // (object, layer name) pairs to bind once layers are known
        private readonly List<(LayoutObject Shape, string Layer)> pendingLayers = [];

        /// <summary>
        /// Exposes the live list, which ReadCore hands to the result once the walk has finished.
        /// </summary>
        public IReadOnlyList<string> Warnings => this.warnings;

        public void Warn(string message)
        {
            // HashSet.Add returns false for a message already seen, so each distinct text is kept
            // once, in first-seen order.
            if (this.seenWarnings.Add(message)) this.warnings.Add(message);
        }

        // -- style index --

        public void ResolveStyles(XDocument? document)
        {
            var root = document?.Root;
            // A missing part, or a document with no root, adds nothing.
            if (root is null) return;

            // Descendants finds named styles anywhere in the part, whatever container they sit in.
            foreach (var style in root.Descendants(Ns(StyleNamespace, OdfSafeProps.Style)))
            {
                var name = GetAttribute(style, StyleNamespace, OdfSafeProps.NameAttr);
                // Styles without a non-empty name cannot be referenced and are skipped.
                if (name is not { Length: > 0 }) continue;
                // Key is family, separator, then name; a style without a family is keyed under the
                // empty family. A later duplicate overwrites an earlier one.
                this.graphicStyles[(GetAttribute(style, StyleNamespace, OdfSafeProps.Family) ?? string.Empty)
                    + OdfSafeProps.StyleKeySeparator + name] = style;
            }

            foreach (var defaultStyle in root.Descendants(Ns(StyleNamespace, OdfSafeProps.DefaultStyle)))
            {
                // One default per family; when several exist the last one read wins.
                this.defaultStyles[GetAttribute(defaultStyle, StyleNamespace, OdfSafeProps.Family) ?? string.Empty] = defaultStyle;
            }
        }

        /// <summary>
        /// Looks a property up along the parent-style chain of a named style, falling back to
        /// the family's default style.
        /// </summary>
        private string? StyleProperty(string family, string? styleName, string propertiesElement, string ns, string attribute)
        {
            // Walks at most 16 styles up the parent chain, which also ends a chain whose parents
            // refer back to each other.
            var current = styleName;
            // A null styleName skips the loop, so the lookup goes straight to the family default.
            for (var depth = 0; depth < 16 && current is not null; depth++)
            {
                // A name missing from the index ends the walk and falls through to the default
                // style.
                if (!this.graphicStyles.TryGetValue(family + OdfSafeProps.StyleKeySeparator + current, out var style)) break;
                // Only the given properties child element is examined; the first style in the
                // chain that carries the attribute wins.
                var value = style.Element(Ns(StyleNamespace, propertiesElement))?.Attribute(Ns(ns, attribute))?.Value;
                if (value is not null) return value;
                current = GetAttribute(style, StyleNamespace, OdfSafeProps.ParentStyleName);
            }

            // The family default is consulted only after the whole chain yielded nothing.
            return this.defaultStyles.TryGetValue(family, out var defaultStyle)
                ? defaultStyle.Element(Ns(StyleNamespace, propertiesElement))?.Attribute(Ns(ns, attribute))?.Value
                : null;
        }

        /// <summary>A graphic property of a shape's drawing style, or of its presentation style.</summary>
        private string? GraphicStyleProperty(XElement element, string ns, string attribute)
        {
            // A drawing style name takes priority; the presentation style is consulted only when
            // no drawing style is named.
            var styleName = GetAttribute(element, DrawingNamespace, OdfSafeProps.StyleName);
            if (styleName is null)
            {
                var presentationStyle = GetAttribute(element, OdfSafeProps.PresentationNamespace, OdfSafeProps.StyleName);
                if (presentationStyle is not null)
                {
                    // The presentation family's result is returned even when null, so
                    // graphic-family defaults are not consulted for such shapes.
                    return this.StyleProperty(OdfSafeProps.PresentationFamily, presentationStyle, OdfSafeProps.GraphicProperties, ns, attribute);
                }
            }
            // With no style names at all, this reads the graphic family's default style.
            return this.StyleProperty(OdfSafeProps.GraphicFamily, styleName, OdfSafeProps.GraphicProperties, ns, attribute);
        }

        /// <summary>
        /// Copies style properties into a frame. For line-only shapes the fill is left alone
        /// and a stroke is always drawn, black when no colour is given.
        /// </summary>
        private void ApplyFillAndLine(XElement element, ShapeFrame shape, bool lineOnly)
        {
            // Both fill values are read first; only the switch below decides how they combine.
            var fillType = this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.Fill);
            var fillColor = HexColour(this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.FillColor));
            if (!lineOnly)
            {
                // Case order matters: the guarded null case must come before "null or Solid",
                // otherwise a shape with no fill settings would get the fixed default colour.
                switch (fillType)
                {
                    // An explicit "none" removes the fill even if a colour is present.
                    case OdfSafeProps.None:
                        shape.FillColor = null;
                        break;
                    // No fill type and no colour: nothing to paint.
                    case null when fillColor is null:
                        shape.FillColor = null;
                        break;
                    // A colour without a fill type still fills, so fill-color "#ff0000" alone
                    // gives red; solid without a colour uses the fixed default RGB.
                    case null or OdfSafeProps.Solid:
                        shape.FillColor = fillColor ?? [0.447, 0.624, 0.812];
                        break;
                    // The fill colour is used as is and may be null, and the warning names the
                    // fill type.
                    case OdfSafeProps.Gradient or OdfSafeProps.Hatch or OdfSafeProps.Bitmap:
                        // Only the plain fill colour is kept for these fill types.
                        shape.FillColor = fillColor;
                        this.Warn(OdfSafeProps.FillApproximationPrefix + fillType + OdfSafeProps.FillApproximationSuffix);
                        break;
                    // Unrecognised fill types leave the shape unfilled.
                    default:
                        shape.FillColor = null;
                        break;
                }
            }

            // Stroke settings resolve through the same style chain as the fill.
            var strokeType = this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.Stroke);
            var strokeColor = HexColour(this.GraphicStyleProperty(element, SvgNamespace, OdfSafeProps.StrokeColor));
            // An explicit "none" clears the stroke.
            if (strokeType == OdfSafeProps.None) shape.StrokeColor = null;
            else if (strokeType is OdfSafeProps.Solid or OdfSafeProps.Dash || strokeColor is not null || lineOnly)
            {
                // Solid or dash, any given colour, or line-only mode all produce a stroke, black
                // when no colour parses. In any other case StrokeColor keeps whatever value the
                // frame already had.
                shape.StrokeColor = strokeColor ?? [0, 0, 0];
                if (strokeType == OdfSafeProps.Dash) this.Warn(OdfSafeProps.DashApproximated);
            }
            // An unparseable width leaves LineWidth untouched; zero or negative widths become 0.5
            // pt.
            if (Length(this.GraphicStyleProperty(element, SvgNamespace, OdfSafeProps.StrokeWidth)) is { } lineWidth)
                shape.LineWidth = lineWidth > 0 ? lineWidth : 0.5;
            // The drawing opacity property drives fill opacity only; stroke opacity comes from its
            // own property below.
            if (Percentage(this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.Opacity)) is { } fillOpacity) shape.FillOpacity = fillOpacity;
            if (Percentage(this.GraphicStyleProperty(element, SvgNamespace, OdfSafeProps.StrokeOpacity)) is { } strokeOpacity) shape.StrokeOpacity = strokeOpacity;
            // Even-odd is only ever switched on here, never reset to false.
            if (this.GraphicStyleProperty(element, SvgNamespace, OdfSafeProps.FillRule) == OdfSafeProps.EvenOdd) shape.EvenOdd = true;
            // Shadow settings produce warnings only; nothing is drawn for them.
            if (this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.Shadow) == OdfSafeProps.Visible) this.Warn(OdfAppanMarkers.ShadowNotRendered);
            if (this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.ShadowOffsetX) is not null
                || this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.ShadowOffsetY) is not null)
            {
                this.Warn(OdfAppanMarkers.ShadowOffsetNotRendered);
            }
        }

        // -- page sizes and layout layers --

        public void ResolvePageSizes(XDocument? document)
        {
            var root = document?.Root;
            if (root is null) return;

            // Two passes: page layouts are sized by name first, then master pages are mapped onto
            // those layout sizes.
            var layoutSizes = new Dictionary<string, PageSize>(StringComparer.Ordinal);
            foreach (var layout in root.Descendants(Ns(StyleNamespace, OdfSafeProps.PageLayout)))
            {
                var properties = layout.Element(Ns(StyleNamespace, OdfSafeProps.PageLayoutProperties));
                var name = GetAttribute(layout, StyleNamespace, OdfSafeProps.NameAttr);
                if (name is null) continue;
                // Both page width and height must parse and lie strictly between 1 and 14400 pt;
                // otherwise the layout is ignored. For 21cm × 29.7cm this gives about 595.28 ×
                // 841.89 pt.
                if (Length(properties is null ? null : GetAttribute(properties, FoNamespace, OdfSafeProps.PageWidth)) is { } width
                    && Length(properties is null ? null : GetAttribute(properties, FoNamespace, OdfSafeProps.PageHeight)) is { } height
                    && width > 1 && width < 14400
                    && height > 1 && height < 14400)
                {
                    layoutSizes[name] = new PageSize(width, height);
                }
            }

            // Master pages get a size only through a valid layout, so a master naming an unknown
            // or rejected layout is left out and its pages fall back to A4.
            foreach (var masterPage in root.Descendants(Ns(StyleNamespace, OdfSafeProps.MasterPage)))
            {
                var name = GetAttribute(masterPage, StyleNamespace, OdfSafeProps.NameAttr);
                if (name is null) continue;
                var layoutName = GetAttribute(masterPage, StyleNamespace, OdfSafeProps.PageLayoutName);
                if (layoutName is not null && layoutSizes.TryGetValue(layoutName, out var size)) this.pageSizes[name] = size;
            }
        }

        public PageSize ResolvePageSize(string? masterPageName)
        {
            // Null or unknown names fall back to A4.
            return masterPageName is not null && this.pageSizes.TryGetValue(masterPageName, out var size)
                ? size
                : PageSize.A4;
        }

        public void ResolveLayers(XDocument? document)
        {
            var root = document?.Root;
            if (root is null) return;

            foreach (var layer in root.Descendants(Ns(DrawingNamespace, OdfSafeProps.Layer)))
            {
                var name = GetAttribute(layer, DrawingNamespace, OdfSafeProps.NameAttr);
                if (name is not { Length: > 0 }) continue;

                // A layer without a display attribute is treated as always displayed.
                var display = GetAttribute(layer, DrawingNamespace, OdfSafeProps.Display)
                    ?? OdfSafeProps.DisplayAlways;
                // Visible for "always" or screen display, printable for "always" or printer
                // display; any other value makes it neither. Locked only when the protected
                // attribute equals the true constant.
                this.layerStates[name] = (
                    display is OdfSafeProps.DisplayAlways or OdfSafeProps.DisplayScreen,
                    display is OdfSafeProps.DisplayAlways or OdfSafeProps.DisplayPrinter,
                    GetAttribute(layer, DrawingNamespace, OdfSafeProps.Protected) == OdfSafeProps.True);
            }
        }

        public void SynchronizeDocumentLayers(LayoutDocument document)
        {
            // Each deferred pair adds the layer name to one shape; layers defined in the styles
            // part but used by no shape are never created.
            foreach (var (shape, layerName) in this.pendingLayers)
            {
                if (document.FindLayer(layerName) is null)
                {
                    // A layer is created on first use only. A name missing from layerStates is
                    // created visible, and its printable and locked flags keep the Layer's own
                    // defaults.
                    var layer = document.AddLayer(layerName,
                        !this.layerStates.TryGetValue(layerName, out var state) || state.Visible);
                    if (this.layerStates.TryGetValue(layerName, out state))
                    {
                        layer.Printable = state.Printable;
                        layer.Locked = state.Locked;
                    }
                }
                // Binding happens even when the layer already existed, so every pair results in
                // one name added to its shape.
                shape.LayerNames.Add(layerName);
            }
        }

        // -- the draw:page walk --

        public List<LayoutObject> ToLayoutObjects(XElement container, double pageHeight, int groupDepth)
        {
            // Returns shapes in document order; group results come back as a single ObjectGroup.
            var result = new List<LayoutObject>();
            foreach (var child in container.Elements())
            {
                // Incremented before dispatch, so non-drawing elements and group elements
                // themselves count too. After the cap, each later container also stops at its
                // first child because the counter stays above it.
                if (++this.shapeCount > MaxShapesPerPart)
                {
                    Warn($"{OdfSafeProps.Prefix}{MaxShapesPerPart}{OdfSafeProps.ShapeLimitSuffix}");
                    break;
                }

                // The try covers both dispatch and layer binding, so a failure in one child never
                // removes siblings already added.
                try
                {
                    foreach (var stored in DispatchShape(child, pageHeight, groupDepth))
                    {
                        // The layer attribute is read from the child element, so for a group the
                        // binding goes on the ObjectGroup; inner shapes are bound only through
                        // their own attributes during recursion.
                        var layer = GetAttribute(child, DrawingNamespace, OdfSafeProps.Layer);
                        if (layer is { Length: > 0 } && !NonRenderableImageLayers.Contains(layer))
                        {
                            // Binding is deferred because the document's layers do not exist until
                            // SynchronizeDocumentLayers runs.
                            this.pendingLayers.Add((stored, layer));
                        }
                        result.Add(stored);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                    or InvalidDataException or NotSupportedException
                    or FormatException or OverflowException)
                {
                    // One malformed shape is skipped with a warning; the rest of the page is kept.
                    this.Warn($"{OdfSafeProps.SkipShapePrefix}{child.Name.LocalName}{OdfSafeProps.SkipShapeSuffix}{ex.Message}");
                }
            }
            // A child whose exception type is not in the filter propagates to Read, where an
            // IOException or XmlException, for example, aborts the whole read.
            return result;
        }

        private IEnumerable<LayoutObject> DispatchShape(XElement element, double pageHeight, int groupDepth)
        {
            // Elements outside the drawing namespace are skipped silently, without a warning,
            // though they still counted toward the shape cap.
            if (element.Name.NamespaceName != DrawingNamespace) return [];

            switch (element.Name.LocalName)
            {
                case OdfSafeProps.Rect:
                    return this.BoxShape(element, ShapeKind.Rectangle, pageHeight);
                case OdfSafeProps.Ellipse:
                case OdfSafeProps.Circle:
                    // Partial kinds such as arcs are drawn as full ellipses, with a warning naming
                    // the kind.
                    var kind = GetAttribute(element, DrawingNamespace, OdfSafeProps.Kind);
                    if (kind is not null && kind != OdfSafeProps.FullKind)
                    {
                        this.Warn(OdfSafeProps.ArcKindPrefix + kind + OdfSafeProps.ArcKindSuffix);
                    }
                    return this.BoxShape(element, ShapeKind.Ellipse, pageHeight);
                case OdfSafeProps.Line:
                case OdfSafeProps.Connector:
                    return this.LineShape(element, pageHeight);
                case OdfSafeProps.Polyline:
                case OdfSafeProps.Polygon:
                    // Polygons are closed and polylines open; the flag also selects line-only
                    // styling.
                    return this.PolylineShape(element, pageHeight, element.Name.LocalName == OdfSafeProps.Polygon);
                case OdfSafeProps.Path:
                    return this.PathShape(element, pageHeight);
                case OdfSafeProps.CustomShape:
                    return this.CustomShape(element, pageHeight);
                case OdfSafeProps.Frame:
                    return this.FrameContent(element, pageHeight);
                case OdfSafeProps.Group:
                    return this.GroupChildren(element, pageHeight, groupDepth);
                default:
                    // Unknown drawing elements produce a warning naming the element and contribute
                    // nothing.
                    this.Warn(OdfSafeProps.UnsupportedShapePrefix + element.Name.LocalName + OdfSafeProps.UnsupportedShapeSuffix);
                    return [];
            }
        }

        /// <summary>
        /// The shape's box from svg:x/y/width/height, or from svg:cx/cy/r for circles given
        /// without a size. Null when width or height is missing or negative.
        /// </summary>
        private static (double X, double Y, double Width, double Height)? Geometry(XElement element)
        {
            // Width and height stay nullable so that a missing size can be told apart from zero.
            var width = Length(GetAttribute(element, SvgNamespace, OdfSafeProps.Width));
            var height = Length(GetAttribute(element, SvgNamespace, OdfSafeProps.Height));
            // A missing or unparseable x or y defaults to 0.
            var x = Length(GetAttribute(element, SvgNamespace, OdfSafeProps.X)).GetValueOrDefault();
            var y = Length(GetAttribute(element, SvgNamespace, OdfSafeProps.Y)).GetValueOrDefault();

            // The centre-and-radius form applies only when neither width nor height is given.
            if (width is null && height is null
                && Length(GetAttribute(element, SvgNamespace, OdfSafeProps.Radius)) is { } radius)
            {
                var centerX = Length(GetAttribute(element, SvgNamespace, OdfSafeProps.CenterX)).GetValueOrDefault();
                var centerY = Length(GetAttribute(element, SvgNamespace, OdfSafeProps.CenterY)).GetValueOrDefault();
                // For cx = cy = 5cm and r = 1cm: x = y ≈ 141.73 − 28.35 = 113.39 pt, with width
                // and height ≈ 56.69 pt.
                return (centerX - radius, centerY - radius, 2 * radius, 2 * radius);
            }

            // Zero-sized boxes are accepted; only missing or negative sizes fail.
            if (width is { } w && height is { } h && w >= 0 && h >= 0)
            {
                return (x, y, w, h);
            }
            return null;
        }

        /// <summary>Positions a frame on the page, applying a draw:transform about its centre.</summary>
        private void PlaceFrame(LayoutObject shape, XElement element, (double X, double Y, double Width, double Height) rect, double pageHeight)
        {
            // Size is never changed by the transform; a scale only causes the warning below.
            shape.FrameSize = new Size(rect.Width, rect.Height);
            // With a transform, the centre of the untransformed box is mapped and the frame is
            // re-centred there, which keeps rotations about the shape's own centre.
            if (OdgTransform.Parse(GetAttribute(element, DrawingNamespace, OdfSafeProps.Transform)) is { } transform)
            {
                var (centerX, centerY) = transform.Apply(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                shape.X = centerX - rect.Width / 2;
                // Y is flipped: the bottom edge sits at pageHeight minus the transformed centre
                // minus half the height.
                shape.Y = pageHeight - centerY - rect.Height / 2;
                shape.Rotation = transform.RotationDegrees;
                // Skew and scale are not reproduced; only the rotation angle is carried over.
                if (transform.HasSkewOrScale)
                {
                    this.Warn(OdfSafeProps.SkewNotRendered);
                }
                return;
            }

            // Without a transform, a box at y = 56.69 pt with height 28.35 pt on an 841.89 pt page
            // gets Y = 841.89 − 56.69 − 28.35 = 756.85.
            shape.X = rect.X;
            shape.Y = pageHeight - rect.Y - rect.Height;
        }

        private IEnumerable<LayoutObject> BoxShape(XElement element, ShapeKind kind, double pageHeight)
        {
            // Shapes without a usable box are skipped with a warning naming the element.
            if (Geometry(element) is not { } geometry)
            {
                this.Warn(OdfSafeProps.NoGeometryPrefix + element.Name.LocalName + OdfSafeProps.NoGeometrySuffix);
                return [];
            }

            var shape = new ShapeFrame(kind);
            this.PlaceFrame(shape, element, geometry, pageHeight);
            this.ApplyFillAndLine(element, shape, false);
            // Rounded corners are reported only; the frame keeps square corners.
            if (GetAttribute(element, DrawingNamespace, OdfSafeProps.CornerRadius) is not null)
            {
                this.Warn(OdfSafeProps.CornerRadiusNotRendered);
            }
            // Must run after PlaceFrame, because the text frame copies the shape's final position
            // and size.
            return this.WithText(shape, element, pageHeight);
        }

        /// <summary>Adds a centred text frame on top of a shape that carries paragraphs.</summary>
        private IEnumerable<LayoutObject> WithText(LayoutObject shape, XElement element, double pageHeight)
        {
            // Only direct text paragraphs with non-empty text trigger a text frame; headings alone
            // do not, although BuildText would include them.
            if (!element.Elements(Ns(TextNamespace, OdfSafeProps.Paragraph)).Any(paragraph => paragraph.Value.Length > 0))
            {
                return [shape];
            }

            // Shape text defaults to centred, but a paragraph style's alignment can override that
            // inside BuildText.
            var text = this.BuildText(element, TextAlignment.Center);
            if (text is null)
            {
                return [shape];
            }

            // The text frame takes the shape's placement, size and rotation so it lies exactly
            // over the shape.
            text.X = shape.X;
            text.Y = shape.Y;
            text.FrameSize = shape.FrameSize;
            text.Rotation = shape.Rotation;
            text.VerticalAlignment = VerticalAlignment.Middle;
            this.Warn(OdfSafeProps.ShapeTextApproximated);
            // The shape comes first and the text second, so the page receives the text after the
            // shape.
            return [shape, text];
        }

        private IEnumerable<LayoutObject> LineShape(XElement element, double pageHeight)
        {
            // All four endpoints must parse as lengths; otherwise the line is skipped with a
            // warning.
            if (Length(GetAttribute(element, SvgNamespace, OdfSafeProps.X1)) is not { } x1
                || Length(GetAttribute(element, SvgNamespace, OdfSafeProps.Y1)) is not { } y1
                || Length(GetAttribute(element, SvgNamespace, OdfSafeProps.X2)) is not { } x2
                || Length(GetAttribute(element, SvgNamespace, OdfSafeProps.Y2)) is not { } y2)
            {
                this.Warn(OdfSafeProps.LineIncompletePrefix + element.Name.LocalName + OdfSafeProps.LineIncompleteSuffix);
                return [];
            }

            // The transform moves each endpoint directly, so rotation becomes part of the
            // coordinates and no Rotation is set.
            if (OdgTransform.Parse(GetAttribute(element, DrawingNamespace, OdfSafeProps.Transform)) is { } transform)
            {
                (x1, y1) = transform.Apply(x1, y1);
                (x2, y2) = transform.Apply(x2, y2);
            }

            // A connector's own path data is ignored with a warning; only its straight endpoints
            // are used.
            if (element.Name.LocalName == OdfSafeProps.Connector
                && GetAttribute(element, SvgNamespace, OdfSafeProps.PathData) is not null)
            {
                this.Warn(OdfSafeProps.ConnectorPathIgnored);
            }

            // The frame starts at the first point with Y flipped, and its size may be negative:
            // (0,0) to (100,50) on an 842 pt page gives X 0, Y 842 and size (100, −50), ending at
            // (100, 792).
            var shape = new ShapeFrame(ShapeKind.Line)
            {
                X = x1,
                Y = pageHeight - y1,
                FrameSize = new Size(x2 - x1, y1 - y2)
            };
            // Line-only mode forces a stroke and leaves the fill untouched.
            this.ApplyFillAndLine(element, shape, true);
            return [shape];
        }

        /// <summary>viewBox "minX minY width height" -> offset and scale onto the given box; identity when malformed.</summary>
        private static (double MinX, double MinY, double ScaleX, double ScaleY) ViewBox(XElement element, double width, double height)
        {
            // Tokens may be separated by spaces, commas or both.
            var tokens = (GetAttribute(element, SvgNamespace, OdfSafeProps.ViewBox) ?? string.Empty)
                .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 4 && Number(tokens[0]) is { } x && Number(tokens[1]) is { } y
                && Number(tokens[2]) is { } boxWidth && Number(tokens[3]) is { } boxHeight
                && boxWidth > 0 && boxHeight > 0)
            {
                // Scale maps viewBox units onto the box; viewBox "0 0 1000 500" on a 200 × 100 pt
                // box gives 0.2 in both directions.
                return (x, y, width / boxWidth, height / boxHeight);
            }
            // Malformed or non-positive boxes fall back to identity, so coordinates are taken as
            // points relative to the frame.
            return (0, 0, 1, 1);
        }

        private IEnumerable<LayoutObject> PolylineShape(XElement element, double pageHeight, bool closed)
        {
            if (Geometry(element) is not { } geometry)
            {
                this.Warn(OdfSafeProps.NoGeometryPrefix + element.Name.LocalName + OdfSafeProps.NoGeometrySuffix);
                return [];
            }

            // Polyline coordinates are converted into frame-local points, not page coordinates.
            var (minX, minY, scaleX, scaleY) = ViewBox(element, geometry.Width, geometry.Height);
            var points = new List<(double, double)>();
            // Points are separated by whitespace, and each point is an "x,y" pair.
            foreach (var pair in (GetAttribute(element, DrawingNamespace, OdfSafeProps.Points) ?? string.Empty)
                .Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
            {
                // At the cap, the remaining points are dropped and a single warning is kept.
                if (points.Count >= MaxPathSegments)
                {
                    this.Warn(OdfSafeProps.PointLimitReached);
                    break;
                }

                var coordinates = pair.Split(',');
                // Malformed pairs are skipped silently; only the total count is checked below.
                if (coordinates.Length == 2 && Number(coordinates[0]) is { } x && Number(coordinates[1]) is { } y)
                {
                    // Y is flipped inside the box; with the 0.2 scale above, point (500, 250) maps
                    // to (100, 100 − 50) = (100, 50).
                    points.Add(((x - minX) * scaleX, geometry.Height - (y - minY) * scaleY));
                }
            }

            // Fewer than two valid points cannot form a line, so the shape is skipped with a
            // warning.
            if (points.Count < 2)
            {
                this.Warn(OdfSafeProps.NoGeometryPrefix + element.Name.LocalName + OdfSafeProps.TooFewPointsSuffix);
                return [];
            }

            var shape = new ShapeFrame(ShapeKind.Polygon) { Points = points, Closed = closed };
            this.PlaceFrame(shape, element, geometry, pageHeight);
            // Open polylines are styled as line-only, which forces a stroke.
            this.ApplyFillAndLine(element, shape, !closed);
            if (!closed)
            {
                // Line-only mode leaves FillColor as it was, so an open polyline's fill has to be
                // cleared explicitly.
                shape.FillColor = null;
            }
            return this.WithText(shape, element, pageHeight);
        }

        private IEnumerable<LayoutObject> PathShape(XElement element, double pageHeight)
        {
            if (Geometry(element) is not { } geometry)
            {
                this.Warn(OdfSafeProps.PathNoGeometry);
                return [];
            }

            var (minX, minY, scaleX, scaleY) = ViewBox(element, geometry.Width, geometry.Height);
            // Same mapping as for polylines: viewBox offset and scale, then a y flip inside the
            // box height.
            double MapX(double x) => (x - minX) * scaleX;
            double MapY(double y) => geometry.Height - (y - minY) * scaleY;

            var segments = new List<ShapePathSegment>();
            // Missing path data is passed on as null; the parser stops at the segment cap.
            foreach (var segment in SvgPathParser.Parse(GetAttribute(element, SvgNamespace, OdfSafeProps.PathData), MaxPathSegments))
            {
                // MoveTo, LineTo and CurveTo are mapped point by point; any other segment kind
                // becomes a Close with zero coordinates.
                segments.Add(segment.Kind switch
                {
                    SvgSegmentKind.MoveTo => new ShapePathSegment(ShapePathOperation.MoveTo, MapX(segment.X), MapY(segment.Y), 0, 0, 0, 0),
                    SvgSegmentKind.LineTo => new ShapePathSegment(ShapePathOperation.LineTo, MapX(segment.X), MapY(segment.Y), 0, 0, 0, 0),
                    SvgSegmentKind.CurveTo => ShapePathSegment.Curve(
                        MapX(segment.X1), MapY(segment.Y1),
                        MapX(segment.X2), MapY(segment.Y2),
                        MapX(segment.X), MapY(segment.Y)),
                    _ => new ShapePathSegment(ShapePathOperation.Close, 0, 0, 0, 0, 0, 0)
                });
            }

            // A path that yields no segments is skipped with a warning.
            if (segments.Count == 0)
            {
                this.Warn(OdfSafeProps.PathEmpty);
                return [];
            }

            var shape = new ShapeFrame(ShapeKind.Path) { PathSegments = segments };
            this.PlaceFrame(shape, element, geometry, pageHeight);
            // A path counts as open only when no segment closes it.
            var open = segments.All(segment => segment.Operation != ShapePathOperation.Close);
            // Open paths are treated as line-only unless their style chain names a fill type, so
            // an open path with an explicit fill still gets filled.
            this.ApplyFillAndLine(element, shape,
                open && this.GraphicStyleProperty(element, DrawingNamespace, OdfSafeProps.Fill) is null);
            return this.WithText(shape, element, pageHeight);
        }

        private IEnumerable<LayoutObject> CustomShape(XElement element, double pageHeight)
        {
            if (Geometry(element) is not { } geometry)
            {
                this.Warn(OdfSafeProps.CustomNoGeometry);
                return [];
            }

            // Without enhanced geometry the shape is handled as the plain rectangle type; enhanced
            // geometry without a type becomes the non-primitive type.
            var enhancedGeometry = element.Element(Ns(DrawingNamespace, OdfSafeProps.EnhancedGeometry));
            var type = enhancedGeometry is null
                ? OdfSafeProps.CustomRectangle
                : GetAttribute(enhancedGeometry, DrawingNamespace, OdfSafeProps.Type) ?? OdfSafeProps.NonPrimitive;

            // Ellipse and circle types become ellipses; every other type, known or not, is drawn
            // as a rectangle.
            var kind = type switch
            {
                OdfSafeProps.CustomRectangle or OdfSafeProps.CustomRoundRectangle
                    or OdfSafeProps.CustomRect or OdfSafeProps.CustomRoundRect => ShapeKind.Rectangle,
                OdfSafeProps.Ellipse or OdfSafeProps.Circle => ShapeKind.Ellipse,
                _ => ShapeKind.Rectangle
            };
            // Only the plain rectangle, ellipse and circle types count as exact; rounded
            // rectangles and all other types are approximated and warned about, naming the type
            // and the substitute.
            var exact = type is OdfSafeProps.CustomRectangle or OdfSafeProps.CustomRect
                or OdfSafeProps.Ellipse or OdfSafeProps.Circle;
            if (!exact)
            {
                this.Warn($"{OdfSafeProps.CustomShapePrefix}{type}{OdfSafeProps.CustomShapeMiddle}"
                    + $"{(kind == ShapeKind.Ellipse ? OdfSafeProps.EllipseWord : OdfSafeProps.RectangleWord)}{OdfSafeProps.CustomShapeTail}"
                    + OdfSafeProps.CustomShapeSuffix);
            }

            // The enhanced geometry's own outline is not used; the frame is the shape's plain box.
            var shape = new ShapeFrame(kind);
            this.PlaceFrame(shape, element, geometry, pageHeight);
            this.ApplyFillAndLine(element, shape, false);
            return this.WithText(shape, element, pageHeight);
        }

        /// <summary>A draw:frame holds a text box, a table or an image.</summary>
        private IEnumerable<LayoutObject> FrameContent(XElement element, double pageHeight)
        {
            // Frames need a box like other shapes; without one, the frame and its content are
            // skipped with a warning.
            if (Geometry(element) is not { } geometry)
            {
                this.Warn(OdfSafeProps.FrameNoGeometry);
                return [];
            }

            // Content precedence is text box, then table, then image; only the first matching
            // child of each kind is read.
            var textBox = element.Element(Ns(DrawingNamespace, OdfSafeProps.TextBox));
            if (textBox is not null)
            {
                var text = this.BuildText(textBox, TextAlignment.Left);
                // A text box without paragraphs or headings yields nothing and no warning.
                if (text is null)
                {
                    return [];
                }
                // Placement is applied after the text is built because BuildText creates a new,
                // unpositioned frame.
                this.PlaceFrame(text, element, geometry, pageHeight);
                return [text];
            }

            var table = element.Element(Ns(TableNamespace, OdfSafeProps.Table));
            if (table is not null)
            {
                // The table is placed from the draw:frame's box, not from any size the table
                // itself declares.
                return this.TableContent(element, table, geometry, pageHeight);
            }

            var image = element.Element(Ns(DrawingNamespace, OdfSafeProps.Image));
            if (image is not null)
            {
                return this.ImageContent(element, image, geometry, pageHeight);
            }

            // The warning names the frame's first child element, or a placeholder for an empty
            // frame.
            this.Warn(OdfSafeProps.UnsupportedFramePrefix
                + (element.Elements().FirstOrDefault()?.Name.LocalName ?? OdfSafeProps.EmptyFrame)
                + OdfSafeProps.UnsupportedFrameSuffix);
            return [];
        }

        private IEnumerable<LayoutObject> TableContent(XElement frame, XElement table,
            (double X, double Y, double Width, double Height) rect, double pageHeight)
        {
            var widths = new List<double?>();
            foreach (var column in table.Elements(Ns(TableNamespace, OdfSafeProps.TableColumn)))
            {
                // The repeat count is clamped to 1..256, and the cast truncates a fraction, so
                // "2.7" repeats twice.
                var repeat = (int)Math.Clamp(
                    Number(GetAttribute(column, TableNamespace, OdfSafeProps.ColumnsRepeated)) ?? 1, 1, 256);
                // Column width comes from the column style's chain in the table-column family.
                var width = Length(this.StyleProperty(OdfSafeProps.TableColumn,
                    GetAttribute(column, TableNamespace, OdfSafeProps.StyleName),
                    OdfSafeProps.TableColumnProperties, StyleNamespace, OdfSafeProps.ColumnWidth));
                // Columns beyond 256 in total are dropped.
                for (var i = 0; i < repeat && widths.Count < 256; i++)
                {
                    // Missing, zero or negative widths become null and are later shared as auto
                    // width.
                    widths.Add(width > 0 ? width : null);
                }
            }

            // At most 10,000 rows are read.
            var rows = table.Elements(Ns(TableNamespace, OdfSafeProps.TableRow)).Take(10000).ToList();
            // Row width counts every child element, covered cells included, so the widest row can
            // add auto columns beyond the declared ones, up to 256 columns in total.
            var columnCount = Math.Min(256, Math.Max(widths.Count, rows.Count == 0 ? 0 : rows.Max(row => row.Elements().Count())));
            // A table with no rows or no columns is skipped with a warning.
            if (columnCount == 0 || rows.Count == 0)
            {
                this.Warn(OdfSafeProps.EmptyTable);
                return [];
            }

            // Auto columns added by a wide row get null widths, so they share the remaining space.
            while (widths.Count < columnCount)
            {
                widths.Add(null);
            }

            var fixedWidth = widths.Where(width => width.HasValue).Sum(width => width!.Value);
            var autoColumns = widths.Count(width => !width.HasValue);
            // Auto columns split whatever width the fixed columns leave, at least 1 pt each: a 300
            // pt frame with widths [100, auto, auto] gives 100 pt each, and fixed widths over 300
            // pt give 1 pt each.
            var autoWidth = autoColumns > 0 ? Math.Max(1, (rect.Width - fixedWidth) / autoColumns) : 0;

            var tableFrame = new TableFrame(widths.Select(width => width ?? autoWidth).ToList());
            foreach (var row in rows)
            {
                var cells = new List<TableCell>();
                // Cells beyond the column count are dropped.
                foreach (var cell in row.Elements().Take(columnCount))
                {
                    // Covered cells still take their own slot with their own content; spans are
                    // not merged, only warned about.
                    if (cell.Name == Ns(TableNamespace, OdfSafeProps.CoveredTableCell))
                    {
                        this.Warn(OdfSafeProps.CoveredCellApproximated);
                    }
                    var text = this.BuildText(cell, TextAlignment.Left);
                    // A cell without paragraphs, or with no text and no runs, becomes an empty
                    // cell.
                    cells.Add(text is null || (text.Text.Length == 0 && text.Runs.Count == 0)
                        ? TableCell.Empty()
                        : new TableCell([text]));
                }
                // Short rows are padded, so every row passed to AddRow has exactly columnCount
                // cells.
                while (cells.Count < columnCount)
                {
                    cells.Add(TableCell.Empty());
                }
                tableFrame.AddRow(cells.ToArray());
            }

            // Placed after all rows are added so the frame's size and position come from the
            // draw:frame box.
            this.PlaceFrame(tableFrame, frame, rect, pageHeight);
            return [tableFrame];
        }

        private IEnumerable<LayoutObject> ImageContent(XElement frame, XElement image,
            (double X, double Y, double Width, double Height) rect, double pageHeight)
        {
            var href = GetAttribute(image, XLinkNamespace, OdfSafeProps.Href);
            byte[]? bytes = null;
            // The package is read only for a non-empty href without the external-link marker;
            // otherwise inline binary data is looked for.
            if (href is { Length: > 0 } && !href.Contains(OdfSafeProps.ExternalLinkMarker, StringComparison.Ordinal))
            {
                // Leading dots and slashes are trimmed to form the entry name, so "./media/a.png"
                // is looked up as "media/a.png".
                var entry = this.package.GetEntry(href.TrimStart('.', '/'));
                // A missing or oversized entry leaves bytes null and leads to the missing-image
                // warning below.
                if (entry is not null && entry.Length <= MaxContentCharacters)
                {
                    using var stream = entry.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
            }
            else
            {
                var binaryData = image.Element(Ns(OfficeNamespace, OdfSafeProps.BinaryData))?.Value;
                if (binaryData is { Length: > 0 })
                {
                    // Malformed base64 throws FormatException, which ToLayoutObjects catches, so
                    // only this image is skipped.
                    bytes = Convert.FromBase64String(binaryData.Trim());
                }
            }

            // Both routes end here; no bytes means no frame.
            if (bytes is null || bytes.Length == 0)
            {
                this.Warn(OdfSafeProps.ImageMissing);
                return [];
            }

            // The first 8 bytes of the SHA-256 digest as 16 lowercase hex characters, so identical
            // image bytes always get the same source path.
            var hash = Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant();
            LayoutObject shape;
            // SVG is detected from a marker near the start of the data rather than from the file
            // name.
            if (ContainsForeignSvgRoot(bytes))
            {
                // Without a callback, or when it returns something that is not a LayoutObject, the
                // SVG is skipped with a warning.
                var svg = this.svgRahmen?.Invoke(bytes);
                if (svg is not LayoutObject svgObject)
                {
                    this.Warn(OdfSafeProps.SvgNotRendered);
                    return [];
                }
                svg.SourcePath = OdfSafeProps.SourcePathPrefix + hash + OdfSafeProps.SvgExtension;
                // Aspect ratio is not preserved, so the SVG is stretched to fill the frame like
                // raster images are.
                svg.PreserveAspectRatio = false;
                shape = svgObject;
            }
            else
            {
                Rasterbild.Masse(bytes);
                // The first item of the sniffed result becomes the file extension in the source
                // path.
                var format = OdfShared.SniffImage(bytes).Item1;
                shape = new ImageFrame(bytes, ImageFit.Stretch)
                {
                    SourcePath = OdfSafeProps.SourcePathPrefix + hash + OdfSafeProps.ExtensionSeparator + format
                };
            }

            // Placement happens after the SVG-or-raster choice, so both kinds follow the same
            // transform and Y flip.
            this.PlaceFrame(shape, frame, rect, pageHeight);
            // Opacity is read from the draw:frame's graphic style, not from the image element.
            if (Percentage(this.GraphicStyleProperty(frame, DrawingNamespace, OdfSafeProps.ImageOpacity)) is { } opacity)
            {
                shape.Opacity = opacity;
            }
            return [shape];
        }

        /// <summary>Header range in the first 512 bytes only; no full-document decode.</summary>
        private static bool ContainsForeignSvgRoot(byte[] bytes)
            => Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512))
                .Contains(OdfFormat.SvgRootMarker, StringComparison.OrdinalIgnoreCase);

        /// <summary>A group's geometric bbox: the union of its children's frames.</summary>
        private IEnumerable<LayoutObject> GroupChildren(XElement groupElement, double pageHeight, int groupDepth)
        {
            // At the depth limit the whole group, including all of its children, is dropped with a
            // warning.
            if (groupDepth >= MaxGroupDepth)
            {
                Warn($"{OdfSafeProps.GroupDepthPrefix}{MaxGroupDepth}{OdfSafeProps.GroupDepthSuffix}");
                return [];
            }

            // Recursion shares the assembler, so nested shapes count toward the shape cap and add
            // their own deferred layer bindings.
            var children = ToLayoutObjects(groupElement, pageHeight, groupDepth + 1);
            // Groups whose children all failed or were skipped vanish entirely.
            if (children.Count == 0) return [];

            // Taking the minimum of both edges keeps lines with negative frame sizes inside the
            // bounds; rotation is not considered.
            var left = children.Min(o => Math.Min(o.X, o.X + o.FrameSize.Width));
            var bottom = children.Min(o => Math.Min(o.Y, o.Y + o.FrameSize.Height));
            // The group's origin is the bottom-left of the union, and children are shifted to be
            // relative to it.
            var group = new ObjectGroup { X = left, Y = bottom };
            foreach (var child in children)
            {
                child.X -= left;
                child.Y -= bottom;
                group.Add(child);
            }
            // Size is measured after shifting: children at (10,20) sized 30×40 and at (50,5) sized
            // 10×10 give left 10, bottom 5, offsets (0,15) and (40,0), and size 50×55.
            group.FrameSize = new Size(children.Max(o => Math.Max(o.X, o.X + o.FrameSize.Width)),
                                       children.Max(o => Math.Max(o.Y, o.Y + o.FrameSize.Height)));

            // A transform on the group itself is warned about, not applied.
            if (GetAttribute(groupElement, DrawingNamespace, OdfSafeProps.Transform) is not null)
                Warn(OdfAppanMarkers.GroupTransformNotRendered);
            return [group];
        }

        // -- text --

        private TextFrame? BuildText(XElement container, TextAlignment defaultAlignment)
        {
            // All paragraphs come first and headings after them, so text order follows that
            // grouping rather than document order when the two are interleaved.
            var paragraphs = container.Elements(Ns(TextNamespace, OdfSafeProps.Paragraph))
                .Concat(container.Elements(Ns(TextNamespace, OdfSafeProps.Heading)))
                .ToList();
            // Null signals that the container has no paragraphs or headings; callers then skip the
            // text.
            if (paragraphs.Count == 0)
            {
                return null;
            }

            var runs = new List<StyledRun>();
            var lines = new List<string>();
            TextStyle? firstStyle = null;
            var alignment = defaultAlignment;
            // The last paragraph with an explicit alignment sets the alignment for the whole
            // frame.
            foreach (var paragraph in paragraphs)
            {
                var paragraphStyle = GetAttribute(paragraph, TextNamespace, OdfSafeProps.StyleName);
                var textAlign = this.StyleProperty(OdfSafeProps.ParagraphFamily, paragraphStyle,
                    OdfSafeProps.ParagraphProperties, FoNamespace, OdfSafeProps.TextAlign);
                if (textAlign is not null)
                {
                    alignment = textAlign switch
                    {
                        OdfSafeProps.AlignCenter => TextAlignment.Center,
                        OdfSafeProps.AlignEnd or OdfSafeProps.AlignRight => TextAlignment.Right,
                        OdfSafeProps.AlignJustify => TextAlignment.Justify,
                        _ => TextAlignment.Left
                    };
                }

                var line = new StringBuilder();
                // Spans flattens nested spans, spaces, tabs and line breaks into text pieces, each
                // with the style name that applies to it.
                foreach (var (text, spanStyle) in Spans(paragraph, null))
                {
                    var style = this.ResolveTextStyle(paragraphStyle, spanStyle);
                    // The first piece sets the frame's base style even when its text is empty.
                    firstStyle ??= style;
                    line.Append(text);
                    // Empty pieces add no run but still joined the line.
                    if (text.Length > 0)
                    {
                        runs.Add(new StyledRun(text, style));
                    }
                }
                // One line per paragraph, including empty paragraphs, which keeps their vertical
                // spacing.
                lines.Add(line.ToString());
            }

            // Used only when no piece was seen at all.
            firstStyle ??= new TextStyle(StandardFont.Helvetica, 12, null, TextAlignment.Left, 0, 0, null, null);
            firstStyle = firstStyle with { Alignment = alignment };

            // Per-run styling is kept only for a single paragraph with more than one distinct
            // style value; multi-paragraph text becomes plain text in the first style.
            if (paragraphs.Count == 1 && runs.Select(run => run.Style).Distinct().Count() > 1)
            {
                return new TextFrame(
                    runs.Select(run => run with { Style = run.Style with { Alignment = alignment } }).ToList(),
                    firstStyle);
            }
            // Paragraph lines are joined with the line-break constant, the same one that
            // line-break elements produce.
            return new TextFrame(string.Join(OdfSafeProps.LineBreak, lines), firstStyle);
        }

        /// <summary>Text pieces of a paragraph with the span style that applies to each.</summary>
        private static IEnumerable<(string Text, string? StyleName)> Spans(XElement element, string? inherited)
        {
            // Walks child nodes in document order, so text and nested elements keep their
            // sequence.
            foreach (var node in element.Nodes())
            {
                if (node is XText text)
                {
                    yield return (text.Value, inherited);
                }
                else if (node is XElement child)
                {
                    if (child.Name == Ns(TextNamespace, OdfSafeProps.Span))
                    {
                        // A span's own style overrides the inherited one; a span without a style
                        // passes the inherited name on.
                        foreach (var item in Spans(child, GetAttribute(child, TextNamespace, OdfSafeProps.StyleName) ?? inherited))
                        {
                            yield return item;
                        }
                    }
                    else if (child.Name == Ns(TextNamespace, OdfSafeProps.Space))
                    {
                        // The space count defaults to 1 and is clamped to 1..1000.
                        var count = (int)Math.Clamp(
                            Number(GetAttribute(child, TextNamespace, OdfSafeProps.SpaceCount)) ?? 1, 1, 1000);
                        yield return (new string(' ', count), inherited);
                    }
                    else if (child.Name == Ns(TextNamespace, OdfSafeProps.Tab))
                    {
                        yield return (OdfSafeProps.TabText, inherited);
                    }
                    else if (child.Name == Ns(TextNamespace, OdfSafeProps.LineBreakElement))
                    {
                        yield return (OdfSafeProps.LineBreak, inherited);
                    }
                    else
                    {
                        // Any other element contributes its full text content under the inherited
                        // style.
                        yield return (child.Value, inherited);
                    }
                }
            }
        }

        private TextStyle ResolveTextStyle(string? paragraphStyle, string? spanStyle)
        {
            // Tries the span's text-family chain first, then the paragraph's. StyleProperty falls
            // back to the family default, so a value on the text family default wins over the
            // paragraph style.
            string? TextProperty(string ns, string attribute)
                => this.StyleProperty(OdfSafeProps.TextFamily, spanStyle, OdfSafeProps.TextProperties, ns, attribute)
                    ?? this.StyleProperty(OdfSafeProps.ParagraphFamily, paragraphStyle, OdfSafeProps.TextProperties, ns, attribute);

            // Sizes outside 0 < size < 1000 pt, or missing, become 12 pt.
            var size = Length(TextProperty(FoNamespace, OdfSafeProps.FontSize)) is { } fontSize && fontSize > 0 && fontSize < 1000
                ? fontSize
                : 12;
            // Bold for the bold keyword or any of the heavier numeric weights listed; other values
            // are not bold.
            var bold = TextProperty(FoNamespace, OdfSafeProps.FontWeight) is OdfSafeProps.WeightBold
                or OdfSafeProps.Weight600 or OdfSafeProps.Weight700 or OdfSafeProps.Weight800 or OdfSafeProps.Weight900;
            var italic = TextProperty(FoNamespace, OdfSafeProps.FontStyle) is OdfSafeProps.Italic or OdfSafeProps.Oblique;
            // The style font name takes priority over the font family; with neither, the empty
            // name leads to the sans-serif family.
            var fontName = TextProperty(StyleNamespace, OdfSafeProps.FontName)
                ?? TextProperty(FoNamespace, OdfSafeProps.FontFamily)
                ?? string.Empty;
            var color = HexColour(TextProperty(FoNamespace, OdfSafeProps.Color));

            // Alignment is left here because BuildText later applies the frame alignment to every
            // style.
            return new TextStyle(ChooseFont(fontName, bold, italic), size, color, TextAlignment.Left, 0, 0, null, null);
        }

        /// <summary>Maps a font name onto the standard monospace, serif or sans-serif family.</summary>
        private static StandardFont ChooseFont(string fontName, bool bold, bool italic)
        {
            // Matching is by lowercase substring containment, so the name's spelling only has to
            // contain a known token.
            var name = fontName.ToLowerInvariant();
            // The monospace test runs first, so a name matching both the monospace and serif
            // tokens maps to Courier.
            if (name.Contains(OdfSafeProps.Courier) || name.Contains(OdfSafeProps.Monospace))
            {
                return (bold, italic) switch
                {
                    (true, true) => StandardFont.CourierBoldOblique,
                    (true, false) => StandardFont.CourierBold,
                    (false, true) => StandardFont.CourierOblique,
                    _ => StandardFont.Courier
                };
            }

            // A serif token counts only without a sans token; anything unmatched falls through to
            // the sans-serif family below.
            if (name.Contains(OdfSafeProps.Times) || (name.Contains(OdfSafeProps.Serif) && !name.Contains(OdfSafeProps.Sans)))
            {
                return (bold, italic) switch
                {
                    (true, true) => StandardFont.TimesBoldItalic,
                    (true, false) => StandardFont.TimesBold,
                    (false, true) => StandardFont.TimesItalic,
                    _ => StandardFont.TimesRoman
                };
            }

            return (bold, italic) switch
            {
                (true, true) => StandardFont.HelveticaBoldOblique,
                (true, false) => StandardFont.HelveticaBold,
                (false, true) => StandardFont.HelveticaOblique,
                _ => StandardFont.Helvetica
            };
        }
    }
}
