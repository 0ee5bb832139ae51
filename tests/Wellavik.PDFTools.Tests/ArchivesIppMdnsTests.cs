/*
 * Tests for archive reading and writing (7z with an encrypted header, split ZIP, TAR, classic
 * StuffIt, CAB chains, gzip header fields, xz with the x86 filter), the IPP print service's job
 * states, DNS message reading and writing, and the Fundgrube store for inputs. The fixed samples
 * are embedded as base64 or hex constants; the other archives are built at run time in temp
 * folders, which finally blocks delete. IPP requests and some responses pass through IppWriter and
 * IppReader, so the wire encoding is tested along with the service.
 */
using System.Net;
using System.Text;
using AlnoTo.Ipp;
using Wellavik.PDFTools.Archives;
using Wellavik.PDFTools.Fundgrube;
using Wellavik.PDFTools.Mdns;
using Wellavik.PDFTools.Printing;

namespace Wellavik.PDFTools.Tests;

public class ArchivesIppMdnsTests
{
    // A 7z written by Debian's 7zip (7zz a -t7z -pgeheim -mhe=on) holding g.txt = "geheimer Inhalt\n": its header is encrypted too.
    private const string KopfVerschluesselt7z =
        "N3q8ryccAAQ7fWi4kAAAAAAAAAAuAAAAAAAAAPRVOHaiEpgs9JCHUOd8GyF/hpT8lzzzTSCKnu2FVbFYmQ2kbSxhRNAkbs4Qoxd/m78IQfLng5mdvdl8Yy9UnEm78zSd7+aUF8w0t9xupWojtG7FUdcHRBP7kJWI3qDJpvF/itshLA8ByxBVaGd/H8SwEOk6UEcSKR7Sz0yuWmnbwwdnBOcnwTXNiSrC2n9clea2KGoXBiABCXAABwsBAAEkBvEHARJTDzf1iu/4A+x3oX0uuqzrgBQMYgoB2l/KfAAA";

    [Fact]
    public void SevenZipWithEncryptedHeaderListsAndExtractsWithThePassword()
    {
        // Detection, listing, single extraction and ExtractAll all need the password, because the
        // header is encrypted too.
        byte[] archiv = Convert.FromBase64String(KopfVerschluesselt7z);
        Assert.Equal(ArchiveFormat.SevenZip, ArchiveDetector.Detect(archiv));
        Assert.Equal("g.txt", Assert.Single(ArchiveReader.List(archiv, "g.7z", "geheim")).Name);
        Assert.Equal("geheimer Inhalt\n", Encoding.UTF8.GetString(ArchiveReader.Extract(archiv, "g.txt", "g.7z", "geheim")!));
        var (eintrag, inhalt) = Assert.Single(ArchiveReader.ExtractAll(archiv, "g.7z", "geheim"));
        // 16 bytes is the length of "geheimer Inhalt\n".
        Assert.Equal(16, inhalt.Length);
        // Without the password even listing fails, since the file names sit in the encrypted
        // header.
        Assert.ThrowsAny<Exception>(() => ArchiveReader.List(archiv, "g.7z"));
    }

