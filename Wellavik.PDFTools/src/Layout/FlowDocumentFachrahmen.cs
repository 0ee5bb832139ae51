/*
 * Adds extension methods on FlowDocument that insert special blocks (barcodes, Swiss QR bills,
 * foreign PDF pages, SVG, EPS and form fields) into the flowing layout. Each block method
 * validates its input right away, then hands doc.Rahmen an ErweiterungsRahmen that pairs a block
 * tag name with a factory producing the concrete frame. AddLayer works differently: it appends a
 * deferred document call that registers the layer with the PDF builder, and returns the same layer
 * object to the caller.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Pdf;
using AlnoTo.Rechnung.QrBill;


namespace Wellavik.PDFTools.Layout;


/// <summary>Ergänzt die Barcode- und Rechnungsblöcke im fließenden Satz.</summary>
public static class FlowDocumentFachrahmen
{
    /// <summary>Fügt dem Dokument einen optionalen PDF-Inhaltsstrom hinzu.</summary>
    public static PdfLayer AddLayer(this FlowDocument doc, string name, bool visible = true)
    {
        // A null or empty name throws before anything is queued, so no deferred registration
        // exists for a rejected layer.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Ebenenname darf nicht leer sein.", nameof(name));
        }

        var layer = new PdfLayer(name, visible, true);
        // The lambda captures this exact layer instance, so the object returned below is the one
        // the builder registers.
        doc._deferredDocumentCalls.Add(document => LayoutDocumentPdf.ConfigureBuilder(
            document,
            builder => builder.RegisterLayer(layer)));
        return layer;
    }

    /// <summary>Fügt einen Fachrahmen ein, der beim Umbrechen und Platzieren wie ein Element wirkt.</summary>
    public static FlowDocument Barcode(
        this FlowDocument doc,
        BarcodeSymbol symbol,
        BarcodeRenderOptions options)
    {
        // Both arguments are checked before the factory lambda is built, so a null is reported by
        // this call and not wherever the factory is invoked.
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(options);
        // Every factory invocation builds a new BarcodeFrame from the same captured symbol and
        // options; the factory's argument is ignored.
        return doc.Rahmen(new ErweiterungsRahmen(
            "BarcodeBlock",
            _ => new BarcodeFrame(symbol, options)));
    }

    /// <summary>Fügt eine Schweizer QR-Rechnung als Fachrahmen ein.</summary>
    public static FlowDocument SwissQrCode(this FlowDocument doc, AlnoTo.Barcode.SwissQrBill bill)
    {
        ArgumentNullException.ThrowIfNull(bill);
        // The bill is encoded into a QR payload once, here. The call then goes through Barcode
        // with the Swiss QR bill render preset, so Barcode's null checks run as well.
        var symbol = BarcodeSymbol.FromQr(AlnoTo.Barcode.SwissQrCode.Encode(bill));
        return doc.Barcode(symbol, BarcodeRenderOptions.SwissQrBill());
    }

    /// <summary>Fügt einen Zahlteil mit Empfangsschein und Abschnitt als Fachrahmen ein.</summary>
    public static FlowDocument SwissQrBill(
        this FlowDocument doc,
        AlnoTo.Barcode.SwissQrBill bill,
        SwissQrBillLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bill);
        // Unlike Barcode, the frame is created once outside the lambda, so every factory call
        // returns this same instance; null options are passed through unchanged.
        var frame = new SwissQrBillFrame(bill, options);
        return doc.Rahmen(new ErweiterungsRahmen("SwissQrBillBlock", _ => frame));
    }

    /// <summary>Fügt eine vorhandene PDF-Seite als umbruchfähiges Dokumentelement ein.</summary>
    public static FlowDocument PdfPage(
        this FlowDocument doc,
        ReadOnlyMemory<byte> pdfBytes,
        int pageIndex,
        double width,
        double height,
        PdfPageBox box = PdfPageBox.Crop)
    {
        // Only emptiness is checked; pageIndex, width and height reach PdfPageFrame unvalidated.
        if (pdfBytes.IsEmpty)
        {
            throw new ArgumentException("PDF-Daten sind leer.", nameof(pdfBytes));
        }

        return doc.Rahmen(new ErweiterungsRahmen(
            "PdfPageBlock",
            _ => new PdfPageFrame(pdfBytes, pageIndex, box)
            {
                FrameSize = new Size(width, height)
            }));
    }

    /// <summary>Fügt vektorielles SVG als umbruchfähiges Dokumentelement ein.</summary>
    public static FlowDocument Svg(
        this FlowDocument doc,
        ReadOnlyMemory<byte> svgBytes,
        double width,
        double height,
        Wellavik.PDFTools.Svg.SvgOptions? options = null,
        string? altText = null)
    {
        if (svgBytes.IsEmpty)
        {
            throw new ArgumentException("SVG-Daten sind leer.", nameof(svgBytes));
        }

        // The block is tagged as a Figure for the structure tree; altText may be null.
        return doc.Rahmen(new ErweiterungsRahmen(
            "SvgBlock",
            _ => new SvgFrame(svgBytes, options)
            {
                FrameSize = new Size(width, height),
                StructureRole = StructureTag.Figure,
                StructureAltText = altText
            }));
    }

    /// <summary>Fügt PostScript als EPS-Inhaltsstrom in ein umbruchfähiges Dokumentelement ein.</summary>
    public static FlowDocument Eps(
        this FlowDocument doc,
        string postScript,
        double width,
        double height,
        string? altText = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(postScript);
        // The instance is discarded. Constructing it here makes any exception its constructor
        // raises for the PostScript surface at this call.
        _ = new Wellavik.PDFTools.Authoring.EpsGraphic(postScript);
        return doc.Rahmen(new ErweiterungsRahmen(
            "EpsBlock",
            _ => new EpsFrame(postScript)
            {
                FrameSize = new Size(width, height),
                StructureRole = StructureTag.Figure,
                StructureAltText = altText
            }));
    }

    /// <summary>Fügt ein Formularfeld als Fachrahmen ein.</summary>
    public static FlowDocument FormField(this FlowDocument doc, FormFieldFrame field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return doc.Rahmen(FeldRahmen(field));
    }


    /// <summary>
    /// The factory always returns the same field. Klonen clones the field and wraps the clone
    /// through FeldRahmen again, so a cloned block owns its own FormFieldFrame and can itself be
    /// cloned the same way.
    /// </summary>
    private static ErweiterungsRahmen FeldRahmen(FormFieldFrame feld) =>
        new(
            "FormFieldBlock",
            _ => feld)
        {
            Klonen = _ => FeldRahmen((FormFieldFrame)feld.Clone())
        };
}
