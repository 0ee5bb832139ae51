/*
 * Converts a PDF byte buffer into a LayoutDocument. It first gathers per-page side data: exported
 * images keyed by object number, form fields, annotations, links, signature fields, and figure alt
 * text from the structure tree. It then converts each page in page-tree order. Each page takes its
 * size and origin from the trim box, places its text as ruling tables, a grid table or paragraphs,
 * and adds image frames, shapes, fields, annotations and link carriers. Per-page origins and link
 * carriers are collected during the loop so that the open action and internal links can be
 * resolved once every page exists. Recoverable errors are contained at several levels: a failing
 * page becomes a placeholder page, and a failing load or setup step yields an empty document.
 */
using AlnoTo.Layout;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Extraction;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Extraction;

namespace Wellavik.PDFTools.PdfImport;

public static partial class PdfToLayoutDocument
{
    // Begrenzungen, gegen übergroße (oder bewusst ineinander geschachtelte) Strukturbäume.
    private const int MaxAltTextStructureDepth = 100;
    private const int MaxAltTextContentBytes = 64 * 1024 * 1024;

    private const int MaxAltTextDecodedBytes = 64 * 1024 * 1024;

    private const double BaselineToBottomFactor = 0.3;

    private const int VerlaufStopps = 17;

    /// <summary>Liest den logischen Strukturbaum (/StructTreeRoot, /K) und sammelt zu jedem
    /// Figure-Element den Alternativtext (/Alt) bzw. /ActualText, geordnet nach Seitenindex und
    /// Marked-Content-Kennung (/MCID).</summary>
    /// <param name="source">Das Quelldokument.</param>
    /// <param name="pages">Die Seitenkennungen, in ihrer Folge.</param>
    private static Dictionary<int, Dictionary<int, FigureText>> BuildFigureAltTextLookup(PdfDocument source,
        IReadOnlyList<PdfObjectId> pages)
    {
        // Outer key is the zero-based page index and inner key is the MCID. The map stays empty
        // when there is no structure tree or when it cannot be read.
        Dictionary<int, Dictionary<int, FigureText>> result = new Dictionary<int, Dictionary<int, FigureText>>();
        try
        {
            // If /StructTreeRoot is missing or does not resolve to a dictionary, the method
            // returns without alt text.
            PdfDictionary? structTreeRootRaw = source.Resolver.Resolve(source.Catalog["StructTreeRoot"]) as PdfDictionary;
            if (structTreeRootRaw == null)
            {
                return result;
            }

            // Only the object number is used, not the generation. TryAdd keeps the first index if
            // the same page object appears twice in the list.
            Dictionary<int, int> pageIndexByObjectNumber = new Dictionary<int, int>();
            for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                pageIndexByObjectNumber.TryAdd(pages[pageIndex].Number, pageIndex);
            }

            // This set is shared across the whole walk, so a structure element reached through two
            // parents or through a cycle is entered only once.
            HashSet<int> visited = new HashSet<int>(); // Objektkennungswerte
            // The walk starts at the root's /K with no inherited page, at depth 0.
            WalkFigures(source.Resolver, structTreeRootRaw["K"], inheritedPage: null, visited, depth: 0, pageIndexByObjectNumber,
                result);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // Strukturbaum unlesbar: kein Alternativtext.
        }

