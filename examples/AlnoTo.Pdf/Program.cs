/*
 * Dispatches on the first argument to one job that exercises the PDF library, with exit code 0 on
 * success, 1 when loading fails or an object is not a stream, and 2 for usage errors. Jobs that
 * read a file go through Load, which prints the load status and diagnostics and returns the
 * document or null. The rewrite and encrypt jobs both copy the loaded objects into a fresh store
 * through CopyAll and then write that store either plain or encrypted. The append job leaves the
 * original bytes in place and adds an update after them. The build and image jobs start from an
 * empty store and share BuildSinglePage for the page tree and catalog.
 */
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

// Runs the jobs of AlnoTo.Pdf on files named on the command line.
if (args.Length < 2)
{
    // Every job takes at least a file, so with fewer than two arguments the usage goes to standard
    // error and exit code 2 marks the usage error.
    Console.Error.WriteLine("""
        usage: JOB ARGS...
          load IN.pdf [password]                 load, print status, pages and diagnostics
          rewrite IN.pdf OUT.pdf [password]      write all objects into a new file (decrypted)
          append IN.pdf OUT.pdf TITLE            incremental update: set /Info /Title
          encrypt IN.pdf OUT.pdf USER OWNER ALG  write encrypted (ALG: Aes256, Aes128, Rc4_128)
          decode IN.pdf OBJNUM OUT.bin [pw]      decode one stream through its filters
          content IN.pdf PAGE [password]         parse a page's content stream, list operators and text
          build OUT.pdf TEXT                     build a one-page PDF with the content-stream builder
          image IN.(png|jpg|tif|...) OUT.pdf     embed a raster image on a page
        """);
    return 2;
}

