/*
 * Writes documents with PdfObjectStore.Write and IncrementalWriter.AppendUpdate, then loads them
 * back. The cases cover full rewrites of a built document and of a loaded one. They show that an
 * appended update leaves the original bytes untouched while its newer objects take effect, and
 * that a missing root fails. They also show page edits made through PageEditing saved as an
 * update.
 */
using System.Text;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using static AlnoTo.Pdf.Tests.PdfTestFiles;

namespace AlnoTo.Pdf.Tests;

public class WriteTests
{
    [Fact]
    public void Write_then_load_gives_back_page_text_and_info()
    {
        // Parentheses and the backslash must be escaped in the written string and read back as the
        // same bytes.
        var (store, root, info) = OnePage("Hallo (Welt) \\ 1");

        var doc = LoadOk(store.Write(root, info));

        Assert.Equal("Hallo (Welt) \\ 1", FirstPageText(doc));
        var title = doc.Resolver.Resolve<PdfDictionary>(doc.Trailer["Info"]!)!["Title"] as PdfString;
        Assert.Equal("Titel", Encoding.ASCII.GetString(title!.Bytes.Span));
    }

    [Fact]
    public void Write_of_a_loaded_qpdf_file_keeps_its_objects()
    {
        var source = LoadOk(Data("objstm.pdf"));
        var store = new PdfObjectStore();
        // Copies every generation-0 object by number, up to the highest number the resolver knows.
        for (int n = 1; n <= source.Resolver.MaxObjectNumber; n++)
        {
            var obj = source.Resolver.GetObject(new PdfObjectId(n, 0));
            // XRef and ObjStm streams describe where objects sat in the source file, so they are
            // left out of the copy.
            if (obj is null || obj is PdfStream { Dictionary: var d } && d["Type"] is PdfName { Value: "XRef" or "ObjStm" })
                continue;
            store.AddWithId(new PdfObjectId(n, 0), obj);
        }

        var doc = LoadOk(store.Write((PdfReference)source.Trailer["Root"]!));

        Assert.Equal("Hallo Welt", FirstPageText(doc));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AppendUpdate_keeps_the_original_and_adds_a_section(bool qpdfOriginal)
    {
        byte[] original;
        if (qpdfOriginal)
            original = Data("objstm.pdf");
        else
        {
            var (store, root, info) = OnePage("Hallo Welt");
            original = store.Write(root, info);
        }
        var before = LoadOk(original);
        // A number past the highest existing object makes the new Info an added object rather than
        // a replacement.
        var infoId = new PdfObjectId(before.Resolver.MaxObjectNumber + 1, 0);
        var newInfo = new PdfDictionary { ["Title"] = new PdfString(Encoding.ASCII.GetBytes("Neu")) };
        // The trailer gives Root and Info only; the last assertion expects the written trailer to
        // gain a Size above the new number.
        var trailer = new PdfDictionary { ["Root"] = before.Trailer["Root"]!, ["Info"] = new PdfReference(infoId.Number, 0) };

        var updated = IncrementalWriter.AppendUpdate(original, [new IncrementalWriter.PdfUpdate(infoId, newInfo)], trailer);

        // The leading bytes equal the original, so the update is appended without touching it.
        Assert.Equal(original, updated.AsSpan(0, original.Length).ToArray());
        var after = LoadOk(updated);
        Assert.Equal("Hallo Welt", FirstPageText(after));
        var title = after.Resolver.Resolve<PdfDictionary>(after.Trailer["Info"]!)!["Title"] as PdfString;
        Assert.Equal("Neu", Encoding.ASCII.GetString(title!.Bytes.Span));
        Assert.True(((PdfInteger)after.Trailer["Size"]!).Value > infoId.Number);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AppendUpdate_of_a_low_object_keeps_the_higher_objects_of_the_original(bool qpdfOriginal)
    {
        byte[] original;
        if (qpdfOriginal)
            original = Data("objstm.pdf");
        else
        {
            var (store, root, info) = OnePage("Hallo Welt");
            original = store.Write(root, info);
        }
        var before = LoadOk(original);
        var pageId = AlnoTo.Pdf.Pages.PageEditing.EnumeratePages(before.Resolver, before.Catalog)[0];
        // The page is replaced by a copy of itself, so the update rewrites a low object number and
        // nothing else.
        var page = AlnoTo.Pdf.Pages.PageEditing.Copy((PdfDictionary)before.Resolver.GetObject(pageId)!);

        var updated = IncrementalWriter.AppendUpdate(original, [new IncrementalWriter.PdfUpdate(pageId, page)],
            new PdfDictionary { ["Root"] = before.Trailer["Root"]! });

        var after = LoadOk(updated);
        Assert.Equal("Hallo Welt", FirstPageText(after));
        Assert.True(((PdfInteger)after.Trailer["Size"]!).Value >= ((PdfInteger)before.Trailer["Size"]!).Value);
        // Every number up to the old maximum must still resolve to the same type, so the update
        // section must not hide objects above the replaced one.
        for (int n = 1; n <= before.Resolver.MaxObjectNumber; n++)
            Assert.Equal(before.Resolver.GetObject(new PdfObjectId(n, 0))?.GetType(), after.Resolver.GetObject(new PdfObjectId(n, 0))?.GetType());
    }

    [Fact]
    public void Write_rejects_a_store_without_the_root_object()
    {
        var store = new PdfObjectStore();
        store.Add(new PdfDictionary());

        // The store holds one object, and nothing under number 99.
        Assert.Throws<InvalidDataException>(() => store.Write(new PdfReference(99, 0)));
    }
    [Fact]
    public void Page_edited_with_PageEditing_is_saved_as_an_incremental_update()
    {
        var (store, root, info) = OnePage("Alt");
        var original = store.Write(root, info);
        var doc = LoadOk(original);
        var pageId = AlnoTo.Pdf.Pages.PageEditing.EnumeratePages(doc.Resolver, doc.Catalog)[0];
        var page = AlnoTo.Pdf.Pages.PageEditing.Copy((PdfDictionary)doc.Resolver.GetObject(pageId)!);
        // The new content stream takes the first unused number and the annotation the one after
        // it.
        int next = AlnoTo.Pdf.Pages.PageEditing.NextObjectNumber(doc, doc.Resolver);
        var added = new PdfObjectId(next, 0);
        var annot = new PdfObjectId(next + 1, 0);
        // The AltNeu text checked below shows that after this call the page draws its old content
        // and then the new stream.
        AlnoTo.Pdf.Pages.PageEditing.SetContents(doc.Resolver, page, [], [new PdfReference(added.Number, 0)]);
        AlnoTo.Pdf.Pages.PageEditing.AppendAnnotation(doc.Resolver, page, new PdfReference(annot.Number, 0));

        // The edited page keeps its old id, and the two new objects go into the same update
        // section.
        var updated = IncrementalWriter.AppendUpdate(original,
        [
            new IncrementalWriter.PdfUpdate(pageId, page),
            new IncrementalWriter.PdfUpdate(added, new PdfStream(new PdfDictionary(), Encoding.ASCII.GetBytes("BT /F1 12 Tf (Neu) Tj ET"))),
            new IncrementalWriter.PdfUpdate(annot, new PdfDictionary { ["Type"] = new PdfName("Annot"), ["Subtype"] = new PdfName("Text") }),
        ], new PdfDictionary { ["Root"] = doc.Trailer["Root"]! });

        var after = LoadOk(updated);
        Assert.Equal("AltNeu", FirstPageText(after));
        var newPage = (PdfDictionary)after.Resolver.GetObject(pageId)!;
        // Exactly one annotation must be listed after the update.
        Assert.Single(after.Resolver.Resolve<PdfArray>(newPage["Annots"]!)!);
    }
}
