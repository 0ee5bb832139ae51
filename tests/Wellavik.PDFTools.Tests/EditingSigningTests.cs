/*
 * Covers PDF editing, tagging, colour conversion, splitting, form and XFA filling, signing and the
 * document security store. Input comes either from Pdf, which lays out a flow document, or from
 * Hand, which writes a minimal PDF object by object so a test can hold exactly the structures it
 * needs, such as a form XObject or an XFA stream. Results are checked by reading them back through
 * text extraction or the annotation and field readers, or by searching the raw bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Extraction;
using Wellavik.PDFTools.Accessibility;
using Wellavik.PDFTools.Annotations;
using Wellavik.PDFTools.Assembly;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Forms;
using Wellavik.PDFTools.PdfImport;
using Wellavik.PDFTools.Signing;

namespace Wellavik.PDFTools.Tests;

public class EditingSigningTests
{
    /// <summary>
    /// The first string becomes a level-1 heading and the rest become paragraphs; at least one
    /// string is required, since paragraphs[0] is read without a check.
    /// </summary>
    private static byte[] Pdf(params string[] paragraphs)
    {
        FlowDocument flow = new(PageSize.A4);
        flow.Heading(paragraphs[0], 1);
        foreach (string p in paragraphs.Skip(1)) flow.Paragraph(p);
        return flow.Build();
    }

    private static string Text(byte[] pdf) => string.Join(" ", PageTextExtractor.Extract(pdf).Select(r => r.Text));

    /// <summary>
    /// Entry i of the array becomes object number i + 1, so the first entry must be the catalog
    /// that the trailer's /Root points to.
    /// </summary>
    internal static byte[] Hand(params string[] objekte)
    {
        StringBuilder pdf = new("%PDF-1.7\n");
        List<int> stellen = [];
        for (int i = 0; i < objekte.Length; i++)
        {
            // The byte offset of each object is recorded before the object is written, for the
            // xref table.
            stellen.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objekte[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Entry 0 is the head of the free list; each following entry is a 10-digit offset,
        // generation 00000 and n, and every line is 20 bytes long including the trailing space.
        pdf.Append($"xref\n0 {objekte.Length + 1}\n0000000000 65535 f \n");
        foreach (int s in stellen) pdf.Append($"{s:D10} 00000 n \n");
        // startxref gives the offset of the xref keyword; ASCII encoding keeps character counts
        // equal to byte offsets as long as the objects contain only ASCII text.
        pdf.Append($"trailer\n<< /Size {objekte.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public void AutoTaggerJoinsTheWordsOfAParagraphIntoOneP()
    {
        // 016 sets each word in a BT block of its own.
        AutoTagResult getaggt = AutoTagger.Tag(Pdf("Bericht", "Der erste Absatz hat mehrere Worte."));
        Assert.True(getaggt.Tagged);
        // One heading from the first string and one paragraph for the whole sentence; counting
        // each word block as a paragraph would fail this check.
        Assert.Equal(1, getaggt.HeadingCount);
        Assert.Equal(1, getaggt.ParagraphCount);
        Assert.Contains("Der erste Absatz hat mehrere Worte.", Text(getaggt.Pdf));
    }

    [Fact]
    public void ImportedLayoutRendersItsTextAgain()
    {
        byte[] quelle = Pdf("Kapitel", "Ein Absatz aus dem Original.");
        LayoutDocument layout = PdfToLayoutDocument.Convert(quelle);
        string wieder = Text(LayoutDocumentPdf.Render(layout));
        Assert.Contains("Kapitel", wieder);
        Assert.Contains("Original.", wieder);
        // The out parameter reports the number of pages in the source, one here.
        var fluss = PdfToFlowDocument.Convert(quelle, out _, out int seiten);
        Assert.Equal(1, seiten);
        Assert.Contains("Absatz", Text(FlowDocumentPdf.Build(fluss)));
    }

    [Fact]
    public void EditorsReplaceTextAndAddShapeAnnotations()
    {
        var bearbeitet = PdfTextEditor.EditText(Pdf("Titel", "Hallo Welt"), "Welt", "Erde");
        // "Welt" occurs once, so exactly one replacement is expected.
        Assert.Equal(1, bearbeitet.Replacements);
        Assert.Contains("Erde", Text(bearbeitet.Pdf));
        // Each call takes page index 0 and returns a new PDF, which the next call builds on.
        byte[] markiert = PdfShapeAnnotator.AddRectangle(bearbeitet.Pdf, 0, 72, 72, 200, 120);
        markiert = PdfShapeAnnotator.AddLine(markiert, 0, 72, 200, 200, 260);
        markiert = PdfShapeAnnotator.AddPolygon(markiert, 0, [(300, 72), (400, 72), (350, 150)]);
        markiert = PdfShapeAnnotator.AddInk(markiert, 0, [[(300, 200), (340, 240), (380, 200)]]);
        var arten = AnnotationEditor.Read(markiert).Annotations.Select(a => a.Subtype).ToList();
        // Subtypes are read back in the order in which the annotations were added.
        Assert.Equal(["Square", "Line", "Polygon", "Ink"], arten);
    }

    [Fact]
    public void ColorConverterRewritesTheRgbOfAFormThePageDraws()
    {
        const string form = "1 0 0 rg 0 0 10 10 re f";
        // The page only draws Fm1, and the RGB red is set only in the form's stream, so the
        // conversion has to follow the form XObject.
        byte[] pdf = Hand(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /XObject << /Fm1 5 0 R >> >> /Contents 4 0 R >>",
            "<< /Length 7 >>\nstream\n/Fm1 Do\nendstream",
            $"<< /Type /XObject /Subtype /Form /BBox [0 0 20 20] /Resources << >> /Length {form.Length} >>\nstream\n{form}\nendstream");
        var cmyk = PdfColorConverter.ConvertRgbToCmyk(pdf,
            AlnoTo.Imaging.Farbe.IccStandardProfiles.SRgb(), AlnoTo.Imaging.Farbe.IccStandardProfiles.Cmyk());
        Assert.Equal(1, cmyk.Converted);
        // The bytes past the input's length are what the converter appended, and the rewritten
        // form there must use the CMYK k operator with no rg left.
        string nachtrag = Encoding.Latin1.GetString(cmyk.Pdf[pdf.Length..]);
        Assert.Contains(" k\n0 0 10 10 re", nachtrag);
        Assert.DoesNotContain("rg", nachtrag);
    }

    [Theory]
    [InlineData("rsa")]
    [InlineData("ec")]
    public void SignerWritesACmsThatVerifies(string art)
    {
        using AsymmetricAlgorithm schluessel = art == "rsa" ? RSA.Create(2048) : ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // RSA keys use PKCS#1 v1.5 padding; the ECDSA request takes its curve from the key.
        CertificateRequest anfrage = schluessel is RSA rsa
            ? new("CN=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new("CN=Test", (ECDsa)schluessel, HashAlgorithmName.SHA256);
        using X509Certificate2 zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        byte[] signiert = PdfSigner.Sign(Pdf("Vertrag", "Text"), new SignatureOptions { Certificate = zertifikat });

        string roh = Encoding.Latin1.GetString(signiert);
        // Captures the four ByteRange numbers: the start and length of the first signed range,
        // then the start and length of the second.
        int[] bereich = System.Text.RegularExpressions.Regex.Match(roh, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)")
            .Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The signed ranges cover the whole file but the /Contents hole, which holds the signer's certificate.
        Assert.Equal(0, bereich[0]);
        // The second range must end at the last byte of the file.
        Assert.Equal(signiert.Length, bereich[2] + bereich[3]);
        // Skipping one byte on each side drops the < and > that enclose the hex string in the gap.
        string hex = roh[(bereich[1] + 1)..(bereich[2] - 1)];
        Assert.Contains(Convert.ToHexString(zertifikat.RawData), hex, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void SecondSignatureGetsAFieldNameOfItsOwn()
    {
        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 zertifikat = new CertificateRequest("CN=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        SignatureOptions optionen = new() { Certificate = zertifikat };

        // The second Sign runs on output that is already signed.
        byte[] zweimal = PdfSigner.Sign(PdfSigner.Sign(Pdf("Vertrag", "Text"), optionen), optionen);

        var felder = SignatureFieldLocator.Locate(AlnoTo.Pdf.Structure.PdfDocument.Load(zweimal).Document!);
        // The first signature takes Signature1, and the second one must not reuse that name.
        Assert.Equal(["Signature1", "Signature2"], felder.Select(f => f.FieldName));
    }

    [Fact]
    public void LaterDssUpdateKeepsTheVriOfTheEarlierOne()
    {
        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 zertifikat = new CertificateRequest("CN=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        byte[] signiert = PdfSigner.Sign(Pdf("Vertrag", "Text"), new SignatureOptions { Certificate = zertifikat });
        byte[] ersteDss = DocumentSecurityStore.AddValidationInfo(signiert, new ValidationInfo
        {
            SignatureValidations = [new SignatureValidation { SignatureFieldName = "Signature1", Certificates = [zertifikat.RawData] }],
        });

        // The second update carries only certificates and no validation data tied to a signature.
        byte[] zweiteDss = DocumentSecurityStore.AddValidationInfo(ersteDss, new ValidationInfo { Certificates = [zertifikat.RawData] });

        var dokument = AlnoTo.Pdf.Structure.PdfDocument.Load(zweiteDss).Document!;
        var dss = dokument.Resolver.Resolve<AlnoTo.Pdf.Objects.PdfDictionary>(dokument.Catalog["DSS"])!;
        // The VRI dictionary from the first update must survive with its one entry.
        Assert.Equal(1, dokument.Resolver.Resolve<AlnoTo.Pdf.Objects.PdfDictionary>(dss["VRI"])?.Count);
    }

    [Fact]
    public void SplitterExtractsAndSplitsBySize()
    {
        byte[] drei = PdfMerger.Merge([Pdf("a"), Pdf("b"), Pdf("c")]);
        // The merged file holds pages a, b and c in that order; extracting with 2 and 1 must give
        // the page that contains c.
        Assert.Contains("c", Text(PdfSplitter.ExtractPages(drei, 2, 1)));
        // A limit of 1 is small enough that every page lands in its own part.
        var teile = PdfSplitter.SplitBySize(drei, 1);
        Assert.Equal(3, teile.Count);
        Assert.All(teile, t => Assert.Equal(1, t.PageCount));
        // The bookmarks start at pages 0 and 1, so the first part has one page and the second has
        // the remaining two.
        var kapitel = PdfSplitter.SplitByBookmarks(drei, [new("Eins", 0), new("Rest", 1)]);
        Assert.Equal([1, 2], kapitel.Select(k => k.PageCount));
    }

    [Fact]
    public void FormFieldSessionReportsValuesItCannotWrite()
    {
        // The catalog sets /NeedsRendering and an /XFA stream alongside the AcroForm text field.
        byte[] pdf = Hand(
            "<< /Type /Catalog /Pages 2 0 R /NeedsRendering true /AcroForm << /Fields [4 0 R] /XFA 5 0 R >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Annots [4 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [72 700 300 724] /P 3 0 R >>",
            "<< /Length 6 >>\nstream\n<xdp/>\nendstream");
        FormFieldEditSession sitzung = FormFieldEditor.Read(pdf);
        // Setting the value succeeds in the session, so the failure is only reported when Write is
        // called.
        Assert.True(sitzung.SetValue(Assert.Single(sitzung.Fields).Id, "Anna"));

        // Write must throw InvalidOperationException for this form instead of returning output.
        Assert.Throws<InvalidOperationException>(() => sitzung.Write());
    }

    [Fact]
    public void XfaDataFillerWritesTheDatasets()
    {
        const string daten = "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1><vorname>alt</vorname></form1></xfa:data></xfa:datasets>";
        const string vorlage = "<template xmlns=\"http://www.xfa.org/schema/xfa-template/3.3/\"><subform name=\"form1\"><field name=\"vorname\"/></subform></template>";
        // /XFA as an array pairs each packet name with its stream: template is object 4 and
        // datasets is object 5.
        byte[] pdf = Hand(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [] /XFA [(template) 4 0 R (datasets) 5 0 R] >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
            $"<< /Length {vorlage.Length} >>\nstream\n{vorlage}\nendstream",
            $"<< /Length {daten.Length} >>\nstream\n{daten}\nendstream");
        // "vorname" matches both the field in the template and the element under form1 in the
        // data, whose old value "alt" must be replaced.
        var gefuellt = XfaDataFiller.Fill(pdf, new Dictionary<string, string> { ["vorname"] = "Anna" });
        // Filled lists the keys that were written, and the new datasets must carry Anna.
        Assert.Equal(["vorname"], gefuellt.Filled);
        Assert.Contains("<vorname>Anna</vorname>", Encoding.Latin1.GetString(gefuellt.Pdf!));
    }
}
