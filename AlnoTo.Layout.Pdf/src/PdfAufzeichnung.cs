/*
 * Wraps an AufzeichnendeZeichenflaeche so it can also serve as IPdfZeichenflaeche and
 * IFormelFlaeche. Calls of the general IZeichenflaeche interface go straight to the wrapped
 * recording and return its result. PDF-only operations such as form fields, embedded PDF pages,
 * shadings and PDF colour spaces are written into the recording through Auf, as the interface
 * member's name followed by the call arguments, and return this wrapper. Text drawn with PDF fonts
 * is also noted as a scene word. Font embedding and PDF text measuring run at once instead of
 * being recorded, and formulas go into the recording through FormelZeichnung.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Krypto;
using AlnoTo.Layout.Formel;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Fonts;

namespace AlnoTo.Layout.Pdf;


// PdfAufzeichnung.cs — PDF-Erweiterung einer AufzeichnendeZeichenflaeche
//
// PDF-spezifische Aufrufe werden in der Aufzeichnung notiert, alle übrigen Zeichenoperationen
// werden an die Aufzeichnung weitergereicht. Eingebettete PDF-Schriftprogramme verwaltet je
// Aufzeichnung eine eigene FontRegistry.

/// <summary>PDF-Erweiterungen einer <see cref="AufzeichnendeZeichenflaeche"/>.</summary>
public sealed class PdfAufzeichnung : IPdfZeichenflaeche, IZeichenflaeche, IFormelFlaeche
{
    /// <summary>
    /// The key is the recording object, not this wrapper. Every PdfAufzeichnung built around the
    /// same AufzeichnendeZeichenflaeche therefore shares one FontRegistry. Because the table holds
    /// its keys weakly, an entry does not keep a recording alive once nothing else refers to it.
    /// </summary>
    private static readonly ConditionalWeakTable<AufzeichnendeZeichenflaeche, FontRegistry> Fonts = new();

    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="PdfAufzeichnung"/>.
    /// </summary>
    public PdfAufzeichnung(AufzeichnendeZeichenflaeche aufzeichnung)
    {
        // A null recording is not rejected here; the first call that uses it fails instead.
        Aufzeichnung = aufzeichnung;
    }

    /// <summary>Die zugrunde liegende Aufzeichnung.</summary>
    public AufzeichnendeZeichenflaeche Aufzeichnung
    {
        get;
    }

    /// <summary>
    /// Interface-typed view of the recording, so the forwarding members below reach the
    /// IZeichenflaeche implementation of AufzeichnendeZeichenflaeche whether it is public or
    /// explicit.
    /// </summary>
    private IZeichenflaeche Zeichenflaeche => Aufzeichnung;

    /// <summary>
    /// Looks up the registry of the current recording and creates an empty one on first use. Even
    /// if several first calls race, the table keeps only one registry per recording, so all callers
    /// get the same one.
    /// </summary>
    private FontRegistry GetFonts() => Fonts.GetValue(Aufzeichnung, static _ => new FontRegistry());

    #region IZeichenflaeche

    /// <summary>
    /// Forwarded members return what the recording returns, not this wrapper, so a call chain that
    /// goes on after one of them continues on the recording rather than on this wrapper.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.AddLink(double x, double y, double width, double height, LinkAction action) =>
        Zeichenflaeche.AddLink(x, y, width, height, action);

    IZeichenflaeche IZeichenflaeche.BeginArtifact() => Zeichenflaeche.BeginArtifact();

    /// <summary>
    /// The int result comes from the recording unchanged; the wrapper keeps no count of open
    /// marked-content sections.
    /// </summary>
    int IZeichenflaeche.BeginMarkedContent(StructureTag tag) => Zeichenflaeche.BeginMarkedContent(tag);

    int IZeichenflaeche.BeginMarkedContent(StructureTag tag, string text) => Zeichenflaeche.BeginMarkedContent(tag, text);

    IZeichenflaeche IZeichenflaeche.BeginNamedObject(string name) => Zeichenflaeche.BeginNamedObject(name);

    IZeichenflaeche IZeichenflaeche.ClipPath() => Zeichenflaeche.ClipPath();

    IZeichenflaeche IZeichenflaeche.ClipPathEvenOdd() => Zeichenflaeche.ClipPathEvenOdd();

    IZeichenflaeche IZeichenflaeche.ClipRectangle(double x, double y, double width, double height) =>
        Zeichenflaeche.ClipRectangle(x, y, width, height);

    IZeichenflaeche IZeichenflaeche.ClosePath() => Zeichenflaeche.ClosePath();

    IZeichenflaeche IZeichenflaeche.ConcatMatrix(double a, double b, double c, double d, double e, double f) =>
        Zeichenflaeche.ConcatMatrix(a, b, c, d, e, f);

    IZeichenflaeche IZeichenflaeche.CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) =>
        Zeichenflaeche.CurveTo(x1, y1, x2, y2, x3, y3);

    IZeichenflaeche IZeichenflaeche.DrawEllipse(double x, double y, double width, double height, bool fill, bool stroke) =>
        Zeichenflaeche.DrawEllipse(x, y, width, height, fill, stroke);

    /// <summary>
    /// Both image overloads and the framed variant pass the raw bytes on unread; decoding and
    /// fitting are left to the recording.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement placement) =>
        Zeichenflaeche.DrawImage(imageBytes, placement);

    IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height) =>
        Zeichenflaeche.DrawImage(imageBytes, x, y, width, height);

    IZeichenflaeche IZeichenflaeche.DrawImageInFrame(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height, ImageFit fit, ImageAnchor anchor) =>
        Zeichenflaeche.DrawImageInFrame(imageBytes, x, y, width, height, fit, anchor);

    /// <summary>
    /// The draw callback is handed to the recording unchanged, so the recording, not this wrapper,
    /// chooses the canvas the callback receives.
    /// </summary>
    void IZeichenflaeche.DrawLayered(bool flag, long key, Action<IZeichenflaeche> draw) =>
        Zeichenflaeche.DrawLayered(flag, key, draw);

    IZeichenflaeche IZeichenflaeche.DrawLine(double x1, double y1, double x2, double y2) =>
        Zeichenflaeche.DrawLine(x1, y1, x2, y2);

    IZeichenflaeche IZeichenflaeche.DrawRectangle(double x, double y, double width, double height, bool fill, bool stroke) =>
        Zeichenflaeche.DrawRectangle(x, y, width, height, fill, stroke);

    IZeichenflaeche IZeichenflaeche.DrawRegisteredImage(string name, double a, double b, double c, double d, double e, double f) =>
        Zeichenflaeche.DrawRegisteredImage(name, a, b, c, d, e, f);

    /// <summary>
    /// Run-block and text-block layout results are computed by the recording, which has no access
    /// to the private FontRegistry of this class.
    /// </summary>
    RunLayoutResult IZeichenflaeche.DrawRunBlock(IReadOnlyList<StyledRun> runs, double x, double y, double width, double height, TextStyle style, TextLineBandProvider bands) =>
        Zeichenflaeche.DrawRunBlock(runs, x, y, width, height, style, bands);

    IZeichenflaeche IZeichenflaeche.DrawSvg(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height) =>
        Zeichenflaeche.DrawSvg(svgBytes, x, y, width, height);

    IZeichenflaeche IZeichenflaeche.DrawSvgInFrame(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height) =>
        Zeichenflaeche.DrawSvgInFrame(svgBytes, x, y, width, height);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, StandardFont font, double size, IReadOnlyList<double>? color) =>
        Zeichenflaeche.DrawText(text, x, y, font, size, color);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, PhysicalFont font, double size, IReadOnlyList<double>? color) =>
        Zeichenflaeche.DrawText(text, x, y, font, size, color);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, ResolvedFont font, double size, IReadOnlyList<double>? color) =>
        Zeichenflaeche.DrawText(text, x, y, font, size, color);

    IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, string fontName, double size, IReadOnlyList<double>? color) =>
        Zeichenflaeche.DrawText(text, x, y, fontName, size, color);

    TextLayoutResult IZeichenflaeche.DrawTextBlock(string text, double x, double y, double width, double height, TextStyle style, TextLineBandProvider bands) =>
        Zeichenflaeche.DrawTextBlock(text, x, y, width, height, style, bands);

    IZeichenflaeche IZeichenflaeche.EndArtifact() => Zeichenflaeche.EndArtifact();

    IZeichenflaeche IZeichenflaeche.EndMarkedContent() => Zeichenflaeche.EndMarkedContent();

    IZeichenflaeche IZeichenflaeche.EndNamedObject() => Zeichenflaeche.EndNamedObject();

    IZeichenflaeche IZeichenflaeche.FillPath() => Zeichenflaeche.FillPath();

    IZeichenflaeche IZeichenflaeche.FillPathEvenOdd() => Zeichenflaeche.FillPathEvenOdd();

    IZeichenflaeche IZeichenflaeche.FillThenStrokePath() => Zeichenflaeche.FillThenStrokePath();

    IZeichenflaeche IZeichenflaeche.FillThenStrokePathEvenOdd() => Zeichenflaeche.FillThenStrokePathEvenOdd();

    /// <summary>
    /// This Verlauf overload is forwarded, while the PdfShading overload of the same name further
    /// down is recorded through Auf; the argument type alone decides which path a call takes.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.FillWithShading(Verlauf shading) => Zeichenflaeche.FillWithShading(shading);

    IZeichenflaeche IZeichenflaeche.LineTo(double x, double y) => Zeichenflaeche.LineTo(x, y);

    void IZeichenflaeche.MarkUnderlayStart() => Zeichenflaeche.MarkUnderlayStart();

    /// <summary>
    /// The StandardFont and ResolvedFont measurements are asked of the recording, unlike the
    /// SymbolicFont and PdfFont overloads further down, which measure directly.
    /// </summary>
    double IZeichenflaeche.MeasureText(string text, StandardFont font, double size) => Zeichenflaeche.MeasureText(text, font, size);

    double IZeichenflaeche.MeasureText(string text, ResolvedFont font, double size) => Zeichenflaeche.MeasureText(text, font, size);

    IZeichenflaeche IZeichenflaeche.MirrorAround(bool horizontal, bool vertical, double x, double y) =>
        Zeichenflaeche.MirrorAround(horizontal, vertical, x, y);

    IZeichenflaeche IZeichenflaeche.MoveTo(double x, double y) => Zeichenflaeche.MoveTo(x, y);

    IZeichenflaeche IZeichenflaeche.AppendRectangle(double x, double y, double width, double height) =>
        Zeichenflaeche.AppendRectangle(x, y, width, height);

    void IZeichenflaeche.NoteNamed(string name, PlacedObjectKind kind, double x, double y, double width, double height) =>
        Zeichenflaeche.NoteNamed(name, kind, x, y, width, height);

    void IZeichenflaeche.RecordSourceObject((int, int) key, double x, double y, double width, double height) =>
        Zeichenflaeche.RecordSourceObject(key, x, y, width, height);

    (string, double, double, double, double) IZeichenflaeche.RegisterImageForProjectivePlacement(ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double width, double height) =>
        Zeichenflaeche.RegisterImageForProjectivePlacement(imageBytes, fit, anchor, width, height);

    (string, int, int) IZeichenflaeche.RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes) =>
        Zeichenflaeche.RegisterImageForProjectiveTiling(imageBytes);

    IZeichenflaeche IZeichenflaeche.Restore() => Zeichenflaeche.Restore();

    IZeichenflaeche IZeichenflaeche.Rotate(double angle) => Zeichenflaeche.Rotate(angle);

    IZeichenflaeche IZeichenflaeche.RotateAround(double angle, double x, double y) => Zeichenflaeche.RotateAround(angle, x, y);

    IZeichenflaeche IZeichenflaeche.Save() => Zeichenflaeche.Save();

    IZeichenflaeche IZeichenflaeche.Scale(double sx, double sy) => Zeichenflaeche.Scale(sx, sy);

    IZeichenflaeche IZeichenflaeche.SetBlendMode(string pdfBlendModeName) => Zeichenflaeche.SetBlendMode(pdfBlendModeName);

    IZeichenflaeche IZeichenflaeche.SetDashPattern(IReadOnlyList<double> pattern, double phase) =>
        Zeichenflaeche.SetDashPattern(pattern, phase);

    /// <summary>
    /// The IReadOnlyList and Farbraum colour overloads are forwarded, while the PdfColorSpace
    /// overload further down is recorded.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.SetFillColor(IReadOnlyList<double> color) => Zeichenflaeche.SetFillColor(color);

    IZeichenflaeche IZeichenflaeche.SetFillColor(Farbraum colorSpace, double[] components) =>
        Zeichenflaeche.SetFillColor(colorSpace, components);

    IZeichenflaeche IZeichenflaeche.SetFillShading(Verlauf shading) => Zeichenflaeche.SetFillShading(shading);

    IZeichenflaeche IZeichenflaeche.SetLineCap(LineCap cap) => Zeichenflaeche.SetLineCap(cap);

    IZeichenflaeche IZeichenflaeche.SetLineJoin(LineJoin join) => Zeichenflaeche.SetLineJoin(join);

    IZeichenflaeche IZeichenflaeche.SetLineWidth(double width) => Zeichenflaeche.SetLineWidth(width);

    IZeichenflaeche IZeichenflaeche.SetOpacity(double opacity) => Zeichenflaeche.SetOpacity(opacity);

    IZeichenflaeche IZeichenflaeche.SetOverprint(bool fill, bool stroke, int mode) => Zeichenflaeche.SetOverprint(fill, stroke, mode);

    IZeichenflaeche IZeichenflaeche.SetStrokeColor(IReadOnlyList<double> color) => Zeichenflaeche.SetStrokeColor(color);

    IZeichenflaeche IZeichenflaeche.SetStrokeColor(Farbraum colorSpace, double[] components) =>
        Zeichenflaeche.SetStrokeColor(colorSpace, components);

    IZeichenflaeche IZeichenflaeche.SetTextRenderMode(TextRenderMode mode) => Zeichenflaeche.SetTextRenderMode(mode);

    IZeichenflaeche IZeichenflaeche.StrokePath() => Zeichenflaeche.StrokePath();

    IZeichenflaeche IZeichenflaeche.Translate(double tx, double ty) => Zeichenflaeche.Translate(tx, ty);

    IZeichenflaeche IZeichenflaeche.UseSpreadSide(SpreadSide side) => Zeichenflaeche.UseSpreadSide(side);

    FontLibrary IZeichenflaeche.FontLibraryForProjection => Zeichenflaeche.FontLibraryForProjection;

    IReadOnlyList<PlacedObject> IZeichenflaeche.Placements => Zeichenflaeche.Placements;

    IReadOnlyList<SourceGlyph> IZeichenflaeche.SourceGlyphs => Zeichenflaeche.SourceGlyphs;

    PageSize IZeichenflaeche.Size => Zeichenflaeche.Size;

    (int, int)? IZeichenflaeche.SourceKey
    {
        // The wrapper keeps no copy of the source key, so setting it here changes the recording's
        // value directly and reading it always reflects the recording.
        get => Zeichenflaeche.SourceKey;
        set => Zeichenflaeche.SourceKey = value;
    }

    IZeichenflaeche IZeichenflaeche.DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f) =>
        Zeichenflaeche.DrawImageDeviceMatrix(imageBytes, a, b, c, d, e, f);

    IZeichenflaeche IZeichenflaeche.BeginLayer(PdfLayer layer) => Zeichenflaeche.BeginLayer(layer);

    IZeichenflaeche IZeichenflaeche.ClearSoftMask() => Zeichenflaeche.ClearSoftMask();

    IZeichenflaeche IZeichenflaeche.EndLayer() => Zeichenflaeche.EndLayer();

    /// <summary>
    /// The TilingPattern overload is forwarded, whereas SetFillPattern with a PdfShading is
    /// recorded.
    /// </summary>
    IZeichenflaeche IZeichenflaeche.SetFillPattern(TilingPattern pattern) => Zeichenflaeche.SetFillPattern(pattern);

    IZeichenflaeche IZeichenflaeche.SetSoftMask(SoftMask mask) => Zeichenflaeche.SetSoftMask(mask);

    #endregion

    #region IPdfZeichenflaeche

    /// <summary>
    /// Only the call is noted: the member name taken with nameof from the interface, then the
    /// arguments in parameter order, go to Auf. Nothing is checked or drawn here, and the wrapper
    /// itself is returned so chaining stays on the PDF members.
    /// </summary>
    IZeichenflaeche IPdfZeichenflaeche.AddCheckBox(string name, double x, double y, double width, double height, CheckBoxOptions options)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.AddCheckBox), name, x, y, width, height, options);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.AddComboBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ComboBoxOptions fieldOptions)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.AddComboBox), name, x, y, width, height, options, fieldOptions);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.AddListBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ListBoxOptions fieldOptions)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.AddListBox), name, x, y, width, height, options, fieldOptions);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.AddPushButton(string name, double x, double y, double width, double height, PushButtonOptions options)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.AddPushButton), name, x, y, width, height, options);
        return this;
    }

    /// <summary>
    /// No position is passed for a radio group; only the name, the option list and the group
    /// options are recorded.
    /// </summary>
    IZeichenflaeche IPdfZeichenflaeche.AddRadioGroup(string name, IReadOnlyList<RadioOption> options, RadioGroupOptions groupOptions)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.AddRadioGroup), name, options, groupOptions);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.AddTextField(string name, double x, double y, double width, double height, TextFieldOptions options)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.AddTextField), name, x, y, width, height, options);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.DrawPdfPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box)
    {
        // The trailing false marks plain placement. DrawPdfPageInFrame records under this same
        // name with true, so both become one recorded operation that only the last argument tells
        // apart.
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.DrawPdfPage), pdfBytes, pageIndex, x, y, width, height, box, false);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.DrawPdfPageInFrame(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box)
    {
        // Recorded under the DrawPdfPage name rather than its own; the true flag is what separates
        // it from plain placement.
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.DrawPdfPage), pdfBytes, pageIndex, x, y, width, height, box, true);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.DrawReferenceXObject(string xObjectName, int referencePageNumber, double x, double y, double width, double height)
    {
        // The reference page number and the XObject name are recorded as given; nothing here
        // checks that the page or the name exists.
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.DrawReferenceXObject), xObjectName, referencePageNumber, x, y, width, height);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.DrawText(string text, double x, double y, SymbolicFont font, double size, IReadOnlyList<double>? color)
    {
        // Before the call is recorded, the text is noted as a scene word at the same x and y. Its
        // style carries only size and colour, so the symbolic font itself appears only in the
        // recorded call.
        Aufzeichnung.NotiereWort(new SzenenWort(text, x, y, new TextStyle { FontSize = size, Color = color }));
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.DrawText), text, x, y, font, size, color);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.DrawText(string text, double x, double y, PdfFont font, double size, IReadOnlyList<double>? color)
    {
        // Here the PdfFont also goes into the scene word's style as EmbeddedFont. The cast to
        // PhysicalFont must succeed for the font passed in, or the call fails before anything is
        // noted or recorded.
        Aufzeichnung.NotiereWort(new SzenenWort(text, x, y, new TextStyle { EmbeddedFont = (PhysicalFont)font, FontSize = size, Color = color }));
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.DrawText), text, x, y, font, size, color);
        return this;
    }

    /// <summary>
    /// Embedding happens at once in the shared FontRegistry of this recording and is not recorded.
    /// The returned PdfFont is the one to use with the PdfFont DrawText and MeasureText overloads.
    /// </summary>
    PdfFont IPdfZeichenflaeche.EmbedFontForDrawing(ReadOnlyMemory<byte> font) => GetFonts().Embed(font, false);

    IZeichenflaeche IPdfZeichenflaeche.FillWithShading(PdfShading shading)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.FillWithShading), shading);
        return this;
    }

    /// <summary>
    /// Measured directly through SymbolicFonts instead of being asked of the recording, so the
    /// width does not depend on anything recorded so far.
    /// </summary>
    double IPdfZeichenflaeche.MeasureText(string text, SymbolicFont font, double size) => SymbolicFonts.Measure(font, text, size);

    double IPdfZeichenflaeche.MeasureText(string text, PdfFont font, double size)
    {
        // A null font is rejected explicitly; the text is passed to the font's Measure without a
        // check.
        ArgumentNullException.ThrowIfNull(font);
        return font.Measure(text, size);
    }

    /// <summary>
    /// The colour space and the component array are recorded as given, without checking that the
    /// number of components fits the space.
    /// </summary>
    IZeichenflaeche IPdfZeichenflaeche.SetFillColor(PdfColorSpace colorSpace, double[] components)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.SetFillColor), colorSpace, components);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.SetFillPattern(PdfShading shading)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.SetFillPattern), shading);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.SetFillShading(PdfShading shading)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.SetFillShading), shading);
        return this;
    }

    IZeichenflaeche IPdfZeichenflaeche.SetStrokeColor(PdfColorSpace colorSpace, double[] components)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.SetStrokeColor), colorSpace, components);
        return this;
    }

    /// <summary>
    /// The shading is recorded first, then the six matrix values a to f in the order they were
    /// passed, unchecked.
    /// </summary>
    IZeichenflaeche IPdfZeichenflaeche.FillWithShadingDeviceMatrix(PdfShading shading, double a, double b, double c, double d, double e, double f)
    {
        Aufzeichnung.Auf(nameof(IPdfZeichenflaeche.FillWithShadingDeviceMatrix), shading, a, b, c, d, e, f);
        return this;
    }

    #endregion

    #region IFormelFlaeche

    /// <summary>
    /// Both formula members hand the same x and y to FormelZeichnung.ZeichneAlsUmrisse with the
    /// recording as target. Formulas therefore enter the recording through that helper rather than
    /// through Auf, and the FontRegistry of this class plays no part.
    /// </summary>
    void IFormelFlaeche.ZeichneFormel(MathFormula formula, double x, double y) =>
        FormelZeichnung.ZeichneAlsUmrisse(Aufzeichnung, formula, x, y);

    void IFormelFlaeche.ZeichneFormelInPunkten(MathFormula formula, double x, double y) =>
        FormelZeichnung.ZeichneAlsUmrisse(Aufzeichnung, formula, x, y);

    #endregion
}
