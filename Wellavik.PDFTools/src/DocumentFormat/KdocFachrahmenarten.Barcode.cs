/*
 * Maps barcode and QR layout frames to and from the document's JSON form, keeping only the payload
 * source and the options that produced the symbol. AusLayout takes the source and options out of
 * the frame, and Schreibe and Lies move them through JSON. ZuLayout encodes them again into a new
 * BarcodeFrame, and Pruefe hands the stored data to the shared barcode check.
 */
using System.Text.Json;

using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Kdoc;

namespace Wellavik.PDFTools.DocumentFormat;

internal static partial class KdocFachrahmenarten
{
    /// <summary>Der Barcode und die QR-Bausteine (<see cref="BarcodeFrame"/>): beide tragen nur eine <c>BarcodeSource</c>.</summary>
    private sealed class BarcodeArt : KdocObjektart
    {
        public override string Name => "barcode";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is BarcodeFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            // Aus einem fertigen Symbol gebaut ohne Quelle: Modulmatrix, keine Absicht.
            BarcodeFrame frame = (BarcodeFrame)quelle;
            // Only the source is stored, so a frame without one has nothing to save; the art
            // reports an error and returns false instead of filling the dto.
            if (frame.Source is not { } source)
            {
                kontext.Report.Error(kontext.Part, kontext.Path, "Dieser Barcode-Rahmen wurde aus einem fertigen Symbol gebaut und kennt seine Nutzdaten nicht mehr. Eine Modulmatrix ist das Ergebnis, nicht die Absicht — sie laesst sich nicht als Arbeitsstand ablegen. Benutze den Konstruktor mit BarcodeSource, z. B. BarcodeSource.Create(BarcodeSymbology.Ean13, \"4006…\").");
                return false;
            }
            dto.Barcode = KdocFachrahmenUmwandlung.ToBarcode(source, frame.Options);
            return true;
        }
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => KdocFachrahmenJson.WriteBarcode(writer, obj.Barcode ?? new());
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => obj.Barcode = KdocFachrahmenJson.ReadBarcode(node);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // A missing Barcode falls back to an empty default object, so encoding runs on that
            // instead of failing on null.
            KdocBarcode material = dto.Barcode ?? new();
            // Building the frame encodes the payload; argument and barcode or QR encoding errors
            // become a report error and a null frame, while other exception types still propagate.
            try { return new BarcodeFrame(KdocFachrahmenUmwandlung.FromBarcodeSource(material), KdocFachrahmenUmwandlung.FromBarcodeOptions(material), material.BarHeightModules); }
            catch (Exception ex) when (ex is ArgumentException or AlnoTo.Barcode.BarcodeEncodingException or AlnoTo.Barcode.QrEncodingException)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die Barcode-Nutzdaten liessen sich nicht kodieren: {ex.Message}");
                return null;
            }
        }
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
            => KdocFachrahmenPruefung.ValidateBarcode(kontext.Report, kontext.Part, kontext.Path, obj.Barcode);
    }
}