switch (args[0])
{
    case "load":
    {
        // The password is the optional third argument; ElementAtOrDefault yields null when it is
        // missing instead of throwing.
        var doc = Load(args[1], args.ElementAtOrDefault(2));
        if (doc is null) return 1;
        // Page references come back in page order and each is resolved to its dictionary to read
        // the MediaBox; page numbers are printed 1-based.
        var pages = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog);
        Console.WriteLine($"pages: {pages.Count}");
        for (int i = 0; i < pages.Count; i++)
        {
            var page = (PdfDictionary)doc.Resolver.GetObject(pages[i])!;
            var (l, b, r, t) = PageEditing.MediaBox(doc.Resolver, page);
            Console.WriteLine($"page {i + 1}: object {pages[i].Number}, MediaBox [{l} {b} {r} {t}]");
        }
        // The object figure is the highest object number the resolver knows, and the Encrypt entry
        // in the trailer is what marks the file as encrypted.
        Console.WriteLine($"objects: {doc.Resolver.MaxObjectNumber}, encrypted: {doc.Trailer.ContainsKey("Encrypt")}");
        return 0;
    }
    case "rewrite":
    {
        // For this job the password sits in the fourth argument, after the output path.
        var doc = Load(args[1], args.ElementAtOrDefault(3));
        if (doc is null) return 1;
        // CopyAll returns the store together with the Root and optional Info references, and all
        // three are handed to Write.
        var (store, root, info) = CopyAll(doc);
        File.WriteAllBytes(args[2], store.Write(root, info));
        Console.WriteLine($"wrote {args[2]} ({store.Objects.Count} objects)");
        return 0;
    }
    case "append":
    {
        // The raw bytes are kept because the update goes after them instead of replacing them, so
        // the file is read once raw and once through Load.
        var original = File.ReadAllBytes(args[1]);
        var doc = Load(args[1], null);
        if (doc is null) return 1;
        // The new Info dictionary takes the number one above the highest known: if the highest
        // object is 12, it becomes object 13 generation 0.
        int next = doc.Resolver.MaxObjectNumber + 1;
        var infoId = new PdfObjectId(next, 0);
        var info = new PdfDictionary { ["Title"] = new PdfString(PdfText.EncodeString(args[3])) };
        // The update trailer carries over the existing Root and points Info at the new object; it
        // sets no other entries.
        var trailer = new PdfDictionary { ["Root"] = doc.Trailer["Root"]!, ["Info"] = new PdfReference(infoId.Number, 0) };
        // AppendUpdate receives the untouched original bytes, one object update and this trailer,
        // and its result is the whole output file, so the difference printed below is the size of
        // the added section.
        var bytes = IncrementalWriter.AppendUpdate(original, [new IncrementalWriter.PdfUpdate(infoId, info)], trailer);
        File.WriteAllBytes(args[2], bytes);
        Console.WriteLine($"appended {bytes.Length - original.Length} bytes to {args[2]}");
        return 0;
    }
    case "encrypt":
    {
        var doc = Load(args[1], null);
        if (doc is null) return 1;
        // Objects are copied just as for rewrite, so the encrypted output holds the same objects
        // the plain rewrite would.
        var (store, root, info) = CopyAll(doc);
        var encryption = new PdfEncryption
        {
            UserPassword = args[3],
            OwnerPassword = args[4],
            Algorithm = Enum.Parse<PdfEncryptionAlgorithm>(args[5]),
        };
        File.WriteAllBytes(args[2], PdfEncryptedWriter.Write(store, root, info, encryption));
        Console.WriteLine($"wrote {args[2]} ({encryption.Algorithm})");
        return 0;
    }
    case "decode":
    {
        var doc = Load(args[1], args.ElementAtOrDefault(4));
        if (doc is null) return 1;
        // Only generation 0 is looked up, and anything other than a stream, including a missing
        // object, is refused.
        if (doc.Resolver.GetObject(new PdfObjectId(int.Parse(args[2]), 0)) is not PdfStream stream)
        {
            Console.Error.WriteLine("not a stream");
            return 1;
        }
        // The callback turns indirect values into their objects for the decoder, and the filter
        // set and size cap are the ones the document was loaded with.
        var data = PdfStreamDecoder.Decode(stream, v => doc.Resolver.Resolve(v)!, doc.LoadOptions.Filters, doc.LoadOptions.MaxDecodedStreamBytes);
        File.WriteAllBytes(args[3], data);
        // RawData is the stream as stored, so the line compares encoded size against decoded size.
        Console.WriteLine($"decoded {stream.RawData.Length} -> {data.Length} bytes");
        return 0;
    }
    case "content":
    {
        var doc = Load(args[1], args.ElementAtOrDefault(3));
        if (doc is null) return 1;
        var pages = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog);
        // PAGE is 1-based; subtracting one makes it an index into the page list.
        var page = (PdfDictionary)doc.Resolver.GetObject(pages[int.Parse(args[2]) - 1])!;
        // Both limits are 64 shifted left by 20, that is 67,108,864 bytes.
        var bytes = PageEditing.CollectContentBytes(doc.Resolver, page, 64L << 20, 64L << 20);
        var operations = ContentStreamParser.Parse(bytes);
        // GroupBy keeps groups in order of first appearance, so operators are counted in the order
        // they first occur.
        foreach (var group in operations.GroupBy(o => o.Operator))
            Console.WriteLine($"{group.Key}: {group.Count()}");
        // Latin-1 maps each byte to exactly one character, so the shown bytes print one character
        // per byte whatever encoding the font uses.
        foreach (var shown in TextContentWalker.Walk(operations, new FixedWidths()))
            Console.WriteLine($"text at ({shown.X:0.##}, {shown.Y:0.##}) size {shown.FontSize}: {Encoding.Latin1.GetString(shown.Bytes)}");
        return 0;
    }
    case "build":
    {
        var store = new PdfObjectStore();
        // The text uses resource F1 at 24 points from (72, 720), then a red 200 by 50 rectangle is
        // filled at (72, 600); F1 has to match the key in the Font resources built below.
        var content = new ContentStreamBuilder()
            .BeginText().SetFont("F1", 24).MoveText(72, 720).ShowText(args[2]).EndText()
            .SetFillRgb(1, 0, 0).Rectangle(72, 600, 200, 50).Fill()
            .ToBytes();
        var font = store.Add(Standard14FontPdf.BuildFontDict(StandardFont.Helvetica));
        // The content is Flate-compressed, and the empty dictionary is the stream dictionary the
        // encoder starts from.
        var contents = store.Add(FlateEncoder.CompressStream(new PdfDictionary(), content));
        var root = BuildSinglePage(store, contents, new PdfDictionary { ["Font"] = new PdfDictionary { ["F1"] = font } });
        File.WriteAllBytes(args[1], store.Write(root));
        Console.WriteLine($"wrote {args[1]}");
        return 0;
    }
    case "image":
    {
        // Parse picks a concrete image type from the bytes; that type's name is printed at the
        // end.
        var image = RasterImage.Parse(File.ReadAllBytes(args[1]));
        var store = new PdfObjectStore();
        // Embed numbers its objects from 1 and reports the next free number, which seeds the store
        // so later Add calls start after the image's ids.
        var embedded = image.Embed(1);
        foreach (var (id, obj) in embedded.Objects)
            store.AddWithId(id, obj);
        store.SeedNextNumber(embedded.NextObjectNumber);
        var content = new ContentStreamBuilder()
            .SaveState().Transform(image.Width, 0, 0, image.Height, 0, 0).DrawXObject("Im1").RestoreState()
            .ToBytes();
        // Unlike in build, this content stream is stored uncompressed.
        var contents = store.Add(new PdfStream(new PdfDictionary(), content));
        var root = BuildSinglePage(store, contents, new PdfDictionary { ["XObject"] = new PdfDictionary { ["Im1"] = embedded.ImageReference } },
            image.Width, image.Height);
        File.WriteAllBytes(args[2], store.Write(root));
        Console.WriteLine($"wrote {args[2]}: {image.GetType().Name} {image.Width}x{image.Height}");
        return 0;
    }
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}

