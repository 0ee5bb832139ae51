using System.Runtime.CompilerServices;
using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.DocumentFormat;

namespace Wellavik.PDFTools.Layout;

/// <summary>Meldet die .kdoc-Erweiterungen der PDF-Schicht beim Kdoc-Projekt an.</summary>
internal static class KdocAnmeldung
{
    /// <summary>
    /// Die Fachrahmenarten, der PDF-Dokumentteil und die AES-256-Verschlüsselung. Läuft einmal beim Laden des
    /// Moduls: <see cref="KdocObjektarten.Melde"/> lehnt eine zweite, andere Instanz desselben Namens ab.
    /// </summary>
    [ModuleInitializer]
    internal static void Anmelden()
    {
        foreach (KdocObjektart art in KdocFachrahmenarten.Alle())
            KdocObjektarten.Melde(art);
        KdocDokumentErweiterungen.Melde(KdocDokumentPdf.Instanz);
        KdocVerschluesselung.Melde(new KdocEncryption.Aes256());
    }
}
