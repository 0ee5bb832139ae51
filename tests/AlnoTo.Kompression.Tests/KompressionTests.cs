/*
 * Exercises the archive extractor and the stream decoders, predictors and checksums through their
 * static entry points. ArchivTests builds small zip and tar.gz files in a per-test temporary
 * folder and extracts them under ArchivGrenzen limits. Extraction returns null on success and a
 * non-null result on rejection, and a rejected run must leave no target folder behind.
 * DecoderTests feeds literal byte spans with known decoded forms, passing a byte budget as the
 * last argument to most decoders. It expects InvalidDataException for malformed input or for
 * output beyond that budget.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using AlnoTo.Kompression;

namespace AlnoTo.Kompression.Tests;

public sealed class ArchivTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty folder; Dispose
    /// removes it recursively along with everything extracted into it.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("kompression").FullName;
    /// <summary>
    /// Generous limits for tests that are not about limits; the third test below tightens each of
    /// the three values separately.
    /// </summary>
    private static readonly ArchivGrenzen Grenzen = new(1_000_000, 100, 1_000_000);

    public void Dispose() => Directory.Delete(_ordner, true);

    /// <summary>
    /// Writes the given name/content pairs into a fresh zip at a fixed path in the test folder and
    /// returns that path. Names are taken verbatim, which lets tests plant entries such as
    /// '../boese.txt'.
    /// </summary>
    private string Zip(params (string Name, string Inhalt)[] eintraege)
    {
        string datei = Path.Combine(_ordner, "a.zip");
        using var zip = ZipFile.Open(datei, ZipArchiveMode.Create);
        foreach (var (name, inhalt) in eintraege)
        {
            // Each entry stream must be disposed before the next CreateEntry, because a ZipArchive
            // in Create mode writes one entry at a time. The archive itself is finalized when zip
            // is disposed on return.
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(inhalt);
        }
        return datei;
    }

    [Fact]
    public void EntpacktZipUndTarGz()
    {
        string ziel = Path.Combine(_ordner, "zip");
        // The nested entry shows that subfolders in entry names are created under the target.
        Assert.Null(Archiv.EntpackeZip(Zip(("a.txt", "eins"), ("sub/b.txt", "zwei")), ziel, Grenzen));
        Assert.Equal("zwei", File.ReadAllText(Path.Combine(ziel, "sub", "b.txt")));

        string tgz = Path.Combine(_ordner, "a.tar.gz");
        // The tar writer is disposed before the gzip stream, so the tar end blocks reach the
        // compressed stream before it is closed.
        using (var gz = new GZipStream(File.Create(tgz), CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "c.txt") { DataStream = new MemoryStream("drei"u8.ToArray()) });
        string ziel2 = Path.Combine(_ordner, "tgz");
        Assert.Null(Archiv.EntpackeTarGz(tgz, ziel2, Grenzen));
        Assert.Equal("drei", File.ReadAllText(Path.Combine(ziel2, "c.txt")));
    }

    [Theory]
    [InlineData("../boese.txt")]
    [InlineData("/absolut.txt")]
    [InlineData("a/./b.txt")]
    public void WeistGefaehrlichePfadeAbUndRaeumtAuf(string name)
    {
        string ziel = Path.Combine(_ordner, "ziel");
        // The harmless entry comes first, so a non-null result plus a missing target folder shows
        // that files already written are removed when a later entry is refused.
        Assert.NotNull(Archiv.EntpackeZip(Zip(("gut.txt", "x"), (name, "y")), ziel, Grenzen));
        Assert.False(Directory.Exists(ziel));
        // Checks that the '../' case wrote nothing into the parent of the target.
        Assert.False(File.Exists(Path.Combine(_ordner, "boese.txt")));
    }

    [Fact]
    public void WeistUeberschritteneGrenzenUndVolleZieleAb()
    {
        // Two entries totalling 11 bytes, the larger one 10 bytes.
        string datei = Zip(("a.txt", "0123456789"), ("b.txt", "x"));
        // Only the middle limit is tight here: 1 against two entries. In the next two calls one of
        // the byte limits drops to 5, below both the 10-byte entry and the 11-byte total.
        Assert.NotNull(Archiv.EntpackeZip(datei, Path.Combine(_ordner, "z1"), new ArchivGrenzen(1000, 1, 1000)));
        Assert.NotNull(Archiv.EntpackeZip(datei, Path.Combine(_ordner, "z2"), new ArchivGrenzen(1000, 10, 5)));
        Assert.NotNull(Archiv.EntpackeZip(datei, Path.Combine(_ordner, "z3"), new ArchivGrenzen(5, 10, 1000)));
        // A target that already holds a file must be refused, and the existing file must survive.
        string voll = Directory.CreateDirectory(Path.Combine(_ordner, "voll")).FullName;
        File.WriteAllText(Path.Combine(voll, "da.txt"), "da");
        Assert.NotNull(Archiv.EntpackeZip(datei, voll, Grenzen));
        Assert.True(File.Exists(Path.Combine(voll, "da.txt")));
    }
}

public sealed class DecoderTests
{
    [Fact]
    public void DekodiertAscii85UndAsciiHex()
    {
        // The ASCII85 text is read between its <~ and ~> delimiters; the second call shows that a
        // lone 'z' yields four zero bytes.
        Assert.Equal("Hello World!", Encoding.ASCII.GetString(Ascii85Decoder.Decode("<~87cURD]i,\"Ebo80~>"u8, 100)));
        Assert.Equal(new byte[4], Ascii85Decoder.Decode("z~>"u8, 100));
        // Whitespace between hex digits is skipped and case is ignored. With an odd digit count,
        // as in '7>', the missing low digit counts as 0, giving 0x70.
        Assert.Equal("Hello", Encoding.ASCII.GetString(AsciiHexDecoder.Decode("48 65 6c6c 6F>"u8, 100)));
        Assert.Equal(new byte[] { 0x70 }, AsciiHexDecoder.Decode("7>"u8, 100));
    }

    [Fact]
    public void DekodiertLzwAusDerPdfReferenz()
    {
        byte[] kodiert = [0x80, 0x0B, 0x60, 0x50, 0x22, 0x0C, 0x0C, 0x85, 0x01];
        Assert.Equal("-----A---B", Encoding.ASCII.GetString(LzwDecoder.Decode(kodiert, 100)));
    }

    [Fact]
    public void DekodiertRunLengthUndZlib()
    {
        // Trace: length byte 2 copies the next 3 bytes 'abc'; 0xFD (253) repeats the next byte 257
        // − 253 = 4 times; 128 ends the data, so the trailing 'z' is never emitted.
        byte[] rl = [2, (byte)'a', (byte)'b', (byte)'c', 0xFD, (byte)'x', 128, (byte)'z'];
        Assert.Equal("abcxxxx", Encoding.ASCII.GetString(RunLengthDecoder.Decode(rl, 100)));
        byte[] text = Encoding.ASCII.GetBytes(new string('q', 500));
        // Round trip through the package's own deflate, with a budget exactly equal to the 500
        // output bytes, which must still be accepted.
        Assert.Equal(text, Zlib.Inflate(Zlib.Deflate(text), 500));
    }

    [Fact]
    public void WeistFehlerhafteDatenUndUeberschrittenesBudgetAb()
    {
        // 'a' alone is a one-character final ASCII85 group, which cannot encode a byte.
        Assert.Throws<InvalidDataException>(() => Ascii85Decoder.Decode("ab~>"u8[..1], 100));
        // Each 'z' yields four bytes, so 'zz' needs 8 against a budget of 7.
        Assert.Throws<InvalidDataException>(() => Ascii85Decoder.Decode("zz"u8, 7));
        Assert.Throws<InvalidDataException>(() => AsciiHexDecoder.Decode("4G>"u8, 100));
        // Length byte 5 announces 6 literal bytes, but only 2 follow.
        Assert.Throws<InvalidDataException>(() => RunLengthDecoder.Decode([5, 1, 2], 100));
        // 0x81 (129) asks for 257 − 129 = 128 repeats, beyond the budget of 10.
        Assert.Throws<InvalidDataException>(() => RunLengthDecoder.Decode([0x81, 1], 10));
        // 100 output bytes against a budget of 99: a single byte over must already fail.
        Assert.Throws<InvalidDataException>(() => Zlib.Inflate(Zlib.Deflate(new byte[100]), 99));
        // ThrowsAny because garbage input may surface as a subclass of InvalidDataException.
        Assert.ThrowsAny<InvalidDataException>(() => Zlib.Inflate([1, 2, 3, 4], 100));
    }

    [Fact]
    public void MachtPraediktorenRueckgaengig()
    {
        // PNG: Zeile 1 Sub, Zeile 2 Up, Zeile 3 Average, Zeile 4 Paeth; 2 Spalten, eine Komponente.
        byte[] png = [1, 10, 5, 2, 1, 1, 3, 6, 4, 4, 1, 1];
        // Predictor 12 with two 8-bit columns gives rows of one filter byte plus two data bytes.
        // Sub: 10,5 → 10,15. Up: 1,1 plus 10,15 → 11,16. Average: 6 + (0+11)/2 = 11 and 4 +
        // (11+16)/2 = 17. Paeth picks the byte above both times: 1 + 11 = 12 and 1 + 17 = 18.
        Assert.Equal(new byte[] { 10, 15, 11, 16, 11, 17, 12, 18 }, Predictor.Apply(png, 12, 1, 8, 2));
        // TIFF 2: 8 Bit mit zwei Komponenten, 16 Bit und 4 Bit.
        Assert.Equal(new byte[] { 1, 2, 4, 6 }, Predictor.Apply([1, 2, 3, 4], 2, 2, 8, 2));
        // 16-bit samples are big-endian: 0x01FF + 0x0001 = 0x0200.
        Assert.Equal(new byte[] { 0x01, 0xFF, 0x02, 0x00 }, Predictor.Apply([0x01, 0xFF, 0x00, 0x01], 2, 1, 16, 2));
        // 4-bit samples are summed within the byte: nibbles 3 and 2 become 3 and 3 + 2 = 5, giving
        // 0x35.
        Assert.Equal(new byte[] { 0x35 }, Predictor.Apply([0x32], 2, 1, 4, 2));
        // Predictor 1 returns the very same array instance, not a copy.
        Assert.Same(png, Predictor.Apply(png, 1, 1, 8, 2));
        // With one column each row is two bytes; filter type 7 lies outside the PNG range 0 to 4
        // and must be refused.
        Assert.Throws<InvalidDataException>(() => Predictor.Apply([7, 0], 10, 1, 8, 1));
    }

    [Fact]
    public void BerechnetDiePruefwerteDerStandards()
    {
        byte[] neun = "123456789"u8.ToArray();
        // Each expected value is the standard check value for the ASCII digits 1 to 9.
        Assert.Equal(0xCBF43926u, Crc32.Compute(neun));
        // Start, Update in two pieces and Finish must match the one-shot Compute, so the running
        // state can span buffers.
        Assert.Equal(Crc32.Compute(neun), Crc32.Finish(Crc32.Update(Crc32.Update(Crc32.Start(), neun[..4]), neun[4..])));
        Assert.Equal(0xE3069283u, Crc32C.Compute(neun));
        // Compute also accepts the data split across two spans.
        Assert.Equal(0xE3069283u, Crc32C.Compute(neun[..3], neun[3..]));
        Assert.Equal(0x995DC9BBDF1939FAul, Crc64.Compute(neun));
        Assert.Equal((ushort)0x31C3, Crc16Itu.Compute(neun));
        Assert.Equal((ushort)0xBB3D, Crc16Arc.Compute(neun));
    }
}