        return result;
    }

    /// <summary>Durchläuft die /K-Einträge des Strukturbaums; /Pg wird an die Kinder vererbt.
    /// Bereits besuchte Objekte und zu tiefe Schachtelung werden übersprungen.</summary>
    private static void WalkFigures(ObjectResolver resolver, PdfObject? kids, PdfObject? inheritedPage, HashSet<int> visited, int depth,
        IReadOnlyDictionary<int, int> pageIndexByObjectNumber, Dictionary<int, Dictionary<int, FigureText>> result)
    {
        // Kid lists are processed at depths 0 through 100, so at most 101 nested levels are read.
        // The call at depth 101 returns at once.
        if (depth > MaxAltTextStructureDepth)
        {
            return;
        }

        PdfArray? kidsArray = resolver.Resolve(kids) as PdfArray;
        // /K may be a single object or an array. A non-array value is wrapped in a one-element
        // sequence so that both cases share this loop.
        foreach (PdfObject? kid in kidsArray != null ? (IEnumerable<PdfObject?>)kidsArray : new[] { kids })
        {
            // Only indirect references are followed here. Direct dictionaries and bare integer
            // MCIDs are skipped, and MCIDs are read by RecordFigure instead. A failed Add means
            // the object was already visited.
            if (kid is not PdfReference reference || !visited.Add(reference.Id.Number))
            {
                continue;
            }

            PdfDictionary? element = resolver.Resolve(reference) as PdfDictionary;
            if (element == null)
            {
                continue;
            }

            PdfName? type = resolver.Resolve(element["Type"]) as PdfName;
            // An element with no /Type counts as a structure element. MCR and OBJR dictionaries
            // are content references and are not descended into.
            bool isStructureElement = type?.Value is not ("MCR" or "OBJR");
            if (!isStructureElement)
            {
                continue;
            }

            // An exception in one kid is swallowed so its siblings are still walked. That kid's
            // number stays in the visited set.
            try
            {
                // The element's own /Pg overrides the inherited page and is passed down to its
                // children.
                PdfObject? own = element["Pg"] ?? inheritedPage;
                PdfName? sType = resolver.Resolve(element["S"]) as PdfName;
                if (string.Equals(sType?.Value, "Figure", StringComparison.Ordinal))
                {
                    // After recording a figure, the walk still descends into its /K, so figures
                    // nested inside it are recorded as well.
                    RecordFigure(resolver, element, own, pageIndexByObjectNumber, result);
                }

                WalkFigures(resolver, element["K"], own, visited, depth + 1, pageIndexByObjectNumber, result);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                // ein fehlerhafter /K-Eintrag lässt die übrigen Geschwister unberührt
            }
        }
    }

    /// <summary>Legt den Alternativtext eines Figure-Elements unter jeder zugehörigen /MCID ab,
    /// sowohl für nackte Kennungen als auch für MCR-Verzeichnisse (mit eigenem /Pg).</summary>
    private static void RecordFigure(ObjectResolver resolver, PdfDictionary element, PdfObject? ownPage,
        IReadOnlyDictionary<int, int> pageIndexByObjectNumber,
        Dictionary<int, Dictionary<int, FigureText>> result)
    {
        // /Alt and /ActualText are used only when they resolve to strings. Any other type is
        // treated as absent.
        string? alt = resolver.Resolve(element["Alt"]) as PdfString is { } altString
            ? PdfText.DecodeString(altString.Bytes)
            : null;
        string? actualText = resolver.Resolve(element["ActualText"]) as PdfString is { } actualTextString
            ? PdfText.DecodeString(actualTextString.Bytes)
            : null;
        // A figure whose decoded texts are both null or empty is not recorded.
        if (string.IsNullOrEmpty(alt) && string.IsNullOrEmpty(actualText))
        {
            return;
        }

        // Every MCID of this figure shares this one FigureText instance.
        FigureText text = new FigureText(alt, actualText);
        PdfObject? content = element["K"];
        PdfArray? contentArray = resolver.Resolve(content) as PdfArray;
        // This uses the same single-or-array handling as WalkFigures.
        foreach (PdfObject? item in contentArray != null ? (IEnumerable<PdfObject?>)contentArray : new[] { content })
        {
            PdfObject? resolved = resolver.Resolve(item);
            if (resolved is PdfInteger bareMcid)
            {
                // A bare integer is an MCID on the figure's own or inherited page.
                RecordMcid(ownPage, (int)bareMcid.Value, text, pageIndexByObjectNumber, result);
            }
            else if (resolved is PdfDictionary mcr && resolver.Resolve(mcr["Type"]) is PdfName ctName && ctName.Value == "MCR" &&
                     resolver.Resolve(mcr["MCID"]) is PdfInteger mcrMcid)
            {
                // An MCR dictionary's own /Pg takes precedence over the figure's page.
                RecordMcid(mcr["Pg"] ?? ownPage, (int)mcrMcid.Value, text, pageIndexByObjectNumber, result);
            }
        }
    }

    /// <summary>Speichert <paramref name="text"/> unter Seite (<paramref name="pageRef"/>) und
    /// <paramref name="mcid"/>; ein Verweis, der auf keine bekannte Seite zeigt, wird übergangen.</summary>
    private static void RecordMcid(PdfObject? pageRef, int mcid, FigureText text, IReadOnlyDictionary<int, int> pageIndexByObjectNumber,
        Dictionary<int, Dictionary<int, FigureText>> result)
    {
        // The page must be an indirect reference whose object number is a known page. Direct page
        // dictionaries and unknown pages are dropped.
        if (pageRef is not PdfReference pageReference || !pageIndexByObjectNumber.TryGetValue(pageReference.Id.Number, out int pageIndex))
        {
            return;
        }

        if (!result.TryGetValue(pageIndex, out Dictionary<int, FigureText>? pageMap))
        {
            // The inner map is created on the first MCID recorded for that page.
            result[pageIndex] = pageMap = new Dictionary<int, FigureText>();
        }

        // If two figures claim the same page and MCID, the one visited later in walk order
        // overwrites the earlier one.
        pageMap[mcid] = text;
    }

    /// <summary>Wandelt eine PDF in ein Layout-Dokument. Eine nicht lesbare PDF ergibt ein leeres
    /// Dokument; eine fehlerhafte Seite wird durch eine leere A4-Seite ersetzt.</summary>
    public static LayoutDocument Convert(ReadOnlyMemory<byte> pdf)
    {
        // If loading fails, this empty document is returned unchanged.
        LayoutDocument document = new LayoutDocument();
        try
        {
            PdfLoadResult loaded = PdfDocument.Load(pdf, null);
            // Only Success and Repaired load results are converted. Any other status yields the
            // empty document.
            PdfDocument? source = loaded.Status is PdfLoadStatus.Success or PdfLoadStatus.Repaired ? loaded.Document : null;
            if (source == null)
            {
                return document;
            }

            // Images are exported from the raw bytes, independently of the loaded document. TryAdd
            // keeps the first image for each object number.
            Dictionary<int, ExportedImage> imagesByObjectNumber = new Dictionary<int, ExportedImage>();
            foreach (ExportedImage image in ImageExporter.Export(pdf).Images)
            {
                imagesByObjectNumber.TryAdd(image.ObjectNumber, image);
            }

            FontTakeover fonts = FontTakeover.Build(pdf, document);
            Dictionary<int, List<EditableFormField>> formFields = ReadFormFields(pdf);
            Dictionary<int, List<EditableAnnotationInfo>> annotations = ReadAnnotations(pdf);
            Dictionary<int, List<ExtractedLink>> links = ReadLinks(pdf);
            ImportLayers(document, source);
            // This list fixes the zero-based page indices used to look up every per-page map and
            // the origins array.
            IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(source.Resolver, source.Catalog);
            Dictionary<int, Dictionary<int, FigureText>> figureText = BuildFigureAltTextLookup(source, pages);
            Dictionary<int, List<SignedFieldInfo>> signatureFields = ReadSignatureFields(source, pages);
            (double, double, double)[] origins = new (double, double, double)[pages.Count];
            // ConvertPage fills this list across all pages. It is resolved only after the loop, so
            // links can point to later pages.
            List<(int, LayoutObject, int, double?)> linkCarriers = new List<(int, LayoutObject, int, double?)>();

            for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                // The page count before the call shows whether ConvertPage had already added its
                // page when it failed.
                int pageCountBefore = document.Pages.Count;
                try
                {
                    // Pages without entries in a lookup receive an empty collection instead of
                    // null.
                    origins[pageIndex] = ConvertPage(document, source, pages[pageIndex], pageIndex, imagesByObjectNumber, fonts,
                        formFields.TryGetValue(pageIndex, out List<EditableFormField>? pageFormFields) ? pageFormFields : new List<EditableFormField>(),
                        annotations.TryGetValue(pageIndex, out List<EditableAnnotationInfo>? pageAnnotations) ? pageAnnotations : new List<EditableAnnotationInfo>(),
                        links.TryGetValue(pageIndex, out List<ExtractedLink>? pageLinks) ? pageLinks : new List<ExtractedLink>(),
                        signatureFields.TryGetValue(pageIndex, out List<SignedFieldInfo>? pageSignatureFields) ? pageSignatureFields : new List<SignedFieldInfo>(),
                        linkCarriers,
                        figureText.TryGetValue(pageIndex, out Dictionary<int, FigureText>? pageFigureText) ? pageFigureText : new Dictionary<int, FigureText>());
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    // A placeholder A4 page is added only if the failure came before AddPage. A
                    // partly built page is kept as it is. Either way, each PDF page yields exactly
                    // one layout page.
                    if (document.Pages.Count == pageCountBefore)
                    {
                        document.AddPage(PageSize.A4);
                    }

                    // The failed page gets a zero origin and the height of the last layout page,
                    // which is either the placeholder or the partly built page.
                    origins[pageIndex] = (0d, 0d, document.Pages[document.Pages.Count - 1].Size.HeightPoints);
                }
            }

            // This call is not wrapped in TryImport, so a recoverable exception here reaches the
            // outer catch and the pages converted so far are discarded.
            ImportDocumentSettings(document, source, pdf, pages.Count);
            TryImport(() => ImportOpenAction(document, source, pages, origins));
            TryImport(() => ResolveInternalLinks(document, linkCarriers, origins));
            TryImport(() => ImportTaggingLanguage(document, source));
            TryImport(() => ImportCalculationOrder(document, source));
            return document;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // A recoverable error outside the per-page try returns a fresh empty document, not the
            // partial one.
            return new LayoutDocument();
        }
    }

    /// <summary>Wandelt eine einzelne Seite; liefert den Ursprung des Beschnittrahmens und die Seitenhöhe.</summary>
    private static (double, double, double) ConvertPage(LayoutDocument document, PdfDocument source, PdfObjectId pageId, int pageIndex,
        IReadOnlyDictionary<int, ExportedImage> imageBytesByObjectNumber, FontTakeover fonts,
        IReadOnlyList<EditableFormField> formFields, IReadOnlyList<EditableAnnotationInfo> annotations,
        IReadOnlyList<ExtractedLink> links, IReadOnlyList<SignedFieldInfo> signatureFields,
        List<(int, LayoutObject, int, double?)> linkCarriers, IReadOnlyDictionary<int, FigureText> figureTextByMcid)
    {
        // A non-dictionary page throws. Convert catches this and substitutes an A4 page.
        PdfDictionary page = source.Resolver.Resolve(new PdfReference(pageId)) as PdfDictionary
            ?? throw new InvalidDataException("Seiten-Objekt ist kein Dictionary.");
        PageGeometry geometry = PageGeometry.Read(source.Resolver, page);
        // The trim box's lower-left corner becomes the origin. Content positions are shifted by
        // subtracting it.
        double originX = geometry.TrimX0;
        double originY = geometry.TrimY0;
        double width = geometry.TrimWidth;
        double height = geometry.TrimHeight;
        // The page is added before any extraction, so a later failure leaves this page in the
        // document.
        LayoutPage layoutPage = document.AddPage(new PageSize(width, height));
        if (geometry.Bleed is { } bleed)
        {
            layoutPage.Bleed = bleed;
        }

        if (geometry.Pasteboard is { } pasteboard)
        {
            layoutPage.Pasteboard = pasteboard;
        }

        if (geometry.Rotation != 0)
        {
            layoutPage.Rotation = geometry.Rotation;
        }

        DisplayList displayList = DisplayListBuilder.Build(source, pageIndex);
        TextStyleLookup textStyles = TextStyleLookup.Build(displayList);
        MarkedContentScan markedContent = ScanMarkedContent(source.Resolver, page, figureTextByMcid);
        // Whitespace-only runs and runs that textStyles reports as invisible are dropped before
        // table and paragraph detection.
        List<TextRun> runs = PageTextExtractor.ExtractPage(source, pageIndex)
            .Where(r => !string.IsNullOrWhiteSpace(r.Text) && textStyles.IsVisible(r))
            .ToList();
        // Keys are compared by reference. Each value is the content-stream operation index, which
        // ApplyDrawOrder uses to restore stacking.
        Dictionary<LayoutObject, int> drawOrder = new Dictionary<LayoutObject, int>(ReferenceEqualityComparer.Instance);
        // AddParagraphs records the links it places here, and AddLinkCarriers receives this set
        // afterwards.
        HashSet<ExtractedLink> placedLinks = new HashSet<ExtractedLink>(ReferenceEqualityComparer.Instance);
        List<(double, double, double, double)> tableBounds = new List<(double, double, double, double)>();

        IReadOnlyList<RulingGrid> grids = RulingTableExtractor.Extract(source, pageIndex);
        if (grids.Count > 0)
        {
            // Flags are indexed like runs. AddRulingTable marks the runs it places in a table.
            bool[] consumed = new bool[runs.Count];
            foreach (RulingGrid grid in grids)
            {
                AddRulingTable(layoutPage, grid, runs, consumed, originX, originY);
                // This stores the first column X, last row Y, last column X and first row Y in PDF
                // coordinates, not shifted by the origin, and passes them to AddShapes.
                tableBounds.Add((grid.ColumnX[0], grid.RowY[grid.RowY.Count - 1], grid.ColumnX[grid.ColumnX.Count - 1], grid.RowY[0]));
            }

            List<TextRun> remaining = new List<TextRun>();
            for (int i = 0; i < runs.Count; i++)
            {
                if (!consumed[i])
                {
                    remaining.Add(runs[i]);
                }
            }

            // Only runs not claimed by any ruling table become paragraphs.
            if (remaining.Count > 0)
            {
                AddParagraphs(layoutPage, source, page, originX, originY, fonts, remaining, links, placedLinks, pageIndex, linkCarriers,
                    textStyles, drawOrder, markedContent.LanguageByOperation);
            }
        }
        else
        {
            // Without ruling lines, a table is inferred from run positions. If IsGridTable accepts
            // it, all of the page's runs go into that table and tableBounds stays empty.
            ExtractedTable table = PdfTableExtractor.BuildTable(runs, null);
            if (IsGridTable(table))
            {
                AddTable(layoutPage, table, runs, originX, originY);
            }
            else
            {
                AddParagraphs(layoutPage, source, page, originX, originY, fonts, runs, links, placedLinks, pageIndex, linkCarriers,
                    textStyles, drawOrder, markedContent.LanguageByOperation);
            }
        }

        // Resource names from the page link each extracted image placement to the object number of
        // its exported bytes.
        Dictionary<string, int> objectNumberByResource = MapImageResourcesToObjectNumbers(source.Resolver, page);
        Dictionary<int, FigureText> imageAltText = markedContent.ImageAltText;
        foreach (ImageElement image in PageGraphicsExtractor.ExtractPage(source, pageIndex).Images)
        {
            // Inline images are skipped because the lookup below goes through a resource name and
            // object number.
            if (image.Inline)
            {
                continue;
            }

            string? resourceName = image.ResourceName;
            // Images without a resource name, without a mapped object number, or without exported
            // bytes are skipped.
            if (resourceName == null || !objectNumberByResource.TryGetValue(resourceName, out int objectNumber) ||
                !imageBytesByObjectNumber.TryGetValue(objectNumber, out ExportedImage exported))
            {
                continue;
            }

            ImageFrame frame;
            try
            {
                frame = new ImageFrame(exported.Bytes, ImageFit.Stretch);
            }
            catch (ArgumentException)
            {
                // Only ArgumentException skips the image. Other exceptions propagate to Convert's
                // per-page handler.
                continue;
            }

            // Coordinates are made relative to the trim-box origin, as for text and tables.
            frame.X = image.X - originX;
            frame.Y = image.Y - originY;
            frame.FrameSize = new Size(image.Width, image.Height);
            frame.Sizing = SizingMode.Fixed;
            frame.SourcePath = "resources/" + exported.FileName;
            // Alt text is looked up by the image's operation index, using the map built by
            // ScanMarkedContent.
            if (imageAltText.TryGetValue(image.OperationIndex, out FigureText figureText))
            {
                frame.StructureAltText = figureText.Alt;
                frame.StructureActualText = figureText.ActualText;
            }

            // The operation index is recorded so that ApplyDrawOrder can interleave this frame
            // with text and shapes.
            drawOrder[frame] = image.OperationIndex;
            layoutPage.Add(frame);
        }

        AddShapes(layoutPage, source, page, displayList, originX, originY, tableBounds, drawOrder);
        ApplyDrawOrder(layoutPage, drawOrder);
        // Form fields, annotations, signature fields and link carriers are added after
        // ApplyDrawOrder, so they take no part in that reordering.
        AddFormFields(layoutPage, formFields, originX, originY);
        AddAnnotations(layoutPage, annotations, originX, originY);
        AddSignatureFields(layoutPage, signatureFields, originX, originY);
        AddLinkCarriers(layoutPage, pageIndex, links, placedLinks, originX, originY, linkCarriers);
        // Convert stores this tuple in origins for this page's index.
        return (originX, originY, height);
    }

    /// <summary>
    /// Searches by reference identity rather than Equals and returns -1 when the object is not on
    /// the page.
    /// </summary>
    private static int IndexOfObject(LayoutPage page, LayoutObject obj)
    {
        for (int i = 0; i < page.Objects.Count; i++)
        {
            if (ReferenceEquals(page.Objects[i], obj))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Übernimmt die optionalen Inhaltsgruppen (/OCProperties) als Ebenen, samt
    /// Grundsichtbarkeit (/D /OFF) und Verschachtelung (/D /Order).</summary>
    private static void ImportLayers(LayoutDocument document, PdfDocument source)
    {
        ObjectResolver resolver = source.Resolver;
        // Layers are imported only when /OCProperties is a dictionary and its /OCGs resolves to an
        // array.
        if (resolver.Resolve(source.Catalog["OCProperties"]) is not PdfDictionary ocProperties ||
            resolver.Resolve(ocProperties["OCGs"]) is not PdfArray ocgs)
        {
            return;
        }

        // Holds object numbers from /D /OFF. Direct entries in /OFF are ignored.
        HashSet<int> offLayers = new HashSet<int>();
        if (resolver.Resolve(ocProperties["D"]) is PdfDictionary defaults && resolver.Resolve(defaults["OFF"]) is PdfArray off)
        {
            foreach (PdfObject item in off)
            {
                if (item is PdfReference offReference)
                {
                    offLayers.Add(offReference.Id.Number);
                }
            }
        }

        Dictionary<int, PdfLayer> layerByObjectNumber = new Dictionary<int, PdfLayer>();
        foreach (PdfObject item in ocgs)
        {
            // An OCG must resolve to a dictionary with a string /Name, or it is skipped.
            if (resolver.Resolve(item) is not PdfDictionary ocg || resolver.Resolve(ocg["Name"]) is not PdfString name)
            {
                continue;
            }

            // A direct OCG, one that is not a reference, is always visible because /OFF is matched
            // by object number.
            bool visible = item is not PdfReference ocgReference || !offLayers.Contains(ocgReference.Id.Number);
            PdfLayer layer = document.AddLayer(PdfText.DecodeString(name.Bytes), visible);
            if (item is PdfReference layerReference)
            {
                // If the same OCG reference appears twice, two layers are created but only the
                // first is mapped for /Order.
                layerByObjectNumber.TryAdd(layerReference.Id.Number, layer);
            }
        }

        if (resolver.Resolve(ocProperties["D"]) is PdfDictionary config && resolver.Resolve(config["Order"]) is PdfArray order)
        {
            // Top-level /Order entries start with no parent.
            ImportLayerOrder(resolver, order, layerByObjectNumber, null);
        }
    }

    /// <summary>Ein Unterfeld in /Order gehört zur unmittelbar davor genannten Ebene.</summary>
    private static void ImportLayerOrder(ObjectResolver resolver, PdfArray order, IReadOnlyDictionary<int, PdfLayer> layerByObjectNumber,
        PdfLayer? parent)
    {
        // Each import starts with a fresh set of visited arrays.
        ImportLayerOrder(resolver, order, layerByObjectNumber, parent, new HashSet<int>());
    }

    private static void ImportLayerOrder(ObjectResolver resolver, PdfArray order, IReadOnlyDictionary<int, PdfLayer> layerByObjectNumber,
        PdfLayer? parent, HashSet<int> visitedArrays)
    {
        // A nested array becomes the children of the last layer seen at this level. For example,
        // [A [B C] D] gives B and C the parent A, while D stays top-level.
        PdfLayer? previous = null;
        foreach (PdfObject item in order)
        {
            if (item is PdfReference reference && layerByObjectNumber.TryGetValue(reference.Id.Number, out PdfLayer? layer))
            {
                if (parent != null)
                {
                    // The parent is stored by name. With no parent, an existing ParentName is left
                    // unchanged.
                    layer.ParentName = parent.Name;
                }

                previous = layer;
                continue;
            }

            // Items that are neither known layers nor arrays, such as label strings, are ignored.
            // A nested array that appears before any layer is walked with a null parent.
            if (resolver.Resolve(item) is PdfArray nested)
            {
                // Each indirectly referenced array is descended only once.
                if (item is PdfReference nestedReference && !visitedArrays.Add(nestedReference.Id.Number))
                {
                    // Only referenced arrays are tracked. Directly nested arrays are always
                    // descended into, so that depth follows the file's own nesting.
                    continue;
                }

                ImportLayerOrder(resolver, nested, layerByObjectNumber, previous, visitedArrays);
            }
        }
    }

    /// <summary>
    /// Groups annotations by zero-based page. On a recoverable error, the pages collected so far
    /// are returned.
    /// </summary>
    private static Dictionary<int, List<EditableAnnotationInfo>> ReadAnnotations(ReadOnlyMemory<byte> pdf)
    {
        Dictionary<int, List<EditableAnnotationInfo>> result = new Dictionary<int, List<EditableAnnotationInfo>>();
        try
        {
            AnnotationEditSession session = AnnotationEditor.Read(pdf);
            // A session that is not Ok yields an empty map.
            if (!session.Ok)
            {
                return result;
            }

            foreach (EditableAnnotationInfo annotation in session.Annotations)
            {
                // Page numbers are one-based. Zero or negative values have no page and are
                // skipped.
                if (annotation.Page <= 0)
                {
                    continue;
                }

                int pageIndex = annotation.Page - 1;
                if (!result.TryGetValue(pageIndex, out List<EditableAnnotationInfo>? list))
                {
                    list = new List<EditableAnnotationInfo>();
                    result[pageIndex] = list;
                }

                list.Add(annotation);
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }

        return result;
    }

    /// <summary>
    /// Groups links by zero-based page. On a recoverable error, the links collected so far are
    /// returned.
    /// </summary>
    private static Dictionary<int, List<ExtractedLink>> ReadLinks(ReadOnlyMemory<byte> pdf)
    {
        Dictionary<int, List<ExtractedLink>> result = new Dictionary<int, List<ExtractedLink>>();
        try
        {
            foreach (ExtractedLink link in LinkExtractor.Extract(pdf))
            {
                // A link is kept only if it has a URL or a destination page index.
                if (string.IsNullOrEmpty(link.Url) && !link.DestinationPageIndex.HasValue)
                {
                    continue;
                }

                // Links with a negative page index cannot be placed on a page and are skipped.
                if (link.PageIndex < 0)
                {
                    continue;
                }

                if (!result.TryGetValue(link.PageIndex, out List<ExtractedLink>? list))
                {
                    list = new List<ExtractedLink>();
                    result[link.PageIndex] = list;
                }

                list.Add(link);
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }

        return result;
    }
}
