/*
 * Extends the base drawing surface with PDF-specific members: form fields, placing pages of other
 * PDFs, text with symbolic or embedded fonts, text measurement, colour spaces and shadings. Every
 * member except EmbedFontForDrawing and the two MeasureText overloads returns IZeichenflaeche, the
 * base type. So in a chained call, the next call can only reach base members unless the result is
 * cast back. EmbedFontForDrawing returns a PdfFont, which the PdfFont overloads of DrawText and
 * MeasureText take.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Colors;

namespace AlnoTo.Layout.Pdf;

public interface IPdfZeichenflaeche : IZeichenflaeche
{
    IZeichenflaeche AddCheckBox(string name, double x, double y, double width, double height, CheckBoxOptions? options = null);

    IZeichenflaeche AddComboBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ComboBoxOptions? o = null);

    IZeichenflaeche AddListBox(string name, double x, double y, double width, double height, IReadOnlyList<string> options, ListBoxOptions? o = null);

    IZeichenflaeche AddPushButton(string name, double x, double y, double width, double height, PushButtonOptions? options = null);

    /// <summary>
    /// Unlike the other field methods, this one takes no rectangle; its entries come only as a list
    /// of RadioOption.
    /// </summary>
    IZeichenflaeche AddRadioGroup(string name, IReadOnlyList<RadioOption> options, RadioGroupOptions? groupOptions = null);

    IZeichenflaeche AddTextField(string name, double x, double y, double width, double height, TextFieldOptions? options = null);

    /// <summary>
    /// By default the page region used is PdfPageBox.Trim; pageIndex picks the page within
    /// pdfBytes.
    /// </summary>
    IZeichenflaeche DrawPdfPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box = PdfPageBox.Trim);

    IZeichenflaeche DrawPdfPageInFrame(ReadOnlyMemory<byte> pdfBytes, int pageIndex, double x, double y, double width, double height, PdfPageBox box = PdfPageBox.Trim);

    IZeichenflaeche DrawReferenceXObject(string fileName, int targetPage, double x, double y, double width, double height);

    /// <summary>
    /// Text size defaults to 12, and the colour list is optional.
    /// </summary>
    IZeichenflaeche DrawText(string text, double x, double y, AlnoTo.Pdf.Fonts.SymbolicFont font, double size = 12d, IReadOnlyList<double>? color = null);

    IZeichenflaeche DrawText(string text, double x, double y, PdfFont font, double size = 12d, IReadOnlyList<double>? color = null);

    PdfFont EmbedFontForDrawing(ReadOnlyMemory<byte> fontBytes);

    IZeichenflaeche FillWithShading(PdfShading shading);

    double MeasureText(string text, AlnoTo.Pdf.Fonts.SymbolicFont font, double size = 12d);

    double MeasureText(string text, PdfFont font, double size = 12d);

    /// <summary>
    /// The tint values are passed through as a params array; how many are needed depends on the
    /// colour space.
    /// </summary>
    IZeichenflaeche SetFillColor(PdfColorSpace space, params double[] tints);

    IZeichenflaeche SetFillPattern(PdfShading shading);

    IZeichenflaeche SetFillShading(PdfShading shading);

    IZeichenflaeche SetStrokeColor(PdfColorSpace space, params double[] tints);

    /// <summary>
    /// Takes the six matrix values a to f in addition to the shading.
    /// </summary>
    IZeichenflaeche FillWithShadingDeviceMatrix(PdfShading shading, double a, double b, double c, double d, double e, double f);
}
