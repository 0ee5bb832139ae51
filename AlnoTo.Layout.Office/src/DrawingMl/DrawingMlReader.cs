/*
 * Converts DrawingML XML elements (theme, transform, text body properties, shape properties,
 * effects and custom geometry) into the program's model records. Units are converted on the way:
 * EMU become points, 60000ths of a degree become degrees, and 100000ths become fractions. Features
 * that are recognised but not fully supported do not throw; they are added as string tags to an
 * UnsupportedFeatures list. ReadShapeProperties is the main path: it reads geometry, then the fill
 * from spPr children with a fallback to the style's fillRef, then the stroke from ln or lnRef,
 * then the line decoration. Finally it calls ReadEffects, which also calls ReadShape3D. The
 * parsing helpers (Number, Emu, Attr, Child) turn any missing or unparsable value into null, and
 * each caller then substitutes its own default.
 */
using System.Globalization;
using System.Xml.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Holds no mutable state; the only shared data is the read-only preset dash table, so every method
/// can be called independently and in any order.
/// </summary>
public static class DrawingMlReader
{
    /// <summary>
    /// Dividing an EMU value by this gives points, for example 25400 EMU / 12700 = 2 pt.
    /// </summary>
    public const double EmuPerPoint = 12700d;
    /// <summary>
    /// Passed to the geometry engine's Flatten call in ReadCustomPath when curved custom paths are
    /// turned into point lists.
    /// </summary>
    private const double FlattenTolerance = 0.0005;
    /// <summary>
    /// Returns null when no themeElements element exists anywhere under themeRoot. Otherwise it
    /// builds a colour scheme, a list of line widths and the major and minor Latin typefaces.
    /// </summary>
    public static DrawingMlTheme? ReadTheme(XElement themeRoot)
    {
        XElement? themeElements = themeRoot.FirstDescendant("themeElements");
        XElement? clrScheme;
        if (themeElements is null) return null;

        // Scheme colour names such as the clrScheme child names are looked up case-insensitively.
        Dictionary<string, string> colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (XElement color in themeElements.Child("clrScheme")?.Elements() ?? [])
        {
            string? resolved = DrawingMlColors.ReadColor(color, null);
            // A scheme entry whose colour cannot be resolved without a scheme is skipped rather
            // than stored as null.
            if (resolved is not null) colors[color.Name.LocalName] = resolved;
        }
        List<double> lineWidths = new List<double>();
        // The search covers the whole theme root, not only themeElements, and takes the first
        // lnStyleLst found in document order.
        XElement? lines = themeRoot.FirstDescendant("lnStyleLst");
        foreach (XElement line in lines?.Elements() ?? [])
            lineWidths.Add(Emu(Attr(line, "w")) ?? 0);
        clrScheme = themeRoot.FirstDescendant("clrScheme");
        DrawingMlColorScheme scheme = new DrawingMlColorScheme(colors);
        // Office default widths are used only when the theme has no line styles at all, not when
        // some widths are 0.
        IReadOnlyList<double> lineWidthsPt = lineWidths.Count > 0 ? lineWidths : DrawingMlTheme.Office.LineWidthsPt;
        return new DrawingMlTheme(scheme, lineWidthsPt, ReadFontWithOverride("majorFont", "majorLatin"), ReadFontWithOverride("minorFont", "minorLatin"));

        // This captures themeElements, which is non-null by the time the return statement calls
        // it. When no non-empty typeface is found, the fallback string itself is returned.
        string ReadFontWithOverride(string fontElement, string fallback)
        {
            // Child accepts a null receiver, so a missing fontScheme, font element or latin
            // element falls through to null and then to the fallback.
            string? value = themeElements.Child("fontScheme").Child(fontElement).Child("latin") is { } latin ? Attr(latin, "typeface") : null;
            return value is { Length: > 0 } ? value : fallback;
        }
    }
    /// <summary>
    /// Returns null when off or ext is missing, or when the extent is not strictly positive in both
    /// directions, so callers never see a zero-size transform.
    /// </summary>
    public static DrawingMlTransform? ReadTransform(XElement xfrm)
    {
        XElement? off = xfrm.Child("off");
        XElement? ext = xfrm.Child("ext");

        if (off is null || ext is null) return null;

        double width = Emu(Attr(ext, "cx")) ?? 0;
        double height = Emu(Attr(ext, "cy")) ?? 0;
        // Rotation is stored in 60000ths of a degree, for example rot="5400000" gives 90. A
        // missing or unparsable value means no rotation.
        double rotation = Number(Attr(xfrm, "rot")) is double r ? r / 60000d : 0d;
        if (width <= 0 || height <= 0) return null;

        return new DrawingMlTransform(Emu(Attr(off, "x")) ?? 0, Emu(Attr(off, "y")) ?? 0, width, height, rotation, Flag(Attr(xfrm, "flipH")), Flag(Attr(xfrm, "flipV")));
    }

