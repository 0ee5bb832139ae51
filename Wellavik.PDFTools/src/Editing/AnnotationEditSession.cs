/*
 * Wraps one PDF opened for annotation editing: the annotation list is rebuilt from the editor's
 * pages on each read, while the setters look up an annotation by object id, replace one key in its
 * dictionary and mark the object with Touch. Write then serializes the edited document. When no
 * editor was supplied, the annotation list is empty, edits that pass their argument checks return
 * false, and Write hands back a copy of the input bytes. Removal first finds the page that lists
 * the annotation, then hands the page update to AnnotationEditor.
 */
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

public sealed class AnnotationEditSession
{
    /// <summary>
    /// Null when the document could not be opened for editing; Find, Annotations, Remove and Write
    /// all branch on it.
    /// </summary>
    private readonly PdfEditor? _editor;
    /// <summary>
    /// Returned by Write only when there is no editor.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _original;

    internal AnnotationEditSession(
        ReadOnlyMemory<byte> original,
        PdfEditor? editor
    )
    {
        _original = original;
        _editor = editor;
    }

    public bool Ok => _editor is not null;

    /// <summary>
    /// Recomputed on every access, so it reflects edits made earlier in the same session.
    /// </summary>
    public IReadOnlyList<EditableAnnotationInfo> Annotations
    {
        get
        {
            PdfEditor? editor = _editor;
            if (editor is null)
            {
                return Array.Empty<EditableAnnotationInfo>();
            }

            ObjectResolver resolver = editor.Document.Resolver;
            IReadOnlyList<PdfObjectId> pages = editor.PageIds;
            var list = new List<EditableAnnotationInfo>();
            // Page numbers in the result are 1-based (i + 1), in PageIds order.
            for (int i = 0; i < pages.Count; i++)
            {
                PdfDictionary? page =
                    editor.Get(pages[i]) as PdfDictionary;
                if (page is null)
                {
                    continue;
                }

                PdfArray? annots =
                    resolver.Resolve<PdfArray>(page["Annots"]);
                if (annots is null)
                {
                    continue;
                }

                // Only indirect entries are listed, because the edit methods address annotations
                // by object id; inline dictionaries in /Annots are skipped.
                foreach (PdfObject annot in annots)
                {
                    PdfReference? reference = annot as PdfReference;
                    if (reference is null)
                    {
                        continue;
                    }

                    PdfDictionary? dictionary =
                        editor.Get(reference) as PdfDictionary;
                    if (dictionary is not null)
                    {
                        list.Add(Describe(
                            resolver,
                            reference.Id,
                            dictionary,
                            i + 1
                        ));
                    }
                }
            }

            return list;
        }
    }

    public bool SetContents(PdfObjectId id, string text)
    {
        // A null text throws, but an empty string is accepted and stored as an empty string value.
        ArgumentNullException.ThrowIfNull(text);
        PdfDictionary? annotation = Find(id);
        if (annotation is null)
        {
            return false;
        }

        annotation["Contents"] = new PdfString(
            PdfText.EncodeString(text),
            false
        );
        // Find returned a dictionary, so the editor is non-null here; Touch marks the object as
        // modified for the editor.
        _editor!.Touch(id);
        return true;
    }

    public bool SetRect(PdfObjectId id, PdfRectangle rect)
    {
        ArgumentNullException.ThrowIfNull(rect);
        // Validation runs before the lookup, so non-finite values throw even for an unknown id,
        // while a missing annotation only returns false.
        if (!double.IsFinite(rect.Left)
            || !double.IsFinite(rect.Bottom)
            || !double.IsFinite(rect.Right)
            || !double.IsFinite(rect.Top))
        {
            throw new ArgumentException(
                "Die Rechteck-Werte muessen endlich sein.",
                nameof(rect)
            );
        }

        PdfDictionary? annotation = Find(id);
        if (annotation is null)
        {
            return false;
        }

        // Stored exactly as given, in Left, Bottom, Right, Top order; swapped corners are not
        // normalized.
        annotation["Rect"] = new PdfArray
        {
            new PdfReal(rect.Left),
            new PdfReal(rect.Bottom),
            new PdfReal(rect.Right),
            new PdfReal(rect.Top)
        };
        _editor!.Touch(id);
        return true;
    }

    public bool MoveBy(PdfObjectId id, double dx, double dy)
    {
        // Unlike SetColor, non-finite input throws here rather than returning false.
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
        {
            throw new ArgumentException(
                "Die Verschiebung muss endlich sein."
            );
        }

        PdfDictionary? annotation = Find(id);
        // Returns false when the annotation is missing or its /Rect does not resolve to exactly
        // four entries; the editor is dereferenced only after Find has succeeded.
        if (annotation is null
            || _editor!.Document.Resolver.Resolve<PdfArray>(
                annotation["Rect"]
            ) is not { Count: 4 } rect)
        {
            return false;
        }

        ObjectResolver resolver = _editor.Document.Resolver;
        var moved = new PdfArray();
        // Even indices (left, right) get dx and odd indices (bottom, top) get dy: [10, 20, 110,
        // 70] moved by dx 5, dy -3 becomes [15, 17, 115, 67].
        for (int i = 0; i < 4; i++)
        {
            double value = PageEditing.Number(
                resolver.Resolve(rect[i])
            );
            moved.Add(new PdfReal(value + (i % 2 == 0 ? dx : dy)));
        }

        // A new direct array replaces the old value, including when /Rect was an indirect
        // reference.
        annotation["Rect"] = moved;
        _editor.Touch(id);
        return true;
    }

