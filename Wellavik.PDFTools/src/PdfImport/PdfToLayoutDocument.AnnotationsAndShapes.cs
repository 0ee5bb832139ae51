/*
 * Turns one source PDF page's markup annotations, signed signature fields, form fields and vector
 * paths into layout objects on a LayoutPage. Every position is shifted by the x0/y0 origin, so it
 * ends up relative to that origin. The Read methods group their results by zero-based page index,
 * and the Add methods take one page's list and append frames or annotations. Both Read methods
 * catch recoverable errors and return whatever they collected before the failure. Each path
 * operation is filtered, given a fill source, possibly split into one frame per subpath, and
 * tagged in drawOrder with its operation index.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Pages;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Forms;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>PDF → <see cref="LayoutDocument"/>: the source's pages become editable frames.</summary>
public static partial class PdfToLayoutDocument
{
    /// <summary>
    /// Maps one page's annotations into layout annotations in two passes: first it finds which
    /// annotations are replied to, then it converts each supported annotation.
    /// </summary>
    private static void AddAnnotations(
        LayoutPage layoutPage,
        IReadOnlyList<EditableAnnotationInfo> annotations,
        double x0,
        double y0)
    {
        // Object numbers of annotations that at least one other annotation replies to. Only these
        // get an Id in the second pass, so an annotation with no replies keeps a null Id while its
        // own ReplyToId still names its parent.
        HashSet<int> hasChildren = new();
        foreach (EditableAnnotationInfo annotation in annotations)
        {
            if (annotation.InReplyTo is PdfObjectId parent)
                hasChildren.Add(parent.Number);
        }

        foreach (EditableAnnotationInfo annotation in annotations)
        {
            // Unsupported subtypes, a missing Rect and any non-finite corner all drop the
            // annotation entirely rather than importing it with partial geometry.
            LayoutAnnotationKind? kind = MapAnnotationKind(annotation.Subtype);
            PdfRectangle? rect = annotation.Rect;
            if (kind is not { } mapped || rect is null
                                       || !AllFinite(rect.Left, rect.Bottom, rect.Right, rect.Top))
                continue;
            // Vertices are kept only for Polygon and PolyLine; any other kind gets null even if
            // the source carries a vertex list.
            bool geometry = mapped is LayoutAnnotationKind.Polygon or LayoutAnnotationKind.PolyLine;
            // Corners are offset by the origin, e.g. Left 100 with x0 36 gives X0 64. The colour
            // is copied into a new array rather than shared with the source list.
            layoutPage.Annotations.Add(new LayoutAnnotation
            {
                Kind = mapped,
                X0 = rect.Left - x0,
                Y0 = rect.Bottom - y0,
                X1 = rect.Right - x0,
                Y1 = rect.Top - y0,
                Contents = annotation.Contents,
                Author = annotation.Author,
                Color = annotation.Color is { } color ? [.. color] : null,
                // Internal identity: reply chains re-form across editing passes.
                Id = hasChildren.Contains(annotation.Id.Number) ? AnnotationName(annotation.Id) : null,
                ReplyToId = annotation.InReplyTo is { } parent ? AnnotationName(parent) : null,
                QuadPoints = OffsetPairs(annotation.QuadPoints, x0, y0),
                Vertices = geometry ? OffsetPairs(annotation.Vertices, x0, y0) : null,
                RichContent = annotation.RichContents,
                State = annotation.State,
                StateModel = annotation.StateModel
            });
        }
    }

    /// <summary>Source-object-centric name for internal reply identity.</summary>
    private static string AnnotationName(PdfObjectId id) => "obj" + id.Number.ToString();

    /// <summary>
    /// Offsets a flat x,y list by the origin. For example, [10,20,30,40] with x0 5 and y0 10 gives
    /// [5,10,25,30].
    /// </summary>
    private static IReadOnlyList<double>? OffsetPairs(
        IReadOnlyList<double>? flat,
        double x0,
        double y0)
    {
        // A null, empty or odd-length list cannot be read as pairs, so the whole list becomes
        // null.
        if (flat is null || flat.Count <= 0 || flat.Count % 2 != 0)
            return null;

        var points = new double[flat.Count];
        for (int i = 0; i < flat.Count; i += 2)
        {
            // A single non-finite coordinate discards the entire list instead of skipping that
            // pair.
            if (!double.IsFinite(flat[i]) || !double.IsFinite(flat[i + 1]))
                return null;

            points[i] = flat[i] - x0;
            points[i + 1] = flat[i + 1] - y0;
        }

        return points;
    }

    /// <summary>/Subtype name → layout kind; widgets, links, and the rest stay out.</summary>
    private static LayoutAnnotationKind? MapAnnotationKind(string subtype) => subtype switch
    {
        "Text" => LayoutAnnotationKind.Note,
        "Highlight" => LayoutAnnotationKind.Highlight,
        "Underline" => LayoutAnnotationKind.Underline,
        "StrikeOut" => LayoutAnnotationKind.StrikeOut,
        "Squiggly" => LayoutAnnotationKind.Squiggly,
        "FreeText" => LayoutAnnotationKind.FreeText,
        "Square" => LayoutAnnotationKind.Square,
        "Circle" => LayoutAnnotationKind.Circle,
        "Line" => LayoutAnnotationKind.Line,
        "Polygon" => LayoutAnnotationKind.Polygon,
        "PolyLine" => LayoutAnnotationKind.PolyLine,
        _ => null,
    };

    /// <summary>
    /// Collects signed signature fields, keyed by zero-based page index, with each widget's
    /// rectangle and the signature's Reason, Location and ContactInfo strings.
    /// </summary>
    private static Dictionary<int, List<SignedFieldInfo>> ReadSignatureFields(
        PdfDocument source,
        IReadOnlyList<PdfObjectId> pages)
    {
        var result = new Dictionary<int, List<SignedFieldInfo>>();
        try
        {
            ObjectResolver resolver = source.Resolver;
            // A document without an AcroForm dictionary has no fields, so the result is empty.
            if (resolver.Resolve(source.Catalog["AcroForm"]) is not PdfDictionary acroForm)
                return result;

            // Maps page object number to page index. TryAdd keeps the first index if a number
            // repeats. Only the object number is compared with a widget's /P, not the generation.
            var pageIndexes = new Dictionary<int, int>();
            for (int i = 0; i < pages.Count; i++)
                pageIndexes.TryAdd(pages[i].Number, i);

            foreach (LocatedField field in new AcroFormFieldLocator(resolver).Locate(acroForm))
            {
                // Only signature fields whose /V resolves to a dictionary count as signed;
                // unsigned signature fields are left out.
                if (field.Type != PdfFieldType.Signature)
                    continue;
                if (resolver.Resolve(field.Node["V"]) is not PdfDictionary signature)
                    continue;

                // Each widget becomes its own entry, so a field with several widgets yields
                // several entries sharing one name and one set of strings.
                foreach (LocatedWidget widget in field.Widgets)
                {
                    // /P must be a direct reference to a known page; widgets without it, or
                    // pointing elsewhere, are skipped.
                    if (widget.Dictionary["P"] is not PdfReference reference)
                        continue;
                    if (!pageIndexes.TryGetValue(reference.Id.Number, out int pageIndex))
                        continue;
                    // Rect must resolve to an array of exactly four entries, read in left, bottom,
                    // right, top order.
                    if (resolver.Resolve(widget.Dictionary["Rect"]) is not PdfArray rect || rect.Count != 4)
                        continue;

                    double left = PageEditing.Number(resolver.Resolve(rect[0]));
                    double bottom = PageEditing.Number(resolver.Resolve(rect[1]));
                    double right = PageEditing.Number(resolver.Resolve(rect[2]));
                    double top = PageEditing.Number(resolver.Resolve(rect[3]));
                    if (!AllFinite(left, bottom, right, top))
                        continue;

                    if (!result.TryGetValue(pageIndex, out List<SignedFieldInfo>? fields))
                    {
                        fields = new List<SignedFieldInfo>();
                        result[pageIndex] = fields;
                    }
                    fields.Add(new SignedFieldInfo(
                        field.FullyQualifiedName,
                        new PdfRectangle(left, bottom, right, top),
                        DecodeSignatureString(resolver, signature["Reason"]),
                        DecodeSignatureString(resolver, signature["Location"]),
                        DecodeSignatureString(resolver, signature["ContactInfo"])));
                }
            }
        }
        catch (Exception error) when (IsRecoverable(error))
        {
        }
        // On a recoverable error, this holds the entries added before the failure.
        return result;
    }

    /// <summary>
    /// Returns null when the entry is absent or does not resolve to a string; otherwise it decodes
    /// the string bytes as PDF text.
    /// </summary>
    private static string? DecodeSignatureString(ObjectResolver resolver, PdfObject? raw)
    {
        return resolver.Resolve(raw) is PdfString text ? PdfText.DecodeString(text.Bytes) : null;
    }

    /// <summary>
    /// Adds the page's signature fields, offsetting each rectangle by the origin; the left/bottom
    /// corner becomes X0/Y0.
    /// </summary>
    private static void AddSignatureFields(
        LayoutPage layoutPage,
        IReadOnlyList<SignedFieldInfo> fields,
        double x0,
        double y0)
    {
        foreach (SignedFieldInfo field in fields)
        {
            layoutPage.SignatureFields.Add(new LayoutSignatureField
            {
                FieldName = field.FieldName,
                X0 = field.Rect.Left - x0,
                Y0 = field.Rect.Bottom - y0,
                X1 = field.Rect.Right - x0,
                Y1 = field.Rect.Top - y0,
                Reason = field.Reason,
                Location = field.Location,
                ContactInfo = field.ContactInfo
            });
        }
    }

    /// <summary>
    /// Reads form fields from the raw PDF bytes and groups them by zero-based page index. A failed
    /// session or a recoverable error returns what has been grouped so far.
    /// </summary>
    private static Dictionary<int, List<EditableFormField>> ReadFormFields(ReadOnlyMemory<byte> pdf)
    {
        var byPage = new Dictionary<int, List<EditableFormField>>();
        try
        {
            FormFieldEditSession session = FormFieldEditor.Read(pdf);
            if (!session.Ok)
                return byPage;
            foreach (EditableFormField field in session.Fields)
            {
                AddFormFieldOccurrence(byPage, field);
                // Radio buttons contribute only their primary occurrence. Other field types also
                // get one copy per additional widget, with Page and Rect replaced via the record
                // with-expression, so each widget can become its own frame.
                if (field.FieldType == PdfFieldType.RadioButton)
                    continue;
                foreach (EditableFormFieldWidget widget in field.AdditionalWidgets)
                {
                    AddFormFieldOccurrence(
                        byPage,
                        field with { Page = widget.Page, Rect = widget.Rect });
                }
            }
        }
        catch (Exception error) when (IsRecoverable(error))
        {
        }
        return byPage;
    }

    private static void AddFormFieldOccurrence(
        Dictionary<int, List<EditableFormField>> byPage,
        EditableFormField field)
    {
        // Pages are one-based here, e.g. Page 3 goes to index 2. Zero or negative pages are
        // dropped.
        if (field.Page <= 0)
            return;

        int pageIndex = field.Page - 1;
        if (!byPage.TryGetValue(pageIndex, out List<EditableFormField>? list))
        {
            list = new List<EditableFormField>();
            byPage[pageIndex] = list;
        }
        list.Add(field);
    }

    /// <summary>
    /// Builds a form-field frame for each field on the page, skipping fields without a rectangle
    /// and fields the builder rejects.
    /// </summary>
    private static void AddFormFields(
        LayoutPage layoutPage,
        IReadOnlyList<EditableFormField> formFields,
        double x0,
        double y0)
    {
        foreach (EditableFormField field in formFields)
        {
            if (field.Rect is not { } rect)
                continue;
            // Child fields still carry /T in serializer-split imports; only the root owns the widget.
            if (field.FieldName.Contains('.', StringComparison.Ordinal))
                continue;
            FormFieldFrame? created = TryBuildFormField(field, rect, x0, y0);
            if (created is not null)
                layoutPage.Add(created);
        }
    }

    /// <summary>
    /// Creates the frame matching the field type, sized to the widget rectangle and placed at its
    /// bottom-left corner relative to the origin. Returns null for unusable geometry, unsupported
    /// types, radio groups without options, or an ArgumentException thrown while building.
    /// </summary>
    private static FormFieldFrame? TryBuildFormField(
        EditableFormField field,
        PdfRectangle rect,
        double x0,
        double y0)
    {
        double width = rect.Right - rect.Left;
        double height = rect.Top - rect.Bottom;
        // Zero or negative width or height, e.g. Right below Left, rejects the field.
        if (!AllFinite(rect.Left, rect.Bottom, width, height) || width <= 0 || height <= 0)
            return null;
        // The raw integer flags are reinterpreted so the individual flag bits can be tested with
        // HasFlag.
        PdfFieldFlags flags = (PdfFieldFlags)field.Flags;
        FormFieldFrame created;
        try
        {
            switch (field.FieldType)
            {
                case PdfFieldType.Text:
                    created = FormFieldFrame.TextField(field.FieldName, width, height, new TextFieldOptions
                    {
                        Value = field.Value,
                        MaxLen = field.MaxLen,
                        Multiline = flags.HasFlag(PdfFieldFlags.Multiline),
                        Password = flags.HasFlag(PdfFieldFlags.Password),
                        Comb = flags.HasFlag(PdfFieldFlags.Comb),
                        ReadOnly = field.ReadOnly,
                        Required = field.Required,
                        FontSize = field.FontSize > 0 ? field.FontSize : 0,
                        TextColor = ToAppearanceColor(field.TextColor)
                    });
                    break;
                case PdfFieldType.CheckBox:
                    // Check boxes are square, with the side being the smaller dimension, e.g. a 20
                    // by 14 rectangle gives 14.
                    created = FormFieldFrame.CheckBox(
                        field.FieldName,
                        Math.Min(width, height),
                        new CheckBoxOptions
                        {
                            Checked = IsCheckedValue(field.Value),
                            OnValue = string.IsNullOrEmpty(field.OnValue) ? "Yes" : field.OnValue!,
                            ReadOnly = field.ReadOnly,
                            Required = field.Required
                        });
                    break;
                case PdfFieldType.RadioButton:
                    if (field.Options.Count == 0)
                        return null;

                    created = FormFieldFrame.RadioGroup(
                        field.FieldName,
                        field.Options,
                        new RadioGroupOptions
                        {
                            SelectedValue = field.Value,
                            NoToggleToOff = flags.HasFlag(PdfFieldFlags.NoToggleToOff),
                            ReadOnly = field.ReadOnly,
                            Required = field.Required
                        });
                    break;
                case PdfFieldType.ComboBox:
                    created = FormFieldFrame.ComboBox(
                        field.FieldName,
                        width,
                        height,
                        field.Options,
                        new ComboBoxOptions
                        {
                            SelectedValue = field.Value,
                            Editable = flags.HasFlag(PdfFieldFlags.Edit),
                            Sort = flags.HasFlag(PdfFieldFlags.Sort),
                            ReadOnly = field.ReadOnly,
                            Required = field.Required,
                            TextColor = ToAppearanceColor(field.TextColor)
                        });
                    break;
                case PdfFieldType.ListBox:
                    // Only one selected value is carried over, wrapped as a one-element array even
                    // when MultiSelect is set.
                    created = FormFieldFrame.ListBox(
                        field.FieldName,
                        width,
                        height,
                        field.Options,
                        new ListBoxOptions
                        {
                            SelectedValues = field.Value is { } value ? new[] { value } : null,
                            MultiSelect = flags.HasFlag(PdfFieldFlags.MultiSelect),
                            Sort = flags.HasFlag(PdfFieldFlags.Sort),
                            ReadOnly = field.ReadOnly,
                            Required = field.Required,
                            TextColor = ToAppearanceColor(field.TextColor)
                        });
                    break;
                default:
                    return null;
            }
            // Applied inside the try, so an ArgumentException thrown by the look settings also
            // rejects the field.
            ApplyWidgetLook(created, field);
        }
        catch (ArgumentException)
        {
            return null;
        }
        // Position is set only after a frame was built successfully.
        created.X = rect.Left - x0;
        created.Y = rect.Bottom - y0;
        return created;
    }

    /// <summary>
    /// Copies widget colours, border width and actions onto whichever options object the frame
    /// carries, checked in the order text, check box, radio, combo, list.
    /// </summary>
    private static void ApplyWidgetLook(FormFieldFrame frame, EditableFormField field)
    {
        // The cast gives the right-associative ?? chain a common base type so the different
        // options types can be combined.
        FormFieldAppearanceOptions? look = frame.TextOptions ?? frame.CheckBoxOptions ?? frame.RadioOptions
            ?? (FormFieldAppearanceOptions?)frame.ComboOptions ?? frame.ListOptions;
        if (look is null)
            return;
        // Each setting is overridden only when the source provides it (a colour present, a
        // positive width, at least one action); otherwise the frame's defaults stay.
        if (field.BackgroundColor is { } background)
            look.BackgroundColor = AppearanceColor.Create(background.ToArray());
        if (field.BorderColor is { } border)
            look.BorderColor = AppearanceColor.Create(border.ToArray());
        if (field.BorderWidth > 0)
            look.BorderWidth = field.BorderWidth;
        if (field.Actions.Count > 0)
            look.Actions = field.Actions;
    }

    /// <summary>
    /// Accepts colours with 1, 3 or 4 components, as in PDF gray, RGB and CMYK. Any other count
    /// yields the default colour.
    /// </summary>
    private static AppearanceColor ToAppearanceColor(IReadOnlyList<double>? color) =>
        color is { Count: 1 or 3 or 4 } ? AppearanceColor.Create(color.ToArray()) : default;

    /// <summary>
    /// A null value or "Off" in any case, e.g. "off", means unchecked; any other value, such as
    /// "Yes", means checked.
    /// </summary>
    private static bool IsCheckedValue(string? value) =>
        value is not null && !string.Equals(value, "Off", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns the page's path operations into shape frames. Paths whose box centre falls in a table
    /// region, or whose fill and stroke are both effectively transparent, are skipped.
    /// </summary>
    private static void AddShapes(
        LayoutPage layoutPage,
        PdfDocument source,
        PdfDictionary page,
        DisplayList list,
        double x0,
        double y0,
        IReadOnlyList<(double X0, double Y0, double X1, double Y1)> tableRegions,
        Dictionary<LayoutObject, int> drawOrder)
    {
        foreach (DisplayOp operation in list.Operations)
        {
            if (operation is not PathDisplayOp path)
                continue;
            if (IsInsideAnyTableRegion(path, tableRegions))
                continue;

            (bool fill, bool stroke) = ClassifyPaint(path.Paint);
            // An alpha at or below 0.001 counts as invisible, so that part of the paint is
            // dropped.
            bool visibleFill = fill && path.State.FillAlpha > 0.001;
            bool visibleStroke = stroke && path.State.StrokeAlpha > 0.001;
            if (!visibleFill && !visibleStroke)
                continue;
            // Fill sources are tried in order: gradient, then tiling pattern, then mesh shading.
            // Each later one is attempted only when the earlier ones found nothing, so at most one
            // is set.
            FrameGradient? gradient = visibleFill
                ? GradientFor(source.Resolver, page, path, x0, y0)
                : null;
            TilingPattern? pattern = visibleFill && gradient is null
                ? TryBuildTilingPattern(source.Resolver, page, path.State.FillColor)
                : null;
            MeshShadingFill? meshShading = visibleFill && gradient is null && pattern is null
                ? TryBuildMeshShadingFill(source.Resolver, page, path.State.FillColor, x0, y0)
                : null;

            // The last argument tells the builder that the fill comes from a gradient, pattern or
            // mesh rather than a plain colour.
            foreach (ShapeFrame shape in BuildShapes(path, visibleFill, visibleStroke, x0, y0,
                gradient is not null || pattern is not null || meshShading is not null))
            {
                ApplyGraphicsState(shape, path, gradient, x0, y0);
                if (pattern is not null)
                    shape.FillPattern = pattern;
                if (meshShading is not null)
                    shape.FillMeshShading = meshShading;
                // Every frame split from one path gets that path's operation index in the caller's
                // map.
                drawOrder[shape] = path.OperationIndex;
                layoutPage.Add(shape);
            }
        }
    }

    /// <summary>
    /// Lazy iterator that runs as AddShapes enumerates it. Stroke-only paths made of straight
    /// lines, with a device stroke colour, become one frame per subpath; everything else becomes a
    /// single combined shape.
    /// </summary>
    private static IEnumerable<ShapeFrame> BuildShapes(
        PathDisplayOp path,
        bool fill,
        bool stroke,
        double x0,
        double y0,
        bool fillIsGradient)
    {
        // A fill, any curve, an unsplittable layout or a non-device stroke colour all route the
        // path to the combined builder.
        if (stroke && !fill && !HasAnyCurve(path) && IsSplittableStroke(path)
            && DeviceColor(path.State.StrokeColor) is { } strokeColor)
        {
            foreach (DisplaySubpath sub in path.Subpaths)
            {
                ShapeFrame? piece = BuildFromStraightSubpath(sub, strokeColor, path.State.LineWidth, x0, y0);
                if (piece is not null)
                    yield return piece;
            }
            yield break;
        }

        ShapeFrame? built = TryBuildShape(path, fill, stroke, x0, y0, fillIsGradient);
        if (built is not null)
            yield return built;
    }

    /// <summary>
    /// Multiple subpaths can always be split. A single subpath only qualifies when it is open with
    /// at least two segments, so a lone rectangle or a single line stays combined.
    /// </summary>
    private static bool IsSplittableStroke(PathDisplayOp path)
    {
        if (path.Subpaths.Count == 0)
            return false;
        if (path.Subpaths.Count > 1)
            return true;
        DisplaySubpath only = path.Subpaths[0];
        return !only.Closed && only.Segments.Count >= 2;
    }

    /// <summary>True when any subpath carries a Bezier — those go to the single combined shape.</summary>
    private static bool HasAnyCurve(PathDisplayOp path)
    {
        foreach (DisplaySubpath sub in path.Subpaths)
        {
            foreach (DisplaySegment segment in sub.Segments)
            {
                if (segment is CurveSegment)
                    return true;
            }
        }
        return false;
    }

    /// <summary>One straight-segment subpath as a bounding-rect line/polyline in frame-local space (page-y-down preserved).</summary>
    private static ShapeFrame? BuildFromStraightSubpath(
        DisplaySubpath sub,
        IReadOnlyList<double> strokeColor,
        double lineWidth,
        double x0,
        double y0)
    {
        var raw = new List<(double, double)>();
        if (double.IsFinite(sub.StartX) && double.IsFinite(sub.StartY))
            raw.Add((sub.StartX, sub.StartY));
        foreach (DisplaySegment segment in sub.Segments)
        {
            if (double.IsFinite(segment.EndX) && double.IsFinite(segment.EndY))
                raw.Add((segment.EndX, segment.EndY));
        }
        if (raw.Count < 2)
            return null;

        // Two points make a Line whose size is the signed delta from start to end, keeping its
        // direction. For example, (100,50) to (60,80) with a zero origin gives X 100, Y 50 and
        // size (-40,30).
        if (raw.Count == 2)
        {
            return Configure(new ShapeFrame(ShapeKind.Line)
            {
                X = raw[0].Item1 - x0,
                Y = raw[0].Item2 - y0,
                FrameSize = new Size(raw[1].Item1 - raw[0].Item1, raw[1].Item2 - raw[0].Item2)
            }, null, strokeColor, lineWidth);
        }

        // Bounds are computed before the closing point is removed, though that duplicate point
        // does not change them.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach ((double sx, double sy) in raw)
        {
            minX = Math.Min(minX, sx); minY = Math.Min(minY, sy);
            maxX = Math.Max(maxX, sx); maxY = Math.Max(maxY, sy);
        }
        // A closed subpath whose last point lies within 0.01 of its first drops that repeated
        // point, since Closed already joins the ends.
        if (sub.Closed && raw.Count >= 2 && Near(raw[^1].Item1, raw[0].Item1, 0.01) && Near(raw[^1].Item2, raw[0].Item2, 0.01))
            raw.RemoveAt(raw.Count - 1);
        if (raw.Count < 2)
            return null;

        // Points are made relative to the bounding box's minimum corner. For example, points
        // (10,20), (30,20), (30,40) give X 10, Y 20 relative to a zero origin, size 20 by 20, and
        // local points (0,0), (20,0), (20,20).
        var local = raw.Select(p => (p.Item1 - minX, p.Item2 - minY)).ToList();
        return Configure(new ShapeFrame(ShapeKind.Polygon)
        {
            X = minX - x0,
            Y = minY - y0,
            FrameSize = new Size(Math.Max(0, maxX - minX), Math.Max(0, maxY - minY)),
            Points = local,
            Closed = sub.Closed
        }, null, strokeColor, lineWidth);
    }

    /// <summary>
    /// Tests whether the centre of the path's bounding box lies in any table region, allowing one
    /// unit of slack on every side.
    /// </summary>
    private static bool IsInsideAnyTableRegion(PathDisplayOp path, IReadOnlyList<(double X0, double Y0, double X1, double Y1)> regions)
    {
        if (regions.Count == 0)
            return false;

        // The box uses only subpath starts and segment end points; curve control points are not
        // included.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (DisplaySubpath sub in path.Subpaths)
        {
            Extend(sub.StartX, sub.StartY, ref minX, ref minY, ref maxX, ref maxY);
            foreach (DisplaySegment segment in sub.Segments)
                Extend(segment.EndX, segment.EndY, ref minX, ref minY, ref maxX, ref maxY);
        }
        // If the bounds are not all finite, for example when a path has no subpaths, the path is
        // treated as outside every region and kept.
        if (!AllFinite(minX, minY, maxX, maxY))
            return false;

        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        foreach ((double rx0, double ry0, double rx1, double ry1) in regions)
        {
            // For region (0,0,100,50), a centre at (100.5,25) still counts as inside because of
            // the one-unit tolerance.
            if (cx >= rx0 - 1 && cx <= rx1 + 1 && cy >= ry0 - 1 && cy <= ry1 + 1)
                return true;
        }
        return false;
    }
}