    /// <summary>
    /// A null bodyPr gives the default properties. Otherwise each attribute overrides the matching
    /// default, and unsupported layout options are collected as tags instead of failing.
    /// </summary>
    public static DrawingMlBodyProperties ReadBodyProperties(XElement? bodyPr)
    {
        DrawingMlBodyProperties fallback = DrawingMlBodyProperties.Default;
        if (bodyPr is null) return fallback;

        List<string> unsupported = new List<string>();
        string? vertical = Attr(bodyPr, "vert");
        // East Asian and Mongolian vertical text are drawn as plain vertical text, so the next
        // line also tags them. Any other or missing value means horizontal text.
        DrawingMlTextVertical vert = vertical switch { "vert" => DrawingMlTextVertical.Vertical, "vert270" => DrawingMlTextVertical.Vertical270, "wordArtVert" or "wordArtVertical" => DrawingMlTextVertical.Stacked, "eaVert" or "mongolianVert" => DrawingMlTextVertical.Vertical, _ => DrawingMlTextVertical.Horizontal };
        if (vertical is "eaVert" or "mongolianVert") unsupported.Add($"drawingml-body-vertical-{vertical}");
        if (Flag(Attr(bodyPr, "upright"))) unsupported.Add("drawingml-body-upright");
        // Only a column count greater than 1 is tagged; a missing or unparsable numCol does not
        // match the pattern.
        if (Number(Attr(bodyPr, "numCol")) is > 1) unsupported.Add("drawingml-body-columns");
        DrawingMlAutoFit autoFit = DrawingMlAutoFit.None;
        double? fontScale = null;
        double reduction = 0d;
        // normAutofit is checked before spAutoFit, so if both are present the text shrinks rather
        // than the shape growing.
        if (bodyPr.Child("normAutofit") is { } normAutofit)
        {
            autoFit = DrawingMlAutoFit.ShrinkText;
            // The scale is in 100000ths, for example 62500 gives 0.625. Values of 0 or less, or
            // above 100000, leave the scale unset (null) instead of clamping it.
            fontScale = Number(Attr(normAutofit, "fontScale")) is > 0 and <= 100_000 ? Number(Attr(normAutofit, "fontScale"))!.Value / 100_000d : null;
            // For example lnSpcReduction="20000" gives 0.2. A value of 100000 or more is rejected
            // and becomes 0, because it would remove all line spacing.
            reduction = Number(Attr(normAutofit, "lnSpcReduction")) is > 0 and < 100_000 ? Number(Attr(normAutofit, "lnSpcReduction"))!.Value / 100_000d : 0;
        }
        else if (bodyPr.Child("spAutoFit") is not null)
        {
            autoFit = DrawingMlAutoFit.GrowShape;
        }
        // Only a non-empty z value other than "0" is tagged.
        if (bodyPr.Child("flatTx") is { } flatTx && Attr(flatTx, "z") is { Length: > 0 } z && z != "0") unsupported.Add($"drawingml-body-z-{z}");
        if (bodyPr.Child("scene3d") is not null || bodyPr.Child("sp3d") is not null || bodyPr.Child("prstTxWarp") is not null)
            unsupported.Add("drawingml-body-3d-or-warp");
        // Values of a billion or more in magnitude are treated as junk and give no rotation.
        // Otherwise the value is converted from 60000ths of a degree, for example -2700000 gives
        // -45.
        double rotation = Number(Attr(bodyPr, "rot")) is double raw && Math.Abs(raw) < 1e9 ? raw / 60000d : 0d;
        // Negative or unparsable insets keep the default inset. An anchor other than "ctr" or "b"
        // becomes Top. Wrapping stays on unless wrap is exactly "none", including when the
        // attribute is missing.
        return new DrawingMlBodyProperties(NonNegativeEmu(Attr(bodyPr, "lIns")) ?? fallback.LeftInsetPt, NonNegativeEmu(Attr(bodyPr, "tIns")) ?? fallback.TopInsetPt, NonNegativeEmu(Attr(bodyPr, "rIns")) ?? fallback.RightInsetPt, NonNegativeEmu(Attr(bodyPr, "bIns")) ?? fallback.BottomInsetPt, Attr(bodyPr, "anchor") switch { "ctr" => DrawingMlTextAnchor.Center, "b" => DrawingMlTextAnchor.Bottom, _ => DrawingMlTextAnchor.Top }) { Vertical = vert, Wrap = Attr(bodyPr, "wrap") != "none", RotationDeg = rotation, AnchorCenter = Flag(Attr(bodyPr, "anchorCtr")), AutoFit = autoFit, FontScale = fontScale, LineSpacingReduction = reduction, SpaceFirstLastParagraph = Flag(Attr(bodyPr, "spcFirstLastPara")), UnsupportedFeatures = unsupported };
    }

