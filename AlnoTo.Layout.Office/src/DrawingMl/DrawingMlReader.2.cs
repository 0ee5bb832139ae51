/*
 * Turns the DrawingML parts of a WordprocessingML drawing into plain model objects: theme colours,
 * line widths and fonts, the xfrm transform, text-body settings, and shape properties covering
 * geometry, fill, outline, line ends, effects and 3D. Every reader finds XML by local name only,
 * so namespace prefixes never matter, and converts units on the way: EMU to points, 1/60000 degree
 * to degrees, and 1/100000 to fractions. Features that cannot be reproduced are not rejected; they
 * are approximated or dropped and reported as text in an UnsupportedFeatures list.
 * ReadShapeProperties is the main reader; it takes the theme from ReadTheme and the shape size in
 * points so custom geometry can be evaluated.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using AlnoTo.Grafik;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Office.Templates;
using AlnoTo.Office.WordProcessingMl;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AlnoTo.Imaging;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Wertet die DrawingML-Inhalte eines WordprocessingML-Zeichnungsaufbaus aus:
/// Theme, Transformation, Textkoerper, Formeigenschaften, Effekte und
/// benutzerdefinierte Geometrien. Was sich nicht nachbilden laesst, wird als
/// Diagnose gemeldet.
/// </summary>
public static class DrawingMlReader
{
    /// <summary>1 pt = 12700 EMU.</summary>
    public const double EmuPerPoint = 12_700d;

    /// <summary>Toleranz beim Glaetten von Kurven, in normalisierten Koordinaten.</summary>
    private const double NormalizedCurveTolerance = 0.0005;

    /// <summary>Strichmuster der vordefinierten Linienarten (<c>prstDash</c>).</summary>
    private static readonly Dictionary<string, double[]> PresetDashes = new(StringComparer.Ordinal)
    {
        ["dot"] = new double[] { 1, 3 },
        ["dash"] = new double[] { 4, 3 },
        ["lgDash"] = new double[] { 8, 3 },
        ["dashDot"] = new double[] { 4, 3, 1, 3 },
        ["lgDashDot"] = new double[] { 8, 3, 1, 3 },
        ["lgDashDotDot"] = new double[] { 8, 3, 1, 3, 1, 3 },
        ["sysDash"] = new double[] { 3, 1 },
        ["sysDot"] = new double[] { 1, 1 },
        ["sysDashDot"] = new double[] { 3, 1, 1, 1 },
        ["sysDashDotDot"] = new double[] { 3, 1, 1, 1, 1, 1 }
    };

    /* -------------------- Farb- und Stilbezug -------------------- */

    /// <summary>
    /// Liest die Themenfarben einer DrawingML-Theme-Datei
    /// (<c>word/theme/themeN.xml</c>).
    /// </summary>
    /// <param name="themeRoot">Das XML-Wurzelelement.</param>
    /// <returns>Das Theme oder <see langword="null"/>.</returns>
    public static DrawingMlTheme? ReadTheme(XElement themeRoot)
    {
        // The first clrScheme anywhere below the root is used, searched in document order; a theme
        // without one yields null, not an empty theme.
        var scheme = FirstDescendant(themeRoot, "clrScheme");
        if (scheme == null)
        {
            return null;
        }
        // Keys are the colour slot element names such as dk1 or accent1, matched
        // case-insensitively; no scheme is passed because theme colours are read as literal
        // values.
        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in scheme.Elements())
        {
            // Slots whose colour cannot be read are skipped, so a lookup for them later simply
            // misses.
            var color = DrawingMlColors.ReadColor(entry, scheme: null);
            if (color != null)
            {
                colors[entry.Name.LocalName] = color;
            }
        }
        // Linienbreiten der Linienstil-Gruppen, in der Reihenfolge von lnStyleLst.
        var widths = new List<double>();
        // Widths keep the lnStyleLst order so that a style index of n can later pick widths[n -
        // 1]; a missing lnStyleLst gives an empty list.
        foreach (var line in FirstDescendant(themeRoot, "lnStyleLst")?.Elements() ?? [])
        {
            // A missing or unparseable w still adds an entry, as 0 pt, so the positions of the
            // following styles do not shift. Example: w="9525" gives 0.75 pt.
            widths.Add(Emu(Attr(line, "w")) ?? 0);
        }
        // fontScheme may be null; Child and Attr pass null through, so Latin then returns its
        // fallback.
        var fonts = FirstDescendant(themeRoot, "fontScheme");
        // Reads fontScheme/majorFont or minorFont /latin/@typeface; an empty typeface counts as
        // missing.
        string Latin(string which, string fallback)
        {
            var face = Child(Child(fonts, which), "latin");
            var value = Attr(face, "typeface");
            return value is { Length: > 0 } ? value : fallback;
        }
        // An empty width list falls back to the Office defaults, so a theme returned here always
        // has at least one width whenever those defaults are non-empty.
        return new DrawingMlTheme(
            new DrawingMlColorScheme(colors),
            widths.Count > 0 ? widths : DrawingMlTheme.Office.LineWidthsPt,
            Latin("majorFont", "Calibri Light"),
            Latin("minorFont", "Calibri"));
    }

    /* -------------------- Transformation und Koerper -------------------- */

    /// <summary>
    /// Liest <c>a:xfrm</c> aus <c>spPr</c> oder aus einer Verankerung:
    /// Aussenmass, gerichtete Drehung in Grad und Spiegelung.
    /// </summary>
    /// <param name="xfrm">Das <c>a:xfrm</c>-Element, <see langword="null"/>, wenn es fehlt.</param>
    /// <returns>Die Transformation oder <see langword="null"/>.</returns>
    public static DrawingMlTransform? ReadTransform(XElement? xfrm)
    {
        // Both off and ext must exist; a null xfrm makes both lookups null and the method returns
        // null.
        var off = Child(xfrm, "off");
        var ext = Child(xfrm, "ext");
        if (off == null || ext == null)
        {
            return null;
        }
        // cx and cy are EMU converted to points, e.g. cx="914400" gives 72 pt.
        var width = Emu(Attr(ext, "cx")) ?? 0;
        var height = Emu(Attr(ext, "cy")) ?? 0;
        // A zero, negative, missing or implausibly large extent rejects the whole transform
        // instead of producing a degenerate box.
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        // rot is in 1/60000 degree, so rot="5400000" becomes 90; a missing offset is treated as 0,
        // and flipH/flipV count only for "1" or "true".
        return new DrawingMlTransform(
            Emu(Attr(off, "x")) ?? 0,
            Emu(Attr(off, "y")) ?? 0,
            width,
            height,
            (Number(Attr(xfrm, "rot")) ?? 0) / 60_000d,
            Flag(Attr(xfrm, "flipH")),
            Flag(Attr(xfrm, "flipV")));
    }

    /// <summary>
    /// Liest <c>a:bodyPr</c>. Senkrechter Text, aufrechte Zeichen, Textspalten,
    /// Textverformung und 3D-Text werden als nicht unterstuetzte Merkmale gemeldet.
    /// </summary>
    /// <param name="bodyPr">Das Element, <see langword="null"/> liefert die Standardwerte.</param>
    /// <returns>Die Eigenschaften.</returns>
    public static DrawingMlBodyProperties ReadBodyProperties(XElement? bodyPr)
    {
        // With no bodyPr element the shared default object is returned unchanged, so it carries no
        // unsupported-feature list of its own.
        var fallback = DrawingMlBodyProperties.Default;
        if (bodyPr == null)
        {
            return fallback;
        }
        // Collects messages for features that are only approximated or ignored; it is handed to
        // the result at the end.
        var unsupported = new List<string>();
        // A missing vert attribute is treated as "horz", which falls to the Horizontal arm below.
        var vert = Attr(bodyPr, "vert") ?? "horz";
        var vertical = vert switch
        {
            "vert" => DrawingMlTextVertical.Vertical,
            "vert270" => DrawingMlTextVertical.Vertical270,
            "wordArtVert" or "wordArtVertRtl" => DrawingMlTextVertical.Stacked,
            // Ostasiatische und mongolische Richtung werden als um 90 Grad
            // gedrehter Text genaehert.
            "eaVert" or "mongolianVert" => DrawingMlTextVertical.Vertical,
            _ => DrawingMlTextVertical.Horizontal
        };
        // Only the two approximated directions are reported; vert, vert270 and the word-art
        // variants are mapped without a message.
        if (vert is "eaVert" or "mongolianVert")
        {
            unsupported.Add($"senkrechter Text vert=\"{vert}\" (als um 90 Grad gedrehter Text genaehert, ohne aufrechte Zeichen)");
        }
        if (Flag(Attr(bodyPr, "upright")))
        {
            unsupported.Add("aufrecht stehender Text (upright)");
        }
        // numCol of 1 or missing means one column and is not reported; any value above 1 is.
        if (Number(Attr(bodyPr, "numCol")) is > 1)
        {
            unsupported.Add("Textspalten in einer Form (numCol)");
        }
        // Anpassung an die Form: „normAutofit" staucht den Text mit dem Faktor
        // aus der Datei (fontScale in 1000stel Prozent, „lnSpcReduction" fuer
        // den Zeilenabstand); „spAutoFit" vergroessert die Form.
        var autoFit = DrawingMlAutoFit.None;
        // fontScale stays null unless normAutofit supplies a usable value, which lets callers tell
        // "no factor given" from a factor of 1.
        double? fontScale = null;
        double lineSpacingReduction = 0;
        // normAutofit wins over spAutoFit when both appear; with neither, AutoFit stays None.
        if (Child(bodyPr, "normAutofit") is { } normAutofit)
        {
            autoFit = DrawingMlAutoFit.ShrinkText;
            // Accepted range is (0, 100000]; example fontScale="62500" gives 0.625, while 0 or
            // values over 100000 leave the factor null.
            fontScale = Number(Attr(normAutofit, "fontScale")) is { } v and > 0 and <= 100_000
                ? v / 100_000 : null;
            // lnSpcReduction must lie strictly between 0 and 100000; example "20000" gives 0.2,
            // anything else gives 0.
            lineSpacingReduction = Number(Attr(normAutofit, "lnSpcReduction")) is { } r and > 0 and < 100_000 ? r / 100_000 : 0;
        }
        else if (Child(bodyPr, "spAutoFit") != null)
        {
            autoFit = DrawingMlAutoFit.GrowShape;
        }
        // textNoShape is the no-warp preset and an empty name counts as absent, so only real warps
        // are reported.
        if (Child(bodyPr, "prstTxWarp") is { } warp
            && Attr(warp, "prst") is { Length: > 0 } warpName && warpName != "textNoShape")
        {
            unsupported.Add($"Textverformung \"{warpName}\" (prstTxWarp)");
        }
        // Any of scene3d, sp3d or flatTx on the text body is reported once as 3D text.
        if (Child(bodyPr, "scene3d") != null || Child(bodyPr, "sp3d") != null || Child(bodyPr, "flatTx") != null)
        {
            unsupported.Add("3D-Text (scene3d/sp3d am Textkoerper)");
        }
        // Drehung in 1/60000 Grad; unplausibel grosse Werte werden ignoriert.
        var rotationDeg = Number(Attr(bodyPr, "rot")) is { } angle && Math.Abs(angle) < 1e9
            ? angle / 60_000d
            : 0;
        // Each inset is EMU converted to points; a negative, missing or unparseable value keeps
        // the default inset for that side.
        var bodyLeft = Inset(Attr(bodyPr, "lIns")) ?? fallback.LeftInsetPt;
        var bodyTop = Inset(Attr(bodyPr, "tIns")) ?? fallback.TopInsetPt;
        var bodyRight = Inset(Attr(bodyPr, "rIns")) ?? fallback.RightInsetPt;
        var bodyBottom = Inset(Attr(bodyPr, "bIns")) ?? fallback.BottomInsetPt;
        // Local helper used by the four lines above; it turns negative values into null so the
        // fallback applies.
        double? Inset(string? raw) => Emu(raw) is { } value && value >= 0 ? value : null;
        // Only ctr and b are distinguished; every other anchor value, including a missing one, is
        // treated as top.
        var anchor = Attr(bodyPr, "anchor") switch
        {
            "ctr" => DrawingMlTextAnchor.Center,
            "b" => DrawingMlTextAnchor.Bottom,
            _ => DrawingMlTextAnchor.Top
        };
        // Text wraps unless wrap is exactly "none"; anchorCtr and spcFirstLastPara are true only
        // for "1" or "true".
        return new DrawingMlBodyProperties(bodyLeft, bodyTop, bodyRight, bodyBottom, anchor)
        {
            Vertical = vertical,
            Wrap = Attr(bodyPr, "wrap") != "none",
            RotationDeg = rotationDeg,
            AnchorCenter = Flag(Attr(bodyPr, "anchorCtr")),
            AutoFit = autoFit,
            FontScale = fontScale,
            LineSpacingReduction = lineSpacingReduction,
            SpaceFirstLastParagraph = Flag(Attr(bodyPr, "spcFirstLastPara")),
            UnsupportedFeatures = unsupported
        };
    }

    /// <summary>
    /// Liest die Formeigenschaften einer Zeichnung — aus deren <c>a:spPr</c>
    /// und den Stilverweisen der Verankerung (<c>p:style</c>).
    /// </summary>
    /// <param name="spPr">Das Formeigenschaften-Element.</param>
    /// <param name="style">Das <c>p:style</c>-Element, kann <see langword="null"/> sein.</param>
    /// <param name="theme">Das Theme, kann <see langword="null"/> sein.</param>
    /// <param name="shapeWidthPt">Die Breite der Form in Punkt, fuer benutzerdefinierte Geometrien.</param>
    /// <param name="shapeHeightPt">Wie <paramref name="shapeWidthPt"/>, die Höhe.</param>
    /// <param name="imageResolver">Liefert die Bilddaten zu einer Beziehungs-ID.</param>
    /// <returns>Die Eigenschaften.</returns>
    public static DrawingMlShapeProperties ReadShapeProperties(
        XElement? spPr,
        XElement? style,
        DrawingMlTheme? theme,
        double shapeWidthPt = 0,
        double shapeHeightPt = 0,
        Func<string, byte[]?>? imageResolver = null)
    {
        // The colour scheme is null without a theme; the colour reader then receives no scheme for
        // resolving scheme references.
        var scheme = theme?.Colors;
        var unsupported = new List<string>();
        // A shape with neither prstGeom nor custGeom is treated as a rectangle with no
        // adjustments.
        var preset = DrawingMlPreset.Rectangle;
        string? presetName = null;
        IReadOnlyDictionary<string, double> adjustments = new Dictionary<string, double>();
        DrawingMlPath? customPath = null;
        XElement? customGeometry = null;
        // prstGeom is checked first, so when both geometries are present the preset wins and
        // custGeom is ignored.
        if (Child(spPr, "prstGeom") is { } prstGeom)
        {
            presetName = Attr(prstGeom, "prst");
            preset = DrawingMlGeometry.Classify(presetName);
            adjustments = ReadAdjustments(Child(prstGeom, "avLst"));
        }
        else if (Child(spPr, "custGeom") is { } custGeom)
        {
            // The XElement copy constructor makes a deep copy, so the stored geometry does not
            // keep a link to the source document.
            preset = DrawingMlPreset.Custom;
            customGeometry = new XElement(custGeom);
            // The shape size is converted back from points to EMU, the unit the geometry engine
            // works in; a failed evaluation is reported as Konturformel.
            customPath = ReadCustomPath(custGeom, shapeWidthPt * EmuPerPoint, shapeHeightPt * EmuPerPoint);
            if (customPath == null)
            {
                unsupported.Add("Konturformel");
            }
        }
        // Fill state filled in by the loop below; the elements are visited in document order and
        // later fill elements overwrite values set by earlier ones.
        string? fillHex = null;
        string? fillScheme = null;
        IReadOnlyList<DrawingMlColorModifier> fillModifiers = [];
        string? gradStart = null;
        string? gradEnd = null;
        double? gradAngle = null;
        double fillAlpha = 1;
        var noFill = false;
        string? patternPreset = null;
        string? patternBackHex = null;
        ShapeImageFill? imageFill = null;
        var gradient = GradientInfo.None;
        // Despite its name, noFill set to true here means "spPr decides the fill", which is what
        // stops the style fillRef further down from applying.
        foreach (var fill in spPr?.Elements() ?? [])
        {
            // Elements other than the fill kinds listed below, such as xfrm or ln, fall through
            // the switch untouched.
            switch (fill.Name.LocalName)
            {
                case "noFill":
                    noFill = true;
                    break;
                // A solid fill yields the resolved colour, its alpha and, when present, the scheme
                // slot name and modifiers for later re-resolution.
                case "solidFill":
                    fillHex = DrawingMlColors.ReadColor(fill, scheme);
                    fillAlpha = DrawingMlColors.ReadAlpha(fill);
                    (fillScheme, fillModifiers) = SchemeRef(fill);
                    // Set so the style fillRef below is not applied over an explicit solid fill.
                    noFill = true;
                    break;
                // The gradient is read twice: once for start, end and angle, once for the full
                // stop list, path type and centre.
                case "gradFill":
                    (gradStart, gradEnd, gradAngle) = ReadGradient(fill, scheme);
                    gradient = ReadGradientInfo(fill, scheme);
                    if (gradient.Path == "shape")
                    {
                        unsupported.Add("Pfadverlauf entlang der Umrissform (als Rechteck-Pfadverlauf genaehert)");
                    }
                    noFill = true;
                    break;
                // Braces give this case its own scope for the local patternName.
                case "pattFill":
                {
                    // Ohne „prst" gilt „pct5"; ein unbekanntes Muster wird mit
                    // seiner Vordergrundfarbe genaehert und gemeldet.
                    fillHex = DrawingMlColors.ReadColor(Child(fill, "fgClr"), scheme);
                    // The background colour is kept separately so a renderer can draw both pattern
                    // colours.
                    patternBackHex = DrawingMlColors.ReadColor(Child(fill, "bgClr"), scheme);
                    var patternName = Attr(fill, "prst");
                    // An empty prst counts as missing and becomes pct5.
                    patternPreset = patternName is { Length: > 0 } ? patternName : "pct5";
                    // Unknown names are dropped to null so callers see only patterns that
                    // DrawingMlPatterns can produce rows for, while fillHex keeps the foreground
                    // colour as the approximation.
                    if (DrawingMlPatterns.Rows(patternPreset) == null)
                    {
                        unsupported.Add($"Musterfuellung »{patternPreset}« (unbekanntes Muster, als Vordergrundfarbe genaehert)");
                        patternPreset = null;
                    }
                    noFill = true;
                    break;
                }
                // The image reader may overwrite fillAlpha from alphaModFix; a failed image still
                // counts as an explicit fill and yields no ImageFill.
                case "blipFill":
                    imageFill = ReadImageFill(fill, imageResolver, unsupported, ref fillAlpha);
                    noFill = true;
                    break;
                // A group fill is reported and not resolved, so the shape ends up with no fill
                // values of its own.
                case "grpFill":
                    unsupported.Add("Gruppenfuellung");
                    noFill = true;
                    break;
            }
        }
        // Ohne eigene Fuellung in den Formeigenschaften greift die Fuellung
        // des Stilverweises.
        if (!noFill && Child(style, "fillRef") is { } fillRef
            && Number(Attr(fillRef, "idx")) is { } fillIdx && fillIdx > 0)
        {
            fillHex = DrawingMlColors.ReadColor(fillRef, scheme);
            fillAlpha = DrawingMlColors.ReadAlpha(fillRef);
            // Example: idx 1 is used as a solid fill without a message, idx 3 is reported as an
            // approximated gradient, and idx 1000 or above is not reported.
            if (fillIdx is >= 2 and < 1000)
            {
                // Die Stilfuellungen ab Index 2 sind Verlaeufe und werden als
                // Vollfarbe genaehert.
                unsupported.Add("Stil-Verlauf (als Vollfarbe genaehert)");
            }
        }
        // Aussenlinie: eigene Angaben aus a:ln, sonst der Linienstil des Verweises.
        string? strokeHex = null;
        // Outline state; the precedence is explicit noFill, then the ln colour elements, then the
        // style lnRef.
        var strokeWidth = 0d;
        string? strokeScheme = null;
        IReadOnlyList<DrawingMlColorModifier> strokeModifiers = [];
        // spPr may lack ln entirely; every later lookup on a null ln yields null, so only the
        // style reference can then supply a line.
        var ln = Child(spPr, "ln");
        var lnRef = Child(style, "lnRef");
        // A missing or unparseable idx means no style line; the unchecked cast truncates
        // fractional indices, e.g. 2.7 becomes 2.
        var lnIdxRaw = Number(Attr(lnRef, "idx"));
        int lnIdx = lnIdxRaw == null ? 0 : unchecked((int)lnIdxRaw);
        // Only an explicit ln/noFill turns the line off; it also suppresses colour, width and line
        // ends below.
        var noLine = Child(ln, "noFill") != null;
        if (!noLine)
        {
            // Colour order: solid colour from ln, else the first stop of a gradient line, else the
            // colour in lnRef when its index is positive.
            if (Child(ln, "solidFill") is { } solid)
            {
                strokeHex = DrawingMlColors.ReadColor(solid, scheme);
                (strokeScheme, strokeModifiers) = SchemeRef(solid);
            }
            else if (Child(ln, "gradFill") is { } gradientLine)
            {
                // Only the start colour of a gradient outline is used; the rest of the gradient is
                // dropped.
                strokeHex = ReadGradient(gradientLine, scheme).StartHex;
                unsupported.Add("Verlaufskontur (als Vollfarbe genaehert)");
            }
            else if (lnIdx > 0)
            {
                strokeHex = DrawingMlColors.ReadColor(lnRef, scheme);
            }
            // ln/@w is EMU converted to points; e.g. 12700 becomes 1 pt, missing gives 0.
            var widthRaw = Emu(Attr(ln, "w"));
            strokeWidth = widthRaw ?? 0;
            // A style width is only taken when ln gives no usable width and no solid colour; a
            // gradient outline without width still takes it.
            if (strokeWidth <= 0 && lnIdx > 0 && Child(ln, "solidFill") == null)
            {
                // Ohne eigene Linienfarbe und eigene Breite ist hier die lnStyleLst-Gruppe maßgeblich.
                var widths = theme?.LineWidthsPt ?? DrawingMlTheme.Office.LineWidthsPt;
                // Index is 1-based. Example: widths [0.75, 1.5, 2.25] and lnIdx 2 give 1.5 pt,
                // while lnIdx 5 gives the last width, 2.25 pt.
                strokeWidth = lnIdx <= widths.Count ? widths[lnIdx - 1] : widths[^1];
            }
        }
        // Alpha follows the same source as the colour: the solid fill, else lnRef when there is no
        // gradient line and a positive index, else fully opaque.
        var strokeAlpha = Child(ln, "solidFill") is { } lineFill
            ? DrawingMlColors.ReadAlpha(lineFill)
            : Child(ln, "gradFill") == null && lnIdx > 0 ? DrawingMlColors.ReadAlpha(lnRef) : 1;
        // Null when no dash is given or the preset is not in the table, which callers can treat as
        // a solid line.
        var dasharray = ReadDash(ln);
        // Only rnd and sq are recognised; anything else, including a missing cap, is flat.
        var lineCap = Attr(ln, "cap") switch
        {
            "rnd" => AlnoTo.Grafik.LineCap.Round,
            "sq" => AlnoTo.Grafik.LineCap.Square,
            _ => AlnoTo.Grafik.LineCap.Flat
        };
        // The join is chosen by which child element is present, checked as round, then bevel;
        // miter is the default.
        var lineJoin = Child(ln, "round") != null ? AlnoTo.Grafik.LineJoin.Round
            : Child(ln, "bevel") != null ? AlnoTo.Grafik.LineJoin.Bevel
            : AlnoTo.Grafik.LineJoin.Miter;
        // Unknown or missing cmpd values give a single line.
        var compound = Attr(ln, "cmpd") switch
        {
            "dbl" => DrawingMlCompoundLine.Double,
            "thickThin" => DrawingMlCompoundLine.ThickThin,
            "thinThick" => DrawingMlCompoundLine.ThinThick,
            "tri" => DrawingMlCompoundLine.Triple,
            _ => DrawingMlCompoundLine.Single
        };
        // Set by ReadEffects through the ref parameter when an outer or preset shadow is found.
        var hasShadow = false;
        var effects = ReadEffects(spPr, scheme, unsupported, ref hasShadow);
        // CustomGeometry is only exposed alongside a successfully evaluated path, and
        // UnsupportedFeatures is de-duplicated with ordinal comparison because several readers may
        // report the same text.
        return new DrawingMlShapeProperties
        {
            Preset = preset,
            PresetName = presetName,
            Adjustments = adjustments,
            CustomPath = customPath,
            CustomGeometry = customPath == null ? null : customGeometry,
            FillHex = fillHex,
            FillSchemeColor = fillScheme,
            FillSchemeModifiers = fillModifiers,
            StrokeSchemeColor = strokeScheme,
            StrokeSchemeModifiers = strokeModifiers,
            GradientStartHex = gradStart,
            GradientEndHex = gradEnd,
            GradientAngleDeg = gradAngle,
            StrokeHex = noLine ? null : strokeHex,
            StrokeWidthPt = strokeWidth,
            HasShadow = hasShadow,
            FillAlpha = fillAlpha,
            StrokeAlpha = strokeAlpha,
            PatternPreset = patternPreset,
            PatternBackgroundHex = patternBackHex,
            ImageFill = imageFill,
            GradientStops = gradient.Stops,
            GradientPath = gradient.Path,
            GradientCenter = gradient.Center,
            GradientRotatesWithShape = gradient.RotatesWithShape,
            GradientScaled = gradient.Scaled,
            Effects = effects,
            DashPattern = dasharray,
            LineCap = lineCap,
            LineJoin = lineJoin,
            CompoundLine = compound,
            HeadEnd = noLine ? null : ReadLineEnd(Child(ln, "headEnd")),
            TailEnd = noLine ? null : ReadLineEnd(Child(ln, "tailEnd")),
            UnsupportedFeatures = unsupported.Distinct(StringComparer.Ordinal).ToList()
        };
    }

    /// <summary>
    /// Liest das Strichmuster einer Linie: <c>custDash</c> (Strich- und
    /// Lueckenlaengen in 1/1000 Prozent) oder <c>prstDash</c>.
    /// </summary>
    private static IReadOnlyList<double>? ReadDash(XElement? ln)
    {
        // custDash takes precedence over prstDash; each ds contributes a dash length and a gap, in
        // that order.
        if (Child(ln, "custDash") is { } cd)
        {
            var pattern = new List<double>();
            // At most 32 ds entries are read, so the pattern has at most 64 values.
            foreach (var stop in cd.Elements().Where(e => e.Name.LocalName == "ds").Take(32))
            {
                // Values are divided by 100000; example d="300000" gives 3. Missing or
                // non-positive values become 0.
                var length = Number(Attr(stop, "d")) is { } d and > 0 ? d / 100_000 : 0;
                var space = Number(Attr(stop, "sp")) is { } s and > 0 ? s / 100_000 : 0;
                // Each value is capped at 1000 to keep pathological inputs bounded.
                pattern.Add(Math.Min(length, 1000));
                pattern.Add(Math.Min(space, 1000));
            }
            // A pattern made only of zeros, or an empty one, is returned as null.
            return pattern.Count > 0 && pattern.Any(v => v > 0) ? pattern : null;
        }
        // Lookup is ordinal and case-sensitive; solid and unknown names are not in the table and
        // yield null.
        return Child(ln, "prstDash") is { } pd && PresetDashes.TryGetValue(Attr(pd, "val"), out var dash)
            ? dash
            : null;
    }

    /// <summary>
    /// Liest ein Linienende (<c>a:headEnd</c>/<c>a:tailEnd</c>): Art sowie
    /// Breite und Laenge als Stufe.
    /// </summary>
    private static DrawingMlLineEnd? ReadLineEnd(XElement? end)
    {
        // A missing element means no line end.
        if (end == null)
        {
            return null;
        }
        // Only the listed arrow types are mapped; none or any unknown type ends up as None.
        var type = Attr(end, "type") switch
        {
            "triangle" => DrawingMlLineEndType.Triangle,
            "stealth" => DrawingMlLineEndType.Stealth,
            "diamond" => DrawingMlLineEndType.Diamond,
            "oval" => DrawingMlLineEndType.Oval,
            "arrow" => DrawingMlLineEndType.Arrow,
            _ => DrawingMlLineEndType.None
        };
        // A line end of type None is returned as null, so callers see either a drawable end or
        // nothing.
        if (type == DrawingMlLineEndType.None)
        {
            return null;
        }
        // Maps the size steps to factors: sm gives 2, lg gives 5, and med or anything missing
        // gives 3.
        static double Factor(string? raw) => raw switch
        {
            "sm" => 2, "lg" => 5, _ => 3
        };
        // The first factor comes from w and the second from len.
        return new DrawingMlLineEnd(type, Factor(Attr(end, "w")), Factor(Attr(end, "len")));
    }

    /// <summary>
    /// Result bundle of ReadGradientInfo: stops as (position 0..1, colour), path type or null for
    /// linear, centre as fractions, and the rotate and scale flags.
    /// </summary>
    private readonly record struct GradientInfo(
        IReadOnlyList<(double, string)> Stops,
        string? Path,
        (double, double) Center,
        bool RotatesWithShape,
        bool Scaled)
    {
        /// <summary>
        /// The value used when a shape has no gradient: no stops, no path, centred, rotating with
        /// the shape and not scaled.
        /// </summary>
        public static GradientInfo None => new(Array.Empty<(double, string)>(), null, (0.5, 0.5), true, false);
    }

    /// <summary>
    /// Liest <c>a:blipFill</c>. Fehlt das Bild, wird das gemeldet und
    /// <see langword="null"/> geliefert.
    /// </summary>
    private static ShapeImageFill? ReadImageFill(
        XElement blipFill,
        Func<string, byte[]?>? imageResolver,
        List<string> unsupported,
        ref double fillAlpha)
    {
        // A missing blip makes Attr work on null, so the embed lookup below then finds no relation
        // id.
        var blip = Child(blipFill, "blip");
        var relationId = Attr(blip, "embed");
        // Without an embedded relation id, the message tells a linked image apart from a fill that
        // has no image reference at all.
        if (relationId.Length == 0)
        {
            // Verknuepftes (nicht eingebettetes) Bild oder ganz ohne Verweis.
            unsupported.Add(Attr(blip, "link").Length > 0
                ? "Bildfuellung (verknuepftes, nicht eingebettetes Bild)"
                : "Bildfuellung (ohne Bild)");
            return null;
        }
        byte[]? bytes = null;
        // Only the listed exception types from the resolver are swallowed and treated like a
        // missing image; any other exception propagates to the caller.
        try
        {
            bytes = imageResolver?.Invoke(relationId);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            bytes = null;
        }
        // A null resolver, a null result and an empty array all lead to the same report and a null
        // fill.
        if (bytes == null || bytes.Length <= 0)
        {
            unsupported.Add("Bildfuellung (Bild nicht auffindbar)");
            return null;
        }
        // Von den Bildeffekten wird nur <c>a:alphaModFix</c> uebernommen; jeder
        // andere wird gemeldet.
        var blipElement = Child(blip, "alphaModFix");
        // amt is in 1/100000; example amt="50000" sets fillAlpha to 0.5. The result is clamped to
        // 0..1.
        if (blipElement != null && Number(Attr(blipElement, "amt")) is { } alpha)
        {
            fillAlpha = Math.Clamp(alpha / 100_000, 0, 1);
        }
        // Every other blip child except alphaModFix and extLst is reported, one message per
        // element.
        foreach (var effect in blip?.Elements() ?? [])
        {
            var name = effect.Name.LocalName;
            if (name is not ("alphaModFix" or "extLst"))
            {
                unsupported.Add($"Bildfuellung: Bildeffekt »{effect.Name.LocalName}«");
            }
        }
        // srcRect crop applies to both modes; a missing srcRect gives FractionalInsets.None.
        var crop = ReadFraction(Child(blipFill, "srcRect"));
        // A tile child selects tiling; otherwise the image is stretched into fillRect.
        if (Child(blipFill, "tile") is { } tile)
        {
            // Tile offsets are EMU converted to points; sx/sy are in 1/100000, so sx="50000" gives
            // 0.5, and missing or non-positive scales become 1.
            return new ShapeImageFill(bytes)
            {
                Mode = ShapeImageFillMode.Tile,
                SourceCrop = crop,
                TileOffsetX = Emu(Attr(tile, "tx")) ?? 0,
                TileOffsetY = Emu(Attr(tile, "ty")) ?? 0,
                TileScaleX = Number(Attr(tile, "sx")) is { } sx and > 0 ? sx / 100_000 : 1,
                TileScaleY = Number(Attr(tile, "sy")) is { } sy and > 0 ? sy / 100_000 : 1
            };
        }
        // A missing stretch or fillRect gives FractionalInsets.None for FillRect.
        return new ShapeImageFill(bytes)
        {
            SourceCrop = crop,
            FillRect = ReadFraction(Child(Child(blipFill, "stretch"), "fillRect"))
        };
    }

    /// <summary>
    /// Ein Bruchteilswert in Hunderttausendstel, geklammert auf das Zehnfache
    /// nach beiden Seiten.
    /// </summary>
    private static double Fraction(string? raw)
        => Number(raw) is { } value ? Math.Clamp(value / 100_000, -10, 10) : 0;

    /// <summary>
    /// Liest die Raender <c>l</c>/<c>t</c>/<c>r</c>/<c>b</c> von <c>a:srcRect</c>
    /// oder <c>a:fillRect</c> als Bruchteile.
    /// </summary>
    internal static FractionalInsets ReadFraction(XElement? rect)
        => rect == null
            ? FractionalInsets.None
            : new FractionalInsets(Fraction(Attr(rect, "l")), Fraction(Attr(rect, "t")), Fraction(Attr(rect, "r")), Fraction(Attr(rect, "b")));

    /// <summary>
    /// Liest die Effekte eines Effektstils (<c>a:effectStyle</c>).
    /// </summary>
    public static DrawingMlEffects ReadEffectStyle(XElement effectStyle, DrawingMlColorScheme? scheme, List<string> unsupported)
    {
        // The shadow flag is not needed here and is discarded; the effect style element is read
        // just like an spPr.
        var hasShadow = false;
        return ReadEffects(effectStyle, scheme, unsupported, ref hasShadow);
    }

    /// <summary>
    /// Reads effectLst under the given element and then its 3D settings; when an effect kind
    /// appears more than once, the last one wins, and hasShadow is only set for outer and preset
    /// shadows.
    /// </summary>
    private static DrawingMlEffects ReadEffects(
        XElement? spPr,
        DrawingMlColorScheme? scheme,
        List<string> unsupported,
        ref bool hasShadow)
    {
        // Each effect stays null or zero unless its element appears in effectLst.
        DrawingMlShadow? shadow = null;
        DrawingMlShadow? innerShadow = null;
        DrawingMlGlow? glow = null;
        DrawingMlReflection? reflection = null;
        var softEdge = 0d;
        // Unlisted effect kinds are ignored without a report.
        foreach (var effect in Child(spPr, "effectLst")?.Elements() ?? [])
        {
            switch (effect.Name.LocalName)
            {
                // Shear values kx/ky are read only to report them; the shadow itself is built
                // without shear.
                case "outerShdw":
                    hasShadow = true;
                    shadow = ReadShadow(effect, scheme, outerKind: true);
                    // A missing kx or ky counts as 0, so only a real shear is reported.
                    if ((Number(Attr(effect, "kx")) ?? 0) != 0 || (Number(Attr(effect, "ky")) ?? 0) != 0)
                    {
                        unsupported.Add("Schlagschatten: Scherung (kx/ky)");
                    }
                    break;
                // A preset shadow is read with outerKind false, so any sx/sy scaling it carries is
                // not applied.
                case "prstShdw":
                    // Vorlagenschatten werden als einfacher Schlagschatten genaehert.
                    hasShadow = true;
                    shadow = ReadShadow(effect, scheme, outerKind: false);
                    unsupported.Add($"Vorlagenschatten »{Attr(effect, "prst")}« (als einfacher Schlagschatten genaehert)");
                    break;
                // An inner shadow does not set hasShadow.
                case "innerShdw":
                    innerShadow = ReadShadow(effect, scheme, outerKind: false);
                    break;
                // Radius is EMU in points clamped to 0..1000; a missing colour becomes black
                // "000000".
                case "glow":
                    glow = new DrawingMlGlow(
                        Math.Clamp(Emu(Attr(effect, "rad")) ?? 0, 0, 1000),
                        DrawingMlColors.ReadColor(effect, scheme) ?? "000000",
                        DrawingMlColors.ReadAlpha(effect));
                    break;
                // Soft-edge radius is EMU converted to points, clamped to 0..1000.
                case "softEdge":
                    softEdge = Math.Clamp(Emu(Attr(effect, "rad")) ?? 0, 0, 1000);
                    break;
                case "reflection":
                    reflection = ReadReflection(effect, unsupported);
                    break;
                // Blur and fill overlay are only reported; they have no field in the result.
                case "blur":
                    unsupported.Add("Weichzeichnung der ganzen Form");
                    break;
                case "fillOverlay":
                    unsupported.Add("Fuellueberlagerung");
                    break;
            }
        }
        // 3D is read from the same element as the effects, whether that is an spPr or an
        // effectStyle.
        return new DrawingMlEffects(
            shadow,
            innerShadow,
            glow,
            softEdge,
            reflection,
            Read3D(spPr, scheme, unsupported));
    }

    /// <summary>
    /// Liest einen Schatten (<c>a:outerShdw</c>, <c>a:prstShdw</c> oder
    /// <c>a:innerShdw</c>): Abstand, Richtung, Weichzeichnungsradius, Farbe,
    /// Deckkraft, Skalierung (nur beim aeusseren Schatten), Ausrichtung und
    /// Mitdrehen mit der Form.
    /// </summary>
    private static DrawingMlShadow? ReadShadow(
        XElement effect,
        DrawingMlColorScheme? scheme,
        bool outerKind)
    {
        // Distance and blur radius are EMU converted to points and clamped to 0..1000 pt;
        // dist="38100" gives 3 pt.
        var distance = Math.Clamp(Emu(Attr(effect, "dist")) ?? 0, 0, 1000);
        // dir is in 1/60000 degree; dir="2700000" gives 45.
        var direction = Number(Attr(effect, "dir")) is { } d ? d / 60_000d : 0;
        var blurRadius = Math.Clamp(Emu(Attr(effect, "blurRad")) ?? 0, 0, 1000);
        var fill = DrawingMlColors.ReadColor(effect, scheme) ?? "000000";
        var alpha = DrawingMlColors.ReadAlpha(effect);
        // sx/sy in 1/100000, clamped to -10..10; missing means 1, and e.g. sx="-100000" gives -1,
        // a mirrored shadow.
        static double Percent(XElement element, string name) =>
            Number(Attr(element, name)) is { } v ? Math.Clamp(v / 100_000, -10, 10) : 1;
        // Die Skalierung wirkt nur auf den aeusseren Schatten.
        var scaleX = outerKind ? Percent(effect, "sx") : 1;
        // Inner and preset shadows always get 1 for both scale factors.
        var scaleY = outerKind ? Percent(effect, "sy") : 1;
        // Missing or empty alignment defaults to b.
        var align = Attr(effect, "algn") is { Length: > 0 } a ? a : "b";
        // Rotation with the shape is on unless rotWithShape is exactly "0" or "false".
        var rotate = Attr(effect, "rotWithShape") != "0" && Attr(effect, "rotWithShape") != "false";
        return new DrawingMlShadow(distance, direction, blurRadius, fill, alpha, scaleX, scaleY, align, rotate);
    }

    /// <summary>
    /// Liest die Spiegelung (<c>a:reflection</c>). Weichzeichnung, Streckung und
    /// abweichende Richtung werden gemeldet.
    /// </summary>
    private static DrawingMlReflection ReadReflection(XElement effect, List<string> unsupported)
    {
        // Local fraction helper: 1/100000 clamped to 0..1, with a per-attribute default when
        // missing.
        static double Fraction(XElement element, string name, double fallback) =>
            Number(Attr(element, name)) is { } v ? Math.Clamp(v / 100_000, 0, 1) : fallback;
        // Blur is kept in the result but reported once it exceeds 2 pt.
        var blur = Math.Clamp(Emu(Attr(effect, "blurRad")) ?? 0, 0, 1000);
        if (blur > 2)
        {
            unsupported.Add("Spiegelung: Weichzeichnung");
        }
        // Only sy of -100000, a full-height flip, is reproduced; any other given value is
        // reported.
        if (Number(Attr(effect, "sy")) is { } scale && Math.Abs(scale + 100_000) > 1)
        {
            unsupported.Add("Spiegelung: Streckung (als volle Hoehe gezeichnet)");
        }
        // Only dir of 5400000, which is 90 degrees, is reproduced; any other given direction is
        // reported.
        if (Number(Attr(effect, "dir")) is { } dir && Math.Abs(dir - 5_400_000) > 1)
        {
            unsupported.Add("Spiegelung: Richtung (als unter der Form gezeichnet)");
        }
        // Defaults: start alpha 1 at position 0, end alpha 0 at position 1, which describes a fade
        // from opaque to clear when no attributes are present.
        return new DrawingMlReflection(
            Math.Clamp(Emu(Attr(effect, "dist")) ?? 0, 0, 1000),
            Fraction(effect, "stA", 1),
            Fraction(effect, "stPos", 0),
            Fraction(effect, "endA", 0),
            Fraction(effect, "endPos", 1),
            blur);
    }

    /// <summary>
    /// Liest die dreidimensionale Geometrie der Form: Kameraperspektive
    /// (<c>scene3d/camera</c>), Reliefs, Extrusion und Kontur (<c>sp3d</c>).
    /// Nicht nachgebildete Kameras, Reliefs und Materialien werden gemeldet.
    /// </summary>
    private static DrawingMlShape3D? Read3D(XElement? spPr, DrawingMlColorScheme? scheme, List<string> unsupported)
    {
        // Either scene3d or sp3d is enough to produce a 3D description.
        var scene = Child(spPr, "scene3d");
        var shape3d = Child(spPr, "sp3d");
        // Neither element present means no 3D at all, not an empty 3D object.
        if (scene == null && shape3d == null)
        {
            return null;
        }
        // A missing or empty camera preset counts as orthographicFront.
        var camera = Attr(Child(scene, "camera"), "prst");
        var cameraName = camera is { Length: > 0 } ? camera : "orthographicFront";
        // Perspective and isometric cameras get distinct messages; orthographicFront and oblique
        // presets are not reported.
        if (cameraName.StartsWith("perspective", StringComparison.Ordinal))
        {
            unsupported.Add($"3D-Kamera »{cameraName}« (Perspektive, flach gezeichnet)");
        }
        else if (cameraName.StartsWith("isometric", StringComparison.Ordinal))
        {
            unsupported.Add($"3D-Kamera »{cameraName}« (Vorderseite nicht verzerrt)");
        }
        else if (cameraName != "orthographicFront" && !cameraName.StartsWith("oblique", StringComparison.Ordinal))
        {
            unsupported.Add($"3D-Kamera »{cameraName}«");
        }
        // A camera rotation or a backdrop is reported once, regardless of which one is present.
        if (Child(Child(scene, "camera"), "rot") != null || Child(scene, "backdrop") != null)
        {
            unsupported.Add("3D: gedrehte Kamera oder Hintergrund");
        }
        // Only top bevels with preset circle or angle are reproduced; others are reported as
        // approximated by a circle profile.
        var topBevel = ReadBevel(Child(shape3d, "bevelT"));
        if (topBevel is not null and not { Preset: "circle" or "angle" })
        {
            unsupported.Add($"Relief »{topBevel.Preset}« (als Kreisprofil genaehert)");
        }
        // A missing material is accepted silently; only warmMatte is treated as reproduced.
        var material = Attr(shape3d, "prstMaterial");
        if (material is { Length: > 0 } && material != "warmMatte")
        {
            unsupported.Add($"3D-Material »{material}«");
        }
        // Extrusion height and contour width are EMU converted to points and clamped to 0..1000;
        // their colours are null when the colour elements are absent.
        return new DrawingMlShape3D(
            cameraName,
            topBevel,
            ReadBevel(Child(shape3d, "bevelB")),
            Math.Clamp(Emu(Attr(shape3d, "extrusionH")) ?? 0, 0, 1000),
            DrawingMlColors.ReadColor(Child(shape3d, "extrusionClr"), scheme),
            Math.Clamp(Emu(Attr(shape3d, "contourW")) ?? 0, 0, 1000),
            DrawingMlColors.ReadColor(Child(shape3d, "contourClr"), scheme));
    }

    /// <summary>
    /// Ein Relief (<c>a:bevelT</c>/<c>a:bevelB</c>): Breite und Hoehe in Punkt
    /// (ohne Angabe 6 pt), Profil als Vorlagenname.
    /// </summary>
    internal static DrawingMlBevel? ReadBevel(XElement? element)
    {
        // A missing bevel element means no bevel on that side.
        if (element == null)
        {
            return null;
        }
        // Missing, unparseable or implausible sizes become 6 pt, which is the same as w="76200"
        // EMU.
        static double Size(string? raw) =>
            Emu(raw) is { } value ? Math.Clamp(value, 0, 1000) : 6;
        // An empty or missing prst is treated as circle.
        var preset = Attr(element, "prst");
        return new DrawingMlBevel(Size(Attr(element, "w")), Size(Attr(element, "h")),
            preset is { Length: > 0 } ? preset : "circle");
    }

    /// <summary>
    /// Liest Anfangs- und Endfarbe eines Farbverlaufs (nach Lage sortiert) und
    /// den Winkel eines linearen Verlaufs in Grad.
    /// </summary>
    private static (string? StartHex, string? EndHex, double? AngleDeg) ReadGradient(
        XElement gradFill, DrawingMlColorScheme? scheme)
    {
        // Stops are ordered by pos, with a missing pos treated as 0; OrderBy is stable, so equal
        // positions keep document order.
        IEnumerable<XElement> stops = Child(gradFill, "gsLst") is { } list
            ? [.. list.Elements().Where(e => e.Name.LocalName == "gs").Select(e => (Pos: Number(Attr(e, "pos")) ?? 0, E: e)).OrderBy(s => s.Pos).Select(s => s.E)]
            : [];
        var stopList = stops.ToList();
        // Fewer than two stops give no gradient: a single stop yields only its colour as the
        // start, and no stops yield all nulls.
        if (stopList.Count < 2)
        {
            return (stopList.Count == 1 ? DrawingMlColors.ReadColor(stopList[0], scheme) : null, null, null);
        }
        // The angle only comes from a linear gradient; path gradients leave it null. ang="5400000"
        // gives 90.
        double? angle = Child(gradFill, "lin") is { } lin && Number(Attr(lin, "ang")) is { } ang
            ? ang / 60_000d
            : null;
        // Start and end are the lowest and highest positioned stops; colours that cannot be read
        // come back null here rather than being skipped.
        return (DrawingMlColors.ReadColor(stopList[0], scheme),
            DrawingMlColors.ReadColor(stopList[^1], scheme),
            angle);
    }

    /// <summary>
    /// Liest den mehrstufigen Farbverlauf (<c>a:gsLst</c>, nach Lage sortiert),
    /// die Pfadart und das Zentrum eines Pfadverlaufs (<c>a:fillToRect</c>),
    /// sowie ob der Verlauf mit der Form dreht und skaliert wird.
    /// </summary>
    private static GradientInfo ReadGradientInfo(XElement gradFill, DrawingMlColorScheme? scheme)
    {
        // Unlike ReadGradient, stops with unreadable colours are left out of this list.
        var stops = new List<(double Pos, string Hex)>();
        // At most the first 64 gs elements, in document order, are considered.
        IEnumerable<XElement> elementStops = Child(gradFill, "gsLst") is { } list
            ? [.. list.Elements().Where(e => e.Name.LocalName == "gs").Take(64)]
            : [];
        foreach (var gs in elementStops)
        {
            if (DrawingMlColors.ReadColor(gs, scheme) is { } color)
            {
                // pos is converted from 1/100000 and clamped to 0..1; example pos="25000" gives
                // 0.25, a missing pos gives 0.
                stops.Add((Math.Clamp((Number(Attr(gs, "pos")) ?? 0) / 100_000, 0, 1), color));
            }
        }
        // OrderBy is stable, so stops sharing a position keep document order.
        stops = stops.OrderBy(s => s.Pos).ToList();
        string? path = null;
        // Centre defaults to the middle of the shape; it only matters for path gradients.
        var center = (0.5, 0.5);
        // A path child marks a path gradient; without it the gradient is linear and path stays
        // null.
        var pathElement = Child(gradFill, "path");
        if (pathElement != null)
        {
            // An empty path attribute defaults to circle; the value shape is reported by the
            // caller.
            path = Attr(pathElement, "path") is { Length: > 0 } p ? p : "circle";
            // Without fillToRect the centre stays (0.5, 0.5).
            if (Child(pathElement, "fillToRect") is { } rect)
            {
                // Das Zentrum liegt in der Mitte des durch l/t/r/b eingerueckten Rechtecks.
                double l = Number(Attr(rect, "l")) is { } lv ? lv / 100_000 : 0d;
                // Each inset is 1/100000 of the size; missing ones are 0.
                double t = Number(Attr(rect, "t")) is { } tv ? tv / 100_000 : 0d;
                double r = Number(Attr(rect, "r")) is { } rv ? rv / 100_000 : 0d;
                double b = Number(Attr(rect, "b")) is { } bv ? bv / 100_000 : 0d;
                // Example: l=100000, r=0 gives x = (1 + 1) / 2 = 1, the right edge; l=r=50000
                // gives x = 0.5. Results are clamped to 0..1.
                center = (Math.Clamp((l + (1 - r)) / 2, 0, 1), Math.Clamp((t + (1 - b)) / 2, 0, 1));
            }
        }
        // Rotation with the shape is on unless the attribute is exactly "0" or "false".
        var rotates = Attr(gradFill, "rotWithShape") is not ("0" or "false");
        // Scaling is off unless lin/@scaled is "1" or "true"; path gradients never have a lin
        // element here.
        var scaled = Attr(Child(gradFill, "lin"), "scaled") is "1" or "true";
        return new GradientInfo(stops, path, center, rotates, scaled);
    }

    /// <summary>
    /// Liest die Anpassungswerte einer Vorlagengeometrie (<c>avLst</c>).
    /// </summary>
    private static Dictionary<string, double> ReadAdjustments(XElement? avLst)
    {
        // Keys are matched ordinally, so adjustment names are case-sensitive.
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        // Only gd elements count; a missing avLst gives an empty dictionary.
        foreach (var gd in avLst?.Elements().Where(e => e.Name.LocalName == "gd") ?? [])
        {
            // The formula is split on spaces with empty parts removed, so extra spacing is
            // tolerated.
            var parts = Attr(gd, "fmla").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only the literal form "val N" is accepted; example fmla="val 50000" stores 50000.
            // Other formula kinds are ignored.
            if (parts.Length == 2 && parts[0] == "val" && Number(parts[1]) is { } v)
            {
                // A repeated name overwrites the earlier value.
                result[Attr(gd, "name")] = v;
            }
        }
        return result;
    }

    /// <summary>
    /// Uebersetzt eine benutzerdefinierte Geometrie (<c>a:custGeom</c>) in
    /// Teilpfade mit normalisierten Koordinaten; Kurven werden geglaettet.
    /// </summary>
    /// <param name="custGeom">Das <c>a:custGeom</c>-Element.</param>
    /// <param name="shapeWidthEmu">Breite der Form in EMU.</param>
    /// <param name="shapeHeightEmu">Höhe der Form in EMU.</param>
    /// <returns>Die Geometrie oder <see langword="null"/>.</returns>
    public static DrawingMlPath? ReadCustomPath(XElement custGeom, double shapeWidthEmu, double shapeHeightEmu)
    {
        // Throws for a null element, unlike the other readers, which treat null as absent.
        ArgumentNullException.ThrowIfNull(custGeom);
        // The output scale divides by the dimensions the engine passes in and uses no offset, so
        // the curve tolerance below is applied in those normalised units.
        var normalizer = new DrawingMlGeometryEngine.OutputScale(
            (pw, ph) => (1 / pw, 1 / ph),
            (0, 0));
        // Returns null when the geometry cannot be evaluated, which the caller reports.
        var geometry = DrawingMlGeometryEngine.Evaluate(custGeom, null, shapeWidthEmu, shapeHeightEmu, normalizer, 1, 1);
        // Evaluation failure propagates as null rather than an empty path.
        if (geometry == null)
        {
            return null;
        }
        // Each geometry path may flatten into several subpaths; all keep the filled and stroked
        // flags of their source path.
        var subpaths = new List<DrawingMlSubpath>();
        foreach (var path in geometry.Paths)
        {
            // Curves become polylines within NormalizedCurveTolerance of the true curve.
            foreach (var (points, closed) in DrawingMlGeometryEngine.Flatten(path, NormalizedCurveTolerance))
            {
                subpaths.Add(new DrawingMlSubpath(points, closed, path.Filled, path.Stroked));
            }
        }
        // A geometry that flattens to nothing is treated like a failure and returns null.
        return subpaths.Count == 0 ? null : new DrawingMlPath(subpaths);
    }

    /* -------------------- Hilfsfunktionen -------------------- */

    private static bool Flag(string? raw) => raw == "1" || raw == "true";

    /// <summary>
    /// Parses with the invariant culture so the decimal point is always '.'; NaN and infinities
    /// parse but are rejected as null.
    /// </summary>
    private static double? Number(string? raw)
        => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? number
            : null;

    /// <summary>
    /// EMU-Wert in Typographiepunkt (1 pt = <see cref="EmuPerPoint"/> EMU);
    /// unplausibel grosse Werte ergeben <see langword="null"/>.
    /// </summary>
    private static double? Emu(string? raw)
    {
        // Unparseable input gives null before the range check.
        var value = Number(raw);
        // Values at or above 10^12 EMU in magnitude are rejected; otherwise dividing by 12700
        // gives points, e.g. 25400 EMU is 2 pt.
        return value is { } v && Math.Abs(v) < 1_000_000_000_000 ? v / EmuPerPoint : null;
    }

    /// <summary>
    /// Returns the scheme reference found under the element together with its modifiers, or null
    /// and an empty list when there is none.
    /// </summary>
    private static (string? Hex, IReadOnlyList<DrawingMlColorModifier> Modifiers) SchemeRef(XElement? parent)
    {
        // The first tuple item is the scheme slot name and the second its modifier list.
        var reference = DrawingMlColors.ReadSchemeReference(parent);
        if (reference == null)
        {
            return (null, Array.Empty<DrawingMlColorModifier>());
        }
        return (reference.Value.Item1, reference.Value.Item2);
    }

    /// <summary>
    /// Attribute lookup is delegated to DrawingMlColors so all readers share one way of reading
    /// attributes.
    /// </summary>
    private static string? Attr(XElement? element, string localName) => DrawingMlColors.Attr(element, localName);

    /// <summary>
    /// Finds the first direct child with this local name in any namespace; a null parent yields
    /// null, which lets lookups chain on missing elements.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// Searches all descendants in document order and returns the first match, so nested elements
    /// with the same name are found too.
    /// </summary>
    private static XElement? FirstDescendant(XElement? root, string localName)
        => root?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
}
