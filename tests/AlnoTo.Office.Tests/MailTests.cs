/*
 * Round-trip tests for the mail formats: MSG over a compound file, MIME and its mapping to and
 * from MAPI properties, compressed RTF, the compound file container itself, and OPC relationships
 * in a zip package. Messages are built with the P, Mail and Anhang helpers of PstTests, imported
 * through using static. The property ids read back here match what Mail and Anhang set: 0x0037
 * subject, 0x1000 body text, 0x0E06 time, 0x3003 recipient address, 0x3707 attachment name and
 * 0x3701 attachment data.
 */
using System.IO.Compression;
using System.Text;
using AlnoTo.Office.Mail;
using AlnoTo.Office.Mail.Mime;
using AlnoTo.Office.Mail.Pst;
using static AlnoTo.Office.Tests.PstTests;

namespace AlnoTo.Office.Tests;

public class MailTests
{
    [Fact]
    public void MsgWriteAndReadKeepPropertiesRecipientsAttachmentsAndMultiValues()
    {
        // Mail's properties plus a named multi-valued string property, addressed by the name
        // "Keywords" in the public strings set, and a multi-valued Long that holds a negative
        // value.
        var mail = new MapiMessage(
            [.. PstTests.Mail("Bericht", new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc)).Properties,
             P(0x9000, MapiTyp.Unicode | MapiTyp.Mehrwertig, new[] { "rot", "grün" }) with { Name = new NamedPropertyName(NamedPropertyName.PsPublicStrings, null, "Keywords") },
             P(0x1234, MapiTyp.Long | MapiTyp.Mehrwertig, new[] { 7, -1 })],
            PstTests.Mail("x", DateTime.UtcNow).Recipients,
            [Anhang("daten.csv", "a;b\n"u8.ToArray())]);
        // Written to MSG bytes and read straight back, so every assert checks the writer and the
        // reader together.
        var gelesen = MsgReader.Read(MsgWriter.Write(mail));
        Assert.Equal("Bericht", PstWert.Text(gelesen.Properties, 0x0037));
        // The UTC time compares equal to a DateTime without kind, since DateTime equality looks
        // only at the ticks.
        Assert.Equal(new DateTime(2026, 12, 18, 12, 0, 0), PstWert.Zeit(gelesen.Properties, 0x0E06));
        Assert.Equal("otto@example.com", PstWert.Text(gelesen.Recipients.Single(), 0x3003));
        Assert.Equal("a;b\n"u8.ToArray(), gelesen.Attachments.Single().Properties.Single(p => p.PropertyId == 0x3701).Value);
        // The named property is found by its name, not by the id 0x9000 it was created with.
        var stichwoerter = gelesen.Properties.Single(p => p.Name?.Name == "Keywords");
        Assert.Equal(new[] { "rot", "grün" }, stichwoerter.Value);
        // The -1 comes back intact, so multi-valued Long values keep their sign.
        Assert.Equal(new[] { 7, -1 }, gelesen.Properties.Single(p => p.PropertyId == 0x1234).Value);
    }

    [Fact]
    public void MsgReaderRefusesAFileThatIsNoCompoundFile()
    {
        // Any exception type is accepted; the test only asks that plain text is refused.
        Assert.ThrowsAny<Exception>(() => MsgReader.Read("Dies ist keine MSG-Datei, sondern Text."u8.ToArray()));
    }

    [Fact]
    public void MimeWriteReadAndMapiRoundTrip()
    {
        // Sender, To list, empty Cc list, subject, plain text, HTML, one attachment, date and
        // message id.
        var entwurf = new MimeEntwurf(new MimeAdresse("Frieda Muster", "frieda@example.com"),
            [new MimeAdresse("Otto", "otto@example.com")], [], "Grüße aus Köln", "Hallo Otto,\nbis bald.", "<p>Hallo</p>",
            [new MimeAnhang("notiz.txt", "text/plain", "Notiz"u8.ToArray(), null)],
            new DateTimeOffset(2026, 12, 18, 12, 0, 0, TimeSpan.Zero), "<1@example.com>");
        var bytes = MimeSchreiber.Schreibe(entwurf);
        // Header text stays 7-bit: the umlauts of the subject are encoded words.
        Assert.All(bytes, b => Assert.True(b < 0x80));
        var teil = MimeLeser.Lies(bytes);
        // Text plus an attachment gives a multipart/mixed top part.
        Assert.StartsWith("multipart/mixed", teil.Medientyp);
        var mapi = MimeMapi.AlsMapi(teil);
        Assert.Equal("Grüße aus Köln", PstWert.Text(mapi.Properties, 0x0037));
        // Line endings are normalised first, so the check doesn't depend on which ones the body
        // carries after MIME.
        Assert.Equal("Hallo Otto,\r\nbis bald.", PstWert.Text(mapi.Properties, 0x1000)?.ReplaceLineEndings("\r\n"));
        Assert.Equal("notiz.txt", PstWert.Text(mapi.Attachments.Single().Properties, 0x3707));
        // Back from MAPI to a draft, closing the circle MIME, MAPI, draft.
        var zurueck = MimeMapi.AusMapi(mapi);
        Assert.Equal("frieda@example.com", zurueck.Absender.Mail);
        Assert.Equal("otto@example.com", zurueck.An.Single().Mail);
        Assert.Equal("Notiz"u8.ToArray(), zurueck.Anhaenge.Single().Daten);
    }

    [Fact]
    public void MimeReaderDecodesQuotedPrintableAndEncodedWordHeaders()
    {
        // Both headers are encoded words, one Base64 and one Q; the body is quoted-printable, and
        // the "=" at the end of the first body line is a soft break that joins it to the next.
        var eml = "From: =?UTF-8?B?RnLDpGRh?= <f@example.com>\r\nSubject: =?ISO-8859-1?Q?Gr=FC=DFe?=\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nK=C3=B6ln ist sch=\r\n=C3=B6n.\r\n"u8.ToArray();
        var mapi = MimeMapi.AlsMapi(MimeLeser.Lies(eml));
        Assert.Equal("Grüße", PstWert.Text(mapi.Properties, 0x0037));
        // Trim drops the CRLF at the end of the body.
        Assert.Equal("Köln ist schön.", PstWert.Text(mapi.Properties, 0x1000)?.Trim());
    }

    [Fact]
    public void CompressedRtfRoundTripsAndGivesItsText()
    {
        // The phrase repeats, so compression has earlier text to refer back to.
        var rtf = Encoding.ASCII.GetBytes("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0 Arial;}}\\f0 Hallo {\\b Welt}, hallo Welt, hallo Welt.\\par}");
        var gepackt = RtfMail.Verpacke(rtf);
        Assert.Equal(rtf, RtfMail.Entpacke(gepackt));
        // TextAus drops the control words and braces but keeps the text inside the bold group.
        Assert.Equal("Hallo Welt, hallo Welt, hallo Welt.", RtfMail.TextAus(rtf).Trim());
    }

    [Fact]
    public void RtfTextLeavesOutEmbeddedHtmlTags()
    {
        // Content of \*\htmltag groups is skipped, so only the visible text is left.
        var rtf = Encoding.ASCII.GetBytes("{\\rtf1\\ansi\\fromhtml1 {\\*\\htmltag <p>}Hallo{\\*\\htmltag </p>}}");
        Assert.Equal("Hallo", RtfMail.TextAus(rtf).Trim());
    }

    [Fact]
    public void CompressedRtfReferencingTheInitialDictionaryDecodes()
    {
        // A fixed compressed stream taken as given; per the test name its back references point
        // into the initial dictionary rather than into its own output.
        var gepackt = Convert.FromHexString("2d0000005a0000004c5a4675b4f7fa7db7000f011f022f20071302807d0afc0c2048074009002057656c0a740aa27d1290");
        Assert.Equal("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil Arial;}}\\pard\\plain\\f0 Hallo Welt\\par}",
            Encoding.ASCII.GetString(RtfMail.Entpacke(gepackt)));
    }

    [Fact]
    public void CompressedRtfWithAShortHeaderOrForeignMagicIsRefused()
    {
        var gepackt = RtfMail.Verpacke("{\\rtf1 Hallo Welt hallo Welt}"u8.ToArray());
        // Ten bytes are too few for the header, and InvalidDataException is required.
        Assert.Throws<InvalidDataException>(() => RtfMail.Entpacke(gepackt[..10]));
        var fremd = gepackt.ToArray();
        // Flipping bits in byte 8 must also be refused with InvalidDataException.
        fremd[8] ^= 0x55;
        Assert.Throws<InvalidDataException>(() => RtfMail.Entpacke(fremd));
    }

    [Fact]
    public void CompoundFileWriteAndRead()
    {
        // 5000 bytes, with values wrapping every 256 through the byte cast.
        var lang = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // A root storage with two streams and a nested storage that holds one more stream.
        var wurzel = VerbundKnoten.Speicher("Root Entry", [
            VerbundKnoten.Strom("Kurz", "kleiner Strom"u8.ToArray()),
            VerbundKnoten.Strom("Lang", lang),
            VerbundKnoten.Speicher("Ordner", [VerbundKnoten.Strom("Innen", "innen"u8.ToArray())])]);
        var bytes = VerbundSchreiber.Bytes(wurzel);
        Assert.True(VerbundDatei.IstVerbunddatei(bytes));
        var datei = VerbundDatei.Oeffne(bytes);
        Assert.Equal("kleiner Strom"u8.ToArray(), datei.Wurzel.Kind("Kurz")!.Daten);
        Assert.Equal(lang, datei.Wurzel.Kind("Lang")!.Daten);
        Assert.Equal("innen"u8.ToArray(), datei.Wurzel.Kind("Ordner")!.Kind("Innen")!.Daten);
        // A zip signature is not taken for a compound file.
        Assert.False(VerbundDatei.IstVerbunddatei("PK\x03\x04"u8));
    }

    [Fact]
    public void OpcRelationshipsOfADocx()
    {
        // The zip is created with leaveOpen true, so the buffer stays usable for reading
        // afterwards.
        var puffer = new MemoryStream();
        using (var zip = new ZipArchive(puffer, ZipArchiveMode.Create, true))
        {
            Schreibe(zip, "_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
            Schreibe(zip, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>");
            // The third relationship has no Id and is expected to be left out of the list.
            Schreibe(zip, "word/_rels/document.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://x/image" Target="../media/bild.png"/><Relationship Id="rId2" Type="http://x/hyperlink" Target="https://example.com/" TargetMode="External"/><Relationship Type="http://x/ohneId" Target="a.xml"/></Relationships>""");
        }
        using var archiv = new ZipArchive(puffer, ZipArchiveMode.Read);
        var haupt = OpcPaket.LiesBeziehungen(archiv, "_rels/.rels").Single();
        // An empty base resolves the target against the package root.
        Assert.Equal("word/document.xml", haupt.AufgeloestIn(""));
        // Part lookup ignores case and a leading slash.
        Assert.NotNull(OpcPaket.FindeTeil(archiv, "/WORD/document.xml"));
        var teil = haupt.AufgeloestIn("");
        var bez = OpcPaket.LiesBeziehungen(archiv, OpcPaket.BeziehungsPfad(teil));
        Assert.Equal(["rId1", "rId2"], bez.Select(b => b.Id));
        // "../media/bild.png" resolved from the folder "word" gives "media/bild.png".
        Assert.Equal("media/bild.png", bez[0].AufgeloestIn(OpcPaket.Verzeichnis(teil)));
        Assert.True(bez[1].Extern);
        // An external target comes back unchanged whatever base is given.
        Assert.Equal("https://example.com/", bez[1].AufgeloestIn("word"));
        Assert.Empty(OpcPaket.LiesBeziehungen(archiv, "fehlt/_rels/x.rels"));
        // Broken XML gives an empty list rather than an exception.
        Assert.Empty(OpcPaket.LiesBeziehungen(new MemoryStream("<Relationships><kaputt"u8.ToArray())));

        static void Schreibe(ZipArchive zip, string name, string text)
        {
            // The entry stream is disposed before the next entry is made; in Create mode
            // ZipArchive allows only one entry open for writing at a time.
            using var s = zip.CreateEntry(name).Open();
            s.Write(Encoding.UTF8.GetBytes(text));
        }
    }
}