    /// <summary>
    /// The shape size is given in points and converted back to EMU only for evaluating custom
    /// geometry. imageResolver maps a relationship id to image bytes. Without it, every picture
    /// fill is tagged as a missing part.
    /// </summary>
    public static DrawingMlShapeProperties ReadShapeProperties(XElement? spPr, XElement? style, DrawingMlTheme? theme, double shapeWidthPt = 0, double shapeHeightPt = 0, Func<string, byte[]?>? imageResolver = null)
    {
        DrawingMlColorScheme? scheme = theme?.Colors;
        List<string> unsupported = new List<string>();
        // Without prstGeom or custGeom the shape is treated as a plain rectangle.
        DrawingMlPreset preset = DrawingMlPreset.Rectangle;
        string? presetName = null;
        IReadOnlyDictionary<string, double> adjustments = new Dictionary<string, double>();
        DrawingMlPath? customPath = null;
        XElement? customGeometry = null;
        // prstGeom wins over custGeom when both are present.
        if (spPr?.Child("prstGeom") is { } prst)
        {
            presetName = Attr(prst, "prst");
            preset = DrawingMlGeometry.Classify(presetName);
            adjustments = Adjustments(prst.Child("avLst"));
        }
        else if (spPr?.Child("custGeom") is { } custom)
        {
            preset = DrawingMlPreset.Custom;
            // The XElement copy constructor makes a detached copy of the custom geometry. It is
            // only kept in the result when a path could actually be built from it.
            customGeometry = new XElement(custom);
            customPath = ReadCustomPath(custom, shapeWidthPt * EmuPerPoint, shapeHeightPt * EmuPerPoint);
            if (customPath is null) unsupported.Add("drawingml-custom-geom-unsupported");
        }

        string? fillHex = null, fillScheme = null, gradientStart = null, gradientEnd = null, strokeScheme = null;
        IReadOnlyList<DrawingMlColorModifier> fillModifiers = [], strokeModifiers = [];
        double? gradientAngle = null;
        double fillAlpha = 1d;
        bool sawFillChoice = false;
        string? patternPreset = null;
        string? patternBackground = null;
        ShapeImageFill? imageFill = null;
        ResolvedGradientStops gradient = ResolvedGradientStops.Empty;

        // Fill children are read in document order. A later fill element overwrites the fields it
        // sets, but leaves fields set by other fill kinds untouched.
        foreach (XElement child in spPr?.Elements() ?? [])
        {
            switch (child.Name.LocalName)
            {
                // noFill only records that a fill choice was made. This leaves the fill empty and
                // stops the style fillRef fallback below.
                case "noFill":
                    sawFillChoice = true;
                    break;
                case "solidFill":
                    fillHex = DrawingMlColors.ReadColor(child, scheme);
                    fillAlpha = DrawingMlColors.ReadAlpha(child);
                    (fillScheme, fillModifiers) = ReadRawSchemeReference(child);
                    sawFillChoice = true;
                    break;
                case "gradFill":
                    (gradientStart, gradientEnd, gradientAngle) = ReadGradient(child, scheme);
                    gradient = ReadGradientStops(child, scheme);
                    if (gradient.Path == "shape") unsupported.Add("drawingml-gradient-fill-partial");
                    sawFillChoice = true;
                    break;
                case "pattFill":
                    fillHex = DrawingMlColors.ReadColor(child.Child("fgClr"), scheme);
                    patternBackground = DrawingMlColors.ReadColor(child.Child("bgClr"), scheme);
                    // A missing prst uses the default pattern preset. An unknown one is tagged and
                    // cleared, but its foreground and background colours are still kept.
                    string? prstVal = Attr(child, "prst") is { Length: > 0 } p ? p : DrawingMlPatterns.DefaultPreset;
                    if (DrawingMlPatterns.Rows(prstVal) is null) { unsupported.Add($"drawingml-pattern-unsupported:{prstVal}"); prstVal = null; }
                    patternPreset = prstVal;
                    sawFillChoice = true;
                    break;
                case "blipFill":
                    // A picture fill can change fillAlpha through the ref parameter when the blip
                    // carries alphaModFix.
                    imageFill = ReadImageFill(child, imageResolver, unsupported, ref fillAlpha);
                    sawFillChoice = true;
                    break;
                case "grpFill":
                    unsupported.Add("drawingml-group-fill-unsupported");
                    sawFillChoice = true;
                    break;
            }
        }

        // The style fill applies only when spPr chose no fill and fillRef has an idx above 0,
        // since idx 0 means no fill. Only the colour on fillRef is used, so idx values from 2 to
        // 999 are tagged as partly applied.
        if (!sawFillChoice && style?.Child("fillRef") is { } styleFill && Number(Attr(styleFill, "idx")) is > 0)
        {
            fillHex = DrawingMlColors.ReadColor(styleFill, scheme);
            fillAlpha = DrawingMlColors.ReadAlpha(styleFill);
            if (Number(Attr(styleFill, "idx")) is >= 2 and < 1000) unsupported.Add("drawingml-fill-style-reference-partial");
        }
        string? strokeHex = null;
        double strokeWidth = 0;
        XElement? ln = spPr?.Child("ln");
        XElement? lineRef = style?.Child("lnRef");
        // The index is truncated to an integer, for example 2.7 gives 2. A missing idx gives 0,
        // meaning no style stroke.
        int styleIdx = (int)(Number(Attr(lineRef, "idx")) ?? 0);
        bool explicitNoStroke = ln?.Child("noFill") is not null;
        if (!explicitNoStroke)
        {
            // Stroke colour priority is ln solidFill, then the first colour of an ln gradFill
            // (tagged), then the lnRef colour when the style index is positive.
            if (ln?.Child("solidFill") is { } lineSolid)
            {
                strokeHex = DrawingMlColors.ReadColor(lineSolid, scheme);
                (strokeScheme, strokeModifiers) = ReadRawSchemeReference(lineSolid);
            }
            else if (ln?.Child("gradFill") is { } lineGradient)
            {
                strokeHex = ReadGradient(lineGradient, scheme).Start;
                unsupported.Add("drawingml-line-gradient-fill-partial");
            }
            else if (styleIdx > 0)
            {
                strokeHex = DrawingMlColors.ReadColor(lineRef, scheme);
            }

            // The explicit ln width, converted from EMU, is used when present.
            strokeWidth = Emu(Attr(ln, "w")) ?? 0;
            // The style width is used only when there is no positive explicit width and no own
            // solidFill. A line with its own solidFill but no w therefore keeps width 0.
            if (strokeWidth <= 0 && styleIdx > 0 && ln?.Child("solidFill") is null)
            {
                IReadOnlyList<double> styleWidths = theme?.LineWidthsPt ?? DrawingMlTheme.Office.LineWidthsPt;
                // lnRef idx is 1-based and falls back to the last width when out of range. For
                // example, with widths [0.75, 1.5, 2.25], idx 2 gives 1.5 and idx 7 gives 2.25.
                strokeWidth = styleIdx <= styleWidths.Count ? styleWidths[styleIdx - 1] : styleWidths[^1];
            }
        }
        XElement? lineSolidFill = ln?.Child("solidFill");
        // The stroke alpha comes from the line's own solidFill if present, otherwise from lnRef
        // when the line has neither a solid nor a gradient fill and the style index is positive,
        // otherwise 1. styleIdx is positive only when lnRef carried an idx, which is why lineRef
        // can be dereferenced.
        double strokeAlpha = lineSolidFill is not null
            ? DrawingMlColors.ReadAlpha(lineSolidFill)
            : ln?.Child("solidFill") is null && ln?.Child("gradFill") is null && styleIdx > 0
                ? DrawingMlColors.ReadAlpha(lineRef!)
                : 1;
        IReadOnlyList<double>? dashPattern = ReadDashPattern(ln);

        LineCap lineCap = Attr(ln, "cap") switch
        {
            "rnd" => LineCap.Round,
            "sq" => LineCap.Square,
            _ => LineCap.Butt
        };
        // bevel is checked before round, so a line that lists both joins gets Bevel. With neither,
        // the join is Miter.
        LineJoin lineJoin = ln?.Child("bevel") is not null
            ? LineJoin.Bevel
            : ln?.Child("round") is not null
                ? LineJoin.Round
                : LineJoin.Miter;
        // Any compound value not listed here, including a missing one, is drawn as a single line.
        DrawingMlCompoundLine compoundLine = Attr(ln, "cmpd") switch
        {
            "dbl" => DrawingMlCompoundLine.Double,
            "thickThin" => DrawingMlCompoundLine.ThickThin,
            "thinThick" => DrawingMlCompoundLine.ThinThick,
            "tri" => DrawingMlCompoundLine.Triple,
            _ => DrawingMlCompoundLine.Single
        };

        bool hasShadow = false;
        // Also fills in hasShadow, which is set only by outer or preset shadows.
        DrawingMlEffects effects = ReadEffects(spPr, scheme, unsupported, ref hasShadow);

        return new DrawingMlShapeProperties
        {
            Preset = preset,
            PresetName = presetName,
            Adjustments = adjustments,
            CustomPath = customPath,
            CustomGeometry = customPath is null ? null : customGeometry,
            FillHex = fillHex,
            FillSchemeColor = fillScheme,
            FillSchemeModifiers = fillModifiers,
            StrokeSchemeColor = strokeScheme,
            StrokeSchemeModifiers = strokeModifiers,
            GradientStartHex = gradientStart,
            GradientEndHex = gradientEnd,
            GradientAngleDeg = gradientAngle,
            StrokeHex = explicitNoStroke ? null : strokeHex,
            StrokeWidthPt = strokeWidth,
            HasShadow = hasShadow,
            FillAlpha = fillAlpha,
            StrokeAlpha = strokeAlpha,
            PatternPreset = patternPreset,
            PatternBackgroundHex = patternBackground,
            ImageFill = imageFill,
            GradientStops = gradient.Stops,
            GradientPath = gradient.Path,
            GradientCenter = gradient.Center,
            GradientRotatesWithShape = gradient.RotateWithShape,
            GradientScaled = gradient.Scaled,
            Effects = effects,
            DashPattern = dashPattern,
            LineCap = lineCap,
            LineJoin = lineJoin,
            CompoundLine = compoundLine,
            HeadEnd = explicitNoStroke ? null : lineEnd(ln.Child("headEnd")),
            TailEnd = explicitNoStroke ? null : lineEnd(ln.Child("tailEnd")),
            UnsupportedFeatures = [.. unsupported.Distinct(StringComparer.Ordinal)]
        };
    }

