/*
 * Wraps an AufzeichnendeZeichenflaeche so it can be used as an IPdfZeichenflaeche and an
 * IFormelFlaeche. Generic IZeichenflaeche calls pass straight to the recording through an
 * interface cast. PDF-specific calls are stored as named entries through Auf, text measurement for
 * PDF fonts is done locally, and formulas are drawn into the recording as outlines. Fonts embedded
 * for drawing live in a FontRegistry held in a ConditionalWeakTable keyed by the recording. So
 * every wrapper around the same recording shares one registry, created on first use and not kept
 * alive beyond the recording.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout.Formel;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Appearances;

using System.Runtime.CompilerServices;

namespace AlnoTo.Layout.Pdf
{
    /// <summary>Eine PDF-Aufzeichnung, die Zeichenaufrufe an eine
    /// <see cref="AufzeichnendeZeichenflaeche"/> weiterleitet.</summary>
    public sealed class PdfAufzeichnung : IPdfZeichenflaeche, IZeichenflaeche, AlnoTo.Layout.Formel.IFormelFlaeche
    {
        /// <summary>
        /// Ressourcenregister je <see cref="AufzeichnendeZeichenflaeche"/>.
        /// </summary>
        private static readonly ConditionalWeakTable<AufzeichnendeZeichenflaeche, FontRegistry> Register_ = new();

        /// <summary>Bindet die gegebene Aufzeichnungs-Instanz.</summary>
        public PdfAufzeichnung(AufzeichnendeZeichenflaeche aufzeichnung) => this.Aufzeichnung = aufzeichnung;
        /// <summary>Die gebundene Instanz.</summary>
        public AufzeichnendeZeichenflaeche Aufzeichnung { get; }

        /// <summary>Die attachte FontRegistry, erstellt bei erster Verwendung.</summary>
        private FontRegistry Register => Register_.GetValue(Aufzeichnung, static _ => new FontRegistry());

        // ----- IZeichenflaeche: Weiterleitung an die Aufzeichnung -----
        IZeichenflaeche IZeichenflaeche.AddLink(double x, double y, double width, double height, LinkAction action) => ((IZeichenflaeche)Aufzeichnung).AddLink(x, y, width, height, action);
        /// <summary>
        /// Each forwarding member casts to IZeichenflaeche so the recording's interface
        /// implementation runs even if it is explicit. The returned canvas is whatever the
        /// recording returns, not this wrapper, so a chained call continues on the recording. The
        /// PDF-specific members further down return this wrapper instead.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.BeginArtifact() => ((IZeichenflaeche)Aufzeichnung).BeginArtifact();
        /// <summary>
        /// The marked-content id comes from the recording. Closing goes through EndMarkedContent,
        /// which is forwarded the same way.
        /// </summary>
        int IZeichenflaeche.BeginMarkedContent(StructureTag tag) => ((IZeichenflaeche)Aufzeichnung).BeginMarkedContent(tag);
        int IZeichenflaeche.BeginMarkedContent(StructureTag tag, string? actualText) => ((IZeichenflaeche)Aufzeichnung).BeginMarkedContent(tag, actualText);
        IZeichenflaeche IZeichenflaeche.BeginNamedObject(string name) => ((IZeichenflaeche)Aufzeichnung).BeginNamedObject(name);
        IZeichenflaeche IZeichenflaeche.ClipRectangle(double x, double y, double width, double height) => ((IZeichenflaeche)Aufzeichnung).ClipRectangle(x, y, width, height);
        IZeichenflaeche IZeichenflaeche.ClipPath() => ((IZeichenflaeche)Aufzeichnung).ClipPath();
        IZeichenflaeche IZeichenflaeche.ClipPathEvenOdd() => ((IZeichenflaeche)Aufzeichnung).ClipPathEvenOdd();
        IZeichenflaeche IZeichenflaeche.ClosePath() => ((IZeichenflaeche)Aufzeichnung).ClosePath();
        /// <summary>
        /// The six matrix values pass through in order; no transform is applied or tracked here.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.ConcatMatrix(double a, double b, double c, double d, double e, double f) => ((IZeichenflaeche)Aufzeichnung).ConcatMatrix(a, b, c, d, e, f);
        IZeichenflaeche IZeichenflaeche.CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) => ((IZeichenflaeche)Aufzeichnung).CurveTo(x1, y1, x2, y2, x3, y3);
        IZeichenflaeche IZeichenflaeche.DrawEllipse(double x, double y, double width, double height, bool fill, bool stroke) => ((IZeichenflaeche)Aufzeichnung).DrawEllipse(x, y, width, height, fill, stroke);
        IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, ImagePlacement placement) => ((IZeichenflaeche)Aufzeichnung).DrawImage(imageBytes, placement);
        IZeichenflaeche IZeichenflaeche.DrawImage(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height) => ((IZeichenflaeche)Aufzeichnung).DrawImage(imageBytes, x, y, width, height);
        IZeichenflaeche IZeichenflaeche.DrawImageInFrame(ReadOnlyMemory<byte> imageBytes, double x, double y, double width, double height, ImageFit fit, ImageAnchor anchor) => ((IZeichenflaeche)Aufzeichnung).DrawImageInFrame(imageBytes, x, y, width, height, fit, anchor);
        /// <summary>
        /// The draw delegate is handed over unchanged, so the recording decides which canvas it
        /// receives.
        /// </summary>
        void IZeichenflaeche.DrawLayered(bool behind, long order, Action<IZeichenflaeche> draw) => ((IZeichenflaeche)Aufzeichnung).DrawLayered(behind, order, draw);
        IZeichenflaeche IZeichenflaeche.DrawLine(double x1, double y1, double x2, double y2) => ((IZeichenflaeche)Aufzeichnung).DrawLine(x1, y1, x2, y2);
        IZeichenflaeche IZeichenflaeche.DrawRectangle(double x, double y, double width, double height, bool fill, bool stroke) => ((IZeichenflaeche)Aufzeichnung).DrawRectangle(x, y, width, height, fill, stroke);
        IZeichenflaeche IZeichenflaeche.DrawRegisteredImage(string resourceName, double a, double b, double c, double d, double e, double f) => ((IZeichenflaeche)Aufzeichnung).DrawRegisteredImage(resourceName, a, b, c, d, e, f);
        /// <summary>
        /// Layout results for run and text blocks come from the recording; this wrapper neither
        /// measures nor wraps the text.
        /// </summary>
        RunLayoutResult IZeichenflaeche.DrawRunBlock(IReadOnlyList<StyledRun> runs, double x, double y, double width, double height, TextStyle style, TextLineBandProvider? bands) => ((IZeichenflaeche)Aufzeichnung).DrawRunBlock(runs, x, y, width, height, style, bands);
        IZeichenflaeche IZeichenflaeche.DrawSvg(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height) => ((IZeichenflaeche)Aufzeichnung).DrawSvg(svgBytes, x, y, width, height);
        IZeichenflaeche IZeichenflaeche.DrawSvgInFrame(ReadOnlyMemory<byte> svgBytes, double x, double y, double width, double height) => ((IZeichenflaeche)Aufzeichnung).DrawSvgInFrame(svgBytes, x, y, width, height);
        /// <summary>
        /// These four DrawText overloads only forward. Unlike the SymbolicFont and PdfFont
        /// overloads below, this wrapper notes no SzenenWort for them itself.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, StandardFont font, double size, IReadOnlyList<double>? color) => ((IZeichenflaeche)Aufzeichnung).DrawText(text, x, y, font, size, color);
        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, PhysicalFont font, double size, IReadOnlyList<double>? color) => ((IZeichenflaeche)Aufzeichnung).DrawText(text, x, y, font, size, color);
        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, ResolvedFont font, double size, IReadOnlyList<double>? color) => ((IZeichenflaeche)Aufzeichnung).DrawText(text, x, y, font, size, color);
        IZeichenflaeche IZeichenflaeche.DrawText(string text, double x, double y, string fontName, double size, IReadOnlyList<double>? color) => ((IZeichenflaeche)Aufzeichnung).DrawText(text, x, y, fontName, size, color);
        TextLayoutResult IZeichenflaeche.DrawTextBlock(string text, double x, double y, double width, double height, TextStyle style, TextLineBandProvider? bands) => ((IZeichenflaeche)Aufzeichnung).DrawTextBlock(text, x, y, width, height, style, bands);
        IZeichenflaeche IZeichenflaeche.EndArtifact() => ((IZeichenflaeche)Aufzeichnung).EndArtifact();
        IZeichenflaeche IZeichenflaeche.EndMarkedContent() => ((IZeichenflaeche)Aufzeichnung).EndMarkedContent();
        IZeichenflaeche IZeichenflaeche.EndNamedObject() => ((IZeichenflaeche)Aufzeichnung).EndNamedObject();
        IZeichenflaeche IZeichenflaeche.FillPath() => ((IZeichenflaeche)Aufzeichnung).FillPath();
        IZeichenflaeche IZeichenflaeche.FillPathEvenOdd() => ((IZeichenflaeche)Aufzeichnung).FillPathEvenOdd();
        IZeichenflaeche IZeichenflaeche.FillThenStrokePath() => ((IZeichenflaeche)Aufzeichnung).FillThenStrokePath();
        IZeichenflaeche IZeichenflaeche.FillThenStrokePathEvenOdd() => ((IZeichenflaeche)Aufzeichnung).FillThenStrokePathEvenOdd();
        /// <summary>
        /// FillWithShading with a Verlauf is forwarded, while the PdfShading overload below is
        /// stored as an Auf entry.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.FillWithShading(Verlauf shading) => ((IZeichenflaeche)Aufzeichnung).FillWithShading(shading);
        IZeichenflaeche IZeichenflaeche.LineTo(double x, double y) => ((IZeichenflaeche)Aufzeichnung).LineTo(x, y);
        /// <summary>
        /// MarkUnderlayStart and the other void members return nothing, so they end a fluent chain.
        /// </summary>
        void IZeichenflaeche.MarkUnderlayStart() => ((IZeichenflaeche)Aufzeichnung).MarkUnderlayStart();
        /// <summary>
        /// The recording answers measurement with standard or resolved fonts, whereas the
        /// SymbolicFont and PdfFont overloads below compute widths locally.
        /// </summary>
        double IZeichenflaeche.MeasureText(string text, StandardFont font, double size) => ((IZeichenflaeche)Aufzeichnung).MeasureText(text, font, size);
        double IZeichenflaeche.MeasureText(string text, ResolvedFont font, double size) => ((IZeichenflaeche)Aufzeichnung).MeasureText(text, font, size);
        IZeichenflaeche IZeichenflaeche.MirrorAround(bool flipHorizontal, bool flipVertical, double centerX, double centerY) => ((IZeichenflaeche)Aufzeichnung).MirrorAround(flipHorizontal, flipVertical, centerX, centerY);
        IZeichenflaeche IZeichenflaeche.MoveTo(double x, double y) => ((IZeichenflaeche)Aufzeichnung).MoveTo(x, y);
        IZeichenflaeche IZeichenflaeche.AppendRectangle(double x, double y, double width, double height) => ((IZeichenflaeche)Aufzeichnung).AppendRectangle(x, y, width, height);
        /// <summary>
        /// Named placements are reported to the recording; the Placements list it exposes is read
        /// back further down.
        /// </summary>
        void IZeichenflaeche.NoteNamed(string name, PlacedObjectKind kind, double px, double py, double pw, double ph) => ((IZeichenflaeche)Aufzeichnung).NoteNamed(name, kind, px, py, pw, ph);
        void IZeichenflaeche.RecordSourceObject(ValueTuple<int, int> key, double x, double baseline, double width, double size) => ((IZeichenflaeche)Aufzeichnung).RecordSourceObject(key, x, baseline, width, size);
        (string ResourceName, double A, double B, double C, double D) IZeichenflaeche.RegisterImageForProjectivePlacement(ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double frameWidth, double frameHeight) => ((IZeichenflaeche)Aufzeichnung).RegisterImageForProjectivePlacement(imageBytes, fit, anchor, frameWidth, frameHeight);
        (string ResourceName, int TilesX, int TilesY) IZeichenflaeche.RegisterImageForProjectiveTiling(ReadOnlyMemory<byte> imageBytes) => ((IZeichenflaeche)Aufzeichnung).RegisterImageForProjectiveTiling(imageBytes);
        /// <summary>
        /// Save and Restore are forwarded separately, so the recording tracks their nesting, not
        /// this wrapper.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.Restore() => ((IZeichenflaeche)Aufzeichnung).Restore();
        IZeichenflaeche IZeichenflaeche.Rotate(double degrees) => ((IZeichenflaeche)Aufzeichnung).Rotate(degrees);
        IZeichenflaeche IZeichenflaeche.RotateAround(double degrees, double centerX, double centerY) => ((IZeichenflaeche)Aufzeichnung).RotateAround(degrees, centerX, centerY);
        IZeichenflaeche IZeichenflaeche.Save() => ((IZeichenflaeche)Aufzeichnung).Save();
        IZeichenflaeche IZeichenflaeche.Scale(double sx, double sy) => ((IZeichenflaeche)Aufzeichnung).Scale(sx, sy);
        /// <summary>
        /// The blend mode name is passed on as a string without any check here.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.SetBlendMode(string pdfBlendModeName) => ((IZeichenflaeche)Aufzeichnung).SetBlendMode(pdfBlendModeName);
        IZeichenflaeche IZeichenflaeche.SetDashPattern(IReadOnlyList<double> pattern, double phase) => ((IZeichenflaeche)Aufzeichnung).SetDashPattern(pattern, phase);
        IZeichenflaeche IZeichenflaeche.SetFillColor(IReadOnlyList<double> color) => ((IZeichenflaeche)Aufzeichnung).SetFillColor(color);
        IZeichenflaeche IZeichenflaeche.SetFillColor(Farbraum space, double[] tints) => ((IZeichenflaeche)Aufzeichnung).SetFillColor(space, tints);
        IZeichenflaeche IZeichenflaeche.SetFillShading(Verlauf shading) => ((IZeichenflaeche)Aufzeichnung).SetFillShading(shading);
        IZeichenflaeche IZeichenflaeche.SetLineCap(LineCap cap) => ((IZeichenflaeche)Aufzeichnung).SetLineCap(cap);
        IZeichenflaeche IZeichenflaeche.SetLineJoin(LineJoin join) => ((IZeichenflaeche)Aufzeichnung).SetLineJoin(join);
        IZeichenflaeche IZeichenflaeche.SetLineWidth(double width) => ((IZeichenflaeche)Aufzeichnung).SetLineWidth(width);
        IZeichenflaeche IZeichenflaeche.SetOpacity(double alpha) => ((IZeichenflaeche)Aufzeichnung).SetOpacity(alpha);
        IZeichenflaeche IZeichenflaeche.SetOverprint(bool fill, bool stroke, int mode) => ((IZeichenflaeche)Aufzeichnung).SetOverprint(fill, stroke, mode);
        IZeichenflaeche IZeichenflaeche.SetStrokeColor(IReadOnlyList<double> color) => ((IZeichenflaeche)Aufzeichnung).SetStrokeColor(color);
        IZeichenflaeche IZeichenflaeche.SetStrokeColor(Farbraum space, double[] tints) => ((IZeichenflaeche)Aufzeichnung).SetStrokeColor(space, tints);
        IZeichenflaeche IZeichenflaeche.SetTextRenderMode(TextRenderMode mode) => ((IZeichenflaeche)Aufzeichnung).SetTextRenderMode(mode);
        IZeichenflaeche IZeichenflaeche.StrokePath() => ((IZeichenflaeche)Aufzeichnung).StrokePath();
        IZeichenflaeche IZeichenflaeche.Translate(double dx, double dy) => ((IZeichenflaeche)Aufzeichnung).Translate(dx, dy);
        IZeichenflaeche IZeichenflaeche.UseSpreadSide(SpreadSide side) => ((IZeichenflaeche)Aufzeichnung).UseSpreadSide(side);
        /// <summary>
        /// The read-only properties are read from the recording on every access; nothing is cached
        /// here.
        /// </summary>
        FontLibrary IZeichenflaeche.FontLibraryForProjection => ((IZeichenflaeche)Aufzeichnung).FontLibraryForProjection;
        IReadOnlyList<PlacedObject> IZeichenflaeche.Placements => ((IZeichenflaeche)Aufzeichnung).Placements;
        IReadOnlyList<SourceGlyph> IZeichenflaeche.SourceGlyphs => ((IZeichenflaeche)Aufzeichnung).SourceGlyphs;
        PageSize IZeichenflaeche.Size => ((IZeichenflaeche)Aufzeichnung).Size;
        /// <summary>
        /// Setting SourceKey through the wrapper changes the recording's value, and reading it
        /// returns that same value.
        /// </summary>
        ValueTuple<int, int>? IZeichenflaeche.SourceKey { get => ((IZeichenflaeche)Aufzeichnung).SourceKey; set => ((IZeichenflaeche)Aufzeichnung).SourceKey = value; }

        // ----- weitere IZeichenflaeche-Weiterleitungen -----
        IZeichenflaeche IZeichenflaeche.DrawImageDeviceMatrix(ReadOnlyMemory<byte> imageBytes, double a, double b, double c, double d, double e, double f) => ((IZeichenflaeche)Aufzeichnung).DrawImageDeviceMatrix(imageBytes, a, b, c, d, e, f);
        /// <summary>
        /// Layers and soft masks are forwarded like the generic calls; only the PdfShading and
        /// PdfColorSpace overloads further down are recorded.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.BeginLayer(PdfLayer layer) => ((IZeichenflaeche)Aufzeichnung).BeginLayer(layer);
        IZeichenflaeche IZeichenflaeche.ClearSoftMask() => ((IZeichenflaeche)Aufzeichnung).ClearSoftMask();
        IZeichenflaeche IZeichenflaeche.EndLayer() => ((IZeichenflaeche)Aufzeichnung).EndLayer();
        /// <summary>
        /// SetFillPattern with a TilingPattern is forwarded, while the PdfShading overload of the
        /// same name is stored as an Auf entry.
        /// </summary>
        IZeichenflaeche IZeichenflaeche.SetFillPattern(TilingPattern pattern) => ((IZeichenflaeche)Aufzeichnung).SetFillPattern(pattern);
        IZeichenflaeche IZeichenflaeche.SetSoftMask(SoftMask mask) => ((IZeichenflaeche)Aufzeichnung).SetSoftMask(mask);

        // ----- IPdfZeichenflaeche: PDF-eigene Operationen werden aufgezeichnet -----
        IZeichenflaeche IPdfZeichenflaeche.AddCheckBox(string name, double x, double y, double width, double height, CheckBoxOptions options) { Aufzeichnung.Auf("AddCheckBox", name, x, y, width, height, options); return this; }
        /// <summary>
        /// Form-field calls, starting with AddCheckBox above, are not drawn here. Each stores one
        /// Auf entry made of its method name and then the arguments in parameter order, and returns
        /// this wrapper. For combo boxes the item list and the options object are two separate
        /// arguments.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.AddComboBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ComboBoxOptions o) { Aufzeichnung.Auf("AddComboBox", name, x, y, width, height, options, o); return this; }
        IZeichenflaeche IPdfZeichenflaeche.AddListBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ListBoxOptions o) { Aufzeichnung.Auf("AddListBox", name, x, y, width, height, options, o); return this; }
        IZeichenflaeche IPdfZeichenflaeche.AddPushButton(string name, double x, double y, double width, double height, PushButtonOptions options) { Aufzeichnung.Auf("AddPushButton", name, x, y, width, height, options); return this; }
        /// <summary>
        /// The radio group has no rectangle of its own; its entry holds only the name, the option
        /// list and the group options.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.AddRadioGroup(string name, IReadOnlyList<RadioOption> options, RadioGroupOptions groupOptions) { Aufzeichnung.Auf("AddRadioGroup", name, options, groupOptions); return this; }
        IZeichenflaeche IPdfZeichenflaeche.AddTextField(string name, double x, double y, double width, double height, TextFieldOptions options) { Aufzeichnung.Auf("AddTextField", name, x, y, width, height, options); return this; }
        /// <summary>
        /// Both page-embedding calls share the label FremdeSeite. The trailing flag, false here and
        /// true for DrawPdfPageInFrame, is the only thing that tells a reader of the recording
        /// which one was called.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.DrawPdfPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box) { Aufzeichnung.Auf("FremdeSeite", pdfBytes, pageIndex, x, y, width, height, box, false); return this; }
        IZeichenflaeche IPdfZeichenflaeche.DrawPdfPageInFrame(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box) { Aufzeichnung.Auf("FremdeSeite", pdfBytes, pageIndex, x, y, width, height, box, true); return this; }
        /// <summary>
        /// Reference placements are stored under the label Referenz, with the file name and target
        /// page ahead of the frame.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.DrawReferenceXObject(string fileName, int targetPage, double x, double y, double width, double height) { Aufzeichnung.Auf("Referenz", fileName, targetPage, x, y, width, height); return this; }
        /// <summary>
        /// The word is noted before the Auf entry. Its TextStyle starts from Helvetica at 12 and
        /// then takes size and color, so a call with size 9 notes FontSize 9. The symbolic font
        /// itself appears only in the Auf entry, not in the noted word.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.DrawText(string text, double x, double y, SymbolicFont font, double size, IReadOnlyList<double>? color) { Aufzeichnung.NotiereWort(new SzenenWort(text, x, y, new TextStyle(StandardFont.Helvetica, 12) { FontSize = size, Color = color })); Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.DrawText), text, x, y, font, size, color); return this; }
        /// <summary>
        /// This works like the SymbolicFont overload, except that the PdfFont is kept in the noted
        /// word's style as EmbeddedFont. So the word carries the actual font while its base style
        /// still names Helvetica.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.DrawText(string text, double x, double y, PdfFont font, double size, IReadOnlyList<double>? color) { Aufzeichnung.NotiereWort(new SzenenWort(text, x, y, new TextStyle(StandardFont.Helvetica, 12) { EmbeddedFont = font, FontSize = size, Color = color })); Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.DrawText), text, x, y, font, size, color); return this; }
        /// <summary>
        /// Embedding is not recorded. The font comes from the registry for this recording, with
        /// false passed as the second argument. Because that registry is found through the
        /// ConditionalWeakTable, a second PdfAufzeichnung built around the same recording embeds
        /// into the same registry.
        /// </summary>
        PdfFont IPdfZeichenflaeche.EmbedFontForDrawing(ReadOnlyMemory<byte> fontBytes) => Register.Embed(fontBytes, false);
        IZeichenflaeche IPdfZeichenflaeche.FillWithShading(PdfShading shading) { Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.FillWithShading), shading); return this; }
        /// <summary>
        /// Widths are computed by SymbolicFonts.Measure and leave no entry in the recording.
        /// </summary>
        double IPdfZeichenflaeche.MeasureText(string text, SymbolicFont font, double size) => SymbolicFonts.Measure(font, text, size);
        /// <summary>
        /// A null font throws ArgumentNullException before any measuring; otherwise the font
        /// measures the text itself.
        /// </summary>
        double IPdfZeichenflaeche.MeasureText(string text, PdfFont font, double size) { ArgumentNullException.ThrowIfNull(font); return font.Measure(text, size); }
        /// <summary>
        /// Labels taken from nameof are the bare member names, so this entry is stored as
        /// SetFillColor. A reader of the recording must tell it apart from other entries by the
        /// PdfColorSpace argument.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.SetFillColor(PdfColorSpace space, double[] tints) { Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.SetFillColor), space, tints); return this; }
        IZeichenflaeche IPdfZeichenflaeche.SetFillPattern(PdfShading shading) { Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.SetFillPattern), shading); return this; }
        /// <summary>
        /// SetFillShading with a PdfShading is recorded, whereas the Verlauf overload is forwarded
        /// to the recording.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.SetFillShading(PdfShading shading) { Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.SetFillShading), shading); return this; }
        IZeichenflaeche IPdfZeichenflaeche.SetStrokeColor(PdfColorSpace space, double[] tints) { Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.SetStrokeColor), space, tints); return this; }
        /// <summary>
        /// The shading comes first in the entry, then the six matrix values in order from a to f.
        /// </summary>
        IZeichenflaeche IPdfZeichenflaeche.FillWithShadingDeviceMatrix(PdfShading shading, double a, double b, double c, double d, double e, double f) { Aufzeichnung.Auf(nameof(AlnoTo.Layout.Pdf.IPdfZeichenflaeche.FillWithShadingDeviceMatrix), shading, a, b, c, d, e, f); return this; }

        // ----- Formeln werden als Umrisse in die Aufzeichnung gezeichnet -----
        void IFormelFlaeche.ZeichneFormel(AlnoTo.Layout.Formel.MathFormula formel, double x, double y) => FormelZeichnung.ZeichneAlsUmrisse(Aufzeichnung, formel, x, y);
        /// <summary>
        /// Both formula entry points call FormelZeichnung.ZeichneAlsUmrisse with the recording and
        /// pass the coordinates unchanged. So this class applies no conversion between document
        /// coordinates and points.
        /// </summary>
        void IFormelFlaeche.ZeichneFormelInPunkten(AlnoTo.Layout.Formel.MathFormula formel, double xPunkte, double grundliniePunkte) => FormelZeichnung.ZeichneAlsUmrisse(Aufzeichnung, formel, xPunkte, grundliniePunkte);
    }
}
