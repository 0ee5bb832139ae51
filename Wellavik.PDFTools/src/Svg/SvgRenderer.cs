/*
 * Turns a parsed SVG element tree into PDF content operators, plus the resource lists the caller
 * must register: alpha states, shading patterns, images, transparency groups, soft masks, fonts
 * and foreign-object regions. Render runs a fixed sequence. It indexes ids and collects style
 * blocks, freezes animations, builds the stylesheet, reads @font-face rules, then renders the
 * root's children recursively. Rendering keeps _ctm in step with every transform it writes to the
 * builder, so paint servers, markers and foreign-object regions see the same space. Groups, masks
 * and alpha masks are drawn by child renderers that share the lookup tables and findings; their
 * output is packaged as SvgTransparencyGroup entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Html.Css;
using AlnoTo.Layout.Svg;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;

namespace Wellavik.PDFTools.Svg;

/// <summary>
/// Führt ein geparstes SVG in Vektoroperatoren aus: Formen, Text, Bilder, Verläufe,
/// Muster, Marker, Masken, Beschneidung, Filter und Transparenzgruppen. Animationen werden
/// auf ihren eingefrorenen Endwert gesetzt (<see cref="ApplyFrozenAnimations"/>),
/// <c>@font-face</c>-Schriften aus <c>data:</c>-URIs eingebettet und
/// PNG/JPEG-<c>&lt;image data:&gt;</c> eingesetzt (<see cref="RenderImage"/>).
/// </summary>
internal sealed class SvgRenderer
{
    /// <summary>Per <c>@font-face</c> eingebettete Schriften, nach kleingeschriebenem Familiennamen.</summary>
    private readonly Dictionary<string, SvgFontFace> _embeddedFontFaces;

    // System fonts, found through the configured font directories.
    private readonly SvgSystemFonts? _systemFonts;
    /// <summary>
    /// Cache of system font faces, keyed by "lowercased family|bold|italic". Child renderers
    /// receive the same dictionary, so one face is reused under one SvgSys resource name across
    /// groups and masks.
    /// </summary>
    private readonly Dictionary<string, SvgFontFace> _systemFaces;

    /// <summary>Streams generated paint operators into page content.</summary>
    private readonly ContentStreamBuilder _builder = new();

    /// <summary>
    /// Percentage basis for x coordinates and lengths. Render sets it to the viewport box width,
    /// BBoxX1 - BBoxX0.
    /// </summary>
    private readonly double _viewportWidth;
    /// <summary>
    /// Percentage basis for y coordinates and lengths, set to BBoxY1 - BBoxY0.
    /// </summary>
    private readonly double _viewportHeight;
    /// <summary>
    /// The four bbox values are not used for drawing. They are copied into every
    /// SvgTransparencyGroup as its bounding box.
    /// </summary>
    private readonly double _bboxX0;
    private readonly double _bboxY0;
    private readonly double _bboxX1;
    private readonly double _bboxY1;
    /// <summary>
    /// Counts every element passed through RenderElement, hidden ones included. A child renderer
    /// starts from this value, and the parent copies the child's count back afterwards.
    /// </summary>
    private int _drawnElements;
    /// <summary>
    /// Set during IndexAndScan when any element other than style carries a class attribute.
    /// BuildStylesheet uses it to report a class-based document that has no usable stylesheet.
    /// </summary>
    private bool _usesClassAttribute;
    /// <summary>
    /// Nesting depth of tiling pattern fills. PaintTilingPattern stops at 4.
    /// </summary>
    private int _patternDepth;
    /// <summary>
    /// Nesting depth of marker drawing. DrawMarker stops at 4.
    /// </summary>
    private int _markerDepth;
    /// <summary>
    /// Elements by id. IndexAndScan uses TryAdd, so when an id repeats, the first element in
    /// document order wins. Child renderers share this instance.
    /// </summary>
    private readonly Dictionary<string, SvgElement> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Alpha ExtGStates keyed by the rounded (fill, stroke) pair, so repeated opacities share one
    /// resource.
    /// </summary>
    private readonly Dictionary<(double Fill, double Stroke), SvgAlphaState> _alphaStates = [];
    /// <summary>
    /// Alpha states in creation order. The order fixes their SvgGs{n} names and is the list handed
    /// back to the caller.
    /// </summary>
    private readonly List<SvgAlphaState> _alphaOrder = [];
    private readonly SvgLimits _limits;
    /// <summary>
    /// Image XObjects. Placed images and filter results both take SvgImg{n} names from this one
    /// count.
    /// </summary>
    private readonly List<SvgImageResource> _images = [];
    /// <summary>
    /// Page-space boxes of foreignObject elements, handed back so an HTML pass can fill them.
    /// </summary>
    private readonly List<SvgForeignObjectRegion> _foreignObjects = [];
    /// <summary>
    /// Transparency groups from opacity groups, masks and alpha masks. Each is named SvgGrp{n} from
    /// the count at the moment it is added.
    /// </summary>
    private readonly List<SvgTransparencyGroup> _groups = [];
    private readonly List<SvgSoftMask> _softMasks = [];
    /// <summary>
    /// Ids of use targets currently being expanded on the present path. RenderUse adds an id before
    /// descending and removes it afterwards, so a repeated id means a reference cycle.
    /// </summary>
    private readonly HashSet<string> _activeUseTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Collected findings. Child renderers receive the same collector, so everything ends up in one
    /// report.
    /// </summary>
    private readonly SvgFindingCollector _findings = new();

    /// <summary><c>style</c> sheets the document declared, in document order.</summary>
    private readonly List<string> _styleBlocks = [];

    /// <summary>
    /// Shading patterns in creation order. The order fixes the SvgP{n} names.
    /// </summary>
    private readonly List<SvgShadingPattern> _patternOrder = [];
    /// <summary>
    /// Shading patterns keyed by shading key and matrix, so the same gradient under the same matrix
    /// reuses one resource.
    /// </summary>
    private readonly Dictionary<string, SvgShadingPattern> _patternsByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Standard-14 fonts actually shown, keyed by resource name. UseFont fills this on first use.
    /// </summary>
    private readonly Dictionary<string, StandardFont> _fonts = new(StringComparer.Ordinal);
    /// <summary>
    /// Embedded fonts actually shown by this renderer, keyed by resource name. A font used only
    /// inside a group appears in that group's list, not here.
    /// </summary>
    private readonly Dictionary<string, SvgEmbeddedFont> _embeddedFonts = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays empty until BuildStylesheet runs. Every style inheritance call reads it.
    /// </summary>
    private CssStylesheet _stylesheet = CssStylesheet.Empty;
    /// <summary>
    /// The transform from the current user space to the renderer's starting space. BeginElement and
    /// EndElement, RenderOpacityGroup, DrawMarker and PaintTilingPattern each restore the previous
    /// value when they finish.
    /// </summary>
    private SvgMatrix _ctm = SvgMatrix.Identity;

    /// <summary>
    /// Which code points a ligature glyph stands for, per embedded font, keyed by the ligature's
    /// glyph id. Without the mapping a ligature has no ToUnicode entry and copied text breaks.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, string>> _ligatureText =
        new(StringComparer.Ordinal);

    /// <summary>Upper bound of tiles a single pattern fill may draw.</summary>
    private const int MaxPatternTiles = 8192;

    /// <summary>
    /// Top-level constructor used only by Render. A null or empty font directory list disables
    /// system font lookup altogether.
    /// </summary>
    private SvgRenderer(SvgLimits limits, double viewportWidth, double viewportHeight, double bboxX0,
        double bboxY0, double bboxX1, double bboxY1, IReadOnlyList<string>? fontDirectories)
    {
        // With _systemFonts null, ResolveSystemFont returns null at once, so text falls back to
        // the standard 14 fonts.
        _systemFonts = fontDirectories is { Count: > 0 } ? new SvgSystemFonts(fontDirectories) : null;
        _systemFaces = new Dictionary<string, SvgFontFace>(StringComparer.Ordinal);
        _limits = limits;
        _viewportWidth = viewportWidth;
        _viewportHeight = viewportHeight;
        _bboxX0 = bboxX0;
        _bboxY0 = bboxY0;
        _bboxX1 = bboxX1;
        _bboxY1 = bboxY1;
        _embeddedFontFaces = new Dictionary<string, SvgFontFace>(StringComparer.Ordinal);
    }

    // =================================================================
    //  Entry point and wiring
    // =================================================================

    /// <summary>Wires a child renderer (group, mask) to its parent: shared lookup tables, stylesheet and findings.</summary>
    private SvgRenderer(SvgRenderer parent)
    {
        // The child gets its own builder, resource lists and font maps, and its _ctm starts at
        // identity. The parent packages these into a group after the child has rendered.
        _limits = parent._limits;
        _viewportWidth = parent._viewportWidth;
        _viewportHeight = parent._viewportHeight;
        _bboxX0 = parent._bboxX0;
        _bboxY0 = parent._bboxY0;
        _bboxX1 = parent._bboxX1;
        _bboxY1 = parent._bboxY1;
        // Shared by reference, not copied: ids, stylesheet, findings and font faces look the same
        // in every renderer of one render.
        _byId = parent._byId;
        _stylesheet = parent._stylesheet;
        _findings = parent._findings;
        _embeddedFontFaces = parent._embeddedFontFaces;
        _systemFonts = parent._systemFonts;
        _systemFaces = parent._systemFaces;
        // Counters continue from the parent's values, so nesting limits and the element budget
        // hold across child renderers.
        _drawnElements = parent._drawnElements;
        // Copying the depth counters keeps the limit of 4 in force when a pattern or marker is
        // reached again inside a group or mask.
        _patternDepth = parent._patternDepth;
        _markerDepth = parent._markerDepth;
    }

    /// <summary>
    /// Runs the whole conversion. Content holds the page operators; every name used in them
    /// resolves through the returned lists. It throws InvalidDataException when the depth,
    /// element-budget or use limits are exceeded, or when a use reference is cyclic.
    /// </summary>
    public static (byte[] Content, IReadOnlyList<SvgAlphaState> AlphaStates, IReadOnlyList<SvgShadingPattern> Patterns,
        IReadOnlyList<SvgImageResource> Images, IReadOnlyList<SvgTransparencyGroup> Groups, IReadOnlyList<SvgSoftMask> SoftMasks,
        IReadOnlyDictionary<string, StandardFont> Fonts, IReadOnlyList<SvgEmbeddedFont> EmbeddedFonts,
        IReadOnlyList<SvgForeignObjectRegion> ForeignObjects, DeviceColorSpaces ColorSpaces, SvgConversionReport Report)
        Render(SvgElement root, SvgLimits limits, SvgViewport viewport, IReadOnlyList<string>? fontDirectories = null)
    {
        // The viewport size is taken from the bbox. For example, a bbox from (0,0) to (200,100)
        // gives a percentage basis of 200 by 100.
        var renderer = new SvgRenderer(limits, viewport.BBoxX1 - viewport.BBoxX0, viewport.BBoxY1 - viewport.BBoxY0,
            viewport.BBoxX0, viewport.BBoxY0, viewport.BBoxX1, viewport.BBoxY1, fontDirectories);
        // Must run first. It fills _byId and _styleBlocks, sets _usesClassAttribute and throws
        // when the tree is too deep, before any drawing starts.
        renderer.IndexAndScan(root, 0);
        // Rewrites attributes in the tree itself, so it has to come before any style is computed
        // from those attributes.
        renderer.ApplyFrozenAnimations(root, 0);
        // Needs the style blocks gathered by IndexAndScan. Everything after it inherits through
        // the finished stylesheet.
        renderer.BuildStylesheet();
        // Reads the same raw style blocks for @font-face rules, so embedded fonts are known before
        // the first text run is built.
        renderer.ParseFontFaces();
        // The root is rendered through its children only. Its own attributes feed the starting
        // style, but it is not counted, filtered, masked or transformed here.
        renderer.RenderChildren(root, SvgStyle.Initial.Inherit(root, renderer._stylesheet), 1.0, 0);

        // The embedded fonts are copied into an array. The other lists are returned as they are.
        return (renderer._builder.ToBytes(), renderer._alphaOrder, renderer._patternOrder, renderer._images,
            renderer._groups, renderer._softMasks, renderer._fonts, [.. renderer._embeddedFonts.Values],
            renderer._foreignObjects, renderer._builder.UsedDeviceColorSpaces, renderer._findings.Build());
    }

    /// <summary>
    /// Depth-limited like IndexAndScan, but past the limit it stops silently instead of throwing.
    /// By then IndexAndScan would already have thrown.
    /// </summary>
    private void ApplyFrozenAnimations(SvgElement element, int depth)
    {
        if (depth > _limits.MaxDepth) return;

        foreach (var child in element.Children)
        {
            // An animation element changes its parent. All animations of one element are applied
            // in order before its children, so a later animation of the same attribute overwrites
            // an earlier one. animateTransform and animateMotion are not frozen here.
            if (child.Name == "animate" || child.Name == "set" || child.Name == "animateColor")
                FreezeAnimation(element, child);
        }
        foreach (var child in element.Children)
            ApplyFrozenAnimations(child, depth + 1);
    }

    /// <summary>
    /// A static render cannot play animation, but a web SVG animation is very often an
    /// enter *transition* that leaves the element fully visible at its end —
    /// <c>opacity 0 → 1</c> with <c>fill="freeze"</c> being the classic. Jumping to that
    /// end value is exactly what a printer should get.
    /// <para />
    /// <c>fill="freeze"</c> says the attribute holds the last value, so its final value
    /// replaces the attribute and no finding is needed. Any other animation, or one
    /// without an end value, keeps the start value and a finding says so.
    /// </summary>
    private void FreezeAnimation(SvgElement target, SvgElement animation)
    {
        // An animation without attributeName is ignored and produces no finding.
        var attribute = animation.Attribute("attributeName")?.Trim();
        if (string.IsNullOrEmpty(attribute)) return;

        // Only the exact value "freeze", after trimming, counts.
        var freeze = string.Equals(animation.Attribute("fill")?.Trim(), "freeze", StringComparison.Ordinal);
        var end = FrozenEndValue(animation);
        if (!freeze || end is null)
        {
            // One finding per animation that is not frozen, whether fill is missing or no end
            // value exists.
            Skip("SVG_ANIMATION_SKIPPED", SvgFindingSeverity.Info,
                "Ein <" + animation.Name + "> wurde nicht abgespielt (SVG wird statisch umgewandelt). Nur mit "
                + "fill=\"freeze\" wird der Endzustand uebernommen; sonst bleibt der Ausgangswert.");
            return;
        }
        // Writes straight into the target's attribute map. For example, animate with
        // attributeName="opacity", to="1" and fill="freeze" leaves the element with opacity="1"
        // for every later pass.
        target.Attributes[attribute] = end;
    }

    private static string? FrozenEndValue(SvgElement animation)
    {
        // A non-empty "to" takes priority over "values".
        var to = animation.Attribute("to")?.Trim();
        if (to is { Length: > 0 }) return to;

        var values = animation.Attribute("values");
        if (values is { Length: > 0 })
        {
            // Empty entries are dropped before the last one is taken. For example, "0;0.5;1;"
            // yields "1".
            var parts = values.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length > 0) return parts[^1];
        }
        return null;
    }

    /// <summary>
    /// SVG-1.1-<c>&lt;style&gt;</c>-Blöcke einsammeln, vorrangig bis zum Stilbogen-Bau
    /// und ohne jede Zeichenausgabe, damit ein <c>&lt;style&gt;</c> an irgendeiner
    /// Stelle des Baums an Elemente weiterwirken kann, die schon stehen.
    /// </summary>
    private void CollectStyleBlock(SvgElement element)
    {
        // Only CSS is understood. A block of another syntax is reported instead of being
        // fed to the CSS parser.
        var declared = element.Attribute("type")?.Trim();
        // A missing or empty type counts as CSS, and "TEXT/CSS" matches too, because the
        // comparison ignores case.
        if (!string.IsNullOrEmpty(declared) && !declared.Equals("text/css", StringComparison.OrdinalIgnoreCase))
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_STYLESHEET_TYPE_UNSUPPORTED",
                "Ein <style>-Element hat type=\"" + declared + "\" — nur \"text/css\" wird ausgewertet. Die "
                + "darin gestalteten Elemente erscheinen in ihrer Vorgabefarbe.");
            return;
        }
        // The block's text is kept raw and in document order. CSS parsing and @font-face scanning
        // both happen later.
        _styleBlocks.Add(element.Text);
    }

    /// <summary>
    /// Joins all blocks with newlines and parses them as one sheet, so rules keep their document
    /// order across blocks.
    /// </summary>
    private void BuildStylesheet()
    {
        // Without blocks, the sheet stays CssStylesheet.Empty, whose unsupported-selector list the
        // next check reads.
        if (_styleBlocks.Count > 0)
            _stylesheet = CssParser.Parse(string.Join("\n", _styleBlocks), CssLimits.Default, null, null);

        // Rules whose selector we could not resolve were dropped during the parse. Silence would
        // leave those elements painted in their defaults with nothing telling anyone why.
        if (_stylesheet.UnsupportedSelectors.Count > 0)
            _findings.Add(SvgFindingSeverity.Note, "SVG_CSS_SELECTOR_UNSUPPORTED",
                "Der Stilbogen benutzt Selektoren ausserhalb der unterstuetzten Teilmenge (Typ, "
                + "Klasse, Id, '*', Gruppierung, Nachfahren, Kind '>', Nachbar '+'/'~', Attribut "
                + "'[attr]'/'[attr=wert]' und ':nth-child'/':first-child' u. ä.; nicht dagegen "
                + "Pseudoklassen wie ':hover', Pseudoelemente wie '::before' und "
                + "Namensraum-Selektoren): "
                + string.Join(", ", _stylesheet.UnsupportedSelectors.Distinct(StringComparer.Ordinal).Take(10))
                + ". Diese Regeln bleiben unberuecksichtigt; die betroffenen Elemente erscheinen in ihrer "
                + "Vorgabefarbe.");

        // A class attribute with no stylesheet to resolve it is almost always a document whose
        // <style> block was missing or in an unsupported syntax — say so rather than leaving
        // every element on the page quietly unstyled for a reason the user cannot see.
        if (_usesClassAttribute && _styleBlocks.Count == 0)
            _findings.Add(SvgFindingSeverity.Note, "SVG_STYLESHEET_MISSING",
                "Die Datei benutzt class-Attribute, enthaelt aber keinen auswertbaren <style>-Block — der "
                + "Stilbogen liegt vermutlich in einer externen Datei, die aus Sicherheitsgruenden nicht "
                + "geladen wird. Die betroffenen Elemente erscheinen in ihrer Vorgabefarbe.");
    }

    /// <summary>
    /// Children are drawn in document order, which is also their painting order.
    /// </summary>
    private void RenderChildren(SvgElement parent, SvgStyle parentStyle, double inheritedAlpha, int useDepth)
    {
        foreach (var child in parent.Children)
            RenderElement(child, parentStyle, inheritedAlpha, useDepth);
    }

    /// <summary>
    /// Checked in this order: filter, then mask, then ordinary drawing. An element with both a
    /// filter and a mask takes the filter path, and its mask is never resolved.
    /// </summary>
    private void RenderElement(SvgElement element, SvgStyle parentStyle, double inheritedAlpha, int useDepth)
    {
        // Text nodes are handled by the text code. They neither draw nor count against the element
        // budget.
        if (element.Name == "#text") return;

        // The counter rises before the visibility check, so hidden elements count too. Exceeding
        // the budget aborts the whole render.
        if (++_drawnElements > _limits.MaxDrawnElements)
            throw new InvalidDataException(
                $"SVG: es wuerden mehr als {_limits.MaxDrawnElements} Elemente gezeichnet — das ueberschreitet die Grenze.");

        // The element's own style: inherited from the parent, with the stylesheet and its
        // attributes applied.
        var style = parentStyle.Inherit(element, _stylesheet);
        // An invisible element is dropped together with its whole subtree.
        if (!style.Visible) return;

        // When the filter attribute is url(...), the element never reaches the ordinary path,
        // whether or not the filter resolves.
        if (TryResolveFilter(element, out var filterElement))
        {
            // A filter reference that resolves to nothing means the element is not drawn at all.
            if (filterElement is not null)
                RenderFilteredElement(element, style, inheritedAlpha, useDepth, filterElement);
            // Ends here both after a filtered render and when the filter reference led nowhere.
            return;
        }

        // Resolving the mask already renders the mask's content into a new group and registers the
        // soft mask.
        var softMask = ResolveSoftMask(element, useDepth);
        if (softMask is not null)
        {
            // The element is drawn into its own group and composited through the soft mask.
            RenderMaskedElement(element, style, inheritedAlpha, useDepth, softMask);
            return;
        }

        // The shared path for elements that have neither a filter nor a mask.
        RenderElementCore(element, style, inheritedAlpha, useDepth);
    }

    private void RenderElementCore(SvgElement element, SvgStyle style, double inheritedAlpha, int useDepth)
    {
        // The element name picks the drawing route. Names not listed fall to the default branch,
        // which tries to build a shape.
        switch (element.Name)
        {
            // Every child of a switch is drawn exactly as for a g or an a.
            case "switch":
            case "a":
            case "g":
                RenderContainer(element, style, inheritedAlpha, useDepth);
                return;
            // Definition elements draw nothing where they stand. They take effect only when
            // referenced through fill, clip-path, mask or similar attributes.
            case "defs":
            case "mask":
            case "stop":
            case "clipPath":
            case "linearGradient":
            case "radialGradient":
                return;
            case "desc":
            case "metadata":
            case "title":
                return;
            // Style blocks were already collected during IndexAndScan.
            case "style":
                return;
            case "use":
                RenderUse(element, style, inheritedAlpha, useDepth);
                return;
            case "text":
                // Alpha is passed, but useDepth is not. Text handles its own nesting limits.
                RenderText(element, style, inheritedAlpha);
                return;
            case "tspan":
                // A tspan reached here outside text draws nothing. Inside text, CollectRuns picks
                // it up instead.
                return;
            // Reached when tref or textPath sit outside the handling in RenderText and
            // CollectRuns, for example a textPath nested in a tspan.
            case "tref":
            case "textPath":
                Skip("SVG_TEXTPATH_SKIPPED", SvgFindingSeverity.Note,
                    "Ein <" + element.Name + "> wurde uebergangen: Text entlang eines Pfades bzw. per Verweis "
                    + "eingesetzter Text wird nicht gesetzt. Wandeln Sie ihn im Zeichenprogramm in Pfade um "
                    + "(\"Text in Kurven\").");
                return;
            case "image":
                RenderImage(element, style, inheritedAlpha);
                return;
            case "pattern":
                // A pattern element met in the tree itself. Pattern fills are reached through
                // ResolvePaint instead.
                Skip("SVG_PATTERN_SKIPPED", SvgFindingSeverity.Note,
                    "Ein <pattern> wurde uebergangen; damit gefuellte Flaechen bleiben leer.");
                return;
            case "filter":
                return;
            case "script":
                Skip("SVG_SCRIPT_SKIPPED", SvgFindingSeverity.Info,
                    "Ein <script> wurde uebergangen. Skripte werden niemals ausgefuehrt.");
                return;
            // Animation elements were already frozen or reported by ApplyFrozenAnimations, so they
            // draw nothing here.
            case "mpath":
            case "set":
            case "animate":
            case "animateTransform":
            case "animateMotion":
            case "animateColor":
                return;
            case "foreignObject":
                // The region is recorded before the finding, so an HTML pass can still fill the
                // space.
                RecordForeignObject(element);
                Skip("SVG_FOREIGNOBJECT_SKIPPED", SvgFindingSeverity.Note,
                    "Ein <foreignObject> (eingebettetes HTML/Fremdinhalt) wird vom reinen SVG-Zeichenweg nicht "
                    + "gerendert. Ueber den SvgHtmlRenderer (HTML→PDF) wird sein Inhalt an dieser Stelle "
                    + "eingesetzt; ohne diesen Weg fehlt der Fremdinhalt.");
                return;
            default:
                // Anything not matched above is tried as a shape.
                var shape = SvgShapes.Build(element, _limits);
                if (shape is null)
                {
                    // A known shape name that yields no geometry is dropped without a finding.
                    // Only unknown element names are reported.
                    if (!IsKnownShapeName(element.Name))
                        Skip("SVG_ELEMENT_SKIPPED", SvgFindingSeverity.Note,
                            "Das Element <" + element.Name + "> wird nicht unterstuetzt und wurde uebergangen.");
                    return;
                }
                // shape.Value is safe here because null was handled just above.
                RenderShape(element, shape.Value, style, inheritedAlpha);
                return;
        }
    }

    /// <summary>
    /// "svg" is listed so that a nested svg element with no shape produces no finding.
    /// </summary>
    private static bool IsKnownShapeName(string name) =>
        name is "rect" or "line" or "path" or "circle" or "ellipse" or "polygon" or "polyline" or "svg";

    /// <summary>
    /// Takes the code before the severity, the reverse of _findings.Add.
    /// </summary>
    private void Skip(string code, SvgFindingSeverity severity, string message)
    {
        _findings.Add(severity, code, message);
    }

    /// <summary>Records where a <c>foreignObject</c> lands on the page, so an HTML pass can fill it in.</summary>
    private void RecordForeignObject(SvgElement element)
    {
        // A foreignObject with no children has nothing to fill in, so no region is recorded.
        if (element.Children.Count == 0) return;

        // Lengths are read with a percentage basis of 0 and a default of 0.
        var x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
        var y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
        var width = SvgLength.ParseUserUnitsOrDefault(element.Attribute("width"), 0, 0);
        var height = SvgLength.ParseUserUnitsOrDefault(element.Attribute("height"), 0, 0);
        // The negated comparisons also reject NaN sizes, not just zero and negative ones.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !(width > 0) || !(height > 0)) return;

        // The element's own transform is composed with _ctm for this box only. _ctm itself stays
        // unchanged.
        var matrix = _ctm.Concat(ElementTransform(element, null));
        if (!matrix.IsFinite) return;

        // All four corners are mapped so that rotation or skew still gives a covering box. For
        // example, a matrix taking (x,y) to (-y,x) turns a 10×20 box at the origin into x from -20
        // to 0 and y from 0 to 10.
        var (x0, y0) = matrix.Apply(x, y);
        var (x1, y1) = matrix.Apply(x + width, y);
        var (x2, y2) = matrix.Apply(x, y + height);
        var (x3, y3) = matrix.Apply(x + width, y + height);
        var minX = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
        var minY = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
        var maxX = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
        var maxY = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));
        // Degenerate boxes, those with zero width or height after mapping, are not recorded.
        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY)
            || !(maxX > minX) || !(maxY > minY))
            return;

        // The element is kept, so the HTML pass has both its content and its place.
        _foreignObjects.Add(new SvgForeignObjectRegion(element, minX, minY, maxX, maxY));
    }

    /// <summary>
    /// Walks the whole tree once before any drawing. Too deep a tree throws here, so the later
    /// recursive passes can rely on the limit.
    /// </summary>
    private void IndexAndScan(SvgElement element, int depth)
    {
        if (depth > _limits.MaxDepth)
            throw new InvalidDataException($"SVG: die Elemente sind tiefer als {_limits.MaxDepth} geschachtelt.");

        var id = element.Attribute("id");
        if (id is { Length: > 0 })
        {
            // TryAdd keeps the first element for a repeated id. Later duplicates cannot take it
            // over.
            _byId.TryAdd(id, element);
        }

        if (string.Equals(element.Name, "style", StringComparison.Ordinal))
        {
            // A style element's class attribute does not count toward _usesClassAttribute.
            CollectStyleBlock(element);
        }
        else if (element.Attribute("class") is not null)
        {
            _usesClassAttribute = true;
        }

        // Children are scanned after their parent, so ids and style blocks are registered in
        // document order.
        foreach (var child in element.Children)
            IndexAndScan(child, depth + 1);
    }

    // =================================================================
    //  Containers and references
    // =================================================================

    private void RenderContainer(SvgElement element, SvgStyle style, double inheritedAlpha, int useDepth)
    {
        // A partially transparent group must composite as one unit, otherwise overlapping children double up.
        if (style.Opacity < 1.0 && element.Children.Count > 0)
        {
            // A group with opacity below 1 and at least one child is drawn once into a group and
            // composited as one unit.
            RenderOpacityGroup(element, style, inheritedAlpha, useDepth);
            return;
        }

        // A container reaching here either has opacity 1, or has no children and so draws nothing.
        // Multiplying the opacity into the alpha therefore leaves the children's alpha unchanged
        // in practice.
        var wrapping = BeginElement(element, style);
        RenderChildren(element, style, inheritedAlpha * style.Opacity, useDepth);
        EndElement(wrapping);
    }

    /// <summary>
    /// Renders a transparent group into a form XObject and composites it with one ExtGState.
    /// </summary>
    private void RenderOpacityGroup(SvgElement element, SvgStyle style, double inheritedAlpha, int useDepth)
    {
        // The combined alpha of the group. For example, inherited 0.5 times opacity 0.6 gives 0.3.
        var effective = Math.Clamp(inheritedAlpha * style.Opacity, 0.0, 1.0);

        // Render children into a child renderer so its paint operators and resources
        // stay in one place, then lift the result into an XObject.
        var inner = new SvgRenderer(this);
        // Children render at alpha 1, so the group's alpha is applied only once, by the ExtGState
        // below. The group's own transform is not inside the XObject; it is written around the
        // draw call.
        inner.RenderChildren(element, style, 1.0, useDepth);
        // The budget continues from the child's count, so elements inside the group still count.
        _drawnElements = inner._drawnElements;

        // The name uses this renderer's group count. Groups nested inside the child travel inside
        // its SvgTransparencyGroup entry.
        var groupName = $"SvgGrp{_groups.Count + 1}";
        // One ExtGState carries the same alpha for fill and stroke of the whole composited group.
        var alphaName = GetOrAddAlphaState(effective, effective).ResourceName;
        _groups.Add(new SvgTransparencyGroup(
            groupName, alphaName, effective, SvgMatrix.Identity, inner._builder.ToBytes(),
            inner._alphaOrder, inner._patternOrder, inner._images, inner._groups, inner._softMasks,
            inner._fonts, [.. inner._embeddedFonts.Values], _bboxX0, _bboxY0, _bboxX1, _bboxY1));

        // A class/element transform must also work on groups.
        var ownTransform = ElementTransform(element, null);
        var previousCtm = _ctm;
        _ctm = _ctm.Concat(ownTransform);

        // clip-path on a group clips everything the group draws, transparency included.
        var clipPath = ResolveClipPath(element);

        // Order: save, the group's transform, then the clip in the group's own user space, then
        // alpha, then the XObject, then restore.
        _builder.SaveState();
        if (ownTransform != SvgMatrix.Identity)
            _builder.Transform(ownTransform.A, ownTransform.B, ownTransform.C, ownTransform.D, ownTransform.E, ownTransform.F);
        if (clipPath is not null) EmitClip(clipPath);
        _builder.SetExtGState(alphaName)
                .DrawXObject(groupName)
                .RestoreState();

        _ctm = previousCtm;
    }

    private void RenderUse(SvgElement element, SvgStyle style, double inheritedAlpha, int useDepth)
    {
        // href is preferred over xlink:href. Only an in-document "#id" reference is understood.
        var href = (element.Attribute("href") ?? element.Attribute("xlink:href"))?.Trim() ?? string.Empty;
        if (!href.StartsWith('#') || href.Length < 2 || !_byId.TryGetValue(href[1..], out var target))
        {
            // An unresolved use produces only a finding, so the rest of the document still
            // renders.
            _findings.Add(SvgFindingSeverity.Note, "SVG_USE_UNRESOLVED",
                "Ein <use> verweist auf '" + href + "' — dazu gibt es im Dokument kein Element. Es wurde "
                + "nichts gezeichnet.");
            return;
        }
        // Checked against the depth before descending. For example, a limit of 8 throws on the
        // eighth nested use level and aborts the render.
        if (useDepth >= _limits.MaxUseDepth)
        {
            throw new InvalidDataException(
                $"SVG: die <use>-Verweise sind tiefer als {_limits.MaxUseDepth} geschachtelt — die Datei ist "
                + "entweder fehlerhaft oder darauf angelegt, den Speicher zu erschoepfen.");
        }

        // Add returns false when the same id is already being expanded on this path, which means
        // the reference loops back on itself.
        if (!_activeUseTargets.Add(href[1..]))
            throw new InvalidDataException(
                "SVG: der <use>-Verweis auf '" + href + "' ist zyklisch — er verweist auf sich selbst.");

        try
        {
            // x and y are read with a percentage basis of 0 and default to 0.
            var x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
            var y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
            // x and y act as a translation applied after the use element's own transform.
            var wrapping = BeginElement(element, style, extraTranslate: (x, y));
            // The target inherits style from the use element, not from where it sits in the
            // document. It passes through RenderElement, so it counts against the budget and its
            // own filter and mask still apply.
            RenderElement(target, style, inheritedAlpha * style.Opacity, useDepth + 1);
            EndElement(wrapping);
        }
        finally
        {
            // The finally block removes the id even when an exception ends the render, so a later
            // use of the same target is never taken for a cycle.
            _activeUseTargets.Remove(href[1..]);
        }
    }

    // =================================================================
    //  Text
    // =================================================================

    private void RenderText(SvgElement element, SvgStyle style, double inheritedAlpha)
    {
        // <textPath> hangs a run of text on a shape's outline. A flat start position can't
        // express that, so it is laid out along a flattened copy of the named path; anything
        // else goes through the ordinary chunk layout.
        foreach (var child in element.Children)
            if (child.Name == "textPath")
            {
                // Only the first textPath child is used. The rest of the text element is ignored
                // once one is found.
                RenderTextPath(element, child, style.Inherit(child, _stylesheet), inheritedAlpha);
                return;
            }

        var chunks = new List<SvgTextChunk>();
        // Only the first number of x and y sets the starting pen. The full lists matter only in
        // the per-glyph path.
        var pen = (X: Coordinate(FirstNumber(element.Attribute("x")), _viewportWidth),
                   Y: Coordinate(FirstNumber(element.Attribute("y")), _viewportHeight));
        // The first chunk is added even when nothing ends up in it.
        // A single dx/dy on the text element offsets the first chunk's start.
        var current = new SvgTextChunk
        {
            X = pen.X + Coordinate(FirstNumber(element.Attribute("dx")), _viewportWidth),
            Y = pen.Y + Coordinate(FirstNumber(element.Attribute("dy")), _viewportHeight),
            Anchor = style.TextAnchor,
        };
        // Starts at the element's x plus dx, so a first glyph without a tspan of its own still
        // gets the offset.
        chunks.Add(current);

        // Fills chunks from text nodes, tref and tspan. A tspan with its own x or y appends a new
        // chunk and moves current along.
        CollectRuns(element, style, chunks, ref current, ref pen, 0);

        // Text without any glyphs writes neither a text object nor a graphics state.
        if (!chunks.Any(c => c.Runs.Count > 0))
            return;

        // fill-opacity feeds both alphas, so text is painted at the fill alpha.
        var effectiveAlpha = Math.Clamp(inheritedAlpha * style.Opacity * style.FillOpacity, 0.0, 1.0);
        var wrapping = BeginElement(element, style, alpha: (effectiveAlpha, effectiveAlpha));

        // All chunks share one text object. Each run sets its own text matrix inside it.
        _builder.BeginText();

        // Per-glyph x/y/dx/dy/rotate lists place each glyph on its own instead of
        // continuing a run. Text without them keeps the continuous path, where the
        // font's own advance and kerning are right.
        if (HasPerGlyphList(element))
            EmitPerGlyph(element, chunks, pen);
        else
            foreach (var chunk in chunks)
                EmitChunk(chunk);

        _builder.EndText();
        EndElement(wrapping);
    }

    /// <summary>
    /// Places each glyph at its own position from the SVG <c>x</c>/<c>y</c>/<c>dx</c>/
    /// <c>dy</c>/<c>rotate</c> user-unit lists. The final <c>rotate</c> value repeats for any
    /// glyphs beyond its length. Rotation is about the glyph's baseline origin; a
    /// tspan's <c>dx</c>/<c>dy</c> is added to its first glyph.
    /// </summary>
    private void EmitPerGlyph(SvgElement element, List<SvgTextChunk> chunks, (double X, double Y) start)
    {
        // Absolute positions, indexed by glyph. Entries past the end of a list fall back to the
        // running pen.
        var xs = ParseNumberList(element.Attribute("x"), _viewportWidth);
        var ys = ParseNumberList(element.Attribute("y"), _viewportHeight);
        var dxs = ParseNumberList(element.Attribute("dx"), _viewportWidth);
        var dys = ParseNumberList(element.Attribute("dy"), _viewportHeight);
        // Rotation angles in degrees, read with a percentage basis of 0.
        var rotateList = ParseNumberList(element.Attribute("rotate"), 0);

        // Flatten into one ordered glyph stream, carrying per-glyph metrics and
        // each glyph's tspan dx/dy (which the chunk list lookup would drop).
        var glyphs = new List<(string Text, SvgStyle Style, StandardFont Font, SvgFontFace? Embedded, double Dx, double Dy)>();
        // One entry per UTF-16 char of each run. Only the first char of a run carries that run's
        // tspan dx and dy.
        foreach (var chunk in chunks)
            foreach (var run in chunk.Runs)
            {
                var isFirst = true;
                foreach (var ch in run.Text)
                {
                    glyphs.Add((ch.ToString(), run.Style, run.Font, run.Embedded,
                        isFirst ? run.Dx : 0.0, isFirst ? run.Dy : 0.0));
                    isFirst = false;
                }
            }

        var (penX, penY) = (start.X, start.Y);
        for (var i = 0; i < glyphs.Count; i++)
        {
            var (text, glyphStyle, font, embedded, glyphDx, glyphDy) = glyphs[i];
            // A list entry overrides the pen for that glyph only. The pen then keeps advancing
            // from the new position.
            if (i < xs.Count) penX = xs[i];
            if (i < ys.Count) penY = ys[i];
            // The tspan offset and the element's dx list both add. For example, dx="2" together
            // with a tspan dx of 3 moves the first glyph by 5.
            penX += glyphDx + (i < dxs.Count ? dxs[i] : 0.0);
            penY += glyphDy + (i < dys.Count ? dys[i] : 0.0);

            // Measured before the fill check, so a glyph that is not painted still advances the
            // pen.
            var width = MeasureText(font, embedded, text, glyphStyle.FontSize);
            var fill = glyphStyle.ResolvedFill;
            if (fill.Kind == SvgPaintKind.Color)
            {
                // Past the end of the rotate list, its last value repeats. For example, "10 20"
                // over four glyphs gives 10, 20, 20, 20 degrees.
                var radians = (rotateList.Count == 0 ? 0.0
                    : i < rotateList.Count ? rotateList[i] : rotateList[^1]) * Math.PI / 180.0;
                var cos = Math.Cos(radians);
                var sin = Math.Sin(radians);
                _builder.SetFillRgb(fill.Red, fill.Green, fill.Blue)
                    .SetTextMatrix(cos, sin, sin, -cos, penX, penY);
                ShowTextRun(font, embedded, text, glyphStyle.FontSize);
            }
            // The advance runs along x only, so a rotated glyph does not drag the next glyph's
            // position with it.
            penX += width;
        }
    }

    /// <summary>
    /// Lays glyphs out along a flattened copy of a path. The path's own geometry never
    /// enters the content stream — only polyline points do — so path-data handling stays
    /// in one place while glyph positioning remains ours.
    /// </summary>
    private void RenderTextPath(SvgElement textElement, SvgElement textPath, SvgStyle style, double inheritedAlpha)
    {
        // The style passed in already includes the textPath's own style.
        if (!style.Visible) return;

        // Only the plain href attribute is read here, and it must name an element for which a
        // shape can be built.
        var href = textPath.Attribute("href")?.Trim();
        if (!(href is { Length: > 1 } && href.StartsWith('#') &&
            _byId.TryGetValue(href[1..], out var source) &&
            SvgShapes.Build(source, _limits) is { } pathShape))
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_TEXTPATH_UNRESOLVED",
                "Ein <textPath> verweist auf '" + href + "' — dazu gibt es keinen brauchbaren Pfad. Der "
                + "Text wurde nicht gesetzt.");
            return;
        }

        // A path can itself carry a transform; compose it only for positioning.
        var pathTransform = SvgTransformParser.Parse(source.Attribute("transform"));
        // The path's transform is folded into the points, so glyphs land where the transformed
        // path would be drawn.
        var polyline = FlattenPath(pathShape, pathTransform);
        // A path needs at least two points to give a position and a direction.
        if (polyline.Count < 2) return;

        // The last point holds the running arc length of the whole polyline.
        var total = polyline[^1].Length;
        var glyphs = new List<(string Text, SvgStyle Style, StandardFont Font, SvgFontFace? Embedded)>();
        CollectPathGlyphs(textPath, style, glyphs, 0);
        if (glyphs.Count == 0) return;

        // Percentages refer to the flattened length. For example, "50%" of a 200-unit path starts
        // at 100.
        var startOffset = ParseStartOffset(textPath.Attribute("startOffset"), total);

        var effectiveAlpha = Math.Clamp(inheritedAlpha * style.Opacity * style.FillOpacity, 0.0, 1.0);
        var wrapping = BeginElement(textElement, style, alpha: (effectiveAlpha, effectiveAlpha));

        _builder.BeginText();
        var accumulated = startOffset;
        foreach (var (text, glyphStyle, font, embedded) in glyphs)
        {
            var width = MeasureText(font, embedded, text, glyphStyle.FontSize);
            // Glyphs are placed by their midpoint. With startOffset 10 and widths 6 then 8, the
            // midpoints fall at 13 and at 10 + 6 + 4 = 20.
            var mid = accumulated + width / 2.0;
            accumulated += width;
            // A glyph whose midpoint falls before the start or past the end of the path is
            // skipped, but its width still advances the following glyphs.
            if (mid > total || mid < 0) continue;

            // Returns the point on the path and the unit tangent of the segment it falls on.
            var (x, y, tx, ty) = PointAtLength(polyline, mid);
            var fill = glyphStyle.ResolvedFill;
            if (fill.Kind == SvgPaintKind.Color)
            {
                // Anchor each glyph on its own baseline start, leaning with the tangent,
                // and step back half its width so the glyph's middle sits on the arc.
                var baselineX = x - (width / 2.0) * tx;
                var baselineY = y - (width / 2.0) * ty;
                _builder.SetFillRgb(fill.Red, fill.Green, fill.Blue)
                        .SetTextMatrix(tx, ty, ty, -tx, baselineX, baselineY);
                ShowTextRun(font, embedded, text, glyphStyle.FontSize);
            }
        }
        _builder.EndText();
        EndElement(wrapping);
    }

    /// <summary>Walks a <c>textPath</c>, keeping text, supported elements and their style context.</summary>
    private void CollectPathGlyphs(SvgElement element, SvgStyle style,
        List<(string Text, SvgStyle Style, StandardFont Font, SvgFontFace? Embedded)> glyphs, int depth)
    {
        // Past the depth limit, this walk stops silently. CollectRuns throws instead.
        if (depth > _limits.MaxUseDepth) return;

        foreach (var child in element.Children)
        {
            if (child.Name == "#text")
            {
                // Text on a path does not run inline, so every character is its own
                // positioned glyph; ligatures are not applied here.
                var run = MakeRun(Collapse(child.RawText), style, 0, 0);
                foreach (var ch in run.Text)
                    glyphs.Add((ch.ToString(), style, run.Font, run.Embedded));
            }
            else if (child.Name == "tref")
            {
                // A reference to a text element, copied onto a path character by character,
                // with the font chosen from the tref's own style.
                var trefStyle = style.Inherit(child, _stylesheet);
                // The tref's own style chooses the font. The referenced text supplies only the
                // characters.
                var run = MakeRun(ResolveTrefText(child), trefStyle, 0, 0);
                foreach (var ch in run.Text)
                    glyphs.Add((ch.ToString(), trefStyle, run.Font, run.Embedded));
            }
            else if (child.Name == "tspan")
            {
                var tspanStyle = style.Inherit(child, _stylesheet);
                // An invisible tspan and everything inside it are left out.
                if (tspanStyle.Visible)
                    CollectPathGlyphs(child, tspanStyle, glyphs, depth + 1);
            }
        }
    }

    /// <summary><c>startOffset</c> is a length along the path or a percentage of its length.</summary>
    private double ParseStartOffset(string? value, double total)
    {
        // Empty or missing means start at the beginning of the path.
        if (string.IsNullOrWhiteSpace(value)) return 0.0;
        var trimmed = value.Trim();
        if (trimmed.EndsWith('%'))
        {
            // A percentage that does not parse gives 0, not an error.
            return double.TryParse(trimmed[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
                ? total * percent / 100.0
                : 0.0;
        }
        // Other values go through Coordinate with the path length as the percentage basis.
        // Unparsable values give 0.
        return Coordinate(trimmed, total);
    }

    // -----------------------------------------------------------------
    // Path flattening
    // -----------------------------------------------------------------

    /// <summary>
    /// Converts every segment into line points with a running arc length. The shape is
    /// already absolute and cubic-normalized by the shape builder, so flattening is a
    /// small exercise; curves are subdivided finely enough that glyphs land on the arc
    /// rather than chording across it.
    /// </summary>
    private static List<PathPoint> FlattenPath(SvgShape shape, SvgMatrix transform)
    {
        // Each point carries the running arc length up to itself. PointAtLength searches these
        // lengths.
        var points = new List<PathPoint>();
        var current = (X: 0.0, Y: 0.0);
        var start = (X: 0.0, Y: 0.0);
        double length = 0;
        // With the identity transform, points are used as they are and not multiplied.
        var identity = transform == SvgMatrix.Identity;

        foreach (var segment in shape.Segments)
        {
            switch (segment.Kind)
            {
                case SvgSegmentKind.MoveTo:
                    // The subpath start is remembered so that Close can return to it.
                    start = current = (segment.X, segment.Y);
                    // A move starts a new subpath; the jump adds no length.
                    Add(current.X, current.Y, jump: true);
                    break;
                case SvgSegmentKind.LineTo:
                    current = (segment.X, segment.Y);
                    Add(current.X, current.Y);
                    break;
                case SvgSegmentKind.CurveTo:
                    // 24 straight pieces per cubic curve. For example, step 12 evaluates the curve
                    // at t = 0.5.
                    for (var step = 1; step <= 24; step++)
                    {
                        var t = step / 24.0;
                        var mt = 1.0 - t;
                        // The cubic Bernstein form, with the current point as the first control
                        // point and segment.X as the end point.
                        var x = (mt * mt * mt * current.X)
                              + (3 * mt * mt * t * segment.X1)
                              + (3 * mt * t * t * segment.X2)
                              + (t * t * t * segment.X);
                        var y = (mt * mt * mt * current.Y)
                              + (3 * mt * mt * t * segment.Y1)
                              + (3 * mt * t * t * segment.Y2)
                              + (t * t * t * segment.Y);
                        Add(x, y);
                    }
                    // The next segment starts from the curve's end point.
                    current = (segment.X, segment.Y);
                    break;
                case SvgSegmentKind.Close:
                    // Closing returns to the subpath start and adds that point, so the closing
                    // edge counts in the length.
                    current = start;
                    Add(current.X, current.Y);
                    break;
            }
        }
        return points;

        void Add(double x, double y, bool jump = false)
        {
            // The transform folds in as each point is added, because arc length is the
            // on-screen distance — flattening first and transforming after would weight
            // every segment by the wrong amount under a non-uniform matrix.
            if (!identity)
                (x, y) = transform.Apply(x, y);

            // The first point and jump points leave the running length unchanged.
            if (points.Count > 0 && !jump)
            {
                var previous = points[^1];
                length += Math.Sqrt(((x - previous.X) * (x - previous.X)) + ((y - previous.Y) * (y - previous.Y)));
            }
            // The length is stored after the point's distance has been added, so each point holds
            // the distance from the path start to itself.
            points.Add(new PathPoint(x, y, length));
        }
    }

    /// <summary>Where along the polyline an arc length falls, plus the tangent there.</summary>
    private static (double X, double Y, double TangentX, double TangentY) PointAtLength(
        List<PathPoint> polyline, double target)
    {
        // Segments are scanned in order. The first one whose end length reaches the target wins;
        // the last segment takes anything beyond the end.
        for (var i = 1; i < polyline.Count; i++)
        {
            var a = polyline[i - 1];
            var b = polyline[i];
            if (target > b.Length && i < polyline.Count - 1)
                continue;

            var span = b.Length - a.Length;
            // Linear interpolation within the segment, clamped. For lengths 10 and 30 and a target
            // of 15, t = (15 - 10) / 20 = 0.25. A zero span uses the segment's start.
            var t = span <= 0 ? 0.0 : Math.Clamp((target - a.Length) / span, 0.0, 1.0);
            var x = a.X + ((b.X - a.X) * t);
            var y = a.Y + ((b.Y - a.Y) * t);

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var magnitude = Math.Sqrt((dx * dx) + (dy * dy));
            // A zero-length segment falls back to a horizontal tangent (1,0) instead of dividing
            // by zero.
            return magnitude > 0
                ? (x, y, dx / magnitude, dy / magnitude)
                : (x, y, 1.0, 0.0);
        }

        // Reached only when the polyline has fewer than two points. With two or more, the loop
        // always returns.
        var end = polyline[^1];
        return (end.X, end.Y, 1.0, 0.0);
    }

    // =================================================================
    //  Text runs and font resolution
    // =================================================================

    /// <summary>
    /// Walks a text element subtree keeping prose together. Runs continue the open chunk;
    /// only a tspan with its own <c>x</c> or <c>y</c> opens a new one. Other child elements
    /// are rendered as ordinary elements.
    /// </summary>
    private void CollectRuns(SvgElement element, SvgStyle style, List<SvgTextChunk> chunks,
        ref SvgTextChunk current, ref (double X, double Y) pen, int depth)
    {
        // Deep tspan nesting aborts the render here, unlike the silent stop in CollectPathGlyphs.
        if (depth > _limits.MaxUseDepth)
            throw new InvalidDataException(
                $"SVG: die <tspan>-Verschachtelung ist tiefer als {_limits.MaxUseDepth} — die Datei ist "
                + "entweder fehlerhaft oder darauf angelegt, den Speicher zu erschoepfen.");

        foreach (var child in element.Children)
        {
            if (child.Name == "#text")
            {
                // A whitespace-only node collapses to one space, not to an empty string, so it
                // still yields a run.
                var text = Collapse(child.RawText);
                if (text.Length != 0)
                    current.Runs.Add(MakeRun(text, style, 0, 0));
            }
            else if (child.Name == "tref")
            {
                // tref copies another text element's character data into this position. It never
                // positions anything itself; only the referenced text is taken over.
                var trefStyle = style.Inherit(child, _stylesheet);
                var text = ResolveTrefText(child);
                // A tref that resolves to no text adds nothing and opens no chunk.
                if (text.Length > 0)
                    current.Runs.Add(MakeRun(text, trefStyle, 0, 0));
            }
            else if (child.Name != "tspan")
            {
                // Any other element inside text, such as a shape, is drawn immediately. That is
                // before the text itself, at alpha 1 and use depth 0, outside the text element's
                // transform and alpha wrapping.
                RenderElement(child, style, 1.0, 0);
            }
            else
            {
                var tspanStyle = style.Inherit(child, _stylesheet);
                // An invisible tspan is skipped whole, along with its own dx and dy.
                if (!tspanStyle.Visible) continue;

                var hasX = !string.IsNullOrWhiteSpace(child.Attribute("x"));
                var hasY = !string.IsNullOrWhiteSpace(child.Attribute("y"));
                // Only the first number of a list is used here. Per-glyph lists are handled by
                // EmitPerGlyph on the text element.
                var absX = hasX ? Coordinate(FirstNumber(child.Attribute("x")), _viewportWidth) : 0;
                var absY = hasY ? Coordinate(FirstNumber(child.Attribute("y")), _viewportHeight) : 0;
                var dx = Coordinate(FirstNumber(child.Attribute("dx")), _viewportWidth);
                var dy = Coordinate(FirstNumber(child.Attribute("dy")), _viewportHeight);

                if (hasX || hasY)
                {
                    // A missing coordinate keeps the pen's value. For example, a tspan with only
                    // y="40" keeps the current x.
                    pen = (hasX ? absX : pen.X, hasY ? absY : pen.Y);
                    // The new chunk starts at the new position plus dx and dy, and takes the
                    // tspan's text-anchor.
                    current = new SvgTextChunk { X = pen.X + dx, Y = pen.Y + dy, Anchor = tspanStyle.TextAnchor };
                    chunks.Add(current);
                    // The pen follows the text so a following tspan with no position
                    // of its own continues from here rather than restarting at zero.
                    pen = (current.X, current.Y);
                    // The new chunk's position already includes dx/dy; they must not be
                    // added to its first run a second time.
                    dx = dy = 0;
                }

                var inheritedDx = (dx, dy);
                // Marks where this tspan's runs begin, so its first run can be found after the
                // recursion.
                var runCountBefore = current.Runs.Count;
                CollectRuns(child, tspanStyle, chunks, ref current, ref pen, depth + 1);

                // A tspan's dx/dy is an offset applied to its first glyph. When the tspan
                // reuses the open chunk (no new position) the offset would otherwise be
                // dropped, which moves superscripts, subscripts and small-caps shifts.
                if ((inheritedDx.dx != 0 || inheritedDx.dy != 0) && current.Runs.Count > runCountBefore)
                {
                    var first = current.Runs[runCountBefore];
                    // The with-expression replaces the run's Dx and Dy. A child tspan's offset set
                    // on the same first run during recursion is overwritten.
                    current.Runs[runCountBefore] = first with { Dx = inheritedDx.dx, Dy = inheritedDx.dy };
                }
            }
        }
    }

    /// <summary>
    /// Resolves a <c>tref</c> to the character data of the element it references, whitespace
    /// collapsed; the target's markup is not carried over.
    /// </summary>
    private string ResolveTrefText(SvgElement tref)
    {
        // Only the plain href attribute is read. An unresolved reference gives an empty string and
        // a finding.
        var href = tref.Attribute("href")?.Trim();
        if (!(href is { Length: > 1 } && href.StartsWith('#') && _byId.TryGetValue(href[1..], out var target)))
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_TREF_UNRESOLVED",
                "Ein <tref> verweist auf '" + href + "' — dazu gibt es im Dokument kein Element. Es wurde kein "
                + "Text uebernommen.");
            return string.Empty;
        }

        var builder = new StringBuilder();
        // Text from the whole subtree is concatenated raw, then collapsed once, so whitespace
        // across node boundaries merges into one space.
        CollectDescendantText(target, builder, 0);
        return Collapse(builder.ToString());
    }

    private void CollectDescendantText(SvgElement element, StringBuilder builder, int depth)
    {
        // Depth-limited silently. Text beyond the limit is just left out.
        if (depth > _limits.MaxDepth) return;
        foreach (var child in element.Children)
        {
            if (child.Name == "#text")
                builder.Append(child.RawText);
            else
                CollectDescendantText(child, builder, depth + 1);
        }
    }

    /// <summary>
    /// Builds a text run. An embedded (@font-face) or system font wins; otherwise the family
    /// maps to one of the standard 14 fonts, and characters outside WinAnsi become '?'.
    /// </summary>
    private SvgTextRun MakeRun(string text, SvgStyle style, double dx, double dy)
    {
        // A font-face embedded through @font-face takes priority over a system font with the same
        // family list.
        var embedded = ResolveEmbeddedFont(style.FontFamily)
            ?? ResolveSystemFont(style.FontFamily, style.FontBold, style.FontItalic);
        // The standard font is resolved in every case. It is kept as a fallback and marks whether
        // the family matched one of the 14.
        var font = SvgTextFont.Resolve(style.FontFamily, style.FontBold, style.FontItalic, out var matchedFamily);
        // An embedded or system face keeps the text unchanged and skips both substitution
        // findings.
        if (embedded is not null)
            return new SvgTextRun(text, font, style.FontSize, style, dx, dy, embedded);

        // Reported only when a family was named and neither an embedded face, a system font nor a
        // standard font matched it.
        if (!string.IsNullOrWhiteSpace(style.FontFamily) && matchedFamily is null)
            _findings.Add(SvgFindingSeverity.Note, "SVG_FONT_SUBSTITUTED",
                "Die Schrift '" + style.FontFamily + "' liegt nicht vor und ist keiner der 14 Standardschriften "
                + "zuzuordnen — gesetzt wurde Helvetica. Der Text laeuft dadurch anders breit. Wer die "
                + "Originalschrift braucht, wandelt den Text im Zeichenprogramm in Pfade um.");

        // Checked per run, so every run containing such characters adds its own finding.
        if (!WinAnsiEncoding.IsRepresentable(text))
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_TEXT_CHARACTER_SUBSTITUTED",
                "Der Text enthaelt Zeichen ausserhalb der WinAnsi-Kodierung (etwa kyrillisch, griechisch oder "
                + "CJK). Die 14 Standardschriften koennen sie nicht darstellen; sie erscheinen als Fragezeichen. "
                + "Wandeln Sie solchen Text im Zeichenprogramm in Pfade um.");
            // Characters that cannot be encoded become '?', so the run measures and shows what is
            // actually printed.
            text = Substitute(text);
        }
        return new SvgTextRun(text, font, style.FontSize, style, dx, dy);
    }

    private SvgFontFace? ResolveSystemFont(string? familyList, bool bold, bool italic)
    {
        // No configured font directories, or no match, means no system face.
        if (_systemFonts?.Find(familyList, bold, italic) is not { } found) return null;

        // The key uses the matched family's name from the lookup, not the requested list, so
        // different lists that reach the same file share one face.
        var key = $"{found.Item1.ToLowerInvariant()}|{bold}|{italic}";
        if (!_systemFaces.TryGetValue(key, out var face))
        {
            // The name is numbered from the shared cache's size, which keeps names unique across
            // parent and child renderers.
            face = new SvgFontFace($"SvgSys{_systemFaces.Count + 1}", found.Item2, found.Item3);
            _systemFaces[key] = face;
        }
        return face;
    }

    private static string Substitute(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
            sb.Append(WinAnsiEncoding.TryEncode(ch, out _) ? ch : '?');
        return sb.ToString();
    }

    // =================================================================
    //  Embedded fonts (@font-face)
    // =================================================================

    private void ParseFontFaces()
    {
        // Without style blocks, no font can be embedded.
        if (_styleBlocks.Count == 0) return;

        var css = string.Join("\n", _styleBlocks);
        var position = 0;
        while (true)
        {
            // A plain text search for each @font-face rule, ignoring case, without a full CSS
            // parse.
            var at = css.IndexOf("@font-face", position, StringComparison.OrdinalIgnoreCase);
            if (at < 0) break;
            var open = css.IndexOf('{', at);
            if (open < 0) break;
            // The body ends at the first '}' after the opening brace. A missing brace stops the
            // scan, leaving the rules found so far.
            var close = css.IndexOf('}', open);
            if (close < 0) break;
            // Scanning resumes after the body, so each rule is read once.
            position = close + 1;
            RegisterFontFace(css.Substring(open + 1, close - open - 1));
        }
    }

    private void RegisterFontFace(string body)
    {
        var family = ReadFontFamily(body);
        var url = ReadUrl(body);
        // A rule lacking family or url is ignored without a finding.
        if (string.IsNullOrEmpty(family) || string.IsNullOrEmpty(url)) return;

        var bytes = ExtractDataUriBytes(url);
        // Any null result, including a data: URI that is not base64 or does not decode, is
        // reported with this finding.
        if (bytes is null)
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_FONT_FACE_EXTERNAL",
                "Eine @font-face-Regel fuer '" + family + "' verweist ueber eine externe URL (kein data:-URI). "
                + "Externe Ressourcen werden aus Sicherheitsgruenden nicht nachgeladen — der damit gesetzte Text "
                + "erscheint in einer der 14 Standardschriften.");
            return;
        }

        TrueTypeFont font;
        try
        {
            // The font is parsed once here. Measuring and glyph lookup reuse this parsed instance.
            font = TrueTypeFont.Parse(bytes);
        }
        catch (InvalidDataException)
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_FONT_FACE_UNREADABLE",
                "Die per @font-face fuer '" + family + "' eingebettete Schriftdatei liess sich nicht lesen. Der "
                + "damit gesetzte Text erscheint in einer der 14 Standardschriften.");
            return;
        }

        var key = family.ToLowerInvariant();
        // The first rule for a family wins. A later @font-face for the same family, such as a bold
        // face, is ignored.
        if (!_embeddedFontFaces.ContainsKey(key))
            _embeddedFontFaces[key] = new SvgFontFace($"SvgEmb{_embeddedFontFaces.Count + 1}", bytes, font);
    }

    private static string? ReadFontFamily(string body)
    {
        // Takes the first "font-family" in the body. The value runs up to the next ';' or to the
        // end of the body.
        var name = body.IndexOf("font-family", StringComparison.OrdinalIgnoreCase);
        if (name < 0) return null;
        var colon = body.IndexOf(':', name);
        if (colon < 0) return null;
        var end = body.IndexOf(';', colon);
        var value = end >= 0 ? body.Substring(colon + 1, end - colon - 1) : body.Substring(colon + 1);
        // Surrounding quotes are removed. For example, ` font-family: "Open Sans";` yields Open
        // Sans.
        return value.Trim().Trim('"', '\'').Trim();
    }

    private static string? ReadUrl(string body)
    {
        // Takes the first url( in the body. Further src entries are not read.
        var url = body.IndexOf("url(", StringComparison.OrdinalIgnoreCase);
        if (url < 0) return null;
        var start = url + 4;
        var close = body.IndexOf(')', start);
        var value = close >= 0 ? body.Substring(start, close - start) : body.Substring(start);
        // The value runs up to the first ')' and has its quotes removed, so url('data:...') and
        // url(data:...) give the same string.
        return value.Trim().Trim('"', '\'');
    }

    private static byte[]? ExtractDataUriBytes(string src)
    {
        var data = src.IndexOf("data:", StringComparison.OrdinalIgnoreCase);
        if (data < 0) return null;
        var comma = src.IndexOf(',', data);
        if (comma < 0) return null;
        // The header between "data:" and the comma must mention base64. Other data: URIs return
        // null.
        if (!src.Substring(data, comma - data).Contains("base64", StringComparison.OrdinalIgnoreCase)) return null;

        var close = src.IndexOf(')', comma);
        var payload = close >= 0 ? src.Substring(comma + 1, close - comma - 1) : src.Substring(comma + 1);
        // Whitespace is removed, so base64 wrapped across lines still decodes.
        payload = new string(payload.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        try
        {
            // A payload that cannot be decoded returns null instead of throwing.
            return Convert.FromBase64String(payload);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private SvgRenderer.SvgFontFace? ResolveEmbeddedFont(string? familyList)
    {
        if (_embeddedFontFaces.Count == 0) return null;

        // Families are tried in list order. The first one with an embedded face wins, compared
        // lowercased.
        foreach (var family in SvgTextFont.SplitFamilies(familyList))
            if (_embeddedFontFaces.TryGetValue(family.ToLowerInvariant(), out var face))
                return face;
        return null;
    }

    private string UseEmbeddedFont(SvgFontFace face)
    {
        // A face is registered only the first time it is shown, so the fonts returned are the ones
        // actually used by this renderer.
        if (!_embeddedFonts.ContainsKey(face.ResourceName))
        {
            var ligatureText = new Dictionary<int, string>();
            // The dictionary is shared by reference with SvgEmbeddedFont. Ligatures recorded later
            // by ShowTextRun still reach the font entry.
            _ligatureText[face.ResourceName] = ligatureText;
            _embeddedFonts[face.ResourceName] = new SvgEmbeddedFont(face.ResourceName, face.Bytes, ligatureText);
        }
        return face.ResourceName;
    }

    private static double MeasureText(StandardFont font, SvgFontFace? embedded, string text, double size)
    {
        // Standard fonts are measured from their built-in metrics.
        if (embedded is null) return Standard14Fonts.Measure(font, text, size);

        var tt = embedded.Font;
        // A font reporting no units-per-em falls back to 1000.
        var units = tt.UnitsPerEm <= 0 ? 1000.0 : tt.UnitsPerEm;
        var gids = GidsForText(tt, text);
        // Ligatures are applied before measuring, so the width matches the glyphs ShowTextRun will
        // emit. For example, an advance of 1024 at 2048 units per em and size 12 gives 6.
        var merged = tt.ApplyLigatures(gids);
        double width = 0;
        var previous = -1;
        foreach (var run in merged)
        {
            // Kerning is added between each pair of consecutive merged glyphs.
            if (previous >= 0) width += tt.Kerning(previous, run.Glyph) / units * size;
            width += tt.AdvanceWidth(run.Glyph) / units * size;
            previous = run.Glyph;
        }
        return width;
    }

    private static List<int> GidsForText(TrueTypeFont tt, string text)
    {
        var gids = new List<int>();
        // Enumerated by rune, so a character outside the BMP maps to one glyph rather than two.
        foreach (var rune in text.EnumerateRunes())
            gids.Add(tt.GidForCodepoint(rune.Value));
        return gids;
    }

    private void ShowTextRun(StandardFont font, SvgFontFace? embedded, string text, double size)
    {
        if (embedded is null)
        {
            // Standard fonts are shown as WinAnsi bytes. MakeRun has already replaced anything
            // that cannot be encoded.
            _builder.SetFont(UseFont(font), size)
                    .ShowBytes(WinAnsiEncoding.Encode(text));
            return;
        }

        var tt = embedded.Font;
        var units = tt.UnitsPerEm <= 0 ? 1000.0 : tt.UnitsPerEm;
        // Runes are kept, because ligature runs point back into them by index.
        var runes = text.EnumerateRunes().ToArray();
        var gids = new List<int>(runes.Length);
        foreach (var r in runes) gids.Add(tt.GidForCodepoint(r.Value));

        var merged = tt.ApplyLigatures(gids);
        // Registers the font on first use and returns its resource name.
        var fontName = UseEmbeddedFont(embedded);
        var ligatureText = _ligatureText[fontName];

        var glyphs = new List<int>(merged.Count);
        var deltas = new List<double>(merged.Count);
        var anyDelta = false;
        var previous = -1;
        foreach (var run in merged)
        {
            if (previous >= 0)
            {
                var kern = tt.Kerning(previous, run.Glyph);
                // One delta per glyph after the first, in thousandths of text space, negated
                // because a positive value moves the next glyph left. For example, a kern of -100
                // at 1000 units per em gives +100 and pulls the pair closer.
                deltas.Add(kern == 0 ? 0 : -kern / units * 1000.0);
                anyDelta |= kern != 0;
            }
            // A glyph standing for several runes records those characters, so the font's ToUnicode
            // can map the ligature back to its text.
            if (run.Length > 1)
            {
                var chars = new StringBuilder();
                for (var i = 0; i < run.Length; i++) chars.Append(runes[run.FirstIndex + i].ToString());
                ligatureText[run.Glyph] = chars.ToString();
            }
            glyphs.Add(run.Glyph);
            previous = run.Glyph;
        }

        _builder.SetFont(fontName, size);
        // The kerned form is used only when some pair actually kerns.
        if (anyDelta) _builder.ShowGlyphsKerned(glyphs, deltas); else _builder.ShowGlyphs(glyphs);
    }

    private void EmitChunk(SvgTextChunk chunk)
    {
        // A chunk with no runs, such as the first chunk of a text that opens with a positioned
        // tspan, emits nothing.
        if (chunk.Runs.Count == 0) return;

        double total = 0;
        // The chunk width includes each run's Dx but not Dy, since only the horizontal extent
        // matters for anchoring.
        foreach (var run in chunk.Runs)
            total += run.Dx + MeasureText(run.Font, run.Embedded, run.Text, run.Size);

        // The anchor shifts the whole chunk. For example, x 100 and width 40 start at 80 for
        // middle and at 60 for end.
        var startX = chunk.Anchor switch
        {
            SvgTextAnchor.Middle => chunk.X - (total / 2.0),
            SvgTextAnchor.End => chunk.X - total,
            _ => chunk.X,
        };

        var penX = startX;
        var penY = chunk.Y;
        foreach (var run in chunk.Runs)
        {
            // The offsets accumulate, so a run's Dx and Dy also shift every run after it in the
            // chunk.
            penX += run.Dx;
            penY += run.Dy;
            var fill = run.Style.ResolvedFill;
            // Text whose fill is not a plain color, such as a gradient or none, is not painted but
            // still takes up its width.
            if (fill.Kind != SvgPaintKind.Color)
            {
                penX += MeasureText(run.Font, run.Embedded, run.Text, run.Size);
                continue;
            }

            _builder.SetFillRgb(fill.Red, fill.Green, fill.Blue)
                .SetTextMatrix(1, 0, 0, -1, penX, penY);
            ShowTextRun(run.Font, run.Embedded, run.Text, run.Size);

            // Re-measured per run, matching the widths summed for the anchor above.
            penX += MeasureText(run.Font, run.Embedded, run.Text, run.Size);
        }
    }

    /// <summary>
    /// Never throws. Null, blank, unparsable or non-finite values all give 0.
    /// </summary>
    private static double Coordinate(string? value, double percentBasis)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0.0;
        try
        {
            var units = SvgLength.ParseUserUnits(value, percentBasis);
            return double.IsFinite(units) ? units : 0.0;
        }
        catch (InvalidDataException)
        {
            return 0.0;
        }
    }

    private string UseFont(StandardFont font)
    {
        // Registering the font here makes every font name written to the content appear in the
        // returned font map.
        var name = Standard14Fonts.ResourceName(font);
        _fonts.TryAdd(name, font);
        return name;
    }

    /// <summary>
    /// Collapses a raw text node the way a user agent does: newlines and indentation
    /// carry no meaning, so each whitespace run becomes one space.
    /// </summary>
    private static string Collapse(string raw)
    {
        // Whitespace runs become one space, and spaces at the start and end are kept. For example,
        // "  a\n  b  " gives " a b ".
        var sb = new StringBuilder(raw.Length);
        var pendingSpace = false;
        foreach (var ch in raw)
        {
            if (ch is ' ' or '\t' or '\n' or '\r' or '\f' or '\v')
            {
                pendingSpace = true;
            }
            else
            {
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(ch);
            }
        }
        // A trailing whitespace run still produces its single space.
        if (pendingSpace) sb.Append(' ');
        return sb.ToString();
    }

    /// <summary>The leading number of a value that may carry extra tokens, for instance <c>"10 40"</c>.</summary>
    private static string? FirstNumber(string? value)
    {
        // Null passes through, and Coordinate turns it into 0.
        if (value is null) return null;
        var trimmed = value.Trim();
        // The first space, comma, tab or newline ends the first number. For example, both "10 40"
        // and "10,40" give "10".
        var split = trimmed.IndexOfAny([' ', ',', '\t', '\r', '\n']);
        return split < 0 ? trimmed : trimmed[..split];
    }

    /// <summary>Parses every number in a list; non-finite entries become zero.</summary>
    private static List<double> ParseNumberList(string? value, double percentBasis)
    {
        var result = new List<double>();
        if (string.IsNullOrWhiteSpace(value)) return result;
        // Reads numbers one after another until the scanner fails. Infinite or NaN entries become
        // 0, and a blank value gives an empty list.
        var scanner = new SvgNumberScanner(value.AsSpan());
        while (scanner.TryReadNumber(out var number))
            result.Add(double.IsFinite(number) ? number : 0.0);
        return result;
    }

    /// <summary>
    /// Any rotate attribute, even a single angle, switches to per-glyph placement. For x, y, dx and
    /// dy it takes at least two numbers.
    /// </summary>
    private static bool HasPerGlyphList(SvgElement element) =>
        HasMultiple(element.Attribute("x")) || HasMultiple(element.Attribute("y"))
        || HasMultiple(element.Attribute("dx")) || HasMultiple(element.Attribute("dy"))
        || !string.IsNullOrWhiteSpace(element.Attribute("rotate"));

    private static bool HasMultiple(string? value)
    {
        // Blank values have no numbers to count.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var scanner = new SvgNumberScanner(value.AsSpan());
        var count = 0;
        while (scanner.TryReadNumber(out _) && count < 2) count++;
        // The scan stops after two numbers, so even a long list costs little.
        return count >= 2;
    }

    // =================================================================
    //  Shapes and markers
    // =================================================================

    private void RenderShape(SvgElement element, SvgShape shape, SvgStyle style, double inheritedAlpha)
    {
        // A shape that reports itself as not fillable gets no fill, whatever its style says.
        var fill = shape.Fillable ? style.ResolvedFill : SvgPaint.None;
        var stroke = style.ResolvedStroke;

        // A paint server maps through the element's CTM at the time of use.
        var elementCtm = _ctm.Concat(ElementTransform(element, null));
        // The box is in the shape's own user space. Object-bounding-box gradients and patterns
        // need it.
        var bbox = SvgBoundingBox.Of(shape);
        var fillResolved = ResolvePaint(fill, "fill", elementCtm, bbox);
        var strokeResolved = ResolvePaint(stroke, "stroke", elementCtm, bbox);

        var drawFill = fillResolved is not null;
        // A stroke width of zero draws no stroke, even with a stroke paint set.
        var drawStroke = strokeResolved is not null && style.StrokeWidth > 0;
        // With nothing to paint, the element writes nothing, and its markers are skipped as well.
        if (!drawFill && !drawStroke) return;

        // Fill and stroke get separate alphas. For example, opacity 0.5 with fill-opacity 0.8 and
        // stroke-opacity 1 gives 0.4 for fill and 0.5 for stroke.
        var wrapping = BeginElement(element, style,
            alpha: (
                Math.Clamp(inheritedAlpha * style.Opacity * style.FillOpacity, 0.0, 1.0),
                Math.Clamp(inheritedAlpha * style.Opacity * style.StrokeOpacity, 0.0, 1.0)));

        // A tiling pattern paints by re-emitting its own content as tiles inside the
        // shape's clip; the stroke, if any, is drawn on top afterwards.
        if (drawFill && fillResolved!.TilingPattern is { } tiling)
        {
            // Tiles are drawn inside their own saved state and clipped to the shape, so the stroke
            // below is unaffected by the clip.
            PaintTilingPattern(tiling, shape, bbox, style.FillEvenOdd);

            if (drawStroke)
            {
                // A pattern stroke and a color stroke are set the same way as on the ordinary path
                // further down.
                if (strokeResolved!.PatternName is { } strokePattern)
                    _builder.SetStrokePattern(strokePattern);
                else
                    _builder.SetStrokeRgb(strokeResolved.Color!.Red, strokeResolved.Color.Green,
                        strokeResolved.Color.Blue);
                _builder.SetLineWidth(style.StrokeWidth)
                    .SetLineCap(style.LineCap)
                    .SetLineJoin(style.LineJoin)
                    .SetMiterLimit(style.MiterLimit)
                    .SetDashPattern(style.DashArray, style.DashOffset);
                // The geometry is written a second time, because the tiling pass used the first
                // copy as its clip.
                EmitGeometry(shape, null);
                _builder.Stroke();
            }

            EndElement(wrapping);
            // Markers are drawn after the element's wrapping is closed. DrawMarker applies the
            // element transform itself.
            RenderMarkers(element, shape, style);
            return;
        }

        if (drawFill && fillResolved!.AlphaShading is { } alphaShading)
        {
            // The color pattern is installed as the fill paint, and an alpha
            // soft mask modulates its coverage with the gradient's stop opacities.
            var softMask = BuildAlphaSoftMask(
                shape, alphaShading, fillResolved.AlphaMatrix, style.FillEvenOdd);
            // The soft mask sits inside its own save and restore, so it modulates the fill only.
            // The stroke after it is unmasked.
            _builder.SaveState()
                    .SetExtGState(softMask)
                    .SetFillPattern(fillResolved.PatternName!);
            EmitGeometry(shape, null);
            if (!style.FillEvenOdd) _builder.Fill(); else _builder.FillEvenOdd();
            _builder.RestoreState();

            if (drawStroke)
            {
                if (strokeResolved!.PatternName is { } strokePattern)
                    _builder.SetStrokePattern(strokePattern);
                else
                    _builder.SetStrokeRgb(strokeResolved.Color!.Red, strokeResolved.Color.Green,
                        strokeResolved.Color.Blue);
                _builder.SetLineWidth(style.StrokeWidth)
                    .SetLineCap(style.LineCap)
                    .SetLineJoin(style.LineJoin)
                    .SetMiterLimit(style.MiterLimit)
                    .SetDashPattern(style.DashArray, style.DashOffset);
                // The stroke is written as a separate path after the masked fill.
                EmitGeometry(shape, null);
                _builder.Stroke();
            }

            EndElement(wrapping);
            RenderMarkers(element, shape, style);
            return;
        }

        if (drawFill)
        {
            // A gradient fill arrives as a pattern name. A plain or single-stop color arrives as
            // Color.
            if (fillResolved!.PatternName is { } patternName)
                _builder.SetFillPattern(patternName);
            else
                _builder.SetFillRgb(fillResolved.Color!.Red, fillResolved.Color.Green, fillResolved.Color.Blue);
        }

        if (drawStroke)
        {
            if (strokeResolved!.PatternName is { } patternName)
                _builder.SetStrokePattern(patternName);
            else
                _builder.SetStrokeRgb(strokeResolved.Color!.Red, strokeResolved.Color.Green, strokeResolved.Color.Blue);

            _builder.SetLineWidth(style.StrokeWidth)
                .SetLineCap(style.LineCap)
                .SetLineJoin(style.LineJoin)
                .SetMiterLimit(style.MiterLimit)
                .SetDashPattern(style.DashArray, style.DashOffset);
        }

        EmitGeometry(shape, null);
        // With both fill and stroke, one path is filled and then stroked in a single operation.
        if (drawFill && drawStroke)
        {
            if (!style.FillEvenOdd) _builder.FillThenStroke(); else _builder.FillThenStrokeEvenOdd();
        }
        else if (drawFill)
        {
            if (!style.FillEvenOdd) _builder.Fill(); else _builder.FillEvenOdd();
        }
        else
        {
            _builder.Stroke();
        }

        EndElement(wrapping);
        // Markers follow every path that painted something.
        RenderMarkers(element, shape, style);
    }

    /// <summary>
    /// Stamps <c>marker-start</c>/<c>marker-mid</c>/<c>marker-end</c> (or the shorthand
    /// <c>marker</c>) on the vertices of a path, line, polyline or polygon.
    /// </summary>
    private void RenderMarkers(SvgElement element, SvgShape shape, SvgStyle style)
    {
        // Only these four element names carry markers. A rect, circle or ellipse never gets them.
        if (element.Name is not ("path" or "line" or "polyline" or "polygon")) return;

        var general = element.Attribute("marker");
        // A specific marker-start, marker-mid or marker-end overrides the marker shorthand.
        var start = element.Attribute("marker-start") ?? general;
        var mid = element.Attribute("marker-mid") ?? general;
        var end = element.Attribute("marker-end") ?? general;
        if (start is null && mid is null && end is null) return;

        // The vertices the shape builder reports, each with its position and direction.
        var vertices = SvgMarker.Ecken(shape);
        if (vertices.Count == 0) return;

        var elementCtm = _ctm.Concat(ElementTransform(element, null));
        var strokeWidth = style.StrokeWidth;
        for (var i = 0; i < vertices.Count; i++)
        {
            // With a single vertex, first and last both hold, and the start marker is the one
            // used.
            var first = i == 0;
            var last = i == vertices.Count - 1;
            var reference = first ? start : last ? end : mid;
            // Each vertex resolves its reference again. An unresolved reference just leaves that
            // vertex without a marker.
            var marker = ResolveMarker(reference);
            if (marker is not null)
                DrawMarker(marker, vertices[i], first, elementCtm, strokeWidth);
        }
    }

    private SvgElement? ResolveMarker(string? reference)
    {
        // Only url(#id) naming an element called marker resolves. Anything else gives null without
        // a finding.
        var value = reference?.Trim();
        if (string.IsNullOrEmpty(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase)
            || !value.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) return null;

        var close = value.IndexOf(')', StringComparison.Ordinal);
        var inner = close < 0 ? string.Empty : value[4..close].Trim().Trim('\'', '"');
        var id = inner.StartsWith('#') && inner.Length > 1 ? inner[1..] : null;
        return id is not null && _byId.TryGetValue(id, out var marker) && marker.Name == "marker"
            ? marker : null;
    }

    /// <summary>Draws one marker at one vertex under the element's placement.</summary>
    private void DrawMarker(SvgElement marker, SvgMarkerEcke vertex, bool isFirst,
        SvgMatrix elementCtm, double strokeWidth)
    {
        // Stops at 4 nested marker levels, so a marker whose content carries markers cannot
        // recurse forever.
        if (_markerDepth >= 4) return;

        // SvgMarker.Matrix places and scales the marker at the vertex. A null result means the
        // marker is not drawn.
        var local = SvgMarker.Matrix(marker, vertex, isFirst, strokeWidth);
        if (local is not { } matrix) return;
        var combined = elementCtm.Concat(matrix);
        // A non-finite matrix skips the marker rather than writing NaN into the content.
        if (!combined.IsFinite) return;

        var previousCtm = _ctm;
        // The combined matrix is written as one transform, and it also becomes _ctm for the
        // marker's content.
        _builder.SaveState().Transform(combined.A, combined.B, combined.C, combined.D, combined.E, combined.F);
        _ctm = combined;
        ++_markerDepth;
        // The marker's content inherits from the marker element, not from the shape. It is drawn
        // at alpha 1 and use depth 0.
        RenderChildren(marker, SvgStyle.Initial.Inherit(marker, _stylesheet), 1.0, 0);
        --_markerDepth;
        _ctm = previousCtm;
        _builder.RestoreState();
    }

    // =================================================================
    //  Tiling patterns
    // =================================================================

    /// <summary>
    /// Repaints a tiling pattern as a grid of copies of its own content, clipped to the shape.
    /// The pattern's own <c>patternTransform</c> applies to the whole grid; the tile range is
    /// found by mapping the shape's box back through its inverse.
    /// </summary>
    private void PaintTilingPattern(SvgElement pattern, SvgShape shape,
        (double X, double Y, double Width, double Height)? box, bool fillEvenOdd)
    {
        // Caps pattern-within-pattern nesting at 4.
        if (_patternDepth >= 4)
        {
            Skip("SVG_PATTERN_SKIPPED", SvgFindingSeverity.Note,
                "Ein <pattern> ist mehr als vierfach verschachtelt. Die Kachelung wurde an dieser Tiefe "
                + "abgebrochen, damit ein sich selbst verweisendes Muster nicht endlos laeuft.");
            return;
        }

        // Without a box of positive size there is no reference frame for the tiles.
        if (box is not { Width: > 0, Height: > 0 } area)
        {
            Skip("SVG_PATTERN_SKIPPED", SvgFindingSeverity.Note,
                "Ein <pattern> soll eine Form ohne (oder mit entarteter) Begrenzung fuellen. Ohne Box gibt es "
                + "keinen ehrlichen Bezug fuer die Kachelung; die Flaeche bleibt leer.");
            return;
        }

        // Without userSpaceOnUse, x, y, width and height are fractions of the shape's box.
        var userSpace = string.Equals(pattern.Attribute("patternUnits"), "userSpaceOnUse", StringComparison.Ordinal);
        var px = SvgLength.ParseUserUnitsOrDefault(pattern.Attribute("x"), 0, 0);
        var py = SvgLength.ParseUserUnitsOrDefault(pattern.Attribute("y"), 0, 0);
        var pw = SvgLength.ParseUserUnitsOrDefault(pattern.Attribute("width"), 0, 0);
        var ph = SvgLength.ParseUserUnitsOrDefault(pattern.Attribute("height"), 0, 0);

        double tileX, tileY, tileWidth, tileHeight;
        if (userSpace)
        {
            (tileX, tileY, tileWidth, tileHeight) = (px, py, pw, ph);
        }
        else
        {
            // For example, box (10, 20, 100, 50) with width 0.25 and height 0.5 gives a 25×25 tile
            // starting at (10, 20).
            tileX = area.X + px * area.Width;
            tileY = area.Y + py * area.Height;
            tileWidth = pw * area.Width;
            tileHeight = ph * area.Height;
        }

        // The negated test rejects zero, negative and NaN tile sizes.
        if (!(tileWidth > 0) || !(tileHeight > 0))
        {
            Skip("SVG_PATTERN_SKIPPED", SvgFindingSeverity.Note,
                "Ein <pattern> hat keine positive Kachelgroesse (width/height). Es wurde nicht gekachelt.");
            return;
        }

        var patternTransform = SvgTransformParser.Parse(pattern.Attribute("patternTransform"));
        var content = SvgMatrix.Identity;
        // A viewBox scales the content to the tile. For example, a 25×25 tile with viewBox "0 0 10
        // 10" scales the content by 2.5.
        if (TryParsePatternViewBox(pattern.Attribute("viewBox")) is { Width: > 0, Height: > 0 } viewBox)
        {
            content = SvgMatrix.Scale(tileWidth / viewBox.Width, tileHeight / viewBox.Height)
                .Concat(SvgMatrix.Translate(-viewBox.X, -viewBox.Y));
        }
        else if (string.Equals(pattern.Attribute("patternContentUnits"), "objectBoundingBox", StringComparison.Ordinal))
        {
            Skip("SVG_PATTERN_SKIPPED", SvgFindingSeverity.Note,
                "Ein <pattern> benutzt patternContentUnits=\"objectBoundingBox\" ohne viewBox. Diese Skalierung "
                + "wird nicht umgesetzt; die Flaeche bleibt leer.");
            return;
        }

        // A patternTransform that cannot be inverted leaves the fill empty, without a finding.
        if (!patternTransform.TryInvert(out var inverse)) return;

        // The shape's box is mapped back into pattern space, so the tile range covers the shape
        // even under rotation or skew.
        var (minX, minY, maxX, maxY) = TransformedBounds(inverse, area);
        // Tile indices are counted from the tile origin. For example, minX 10, maxX 110, tileX 10
        // and width 25 give columns 0 to 4.
        var firstColumn = (int)Math.Floor((minX - tileX) / tileWidth);
        var lastColumn = (int)Math.Ceiling((maxX - tileX) / tileWidth);
        var firstRow = (int)Math.Floor((minY - tileY) / tileHeight);
        var lastRow = (int)Math.Ceiling((maxY - tileY) / tileHeight);
        // Counted in long, so a huge range cannot overflow before it is compared with the tile
        // limit.
        var columns = (long)lastColumn - firstColumn + 1;
        var rows = (long)lastRow - firstRow + 1;
        if (columns <= 0 || rows <= 0) return;

        // Decided before drawing, because the loops below stop at MaxPatternTiles in row order.
        var truncated = columns * rows > MaxPatternTiles;

        _builder.SaveState();
        EmitGeometry(shape, null);
        // The shape's own geometry becomes the clip, with the shape's fill rule, so tiles show
        // only inside it.
        if (!fillEvenOdd) _builder.Clip(); else _builder.ClipEvenOdd();

        var previousCtm = _ctm;
        // patternTransform applies once to the whole grid, inside the clip.
        if (patternTransform != SvgMatrix.Identity)
        {
            _builder.Transform(patternTransform.A, patternTransform.B, patternTransform.C,
                patternTransform.D, patternTransform.E, patternTransform.F);
            _ctm = _ctm.Concat(patternTransform);
        }

        // Raised around all tiles, so a pattern reached again from inside its own content sees the
        // larger depth.
        ++_patternDepth;
        var drawn = 0;
        for (var row = firstRow; row <= lastRow && drawn < MaxPatternTiles; row++)
        {
            // drawn is counted per tile. Once the limit is hit, both loops end.
            for (var column = firstColumn; column <= lastColumn && drawn < MaxPatternTiles; column++, drawn++)
            {
                // The tile origin is translated first, then the viewBox mapping is applied, so
                // content coordinates stay tile-local.
                var tile = SvgMatrix.Translate(tileX + column * tileWidth, tileY + row * tileHeight).Concat(content);
                _builder.SaveState();
                _builder.Transform(tile.A, tile.B, tile.C, tile.D, tile.E, tile.F);
                var tileCtm = _ctm;
                _ctm = _ctm.Concat(tile);
                // Every tile renders the pattern's children afresh, and each element counts
                // against the budget. For example, 100 tiles with 3 children use 300.
                RenderChildren(pattern, SvgStyle.Initial.Inherit(pattern, _stylesheet), 1.0, 0);
                _ctm = tileCtm;
                _builder.RestoreState();
            }
        }
        --_patternDepth;

        _ctm = previousCtm;
        // Undoes the clip and the pattern transform, so the shape's stroke is drawn in the
        // original state.
        _builder.RestoreState();

        if (truncated)
            Skip("SVG_PATTERN_SKIPPED", SvgFindingSeverity.Note,
                $"Ein <pattern> haette ueber {columns * rows} Kacheln erzeugt; gezeichnet wurden die ersten "
                + $"{MaxPatternTiles}. Die Kachel ist sehr klein gegenueber der Flaeche.");
    }

    private static (double X, double Y, double Width, double Height)? TryParsePatternViewBox(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Exactly four numbers are required. Fewer give null, and extra numbers are ignored.
        var scanner = new SvgNumberScanner(value.AsSpan());
        Span<double> values = stackalloc double[4];
        for (var i = 0; i < 4; i++)
        {
            if (!scanner.TryReadNumber(out values[i])) return null;
        }
        return (values[0], values[1], values[2], values[3]);
    }

    /// <summary>Axis-aligned bounds (min and max corner) of a box mapped through a matrix.</summary>
    private static (double MinX, double MinY, double MaxX, double MaxY) TransformedBounds(
        SvgMatrix m, (double X, double Y, double Width, double Height) box)
    {
        // All four corners are mapped, so rotation and skew widen the box correctly.
        Span<(double X, double Y)> corners =
        [
            m.Apply(box.X, box.Y),
            m.Apply(box.X + box.Width, box.Y),
            m.Apply(box.X, box.Y + box.Height),
            m.Apply(box.X + box.Width, box.Y + box.Height),
        ];

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var (x, y) in corners)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }
        // Returns the min and max corners, unlike TransformedAabb, which returns a width and
        // height.
        return (minX, minY, maxX, maxY);
    }

    // =================================================================
    //  Images
    // =================================================================

    /// <summary>
    /// Places an embedded PNG or JPEG. Only <c>data:</c> URIs are decoded: following an
    /// external reference would let an SVG read arbitrary files or make the generator
    /// issue network requests.
    /// </summary>
    private void RenderImage(SvgElement element, SvgStyle style, double inheritedAlpha)
    {
        var href = element.Attribute("href") ?? element.Attribute("xlink:href");
        var src = href?.Trim() ?? string.Empty;
        // Anything not starting with data: is skipped, including relative file names.
        if (!src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            Skip("SVG_IMAGE_EXTERNAL_SKIPPED", SvgFindingSeverity.Note,
                "Ein <image> verweist auf eine externe Datei (kein data:-URI). Verknuepfte Dateien werden "
                + "aus Sicherheitsgruenden nicht geladen; die Flaeche bleibt leer.");
            return;
        }

        var comma = src.IndexOf(',', StringComparison.Ordinal);
        // The header between "data:" and the first comma must mention base64.
        if (comma < 0 || !src.AsSpan(5, comma - 5).Contains("base64", StringComparison.OrdinalIgnoreCase))
        {
            Skip("SVG_IMAGE_SKIPPED", SvgFindingSeverity.Note, "Ein <image> traegt einen data:-URI, der nicht base64-kodiert ist. Er wurde uebergangen.");
            return;
        }

        byte[] bytes;
        try
        {
            // Only the ends are trimmed before decoding. A decoding failure produces a finding
            // instead of an exception.
            bytes = Convert.FromBase64String(src[(comma + 1)..].Trim());
        }
        catch (FormatException)
        {
            Skip("SVG_IMAGE_SKIPPED", SvgFindingSeverity.Note, "Der base64-Inhalt eines <image> liess sich nicht dekodieren. Es wurde uebergangen.");
            return;
        }

        // A PNG with transparency goes out as an image XObject resource, which can carry it.
        if (TryImageWithAlpha(bytes) is {} pixels)
        {
            PlaceImageXObject(element, style, inheritedAlpha, bytes, pixels.Width, pixels.Height);
            return;
        }

        var decoded = DecodeInlineImage(bytes);
        if (decoded is null) return; // DecodeInlineImage already carries the finding naming why

        var ex = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
        var ey = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
        // A missing width or height falls back to the pixel size. For example, a 64×32 picture
        // without size attributes becomes 64×32 user units.
        var width = SvgLength.ParseUserUnitsOrDefault(element.Attribute("width"), 0, decoded.Width);
        var height = SvgLength.ParseUserUnitsOrDefault(element.Attribute("height"), 0, decoded.Height);
        // Negated tests, so NaN sizes are rejected too.
        if (!(width > 0) || !(height > 0) || !double.IsFinite(ex) || !double.IsFinite(ey))
            return;

        var (drawX, drawY, drawW, drawH) = FitImage(decoded.Width, decoded.Height, ex, ey, width, height,
            element.Attribute("preserveAspectRatio"));

        // Images use opacity only. fill-opacity plays no part.
        var effective = Math.Clamp(inheritedAlpha * style.Opacity, 0.0, 1.0);
        var wrapping = BeginElement(element, style, alpha: (effective, effective));

        // The CTM maps user units, with image-local y growing down, onto PDF points
        // whose y grows up — so a plain scale leaves the picture upside down. The
        // translate and the negated y factor mirror the image back into place before
        // it is sized.
        _builder.SaveState()
            .Transform(drawW, 0, 0, -drawH, drawX, drawY + drawH);

        // PNG samples go out Flate-compressed. JPEG bytes are handed over unchanged.
        if (!decoded.IsJpeg)
            _builder.DrawInlineImageFlate(decoded.Width, decoded.Height, decoded.Components, decoded.Data);
        else
            _builder.DrawInlineImageJpeg(decoded.Width, decoded.Height, decoded.Components, decoded.Data);

        _builder.RestoreState();
        EndElement(wrapping);
    }

    /// <summary>Places image bytes as an XObject resource, sized the same way as an inline image.</summary>
    private void PlaceImageXObject(SvgElement element, SvgStyle style, double inheritedAlpha, byte[] bytes,
        int pixelWidth, int pixelHeight)
    {
        // Sized and fitted exactly like the inline path, so both image routes place pixels
        // identically.
        var x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
        var y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
        var width = SvgLength.ParseUserUnitsOrDefault(element.Attribute("width"), 0, pixelWidth);
        var height = SvgLength.ParseUserUnitsOrDefault(element.Attribute("height"), 0, pixelHeight);
        if (!(width > 0) || !(height > 0) || !double.IsFinite(x) || !double.IsFinite(y))
            return;

        var (drawX, drawY, drawW, drawH) = FitImage(pixelWidth, pixelHeight, x, y, width, height,
            element.Attribute("preserveAspectRatio"));

        // The name shares the SvgImg counter with filter results, which keeps names unique.
        var name = $"SvgImg{_images.Count + 1}";
        // The original PNG bytes are stored as the resource, not the decoded samples.
        _images.Add(new SvgImageResource(name, bytes));

        var effective = Math.Clamp(inheritedAlpha * style.Opacity, 0.0, 1.0);
        var wrapping = BeginElement(element, style, alpha: (effective, effective));
        // The same flip-and-size transform as inline images, applied to the XObject's unit square.
        _builder.SaveState()
            .Transform(drawW, 0, 0, -drawH, drawX, drawY + drawH)
            .DrawXObject(name)
            .RestoreState();
        EndElement(wrapping);
    }

    /// <summary>
    /// The PNG pixel dimensions when the data is a decodable PNG with an alpha channel,
    /// otherwise null.
    /// </summary>
    private static (int Width, int Height)? TryImageWithAlpha(byte[] bytes)
    {
        // Data that fails the leading-byte test is not treated as PNG.
        if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47)
            return null;

        try
        {
            // The whole image is decoded only to learn whether an alpha channel exists.
            var samples = PngImage.Parse(bytes).DecodeSamples();
            return samples.Alpha is null ? null : (samples.Width, samples.Height);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // A decoding error returns null here. DecodeInlineImage then tries again and reports
            // the error.
            return null;
        }
    }

    /// <summary>Decodes an opaque PNG or a gray/RGB JPEG for an inline image; null with a finding otherwise.</summary>
    private InlineImage? DecodeInlineImage(byte[] bytes)
    {
        // The same leading-byte test as TryImageWithAlpha selects the PNG decoder.
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            PngDecodedSamples samples;
            try
            {
                samples = PngImage.Parse(bytes).DecodeSamples();
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // The decoder's own message is included in the finding.
                Skip("SVG_IMAGE_SKIPPED", SvgFindingSeverity.Note, "Ein <image>-PNG liess sich nicht dekodieren: " + ex.Message);
                return null;
            }

            if (samples.Alpha is not null)
            {
                Skip("SVG_IMAGE_ALPHA_SKIPPED", SvgFindingSeverity.Note,
                    "Ein <image> ist ein transparentes PNG. Ein PDF-Inline-Bild kann keine Transparenz (/SMask) "
                    + "tragen; das Bild wurde uebergangen. Ein deckendes Bild wuerde uebernommen.");
                return null;
            }

            if (samples.ColorSpace == PngColorSpace.Indexed)
            {
                // Expand palette indices to RGB triples.
                var palette = samples.Palette;
                // Each palette index becomes three bytes. For example, index 2 reads palette bytes
                // 6, 7 and 8.
                var rgb = new byte[samples.Width * samples.Height * 3];
                for (var i = 0; i < samples.Width * samples.Height; i++)
                {
                    var entry = samples.Color[i] * 3;
                    // An index whose entry lies outside the palette takes entry 0.
                    if (entry < 0 || entry + 2 >= palette.Length) entry = 0;
                    rgb[i * 3] = palette[entry];
                    rgb[i * 3 + 1] = palette[entry + 1];
                    rgb[i * 3 + 2] = palette[entry + 2];
                }
                return new InlineImage(samples.Width, samples.Height, 3, false, rgb);
            }

            // RGB samples have 3 components. Every other non-palette PNG here is treated as
            // single-channel gray.
            var components = samples.ColorSpace == PngColorSpace.Rgb ? 3 : 1;
            return new InlineImage(samples.Width, samples.Height, components, false, samples.Color);
        }

        // The leading-byte test selects the JPEG parser.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            JpegImage jpeg;
            try
            {
                jpeg = JpegImage.Parse(bytes);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                Skip("SVG_IMAGE_SKIPPED", SvgFindingSeverity.Note, "Ein <image>-JPEG liess sich nicht auswerten: " + ex.Message);
                return null;
            }

            // Only 1- or 3-component JPEGs pass. Any other component count is reported.
            if (jpeg.Components is not (1 or 3))
            {
                Skip("SVG_IMAGE_SKIPPED", SvgFindingSeverity.Note,
                    "Ein <image>-JPEG ist weder Grau noch RGB (etwa CMYK). Es wurde uebergangen.");
                return null;
            }
            // The JPEG file bytes are embedded as they are, so the PDF carries the original
            // compressed data.
            return new InlineImage(jpeg.Width, jpeg.Height, jpeg.Components, true, bytes);
        }

        Skip("SVG_IMAGE_SKIPPED", SvgFindingSeverity.Note,
            "Ein <image> traegt ein nicht unterstuetztes Bildformat (nur PNG und JPEG als data:-URI). Es wurde uebergangen.");
        return null;
    }

    /// <summary>Applies <c>preserveAspectRatio</c> (meet/slice and alignment) to an image box.</summary>
    private static (double X, double Y, double Width, double Height) FitImage(double iw, double ih,
        double x, double y, double w, double h, string? preserveAspectRatio)
    {
        // No attribute means "xMidYMid meet". Only the alignment and the meet-or-slice word are
        // read.
        var parts = (preserveAspectRatio ?? "xMidYMid meet").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var align = parts.Length != 0 ? parts[0] : "xMidYMid";
        // "none" stretches the image to the full box.
        if (align.Equals("none", StringComparison.OrdinalIgnoreCase)) return (x, y, w, h);

        var slice = parts.Length > 1 && parts[1].Equals("slice", StringComparison.OrdinalIgnoreCase);
        // An image reporting zero pixels in either direction is stretched rather than divided by
        // zero.
        if (iw <= 0 || ih <= 0) return (x, y, w, h);

        // meet fits inside the box; slice covers it. For a 100×50 image in a 200×200 box, meet
        // scales by 2 to 200×100, and slice scales by 4 to 400×200.
        var scale = slice ? Math.Max(w / iw, h / ih) : Math.Min(w / iw, h / ih);
        var fittedWidth = iw * scale;
        var fittedHeight = ih * scale;
        var alignX = align.Contains("xMax", StringComparison.Ordinal) ? 1.0
            : align.Contains("xMin", StringComparison.Ordinal) ? 0.0 : 0.5;
        var alignY = align.Contains("YMax", StringComparison.Ordinal) ? 1.0
            : align.Contains("YMin", StringComparison.Ordinal) ? 0.0 : 0.5;
        // The leftover space is split by alignment. In the meet example, yMid moves the image down
        // by (200 - 100) × 0.5 = 50. For slice the offset is negative, and no clip is set here.
        return (x + (w - fittedWidth) * alignX, y + (h - fittedHeight) * alignY, fittedWidth, fittedHeight);
    }

    // =================================================================
    //  Filters
    // =================================================================

    /// <summary>
    /// True when the element names a filter. <paramref name="filterElement"/> is null when the
    /// reference does not resolve, in which case the element is not drawn.
    /// </summary>
    private bool TryResolveFilter(SvgElement element, out SvgElement? filterElement)
    {
        filterElement = null;
        // Returns false for a missing value, "none", or a value not starting with url(, such as a
        // CSS filter function. The element is then drawn unfiltered.
        var value = element.Attribute("filter")?.Trim();
        if (string.IsNullOrEmpty(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase)) return false;
        if (!value.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) return false;

        var close = value.IndexOf(')', StringComparison.Ordinal);
        var inner = close < 0 ? string.Empty : value[4..close].Trim().Trim('\'', '"');
        // The reference must name an element called filter. Any other element counts as
        // unresolved.
        if (inner.StartsWith('#') && inner.Length > 1 && _byId.TryGetValue(inner[1..], out var filter)
            && string.Equals(filter.Name, "filter", StringComparison.Ordinal))
        {
            filterElement = filter;
            return true;
        }

        _findings.Add(SvgFindingSeverity.Note, "SVG_FILTER_UNRESOLVED",
            "Ein 'filter' verweist auf '" + inner + "' — dazu gibt es kein <filter>. Das Element wird laut "
            + "Spezifikation nicht gezeichnet.");
        // Returns true with a null filter element, so RenderElement draws nothing for this
        // element.
        return true;
    }

    /// <summary>Rasterizes the element, runs the filter over the bitmap and places the result as a PNG image.</summary>
    private void RenderFilteredElement(SvgElement element, SvgStyle style, double inheritedAlpha, int useDepth,
        SvgElement filterElement)
    {
        // The bounds include the element's own transform, because SubtreeBounds composes it.
        // Without a positive box, nothing is drawn.
        if (SubtreeBounds(element, SvgMatrix.Identity, 0) is not { Width: > 0, Height: > 0 } bounds) return;

        // The filter region is derived from the bounds and the filter's own attributes.
        var (regionX, regionY, regionWidth, regionHeight) =
            SvgFilter.Region(filterElement, bounds, _viewportWidth, _viewportHeight);
        if (!(regionWidth > 0) || !(regionHeight > 0)) return;

        var longest = Math.Max(regionWidth, regionHeight);
        // Aims at 480 pixels on the longer side, with a scale clamped to [1.5, 5], and keeps each
        // side within 1024 pixels. For example, 100×50 gives a scale of 4.8 and 480×240 pixels.
        // 1000×200 starts at 1.5, is capped to 1.024, and gives 1024×205 pixels.
        var scale = Math.Min(Math.Clamp(480.0 / longest, 1.5, 5.0), Math.Min(1024.0 / regionWidth, 1024.0 / regionHeight));
        var pixelWidth = Math.Clamp((int)Math.Round(regionWidth * scale), 1, 1024);
        // Rounded and clamped to between 1 and 1024 pixels per side.
        var pixelHeight = Math.Clamp((int)Math.Round(regionHeight * scale), 1, 1024);

        // Only @font-face fonts are offered to the rasterizer. Text in any other font has no
        // outlines there.
        var context = new SvgRasterizer.RasterContext(_limits, _byId, _stylesheet, _viewportWidth, _viewportHeight,
            family => ResolveEmbeddedFont(family)?.Font);
        // Maps the region's top-left corner to pixel (0,0) at the chosen scale.
        var userToPixel = new SvgMatrix(scale, 0, 0, scale, -regionX * scale, -regionY * scale);
        var source = SvgRasterizer.RasterizeSubtree(element, style, userToPixel, pixelWidth, pixelHeight, context);

        // These reports run for every filtered element, whether or not the filter would use what
        // they check.
        ReportFilteredText(element);
        ReportFeImageReferences(filterElement);
        ReportPrimitiveUnits(filterElement);

        // feImage references are rasterized on demand at the same scale and offset as the source.
        // An unknown id gives null.
        var filtered = SvgFilter.Apply(filterElement, source, scale,
            id => _byId.TryGetValue(id, out var referenced)
                ? SvgRasterizer.RasterizeSubtree(referenced, SvgStyle.Initial.Inherit(referenced, _stylesheet),
                    userToPixel, pixelWidth, pixelHeight, context)
                : null,
            regionX, regionY);

        // The inherited alpha is baked into the PNG, because the image is placed without an alpha
        // ExtGState.
        var png = filtered.AlsPng((float)Math.Clamp(inheritedAlpha, 0.0, 1.0));
        // The filtered bitmap joins the other images and is placed over the filter region with the
        // same flip as images.
        var name = $"SvgImg{_images.Count + 1}";
        _images.Add(new SvgImageResource(name, png));
        _builder.SaveState()
            .Transform(regionWidth, 0, 0, -regionHeight, regionX, regionY + regionHeight)
            .DrawXObject(name)
            .RestoreState();
    }

    private void ReportFeImageReferences(SvgElement filterElement)
    {
        foreach (var child in filterElement.Children)
        {
            // Only direct feImage children of the filter are checked.
            if (child.Name != "feImage") continue;

            var href = child.Attribute("href") ?? child.Attribute("xlink:href");
            // Anything other than a non-empty "#id", such as a data: or file reference, gets the
            // external finding.
            if (href is not { Length: > 1 } || !href.StartsWith('#'))
                _findings.Add(SvgFindingSeverity.Note, "SVG_FEIMAGE_EXTERNAL",
                    "Ein <feImage> verweist auf ein externes/data-Bild. Es wird NICHT nachgeladen; der "
                    + "Filtereingang bleibt leer. Nur ein Element-Verweis (href=\"#id\") wird umgesetzt.");
            else if (!_byId.ContainsKey(href[1..]))
                _findings.Add(SvgFindingSeverity.Note, "SVG_FEIMAGE_UNRESOLVED",
                    "Ein <feImage> verweist auf '" + href + "' — dazu gibt es kein Element. Der Filtereingang "
                    + "bleibt leer.");
        }
    }

    private void ReportFilteredText(SvgElement element)
    {
        Walk(element);

        void Walk(SvgElement current)
        {
            // Reads the font-family attribute only, not stylesheet or inherited values. After
            // reporting a text, the walk does not descend into it.
            if (current.Name == "text" && ResolveEmbeddedFont(SvgStyleFontFamilyOf(current)) is null)
            {
                _findings.Add(SvgFindingSeverity.Note, "SVG_FILTER_TEXT_NEEDS_EMBEDDED_FONT",
                    "Ein gefiltertes <text> benutzt keine eingebettete Schrift (@font-face). Der "
                    + "Offscreen-Rasterizer kann den Text dann nicht zeichnen — er fehlt im gefilterten Ergebnis. "
                    + "Eine per @font-face eingebettete Schrift wird gerastert.");
                return;
            }
            foreach (var child in current.Children)
                if (child.Name != "#text")
                    Walk(child);
        }
    }

    private static string? SvgStyleFontFamilyOf(SvgElement element) => element.Attribute("font-family");

    private void ReportPrimitiveUnits(SvgElement filterElement)
    {
        // Exact string comparison. Other values, or none, produce no finding.
        if (filterElement.Attribute("primitiveUnits") == "objectBoundingBox")
            _findings.Add(SvgFindingSeverity.Note, "SVG_PRIMITIVEUNITS_UNSUPPORTED",
                "Ein <filter> benutzt primitiveUnits=\"objectBoundingBox\". Die Primitiv-Subregionen "
                + "(x/y/width/height) werden als absolute Nutzerkoordinaten behandelt, nicht als Bruchteile der "
                + "Objekt-Box.");
    }

    // =================================================================
    //  Bounds
    // =================================================================

    /// <summary>The mask region; defaults to the object box enlarged by 10 % on each side.</summary>
    private (double X, double Y, double Width, double Height)? MaskRegion(SvgElement mask, SvgElement element)
    {
        // The object box is in the element's own user space, without its own transform.
        var objectBox = ObjectBoundingBox(element);
        if (mask.Attribute("maskUnits") == "userSpaceOnUse")
        {
            // Even in userSpaceOnUse, the defaults come from the object box, so an element without
            // one gets no region.
            if (objectBox is not { Width: > 0, Height: > 0 } userBox) return null;

            // Defaults extend the box by 10% on each side. Explicit percentages refer to the
            // viewport.
            var x = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("x"), _viewportWidth, userBox.X - 0.1 * userBox.Width);
            var y = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("y"), _viewportHeight, userBox.Y - 0.1 * userBox.Height);
            var width = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("width"), _viewportWidth, 1.2 * userBox.Width);
            var height = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("height"), _viewportHeight, 1.2 * userBox.Height);
            return (x, y, width, height);
        }

        if (objectBox is not { Width: > 0, Height: > 0 } box) return null;

        // Fractions of the object box, defaulting to -10% and 120%. For example, box (0, 0, 100,
        // 50) gives the region (-10, -5, 120, 60).
        var fx = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("x"), 1, -0.1);
        var fy = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("y"), 1, -0.1);
        var fw = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("width"), 1, 1.2);
        var fh = SvgLength.ParseUserUnitsOrDefault(mask.Attribute("height"), 1, 1.2);
        return (box.X + fx * box.Width, box.Y + fy * box.Height, fw * box.Width, fh * box.Height);
    }

    private (double X, double Y, double Width, double Height)? SubtreeBounds(SvgElement element, SvgMatrix matrix, int depth)
    {
        // Returns null past the depth limit and for text nodes, so neither contributes to a union.
        if (depth > _limits.MaxDepth || element.Name == "#text") return null;

        // Each level composes its own transform, so the result is in the space of the matrix
        // passed in.
        var combined = matrix.Concat(ElementTransform(element, null));

        if (element.Name == "use")
        {
            var href = element.Attribute("href") ?? element.Attribute("xlink:href");
            if (href is { Length: > 1 } && href.StartsWith('#') && _byId.TryGetValue(href[1..], out var target))
            {
                var x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
                var y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
                // A use adds its x and y translation after its own transform and measures the
                // referenced element there.
                return SubtreeBounds(target, combined.Concat(SvgMatrix.Translate(x, y)), depth + 1);
            }
            // An unresolved use contributes no bounds.
            return null;
        }

        // Text is estimated from its content rather than built as a shape.
        if (element.Name == "text") return TextBounds(element, combined);

        (double X, double Y, double Width, double Height)? bounds = null;
        // The element's own geometry, if any, is mapped and then unioned with its children's
        // bounds.
        if (SvgShapes.Build(element, _limits) is { } shape && SvgBoundingBox.Of(shape) is { } box)
            bounds = TransformedAabb(box, combined);

        foreach (var child in element.Children)
            if (child.Name != "#text")
                bounds = UnionBounds(bounds, SubtreeBounds(child, combined, depth + 1));

        return bounds;
    }

    /// <summary>An estimate of a text element's box from its content, font size and anchor.</summary>
    private (double X, double Y, double Width, double Height)? TextBounds(SvgElement element, SvgMatrix matrix)
    {
        // Only direct text and text inside tspan or tref children count.
        var text = CollectTextContent(element);
        if (text.Length == 0) return null;

        // The font-size attribute is read directly, defaulting to 16. Stylesheet and inherited
        // sizes are not used.
        var fontSize = SvgLength.ParseUserUnitsOrDefault(element.Attribute("font-size"), 0, 16);
        if (fontSize <= 0) return null;

        var x = SvgLength.ParseUserUnitsOrDefault(element.Attribute("x"), 0, 0);
        var y = SvgLength.ParseUserUnitsOrDefault(element.Attribute("y"), 0, 0);
        var family = element.Attribute("font-family");
        var embedded = ResolveEmbeddedFont(family);
        // Measured with the regular weight of the resolved standard font, or with the embedded
        // face when one matches.
        var width = MeasureText(SvgTextFont.Resolve(family, false, false, out _), embedded, text, fontSize);
        if (width <= 0) return null;

        // The text-anchor attribute shifts the left edge the way EmitChunk shifts a chunk.
        var left = element.Attribute("text-anchor") switch
        {
            "middle" => x - width / 2.0,
            "end" => x - width,
            _ => x,
        };
        // The box runs from one font size above the baseline to 0.3 font sizes below it. For
        // example, y 100 and size 20 give a top of 80 and a height of 26.
        return TransformedAabb((left, y - fontSize, width, fontSize * 1.3), matrix);
    }

    private static string CollectTextContent(SvgElement element)
    {
        var sb = new StringBuilder();
        Walk(element);
        return sb.ToString();

        void Walk(SvgElement current)
        {
            // Uses child.Text, while the renderer's text paths use RawText.
            foreach (var child in current.Children)
            {
                if (child.Name == "#text")
                    sb.Append(child.Text);
                else if (child.Name is "tspan" or "tref")
                    Walk(child);
            }
        }
    }

    /// <summary>
    /// Maps all four corners and returns the covering box as position, width and height.
    /// </summary>
    private static (double X, double Y, double Width, double Height) TransformedAabb(
        (double X, double Y, double Width, double Height) box, SvgMatrix matrix)
    {
        Span<(double X, double Y)> corners =
        [
            matrix.Apply(box.X, box.Y),
            matrix.Apply(box.X + box.Width, box.Y),
            matrix.Apply(box.X, box.Y + box.Height),
            matrix.Apply(box.X + box.Width, box.Y + box.Height),
        ];

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var (x, y) in corners)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }
        return (minX, minY, maxX - minX, maxY - minY);
    }

    private static (double X, double Y, double Width, double Height)? UnionBounds(
        (double X, double Y, double Width, double Height)? a, (double X, double Y, double Width, double Height)? b)
    {
        // A null side acts as empty, so unions can start from nothing.
        if (a is null) return b;
        if (b is null) return a;

        var minX = Math.Min(a.Value.X, b.Value.X);
        var minY = Math.Min(a.Value.Y, b.Value.Y);
        var maxX = Math.Max(a.Value.X + a.Value.Width, b.Value.X + b.Value.Width);
        var maxY = Math.Max(a.Value.Y + a.Value.Height, b.Value.Y + b.Value.Height);
        // The smallest box containing both. For example, (0,0,10,10) and (5,5,10,10) give
        // (0,0,15,15).
        return (minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>The element's box in its own user space (without its own transform).</summary>
    private (double X, double Y, double Width, double Height)? ObjectBoundingBox(SvgElement element)
    {
        (double X, double Y, double Width, double Height)? bounds = null;
        // Its own shape is taken untransformed. Children are measured with their own transforms
        // applied.
        if (SvgShapes.Build(element, _limits) is { } shape && SvgBoundingBox.Of(shape) is { } box)
            bounds = box;

        foreach (var child in element.Children)
            if (child.Name != "#text")
                bounds = UnionBounds(bounds, SubtreeBounds(child, SvgMatrix.Identity, 1));

        return bounds;
    }

    /// <summary>
    /// Maps the unit square onto the box: (0,0) goes to (X, Y) and (1,1) to (X + W, Y + H).
    /// </summary>
    private static SvgMatrix ObjectBoundingBoxMatrix((double X, double Y, double Width, double Height) box) =>
        SvgMatrix.Translate(box.X, box.Y).Concat(SvgMatrix.Scale(box.Width, box.Height));

    // =================================================================
    //  Paint
    // =================================================================

    private ResolvedPaint? ResolvePaint(SvgPaint paint, string property, SvgMatrix elementCtm,
        (double X, double Y, double Width, double Height)? box)
    {
        switch (paint.Kind)
        {
            case SvgPaintKind.Color:
                // A plain color needs no resource.
                return new ResolvedPaint(paint, null);

            case SvgPaintKind.Reference:
                if (paint.ReferenceId is { } id && _byId.TryGetValue(id, out var server))
                {
                    // Gradients resolve to a shading pattern, or to a solid color when they have a
                    // single stop.
                    if (SvgGradient.IsGradient(server))
                        return ResolveGradient(server, elementCtm, box);

                    // A pattern used as fill is returned unresolved. RenderShape then paints it
                    // tile by tile.
                    if (string.Equals(server.Name, "pattern", StringComparison.Ordinal) && property == "fill")
                        return new ResolvedPaint(null, null, server);

                    if (string.Equals(server.Name, "pattern", StringComparison.Ordinal))
                    {
                        _findings.Add(SvgFindingSeverity.Note, "SVG_PATTERN_SKIPPED",
                            "Ein <pattern> wird als 'stroke' (Konturfarbe) verwendet. Gekachelt wird nur die FUELLUNG "
                            + "einer Form; eine gemusterte Kontur bleibt ungezeichnet.");
                        // A stroke pattern falls back to the color given after the url, if there
                        // is one. Otherwise the stroke is dropped.
                        return paint.Fallback is { Kind: SvgPaintKind.Color } strokeFallback
                            ? new ResolvedPaint(strokeFallback, null)
                            : null;
                    }
                }

                _findings.Add(SvgFindingSeverity.Note, "SVG_PAINT_UNSUPPORTED",
                    $"Die Eigenschaft '{property}' verweist auf den Farbserver '{paint.ReferenceId}' — dazu "
                    + "gibt es keinen Verlauf im Dokument (ein <pattern> oder ein Verweis ins Leere). Muster werden "
                    + "nicht umgesetzt; die Flaeche bleibt ungefuellt. Eine stillschweigend einfarbig gefuellte "
                    + "Flaeche waere schlimmer — sie saehe aus wie Absicht.");
                // An id that resolves to nothing usable reports a finding and uses the fallback
                // color, or paints nothing.
                return paint.Fallback is { Kind: SvgPaintKind.Color } fallback
                    ? new ResolvedPaint(fallback, null)
                    : null;

            default:
                // none and other kinds paint nothing.
                return null;
        }
    }

    private ResolvedPaint? ResolveGradient(SvgElement element, SvgMatrix elementCtm,
        (double X, double Y, double Width, double Height)? box)
    {
        var gradient = SvgGradient.Resolve(element, _byId);
        // A gradient with a single stop becomes that solid color, with no shading at all.
        if (gradient.SingleStopColor is { } single)
            return new ResolvedPaint(single, null);

        // An object-bounding-box gradient cannot be placed without a box of positive size.
        if (gradient.ObjectBoundingBox && box is not { Width: > 0, Height: > 0 })
            return null;

        // The final false asks for the color shading. The alpha shading is built later with true.
        var shading = gradient.BuildShading(_viewportWidth, _viewportHeight, box, out var spreadApproximated, false);
        if (shading is null) return null;

        if (spreadApproximated)
        {
            var spread = gradient.Spread == SvgSpreadMethod.Reflect ? "reflect" : "repeat";
            _findings.Add(SvgFindingSeverity.Note, "SVG_GRADIENT_SPREAD_APPROXIMATED",
                "Ein Verlauf benutzt spreadMethod=\"" + spread + "\", liesz sich hier aber nicht kacheln (keine "
                + "Flaechen-Box, eine entartete gradientTransform oder zu viele Wiederholungen). Der Verlauf wurde "
                + "mit \"pad\" gezeichnet: innerhalb seiner Achse stimmt er, auszerhalb fehlen die Wiederholungen.");
        }

        // For object-bounding-box gradients, the unit square is scaled onto the shape's box before
        // gradientTransform applies.
        var unitMatrix = gradient.ObjectBoundingBox
            ? SvgMatrix.Translate(box!.Value.X, box.Value.Y).Concat(SvgMatrix.Scale(box.Value.Width, box.Value.Height))
            : SvgMatrix.Identity;
        var gradientSpace = unitMatrix.Concat(gradient.Transform);
        // The element CTM is composed in front, because the pattern matrix is fixed independently
        // of the content's transforms.
        var patternMatrix = elementCtm.Concat(gradientSpace);
        if (!patternMatrix.IsFinite) return null;

        // Identical shading and matrix pairs share one pattern resource.
        var patternName = GetOrAddPattern(PdfShading.Aus(shading), patternMatrix);

        // Transparent stops need a second, gray shading to drive a soft mask.
        if (gradient.HasTransparentStop && gradientSpace.IsFinite)
        {
            var alphaShading = gradient.BuildShading(_viewportWidth, _viewportHeight, box, out _, true);
            if (alphaShading is not null)
                return new ResolvedPaint(null, patternName, null, PdfShading.Aus(alphaShading), gradientSpace);
        }

        return new ResolvedPaint(null, patternName);
    }

    private string GetOrAddPattern(PdfShading shading, SvgMatrix matrix)
    {
        // The key joins the shading's resource key with all six matrix entries. The same gradient
        // under a different placement gets a new resource.
        var key = $"{shading.ResourceKey}|{matrix.A},{matrix.B},{matrix.C},{matrix.D},{matrix.E},{matrix.F}";
        if (_patternsByKey.TryGetValue(key, out var existing))
            return existing.ResourceName;

        var pattern = new SvgShadingPattern($"SvgP{_patternOrder.Count + 1}", shading, matrix);
        _patternsByKey[key] = pattern;
        _patternOrder.Add(pattern);
        return pattern.ResourceName;
    }

    /// <summary>Builds a soft mask whose group fills the shape with the gradient's alpha shading.</summary>
    private string BuildAlphaSoftMask(SvgShape shape, PdfShading alphaShading, SvgMatrix alphaMatrix, bool evenOdd)
    {
        // The alpha fill is drawn by a child renderer, so its pattern lands in the group's own
        // resources.
        var inner = new SvgRenderer(this);
        var patternName = inner.GetOrAddPattern(alphaShading, alphaMatrix);
        inner._builder.SetFillPattern(patternName);
        inner.EmitGeometry(shape, null);
        // The fill rule matches the shape's own, so the mask covers exactly the painted area.
        if (!evenOdd) inner._builder.Fill(); else inner._builder.FillEvenOdd();

        var groupName = $"SvgGrp{_groups.Count + 1}";
        // An empty alpha name and alpha 1: the group serves only as a soft-mask source.
        _groups.Add(new SvgTransparencyGroup(
            groupName, string.Empty, 1.0, SvgMatrix.Identity, inner._builder.ToBytes(),
            inner._alphaOrder, inner._patternOrder, inner._images, inner._groups, inner._softMasks,
            inner._fonts, [.. inner._embeddedFonts.Values], _bboxX0, _bboxY0, _bboxX1, _bboxY1));

        var maskName = $"SvgSMask{_softMasks.Count + 1}";
        _softMasks.Add(new SvgSoftMask(maskName, groupName));
        // Returns the soft mask name, which the caller uses as the ExtGState for the masked fill.
        return maskName;
    }

    // =================================================================
    //  Graphics state: transforms, clipping, masks
    // =================================================================

    private static SvgMatrix ElementTransform(SvgElement element, (double X, double Y)? extraTranslate)
    {
        var transform = SvgTransformParser.Parse(element.Attribute("transform"));
        // Without a non-zero extra offset, the parsed transform is returned as it is.
        if (extraTranslate is not { } offset || (offset.X == 0 && offset.Y == 0))
            return transform;
        // The offset applies inside the element's transform. For example, transform="scale(2)"
        // with x="5" moves the content 10 units in parent space.
        return transform.Concat(SvgMatrix.Translate(offset.X, offset.Y));
    }

    /// <summary>
    /// Applies an element's transform, clip path and alpha. A graphics state is only saved when
    /// any of them is present.
    /// </summary>
    private Wrapping BeginElement(SvgElement element, SvgStyle style, (double X, double Y)? extraTranslate = null,
        (double Fill, double Stroke)? alpha = null)
    {
        var transform = ElementTransform(element, extraTranslate);
        var previousCtm = _ctm;
        // _ctm changes even when nothing is written. EndElement restores the saved value in either
        // case.
        _ctm = _ctm.Concat(transform);

        var hasTransform = transform != SvgMatrix.Identity;
        var clipPath = ResolveClipPath(element);
        // Alpha counts only when fill or stroke alpha is below 1.
        var hasAlpha = alpha is { } a && (a.Fill < 1.0 || a.Stroke < 1.0);

        // Nothing to set means no save. The Wrapping tells EndElement not to restore.
        if (!hasTransform && clipPath is null && !hasAlpha)
            return new Wrapping(false, previousCtm);

        // Order: transform, then clip in the element's user space, then alpha.
        _builder.SaveState();
        if (hasTransform)
            _builder.Transform(transform.A, transform.B, transform.C, transform.D, transform.E, transform.F);
        if (clipPath is not null)
            EmitClip(clipPath);
        if (hasAlpha)
            _builder.SetExtGState(GetOrAddAlphaState(alpha!.Value.Fill, alpha.Value.Stroke).ResourceName);
        // Each BeginElement must be paired with EndElement to keep the builder's state stack and
        // _ctm balanced.
        return new Wrapping(true, previousCtm);
    }

    private void EndElement(Wrapping wrapping)
    {
        _ctm = wrapping.PreviousCtm;
        if (wrapping.NeedsRestore)
            _builder.RestoreState();
    }

    private SvgAlphaState GetOrAddAlphaState(double fillAlpha, double strokeAlpha)
    {
        // Rounded to six decimals, so 0.30000000001 and 0.3 share one ExtGState.
        var key = (Math.Round(fillAlpha, 6), Math.Round(strokeAlpha, 6));
        if (_alphaStates.TryGetValue(key, out var existing))
            return existing;

        // The rounded values are stored, matching the dictionary key.
        var state = new SvgAlphaState($"SvgGs{_alphaOrder.Count + 1}", key.Item1, key.Item2);
        _alphaStates[key] = state;
        _alphaOrder.Add(state);
        return state;
    }

    private List<(SvgShape Shape, SvgMatrix Transform, bool EvenOdd)>? ResolveClipPath(SvgElement element)
    {
        var value = element.Attribute("clip-path")?.Trim();
        // Returns null for a missing value, "none", or a value not starting with url(. Nothing is
        // reported in those cases.
        if (string.IsNullOrEmpty(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
        if (!value.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) return null;

        var close = value.IndexOf(')', StringComparison.Ordinal);
        var inner = close < 0 ? string.Empty : value[4..close].Trim().Trim('\'', '"');
        // The reference must be a "#id" naming an element called clipPath.
        if (!inner.StartsWith('#') || inner.Length < 2 || !_byId.TryGetValue(inner[1..], out var clip)
            || !string.Equals(clip.Name, "clipPath", StringComparison.Ordinal))
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_CLIPPATH_UNRESOLVED",
                "Ein 'clip-path' verweist auf '" + inner + "' — dazu gibt es kein <clipPath>. Es wurde NICHT "
                + "beschnitten; der Inhalt erscheint vollstaendig.");
            return null;
        }

        var units = SvgMatrix.Identity;
        if (clip.Attribute("clipPathUnits") == "objectBoundingBox")
        {
            // Object-bounding-box units need the clipped element's own box.
            if (ObjectBoundingBox(element) is not { Width: > 0, Height: > 0 } box)
            {
                _findings.Add(SvgFindingSeverity.Note, "SVG_CLIPUNITS_UNSUPPORTED",
                    "Ein <clipPath> benutzt clipPathUnits=\"objectBoundingBox\", aber das beschnittene Element hat "
                    + "keine messbare Objekt-Box (etwa eine leere Gruppe). Es wurde NICHT beschnitten.");
                return null;
            }
            units = ObjectBoundingBoxMatrix(box);
        }

        var clipTransform = SvgTransformParser.Parse(clip.Attribute("transform"));
        var shapes = new List<(SvgShape Shape, SvgMatrix Transform, bool EvenOdd)>();
        foreach (var child in clip.Children)
        {
            // Each child's clip-rule comes from the clipPath's style, then the child's.
            var childStyle = SvgStyle.Initial.Inherit(clip, _stylesheet).Inherit(child, _stylesheet);
            // Children for which no shape is built are left out of the clip.
            if (SvgShapes.Build(child, _limits) is { } shape)
            {
                // Composed as units, then the clipPath's transform, then the child's transform, so
                // a child transform stays in clip units.
                var transform = units.Concat(clipTransform)
                    .Concat(SvgTransformParser.Parse(child.Attribute("transform")));
                shapes.Add((shape, transform, childStyle.ClipEvenOdd));
            }
        }
        // An empty list is still returned. EmitClip turns it into a clip that hides everything.
        return shapes;
    }

    private SvgSoftMask? ResolveSoftMask(SvgElement element, int useDepth)
    {
        var value = element.Attribute("mask")?.Trim();
        // Returns null for a missing value, "none", or a value not starting with url(, without a
        // finding.
        if (string.IsNullOrEmpty(value) || value.Equals("none", StringComparison.OrdinalIgnoreCase)
            || !value.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            return null;

        var close = value.IndexOf(')', StringComparison.Ordinal);
        var inner = close < 0 ? string.Empty : value[4..close].Trim().Trim('\'', '"');
        if (!inner.StartsWith('#') || inner.Length < 2 || !_byId.TryGetValue(inner[1..], out var mask)
            || !string.Equals(mask.Name, "mask", StringComparison.Ordinal))
        {
            _findings.Add(SvgFindingSeverity.Note, "SVG_MASK_UNRESOLVED",
                "Ein 'mask' verweist auf '" + inner + "' — dazu gibt es keine <mask>. Es wurde NICHT maskiert; "
                + "der Inhalt erscheint vollstaendig.");
            return null;
        }

        var contentUnits = SvgMatrix.Identity;
        // Object-bounding-box content units scale the mask content onto the masked element's box.
        if (mask.Attribute("maskContentUnits") == "objectBoundingBox")
        {
            if (ObjectBoundingBox(element) is not { Width: > 0, Height: > 0 } box)
            {
                _findings.Add(SvgFindingSeverity.Note, "SVG_MASK_APPROXIMATED",
                    "Eine <mask> benutzt maskContentUnits=\"objectBoundingBox\", aber das maskierte Element hat "
                    + "keine messbare Objekt-Box (etwa eine leere Gruppe). Der Inhalt erscheint unmaskiert.");
                return null;
            }
            contentUnits = ObjectBoundingBoxMatrix(box);
        }

        var elementTransform = ElementTransform(element, null);
        // The mask's own transform applies first, then the content-unit mapping.
        var maskTransform = SvgTransformParser.Parse(mask.Attribute("transform")).Concat(contentUnits);

        var renderer = new SvgRenderer(this);
        // The mask is drawn in the element's coordinates, so the element's transform is written
        // into the mask group first.
        if (elementTransform != SvgMatrix.Identity)
            renderer._builder.Transform(elementTransform.A, elementTransform.B, elementTransform.C,
                elementTransform.D, elementTransform.E, elementTransform.F);
        // The clip to the mask region comes before the mask transform, so the region stays in the
        // element's user space.
        if (MaskRegion(mask, element) is { } region)
            renderer._builder.Rectangle(region.X, region.Y, region.Width, region.Height).Clip();
        if (maskTransform != SvgMatrix.Identity)
            renderer._builder.Transform(maskTransform.A, maskTransform.B, maskTransform.C,
                maskTransform.D, maskTransform.E, maskTransform.F);
        // The mask content inherits from the mask element. useDepth carries on, so use nesting
        // limits still hold inside masks.
        renderer.RenderChildren(mask, SvgStyle.Initial.Inherit(mask, _stylesheet), 1.0, useDepth);
        // Elements inside the mask count against the same budget.
        _drawnElements = renderer._drawnElements;

        var groupName = $"SvgGrp{_groups.Count + 1}";
        _groups.Add(new SvgTransparencyGroup(
            groupName, string.Empty, 1.0, SvgMatrix.Identity, renderer._builder.ToBytes(),
            renderer._alphaOrder, renderer._patternOrder, renderer._images, renderer._groups, renderer._softMasks,
            renderer._fonts, [.. renderer._embeddedFonts.Values], _bboxX0, _bboxY0, _bboxX1, _bboxY1));

        // The group is registered before the soft mask that names it.
        var softMask = new SvgSoftMask($"SvgSMask{_softMasks.Count + 1}", groupName);
        _softMasks.Add(softMask);
        return softMask;
    }

    private void RenderMaskedElement(SvgElement element, SvgStyle style, double inheritedAlpha, int useDepth,
        SvgSoftMask softMask)
    {
        var inner = new SvgRenderer(this);
        // RenderElementCore, not RenderElement, so the element is not counted twice and its mask
        // is not resolved again. Its own transform and clip apply inside the group.
        inner.RenderElementCore(element, style, inheritedAlpha, useDepth);
        _drawnElements = inner._drawnElements;

        var groupName = $"SvgGrp{_groups.Count + 1}";
        _groups.Add(new SvgTransparencyGroup(
            groupName, string.Empty, 1.0, SvgMatrix.Identity, inner._builder.ToBytes(),
            inner._alphaOrder, inner._patternOrder, inner._images, inner._groups, inner._softMasks,
            inner._fonts, [.. inner._embeddedFonts.Values], _bboxX0, _bboxY0, _bboxX1, _bboxY1));

        // The soft mask's ExtGState is active only while the group is drawn.
        _builder.SaveState()
            .SetExtGState(softMask.ExtGStateName)
            .DrawXObject(groupName)
            .RestoreState();
    }

    private void EmitClip(List<(SvgShape Shape, SvgMatrix Transform, bool EvenOdd)> shapes)
    {
        var evenOdd = false;
        foreach (var (shape, transform, shapeEvenOdd) in shapes)
        {
            // An identity transform is passed as null, so rectangles keep their fast path.
            EmitGeometry(shape, transform == SvgMatrix.Identity ? null : transform);
            // All shapes form one clip path. If any child uses evenodd, the whole clip is applied
            // with the even-odd rule.
            evenOdd |= shapeEvenOdd;
        }

        // An empty clip path clips everything away.
        if (shapes.Count == 0)
            _builder.MoveTo(0, 0);

        // The clip operator ends the path collected above, including the empty path written for an
        // empty clip.
        if (!evenOdd) _builder.Clip(); else _builder.ClipEvenOdd();
    }

    private void EmitGeometry(SvgShape shape, SvgMatrix? transform)
    {
        // A rectangle without a transform is written as one rectangle operator.
        if (shape.Rectangle is { } rectangle)
        {
            var (x, y, width, height) = rectangle;
            if (transform is not { } matrix)
            {
                _builder.Rectangle(x, y, width, height);
                return;
            }

            // A transformed rectangle becomes four mapped corners joined by lines, since the
            // rectangle operator cannot express rotation.
            var (x0, y0) = matrix.Apply(x, y);
            var (x1, y1) = matrix.Apply(x + width, y);
            var (x2, y2) = matrix.Apply(x + width, y + height);
            var (x3, y3) = matrix.Apply(x, y + height);
            _builder.MoveTo(x0, y0).LineTo(x1, y1).LineTo(x2, y2).LineTo(x3, y3).ClosePath();
            return;
        }

        foreach (var segment in shape.Segments)
        {
            switch (segment.Kind)
            {
                case SvgSegmentKind.MoveTo:
                {
                    // Every point, control points included, is mapped by the optional transform.
                    var (x, y) = Map(transform, segment.X, segment.Y);
                    _builder.MoveTo(x, y);
                    break;
                }
                case SvgSegmentKind.LineTo:
                {
                    var (x, y) = Map(transform, segment.X, segment.Y);
                    _builder.LineTo(x, y);
                    break;
                }
                case SvgSegmentKind.CurveTo:
                {
                    var (x1, y1) = Map(transform, segment.X1, segment.Y1);
                    var (x2, y2) = Map(transform, segment.X2, segment.Y2);
                    var (x, y) = Map(transform, segment.X, segment.Y);
                    _builder.CurveTo(x1, y1, x2, y2, x, y);
                    break;
                }
                case SvgSegmentKind.Close:
                    _builder.ClosePath();
                    break;
            }
        }
    }

    /// <summary>
    /// Null means the point is used unchanged.
    /// </summary>
    private static (double X, double Y) Map(SvgMatrix? transform, double x, double y) =>
        transform is { } matrix ? matrix.Apply(x, y) : (x, y);

    // =================================================================
    //  Nested types
    // =================================================================

    private sealed record SvgFontFace(string ResourceName, byte[] Bytes, TrueTypeFont Font);

    /// <summary>
    /// One stretch of text in one style and font. Dx and Dy are applied before the run starts, and
    /// Embedded null means a standard font.
    /// </summary>
    private sealed record SvgTextRun(string Text, StandardFont Font, double Size, SvgStyle Style, double Dx, double Dy,
        SvgFontFace? Embedded = null);

    /// <summary>
    /// A run of text that shares one start position and anchor. X and Y are set when the chunk
    /// opens.
    /// </summary>
    private sealed class SvgTextChunk
    {
        public double X { get; set; }
        public double Y { get; set; }
        public SvgTextAnchor Anchor { get; set; }
        public List<SvgTextRun> Runs { get; } = new();
    }

    /// <summary>
    /// A flattened path point with the running arc length from the path start to this point.
    /// </summary>
    private readonly record struct PathPoint(double X, double Y, double Length);

    /// <summary>
    /// Data holds decoded samples for PNG and the unchanged file bytes for JPEG.
    /// </summary>
    private sealed record InlineImage(int Width, int Height, int Components, bool IsJpeg, byte[] Data);

    /// <summary>
    /// Color, PatternName or TilingPattern carries the paint. AlphaShading, when set, comes with
    /// PatternName and its gradient-space AlphaMatrix.
    /// </summary>
    private sealed record ResolvedPaint(SvgPaint? Color, string? PatternName, SvgElement? TilingPattern = null,
        PdfShading? AlphaShading = null, SvgMatrix AlphaMatrix = default);

    /// <summary>
    /// Whether BeginElement saved a graphics state, and the _ctm that EndElement restores.
    /// </summary>
    private readonly record struct Wrapping(bool NeedsRestore, SvgMatrix PreviousCtm);
}
