/*
 * Maps graphic and placed-content frames to and from the document's JSON form: SVG, EMF/WMF
 * metafiles, EPS, foreign PDF pages, external PDF references, Swiss QR bills, LaTeX formulas and
 * TikZ drawings. Each art recognises its frame by type and copies the frame's settings into the
 * shared KdocObject in AusLayout. Schreibe and Lies move those fields through JSON, and ZuLayout
 * rebuilds the frame from them. The file-backed arts keep only a resource name in JSON: Ressourcen
 * hands out the bytes to store under that name, and ZuLayout loads them back through
 * kontext.LadeRessource. Errors thrown while building a frame are reported and yield a null frame.
 */
using System.Text;
using System.Text.Json;

using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Latex;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentFormat;

internal static partial class KdocFachrahmenarten
{
    /// <summary>Die SVG-Grafik (<see cref="SvgFrame"/>) als eigene Datei neben dem JSON; die Vorlage schreibt sie wie ein Bild.</summary>
    private sealed class SvgArt : KdocObjektart
    {
        public override string Name => "svg";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is SvgFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            SvgFrame svg = (SvgFrame)quelle;
            // The bytes are stored under SourcePath, so without a name they have nowhere to go;
            // the frame is rejected with an error and false.
            if (string.IsNullOrEmpty(svg.SourcePath))
            {
                kontext.Report.Error(kontext.Part, kontext.Path, "Dieser SVG-Rahmen hat keinen SourcePath. Die Grafik liegt als eigene Datei daneben und wird im JSON beim Namen genannt; ohne Namen laesst sie sich nicht speichern. Setze z. B. SourcePath = \"resources/plan.svg\".");
                return false;
            }
            // Name und Platzierungseinstellung.
            dto.Source = svg.SourcePath;
            dto.PreserveAspectRatio = svg.PreserveAspectRatio;
            return true;
        }
        /// <summary>
        /// Yields one (name, bytes) pair only when SourcePath is non-empty, the same test AusLayout
        /// makes, so every accepted SVG frame hands out exactly its one file.
        /// </summary>
        public override IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle)
            => quelle is SvgFrame svg && svg.SourcePath is { Length: > 0 }
                ? [(svg.SourcePath, svg.SvgBytes)]
                : [];
        /// <summary>
        /// Uses the shared writer: the source name always, and preserveAspectRatio only when false,
        /// because true is the default that LiesQuelle assumes.
        /// </summary>
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => SchreibeQuelle(writer, obj);
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => LiesQuelle(node, obj);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // If the named resource cannot be loaded, the art returns null without a report entry
            // of its own; the label only names the kind of resource for LadeRessource.
            if (kontext.LadeRessource(dto.Source, "SVG-Grafik") is not { } svgBytes)
                return null;
            // Source path and aspect setting are put back on the frame, so saving it again writes
            // the same name and setting.
            try { return new SvgFrame(svgBytes) { SourcePath = dto.Source, PreserveAspectRatio = dto.PreserveAspectRatio }; }
            catch (ArgumentException ex)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die SVG-Ressource '{dto.Source}' liess sich nicht als Grafik lesen: {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Checks the "source" reference against the context; the art name and example path feed
        /// the report message.
        /// </summary>
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
            => KdocValidator.ValidateResourceReference(kontext.Report, kontext.Part, kontext.Path, obj.Source, kontext.Context, "source", "Ein SVG-Rahmen", "resources/plan.svg");
    }

    /// <summary>Die fremde Zeichnung in Windows-Bildmetadatei-Form, EMF (<see cref="MetafileFrame"/>) oder WMF, als eigene Datei neben dem JSON.</summary>
    private sealed class MetadateiArt : KdocObjektart
    {
        public override string Name => "metafile";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is MetafileFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            MetafileFrame frame = (MetafileFrame)quelle;
            // Same rule as for SVG: the metafile bytes are saved under SourcePath, so a frame
            // without one is rejected with an error and false.
            if (string.IsNullOrEmpty(frame.SourcePath))
            {
                kontext.Report.Error(kontext.Part, kontext.Path, "Dieser Metadatei-Rahmen hat keinen SourcePath. Die EMF-/WMF-Datei liegt als eigene Datei daneben und wird im JSON beim Namen genannt; ohne Namen laesst sie sich nicht speichern. Setze z. B. SourcePath = \"resources/plan.emf\".");
                return false;
            }
            // Name und Platzierungseinstellung: wie bei jeder zum Abschreiben gehaltenen Quelle.
            dto.Source = frame.SourcePath;
            dto.PreserveAspectRatio = frame.PreserveAspectRatio;
            return true;
        }
        /// <summary>
        /// Hands out the raw EMF or WMF bytes under SourcePath, guarded by the same non-empty test
        /// as AusLayout.
        /// </summary>
        public override IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle)
            => quelle is MetafileFrame frame && frame.SourcePath is { Length: > 0 }
                ? [(frame.SourcePath, frame.MetafileBytes)]
                : [];
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => SchreibeQuelle(writer, obj);
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => LiesQuelle(node, obj);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // A resource that fails to load ends the rebuild with null.
            if (kontext.LadeRessource(dto.Source, "Metadatei") is not { } bytes)
                return null;
            // An ArgumentException from reading the bytes is reported with the resource name and
            // yields null.
            try { return new MetafileFrame(bytes) { SourcePath = dto.Source, PreserveAspectRatio = dto.PreserveAspectRatio }; }
            catch (ArgumentException ex)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die Metadatei-Ressource '{dto.Source}' liess sich nicht als Zeichnung lesen: {ex.Message}");
                return null;
            }
        }
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
            => KdocValidator.ValidateResourceReference(kontext.Report, kontext.Part, kontext.Path, obj.Source, kontext.Context, "source", "Ein Metadatei-Rahmen", "resources/plan.emf");
    }

    /// <summary>Die PostScript-/EPS-Grafik (<see cref="EpsFrame"/>) als eigene Datei neben dem JSON; die Vorlage schreibt sie wie ein Bild.</summary>
    private sealed class EpsArt : KdocObjektart
    {
        public override string Name => "eps";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is EpsFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            EpsFrame eps = (EpsFrame)quelle;
            // The PostScript text is saved under SourcePath, so a frame without one is rejected
            // with an error and false.
            if (string.IsNullOrEmpty(eps.SourcePath))
            {
                kontext.Report.Error(kontext.Part, kontext.Path, "Diese EPS-/PostScript-Grafik hat keinen SourcePath. Der PostScript-Quelltext liegt als eigene Datei daneben und wird im JSON beim Namen genannt; ohne Namen laesst er sich nicht speichern. Setze z. B. SourcePath = \"resources/grafik.eps\".");
                return false;
            }
            dto.Source = eps.SourcePath;
            dto.PreserveAspectRatio = eps.PreserveAspectRatio;
            return true;
        }
        /// <summary>
        /// The PostScript is held as text and is turned into bytes with Latin-1, which maps each
        /// character from U+0000 to U+00FF to one byte of the same value; ZuLayout decodes with
        /// Latin-1 again.
        /// </summary>
        public override IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle)
            => quelle is EpsFrame eps && eps.SourcePath is { Length: > 0 }
                ? [(eps.SourcePath, (ReadOnlyMemory<byte>)Encoding.Latin1.GetBytes(eps.PostScript))]
                : [];
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => SchreibeQuelle(writer, obj);
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => LiesQuelle(node, obj);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            if (kontext.LadeRessource(dto.Source, "EPS-Grafik") is not { } psBytes)
                return null;
            // The Latin-1 decode is the inverse of the encode in Ressourcen: byte 0xE4 becomes 'ä'
            // here and goes back to 0xE4 on the next save.
            try { return new EpsFrame(Encoding.Latin1.GetString(psBytes.Span)) { SourcePath = dto.Source, PreserveAspectRatio = dto.PreserveAspectRatio }; }
            catch (ArgumentException ex)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die EPS-Ressource '{dto.Source}' liess sich nicht als Grafik lesen: {ex.Message}");
                return null;
            }
        }
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
            => KdocValidator.ValidateResourceReference(kontext.Report, kontext.Part, kontext.Path, obj.Source, kontext.Context, "source", "Eine EPS-Grafik", "resources/grafik.eps");
    }

    /// <summary>Die fremde PDF-Seite (<see cref="PdfPageFrame"/>) als eigene Datei neben dem JSON; die Vorlage liest und platziert sie wie die SVG-Grafik, mit Seitenindex und -feld.</summary>
    private sealed class PdfSeiteArt : KdocObjektart
    {
        public override string Name
            => "pdfPage";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is PdfPageFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            PdfPageFrame page = (PdfPageFrame)quelle;
            if (string.IsNullOrEmpty(page.SourcePath))
            {
                kontext.Report.Error(kontext.Part, kontext.Path, "Diese platzierte Fremdseite hat keinen SourcePath. Das Quell-PDF liegt als eigene Datei daneben und wird im JSON beim Namen genannt; ohne Namen laesst es sich nicht speichern. Setze z. B. SourcePath = \"resources/briefbogen.pdf\".");
                return false;
            }
            // Besides the file name, the page index and the page box are kept so the same page
            // region is placed again.
            dto.Source = page.SourcePath;
            dto.PageIndex = page.PageIndex;
            dto.PageBox = page.Box;
            dto.PreserveAspectRatio = page.PreserveAspectRatio;
            return true;
        }
        public override IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle)
            => quelle is PdfPageFrame page && page.SourcePath is { Length: > 0 }
                ? [(page.SourcePath, page.PdfBytes)]
                : [];
        /// <summary>
        /// Values at their defaults are left out: pageIndex 0, the Media box and
        /// preserveAspectRatio true. Lies assumes the same defaults, so the round trip is
        /// unchanged; any other box is written under its enum name.
        /// </summary>
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
        {
            writer.WriteString("source", obj.Source ?? string.Empty);
            if (obj.PageIndex != 0)
                writer.WriteNumber("pageIndex", obj.PageIndex);
            if (obj.PageBox != PdfPageBox.Media)
                writer.WriteString("pageBox", obj.PageBox.ToString());
            if (!obj.PreserveAspectRatio)
                writer.WriteBoolean("preserveAspectRatio", false);
        }
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
        {
            // The defaults here must match the omissions in Schreibe, or a value left out on
            // writing would come back different.
            obj.Source = node.String("source");
            obj.PageIndex = node.Integer("pageIndex", 0);
            obj.PageBox = node.Enum("pageBox", PdfPageBox.Media);
            obj.PreserveAspectRatio = node.Boolean("preserveAspectRatio", true);
        }
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // Without the source PDF no page can be placed, so a failed load returns null.
            if (kontext.LadeRessource(dto.Source, "Fremdseite") is not { } pdfBytes)
                return null;
            // The page index and box go to the constructor unchanged; an index the PDF does not
            // have shows up as a reported ArgumentException.
            try { return new PdfPageFrame(pdfBytes, dto.PageIndex, dto.PageBox) { SourcePath = dto.Source, PreserveAspectRatio = dto.PreserveAspectRatio }; }
            catch (ArgumentException ex)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die Fremdseite '{dto.Source}' liess sich nicht platzieren: {ex.Message}");
                return null;
            }
        }
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
        {
            KdocValidator.ValidateResourceReference(kontext.Report, kontext.Part, kontext.Path, obj.Source, kontext.Context, "source", "Eine platzierte Fremdseite", "resources/briefbogen.pdf");
            // The index is 0-based; a negative value is reported here, while ZuLayout still passes
            // it on as it is.
            if (obj.PageIndex < 0)
                kontext.Report.Error(kontext.Part, kontext.Path + ".pageIndex", "Der Seitenindex ist 0-basiert und darf nicht negativ sein.");
        }
    }

    /// <summary>Ein Verweis auf eine externe PDF-Datei (<see cref="ReferenceXObjectFrame"/>); der Index ist 1-basiert, wie in der Layout-Schicht.</summary>
    private sealed class VerweisArt : KdocObjektart
    {
        public override string Name
            => "reference";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is ReferenceXObjectFrame;
        /// <summary>
        /// No SourcePath test and no Ressourcen here: only the file name and target page are kept,
        /// and the referenced PDF is not stored beside the JSON.
        /// </summary>
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            ReferenceXObjectFrame reference = (ReferenceXObjectFrame)quelle;
            dto.Source = reference.FileName;
            // TargetPage shares the PageIndex field with the foreign-page art, but here it counts
            // from 1.
            dto.PageIndex = reference.TargetPage;
            return true;
        }
        /// <summary>
        /// pageIndex is left out when 0 and Lies reads a missing value as 0.
        /// </summary>
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
        {
            writer.WriteString("source", obj.Source ?? string.Empty);
            if (obj.PageIndex != 0)
                writer.WriteNumber("pageIndex", obj.PageIndex);
        }
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
        {
            obj.Source = node.String("source");
            obj.PageIndex = node.Integer("pageIndex", 0);
        }
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // A null source becomes an empty string, and a page below 1 is raised to 1: a stored
            // 0, a missing value and -3 all land on page 1, while 4 stays 4.
            try { return new ReferenceXObjectFrame(dto.Source ?? string.Empty, dto.PageIndex < 1 ? 1 : dto.PageIndex); }
            catch (ArgumentException ex)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die externe Referenz liess sich nicht setzen: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>Der Swiss QR-Bill-Beleg (<see cref="AlnoTo.Rechnung.QrBill.SwissQrBillFrame"/>).</summary>
    private sealed class QrRechnungArt : KdocObjektart
    {
        public override string Name => "qrBill";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is AlnoTo.Rechnung.QrBill.SwissQrBillFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            AlnoTo.Rechnung.QrBill.SwissQrBillFrame frame = (AlnoTo.Rechnung.QrBill.SwissQrBillFrame)quelle;
            // The bill data and layout options are both converted by the shared helper into the
            // QrBill entry.
            dto.QrBill = KdocFachrahmenUmwandlung.ToQrBill(frame.Bill, frame.LayoutOptions);
            return true;
        }
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => KdocFachrahmenJson.WriteQrBill(writer, obj.QrBill ?? new());
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => obj.QrBill = KdocFachrahmenJson.ReadQrBill(node);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // A missing QrBill entry becomes an empty default object, so the rebuild still runs
            // and any fault surfaces as a caught exception.
            KdocQrBill material = dto.QrBill ?? new();
            // Layout options are rebuilt from the three stored settings; argument and QR-bill
            // errors are reported and yield null.
            try
            { return new AlnoTo.Rechnung.QrBill.SwissQrBillFrame(KdocFachrahmenUmwandlung.FromQrBill(material), new()
                {
                Language = material.Language,
                DrawSeparationLines = material.DrawSeparationLines,
                DrawScissors = material.DrawScissors
                }); }
            catch (Exception ex) when (ex is ArgumentException or AlnoTo.Barcode.SwissQrBillException)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Der Zahlungsdatensatz liess sich nicht setzen: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>Die LaTeX-Formel (<see cref="FormulaFrame"/>); die Mathe-Schrift zieht ueber den Ressourcen-Kanal im Archiv mit.</summary>
    private sealed class FormelArt : KdocObjektart
    {
        public override string Name
            => "formula";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is FormulaFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            FormulaFrame frame = (FormulaFrame)quelle;
            // The font program is stored under MathFontPath, so a formula without one is rejected
            // with an error and false.
            if (string.IsNullOrEmpty(frame.MathFontPath))
            {
                kontext.Report.Error(kontext.Part, kontext.Path, "Dieser Formel-Rahmen hat keinen MathFontPath. Eine Formel laesst sich ohne ihre Mathe-Schrift nicht wieder setzen — welche Glyphe ein Bruchstrich ist, steht nur in dieser Datei. Sie liegt deshalb wie ein Bild daneben. Setze z. B. MathFontPath = \"resources/math.otf\".");
                return false;
            }
            // Everything except the font bytes goes into the JSON entry; the font program leaves
            // through Ressourcen under the name kept in MathFont.
            dto.Formula = new()
            {
                Latex = frame.Formula.Latex,
                MathFont = frame.MathFontPath,
                SizePt = frame.Formula.Options.SizePt,
                Display = frame.Formula.Options.Display,
                Color = frame.Formula.Options.Color,
                Alignment = frame.Alignment
            };
            return true;
        }
        /// <summary>
        /// Hands out the math font program under MathFontPath, guarded by the same non-empty test
        /// as AusLayout.
        /// </summary>
        public override IEnumerable<(string Name, ReadOnlyMemory<byte> Bytes)> Ressourcen(LayoutObject quelle)
            => quelle is FormulaFrame frame && frame.MathFontPath is { Length: > 0 }
                ? [(frame.MathFontPath, frame.Formula.Options.MathFontProgram)]
                : [];
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => KdocFachrahmenJson.WriteFormula(writer, obj.Formula ?? new());
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => obj.Formula = KdocFachrahmenJson.ReadFormula(node);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // A missing Formula entry becomes an empty default; the font load below then fails or
            // the frame constructor throws.
            KdocFormula material = dto.Formula ?? new();
            // The font is loaded first, because FormulaOptions needs the program; without it no
            // formula is built.
            if (kontext.LadeRessource(material.MathFont, "Mathe-Schrift") is not { } mathProgram)
                return null;
            try
            { return new FormulaFrame(material.Latex, new AlnoTo.Layout.Formel.FormulaOptions(mathProgram, material.SizePt, material.Display, material.Color))
                {
                MathFontPath = material.MathFont,
                Alignment = material.Alignment
                }; }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
            {
                kontext.Report.Error(kontext.Part, kontext.Where, $"Die Formel liess sich nicht setzen: {ex.Message}");
                return null;
            }
        }
        public override void Pruefe(KdocObject obj, KdocPruefKontext kontext)
        {
            // Three separate checks, each adding its own error: the font reference, a non-blank
            // LaTeX source, and a finite positive size.
            KdocValidator.ValidateResourceReference(kontext.Report, kontext.Part, kontext.Path, obj.Formula?.MathFont, kontext.Context, "mathFont", "Eine Formel", "resources/math.otf");
            // A null Formula counts as missing LaTeX as well, so it is reported here.
            if (string.IsNullOrWhiteSpace(obj.Formula?.Latex))
                kontext.Report.Error(kontext.Part, kontext.Path + ".latex", "Eine Formel ohne LaTeX-Quelle hat keinen Inhalt.");
            // The size check only runs when a Formula entry exists; 0, -1, NaN and infinity are
            // reported, 10.5 passes.
            if (obj.Formula is { } formulaProbe && !(double.IsFinite(formulaProbe.SizePt) && formulaProbe.SizePt > 0d))
                kontext.Report.Error(kontext.Part, kontext.Path + ".sizePt", "Die Schriftgroesse einer Formel muss endlich und groesser als 0 sein.");
        }
    }

    /// <summary>
    /// Die TikZ-Zeichnung (<see cref="TikzFrame"/>) als Folge ihrer Operationen; zurueck wird sie in der Groesse des Rahmens gesetzt.
    /// </summary>
    private sealed class TikzArt : KdocObjektart
    {
        public override string Name => "tikz";
        public override bool Erkennt(LayoutObject quelle)
            => quelle is TikzFrame;
        public override bool AusLayout(LayoutObject quelle, KdocObject dto, KdocAusLayout kontext)
        {
            // Each operation is converted one by one; the drawing is kept only as this list, with
            // no file beside the JSON.
            dto.Tikz = ((TikzFrame)quelle).Operations.Select(KdocFachrahmenUmwandlung.ToTikz).ToList();
            return true;
        }
        public override void Schreibe(Utf8JsonWriter writer, KdocObject obj)
            => KdocFachrahmenJson.WriteTikz(writer, obj.Tikz);
        public override void Lies(KdocJson node, KdocObject obj, int tiefe)
            => obj.Tikz = KdocFachrahmenJson.ReadTikz(node);
        public override LayoutObject? ZuLayout(KdocObject dto, KdocZuLayout kontext)
        {
            // The picture size is taken from the dto's width and height, the frame size, not from
            // the stored operations.
            double width = dto.Width;
            double height = dto.Height;
            List<TikzOperation> operations = [];
            // A missing Tikz list gives a drawing with no operations.
            operations.AddRange((dto.Tikz ?? []).Select(KdocFachrahmenUmwandlung.FromTikz));
            return new TikzFrame(new TikzPicture(width, height, operations, []));
        }
    }
}