    /// <summary>
    /// A custom dash pattern takes priority over a preset one. Returns null for a solid line,
    /// meaning no dashing.
    /// </summary>
    private static IReadOnlyList<double>? ReadDashPattern(XElement? ln)
    {
        if (ln?.Child("custDash") is { } custom)
        {
            List<double> pattern = new List<double>();
            // At most 32 ds entries are read. Each one adds a dash and a space, so the list always
            // alternates on and off lengths.
            foreach (XElement stop in custom.Elements().Where(e => e.Name.LocalName == "ds").Take(32))
            {
                // Lengths are in 100000ths, for example d="300000" gives 3. Negative or missing
                // lengths become 0, and the next lines cap each length at 1000.
                double dash = Number(Attr(stop, "d")) is { } d && d > 0 ? d / 100_000d : 0;
                double space = Number(Attr(stop, "sp")) is { } s && s > 0 ? s / 100_000d : 0;
                pattern.Add(Math.Min(dash, 1000));
                pattern.Add(Math.Min(space, 1000));
            }
            // A pattern whose lengths are all zero is treated as having no dash pattern.
            return pattern.Count > 0 && pattern.Any(v => v > 0) ? pattern : null;
        }
        XElement? prstDash = ln?.Child("prstDash");
        // The value "solid" and unknown preset names are not in the table, so they give null.
        return prstDash is not null && PresetDashPatterns.TryGetValue(Attr(prstDash, "val"), out double[]? values)
            ? values
            : null;
    }
    /// <summary>
    /// Returns null for a missing element and for any line-end type outside the five drawn shapes,
    /// including "none".
    /// </summary>
    private static DrawingMlLineEnd? lineEnd(XElement? d)
    {
        if (d is null) return null;
        DrawingMlLineEndType type = Attr(d, "type") switch { "triangle" => DrawingMlLineEndType.Triangle, "stealth" => DrawingMlLineEndType.Stealth, "diamond" => DrawingMlLineEndType.Diamond, "oval" => DrawingMlLineEndType.Oval, "arrow" => DrawingMlLineEndType.Arrow, _ => DrawingMlLineEndType.None };
        return type == DrawingMlLineEndType.None ? null : new DrawingMlLineEnd(type, LineEndFactor(Attr(d, "w")), LineEndFactor(Attr(d, "len")));
    }
    /// <summary>
    /// Builds the full stop list used to draw gradients. ReadGradient separately supplies only the
    /// start colour, end colour and angle.
    /// </summary>
    private static ResolvedGradientStops ReadGradientStops(XElement gradFill, DrawingMlColorScheme? scheme)
    {
        List<(double Position, string Hex)> stops = new List<(double Position, string Hex)>();
        XElement? gsLst = gradFill.Child("gsLst");
        // At most 64 stops are read. A stop whose colour cannot be resolved is dropped instead of
        // failing the whole gradient.
        foreach (XElement gs in gsLst?.Elements().Where(e => e.Name.LocalName == "gs").Take(64) ?? Array.Empty<XElement>())
        {
            string? hex = DrawingMlColors.ReadColor(gs, scheme);
            if (hex is null) continue;
            // Positions are in 100000ths and clamped to 0..1, so pos="50000" gives 0.5. A missing
            // pos places the stop at 0.
            double pos = (Number(Attr(gs, "pos")) is { } p ? Math.Clamp(p / 100_000d, 0, 1) : 0);
            stops.Add((pos, hex));
        }
        // Stops list must be sorted by monotonically non-decreasing position. OrderBy is stable,
        // so stops sharing a position keep document order.
        stops = stops.OrderBy(s => s.Position).ToList();
        string? pathKind = null;
        (double X, double Y) center = (0.5, 0.5);
        XElement? path = gradFill.Child("path");
        if (path is not null)
        {
            string? pathValue = Attr(path, "path");
            // A path element without a path value is treated as "rect".
            pathKind = pathValue is { Length: > 0 } ? pathValue : "rect";
            XElement? fillToRect = path.Child("fillToRect");
            if (fillToRect is not null)
            {
                double leftToRect = Number(Attr(fillToRect, "l")) is { } l ? l / 100_000d : 0;
                double topToRect = Number(Attr(fillToRect, "t")) is { } t ? t / 100_000d : 0;
                double rightToRect = Number(Attr(fillToRect, "r")) is { } r ? r / 100_000d : 0;
                double bottomToRect = Number(Attr(fillToRect, "b")) is { } b ? b / 100_000d : 0;
                // The centre lies halfway between the left inset and the inverted right inset. For
                // example l=100000 with r=0 gives x=(1+1)/2=1, the right edge, while equal insets
                // of 50000 on all sides give (0.5, 0.5).
                center = (Math.Clamp((leftToRect + (1 - rightToRect)) / 2, 0, 1), Math.Clamp((topToRect + (1 - bottomToRect)) / 2, 0, 1));
            }
        }
        // Rotation with the shape is on unless explicitly turned off, including when the attribute
        // is missing.
        bool rotateWithShape = Attr(gradFill, "rotWithShape") is not ("0" or "false");
        bool scaled = Attr(gradFill.Child("lin"), "scaled") is "1" or "true";
        return new ResolvedGradientStops(stops, pathKind, center, rotateWithShape, scaled);
    }

