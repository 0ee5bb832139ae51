/*
 * Turns everything the builder has gathered into one finished PDF byte array. It first checks the
 * conformance settings and applies document-wide die lines and printer marks to each page canvas.
 * It then fills a single object store in a fixed order: explicitly numbered images, thumbnails and
 * fonts come first, and store-assigned objects come after. The font names, subset programs, glyph
 * maps and layer references are kept on an EmitState, whose methods go to the page content encoder
 * as delegates. Page objects are reserved before any page is built, so threads, form parents,
 * outlines, names and parts can refer to any page. The catalog and info dictionary come last, and
 * the store is written either plainly or through the encryptor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout.Builders;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

public sealed partial class PdfDocumentBuilder : ISprungziele
{
    /// <summary>Build the PDF bytes.</summary>
    private byte[] C()
    {
        // Holds the font and layer lookup tables that the loops below fill in. Its methods are
        // later bound as delegates for page content encoding, so each table must be assigned
        // before the first page's content bytes are produced.
        EmitState state = new();
        // The output intent is checked before any object is created, so a rejected intent stops
        // the build while the store is still empty.
        if (OutputIntent is { } oi)
            oi.Validate();
        // A requested PDF/X level must pass the whole conformance check up front. A failing report
        // stops the build, and its version identifier and summary become the exception message.
        if (PdfXConformance is PdfXVersion pdfxVersion)
        {
            PdfXConformanceReport pdfxReport = CheckPdfXConformance(pdfxVersion);
            if (!pdfxReport.IsConformant)
                throw new InvalidOperationException(
                    $"PdfXConformance {pdfxReport.VersionIdentifier} cannot be produced for this document: " +
                    pdfxReport.Summary);
        }
        // PDF/VT output is accepted only on top of PDF/X-4. It also needs at least one entry in
        // _documentParts, the list the part hierarchy near the end of this method is built from.
        if (PdfVtConformance is not null)
        {
            if (PdfXConformance != PdfXVersion.X4)
                throw new InvalidOperationException(
                    "PdfVtConformance requires PdfXConformance = PdfXVersion.X4; set PdfXConformance = PdfXVersion.X4.");
            if (_documentParts.Count == 0)
                throw new InvalidOperationException(
                    "PdfVtConformance is set but no job ticket was attached; call AddJobTicket first.");
        }

        // Each distinct non-null layer name used by the die lines is mapped to one layer. Names
        // are compared ordinally, so differently cased names get separate layers, and a name
        // already in _dieLineLayers is not added again.
        if (DieLines.Count > 0)
        {
            foreach (string dieLinesCutLayerName in DieLines.Select(dLine => dLine.LayerName).Where(name => name is not null).Distinct(StringComparer.Ordinal))
                if (!_dieLineLayers.ContainsKey(dieLinesCutLayerName!))
                    _dieLineLayers[dieLinesCutLayerName!] = AddLayer(dieLinesCutLayerName!, initiallyVisible: true, printable: true);
            // The shapes are copied into one list, and that same list and layer map are handed to
            // every page canvas.
            List<DieLineShape> dieLinesInList = DieLines.ToList();
            foreach ((PageSize _, bool _, PageCanvas canvas, int _, PageBleed _, PageBleed _)
                     in _pages)
                canvas.ApplyDocumentDieLines(dieLinesInList, _dieLineLayers);
        }
        PrinterMarks printerMarks = this.PrinterMarks;
        // A null or empty marks object skips the validation and the drawing of all marks.
        if (printerMarks is not null && !printerMarks.IsEmpty)
        {
            // Collects the Separation and DeviceN color spaces that any page needs. It keeps the
            // first one found for each resource name and sorts them ordinally by name, so every
            // page is validated and marked against the same ordered list.
            List<PdfColorSpace> requiredSpecialColorSpaces = _pages.SelectMany(
                    p => p.Canvas.RequiredSpecialColorSpaces)
                .Where(c => c.Kind is PdfColorSpaceKind.Separation or PdfColorSpaceKind.DeviceN)
                .GroupBy(c => c.ResourceName, StringComparer.Ordinal).Select(g => g.First())
                .OrderBy(c => c.ResourceName, StringComparer.Ordinal).ToList();
            // Every page is validated before any page is marked, so a failure on a later page
            // happens before marks are applied anywhere.
            foreach ((PageSize size, bool _, PageCanvas canvas, int _, PageBleed _, PageBleed _)
                     in _pages)
                canvas.ValidateDocumentPrinterMarks(printerMarks, requiredSpecialColorSpaces);
            // markLayer stays null when the marks have no layer name. Otherwise one layer is
            // created on first use and cached in _printerMarksLayer for reuse.
            PdfLayer? markLayer = null;
            if (!string.IsNullOrEmpty(printerMarks.LayerName))
            {
                _printerMarksLayer ??= AddLayer(printerMarks.LayerName!, initiallyVisible: true, printable: true);
                markLayer = _printerMarksLayer;
            }
            foreach ((PageSize _, bool _, PageCanvas canvas, int _, PageBleed _, PageBleed _)
                     in _pages)
                canvas.ApplyDocumentPrinterMarks(printerMarks, requiredSpecialColorSpaces, markLayer);
        }
        // Form fields from all pages are grouped by name to find duplicates. A shared name is
        // accepted only when no field in the group is SingleWidget and all of them are the same
        // concrete type; such groups later get a common parent field. For example, two
        // PendingTextField entries named "Total" pass, while a text field and a check box both
        // named "Total" throw.
        List<PendingFormField> formFields = _pages.SelectMany(static p => p.Canvas.FormFields).ToList();
        foreach (IGrouping<string, PendingFormField> dup in formFields.GroupBy(static f => f.Name, StringComparer.Ordinal))
        {
            if (dup.Count() <= 1)
                continue;
            if (!dup.Any(static f => f is { SingleWidget: true }) && dup.Select(static f => f.GetType()).Distinct().Count() <= 1)
                continue;
            throw new InvalidOperationException(
                $"Form field `{dup.Key}` is recorded across more than one page; each page must add its own field.");
        }
        // When no page has fields, no form context and no form dictionary are created at all.
        bool hasFormFields = formFields.Count > 0;
        // Each emitted field records its name, its reference and its widget dictionary. Radio
        // groups record a null widget, because their widgets are built inside
        // BuildRadioGroupField.
        List<(string Name, PdfReference Reference, PdfDictionary? Widget)> formFieldEntries = [];
        // Every object of the document goes into this one store, from embedded images to the info
        // dictionary.
        AlnoTo.Pdf.Writer.PdfObjectStore store = new();
        // The form context writes into the same store and resolves the form font with
        // FallbackMode.RequireComplete. It exists only when fields exist, which is why later uses
        // apply the null-forgiving operator.
        FormFieldEmitContext? formContext = hasFormFields
            ? new FormFieldEmitContext(
                store,
                new ResolvedFont(FormFieldFont(), null, FallbackMode.RequireComplete),
                CompressStreams)
            : null;
        // Images are numbered from 1. Each Embed call receives the next free object number and
        // reports NextObjectNumber, so the numbers run on without gaps or overlap; for example, an
        // image that returns 4 makes the next image start at 4.
        Dictionary<string, PdfReference> catalogImages = new(StringComparer.Ordinal);
        int nextImageObjectNumber = 1;
        foreach (ImageRegistry.ImageEntry image in _images.Images)
        {
            string imageResourceName = image.ResourceName;
            EmbeddedImage embeddedImage = image.Resolve().Embed(nextImageObjectNumber);
            // AddWithId keeps the object numbers the embedder chose instead of letting the store
            // assign them.
            foreach ((PdfObjectId id, PdfObject obj) in embeddedImage.Objects)
                store.AddWithId(id, obj);
            // The catalog image map is keyed by resource name, so the page resource builder can
            // look images up by the names the canvases use.
            catalogImages[imageResourceName] = embeddedImage.ImageReference;
            nextImageObjectNumber = embeddedImage.NextObjectNumber;
        }
        // Thumbnails continue the same numbering after the catalog images and are keyed by page
        // index. A page without a thumbnail gets no entry, and its page dictionary later gets no
        // thumbnail reference.
        Dictionary<int, PdfReference> thumbnailImages = [];
        for (int pageIndex = 0; pageIndex < _pages.Count; pageIndex++)
        {
            IRasterImage? pageThumbnail = _pages[pageIndex].Canvas.Thumbnail;
            if (pageThumbnail is null) continue;
            EmbeddedImage embeddedThumbnail = pageThumbnail.Embed(nextImageObjectNumber);
            foreach ((PdfObjectId id, PdfObject obj) in embeddedThumbnail.Objects)
                store.AddWithId(id, obj);
            thumbnailImages[pageIndex] = embeddedThumbnail.ImageReference;
            nextImageObjectNumber = embeddedThumbnail.NextObjectNumber;
        }
        (List<KeyValuePair<StandardFont, List<PdfFont>>> standardGroups,
         List<KeyValuePair<string, List<PdfFont>>> trueTypeGroups) = GroupFontsForEmbedding();
        // Fonts are keyed by object identity, so two PdfFont instances that might compare equal
        // still keep their own resource names.
        state.FontResourceNames = new Dictionary<PdfFont, string>(ReferenceEqualityComparer.Instance);
        // Standard fonts are only given names here, STD1, STD2 and so on, in group order. This
        // loop adds no objects to the store for them.
        int standardCounter = 0;
        foreach (KeyValuePair<StandardFont, List<PdfFont>> group in standardGroups)
        {
            standardCounter++;
            string resourceName = $"STD{standardCounter}";
            foreach (PdfFont font in group.Value)
                state.FontResourceNames[font] = resourceName;
        }
        // Each TrueType group gets the name FNTn and one embedded font. Its object numbers
        // continue after the last image or thumbnail number.
        Dictionary<string, PdfReference> trueTypeFontObjects = [];
        state.SubsetPrograms = new Dictionary<string, TrueTypeFont>();
        state.GlyphMaps = new Dictionary<string, IReadOnlyDictionary<int, int>>();
        int nextFontObjectNumber = nextImageObjectNumber;
        int trueTypeCounter = 0;
        foreach (KeyValuePair<string, List<PdfFont>> group in trueTypeGroups)
        {
            trueTypeCounter++;
            string resourceName = $"FNT{trueTypeCounter}";
            List<PdfFont> fonts = group.Value;
            // The first font of a group stands for the whole group: its program is embedded and
            // its EmbedFullFont setting decides full or subset embedding.
            PdfFont anchor = fonts[0];
            // The subset must cover the glyphs that any member used. Ligature text is merged
            // across members, and a later member's text for the same glyph id replaces an earlier
            // one.
            HashSet<int> usedGlyphIds = [];
            Dictionary<int, string> ligatureText = [];
            foreach (PdfFont member in fonts)
            {
                usedGlyphIds.UnionWith(member.UsedGlyphIds);
                foreach ((int glyphId, string str) in member.LigatureText)
                    ligatureText[glyphId] = str;
            }
            // Full embedding ignores the used glyphs and the ligature text. Subset embedding
            // receives the ligature map only when it has entries, and null otherwise.
            EmbeddedFontResult embedded = anchor.EmbedFullFont
                ? FontEmbedder.EmbedFull(anchor.Program, nextFontObjectNumber, CompressStreams)
                : FontEmbedder.Embed(anchor.Program, usedGlyphIds, nextFontObjectNumber, CompressStreams,
                    ligatureText.Count > 0 ? ligatureText : null);
            foreach ((PdfObjectId id, PdfObject obj) in embedded.Objects)
                store.AddWithId(id, obj);
            trueTypeFontObjects[resourceName] = embedded.Type0Reference;
            // The subset program and glyph map are stored under the group's resource name on
            // state, whose methods are passed to the page content writer.
            state.SubsetPrograms[resourceName] = embedded.SubsetProgram;
            state.GlyphMaps[resourceName] = embedded.GlyphMap;
            nextFontObjectNumber = embedded.NextObjectNumber;
            foreach (PdfFont member in fonts)
                state.FontResourceNames[member] = resourceName;
        }
        // From here on, objects are added through Add and Reserve. The store is seeded with the
        // number after the last explicitly numbered image or font object.
        store.SeedNextNumber(nextFontObjectNumber);
        Dictionary<string, PdfReference> formForms = new(StringComparer.Ordinal);
        // The per-source cache of imported resources is created once. It is shared by the
        // downsampler and by every import from the same source document.
        Dictionary<string, Dictionary<int, PdfReference>> importedResourceCache = new(StringComparer.Ordinal);
        PlacedPageDownsamplePlan? downsampling = _placedPageDownsampling;
        // Downsampling runs before any page import and works on the same store and cache that the
        // imports use afterwards.
        if (downsampling is not null)
            PlacedPageImageDownsampler.Apply(downsampling, store, importedResourceCache);
        foreach (PlacedPageEntry entry in _placedPages.Entries)
        {
            // A source's cache is created the first time one of its pages is placed, and reused
            // for every later page from that source.
            if (!importedResourceCache.TryGetValue(entry.SourceKey, out Dictionary<int, PdfReference>? resourceCache))
            {
                resourceCache = new Dictionary<int, PdfReference>();
                importedResourceCache[entry.SourceKey] = resourceCache;
            }
            // Each placed page becomes one form XObject. Its resources are added to the store
            // through the source's cache, and the XObject is registered under the entry's resource
            // name.
            AlnoTo.Pdf.Objects.PdfStream importedXObject = PdfPageImporter.BuildFormXObject(
                _placedPages.Document(entry.SourceKey), entry.PageIndex, entry.Geometry, store,
                resourceCache, CompressStreams);
            formForms[entry.ResourceName] = store.Add(importedXObject);
        }
        Dictionary<string, PdfReference> catalogForms = [];
        // Each resource that implements IPdfDokumentObjekte writes its own objects into the store
        // and records its references in catalogForms.
        foreach (IPdfDokumentObjekte resource in _resources.Values.OfType<IPdfDokumentObjekte>())
            resource.SchreibeObjekte(store, CompressStreams, catalogForms);
        Dictionary<string, PdfReference> refObjs = [];
        // Reference XObjects and tiling patterns are each built, stored as one object and mapped
        // by resource name for the page resource dictionaries.
        foreach (ReferenceXObjectEntry entry in _referenceXObjects.Entries)
            refObjs[entry.ResourceName] = store.Add(ReferenceXObjectRegistry.BuildFormXObject(entry, CompressStreams));
        Dictionary<string, PdfReference> patternRefs = [];
        foreach (TilingPatternEntry entry in _tilingPatterns.Entries)
            patternRefs[entry.ResourceName] = store.Add(TilingPatternRegistry.BuildPatternObject(entry, CompressStreams));
        Dictionary<string, PdfObject> softForms = [];
        // The form for each soft mask is stored as its own object. The dictionary that wraps it
        // stays inline in softForms, and its second entry is one of two names, chosen by whether
        // the mask type is Luminosity.
        foreach (SoftMaskEntry entry in _softMasks.Entries)
        {
            PdfReference formReference = store.Add(SoftMaskRegistry.BuildFormXObject(entry, CompressStreams));
            softForms[entry.ResourceName] = new PdfDictionary
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.Cd()),
                [Strings.StringTable.BQ()] = new PdfName(entry.Mask.Type == SoftMaskType.Luminosity ? Strings.StringTable.Ce() : Strings.StringTable.CE()),
                [Strings.StringTable.CF()] = formReference
            };
        }
        // Every layer gets one dictionary holding its encoded name, and its reference is keyed by
        // layer identity. Layers that are not printable get an extra nested dictionary with two
        // sub-entries.
        state.LayerReferences = new Dictionary<PdfLayer, PdfReference>(ReferenceEqualityComparer.Instance);
        foreach (PdfLayer layer in _layers)
        {
            PdfDictionary ocg = new()
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.Cf()),
                [Strings.StringTable.CG()] = new PdfString(PdfText.EncodeString(layer.Name))
            };
            if (!layer.Printable)
                ocg[Strings.StringTable.Cg()] = new PdfDictionary
                {
                    [Strings.StringTable.CH()] = new PdfDictionary { [Strings.StringTable.Ch()] = new PdfName(Strings.StringTable.CI()) },
                    [Strings.StringTable.Ci()] = new PdfDictionary { [Strings.StringTable.CJ()] = new PdfName(Strings.StringTable.Cj()) }
                };
            state.LayerReferences[layer] = store.Add(ocg);
        }
        // These three maps start empty and the same instances go to every page's resource build,
        // so entries gathered on one page remain visible to later pages.
        Dictionary<string, PdfObject> gsExtra = new(StringComparer.Ordinal);
        Dictionary<string, PdfObject> colorSpaceResources = new(StringComparer.Ordinal);
        Dictionary<string, PdfObject> shadingResources = new(StringComparer.Ordinal);
        // These delegates are bound once and reused for every page, so the font tables on state
        // must already be complete at this point.
        Func<PdfObject, PdfReference> add = store.Add;
        Func<PdfFont, string> fontResourceNameFor = state.ResourceNameFor;
        Func<PdfFont, string, IReadOnlyList<int>> encodeText = state.EncodeText;
        Func<PdfFont, IReadOnlyList<int>, IReadOnlyList<int>> segmentGlyphs = state.SegmentGlyphs;
        // References for the page tree and for every page are reserved before any page dictionary
        // exists. Link annotations, beads, outlines, destinations and parts can therefore point at
        // any page, including later ones.
        PdfReference pagesRef = store.Reserve();
        List<PdfReference> pageRefs = [];
        foreach ((PageSize _, bool _, PageCanvas _, int _, PageBleed _, PageBleed _)
                 in _pages)
            pageRefs.Add(store.Reserve());
        // Each page dictionary is kept here so that associated files and document parts can add
        // entries to it after the page loop.
        PdfDictionary[] pageDictionaries = new PdfDictionary[_pages.Count];
        // Only when a language is set, pages with marked content get consecutive struct-parent
        // indices in page order. For example, marked content on pages 0, 2 and 3 gives 0→0, 2→1
        // and 3→2.
        Dictionary<int, int> structParentForPage = new();
        if (_language is not null)
            for (int pi = 0; pi < _pages.Count; pi++)
                if (_pages[pi].Canvas.MarkedContent.Count > 0)
                    structParentForPage[pi] = structParentForPage.Count;
        // X4, X1a2003, X4p, X5 and X6 count here; X1a2001 and X3 do not. The flag controls page
        // group dictionaries and the PDF/X identifier written into generated XMP.
        bool isLaterPdfX = PdfXConformance is PdfXVersion.X4 or PdfXVersion.X1a2003 or PdfXVersion.X4p
            or PdfXVersion.X5 or PdfXVersion.X6;
        for (int pageIndex = 0; pageIndex < _pages.Count; pageIndex++)
        {
            (PageSize size, bool landscape, PageCanvas canvas, int rotation, PageBleed bleed, PageBleed trim)
                = _pages[pageIndex];
            double portraitLong = landscape ? size.WidthPoints * 2 : size.WidthPoints;
            double portraitShort = size.HeightPoints;
            // The visible size adds the trim and bleed margins on both sides of the page. For a
            // portrait page 595 wide with 9 of bleed on each side and no trim margin, the width is
            // 0+9+595+9+0 = 613.
            double visibleWidth = trim.Left + bleed.Left + portraitLong + bleed.Right + trim.Right;
            double visibleHeight = trim.Bottom + bleed.Bottom + portraitShort + bleed.Top + trim.Top;
            // Each page refers to the reserved page tree reference, spans from the origin to the
            // visible size, and gets resources built from every shared registry map gathered
            // above.
            PdfDictionary pageDict = new()
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CK()),
                [Strings.StringTable.aG()] = pagesRef,
                [Strings.StringTable.Ck()] = new PdfArray
                {
                    new PdfReal(0), new PdfReal(0), new PdfReal(visibleWidth), new PdfReal(visibleHeight)
                },
                [Strings.StringTable.CL()] = BuildResourceDictionary(canvas, catalogImages, formForms, catalogForms, refObjs, patternRefs,
                    softForms, trueTypeFontObjects, state.FontResourceNames, state.LayerReferences, gsExtra, colorSpaceResources, shadingResources, add)
            };
            // Two inner boxes are written when any bleed or trim margin is set, and always under
            // PDF/X. The art rectangle covers the page plus bleed, and the trim rectangle is the
            // page alone. With a trim margin of 12, bleed of 9 and width 595, the art box runs
            // from 12 to 625, the trim box from 21 to 616, and the visible width is 637.
            if (!(bleed.IsNone && trim.IsNone) || PdfXConformance is not null)
            {
                double artLeft = trim.Left;
                double artBottom = trim.Bottom;
                double artRight = trim.Left + bleed.Left + portraitLong + bleed.Right;
                double artTop = trim.Bottom + bleed.Bottom + portraitShort + bleed.Top;
                double trimLeft = trim.Left + bleed.Left;
                double trimBottom = trim.Bottom + bleed.Bottom;
                double trimRight = trim.Left + bleed.Left + portraitLong;
                double trimTop = trim.Bottom + bleed.Bottom + portraitShort;
                // With margins of zero or more these checks always hold. A negative margin breaks
                // them, for example bleed.Left = -5 moves trimLeft to the left of artLeft, and the
                // page is rejected.
                if (trimLeft < artLeft || trimBottom < artBottom || trimRight > artRight || trimTop > artTop
                    || artLeft < 0 || artBottom < 0 || artRight > visibleWidth || artTop > visibleHeight)
                    throw new InvalidOperationException(
                        $"Page {pageIndex} crop geometry is inconsistent " +
                        $"(trim box must be inside the bleed box, which must lie on the page paper).");
                pageDict[Strings.StringTable.Cm()] = new PdfArray { new PdfReal(artLeft), new PdfReal(artBottom), new PdfReal(artRight), new PdfReal(artTop) };
                pageDict[Strings.StringTable.CN()] = new PdfArray { new PdfReal(trimLeft), new PdfReal(trimBottom), new PdfReal(trimRight), new PdfReal(trimTop) };
            }
            // A group dictionary is added only for the later PDF/X levels, only on pages that
            // PageNeedsGroup accepts, and only when GroupColorSpaceName returns a name.
            if (isLaterPdfX && PageNeedsGroup(canvas))
            {
                string? pageProfile = GroupColorSpaceName();
                if (pageProfile is not null)
                    pageDict[Strings.StringTable.Cn()] = new PdfDictionary
                    {
                        [Strings.StringTable.j()] = new PdfName(Strings.StringTable.Cn()),
                        [Strings.StringTable.BQ()] = new PdfName(Strings.StringTable.CO()),
                        [Strings.StringTable.Co()] = new PdfName(pageProfile)
                    };
            }
            // A rotation of 0 adds no entry.
            if (rotation != 0)
                pageDict[Strings.StringTable.CP()] = new PdfInteger(rotation);
            // When a document language is set, every page gets this extra name entry, including
            // pages without marked content.
            if (_language is not null)
                pageDict[Strings.StringTable.Cp()] = new PdfName(Strings.StringTable.BQ());
            PageTransition? pageTransition = canvas.Transition;
            if (pageTransition is not null)
                pageDict[Strings.StringTable.Bp()] = pageTransition.BuildDictionary();
            // A display duration in seconds is written only when the canvas has one.
            if (canvas.DisplayDuration is double displaySeconds)
                pageDict[Strings.StringTable.CQ()] = new PdfReal(displaySeconds);
            if (thumbnailImages.TryGetValue(pageIndex, out PdfReference? pageThumbReference))
                pageDict[Strings.StringTable.Cq()] = pageThumbReference;
            // Geo references are converted to PDF objects in canvas order and written as one
            // array.
            if (canvas.GeoReferences.Count > 0)
                pageDict[Strings.StringTable.CR()] = new PdfArray(canvas.GeoReferences.Select(static g => g.ToPdfObject()));
            // A page without content gets no content stream. When there is content, the canvas
            // encodes it with the three delegates, and the result is Flate-compressed only when
            // CompressStreams is set.
            if (canvas.HasContent)
            {
                byte[] contentBytes = canvas.ToContentBytes(fontResourceNameFor, encodeText, segmentGlyphs);
                PdfStream contentStream = CompressStreams
                    ? FlateEncoder.CompressStream(new PdfDictionary(), contentBytes)
                    : new(new PdfDictionary(), contentBytes);
                pageDict[Strings.StringTable.Cr()] = store.Add(contentStream);
            }
            // TryAdd keeps the first position recorded for a name, including one already in
            // _destinations, so later runs with the same name are ignored. Non-finite coordinates
            // become 0; for example, (NaN, 700) is stored as (0, 700).
            foreach ((string run, double x, double y) in canvas.RunDestinations)
                _destinations.TryAdd(run,
                    (pageIndex, double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0));
            List<PdfObject> annotationRefs = [];
            // Each link becomes one annotation with its rectangle, a fixed array of three zeros, a
            // reference back to its own page and an action built by BuildLinkAction.
            foreach ((AlnoTo.Pdf.Pages.PdfRectangle rect, LinkAction action) in canvas.Links)
            {
                PdfDictionary annotation = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CS()),
                    [Strings.StringTable.k()] = new PdfName(Strings.StringTable.Cs()),
                    [Strings.StringTable.CT()] = new PdfArray
                    {
                        new PdfReal(rect.Left), new PdfReal(rect.Bottom),
                        new PdfReal(rect.Right), new PdfReal(rect.Top)
                    },
                    [Strings.StringTable.Ct()] = new PdfArray { new PdfInteger(0), new PdfInteger(0), new PdfInteger(0) },
                    [Strings.StringTable.CU()] = pageRefs[pageIndex],
                    [Strings.StringTable.Cu()] = BuildLinkAction(action)
                };
                annotationRefs.Add(store.Add(annotation));
            }
            foreach (ScreenAnnotation screen in canvas.ScreenAnnotations)
            {
                // A screen annotation is built as a chain of objects: a stream holding the media
                // bytes, a dictionary that refers to it, a media clip that refers to that
                // dictionary, and a rendition object that refers to the clip.
                PdfStream mediaStream = new(
                    new PdfDictionary
                    {
                        [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CV()),
                        [Strings.StringTable.k()] = new PdfName(screen.MimeType)
                    },
                    screen.Media);
                PdfReference mediaReference = store.Add(mediaStream);
                // A null title falls back to a fixed string for the two required text entries. The
                // optional title entries further down are written only when a title was actually
                // given.
                string titleBytes = screen.Title ?? Strings.StringTable.Cv();
                PdfDictionary renditionStream = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CW()),
                    [Strings.StringTable.Cw()] = new PdfString(PdfText.EncodeString(titleBytes)),
                    [Strings.StringTable.CX()] = new PdfString(PdfText.EncodeString(titleBytes)),
                    [Strings.StringTable.Cx()] = new PdfDictionary
                    {
                        [Strings.StringTable.Cw()] = mediaReference
                    }
                };
                PdfReference renditionReference = store.Add(renditionStream);
                PdfDictionary mediaClipDictionary = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CY()),
                    [Strings.StringTable.BQ()] = new PdfName(Strings.StringTable.Cy()),
                    [Strings.StringTable.CZ()] = new PdfString(PdfText.EncodeString(screen.MimeType)),
                    [Strings.StringTable.BR()] = renditionReference
                };
                if (screen.Title is not null)
                    mediaClipDictionary[Strings.StringTable.Cz()] = new PdfString(PdfText.EncodeString(screen.Title));
                PdfReference mediaClipReference = store.Add(mediaClipDictionary);
                PdfReference mediaRenditionReference = store.Add(new PdfDictionary
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cA()),
                    [Strings.StringTable.BQ()] = new PdfName(Strings.StringTable.ca()),
                    [Strings.StringTable.cB()] = mediaClipReference
                });
                PdfDictionary screenAnnotation = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CS()),
                    [Strings.StringTable.k()] = new PdfName(Strings.StringTable.cb()),
                    [Strings.StringTable.CT()] = new PdfArray
                    {
                        new PdfReal(screen.Llx), new PdfReal(screen.Lly),
                        new PdfReal(screen.Urx), new PdfReal(screen.Ury)
                    },
                    [Strings.StringTable.CU()] = pageRefs[pageIndex]
                };
                if (screen.Title is not null)
                    screenAnnotation[Strings.StringTable.cC()] = new PdfString(PdfText.EncodeString(screen.Title));
                // The annotation is stored first to get its reference, and the action is attached
                // afterwards because it must point back to that same annotation reference.
                PdfReference screenReference = store.Add(screenAnnotation);
                screenAnnotation[Strings.StringTable.Cu()] = new PdfDictionary
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cc()),
                    [Strings.StringTable.BQ()] = new PdfName(Strings.StringTable.cA()),
                    [Strings.StringTable.cD()] = new PdfInteger(0),
                    [Strings.StringTable.cd()] = screenReference,
                    [Strings.StringTable.Bq()] = mediaRenditionReference
                };
                // Only the annotation reference is listed on the page; the media, rendition and
                // clip objects are reached through it.
                annotationRefs.Add(screenReference);
            }
            // Each field kind except radio groups yields one widget, which is stored, recorded for
            // the form and listed on the page. A field of any other type adds nothing.
            foreach (PendingFormField formField in canvas.FormFields)
            {
                switch (formField)
                {
                    case PendingTextField t:
                    {
                        PdfDictionary textWidget = BuildFieldWidget(formContext!, t, pageRefs[pageIndex]);
                        PdfReference textReference = store.Add(textWidget);
                        formFieldEntries.Add((t.Name, textReference, textWidget));
                        annotationRefs.Add(textReference);
                        break;
                    }
                    case PendingCheckBoxField cb:
                    {
                        PdfDictionary checkBoxWidget = BuildFieldWidget(formContext!, cb, pageRefs[pageIndex]);
                        PdfReference checkBoxReference = store.Add(checkBoxWidget);
                        formFieldEntries.Add((cb.Name, checkBoxReference, checkBoxWidget));
                        annotationRefs.Add(checkBoxReference);
                        break;
                    }
                    case PendingRadioGroupField radio:
                    {
                        // A radio group builds its parent and its widgets itself, adding the
                        // widget references to annotationRefs directly, and is recorded with a
                        // null widget.
                        PdfReference radioReference = BuildRadioGroupField(formContext!, radio, pageRefs[pageIndex], annotationRefs);
                        formFieldEntries.Add((radio.Name, radioReference, null));
                        break;
                    }
                    case PendingComboBoxField combo:
                    {
                        PdfDictionary comboWidget = BuildFieldWidget(formContext!, combo, pageRefs[pageIndex]);
                        PdfReference comboReference = store.Add(comboWidget);
                        formFieldEntries.Add((combo.Name, comboReference, comboWidget));
                        annotationRefs.Add(comboReference);
                        break;
                    }
                    case PendingListBoxField list:
                    {
                        PdfDictionary listWidget = BuildFieldWidget(formContext!, list, pageRefs[pageIndex]);
                        PdfReference listReference = store.Add(listWidget);
                        formFieldEntries.Add((list.Name, listReference, listWidget));
                        annotationRefs.Add(listReference);
                        break;
                    }
                    case PendingPushButtonField pb:
                    {
                        PdfDictionary pushButtonWidget = BuildFieldWidget(formContext!, pb, pageRefs[pageIndex]);
                        PdfReference pushButtonReference = store.Add(pushButtonWidget);
                        formFieldEntries.Add((pb.Name, pushButtonReference, pushButtonWidget));
                        annotationRefs.Add(pushButtonReference);
                        break;
                    }
                }
            }
            // Pages without annotations get no annotation array.
            if (annotationRefs.Count > 0)
                pageDict[Strings.StringTable.cE()] = new PdfArray(annotationRefs);
            // The struct-parent index exists only for pages numbered in the earlier pass.
            if (structParentForPage.TryGetValue(pageIndex, out int structParentIndex))
                pageDict[Strings.StringTable.ce()] = new PdfInteger(structParentIndex);
            pageDictionaries[pageIndex] = pageDict;
            // The finished dictionary fills the page reference reserved before the loop.
            store.Set(pageRefs[pageIndex], pageDict);
        }
        // Article threads: beads form a closed ring within each thread.
        PdfObject? threads = null;
        // Threads with no beads are skipped. Each bead dictionary is created and stored before it
        // is filled, so that every bead can refer to its neighbours.
        if (_articleThreads.Count > 0)
        {
            List<PdfObject> threadRefs = [];
            foreach (ArticleThread thread in _articleThreads)
            {
                if (thread.Beads.Count == 0)
                    continue;
                List<PdfDictionary> beads = [];
                List<PdfReference> beadRefs = [];
                foreach (var _ in thread.Beads)
                {
                    PdfDictionary bead = new() { [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cF()) };
                    beads.Add(bead);
                    beadRefs.Add(store.Add(bead));
                }
                // The thread records its title and points at its first bead.
                PdfDictionary threadDict = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cf()),
                    [Strings.StringTable.BU()] = new PdfDictionary { [Strings.StringTable.af()] = new PdfString(PdfText.EncodeString(thread.Title)) },
                    [Strings.StringTable.Cw()] = beadRefs[0]
                };
                PdfReference threadRef = store.Add(threadDict);
                // Each bead refers back to its thread and stores its rectangle. Next and previous
                // wrap around; with 3 beads, bead 2's next is (2+1)%3 = 0 and bead 0's previous is
                // (0-1+3)%3 = 2. A single bead points to itself both ways.
                for (int beadIndex = 0; beadIndex < beads.Count; beadIndex++)
                {
                    (PageCanvas beadCanvas, double beadLeft, double beadBottom, double beadRight, double beadTop) = thread.Beads[beadIndex];
                    beads[beadIndex][Strings.StringTable.cC()] = threadRef;
                    beads[beadIndex][Strings.StringTable.Bq()] = new PdfArray(
                        [new PdfReal(beadLeft), new PdfReal(beadBottom), new PdfReal(beadRight), new PdfReal(beadTop)]);
                    // The bead's page is found by canvas identity. If the canvas is not one of
                    // this document's pages, the page entry is left out.
                    int beadPage = _pages.FindIndex(p => ReferenceEquals(p.Canvas, beadCanvas));
                    if (beadPage >= 0)
                        beads[beadIndex][Strings.StringTable.CU()] = pageRefs[beadPage];
                    beads[beadIndex][Strings.StringTable.Cz()] = beadRefs[(beadIndex + 1) % beads.Count];
                    beads[beadIndex][Strings.StringTable.BS()] = beadRefs[(beadIndex - 1 + beads.Count) % beads.Count];
                }
                threadRefs.Add(threadRef);
            }
            // The catalog gets a thread array only when at least one thread had beads.
            if (threadRefs.Count > 0)
                threads = new PdfArray(threadRefs);
        }
        // Fields sharing a name get a common parent that carries the inheritable entries.
        List<PdfReference> acroFormFields = [];
        Dictionary<string, PdfReference> fieldsByName = new(StringComparer.Ordinal);
        // A name used once goes straight into the field list. A shared name gets a parent that
        // takes its first two entries and the inheritable keys from the first widget only, and
        // that lists every widget as a kid.
        foreach (IGrouping<string, (string Name, PdfReference Reference, PdfDictionary? Widget)> group
                 in formFieldEntries.GroupBy(static f => f.Name, StringComparer.Ordinal))
        {
            List<(string Name, PdfReference Reference, PdfDictionary? Widget)> entries = group.ToList();
            if (entries.Count == 1)
            {
                acroFormFields.Add(entries[0].Reference);
                fieldsByName[group.Key] = entries[0].Reference;
            }
            else
            {
                // The earlier duplicate check lets only same-type, non-SingleWidget fields share a
                // name, and only those groups reach this branch.
                PdfDictionary firstWidget = entries[0].Widget!;
                PdfDictionary parentField = new()
                {
                    [Strings.StringTable.cG()] = firstWidget[Strings.StringTable.cG()],
                    [Strings.StringTable.cC()] = firstWidget[Strings.StringTable.cC()],
                    [Strings.StringTable.cg()] = new PdfArray(entries.Select(static f => (PdfObject)f.Reference).ToList())
                };
                foreach (string key in _inheritableFieldKeys)
                {
                    PdfObject? value = firstWidget[key];
                    if (value is not null)
                        parentField[key] = value;
                }
                PdfReference parentReference = store.Add(parentField);
                foreach ((string _, PdfReference _, PdfDictionary? widget) in entries)
                {
                    // Each widget loses the entry copied to the parent and points to the parent,
                    // so the shared value lives in one place.
                    widget!.Remove(Strings.StringTable.cC());
                    widget[Strings.StringTable.aG()] = parentReference;
                }
                acroFormFields.Add(parentReference);
                // fieldsByName maps a shared name to its parent, so calculation order entries
                // refer to the parent rather than to one widget.
                fieldsByName[group.Key] = parentReference;
            }
        }
        PdfReference? acroFormRef = null;
        if (hasFormFields)
        {
            PdfDictionary formFonts = new();
            // Finish yields the form font resources, which are copied into the form's resource
            // dictionary.
            foreach ((string resourceKey, PdfObject resourceValue) in formContext!.Finish())
                formFonts[resourceKey] = resourceValue;
            double defaultAppearanceFontSize = 12;
            PdfDictionary acroForm = new()
            {
                [Strings.StringTable.cH()] = new PdfArray(acroFormFields.Cast<PdfObject>())
            };
            acroForm[Strings.StringTable.ch()] = new PdfDictionary { [Strings.StringTable.cI()] = formFonts };
            // The default appearance string joins fixed pieces, the form font's resource name and
            // the size 12, formatted with the invariant culture so the decimal separator does not
            // depend on the machine.
            acroForm[Strings.StringTable.ci()] = new PdfString(PdfText.EncodeString(
                Strings.StringTable.cJ() + formContext.FontResourceName + Strings.StringTable.aE()
                + defaultAppearanceFontSize.ToString(Strings.StringTable.cj(), CultureInfo.InvariantCulture) + Strings.StringTable.cK()));
            acroForm[Strings.StringTable.ck()] = PdfBoolean.Of(FormFieldsNeedAppearances);
            // Calculation order names are resolved through fieldsByName. Unknown names are
            // skipped, and the entry is written only if at least one name resolved.
            if (CalculationOrder.Count > 0)
            {
                PdfArray calculationOrder = new();
                foreach (string fieldName in CalculationOrder)
                    if (fieldsByName.TryGetValue(fieldName, out PdfReference? fieldReference))
                        calculationOrder.Add(fieldReference);
                if (calculationOrder.Count > 0)
                    acroForm[Strings.StringTable.cL()] = calculationOrder;
            }
            acroFormRef = store.Add(acroForm);
        }
        // PageTreeKids arranges the reserved page references into kids, and the count is the total
        // number of pages. The result fills the page tree reference reserved before the page loop.
        PdfDictionary pagesDict = new()
        {
            [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cl()),
            [Strings.StringTable.cg()] = new PdfArray(PageTreeKids(pageRefs).Cast<PdfObject>()),
            [Strings.StringTable.aj()] = new PdfInteger(pageRefs.Count)
        };
        store.Set(pagesRef, pagesDict);
        // The time is captured once, so the info dates and generated XMP share the same instant,
        // and it is the fallback whenever Modified is null.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The catalog version depends on the PDF/X level: X6 gets one value, X4, X4p and X5
        // another, and X1a2001 and X3 a third. Any other case, including X1a2003 and no PDF/X at
        // all, gets the default. The same string is passed to the plain writer.
        string catalogVersion = PdfXConformance == PdfXVersion.X6 ? Strings.StringTable.cM()
            : PdfXConformance is PdfXVersion.X4 or PdfXVersion.X4p or PdfXVersion.X5 ? Strings.StringTable.cm()
            : PdfXConformance is PdfXVersion.X1a2001 or PdfXVersion.X3 ? Strings.StringTable.cn()
            : Strings.StringTable.cN();
        AlnoTo.Pdf.Objects.PdfDictionary catalog = new()
        {
            [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cO()),
            [Strings.StringTable.co()] = new PdfName(catalogVersion),
            [Strings.StringTable.cl()] = pagesRef
        };
        if (threads is not null)
            catalog[Strings.StringTable.cP()] = threads;
        // Layout and page mode are written by their enum names, and only when they differ from the
        // defaults.
        if (Layout != PageLayout.Default)
            catalog[Strings.StringTable.cp()] = new PdfName(Layout.ToString());
        if (PageMode != PdfPageMode.UseNone)
            catalog[Strings.StringTable.cQ()] = new PdfName(PageMode.ToString());
        if (ViewerPreferences is { } viewerPreferences && viewerPreferences.HasAnyValue)
            catalog[Strings.StringTable.cq()] = BuildViewerPreferences(viewerPreferences);
        // An initial view by page index takes precedence over a named initial destination. The
        // index must lie within the pages, and the view array holds the page reference, a fixed
        // name, two coordinates and a zero.
        if (_initialView is { } initialView)
        {
            if (initialView.Item1 < 0 || initialView.Item1 >= pageRefs.Count)
                throw new InvalidOperationException(
                    $"Initial view page index {initialView.Item1} is out of range (0..{pageRefs.Count}).");
            catalog[Strings.StringTable.cS()] = new PdfArray
            {
                pageRefs[initialView.Item1],
                new PdfName(Strings.StringTable.aH()),
                new PdfReal(initialView.Item2),
                new PdfReal(initialView.Item3),
                new PdfInteger(0)
            };
        }
        else if (_initialDestination is not null)
        {
            // The named destination must exist in _destinations, which by now also holds the
            // destinations taken from page runs.
            if (!_destinations.ContainsKey(_initialDestination))
                throw new InvalidOperationException(
                    $"Initial view destination '{_initialDestination}' was not found in the destination index.");
            catalog[Strings.StringTable.cS()] = new PdfDictionary
            {
                [Strings.StringTable.BQ()] = new PdfName(Strings.StringTable.ct()),
                [Strings.StringTable.BR()] = new PdfString(PdfText.EncodeString(_initialDestination))
            };
        }
        if (acroFormRef is not null)
            catalog[Strings.StringTable.cU()] = acroFormRef;
        PdfDictionary? documentNames = null;
        // Destination names are sorted ordinally into a flat name/value array, and each value
        // holds the page reference, a fixed name, the coordinates and a zero.
        if (_destinations.Count > 0)
        {
            PdfArray destinationNames = new();
            foreach (string destinationName in _destinations.Keys.OrderBy(static name => name, StringComparer.Ordinal))
            {
                (int destinationPage, double destinationX, double destinationY) = _destinations[destinationName];
                destinationNames.Add(new PdfString(PdfText.EncodeString(destinationName)));
                destinationNames.Add(new PdfArray
                {
                    pageRefs[destinationPage],
                    new PdfName(Strings.StringTable.aH()),
                    new PdfReal(destinationX),
                    new PdfReal(destinationY),
                    new PdfInteger(0)
                });
            }
            documentNames ??= new PdfDictionary();
            documentNames[Strings.StringTable.cu()] = new PdfDictionary { [Strings.StringTable.cV()] = destinationNames };
        }
        // Embedded files are written sorted ordinally by name. Each one records its uncompressed
        // length and a checksum from Md5.Hash of the raw bytes, plus a modification date when one
        // is given.
        Dictionary<string, PdfReference> embeddedFileRefs = new(StringComparer.Ordinal);
        if (_embeddedFiles.Count > 0)
        {
            PdfArray embeddedFileNames = new();
            foreach ((string fileName, ReadOnlyMemory<byte> data, string? description, string? mimeType,
                         DateTimeOffset? fileModified, string? relationship)
                     in _embeddedFiles.OrderBy(static f => f.Item1, StringComparer.Ordinal))
            {
                byte[] checksum = AlnoTo.Krypto.Alt.Md5.Hash(data.Span);
                PdfDictionary fileParams = new()
                {
                    [Strings.StringTable.cv()] = new PdfInteger(data.Length),
                    [Strings.StringTable.cW()] = new PdfString(checksum)
                };
                if (fileModified is DateTimeOffset modifiedAt)
                    fileParams[Strings.StringTable.cw()] = new PdfString(PdfText.EncodeString(PdfDate.Format(modifiedAt)));
                // The stream subtype is the file's MIME type, or a fixed default when none is
                // given. Compression follows CompressStreams.
                PdfDictionary fileStreamDict = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CV()),
                    [Strings.StringTable.k()] = new PdfName(mimeType ?? Strings.StringTable.cX()),
                    [Strings.StringTable.cx()] = fileParams
                };
                PdfStream fileStream = CompressStreams
                    ? FlateEncoder.CompressStream(fileStreamDict, data)
                    : new PdfStream(fileStreamDict, data);
                PdfReference fileStreamRef = store.Add(fileStream);
                // The file specification carries the file name in both string entries and points
                // to the stream, with a description and relationship only when given.
                PdfDictionary fileSpec = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.CW()),
                    [Strings.StringTable.Cw()] = new PdfString(PdfText.EncodeString(fileName)),
                    [Strings.StringTable.CX()] = new PdfString(PdfText.EncodeString(fileName)),
                    [Strings.StringTable.Cx()] = new PdfDictionary { [Strings.StringTable.Cw()] = fileStreamRef }
                };
                if (description is not null)
                    fileSpec[Strings.StringTable.cY()] = new PdfString(PdfText.EncodeString(description));
                if (relationship is not null)
                    fileSpec[Strings.StringTable.cy()] = new PdfName(relationship);
                PdfReference fileSpecRef = store.Add(fileSpec);
                // If two files share a name, both appear in the name array, but the later one
                // replaces the earlier in this lookup.
                embeddedFileRefs[fileName] = fileSpecRef;
                embeddedFileNames.Add(new PdfString(PdfText.EncodeString(fileName)));
                embeddedFileNames.Add(fileSpecRef);
            }
            // Destinations and embedded files share one names dictionary, created by whichever of
            // them comes first.
            documentNames ??= new PdfDictionary();
            documentNames[Strings.StringTable.cZ()] = new PdfDictionary { [Strings.StringTable.cV()] = embeddedFileNames };
        }
        if (documentNames is not null)
            catalog[Strings.StringTable.cV()] = documentNames;
        // Associated file names are looked up in embeddedFileRefs; a name that was not embedded
        // throws KeyNotFoundException from the dictionary indexer.
        if (_associatedFiles.Count > 0)
        {
            PdfArray associatedFiles = new();
            foreach (string fileName in _associatedFiles)
                associatedFiles.Add(embeddedFileRefs[fileName]);
            catalog[Strings.StringTable.cz()] = associatedFiles;
        }
        if (_pageAssociatedFiles.Count > 0)
        {
            // Page-level associated files are grouped by page index, range-checked against the
            // built pages and written into the kept page dictionaries.
            foreach (IGrouping<int, (int, string)> pageFiles in _pageAssociatedFiles.GroupBy(static f => f.Item1))
            {
                if (pageFiles.Key < 0 || pageFiles.Key >= pageDictionaries.Length)
                    throw new ArgumentOutOfRangeException(Strings.StringTable.DA(),
                        $"{Strings.StringTable.Da()}{pageFiles.Key}{Strings.StringTable.DB()}{pageDictionaries.Length}{Strings.StringTable.aF()}");
                PdfArray pageAssociated = new();
                foreach ((int _, string fileName) in pageFiles)
                    pageAssociated.Add(embeddedFileRefs[fileName]);
                pageDictionaries[pageFiles.Key][Strings.StringTable.cz()] = pageAssociated;
            }
        }
        // The part tree uses two reserved references: a root object and a top part that lists the
        // parts, each reserved before it is filled.
        if (_documentParts.Count > 0)
        {
            PdfReference partRootRef = store.Reserve();
            PdfReference rootPartRef = store.Reserve();
            PdfArray parts = new();
            foreach ((int firstPage, int lastPage, IReadOnlyList<(string, string)> partMetadata) in _documentParts)
            {
                // Only the upper bound of each page range is checked against the page count.
                if (firstPage >= pageDictionaries.Length || lastPage >= pageDictionaries.Length)
                    throw new ArgumentOutOfRangeException(Strings.StringTable.Db(),
                        $"{Strings.StringTable.DC()}{firstPage}{Strings.StringTable.bU()}{lastPage}{Strings.StringTable.Dc()}{pageDictionaries.Length}{Strings.StringTable.aF()}");
                PdfReference partRef = store.Reserve();
                PdfDictionary part = new()
                {
                    [Strings.StringTable.j()] = new PdfName(Strings.StringTable.DD()),
                    [Strings.StringTable.aG()] = rootPartRef,
                    [Strings.StringTable.Dd()] = pageRefs[firstPage]
                };
                // The last-page reference is written only when a part spans more than one page.
                if (lastPage != firstPage)
                    part[Strings.StringTable.DE()] = pageRefs[lastPage];
                if (partMetadata.Count > 0)
                {
                    PdfDictionary metadataDict = new();
                    // Each metadata pair becomes a key mapped to an encoded string value.
                    foreach ((string key, string value) in partMetadata)
                        metadataDict[key] = new PdfString(PdfText.EncodeString(value));
                    part[Strings.StringTable.De()] = metadataDict;
                }
                store.Set(partRef, part);
                parts.Add(partRef);
                // Every page in the inclusive range refers to its part. A part (2, 4) marks pages
                // 2, 3 and 4, and a later part covering the same page replaces that entry.
                for (int partPage = firstPage; partPage <= lastPage; partPage++)
                    pageDictionaries[partPage][Strings.StringTable.DD()] = partRef;
            }
            store.Set(rootPartRef, new PdfDictionary
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.DD()),
                [Strings.StringTable.aG()] = partRootRef,
                [Strings.StringTable.DF()] = parts
            });
            store.Set(partRootRef, new PdfDictionary
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.Df()),
                [Strings.StringTable.DG()] = rootPartRef
            });
            catalog[Strings.StringTable.Df()] = partRootRef;
        }
        if (_portfolioView is PortfolioView portfolioView)
        {
            PdfDictionary collection = new() { [Strings.StringTable.j()] = new PdfName(Strings.StringTable.Dg()) };
            // Tile and Hidden each map to their own name, and every other view uses a third.
            collection[Strings.StringTable.Ci()] = new PdfName(portfolioView switch
            {
                PortfolioView.Tile => Strings.StringTable.cC(),
                PortfolioView.Hidden => Strings.StringTable.Bs(),
                _ => Strings.StringTable.BR()
            });
            catalog[Strings.StringTable.Dg()] = collection;
        }
        // A document language adds two catalog entries. The structure tree is written only when
        // the root has children or marked content, using the struct-parent indices assigned before
        // the page loop.
        if (_language is string language)
        {
            catalog[Strings.StringTable.DH()] = new PdfDictionary { [Strings.StringTable.Dh()] = PdfBoolean.True };
            catalog[Strings.StringTable.DI()] = new PdfString(PdfText.EncodeString(language));
            StructureElement? structureRoot = _structureRoot;
            if (structureRoot is not null
                && (structureRoot.Children.Count > 0 || structureRoot.MarkedContent.Count > 0))
                WriteStructureTree(store, catalog, pageRefs, structParentForPage);
        }
        if (_outlineItems.Count > 0)
        {
            // The outline root is reserved first so that the items can refer to it as their
            // parent. WriteOutlineItems starts at level 1 and returns the first item, the last
            // item and the count.
            PdfReference outlinesRef = store.Reserve();
            (PdfReference firstItem, PdfReference lastItem, int itemCount) =
                WriteOutlineItems(_outlineItems, outlinesRef, store, pageRefs, 1);
            PdfDictionary outlines = new()
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.Di()),
                [Strings.StringTable.ai()] = firstItem,
                [Strings.StringTable.aJ()] = lastItem,
                [Strings.StringTable.aj()] = new PdfInteger(itemCount)
            };
            store.Set(outlinesRef, outlines);
            catalog[Strings.StringTable.Di()] = outlinesRef;
        }
        if (_layers.Count > 0)
        {
            // Every layer is listed. BuildLayerOrder supplies the display order, and each layer
            // goes into exactly one of the visible and hidden arrays according to
            // InitiallyVisible.
            PdfArray layerRefs = new(_layers.Select(state.LayerReference));
            PdfArray layerOrder = BuildLayerOrder(_layers, state.LayerReferences);
            PdfDictionary defaultConfig = new() { [Strings.StringTable.DJ()] = layerOrder };
            PdfArray onLayers = new(_layers.Where(static l => l.InitiallyVisible).Select(state.OnLayerReference));
            if (onLayers.Count > 0)
                defaultConfig[Strings.StringTable.Cj()] = onLayers;
            PdfArray offLayers = new(_layers.Where(static l => !l.InitiallyVisible).Select(state.OffLayerReference));
            if (offLayers.Count > 0)
                defaultConfig[Strings.StringTable.CI()] = offLayers;
            // Locked layers are listed separately, and the array is written only when it is not
            // empty.
            PdfArray lockedLayers = new(_layers.Where(static l => l.Locked).Select(state.LockedLayerReference));
            if (lockedLayers.Count > 0)
                defaultConfig[Strings.StringTable.Dj()] = lockedLayers;
            // Layers that are not printable are listed in two usage entries, one per event name,
            // and both share the same reference array.
            List<PdfLayer> usageLayers = _layers.Where(static l => !l.Printable).ToList();
            if (usageLayers.Count > 0)
            {
                PdfArray usageLayerRefs = new(usageLayers.Select(state.UsageLayerReference));
                defaultConfig[Strings.StringTable.DK()] = new PdfArray(new PdfObject[]
                {
                    new PdfDictionary
                    {
                        [Strings.StringTable.Dk()] = new PdfName(Strings.StringTable.Ci()),
                        [Strings.StringTable.DL()] = new PdfArray(new PdfObject[] { new PdfName(Strings.StringTable.Ci()) }),
                        [Strings.StringTable.Dl()] = usageLayerRefs
                    },
                    new PdfDictionary
                    {
                        [Strings.StringTable.Dk()] = new PdfName(Strings.StringTable.CH()),
                        [Strings.StringTable.DL()] = new PdfArray(new PdfObject[] { new PdfName(Strings.StringTable.CH()) }),
                        [Strings.StringTable.Dl()] = usageLayerRefs
                    }
                });
            }
            catalog[Strings.StringTable.DM()] = new PdfDictionary
            {
                [Strings.StringTable.Dl()] = layerRefs,
                [Strings.StringTable.BR()] = defaultConfig
            };
        }
        // The first label range must start at page 0. Each range adds its start page and a
        // dictionary to a flat array: style None omits the style, an empty prefix is left out, and
        // a first number of 1 is not written.
        if (_pageLabels.Count > 0)
        {
            if (_pageLabels[0].Item1 != 0)
                throw new InvalidOperationException(Strings.StringTable.Dm());
            PdfArray labelNumbers = new();
            // For example, ranges (0, LowerRoman) and (4, Decimal), both starting at 1, give [0
            // <<style>> 4 <<style>>].
            foreach ((int startPage, PageLabelStyle style, string? prefix, int firstNumber) in _pageLabels)
            {
                PdfDictionary label = new();
                if (style != PageLabelStyle.None)
                    label[Strings.StringTable.BQ()] = new PdfName(style switch
                    {
                        PageLabelStyle.Decimal => Strings.StringTable.BR(),
                        PageLabelStyle.UpperRoman => Strings.StringTable.Bq(),
                        PageLabelStyle.LowerRoman => Strings.StringTable.DN(),
                        PageLabelStyle.UpperAlpha => Strings.StringTable.Cu(),
                        PageLabelStyle.LowerAlpha => Strings.StringTable.Dn(),
                        _ => throw new ArgumentOutOfRangeException(Strings.StringTable.DO(), style, null)
                    });
                if (!string.IsNullOrEmpty(prefix))
                    label[Strings.StringTable.CU()] = new PdfString(PdfText.EncodeString(prefix));
                if (firstNumber != 1)
                    label[Strings.StringTable.Do()] = new PdfInteger(firstNumber);
                labelNumbers.Add(new PdfInteger(startPage));
                labelNumbers.Add(label);
            }
            catalog[Strings.StringTable.DP()] = new PdfDictionary { [Strings.StringTable.Dp()] = labelNumbers };
        }
        // An explicit XMP string wins and is stored UTF-8 encoded without compression. Otherwise a
        // packet is generated when it is requested or when any PDF/X, PDF/A, PDF/UA or PDF/VT
        // setting is present.
        if (XmpMetadata is string xmp)
        {
            byte[] xmpBytes = Encoding.UTF8.GetBytes(xmp);
            PdfStream metadataStream = new(new PdfDictionary
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.DQ()),
                [Strings.StringTable.k()] = new PdfName(Strings.StringTable.Dq())
            }, xmpBytes);
            catalog[Strings.StringTable.DQ()] = store.Add(metadataStream);
        }
        else if (IncludeXmpMetadata || PdfXConformance is not null || PdfAPart is not null || PdfUaPart is not null
                 || PdfVtConformance is not null)
        {
            // The PDF/X identifier is passed only for the later PDF/X levels, the VT string only
            // for Vt1, and the modification time falls back to the captured now.
            byte[] packet = XmpMetadataBuilder.BuildPacket(
                Title, Author, Subject, Creator, Strings.StringTable.DR(), now, Modified ?? now,
                isLaterPdfX ? PdfXConformanceReport.IdentifierFor(PdfXConformance!.Value) : null,
                Keywords, PdfAPart, PdfAConformance, PdfUaPart,
                PdfVtConformance == PdfVtVersion.Vt1 ? Strings.StringTable.Dr() : null);
            PdfStream metadataStream = new(new PdfDictionary
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.DQ()),
                [Strings.StringTable.k()] = new PdfName(Strings.StringTable.Dq())
            }, packet);
            catalog[Strings.StringTable.DQ()] = store.Add(metadataStream);
        }
        if (OutputIntent is { } outputIntent)
        {
            // The intent's subtype depends on whether a PDF/A part is set. Condition, registry
            // name and info are added only when they are not null.
            PdfDictionary intent = new()
            {
                [Strings.StringTable.j()] = new PdfName(Strings.StringTable.DS()),
                [Strings.StringTable.BQ()] = new PdfName(PdfAPart != null ? Strings.StringTable.DT() : Strings.StringTable.Ds()),
                [Strings.StringTable.Dt()] = new PdfString(PdfText.EncodeString(outputIntent.ConditionIdentifier))
            };
            AddOptionalText(Strings.StringTable.DU(), outputIntent.Condition);
            AddOptionalText(Strings.StringTable.Du(), outputIntent.RegistryName);
            AddOptionalText(Strings.StringTable.DV(), outputIntent.Info);
            byte[]? iccBytes = outputIntent.IccProfileBytes;
            // Embedded ICC bytes are used when they are non-empty and their component count is
            // known. Otherwise an external profile reference is written, and with neither, the
            // intent has no profile entry.
            if (iccBytes is { Length: > 0 } && outputIntent.IccComponents is int iccComponents)
            {
                intent[Strings.StringTable.Dv()] = store.Add(IccProfileStream.Build(iccBytes, iccComponents, null));
            }
            else if (outputIntent.ExternalProfileReference is { } profileReference)
            {
                PdfDictionary profileReferenceDict = new()
                {
                    [Strings.StringTable.cW()] = new PdfString(profileReference.CheckSum, true),
                    [Strings.StringTable.DW()] = new PdfString(PdfText.EncodeString(profileReference.ProfileName))
                };
                // Component counts 1 and 3 get their own names, and any other count gets a third.
                profileReferenceDict[Strings.StringTable.DY()] = new PdfName(profileReference.Components switch
                {
                    1 => Strings.StringTable.Dw(),
                    3 => Strings.StringTable.DX(),
                    _ => Strings.StringTable.Dx()
                });
                profileReferenceDict[Strings.StringTable.Dy()] = new PdfArray([
                    new PdfDictionary
                    {
                        [Strings.StringTable.DZ()] = new PdfName(Strings.StringTable.Dz()),
                        [Strings.StringTable.Cw()] = new PdfString(PdfText.EncodeString(profileReference.Url))
                    }
                ]);
                intent[Strings.StringTable.dA()] = profileReferenceDict;
            }
            // The intent is written as a one-element array.
            catalog[Strings.StringTable.da()] = new PdfArray([intent]);

            // Captures the intent dictionary, so the optional text calls above write straight into
            // it and skip null values.
            void AddOptionalText(string key, string? value)
            {
                if (value is not null)
                    intent[key] = new PdfString(PdfText.EncodeString(value));
            }
        }
        // The catalog is stored only after all of its entries are set.
        PdfReference catalogRef = store.Add(catalog);
        PdfDictionary info = new();
        if (Title != null)
            info[Strings.StringTable.af()] = new PdfString(PdfText.EncodeString(Title));
        if (Author != null)
            info[Strings.StringTable.dB()] = new PdfString(PdfText.EncodeString(Author));
        if (Subject != null)
            info[Strings.StringTable.db()] = new PdfString(PdfText.EncodeString(Subject));
        if (Keywords != null)
            info[Strings.StringTable.dC()] = new PdfString(PdfText.EncodeString(Keywords));
        // The creator falls back to the same fixed string used for the producer entry.
        info[Strings.StringTable.dc()] = new PdfString(PdfText.EncodeString(Creator ?? Strings.StringTable.DR()));
        info[Strings.StringTable.dD()] = new PdfString(PdfText.EncodeString(Strings.StringTable.DR()));
        // Both dates use the captured now, and the modification date uses Modified when it is set.
        info[Strings.StringTable.dd()] = new PdfString(PdfText.EncodeString(PdfDate.Format(now)));
        info[Strings.StringTable.cw()] = new PdfString(PdfText.EncodeString(PdfDate.Format(Modified ?? now)));
        // The PDF/X info entries are written when PdfXInfoKey is Write, and always for X1a2001 and
        // X3. The conformance entry is added only when an identifier exists for that version.
        if (PdfXConformance is PdfXVersion infoPdfXVersion
            && (PdfXInfoKey == PdfXInfoKeyMode.Write || infoPdfXVersion is PdfXVersion.X1a2001 or PdfXVersion.X3))
        {
            info[Strings.StringTable.dE()] = new PdfString(PdfText.EncodeString(PdfXConformanceReport.IdentifierFor(infoPdfXVersion)));
            string? conformanceIdentifier = PdfXConformanceReport.ConformanceIdentifierFor(infoPdfXVersion);
            if (conformanceIdentifier != null)
                info[Strings.StringTable.de()] = new PdfString(PdfText.EncodeString(conformanceIdentifier));
        }
        // The VT version string is written to the info dictionary only for Vt1.
        if (PdfVtConformance == PdfVtVersion.Vt1)
            info[Strings.StringTable.dF()] = new PdfString(PdfText.EncodeString(Strings.StringTable.Dr()));
        // An unset Trapped value becomes false under PDF/X. Without PDF/X it stays null and no
        // entry is written.
        bool? trapped = Trapped;
        if (trapped is null && PdfXConformance is not null)
            trapped = false;
        if (trapped is bool isTrapped)
            info[Strings.StringTable.df()] = new PdfName(isTrapped ? Strings.StringTable.dg() : Strings.StringTable.dG());
        PdfReference infoRef = store.Add(info);
        // The store is written with the catalog and info references. An encryptor, when present,
        // takes over the writing; otherwise the plain writer receives three nulls and the catalog
        // version chosen above.
        return _encryptor is not null
            ? PdfEncryptedWriter.Write(store, catalogRef, infoRef, _encryptor)
            : store.Write(catalogRef, infoRef, null, null, null, catalogVersion);
    }
}
