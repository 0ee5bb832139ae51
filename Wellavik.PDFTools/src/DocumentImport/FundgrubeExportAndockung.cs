using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.Fundgrube;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>
/// Die Export-Andockung der Fundgrube: ein Schreiber, der beim Schreiben Inhalte weglässt, meldet
/// diese, und als Befund wird das KDoc-Paket des Modells abgelegt.
/// </summary>
/// <remarks>
/// <para>
/// Das Paket enthält die Texte und Ressourcen, die <see cref="AlnoTo.Layout.KDoc.KdocSerializer.Write"/>
/// für das Modell liefert, sortiert nach Namen und mit festem Zeitstempel, sodass dasselbe Modell
/// dieselben Paketbytes ergibt.
/// </para>
/// </remarks>
internal static class FundgrubeExportAndockung
{
    // Die Benennung behält die alte Form ("arbeitsstand..."), unabhängig vom neuen Formatnamen (kdoc):
    internal const string PaketDateiname = "arbeitsstand.kdoc.zip";

    // Ein fester Zeitstempel, damit dasselbe Modell dieselben Paketbytes liefert (auch für
    // deterministische Tests); ZIP verlangt eine Zeit ab 1980.
    private static readonly DateTimeOffset PaketZeit = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Meldet die von einem Schreiber weggelassenen Inhalte. Ist nichts weggelassen, entsteht
    /// kein Befund.
    /// </summary>
    /// <param name="document">Das Modell, aus dem der Schreiber gearbeitet hat.</param>
    /// <param name="format">Der <see cref="AlnoTo.Layout.SourceFormats"/>-Name des Schreibers.</param>
    /// <param name="weggelassen">Beschreibungen der weggelassenen Inhalte.</param>
    internal static void Melde(LayoutDocument document, string format,
        IReadOnlyList<string> weggelassen)
    {
        // Returning before packing means an export with nothing omitted never builds a package.
        if (weggelassen.Count == 0)
        {
            return;
        }

        var paket = PackeKdoc(document);
        // An empty package only comes from a caught packing error; no finding is filed then.
        if (paket.Length == 0)
        {
            return;
        }

        // Leere und doppelte Beschreibungen fallen weg; jede übrige wird eine Lücke.
        List<FundgrubeLuecke> luecken = [.. weggelassen
            .Select(w => w ?? string.Empty)
            .Where(w => w.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Select(w => new FundgrubeLuecke("EXPORT_WEGGELASSEN_" + Merkmal(w),
                "Beim Schreiben weggelassen: " + w + "."))];
        // A non-empty list can still end here when every description is null or empty, so no
        // finding is filed.
        if (luecken.Count == 0)
        {
            return;
        }

        // Fester Paketdateiname, keine zufällige Guid.
        FundgrubeAblage.AusUmgebung().Lege(paket, new FundgrubeBefund(
            Format: format,
            Richtung: FundgrubeRichtung.Export,
            Quelldateiname: PaketDateiname,
            Version: FundgrubeAblage.Fassung,
            Luecken: luecken));
    }

    // Das KDoc-Paket: die Texte und Ressourcen aus KdocSerializer.Write, je nach Namen geordnet.
    internal static ReadOnlyMemory<byte> PackeKdoc(LayoutDocument document)
    {
        try
        {
            var parts = KdocSerializer.Write(new KdocDocument(document));

            using var ms = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed, so its bytes can
            // still be read.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Texts come before resources, each ordered by ordinal name, so the entry order
                // and thus the bytes stay stable.
                foreach (var (name, text) in parts.Texts.OrderBy(t => t.Key, StringComparer.Ordinal))
                {
                    Schreibe(zip, name, Encoding.UTF8.GetBytes(text));
                }
                foreach (var (name, bytes) in parts.Resources.OrderBy(r => r.Key, StringComparer.Ordinal))
                {
                    Schreibe(zip, name, bytes.ToArray());
                }
            }
            // This read must come after the archive block ends: only on dispose does the archive
            // write its central directory, and reading earlier would yield an incomplete package.
            return ms.ToArray();
        }
        catch (Exception e) when (e is KdocException or IOException or InvalidDataException
            or NotSupportedException or ArgumentException)
        {
            // Bei Fehlern ein leeres Paket; Melde legt dann nichts ab:
            return ReadOnlyMemory<byte>.Empty;
        }
    }

    private static void Schreibe(ZipArchive zip, string name, byte[] inhalt)
    {
        var eintrag = zip.CreateEntry(name, CompressionLevel.Optimal);
        eintrag.LastWriteTime = PaketZeit;
        using Stream s = eintrag.Open();
        s.Write(inhalt, 0, inhalt.Length);
    }

    // Die Beschreibung kann beliebige Zeichen tragen; das Merkmal besteht nur aus Buchstaben und
    // Ziffern in Großschreibung, alle übrigen Zeichen werden zu '_'.
    private static string Merkmal(string beschreibung)
    {
        var s = new StringBuilder(beschreibung.Length);
        foreach (var c in beschreibung)
        {
            // For example, "Bild 3.png" becomes "BILD_3_PNG". Different descriptions can give the
            // same mark, as "a b" and "a-b" both give "A_B".
            s.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_');
        }
        return s.ToString();
    }
}
