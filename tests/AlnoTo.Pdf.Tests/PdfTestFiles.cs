/*
 * Shared helpers for the PDF tests. They read files from the data folder, build a minimal one-page
 * document in a PdfObjectStore, load a file while asserting success, and pull out the first page's
 * operations and text. They also produce zlib and PNG bytes. A test typically calls OnePage,
 * writes the store, and reads the result back with LoadOk and FirstPageText.
 */
using System.IO.Compression;
using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Tests;

/// <summary>Builds and reads the small documents the tests work on.</summary>
internal static class PdfTestFiles
{
    /// <summary>
    /// Files are read from a data folder beside AppContext.BaseDirectory, so they must be copied to
    /// the build output.
    /// </summary>
    public static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>One page whose content shows <paramref name="text"/>, with an Info dictionary.</summary>
    public static (PdfObjectStore Store, PdfReference Root, PdfReference Info) OnePage(string text)
    {
        var store = new PdfObjectStore();
        var content = new ContentStreamBuilder().BeginText().SetFont("F1", 12).MoveText(72, 700).ShowText(text).EndText().ToBytes();
        var contents = store.Add(new PdfStream(new PdfDictionary(), content));
        // Pages is reserved before the page exists because the page's Parent must point to it; Set
        // fills it in once the page reference is known, so Reserve, Add and Set must run in this
        // order.
        var pages = store.Reserve();
        var page = store.Add(new PdfDictionary
        {
            ["Type"] = new PdfName("Page"),
            ["Parent"] = pages,
            ["MediaBox"] = new PdfArray([new PdfInteger(0), new PdfInteger(0), new PdfInteger(612), new PdfInteger(792)]),
            ["Contents"] = contents,
        });
        store.Set(pages, new PdfDictionary { ["Type"] = new PdfName("Pages"), ["Kids"] = new PdfArray([page]), ["Count"] = new PdfInteger(1) });
        var root = store.Add(new PdfDictionary { ["Type"] = new PdfName("Catalog"), ["Pages"] = pages });
        var info = store.Add(new PdfDictionary { ["Title"] = new PdfString(Encoding.ASCII.GetBytes("Titel"), false) });
        return (store, root, info);
    }

    public static PdfDocument LoadOk(byte[] pdf, string? password = null)
    {
        // Any other status, Repaired or PasswordRequired included, fails the calling test here.
        var result = PdfDocument.Load(pdf, new PdfLoadOptions { Password = password });
        Assert.Equal(PdfLoadStatus.Success, result.Status);
        return result.Document!;
    }

    /// <summary>The content operations of the first page.</summary>
    public static IReadOnlyList<ContentOperation> FirstPageOperations(PdfDocument doc)
    {
        // Only the first page in page order is used; the content is collected with two 1 MiB
        // limits.
        var pages = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog);
        var page = (PdfDictionary)doc.Resolver.GetObject(pages[0])!;
        return ContentStreamParser.Parse(PageEditing.CollectContentBytes(doc.Resolver, page, 1 << 20, 1 << 20));
    }

    /// <summary>The text of every Tj/TJ/'/" operand string on the first page.</summary>
    public static string FirstPageText(PdfDocument doc)
    {
        // Appends the PdfString operands of every operation, and the strings inside array
        // operands, in order with no separator; Latin-1 maps each byte to one character, so only
        // single-byte text compares equal.
        var sb = new StringBuilder();
        foreach (var op in FirstPageOperations(doc))
        {
            foreach (var operand in op.Operands)
            {
                if (operand is PdfString s)
                    sb.Append(Encoding.Latin1.GetString(s.Bytes.Span));
                else if (operand is PdfArray a)
                    foreach (var item in a.OfType<PdfString>())
                        sb.Append(Encoding.Latin1.GetString(item.Bytes.Span));
            }
        }
        return sb.ToString();
    }

    public static byte[] Zlib(byte[] data)
    {
        // ZLibStream writes the zlib header and Adler-32 trailer that FlateDecode expects; the
        // inner using must close before ToArray so the tail is flushed, and leaveOpen keeps the
        // MemoryStream readable.
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data);
        return ms.ToArray();
    }

    /// <summary>A PNG file (IHDR, one IDAT with filter 0 per row, IEND).</summary>
    public static byte[] Png(int width, int height, byte colorType, byte[] pixels)
    {
        // Channels by PNG colour type: 0 gray, 2 RGB, 4 gray with alpha, 6 RGBA; other types,
        // palette included, throw.
        int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => throw new ArgumentException(null, nameof(colorType)) };
        var raw = new MemoryStream();
        // Each row gets filter byte 0 (none) and then width * channels bytes, so pixels must hold
        // height * width * channels bytes.
        for (int y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            raw.Write(pixels, y * width * channels, width * channels);
        }
        var png = new MemoryStream();
        // Fixed eight-byte PNG signature.
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // Bit depth 8; the compression, filter and interlace bytes stay 0.
        ihdr[8] = 8;
        ihdr[9] = colorType;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", Zlib(raw.ToArray()));
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Writes a chunk as its data length, then type and data, then a CRC over type and data only.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        s.Write(head);
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, an all-ones start and a final
        // inversion, as PNG specifies.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        // The length buffer is reused for the CRC.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(head, ~crc);
        s.Write(head);
    }
}