// Every job that loads prints the status and each diagnostic first; a null document is turned into
// exit code 1 by the callers.
static PdfDocument? Load(string path, string? password)
{
    var result = PdfDocument.Load(File.ReadAllBytes(path), new PdfLoadOptions { Password = password });
    Console.WriteLine($"status: {result.Status}");
    foreach (var d in result.Diagnostics)
        Console.WriteLine($"  {d.Severity} {d.Code}: {d.Message}");
    return result.Document;
}

// Copies every object of the loaded (decrypted) document into a store under its own number; the
// cross-reference and object streams and the Encrypt dictionary stay behind.
static (PdfObjectStore Store, PdfReference Root, PdfReference? Info) CopyAll(PdfDocument doc)
{
    var store = new PdfObjectStore();
    // The Encrypt dictionary's number is noted so it can be skipped; -1 matches no object number,
    // since the loop starts at 1.
    int encrypt = (doc.Trailer["Encrypt"] as PdfReference)?.Id.Number ?? -1;
    for (int n = 1; n <= doc.Resolver.MaxObjectNumber; n++)
    {
        if (n == encrypt) continue;
        var obj = doc.Resolver.GetObject(new PdfObjectId(n, 0));
        // Free or missing numbers are skipped, and every other object keeps its original number,
        // so references inside copied objects stay valid without rewriting.
        if (obj is null or PdfNull) continue;
        if (obj is PdfStream s && s.Dictionary["Type"] is PdfName { Value: "XRef" or "ObjStm" }) continue;
        store.AddWithId(new PdfObjectId(n, 0), obj);
    }
    // Numbering resumes above the highest loaded number, keeping objects added later clear of the
    // copied ones.
    store.SeedNextNumber(doc.Resolver.MaxObjectNumber + 1);
    // Info may be absent or not a reference, in which case as gives null.
    return (store, (PdfReference)doc.Trailer["Root"]!, doc.Trailer["Info"] as PdfReference);
}

// Reserves the Pages node first because the page needs its reference as Parent before the node can
// be filled with Kids pointing back at the page; the catalog comes last, and the 595 by 842 point
// default is A4.
static PdfReference BuildSinglePage(PdfObjectStore store, PdfReference contents, PdfDictionary resources, double width = 595, double height = 842)
{
    var pagesRef = store.Reserve();
    var page = store.Add(new PdfDictionary
    {
        ["Type"] = new PdfName("Page"),
        ["Parent"] = pagesRef,
        ["MediaBox"] = new PdfArray([new PdfInteger(0), new PdfInteger(0), new PdfReal(width), new PdfReal(height)]),
        ["Resources"] = resources,
        ["Contents"] = contents,
    });
    store.Set(pagesRef, new PdfDictionary
    {
        ["Type"] = new PdfName("Pages"),
        ["Kids"] = new PdfArray([page]),
        ["Count"] = new PdfInteger(1),
    });
    return store.Add(new PdfDictionary { ["Type"] = new PdfName("Catalog"), ["Pages"] = pagesRef });
}

// Every glyph counts half an em, enough to place the text events.
sealed class FixedWidths : IGlyphWidthSource
{
    /// <summary>
    /// Width depends only on the byte count: three bytes measure 1.5 em.
    /// </summary>
    public double MeasureWidth(string fontResource, ReadOnlySpan<byte> bytes) => bytes.Length * 0.5;
}
