using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Forms;

/// <summary>
/// Finds the page an annotation lies on: through the pages' <c>/Annots</c> arrays, else through
/// the annotation's own <c>/P</c> entry.
/// </summary>
public sealed class PageMap
{
    private readonly ObjectResolver _resolver;
    private readonly Dictionary<PdfDictionary, int> _pageByDictionary = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<int, int> _pageByNumber = [];
    private readonly Dictionary<PdfDictionary, int> _annotationPage = new(ReferenceEqualityComparer.Instance);

    private PageMap(ObjectResolver resolver) => _resolver = resolver;

    /// <summary>Walks the page tree of <paramref name="catalog"/> once.</summary>
    public static PageMap Build(ObjectResolver resolver, PdfDictionary catalog)
    {
        var map = new PageMap(resolver);
        var pages = PageEditing.EnumeratePages(resolver, catalog);
        for (var index = 0; index < pages.Count; index++)
        {
            map._pageByNumber[pages[index].Number] = index;
            if (resolver.Resolve(new PdfReference(pages[index])) is not PdfDictionary page)
            {
                continue;
            }
            map._pageByDictionary[page] = index;
            if (resolver.Resolve(page["Annots"]) is not PdfArray annots)
            {
                continue;
            }
            foreach (var entry in annots)
            {
                if (resolver.Resolve(entry) is PdfDictionary annotation)
                {
                    map._annotationPage.TryAdd(annotation, index);
                }
            }
        }
        return map;
    }

    /// <summary>The zero-based page index of the annotation, -1 when it lies on no page.</summary>
    public int IndexOf(PdfDictionary annotation)
    {
        if (_annotationPage.TryGetValue(annotation, out var index))
        {
            return index;
        }
        if (annotation["P"] is PdfReference pageReference && _pageByNumber.TryGetValue(pageReference.Id.Number, out index))
        {
            return index;
        }
        return _resolver.Resolve(annotation["P"]) is PdfDictionary page && _pageByDictionary.TryGetValue(page, out index)
            ? index : -1;
    }
}
