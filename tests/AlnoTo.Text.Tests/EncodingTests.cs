/*
 * Tests plain-text encoding handling: TextEncodingDetector guesses the encoding of raw bytes, and
 * SingleByteCharsets maps bytes to characters for the single-byte kinds. TextEncodingConverter
 * re-encodes bytes and line endings under TextConversionOptions, and TextEncodingBatch applies it
 * to the files of a folder. The converter's result also reports what it detected in the source, so
 * the tests check both the output bytes and that detection.
 */
using System.Text;
using AlnoTo.Text.PlainText;

namespace AlnoTo.Text.Tests;

public class EncodingTests
{
    /// <summary>
    /// Each row gives input bytes, the expected kind, the length of the byte order mark and whether
    /// the data counts as binary. The UTF-32 LE row begins with the same FF FE as UTF-16 LE but
    /// must still give a four-byte mark, and the big-endian row has no mark at all and is told
    /// apart by its zero bytes.
    /// </summary>
    public static TheoryData<byte[], TextEncodingKind, int, bool> Samples => new()
    {
        { [0xEF, 0xBB, 0xBF, (byte)'a'], TextEncodingKind.Utf8, 3, false },
        { [0xFF, 0xFE, (byte)'a', 0], TextEncodingKind.Utf16Le, 2, false },
        { [0xFF, 0xFE, 0, 0, (byte)'a', 0, 0, 0], TextEncodingKind.Utf32Le, 4, false },
        { [0, (byte)'a', 0, (byte)'b', 0, (byte)'c'], TextEncodingKind.Utf16Be, 0, false },
        { Encoding.ASCII.GetBytes("plain text"), TextEncodingKind.Ascii, 0, false },
        { Encoding.UTF8.GetBytes("Grüße"), TextEncodingKind.Utf8, 0, false },
        { Encoding.Latin1.GetBytes("Grüße aus Köln"), TextEncodingKind.Windows1252, 0, false },
        { [0x82, (byte)'b', (byte)'e', (byte)'r'], TextEncodingKind.Cp850, 0, false },
        { [1, 2, 3, 4, (byte)'a', 5, 6, 7], TextEncodingKind.Unknown, 0, true },
    };

    [Theory]
    [MemberData(nameof(Samples))]
    public void DetectorRecognisesMarksWideTextUtf8SingleByteAndBinary(byte[] data, TextEncodingKind kind, int markLength, bool binary)
    {
        var detection = TextEncodingDetector.Detect(data);

        Assert.Equal(kind, detection.Kind);
        Assert.Equal(markLength, detection.ByteOrderMarkLength);
        Assert.Equal(binary, detection.LooksBinary);
    }

    [Theory]
    [InlineData(TextEncodingKind.Windows1252, 1252)]
    [InlineData(TextEncodingKind.Iso8859_1, 28591)]
    [InlineData(TextEncodingKind.Iso8859_15, 28605)]
    [InlineData(TextEncodingKind.Cp850, 850)]
    public void SingleByteTablesMatchTheCodePages(TextEncodingKind kind, int codePage)
    {
        // Registering the code-page provider makes Encoding.GetEncoding accept 850 and the other
        // pages the runtime lacks by default; the registration applies to the whole process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // All 256 byte values, so that each table is compared in full against the runtime's
        // decoding.
        var all = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();

        Assert.Equal(Encoding.GetEncoding(codePage).GetString(all), SingleByteCharsets.DecodeAll(kind, all));
    }

    [Fact]
    public void SingleByteEncodingRoundTripsAndRefusesOtherKinds()
    {
        // € exists in Windows-1252 at 0x80 but not in ISO 8859-1, and a multi-byte kind makes
        // TryEncode throw instead of returning false.
        Assert.True(SingleByteCharsets.TryEncode(TextEncodingKind.Windows1252, '€', out var euro));
        Assert.Equal(0x80, euro);
        Assert.True(SingleByteCharsets.TryEncode(TextEncodingKind.MacRoman, 'é', out var e));
        Assert.Equal('é', SingleByteCharsets.Decode(TextEncodingKind.MacRoman, e));
        Assert.False(SingleByteCharsets.TryEncode(TextEncodingKind.Iso8859_1, '€', out _));
        Assert.False(SingleByteCharsets.IsSingleByte(TextEncodingKind.Utf8));
        Assert.Throws<NotSupportedException>(() => SingleByteCharsets.TryEncode(TextEncodingKind.Utf8, 'a', out _));
    }