    public bool SetColor(
        PdfObjectId id,
        IReadOnlyList<double> components
    )
    {
        ArgumentNullException.ThrowIfNull(components);
        // Counts of 1, 3 and 4 match the gray, RGB and CMYK forms of an annotation /C array; an
        // empty list, any other count or a non-finite value returns false without touching the
        // document.
        if (components.Count is not (1 or 3 or 4)
            || components.Any(value => !double.IsFinite(value)))
        {
            return false;
        }

        PdfDictionary? annotation = Find(id);
        if (annotation is null)
        {
            return false;
        }

        var color = new PdfArray();
        foreach (double value in components)
        {
            color.Add(new PdfReal(value));
        }

        annotation["C"] = color;
        _editor!.Touch(id);
        return true;
    }

    public bool Remove(PdfObjectId id)
    {
        PdfEditor? editor = _editor;
        if (editor is null)
        {
            return false;
        }

        int pageIndex = FindPageIndex(editor, id);
        // The annotation must appear in some page's /Annots array to be removable, and the first
        // page that lists it is used.
        return pageIndex >= 0
            && AnnotationEditor.Remove(editor, pageIndex, id);
    }

    public byte[] Write()
    {
        PdfEditor? editor = _editor;
        // Without an editor the caller gets a new array copied from the input, never the stored
        // buffer itself.
        return editor?.Save() ?? _original.ToArray();
    }

    /// <summary>
    /// Returns null when there is no editor or the object is not a dictionary; it does not check
    /// that the object is an annotation or that any page lists it.
    /// </summary>
    private PdfDictionary? Find(PdfObjectId id)
    {
        return _editor?.Get(id) as PdfDictionary;
    }

    private static int FindPageIndex(
        PdfEditor editor,
        PdfObjectId id
    )
    {
        // Generation numbers are ignored: a reference with the same object number but another
        // generation still matches.
        ObjectResolver resolver = editor.Document.Resolver;
        IReadOnlyList<PdfObjectId> pages = editor.PageIds;
        for (int i = 0; i < pages.Count; i++)
        {
            PdfDictionary? page =
                editor.Get(pages[i]) as PdfDictionary;
            if (page is null)
            {
                continue;
            }

            PdfArray? annots = resolver.Resolve<PdfArray>(
                page["Annots"]
            );
            if (annots is not null
                && annots.OfType<PdfReference>().Any(
                    annot => annot.Id.Number == id.Number
                ))
            {
                // 0-based index into PageIds, unlike the 1-based page number stored in
                // EditableAnnotationInfo.
                return i;
            }
        }

        return -1;
    }

    private static EditableAnnotationInfo Describe(
        ObjectResolver resolver,
        PdfObjectId id,
        PdfDictionary annotation,
        int page
    )
    {
        // Missing or unreadable keys become null, except Subtype, which falls back to an empty
        // string.
        return new EditableAnnotationInfo(
            id,
            resolver.Resolve<PdfName>(annotation["Subtype"])?.Value ?? "",
            page,
            ReadRectangle(resolver, annotation),
            ReadString(resolver, annotation["Contents"]),
            ReadNumbers(resolver, annotation["C"]),
            ReadString(resolver, annotation["T"]),
            PdfDate.TryParse(
                ReadString(resolver, annotation["M"])
            ),
            PdfDate.TryParse(
                ReadString(resolver, annotation["CreationDate"])
            ),
            ReadNumbers(resolver, annotation["QuadPoints"]),
            ReadNumbers(resolver, annotation["Vertices"])
                ?? ReadNumbers(resolver, annotation["L"]),
            ReadObjectId(annotation["IRT"]),
            ReadString(resolver, annotation["RC"]),
            ReadString(resolver, annotation["State"]),
            ReadString(resolver, annotation["StateModel"])
        );
    }

    /// <summary>
    /// /IRT is not resolved; only a direct reference yields an id, and an inline value gives null.
    /// </summary>
    private static PdfObjectId? ReadObjectId(PdfObject? raw) =>
        raw is PdfReference reference ? reference.Id : null;

    private static PdfRectangle? ReadRectangle(
        ObjectResolver resolver,
        PdfDictionary annotation
    )
    {
        // Requires exactly four entries; shorter or longer arrays give null rather than a partial
        // rectangle.
        if (resolver.Resolve<PdfArray>(annotation["Rect"])
            is not { Count: 4 } rectangle)
        {
            return null;
        }

        var values = new double[4];
        for (int i = 0; i < 4; i++)
        {
            values[i] = PageEditing.Number(
                resolver.Resolve(rectangle[i])
            );
        }

        return new PdfRectangle(
            values[0],
            values[1],
            values[2],
            values[3]
        );
    }

    /// <summary>
    /// Accepts an array of any length, including empty; each element is resolved and then converted
    /// by PageEditing.Number.
    /// </summary>
    private static IReadOnlyList<double>? ReadNumbers(
        ObjectResolver resolver,
        PdfObject? raw
    )
    {
        if (resolver.Resolve(raw) is not PdfArray values)
        {
            return null;
        }

        var result = new double[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            result[i] = PageEditing.Number(
                resolver.Resolve(values[i])
            );
        }

        return result;
    }

    private static string? ReadString(
        ObjectResolver resolver,
        PdfObject? raw
    )
    {
        // Only string objects decode; a name or number under the same key gives null.
        return resolver.Resolve(raw) is PdfString text
            ? PdfText.DecodeString(text.Bytes)
            : null;
    }
}