    [Fact]
    public void SplitZipPartsReadBackAsOneArchive()
    {
        string ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            byte[] zufall = new byte[50_000];
            // A fixed seed keeps the data the same in every run; random bytes hardly compress, so
            // the ZIP stays over 40,000 bytes and splits into three parts of at most 20,000.
            new Random(7).NextBytes(zufall);
            File.WriteAllBytes(Path.Combine(ordner, "zufall.bin"), zufall);
            IReadOnlyList<byte[]> teile = ArchiveWriter.SplitZip(ArchiveWriter.CreateZip(ordner), 20_000);
            Assert.Equal(3, teile.Count);
            // The parts are joined again as one volume set named a.zip.
            ArchiveVolumeSet verbund = ArchiveVolumeSet.FromParts("a.zip", ArchiveVolumeScheme.ZipSplit, teile);
            Assert.Equal(zufall, Assert.Single(ArchiveReader.ExtractAll(verbund)).Inhalt);
        }
        finally
        {
            Directory.Delete(ordner, true);
        }
    }

    [Fact]
    public void EmptyFileInZipIsAnEmptyDeflateStreamAndInTarExtracts()
    {
        string ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(ordner, "leer.txt"), []);
            using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(ArchiveWriter.CreateZip(ordner)));
            // Deflate (method 8) needs at least its final block, even for no content.
            Assert.NotEqual(0, Assert.Single(zip.Entries).CompressedLength);
            // The same empty file packed as TAR extracts to no bytes.
            Assert.Empty(Assert.Single(ArchiveReader.ExtractAll(ArchiveWriter.CreateTar(ordner), "a.tar")).Inhalt);
        }
        finally
        {
            Directory.Delete(ordner, true);
        }
    }

    // A classic StuffIt archive (made for these tests and checked with unar's lsar -t): a.txt stored (method 0),
    // z.txt = the lines 1..300 packed with LZW (method 2).
    private const string StuffItKlassisch =
        "U0lUIQACAAADZXJMYXUBAAAAAAAAAAAABWEudHh0AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFRF"
        + "WFR0dHh0AADQAAAA0AAAAAAAAAAAAAALAAAAAAAAAAsAANlCAAAAAAAA7t5IYWxsbyBXZWx0CgACBXoudHh0AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"
        + "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFRFWFR0dHh0AADQAAAA0AAAAAAAAAAAAAREAAAAAAAAAmQAAO5ZAAAAAAAAdJQxFMhQMEMBDQU1FNhQ"
        + "cEMBDgU5FMSAITFgjIExCsY4GCNhjIUxGsZ4GCOiDIoyAsoYKKOgjIMyEspYKKOhjIcyIs6gOCPgjIEzCs44OCPhjIUzGs54OCMiDYo0AtIYSKMgjYM0EtJY"
        + "SKMhjYc0ItagWCNgjYE1CtY4WCNhjYU1GtZ4WCOiDYo2AtoYaKOgjYM2EtpYaKOhjYc2It6geCPgjYE3Ct44eCPhjYU3Gt54eCMiDoo4AuIYiKMgjoM4EuJY"
        + "iKMhjoc4IuagmCNgjoE5CuY4mCNhjoU5GuZ4mCPiRIoTLcLACEMjDI4wPMIACUMkDJIwjE+saPFiRY0bK3r8WFHkyIrGT0pMuR5jy/UcY64HWXM9yZwSd+a3"
        + "+DO/xqH5eXRUfiItlZ9xT0kUlYIYVaUgR1kpCFJXCpIUlkRjYWjRWRhqtBaGHr2FoUhzYWjcXRLllSJGfaXIUWApglRYiiQlJtFiN1r02I0aTXajR5fdKNJm"
        + "Nxr3mUShIYlRaUhylBqSILWGJEmxSTSblRbdZqVGu1np0W9WijSclSbBgBIMKi0nUHNrwhTdmjRVtyZO2Qm0XUoqeZeSS+GlJBN5Kdl0XkomqbeSSisJ9N5K"
        + "MMm3Ek31rYQTfi2h1JNA/bXkEoAtyTRgSzYZ2JJJCb6k0lQCOfgSTBG+RBOFL+F0YUwolSUQhzG59GFMMokYk00lxmQSijOptJdALc4EE4wz0TTjTDjZWBNK"
        + "jQm0Y00u+ViTTEHWZBORNZl05E0qjSYQkzfB9ORNNEl5E05V5oRSbQJpmZNLXeYkE5g52TRmTjqZqQA=";

    [Fact]
    public void StuffItClassicArchiveListsAndExtractsStoredAndLzwEntries()
    {
        byte[] archiv = Convert.FromBase64String(StuffItKlassisch);
        Assert.Equal(ArchiveFormat.StuffIt, ArchiveDetector.Detect(archiv));
        Assert.Equal(["a.txt", "z.txt"], ArchiveReader.List(archiv, "t.sit").Select(e => e.Name));
        Assert.Equal("Hallo Welt\n", Encoding.ASCII.GetString(ArchiveReader.Extract(archiv, "a.txt", "t.sit")!));
        // The expected text is "1\n" through "300\n".
        string zeilen = string.Concat(Enumerable.Range(1, 300).Select(i => i + "\n"));
        Assert.Equal(zeilen, Encoding.ASCII.GetString(ArchiveReader.Extract(archiv, "z.txt", "t.sit")!));
    }

    [Fact]
    public void CabChainNamesInEachCabinetOnlyTheFilesWhoseBytesItHolds()
    {
        string ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            byte[] zufall = new byte[100_000];
            // 100,000 random bytes at 40,000 bytes per cabinet give three cabinets.
            new Random(3).NextBytes(zufall);
            File.WriteAllBytes(Path.Combine(ordner, "a.bin"), zufall);
            File.WriteAllText(Path.Combine(ordner, "b.txt"), "Ende");
            IReadOnlyList<byte[]> kette = ArchiveWriter.SplitCabFromFolder(ordner, 40_000);
            Assert.Equal(3, kette.Count);
            // cFiles (offset 28): a.bin begins in the first cabinet and runs on; b.txt lies in the last one only.
            Assert.Equal(1, BitConverter.ToUInt16(kette[0], 28));
            Assert.Equal(1, BitConverter.ToUInt16(kette[1], 28));
            Assert.Equal(2, BitConverter.ToUInt16(kette[2], 28));
            ArchiveVolumeSet verbund = ArchiveVolumeSet.FromParts("kette1.cab", ArchiveVolumeScheme.CabChain, kette);
            // a.bin is put back together from all three cabinets.
            Assert.Equal(zufall, ArchiveReader.Extract(verbund, "a.bin"));
            Assert.Equal("Ende", Encoding.ASCII.GetString(ArchiveReader.Extract(verbund, "b.txt")!));
        }
        finally
        {
            Directory.Delete(ordner, true);
        }
    }

    [Fact]
    public void SplitZipEndRecordCountsEveryDirectoryEntryOnTheLastPart()
    {
        string ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Two 30,000-byte random files, split at 20,000 bytes per part.
            byte[] zufall = new byte[30_000];
            new Random(5).NextBytes(zufall);
            File.WriteAllBytes(Path.Combine(ordner, "a.bin"), zufall);
            File.WriteAllBytes(Path.Combine(ordner, "b.bin"), zufall);
            byte[] letzter = ArchiveWriter.SplitZip(ArchiveWriter.CreateZip(ordner), 20_000)[^1];
            // With no ZIP comment the end record is the last 22 bytes; offsets 8 and 10 hold the
            // entry count on this disk and the total count, and both must be 2.
            int eocd = letzter.Length - 22;
            Assert.Equal(2, BitConverter.ToUInt16(letzter, eocd + 8));
            Assert.Equal(2, BitConverter.ToUInt16(letzter, eocd + 10));
        }
        finally
        {
            Directory.Delete(ordner, true);
        }
    }

    [Fact]
    public void GzipNameBehindAnExtraFieldIsListed()
    {
        var gepackt = new MemoryStream();
        // leaveOpen is true, so the MemoryStream can still be read after the gzip stream is
        // disposed and has written its trailer.
        using (var gz = new System.IO.Compression.GZipStream(gepackt, System.IO.Compression.CompressionLevel.Optimal, true))
            gz.Write("Hallo"u8);
        byte[] ohneName = gepackt.ToArray();
        // FEXTRA (4 bytes) and FNAME behind the 10-byte header.
        byte[] gzip = [.. ohneName[..10], 4, 0, 1, 2, 3, 4, .. "a.txt\0"u8, .. ohneName[10..]];
        // The flag byte 0x0C sets FEXTRA (4) and FNAME (8), so the reader has to skip the extra
        // field to find the name.
        gzip[3] = 0x0C;
        Assert.Equal("a.txt", Assert.Single(ArchiveReader.List(gzip, "x.gz")).Name);
    }

    [Fact]
    public void XzWithX86FilterExtracts()
    {
        // Made with Python's lzma (filters x86 and LZMA2): twelve times nop and a call.
        byte[] xz = Convert.FromBase64String("/Td6WFoAAAFpIt42AgEEACEBFgANhjUf4ABHAEZdAEg6Go2UmJHFE00kQ0nNXEXxZl7L5lUAKBJSd3EPCMpU+L27AxjFmlJDVKdSY2l6swu0n7d5PZu69nRQW1+WUEDcoQUX/wAAAACBE/wIAAFeSFMMuXyQQpkNAQAAAAABWVo=");
        // The bytes must match exactly, so the reader has to undo the x86 filter after LZMA2.
        Assert.Equal(Convert.FromHexString("90e8f4dcf2d990e80e17155c90e8d52bbccf90e8abda4e4090e89b369b0990e894ae28ff90e86ea364cd90e8b9dcfe8290e8f35f8bef90e8718044e690e809de075d90e877ee51e8"),
            ArchiveReader.Extract(xz, "k.bin", "k.bin.xz"));
    }

    /// <summary>
    /// Builds a request with request id 1 and the charset, language and printer-uri attributes, and
    /// adds job-id only when given; it is written and read back before use.
    /// </summary>
    private static IppMessage Anfrage(IppOperation operation, int? jobId)
    {
        IppMessage anfrage = new(operation, 1);
        IppAttributeGroup gruppe = anfrage.AddGroup(IppDelimiterTag.OperationAttributes)
            .Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"))
            .Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "en"))
            .Add(IppAttribute.Text(IppValueTag.Uri, "printer-uri", "ipp://localhost/ipp/print"));
        if (jobId is int id) gruppe.Add(IppAttribute.Integer("job-id", id));
        return IppReader.Read(IppWriter.Write(anfrage));
    }

    [Fact]
    public void IppCancelJobLeavesTheJobInStateCanceled()
    {
        IppPrintService dienst = new(new IppPrinterAttributes("test"));
        IppMessage angelegt = dienst.Handle(Anfrage(IppOperation.CreateJob, null));
        // The job-id comes from the CreateJob response's job attributes.
        int jobId = angelegt.Find(IppDelimiterTag.JobAttributes, "job-id")!.AsInteger()!.Value;
        Assert.Equal(IppStatus.Ok, dienst.Handle(Anfrage(IppOperation.CancelJob, jobId)).Status);
        IppMessage antwort = IppReader.Read(IppWriter.Write(dienst.Handle(Anfrage(IppOperation.GetJobAttributes, jobId))));
        // RFC 8011 5.3.7: canceled is 7, aborted 8.
        Assert.Equal(7, antwort.Find(IppDelimiterTag.JobAttributes, "job-state")!.AsInteger());
        // A job id that was never created gives ClientErrorNotFound.
        Assert.Equal(IppStatus.ClientErrorNotFound, dienst.Handle(Anfrage(IppOperation.CancelJob, 99)).Status);
    }

    [Fact]
    public void IppCancelJobCancelsAHeldJob()
    {
        IppPrintService dienst = new(new IppPrinterAttributes("test"));
        int jobId = dienst.Handle(Anfrage(IppOperation.CreateJob, null)).Find(IppDelimiterTag.JobAttributes, "job-id")!.AsInteger()!.Value;
        // The job is held first, so cancelling starts from the held state.
        Assert.Equal(IppStatus.Ok, dienst.Handle(Anfrage(IppOperation.HoldJob, jobId)).Status);

        Assert.Equal(IppStatus.Ok, dienst.Handle(Anfrage(IppOperation.CancelJob, jobId)).Status);
        // The state is read from the queue directly instead of through another request.
        Assert.Equal(IppJobState.Canceled, dienst.Queue.Find(jobId)!.State);
    }

    // A DNS-SD answer written by python3-dnspython: PTR, SRV, TXT in the answers, A and AAAA in the additionals.
    private const string DnspythonAntwort =
        "123484000001000300000002045f697070045f746370056c6f63616c00000c0001c00c000c000100001194000a07647275636b6572c00cc02d002100010000007800100000000521b707647275636b6572c016c02d0010000100001194001609747874766572733d310b6e6f74653d5261756d2032c04900010001000000780004c0000207c049001c000100000078001020010db8000000000000000000000007";

    [Fact]
    public void DnsAnswerFromAnotherToolReadsAndWritesBackToTheSameRecords()
    {
        // The message bytes come from another tool, so the reader is checked against bytes this
        // code did not write.
        DnsMessage gelesen = DnsMessageReader.Read(Convert.FromHexString(DnspythonAntwort));
        Assert.True(gelesen.Header.IsResponse && gelesen.Header.AuthoritativeAnswer);
        Assert.Equal("drucker._ipp._tcp.local", Assert.IsType<DnsPtrData>(gelesen.Answers[0].Data).Target.ToString());
        DnsSrvData srv = Assert.IsType<DnsSrvData>(gelesen.Answers[1].Data);
        Assert.Equal((ushort)8631, srv.Port);
        Assert.Equal((ushort)5, srv.Weight);
        Assert.Equal(["txtvers=1", "note=Raum 2"], Assert.IsType<DnsTxtData>(gelesen.Answers[2].Data).Entries);
        Assert.Equal(IPAddress.Parse("192.0.2.7"), Assert.IsType<DnsAData>(gelesen.Additional[0].Data).Address);
        Assert.Equal(IPAddress.Parse("2001:db8::7"), Assert.IsType<DnsAaaaData>(gelesen.Additional[1].Data).Address);

        // Writes the parsed message and reads it again; the questions, the record headers, the SRV
        // data and the AAAA data must survive the round trip.
        DnsMessage wieder = DnsMessageReader.Read(DnsMessageWriter.Write(gelesen));
        Assert.Equal(gelesen.Questions, wieder.Questions);
        Assert.Equal(gelesen.Answers.Select(r => (r.Name, r.Type, r.Ttl, r.CacheFlush)), wieder.Answers.Select(r => (r.Name, r.Type, r.Ttl, r.CacheFlush)));
        Assert.Equal(srv, wieder.Answers[1].Data);
        Assert.Equal(gelesen.Additional[1].Data, wieder.Additional[1].Data);
    }

    [Fact]
    public void FundgrubeKeepsTheInputOnceAndListsIt()
    {
        string ordner = Path.Combine(Path.GetTempPath(), "fundgrube-" + Guid.NewGuid().ToString("N"));
        try
        {
            FundgrubeAblage ablage = new(new FundgrubeEinstellungen(true, ordner, long.MaxValue, 90));
            byte[] eingabe = Encoding.UTF8.GetBytes("<VisioDocument><Pages><Page");
            FundgrubeBefund befund = new(".vdx", FundgrubeRichtung.Import, "kaputt.vdx", "1",
                [new FundgrubeLuecke("VDX_UNLESBAR", "kein lesbares Visio-XML")]);
            // Storing the same input with the same report twice returns the same id, and only one
            // entry is listed.
            Guid? kennung = ablage.Lege(eingabe, befund);
            Assert.Equal(kennung, ablage.Lege(eingabe, befund));
            FundgrubeFund fund = Assert.Single(ablage.Auflisten());
            Assert.Equal(kennung!.Value.ToString("D"), fund.Kennung);
            // Kopie is a path relative to the store's folder, and the copy keeps the input's
            // bytes.
            Assert.Equal(eingabe, File.ReadAllBytes(Path.Combine(ordner, fund.Kopie!)));
            Assert.Contains("VDX_UNLESBAR", fund.Akte);
            // A report with no gaps stores nothing and returns null.
            Assert.Null(ablage.Lege(eingabe, befund with { Luecken = [] }));
        }
        finally
        {
            // The folder may not exist if nothing was ever stored, hence the check.
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
        }
    }

    [Fact]
    public void FundgrubeKeepsATextInputBesideItsReport()
    {
        string ordner = Path.Combine(Path.GetTempPath(), "fundgrube-" + Guid.NewGuid().ToString("N"));
        try
        {
            FundgrubeAblage ablage = new(new FundgrubeEinstellungen(true, ordner, long.MaxValue, 90));
            // A text input with no final line break; its copy must keep the bytes exactly.
            byte[] eingabe = Encoding.UTF8.GetBytes("Zeile ohne Ende");
            FundgrubeBefund befund = new(".txt", FundgrubeRichtung.Import, "notiz.txt", "1",
                [new FundgrubeLuecke("TXT_UNLESBAR", "kein lesbarer Text")]);
            ablage.Lege(eingabe, befund);
            FundgrubeFund fund = Assert.Single(ablage.Auflisten());
            Assert.Equal(eingabe, File.ReadAllBytes(Path.Combine(ordner, fund.Kopie!)));
        }
        finally
        {
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
        }
    }
}