    [Fact]
    public void ConverterTurnsWindows1252CrlfIntoUtf8Lf()
    {
        // The Latin-1 bytes of ü, ß and ö are not valid UTF-8, and the detector reports them as
        // Windows-1252.
        var source = Encoding.Latin1.GetBytes("Grüße\r\nKöln\r\n");

        var result = TextEncodingConverter.Convert(source, new TextConversionOptions(TextEncodingKind.Utf8, LineEndings: LineEndingStyle.Lf));

        Assert.True(result.Ok);
        Assert.Equal(TextEncodingKind.Windows1252, result.Source.Kind);
        Assert.Equal(2, result.SourceLineEndings.CrlfCount);
        Assert.Equal("Grüße\nKöln\n", Encoding.UTF8.GetString(result.Data));
        Assert.False(result.Unchanged);
    }

    [Fact]
    public void ConverterReplacesUnrepresentableCharactersAndAddsTheMark()
    {
        var source = Encoding.UTF8.GetBytes("a€b€ c→");

        var latin1 = TextEncodingConverter.Convert(source, new TextConversionOptions(TextEncodingKind.Iso8859_1, Replacement: '_'));
        var utf16 = TextEncodingConverter.Convert(source, new TextConversionOptions(TextEncodingKind.Utf16Be, ByteOrderMark: true));

        Assert.Equal("a_b_ c_", Encoding.Latin1.GetString(latin1.Data));
        // Three characters were replaced, but UnrepresentableCharacters lists € only once.
        Assert.Equal(3, latin1.ReplacedCount);
        Assert.Equal(['€', '→'], latin1.UnrepresentableCharacters);
        // The big-endian mark FE FF comes first, then 'a' in two bytes with the high byte first.
        Assert.Equal([0xFE, 0xFF, 0x00, (byte)'a'], utf16.Data[..4]);
    }

    [Fact]
    public void ConverterRefusesUnknownTargetsEmptyAndBinaryInput()
    {
        byte[] binary = [1, 2, 3, 4, 5, 6];

        Assert.Throws<ArgumentException>(() => TextEncodingConverter.Convert("a"u8, new TextConversionOptions(TextEncodingKind.Unknown)));
        // Empty and binary input do not throw; they come back with Ok false.
        Assert.False(TextEncodingConverter.Convert([], new TextConversionOptions(TextEncodingKind.Utf8)).Ok);
        Assert.False(TextEncodingConverter.Convert(binary, new TextConversionOptions(TextEncodingKind.Utf8)).Ok);
        // Naming the source forces the conversion anyway.
        Assert.True(TextEncodingConverter.Convert(binary, new TextConversionOptions(TextEncodingKind.Utf8, SourceOverride: TextEncodingKind.Ascii)).Ok);
    }

    [Theory]
    [InlineData(" UTF_8 ", TextEncodingKind.Utf8)]
    [InlineData("Windows-1252", TextEncodingKind.Windows1252)]
    [InlineData("latin9", TextEncodingKind.Iso8859_15)]
    [InlineData("dos", TextEncodingKind.Cp850)]
    public void EncodingNamesAreParsed(string name, TextEncodingKind kind)
    {
        // Surrounding spaces, case and an underscore in place of a hyphen are all accepted, as are
        // aliases such as latin9 and dos.
        Assert.True(TextEncodingConverter.TryParseEncoding(name, out var parsed));
        Assert.Equal(kind, parsed);
        Assert.False(TextEncodingConverter.TryParseEncoding("koi8-r", out _));
    }

    [Fact]
    public void BatchConvertsAFolderIntoATargetAndReportsEachFile()
    {
        // A fresh temporary folder, deleted in the finally block even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("alnoto-text-");
        try
        {
            var source = Directory.CreateDirectory(Path.Combine(root.FullName, "in"));
            var target = Path.Combine(root.FullName, "out");
            File.WriteAllBytes(Path.Combine(source.FullName, "latin.txt"), Encoding.Latin1.GetBytes("Köln"));
            File.WriteAllBytes(Path.Combine(source.FullName, "utf8.txt"), Encoding.UTF8.GetBytes("Köln"));
            File.WriteAllBytes(Path.Combine(source.FullName, "data.bin"), [0, 1, 2, 3, 4, 5, 6, 7]);

            var report = TextEncodingBatch.ConvertFolder(source.FullName, new TextConversionOptions(TextEncodingKind.Utf8), targetDirectory: target);

            // latin.txt is converted, utf8.txt is already UTF-8 and counts as unchanged, and
            // data.bin is skipped as binary.
            Assert.Equal((1, 1, 1, 0), (report.Converted, report.Unchanged, report.Skipped, report.Failed));
            Assert.Equal("Köln", File.ReadAllText(Path.Combine(target, "latin.txt")));
            // When a target directory is given, the source file keeps its original bytes.
            Assert.Equal(Encoding.Latin1.GetBytes("Köln"), File.ReadAllBytes(Path.Combine(source.FullName, "latin.txt")));
            // A missing source folder yields a report with a Note instead of an exception.
            Assert.NotNull(TextEncodingBatch.ConvertFolder(Path.Combine(root.FullName, "missing"), new TextConversionOptions(TextEncodingKind.Utf8)).Note);
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }
}