    /// <summary>
    /// Returns null and adds a tag when the image cannot be used. On success it may change the
    /// caller's fill opacity through the ref parameter.
    /// </summary>
    private static ShapeImageFill? ReadImageFill(XElement blipFill, Func<string, byte[]?>? imageResolver, List<string> unsupported, ref double opacity)
    {
        XElement blip = blipFill.Child("blip")!;
        string embed = Attr(blip, "embed") ?? string.Empty;
        // Linked (external) images and blips with no reference at all get different tags.
        if (embed.Length == 0) { unsupported.Add(Attr(blip, "link") is { Length: > 0 } ? "drawingml-image-link-unsupported" : "drawingml-blip-unsupported"); return null; }
        byte[]? payload = null;
        // Resolver failures of the listed exception types are treated the same as an image part
        // that is not found.
        try { payload = imageResolver?.Invoke(embed); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { payload = null; }
        if (payload is null || payload.Length == 0) { unsupported.Add("drawingml-image-part-missing"); return null; }
        XElement? effects = blip.Child("alphaModFix");
        // The blip's alphaModFix amount replaces the caller's opacity, for example amt="40000"
        // gives 0.4.
        if (Number(Attr(effects, "amt")) is { } alpha) opacity = Math.Clamp(alpha / 100_000d, 0, 1);
        foreach (XElement child in blip.Elements())
        {
            string name = child.Name.LocalName;
            // Only alphaModFix is applied and extLst is ignored, so every other blip child is
            // tagged as an unsupported image effect.
            if (name != "alphaModFix" && name != "extLst") unsupported.Add($"drawingml-image-effect-unsupported:{child.Name.LocalName}");
        }
        FractionalInsets crop = Insets(blipFill.Child("srcRect"));
        XElement? tileElement = blipFill.Child("tile");
        // Tile offsets are converted from EMU to points. Scales are in 100000ths, and a missing or
        // non-positive scale gives 1, so sx="50000" gives 0.5.
        if (tileElement is not null)
            return new ShapeImageFill(payload) { Mode = ShapeImageFillMode.Tile, SourceCrop = crop, TileOffsetX = Emu(Attr(tileElement, "tx")) ?? 0, TileOffsetY = Emu(Attr(tileElement, "ty")) ?? 0, TileScaleX = Number(Attr(tileElement, "sx")) is > 0 and var sx ? sx / 100_000d : 1, TileScaleY = Number(Attr(tileElement, "sy")) is > 0 and var sy ? sy / 100_000d : 1 };
        // Without a tile element the image is stretched. If stretch or fillRect is missing, Insets
        // returns no insets.
        return new ShapeImageFill(payload) { SourceCrop = crop, FillRect = Insets(blipFill.Child("stretch")?.Child("fillRect")) };
    }

    /// <summary>
    /// Converts a signed 100000ths value to a fraction clamped to -10..10, for example -25000 gives
    /// -0.25. An unparsable value gives 0.
    /// </summary>
    private static double Signed100k(string? value)
    {
        return Number(value) is { } raw ? Math.Clamp(raw / 100_000d, -10, 10) : 0;
    }
    /// <summary>
    /// Reads effects for a theme effect style element. ReadEffects looks for the effectLst, scene3d
    /// and sp3d children of this element, and the shadow flag is discarded.
    /// </summary>
    public static DrawingMlEffects ReadEffectStyle(XElement effectStyle, DrawingMlColorScheme scheme, List<string> unsupported)
    {
        bool hasShadow = false;
        return ReadEffects(effectStyle, scheme, unsupported, ref hasShadow);
    }

    /// <summary>
    /// When the same effect appears more than once, the later one replaces the earlier. The 3D
    /// properties are read from the same element's scene3d and sp3d children.
    /// </summary>
    private static DrawingMlEffects ReadEffects(XElement? spPr, DrawingMlColorScheme? scheme, List<string> unsupported, ref bool hasShadow)
    {
        DrawingMlShadow? shadow = null, inner = null;
        DrawingMlGlow? glow = null;
        DrawingMlReflection? reflection = null;
        double blur = 0;
        foreach (XElement child in spPr?.Child("effectLst")?.Elements() ?? [])
            switch (child.Name.LocalName)
            {
                case "outerShdw":
                    hasShadow = true; shadow = Shadow(child, scheme, true);
                    // Any outer shadow with a non-zero sx or sy is tagged, not only one that
                    // differs from full scale. Only missing or zero values avoid the tag.
                    if ((Number(Attr(child, "sx")) ?? 0) != 0 || (Number(Attr(child, "sy")) ?? 0) != 0) unsupported.Add("drawingml-outer-shadow-scaled");
                    break;
                case "prstShdw": hasShadow = true; shadow = Shadow(child, scheme, false); unsupported.Add($"drawingml-preset-shadow-{Attr(child, "prst")}");
                    break;
                // Inner shadows do not set hasShadow, which only reflects outer and preset
                // shadows.
                case "innerShdw": inner = Shadow(child, scheme, false); break;
                // The glow radius is converted to points and clamped to 0..1000. An unresolved
                // colour becomes black.
                case "glow": glow = new DrawingMlGlow(Math.Clamp(Emu(Attr(child, "rad")) ?? 0, 0, 1000), DrawingMlColors.ReadColor(child, scheme) ?? "000000", DrawingMlColors.ReadAlpha(child)); break;
                case "softEdge": blur = Math.Clamp(Emu(Attr(child, "rad")) ?? 0, 0, 1000); break;
                case "reflection": reflection = Reflection(child, unsupported); break;
                case "alphaModFix": unsupported.Add("drawingml-alpha-modulation-unsupported"); break;
                case "lum": unsupported.Add("drawingml-luminance-effect-unsupported"); break;
            }
        return new DrawingMlEffects(shadow, inner, glow, blur, reflection, ReadShape3D(spPr, scheme, unsupported));
    }
    private static DrawingMlShadow Shadow(XElement e, DrawingMlColorScheme? scheme, bool useScale)
    {
        // Distance and blur are clamped to 0..1000 pt. The direction is in 60000ths of a degree,
        // so 2700000 gives 45. Colour defaults to black, alignment to "b", and rotation with the
        // shape to on. Scale is read only for outer shadows.
        double dist = Math.Clamp(Emu(Attr(e, "dist")) ?? 0, 0, 1000), dir = Number(Attr(e, "dir")) is { } raw ? raw / 60_000d : 0; double blur = Math.Clamp(Emu(Attr(e, "blurRad")) ?? 0, 0, 1000); string? c = DrawingMlColors.ReadColor(e, scheme) ?? "000000"; double a = DrawingMlColors.ReadAlpha(e); double sx = useScale ? Scale("sx") : 1, sy = useScale ? Scale("sy") : 1; string align = Attr(e, "algn") is { Length: > 0 } al ? al : "b"; string? rot = Attr(e, "rotWithShape"); bool with = rot != "0" && rot != "false"; return new DrawingMlShadow(dist, dir, blur, c, a, sx, sy, align, with);

        // Scales are in 100000ths, clamped to -10..10, and default to 1 when missing, so
        // sx="50000" gives 0.5.
        double Scale(string name) => Number(Attr(e, name)) is { } n ? Math.Clamp(n / 100_000d, -10, 10) : 1;
    }
    private static DrawingMlReflection Reflection(XElement e, List<string> unsupported)
    {
        double blur = Math.Clamp(Emu(Attr(e, "blurRad")) ?? 0, 0, 1000);
        // Any reflection blur above 2 pt is still kept but tagged as downgraded.
        if (blur > 2) unsupported.Add("drawingml-reflection-blur-downgraded");
        // The direction is tagged unless sy is -100000 within 1; the next line tags any dir other
        // than 5400000 (90 degrees) within 1.
        if (Number(Attr(e, "sy")) is { } sy && Math.Abs(sy + 100_000) > 1) unsupported.Add("drawingml-reflection-unsupported-direction");
        if (Number(Attr(e, "dir")) is { } dir && Math.Abs(dir - 5_400_000) > 1) unsupported.Add("drawingml-reflection-unsupported-offset");
        double distance = Math.Clamp(Emu(Attr(e, "dist")) ?? 0, 0, 1000);
        // Every fraction is clamped to 0..1. When missing, sy and sa default to 1, and endA and
        // endPos default to 0.
        return new DrawingMlReflection(distance, Fraction("sy", 1), Fraction("endA", 0), Fraction("endPos", 0), Fraction("sa", 1), blur);

        double Fraction(string name, double fallback) => Number(Attr(e, name)) is { } n ? Math.Clamp(n / 100_000d, 0, 1) : fallback;
    }

    /// <summary>
    /// Returns null when neither scene3d nor sp3d exists. Otherwise it tags materials, rotations,
    /// bevel presets and contours that are only partly drawn.
    /// </summary>
    private static DrawingMlShape3D? ReadShape3D(XElement? spPr, DrawingMlColorScheme? scheme, List<string> unsupported)
    {
        XElement? scene3d = spPr?.Child("scene3d");
        XElement? sp3d = spPr?.Child("sp3d");
        if (scene3d is null && sp3d is null) return null;
        // A missing material is treated as "mat". Materials starting with "legacy" or "metal" are
        // tagged as downgraded, and any other material except "mat" and plastic ones is tagged.
        string material = Attr(sp3d, "prstMaterial") is { Length: > 0 } m ? m : "mat";
        if (material.StartsWith("legacy", StringComparison.Ordinal)) unsupported.Add($"drawingml-shape-material-{material}-downgraded");
        else if (material.StartsWith("metal", StringComparison.Ordinal)) unsupported.Add($"drawingml-shape-material-{material}-downgraded");
        else if (material != "mat" && !material.StartsWith("plastic", StringComparison.Ordinal)) unsupported.Add($"drawingml-shape-material-{material}");
        // Any light rig rotation, and any camera element at all, is tagged.
        if (scene3d?.Child("lightRig")?.Child("rot") is not null || scene3d?.Child("camera") is not null) unsupported.Add("drawingml-shape-3d-rotation");
        DrawingMlBevel? top3D = ReadBevel(sp3d?.Child("bevelT"));
        if (top3D is not null && top3D.Preset is not "relaxedInset" and not "circle") unsupported.Add($"drawingml-shape-3d-preset-{top3D.Preset}");
        string? contourColor = Attr(sp3d, "val");
        if (contourColor is { Length: > 0 } && contourColor != "none") unsupported.Add($"drawingml-shape-3d-contour-{contourColor}");
        // Extrusion height and contour width are converted to points and clamped to 0..1000.
        return new DrawingMlShape3D(material, top3D, ReadBevel(sp3d?.Child("bevelB")), Math.Clamp(Emu(Attr(sp3d, "extrusionH")) ?? 0, 0, 1000), DrawingMlColors.ReadColor(sp3d?.Child("extrusionClr"), scheme), Math.Clamp(Emu(Attr(sp3d, "contourW")) ?? 0, 0, 1000), DrawingMlColors.ReadColor(sp3d?.Child("contourClr"), scheme));
    }

    private static (string? Start, string? End, double? Angle) ReadGradient(XElement gradFill, DrawingMlColorScheme? scheme)
    {
        XElement? gsLst = gradFill.Child("gsLst");
        // Stops are sorted by position, with a missing pos counting as 0. Unlike
        // ReadGradientStops, this keeps every stop and does not drop unresolved colours.
        List<XElement> stops = gsLst?.Elements().Where(e => e.Name.LocalName == "gs").OrderBy(e => Number(Attr(e, "pos")) ?? 0).ToList() ?? [];
        // With one stop its colour becomes the start and there is no end or angle. With none, all
        // three are null.
        if (stops.Count < 2) return (stops.Count == 1 ? DrawingMlColors.ReadColor(stops[0], scheme) : null, null, null);
        // Linear angles are in 60000ths of a degree, so ang="5400000" gives 90. A missing lin
        // element or angle gives null.
        double? angle = Number(Attr(gradFill.Child("lin"), "ang")) is { } raw ? raw / 60_000d : null;
        return (DrawingMlColors.ReadColor(stops[0], scheme), DrawingMlColors.ReadColor(stops[^1], scheme), angle);
    }

    /// <summary>
    /// Reads only adjust values written as "val N", for example name="adj" fmla="val 25000" stores
    /// adj=25000 unscaled. Other formula forms are ignored, and a repeated name keeps the last
    /// value.
    /// </summary>
    private static Dictionary<string, double> Adjustments(XElement? avLst)
    {
        Dictionary<string, double> result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (XElement gd in avLst?.Elements().Where(e => e.Name.LocalName == "gd") ?? [])
        {
            string[] parts = Attr(gd, "fmla").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[0] == "val" && Number(parts[1]) is { } value) result[Attr(gd, "name")] = value;
        }
        return result;
    }
    /// <summary>
    /// Evaluates the custom geometry for the given EMU size and flattens every path into point
    /// lists. Each subpath keeps its path's fill and stroke flags. Returns null if evaluation fails
    /// or nothing is produced.
    /// </summary>
    public static DrawingMlPath? ReadCustomPath(XElement custGeom, double shapeWidthEmu, double shapeHeightEmu)
    {
        ArgumentNullException.ThrowIfNull(custGeom, nameof(custGeom));
        DrawingMlGeometryEngine.OutputScale scale = new DrawingMlGeometryEngine.OutputScale((width, height) => (1d / width, 1d / height), (0, 0));
        DrawingMlShapeGeometry? geometry = DrawingMlGeometryEngine.Evaluate(custGeom, null, shapeWidthEmu, shapeHeightEmu, scale, 1d, 1d);
        if (geometry is null) return null;
        List<DrawingMlSubpath> result = new List<DrawingMlSubpath>();
        foreach (DrawingMlGeometryPath path in geometry.Paths)
            foreach ((List<(double X, double Y)> Points, bool Closed) flat in DrawingMlGeometryEngine.Flatten(path, FlattenTolerance))
                result.Add(new DrawingMlSubpath(flat.Points, flat.Closed, path.Filled, path.Stroked));
        return result.Count is 0 ? null : new DrawingMlPath(result);
    }
    /// <summary>
    /// Only the exact strings "1" and "true" count as set, so "True" or "on" are false.
    /// </summary>
    private static bool Flag(string? value) => value == "1" || value == "true";
    private static double? Number(string? value)
    {
        // Parses with the invariant culture and float style, so "1e3" gives 1000 but "1,000"
        // fails. NaN and infinities are rejected as well, so callers see null.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) && double.IsFinite(result) ? result : null;
    }
    private static double? Emu(string? value)
    {
        double? numeric = Number(value);
        // Values of 1e12 or more in magnitude are rejected as null. Otherwise 12700 EMU gives 1
        // pt.
        return numeric is { } raw && Math.Abs(raw) < 1e12 ? raw / EmuPerPoint : null;
    }
    private static (string? Hex, IReadOnlyList<DrawingMlColorModifier> Modifiers) ReadRawSchemeReference(XElement? e)
    {
        // Returns the scheme colour name and its modifiers without resolving them, or null with an
        // empty modifier list when the colour is not a scheme reference.
        return DrawingMlColors.ReadSchemeReference(e) is { } reference ? (reference.Name, reference.Modifiers) : (null, Array.Empty<DrawingMlColorModifier>());
    }

