using System.Text.Json;

using AlnoTo.Imaging;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Pdf;
using AlnoTo.Layout.Pdf;
using AlnoTo.Text;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Latex;
using AlnoTo.Text.Satz;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>
/// Die Fachrahmenarten (<c>AlnoTo.Layout.Kdoc.KdocObjektart</c>) der PDF-Schicht. Jede erkennt ihren Rahmen, schreibt und liest
/// ihn im JSON und baut ihn wieder zum Layout-Rahmen zurueck.
/// </summary>
internal static partial class KdocFachrahmenarten
{
    /// <summary>
    /// Returns fresh instances on every call, one per frame kind of this layer; a kind absent from
    /// this list is neither recognised nor written or read.
    /// </summary>
    public static IEnumerable<KdocObjektart> Alle() =>
    [
        new FormularfeldArt(),
        new BarcodeArt(),
        new SvgArt(),
        new PdfSeiteArt(),
        new VerweisArt(),
        new QrRechnungArt(),
        new FormelArt(),
        new EpsArt(),
        new TikzArt(),
        new MetadateiArt(),
        new NotenArt(),
        new KdocDrawingMlArt()
    ];

    /// <summary>
    /// Schreibt eine Quelle, die als eigene Datei neben dem JSON liegt: ihren Namen und, nur abweichend, die Seitenverhaeltnis-Einstellung.
    /// </summary>
    private static void SchreibeQuelle(Utf8JsonWriter writer, KdocObject obj)
    {
        // A missing source is written as an empty string, so the key is always present in the
        // JSON.
        writer.WriteString("source", obj.Source ?? string.Empty);
        // Nur abweichend vom Vorgabewert: Sicht und Schreibung muessen dasselbe Vorgabeverhalten haben.
        if (!obj.PreserveAspectRatio)
            writer.WriteBoolean("preserveAspectRatio", false);
    }

    /// <summary>
    /// Counterpart of SchreibeQuelle: the aspect-ratio setting reads as true when absent, since it
    /// is only written when false.
    /// </summary>
    private static void LiesQuelle(KdocJson node, KdocObject obj)
    {
        obj.Source = node.String("source");
        obj.PreserveAspectRatio = node.Boolean("preserveAspectRatio", true);
    }
}
