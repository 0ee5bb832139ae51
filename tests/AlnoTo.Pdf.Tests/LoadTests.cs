/*
 * Loads PDF files from the test data folder, along with documents the library writes itself, and
 * checks load status, diagnostics and first-page text. The cases cover xref and object streams,
 * RC4 and AES-256 passwords, repair of a broken startxref and rejection of bytes that are no PDF.
 */
using System.Text;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using static AlnoTo.Pdf.Tests.PdfTestFiles;

namespace AlnoTo.Pdf.Tests;

public class LoadTests
{
    [Fact]
    public void Load_reads_xref_and_object_streams_written_by_qpdf()
    {
        var doc = LoadOk(Data("objstm.pdf"));

        Assert.Equal("Hallo Welt", FirstPageText(doc));
    }

    [Theory]
    [InlineData("rc4.pdf", "user")]
    [InlineData("rc4.pdf", "owner")]
    [InlineData("aes256.pdf", "user")]
    [InlineData("aes256.pdf", "owner")]
    public void Load_decrypts_with_user_or_owner_password(string file, string password)
    {
        var doc = LoadOk(Data(file), password);

        Assert.Equal("Hallo Welt", FirstPageText(doc));
    }

    [Theory]
    [InlineData("rc4.pdf", null)]
    [InlineData("rc4.pdf", "falsch")]
    [InlineData("aes256.pdf", "falsch")]
    public void Load_without_the_password_reports_it_required(string file, string? password)
    {
        // The result carries no document but at least one Error diagnostic, instead of throwing.
        var result = PdfDocument.Load(Data(file), new PdfLoadOptions { Password = password });

        Assert.Equal(PdfLoadStatus.PasswordRequired, result.Status);
        Assert.Null(result.Document);
        Assert.Contains(result.Diagnostics, d => d.Severity == PdfDiagnosticSeverity.Error);
    }

    [Fact]
    public void Load_repairs_a_broken_startxref_by_scanning_objects()
    {
        var (store, root, info) = OnePage("Repariert");
        var pdf = store.Write(root, info);
        // Point startxref at the header: the xref section is then unreadable.
        var text = Encoding.Latin1.GetString(pdf);
        // Trace: at is the first digit of the offset, and end is the newline after it; writing 9
        // padded with spaces to the same width keeps the file length, so every other offset stays
        // valid and only startxref now points near the header.
        int at = text.LastIndexOf("startxref\n", StringComparison.Ordinal) + "startxref\n".Length;
        int end = text.IndexOf('\n', at);
        var broken = Encoding.Latin1.GetBytes(text[..at] + "9".PadLeft(end - at, ' ') + text[end..]);

        var result = PdfDocument.Load(broken);

        // Repaired, not Success, shows the object scan was needed.
        Assert.Equal(PdfLoadStatus.Repaired, result.Status);
        Assert.Equal("Repariert", FirstPageText(result.Document!));
    }

    [Fact]
    public void Load_rejects_bytes_that_are_no_pdf()
    {
        var result = PdfDocument.Load(Encoding.ASCII.GetBytes("kein PDF, nur Text"));

        Assert.Equal(PdfLoadStatus.Corrupt, result.Status);
        Assert.Null(result.Document);
    }

    [Fact]
    public void Resolver_follows_references_into_object_streams()
    {
        var doc = LoadOk(Data("objstm.pdf"));

        // Resolve follows the catalog's Pages reference; Count 1 matches the file's single page.
        var pages = doc.Resolver.Resolve<PdfDictionary>(doc.Catalog["Pages"]!);

        Assert.NotNull(pages);
        Assert.Equal(1, ((PdfInteger)pages!["Count"]!).Value);
    }
}