    private static string? Attr(XElement? element, string name)
    {
        return DrawingMlColors.Attr(element, name);
    }
    /// <summary>
    /// Checks only the element's direct children, never the element itself or deeper levels. A
    /// null receiver yields null, so lookups can be chained on missing elements.
    /// </summary>
    private static XElement? Child(this XElement? element, string localName) => element?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    /// <summary>
    /// Searches all levels below the element in document order and returns the first match; the
    /// element itself is never included. A null receiver gives null.
    /// </summary>
    private static XElement? FirstDescendant(this XElement? element, string localName) => element?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
    /// <summary>
    /// Alternating dash and space lengths for each preset name. There is no "solid" key, so
    /// ReadDashPattern returns null for solid lines.
    /// </summary>
    private static readonly Dictionary<string, double[]> PresetDashPatterns = new Dictionary<string, double[]>(StringComparer.Ordinal) { ["dot"] = [1, 3], ["dash"] = [4, 3], ["lgDash"] = [8, 3], ["dashDot"] = [4, 3, 1, 3], ["lgDashDot"] = [8, 3, 1, 3], ["lgDashDotDot"] = [8, 3, 1, 3, 1, 3], ["sysDash"] = [3, 1], ["sysDot"] = [1, 1], ["sysDashDot"] = [3, 1, 1, 1], ["sysDashDotDot"] = [3, 1, 1, 1, 1, 1] };

