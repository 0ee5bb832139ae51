using AlnoTo.Layout.Office.Docx;
using Wellavik.PDFTools.Fundgrube;
using Wellavik.PDFTools.Visio;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>
/// Die Import-Andockung der Fundgrube: ein Leser, der beim Einlesen Inhalte nicht uebernehmen
/// kann, meldet diese als Luecken, und als Befund wird die Quelldatei abgelegt.
/// </summary>
internal static class FundgrubeAndockung
{
    /// <summary>Legt die Quelldatei mit ihren Luecken ab; ohne Luecken entsteht kein Befund.</summary>
    internal static void Melde(ReadOnlyMemory<byte> quelle, string dateiname, string format,
        IReadOnlyList<FundgrubeLuecke> luecken)
    {
        if (luecken.Count == 0)
        {
            return;
        }

        FundgrubeAblage.AusUmgebung().Lege(quelle, new FundgrubeBefund(
            Format: format,
            Richtung: FundgrubeRichtung.Import,
            Quelldateiname: dateiname,
            Version: FundgrubeAblage.Fassung,
            Luecken: luecken));
    }

    /// <summary>Meldet die Warnungen eines DOCX-Leseberichts.</summary>
    internal static void MeldeDocx(ReadOnlyMemory<byte> quelle, string dateiname, DocxReadReport bericht)
    {
        Melde(quelle, dateiname, ".docx",
            bericht.Findings.Where(f => f.Severity == DocxFindingSeverity.Warning)
                .Select(f => new FundgrubeLuecke(f.Code, f.Message)).ToList());
    }

    /// <summary>Meldet die Warnungen eines Visio-Leseberichts.</summary>
    internal static void MeldeVisio(ReadOnlyMemory<byte> quelle, string dateiname, string format, VsdxReadReport bericht)
    {
        Melde(quelle, dateiname, format,
            bericht.Findings.Where(f => f.Severity == VsdxFindingSeverity.Warning)
                .Select(f => new FundgrubeLuecke(f.Code, f.Message)).ToList());
    }
}
