/*
 * takes a finished PDF as bytes and, page by page, writes each laid-out page's annotations, then
 * redaction marks, then signature fields into it. every writer takes the whole document and
 * returns a whole document, so the byte array is threaded from one call to the next and each step
 * sees the objects added before it. two dictionaries live for one Apply call across all pages: one
 * maps authoring note ids to predicted object numbers so later notes can reply to earlier ones,
 * the other maps signature field names to the first widget written for them so later widgets with
 * that name become its kids.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Annotations;
using Wellavik.PDFTools.Editing;

namespace Wellavik.PDFTools.Layout;

// writes the overlay data of the laid-out pages (annotations, redaction marks, signature fields) as real PDF objects
// into the finished document. documents without overlays are returned unchanged; entries that cannot be written are
// skipped rather than failing the whole document.
internal static class PageOverlayWriter
{
    // `pdf` = the already merged document; `positionOf` maps a laid-out page index to its page in that document.
    // each overlay is shifted by the page's pasteboard and bleed offsets before it is written.
    public static byte[] Apply(byte[] pdf, IReadOnlyList<LayoutPage> pages, PageBleed defaultBleed,
        PageBleed defaultPasteboard, Func<int, int>? positionOf = null)
    {
        // checked first so a document with no overlay on any page comes back as the very same
        // array, without being loaded or rewritten.
        if (!pages.Any(HasOverlays))
        {
            return pdf;
        }

        var document = pdf;
        // filled only as notes are written, so a reply resolves only to a note that comes earlier
        // in page order or earlier on the same page; a reply to a later or unknown id is written
        // with no reply target.
        var noteIdsByAuthoringId = new Dictionary<string, int>(StringComparer.Ordinal);
        // the produced field ref per shared field name, so sibling pages join with Parent (multi-page single-name acroform contract)
        var fieldIdsByName = new Dictionary<string, PdfObjectId>(StringComparer.Ordinal);
        for (var page = 0; page < pages.Count; page++)
        {
            var laidOut = pages[page];
            if (!HasOverlays(laidOut))
            {
                continue;
            }

            // without a mapping the laid-out index is used directly as the document page index;
            // for signature fields an index outside the document's pages is skipped.
            var docPage = positionOf != null ? positionOf(page) : page;
            var pageOffset = laidOut.Bleed ?? defaultBleed;
            var paper = laidOut.Pasteboard ?? defaultPasteboard;
            // the shift is the sum of both lower-left margins, e.g. a pasteboard Left of 18 and a
            // bleed Left of 9 give dx = 27, so an overlay at x = 100 lands at 127; a page's own
            // bleed or pasteboard replaces the default, it is not added to it.
            var dx = paper.Left + pageOffset.Left;
            var dy = paper.Bottom + pageOffset.Bottom;
            foreach (var note in laidOut.Annotations)
            {
                var replyTo = note.ReplyToId != null
                              && noteIdsByAuthoringId.TryGetValue(note.ReplyToId, out var mapped)
                    ? mapped
                    : (int?)null;
                // read before the write, from the document as it stands; only notes with an id
                // need it, so notes without one skip the extra Load.
                var objectToken = note.Id != null ? PredictNextObjectNumber(document) : null;
                var before = document;
                document = Write(document, docPage, note, dx, dy, replyTo);
                // Write hands back its input array itself on every skip or recoverable failure, so
                // a different reference means the note was written; only then is the id recorded,
                // and a later duplicate id overwrites the earlier mapping.
                if (objectToken.HasValue && before != document)
                {
                    noteIdsByAuthoringId[note.Id!] = objectToken.Value;
                }
            }

            foreach (var survey in laidOut.RedactionMarks)
            {
                document = WriteRedaction(document, docPage, survey, dx, dy);
            }

            foreach (var field in laidOut.SignatureFields)
            {
                document = WriteSignatureField(document, docPage, field, dx, dy, fieldIdsByName);
            }
        }

        return document;
    }

    // the number the NEXT added object will get. used only as a local reply-resolver key, never emitted.
    private static int? PredictNextObjectNumber(byte[] pdf)
    {
        // a document that fails to load yields null, and a note written with that null token is
        // never recorded for replies.
        var loaded = PdfDocument.Load(pdf);
        return loaded.Status == PdfLoadStatus.Success && loaded.Document is { } d
            ? PageEditing.NextObjectNumber(d, d.Resolver)
            : null;
    }

    /// <summary>
    /// a page counts when any one of the three lists is non-empty; Apply uses this both for its
    /// early return and to skip pages.
    /// </summary>
    private static bool HasOverlays(LayoutPage page) =>
        page.Annotations.Count > 0 || page.RedactionMarks.Count > 0 || page.SignatureFields.Count > 0;

    private static byte[] Write(byte[] pdf, int pageIndex, LayoutAnnotation annotation, double dx, double dy,
        int? replyToNumber)
    {
        // corners are normalised and shifted first, so a mark drawn right-to-left, e.g. X0 = 200
        // and X1 = 50, still gives x0 = 50 + dx and x1 = 200 + dx; a NaN or infinite corner drops
        // the whole annotation.
        var x0 = Math.Min(annotation.X0, annotation.X1) + dx;
        var y0 = Math.Min(annotation.Y0, annotation.Y1) + dy;
        var x1 = Math.Max(annotation.X0, annotation.X1) + dx;
        var y1 = Math.Max(annotation.Y0, annotation.Y1) + dy;
        if (!AllFinite(x0, y0, x1, y1))
        {
            return pdf;
        }

        var color = annotation.Color;
        var contents = annotation.Contents;
        var author = annotation.Author;
        var richContent = annotation.RichContent;
        var state = annotation.State;
        var stateModel = annotation.StateModel;
        // text markup uses one rectangle per quad when QuadPoints are given; otherwise the
        // enclosing rectangle of the whole annotation is taken
        var regions = ToRegions(annotation.QuadPoints, dx, dy)
                      ?? [(x0, y0, x1, y1)];
        try
        {
            // notes use only the lower-left corner, free text, shapes and lines use all four
            // normalised corners, markup kinds use the regions, and polygon and polyline need at
            // least one usable vertex pair or are skipped; an unknown kind leaves the document
            // unchanged. author, reply target, rich content and state go to every writer.
            return annotation.Kind switch
            {
                LayoutAnnotationKind.Note => PdfNoteAnnotator.AddNote(pdf, pageIndex, x0, y0, contents ?? string.Empty,
                    new NoteOptions(color, "Note", false, author, 20d, null, null, null, replyToNumber, richContent,
                        state, stateModel)),
                LayoutAnnotationKind.Highlight => PdfTextMarkupAnnotator.AddHighlight(pdf, pageIndex, regions,
                    new TextMarkupOptions(color, contents, author, null, null, null, replyToNumber, richContent, state,
                        stateModel)),
                LayoutAnnotationKind.Underline => PdfTextMarkupAnnotator.AddUnderline(pdf, pageIndex, regions,
                    new TextMarkupOptions(color, contents, author, null, null, null, replyToNumber, richContent, state,
                        stateModel)),
                LayoutAnnotationKind.StrikeOut => PdfTextMarkupAnnotator.AddStrikeOut(pdf, pageIndex, regions,
                    new TextMarkupOptions(color, contents, author, null, null, null, replyToNumber, richContent, state,
                        stateModel)),
                LayoutAnnotationKind.Squiggly => PdfTextMarkupAnnotator.AddSquiggly(pdf, pageIndex, regions,
                    new TextMarkupOptions(color, contents, author, null, null, null, replyToNumber, richContent, state,
                        stateModel)),
                LayoutAnnotationKind.FreeText => PdfFreeTextAnnotator.AddFreeText(pdf, pageIndex, x0, y0, x1, y1,
                    contents ?? string.Empty,
                    new FreeTextOptions(12d, default(StandardFont), color, 0, null, null, 0d, author, null, null, null,
                        replyToNumber, null, null, richContent, state, stateModel)),
                LayoutAnnotationKind.Square => PdfShapeAnnotator.AddRectangle(pdf, pageIndex, x0, y0, x1, y1,
                    new ShapeOptions(color, null, 1d, contents, author, null, null, null, replyToNumber, richContent,
                        state, stateModel)),
                LayoutAnnotationKind.Circle => PdfShapeAnnotator.AddEllipse(pdf, pageIndex, x0, y0, x1, y1,
                    new ShapeOptions(color, null, 1d, contents, author, null, null, null, replyToNumber, richContent,
                        state, stateModel)),
                LayoutAnnotationKind.Line => PdfShapeAnnotator.AddLine(pdf, pageIndex, x0, y0, x1, y1,
                    new ShapeOptions(color, null, 1d, contents, author, null, null, null, replyToNumber, richContent,
                        state, stateModel), LineEnding.None, LineEnding.None, null),
                LayoutAnnotationKind.Polygon => ToVertices(annotation.Vertices, dx, dy) is { Count: > 0 } polygon
                    ? PdfShapeAnnotator.AddPolygon(pdf, pageIndex, polygon,
                        new ShapeOptions(color, null, 1d, contents, author, null, null, null, replyToNumber,
                            richContent, state, stateModel), null)
                    : pdf,
                LayoutAnnotationKind.PolyLine => ToVertices(annotation.Vertices, dx, dy) is { Count: > 0 } polyline
                    ? PdfShapeAnnotator.AddPolyLine(pdf, pageIndex, polyline,
                        new ShapeOptions(color, null, 1d, contents, author, null, null, null, replyToNumber,
                            richContent, state, stateModel), null)
                    : pdf,
                _ => pdf,
            };
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // a recoverable failure skips only this annotation; any other exception type
            // propagates and ends the whole Apply.
            return pdf;
        }
    }

    // folds the QuadPoints into one (x0,y0,x1,y1) rectangle per quad, shifted into the
    // placed document; null when there are none, or when one is malformed/has a NaN co-ordinate.
    private static IReadOnlyList<(double, double, double, double)>? ToRegions(IReadOnlyList<double>? quadPoints,
        double dx, double dy)
    {
        // the list must hold whole quads of eight numbers; e.g. twelve numbers fail this test and
        // the caller falls back to the annotation's enclosing rectangle.
        if (quadPoints == null || quadPoints.Count <= 0 || quadPoints.Count % 8 != 0)
        {
            return null;
        }

        var regions = new List<(double, double, double, double)>(quadPoints.Count / 8);
        for (var i = 0; i < quadPoints.Count; i += 8)
        {
            // the four corners are read as x,y pairs at offsets 0,2,4,6 and 1,3,5,7 and reduced to
            // their bounding box, so the corner order inside a quad does not matter.
            double[] xs = [quadPoints[i], quadPoints[i + 2], quadPoints[i + 4], quadPoints[i + 6]];
            double[] ys = [quadPoints[i + 1], quadPoints[i + 3], quadPoints[i + 5], quadPoints[i + 7]];
            // one non-finite value discards every quad, not just its own, because the method
            // returns null outright.
            if (xs.Any(v => !double.IsFinite(v)) || ys.Any(v => !double.IsFinite(v)))
            {
                return null;
            }

            // e.g. the quad 10,20, 110,20, 10,5, 110,5 with dx = dy = 0 gives the region (10, 5,
            // 110, 20).
            regions.Add((xs.Min() + dx, ys.Min() + dy, xs.Max() + dx, ys.Max() + dy));
        }

        return regions;
    }

    // shifts a flat x,y polyline from a page's content space into the placed document
    // that drew it; null when there is no usable geometry, or when a co-ordinate is non-finite.
    private static IReadOnlyList<(double X, double Y)>? ToVertices(IReadOnlyList<double>? vertices, double dx, double dy)
    {
        // an empty list or an odd count gives null, which makes the polygon and polyline cases
        // leave the document unchanged; e.g. [0,0, 10,0, 10,10] gives three points.
        if (vertices == null || vertices.Count <= 0 || vertices.Count % 2 != 0)
        {
            return null;
        }

        var list = new List<(double, double)>(vertices.Count / 2);
        for (var i = 0; i < vertices.Count; i += 2)
        {
            // as with quads, one bad co-ordinate rejects the whole list rather than dropping a
            // single point.
            if (!double.IsFinite(vertices[i]) || !double.IsFinite(vertices[i + 1]))
            {
                return null;
            }

            list.Add((vertices[i] + dx, vertices[i + 1] + dy));
        }

        return list;
    }

    private static byte[] WriteRedaction(byte[] pdf, int pageIndex, LayoutRedactionMark mark, double dx, double dy)
    {
        // same normalisation and finiteness check as annotations; the redaction is written as one
        // rectangle that carries only the mark's fill colour.
        var x0 = Math.Min(mark.X0, mark.X1) + dx;
        var y0 = Math.Min(mark.Y0, mark.Y1) + dy;
        var x1 = Math.Max(mark.X0, mark.X1) + dx;
        var y1 = Math.Max(mark.Y0, mark.Y1) + dy;
        if (!AllFinite(x0, y0, x1, y1))
        {
            return pdf;
        }

        try
        {
            return PdfRedactAnnotator.AddRedactMarkup(pdf, pageIndex, [(x0, y0, x1, y1)],
                new RedactOptions(null, mark.FillColor, null, null, null, null, null, null, null));
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return pdf;
        }
    }

    private static byte[] WriteSignatureField(byte[] pdf, int pageIndex, LayoutSignatureField field, double dx,
        double dy, Dictionary<string, AlnoTo.Pdf.Objects.PdfObjectId> fieldIdsByName)
    {
        var x0 = Math.Min(field.X0, field.X1) + dx;
        var y0 = Math.Min(field.Y0, field.Y1) + dy;
        var x1 = Math.Max(field.X0, field.X1) + dx;
        var y1 = Math.Max(field.Y0, field.Y1) + dy;
        // a field without a name is skipped, since the name is the key that joins widgets across
        // pages.
        if (!AllFinite(x0, y0, x1, y1) || string.IsNullOrEmpty(field.FieldName))
        {
            return pdf;
        }

        try
        {
            // the signature field is built by hand on an editor rather than through an annotator,
            // and every early return below hands back the input array untouched.
            var editor = PdfEditor.TryOpen(pdf);
            if (editor == null)
            {
                return pdf;
            }

            var pageIds = editor.PageIds;
            if (pageIndex < 0 || pageIndex >= pageIds.Count)
            {
                return pdf;
            }

            var pageId = pageIds[pageIndex];
            if (editor.Get(pageId) is not AlnoTo.Pdf.Objects.PdfDictionary pageDictionary)
            {
                return pdf;
            }

            // the widget points back to its page through P and carries the shifted, normalised
            // rectangle; field-level keys are added below depending on whether its name has been
            // seen in this Apply call.
            var widget = new AlnoTo.Pdf.Objects.PdfDictionary
            {
                ["Type"] = new AlnoTo.Pdf.Objects.PdfName("Annot"),
                ["Subtype"] = new AlnoTo.Pdf.Objects.PdfName("Widget"),
                ["F"] = new AlnoTo.Pdf.Objects.PdfInteger(4),
                ["Rect"] = new AlnoTo.Pdf.Objects.PdfArray
                {
                    new AlnoTo.Pdf.Objects.PdfReal(x0), new AlnoTo.Pdf.Objects.PdfReal(y0),
                    new AlnoTo.Pdf.Objects.PdfReal(x1), new AlnoTo.Pdf.Objects.PdfReal(y1),
                },
                ["P"] = new AlnoTo.Pdf.Objects.PdfReference(pageId.Number, pageId.Generation),
            };
            var hasParent = fieldIdsByName.TryGetValue(field.FieldName, out var parentId);
            if (hasParent)
            {
                // a field with this name already exists (an earlier page): join as a sibling widget via /Parent, so the merged
                // document keeps one field per name; the new widget is added to the parent's Kids below.
                widget["Parent"] = new AlnoTo.Pdf.Objects.PdfReference(parentId.Number, parentId.Generation);
            }
            else
            {
                // only the first widget of a name gets the field type and name, so it is both
                // field and widget; later widgets reach them through Parent.
                widget["FT"] = new AlnoTo.Pdf.Objects.PdfName("Sig");
                widget["T"] = new AlnoTo.Pdf.Objects.PdfString(PdfText.EncodeString(field.FieldName), false);
            }

            // the widget is added as an object first so its reference exists before it goes into
            // the page's annotation list and into Kids or Fields.
            var widgetReference = editor.Add(widget);
            PageEditing.AppendAnnotation(editor.Document.Resolver, pageDictionary, widgetReference);
            editor.Touch(pageId);
            if (hasParent)
            {
                if (editor.Get(parentId) is AlnoTo.Pdf.Objects.PdfDictionary parent)
                {
                    // Kids can be missing on a parent that began as a lone widget, so it is
                    // created for the first sibling; each further widget with the same name adds
                    // one more entry.
                    var kids = editor.Document.Resolver.Resolve<AlnoTo.Pdf.Objects.PdfArray>(parent["Kids"]);
                    if (kids == null)
                    {
                        kids = new AlnoTo.Pdf.Objects.PdfArray();
                        parent["Kids"] = kids;
                    }

                    kids.Add(widgetReference);
                    editor.Touch(parentId);
                }
            }
            else
            {
                // first widget of this field name (the shared signature): record it and put it in /AcroForm /Fields so a viewer lists and signs it.
                fieldIdsByName[field.FieldName] = widgetReference.Id;
                AppendToAcroForm(editor, widgetReference);
            }

            // the saved bytes become the input for the next overlay in Apply.
            return editor.Save();
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            return pdf;
        }
    }

    // adds a field reference to the document's /AcroForm /Fields and sets /SigFlags, creating the AcroForm when absent.
    private static void AppendToAcroForm(PdfEditor editor, PdfReference fieldRef)
    {
        // three cases: an AcroForm held as an indirect object is updated under its own id and the
        // method returns; one stored directly in the catalog, or a new one created here, changes
        // the catalog itself, which is then written back. SigFlags is set to 3 in both branches,
        // replacing any earlier value.
        var resolver = editor.Document.Resolver;
        var catalog = editor.Document.Catalog;
        if (resolver.Resolve(catalog["AcroForm"]) is PdfDictionary acroForm)
        {
            // a missing Fields array is created; the field is appended, so fields already in the
            // form stay.
            var fields = resolver.Resolve(acroForm["Fields"]) as PdfArray;
            if (fields == null)
            {
                fields = new PdfArray();
                acroForm["Fields"] = fields;
            }

            fields.Add(fieldRef);
            acroForm["SigFlags"] = new PdfInteger(3);
            if (catalog["AcroForm"] is PdfReference acroFormReference)
            {
                editor.Update(acroFormReference.Id, acroForm);
                return;
            }
        }
        else
        {
            acroForm = new PdfDictionary
            {
                ["Fields"] = new PdfArray { fieldRef }, ["SigFlags"] = new PdfInteger(3),
            };
            catalog["AcroForm"] = acroForm;
        }

        // write the changed catalog back under its object id.
        foreach (var id in CatalogIds(editor))
        {
            // CatalogIds yields nothing when the trailer's Root is not a reference, and then no
            // Update of the catalog is made.
            editor.Update(id, catalog);
        }
    }

    private static IEnumerable<PdfObjectId> CatalogIds(PdfEditor editor)
    {
        if (editor.Document.Trailer["Root"] is PdfReference rootReference)
        {
            yield return rootReference.Id;
        }
    }

    /// <summary>
    /// true only when no value is NaN or infinite; every writer calls it on the four shifted
    /// corners before touching the document.
    /// </summary>
    private static bool AllFinite(params double[] values) =>
        Array.TrueForAll(values, double.IsFinite);

    // failures of a bad individual element; the element is skipped, not the document rejected.
    private static bool IsRecoverable(Exception exception) =>
        exception is InvalidDataException or NotSupportedException or ArgumentException
            or OverflowException or InvalidOperationException;
}