    /// <summary>
    /// Zero is allowed, but negative and unparsable values become null so callers keep their
    /// default.
    /// </summary>
    internal static double? NonNegativeEmu(string? value) { double? n = Emu(value); return n is >= 0 ? n : null; }

    /// <summary>
    /// Maps the small, medium and large line-end sizes to 2, 3 and 5. Any other or missing value
    /// counts as medium.
    /// </summary>
    internal static double LineEndFactor(string? value) => value switch { "sm" => 2, "lg" => 5, _ => 3 };

    /// <summary>
    /// Each side is a signed fraction from Signed100k. A missing element gives no insets.
    /// </summary>
    internal static FractionalInsets Insets(XElement? e) => e is not null ? new FractionalInsets(Signed100k(Attr(e, "l")), Signed100k(Attr(e, "t")), Signed100k(Attr(e, "r")), Signed100k(Attr(e, "b"))) : FractionalInsets.None;

    /// <summary>
    /// A bevel with a missing width or height defaults to 6 pt on that side, clamped to 0..1000. A
    /// missing preset becomes "piangle". A missing element gives null.
    /// </summary>
    internal static DrawingMlBevel? ReadBevel(XElement? e) => e is not null ? new DrawingMlBevel(Math.Clamp(Emu(Attr(e, "w")) ?? 6, 0, 1000), Math.Clamp(Emu(Attr(e, "h")) ?? 6, 0, 1000), Attr(e, "prst") is { Length: > 0 } v ? v : "piangle") : null;
    /// <summary>
    /// Carries the full gradient result from ReadGradientStops into the shape properties. Stops are
    /// sorted by position, and Path is null for linear gradients.
    /// </summary>
    private readonly record struct ResolvedGradientStops(IReadOnlyList<(double Position, string Hex)> Stops, string? Path, (double X, double Y) Center, bool RotateWithShape, bool Scaled)
    {
        /// <summary>
        /// Used when the shape has no gradFill: no stops and no path, a centred focus, rotation
        /// with the shape on and scaling off, matching the defaults ReadGradientStops uses.
        /// </summary>
        public static ResolvedGradientStops Empty => new ResolvedGradientStops(Array.Empty<(double Position, string Hex)>(), null, (0.5, 0.5), true, false);
    }
}
