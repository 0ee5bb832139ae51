/*
 * Turns the pages, resources and settings collected by the builder into the bytes of a finished
 * PDF, all inside one call to BuildCore. Checks run first: the output intent, any PDF/X or PDF/VT
 * claim, and form field names. Die lines and printer marks are then pushed onto the page canvases.
 * Shared resources are written once into a single PdfObjectStore: images, thumbnails and fonts
 * take explicit object numbers from a running counter, and placed pages, extension objects,
 * patterns, soft masks and layer OCGs follow. Each page dictionary uses references reserved in
 * advance, then the catalog, info dictionary and (optionally encrypted) output are produced.
 */
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Writer;
namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Baut ein komplettes PDF-Dokument: Seitenbaum, Ressourcen (Bilder, Schriften, platzierte Seiten), Formulare,
/// Katalog, Metadaten und Dokumentinformationen.
/// </summary>
public sealed partial class PdfDocumentBuilder : ISprungziele
{
    /// <summary>
    /// Runs every step in a fixed order and returns the serialized file. Several steps depend on
    /// earlier ones: die-line and printer-mark layers must exist before the OCGs are written, and
    /// resource names must be known before content streams are encoded. Page references must also
    /// be reserved before links, beads, parts and outlines point at them. Any
    /// InvalidOperationException or ArgumentOutOfRangeException is thrown before the final Write
    /// call, so a failed build returns no bytes.
    /// </summary>
    private byte[] BuildCore()
    {
        // Runs the output intent's own check before anything else, so its failure also stops the
        // build before any object is created.
        OutputIntent?.Validate();

        // The pattern match copies the nullable PdfXConformance into declaredPdfX, so the
        // conformance check only runs when a PDF/X version is actually claimed.
        if (PdfXConformance is { } declaredPdfX)
        {
            // Die Konformität nur beanspruchen, wo sie eingehalten wird: Verstösse werden gemeldet, bevor etwas geschrieben wird.
            PdfXConformanceReport pdfXReport = CheckPdfXConformance(declaredPdfX);

            // The thrown message carries the report's Summary, so the caller sees every reported
            // violation at once instead of only the first.
            if (!pdfXReport.IsConformant) throw new System.InvalidOperationException(
                "Das Dokument beansprucht " + pdfXReport.VersionIdentifier + " (PdfXConformance), erfuellt die Fassung aber nicht. "
                + "Es wurde KEINE Datei geschrieben — ein PDF, das eine PDF/X-Kennung fuehrt und die Regeln bricht, ist schaedlicher als gar keines.\n" + pdfXReport.Summary);
        }

        // A PDF/VT claim with no PDF/X claim also fails here, because null is not equal to
        // PdfXVersion.X4.
        if (PdfVtConformance is not null && PdfXConformance != PdfXVersion.X4)
            throw new System.InvalidOperationException(
                "PdfVtConformance verlangt PdfXConformance = PdfXVersion.X4 (PDF/VT-1 baut auf PDF/X-4 auf, ISO 16612-2). "
                + "Es wurde KEINE Datei geschrieben.");

        // PDF/VT-1 ist ohne Dokumentteil-Hierarchie sinnlos — AddDocumentPart ist genau dafür da.
        if (PdfVtConformance is not null && _documentParts.Count == 0)
            throw new System.InvalidOperationException(
                "PdfVtConformance verlangt mindestens einen registrierten Dokumentteil (AddDocumentPart) — PDF/VT-1 "
                + "ist ohne die /DPart-Hierarchie sinnlos. Es wurde KEINE Datei geschrieben.");

        // Stanzlinien: je benannter Schicht eine Ebene (dokumentweit), danach auf jede Seite anwenden.
        if (DieLines.Count > 0)
        {
            // Names are compared ordinally and deduplicated, and shapes with a null or empty layer
            // name get no layer. Example: die lines on layers "Cut", "Cut" and "Crease" yield two
            // layers.
            foreach (string layerName in DieLines.Select(s => s.DieLine.LayerName).Where(n => !string.IsNullOrEmpty(n)).Distinct(System.StringComparer.Ordinal))
            {
                // _dieLineLayers is a field, so building the same builder again reuses the layer
                // created on the first build instead of adding a second one with the same name.
                if (!_dieLineLayers.ContainsKey(layerName)) _dieLineLayers[layerName] = AddLayer(layerName);
            }
            // A single snapshot list is handed to every page, so all pages receive the same shapes
            // in the same order.
            List<DieLineShape> dieLines = DieLines.ToList();
            // Only the PageCanvas (the third tuple element) matters here; size, rotation and edges
            // are ignored by the deconstruction.
            foreach (var (_, _, page, _, _, _) in _pages)
                page.ApplyDocumentDieLines(dieLines, _dieLineLayers);
        }

        // Druckmarken: die Farbkeile umfassen jede Spotfarbe, die irgendeine Seite nutzt.
        PrinterMarks? printerMarks = PrinterMarks;
        // An empty PrinterMarks object is handled like a missing one: no validation, no layer and
        // no marks.
        if (printerMarks is not null && !printerMarks.IsEmpty)
        {
            // Collects every colour space that names at least one spot colorant, keeps the first
            // space seen for each resource key, and sorts the keys ordinally. Example: pages using
            // keys "CS2", "CS1", "CS2" give a colour bar list of CS1 then CS2, identical on every
            // page.
            List<AlnoTo.Pdf.Colors.PdfColorSpace> inkKeile = _pages
                .SelectMany(p => p.Item3.AllUsedColorSpaces)
                .Where(s => s.SpotColorantNames.Any())
                .GroupBy(s => s.ResourceKey, System.StringComparer.Ordinal).Select(g => g.First())
                .OrderBy(s => s.ResourceKey, System.StringComparer.Ordinal).ToList();
            // All pages are validated before any page receives marks, so an invalid page stops the
            // build without half the pages having been marked.
            foreach (var (_, _, page, _, _, _) in _pages)
                page.ValidateDocumentPrinterMarks(printerMarks, inkKeile);
            // Eine Druckmarken-Ebene für alle Seiten, nur wenn ein Ebenenname gesetzt ist.
            PdfLayer? markenEbene = null;
            // The ??= keeps the layer from a previous build, so repeated builds do not add a new
            // printer-mark layer each time.
            if (!string.IsNullOrEmpty(printerMarks.LayerName))
            {
                _printerMarkLayer ??= AddLayer(printerMarks.LayerName);
                markenEbene = _printerMarkLayer;
            }
            foreach (var (_, _, page, _, _, _) in _pages)
                page.ApplyDocumentPrinterMarks(printerMarks, inkKeile, markenEbene);
        }

        // Feldnamen prüfen: mehrere Widgets derselben Feldart unter einem Namen sind eine gültige Gruppe;
        // unterschiedliche Feldarten oder Optionsgruppen unter einem Namen werden abgewiesen.
        List<PendingFormField> formFieldList = _pages.SelectMany(p => p.Item3.FormFields).ToList();
        // Groups fields from all pages by exact, case-sensitive name. Example: two AddTextField
        // calls named "Email" pass as one field with two widgets. A text field and a check box
        // both named "X" throw, and so does any name shared by a radio group.
        foreach (IGrouping<string, PendingFormField> nameGroup in formFieldList.GroupBy(f => f.Name, StringComparer.Ordinal))
        {
            if (nameGroup.Count() > 1)
            {
                bool hatGruppe = nameGroup.Any(f => f is PendingRadioGroupField);
                // The check passes only when every field with that name has exactly the same
                // runtime type, which is what later allows merging them under one parent
                // dictionary.
                if (!hatGruppe && nameGroup.Select(f => f.GetType()).Distinct().Count() <= 1) continue;
                throw new System.InvalidOperationException(
                    "Feldname '" + nameGroup.Key + "' ist mehrfach registriert mit unterschiedlicher Feldart oder als "
                    + "Optionsgruppe. Mehrere Widgets DESSELBEN Feldes (KDX13) sind nur innerhalb derselben Feldart erlaubt "
                    + "(z. B. zweimal AddTextField); eine Optionsgruppe traegt ihre Mehrfach-Widgets bereits selbst (FormFieldFrame.RadioGroup).");
            }
        }
        // Because formFieldList covers every page, anyForm is true whenever any page has a field.
        // This is why the null-forgiving uses of formFieldContext inside the page loop never see
        // null.
        bool anyForm = formFieldList.Count > 0;

        // Collects name, reference and widget dictionary for every emitted field, so fields
        // sharing a name can be merged after all pages are done.
        var formFieldDicts = new List<(string Name, PdfReference Ref, PdfDictionary Dict)>();
        var objects = new PdfObjectStore();

        // The shared context carries the form font and the compression choice for all widget
        // appearances. It is created only when there is a form, so documents without fields get no
        // form font objects.
        var formFieldContext = anyForm
            ? new FormFieldEmitContext(objects, new AlnoTo.Fonts.ResolvedFont(FormFieldPhysicalFont, null, default), CompressStreams)
            : null;
        // Bilder einmalig einbetten (dokumentweite Wiederverwendung).
        var imageRefs = new Dictionary<string, PdfReference>();
        // Explicit numbering starts at 1. Each Embed call reports the next free number, which is
        // threaded through images, thumbnails and fonts in that order.
        int nextObjectNumber = 1;
        // Each registry entry is embedded exactly once, and pages refer to it by resource name
        // through imageRefs, however often it is drawn.
        foreach (ImageRegistry.ImageEntry entry in _imageRegistry.Images)
        {
            string resourceName = entry.ResourceName;
            // Embed may produce more than one object (for example an image together with related
            // objects). All of them are added under their own ids, and only ImageReference is used
            // as the resource.
            AlnoTo.Pdf.Content.EmbeddedImage embedded = entry.Resolve().Embed(nextObjectNumber);
            foreach ((PdfObjectId objId, PdfObject obj) in embedded.Objects)
                objects.AddWithId(objId, obj);
            imageRefs[resourceName] = embedded.ImageReference;
            nextObjectNumber = embedded.NextObjectNumber;
        }

        // Vorschaubilder (/Thumb) einbetten — genau einmal je Seite.
        var thumbnailRefs = new Dictionary<int, PdfReference>();
        // Keyed by page index, so the page loop below can attach /Thumb without looking at the
        // thumbnail again. Pages without a thumbnail get no entry.
        for (int i = 0; i < _pages.Count; i++)
        {
            AlnoTo.Pdf.Content.IRasterImage? thumb = _pages[i].Item3.Thumbnail;
            if (thumb is null) continue;
            AlnoTo.Pdf.Content.EmbeddedImage embedded = thumb.Embed(nextObjectNumber);
            foreach ((PdfObjectId objId, PdfObject obj) in embedded.Objects)
                objects.AddWithId(objId, obj);
            thumbnailRefs[i] = embedded.ImageReference;
            nextObjectNumber = embedded.NextObjectNumber;
        }

        // Schriften nach Standardschrift bzw. eingebettetem Programm gruppieren.
        (List<KeyValuePair<StandardFont, List<PdfFont>>> standardFontsByVariant, List<KeyValuePair<string, List<PdfFont>>> embeddedFontsByVariant) =
            GroupUsedFontHandles();

        // Stabile Ressourcennamen je Schrift-Handle.
        var resourceNameByFont = new Dictionary<PdfFont, string>(ReferenceEqualityComparer.Instance);
        // Standard-font groups are numbered from 1 in the order GroupUsedFontHandles returns them.
        // Example: two groups give "SF1" and "SF2", and every handle in a group shares its group's
        // name.
        int standardNumber = 0;
        foreach (KeyValuePair<StandardFont, List<PdfFont>> standardGroup in standardFontsByVariant)
        {
            standardNumber++;
            string resourceName = "SF" + standardNumber;
            foreach (PdfFont member in standardGroup.Value)
                resourceNameByFont[member] = resourceName;
        }

        // The three dictionaries below are all keyed by the "TTn" resource name. The GlyphIds and
        // LigatedGlyphIds helpers look up the subset program and GID map through a font handle's
        // resource name.
        var embeddedFontRefs = new Dictionary<string, PdfReference>();
        var subsetProgramsByName = new Dictionary<string, TrueTypeFont>(); // Subset-Programm je eingebetteter Ressource
        var glyphMapsByName = new Dictionary<string, IReadOnlyDictionary<int, int>>(); // alt-GID→neu-GID je eingebetteter Ressource
        // Font numbering continues where images and thumbnails stopped, so the explicitly numbered
        // objects never overlap.
        int nextFontObjectNumber = nextObjectNumber;
        int fontFamilyNumber = 0;
        foreach (KeyValuePair<string, List<PdfFont>> familyGroup in embeddedFontsByVariant)
        {
            fontFamilyNumber++;
            string resourceName = "TT" + fontFamilyNumber;
            List<PdfFont> familyMembers = familyGroup.Value;
            // Only the first member decides whether the program is embedded fully and which
            // program is embedded. The other members only add their glyphs and ligatures to the
            // shared subset.
            PdfFont representative = familyMembers[0]; // alle haben dasselbe Programm
            // Benötigte Glyphen über alle Varianten vereinigen — ein einziges Subset für das gemeinsame Programm.
            var usedGlyphs = new HashSet<int>();
            var ligatureChars = new Dictionary<int, string>(); // Ligatur-Glyph → Zeichen über alle Varianten
            foreach (PdfFont member in familyMembers)
            {
                // The union keeps each glyph once. Example: variants using {3, 7} and {7, 9} give
                // one subset with {3, 7, 9}.
                usedGlyphs.UnionWith(member.UsedGlyphIds);
                // If two variants map the same ligature glyph to text, the member processed later
                // wins.
                foreach ((int gid, string chars) in member.LigatureText) ligatureChars[gid] = chars;
            }
            // Vollständig einbetten nur, wo die Schrift es verlangt; sonst auf das benötigte Subset beschränken.
            EmbeddedFontResult embedded = representative.EmbedFullFont
                ? FontEmbedder.EmbedFull(representative.Program, nextFontObjectNumber, CompressStreams, null)
                : FontEmbedder.Embed(representative.Program, usedGlyphs, nextFontObjectNumber, CompressStreams, ligatureChars.Count > 0 ? ligatureChars : null);
            // Each family's objects use the numbers from nextFontObjectNumber up to the
            // NextObjectNumber reported by the embedder.
            foreach ((PdfObjectId objId, PdfObject obj) in embedded.Objects)
                objects.AddWithId(objId, obj);
            embeddedFontRefs[resourceName] = embedded.Type0Reference;
            // The subset program and GID map are stored per resource so content encoding can
            // translate the original glyph ids into the ids of the embedded subset.
            subsetProgramsByName[resourceName] = embedded.SubsetProgram;
            glyphMapsByName[resourceName] = embedded.GlyphMap;
            nextFontObjectNumber = embedded.NextObjectNumber;
            // Every variant handle in the family is mapped to the same "TTn" name, so content
            // written through any of them selects the one shared font object.
            foreach (PdfFont member in familyMembers)
                resourceNameByFont[member] = resourceName;
        }

        // Alle folgenden Objekte frisch vergeben (nach den Schriften).
        objects.SeedNextNumber(nextFontObjectNumber);

        // Platzierte PDF-Seiten: je genutzter Seite genau ein Form-XObject; verkleinerte Bilder ersetzen die Quellbilder.
        var placedRefs = new Dictionary<string, PdfReference>(System.StringComparer.Ordinal);
        // Per placed source document, a map from an index to a replacement image reference. The
        // downsampler fills it first, and the loop below passes one shared map per source to every
        // page taken from that source.
        var placedOverrides = new Dictionary<string, Dictionary<int, PdfReference>>(System.StringComparer.Ordinal);
        PlacedPageDownsamplePlan? downsamplePlan = _placedPageDownsamplePlan; // null, wenn nichts verkleinert wird
        if (downsamplePlan is not null)
            PlacedPageImageDownsampler.Apply(downsamplePlan, objects, placedOverrides);
        // Entries whose source has no downsampled images still get an empty override map.
        // BuildFormXObject therefore always receives a map, and pages from the same source share
        // it.
        foreach (PlacedPageEntry entry in _placedPageRegistry.Entries)
        {
            if (!placedOverrides.TryGetValue(entry.SourceKey, out Dictionary<int, PdfReference>? imageOverrides))
            {
                imageOverrides = new Dictionary<int, PdfReference>();
                placedOverrides[entry.SourceKey] = imageOverrides;
            }
            PdfStream formXObject = PdfPageImporter.BuildFormXObject(_placedPageRegistry.Document(entry.SourceKey), entry.PageIndex, entry.Geometry, objects, imageOverrides, CompressStreams);
            // The resource name is the key pages use in their /XObject resources to draw the
            // imported page.
            placedRefs[entry.ResourceName] = objects.Add(formXObject);
        }

        // Dokumenterweiterungen schreiben ihre eigenen Objekte.
        var extensionRefs = new Dictionary<string, PdfReference>(System.StringComparer.Ordinal);
        // Only registered extensions that implement IPdfDokumentObjekte are called. They add
        // objects and their references to extensionRefs under their own keys, and these are passed
        // on to each page's resources.
        foreach (IPdfDokumentObjekte extension in _dokumentErweiterungen.Values.OfType<IPdfDokumentObjekte>())
            extension.SchreibeObjekte(objects, CompressStreams, extensionRefs);

        // Referenz-XObjects genau einmal schreiben.
        var referenceXObjectRefs = new Dictionary<string, PdfReference>();
        // Each registered entry becomes one form XObject. The reference is stored under its
        // resource name for BuildResources.
        foreach (ReferenceXObjectEntry entry in _referenceXObjectRegistry.Entries)
        {
            referenceXObjectRefs[entry.ResourceName] = objects.Add(ReferenceXObjectRegistry.BuildFormXObject(entry, CompressStreams));
        }

        // Kachelmuster (pattern) einmal schreiben — je Nutzung nur die Referenz als Ressource.
        var tilingPatternRefs = new Dictionary<string, PdfReference>();
        // Pages that use the same pattern entry share one indirect pattern object through
        // tilingPatternRefs.
        foreach (TilingPatternEntry entry in _tilingPatternRegistry.Entries)
        {
            tilingPatternRefs[entry.ResourceName] = objects.Add(TilingPatternRegistry.BuildPatternObject(entry, CompressStreams));
        }

        // Softmasken: je Maske einmal ein Masken-Form-XObject samt Soft-Mask-Dictionary.
        var softMaskDicts = new Dictionary<string, PdfObject>();
        // The mask group is written as an indirect form XObject. The soft-mask dictionary itself
        // stays direct and is keyed by resource name so BuildResources can place it in the
        // ExtGState that uses it.
        foreach (SoftMaskEntry entry in _softMaskRegistry.Entries)
        {
            PdfReference maskenRef = objects.Add(SoftMaskRegistry.BuildFormXObject(entry, CompressStreams));
            softMaskDicts[entry.ResourceName] = new PdfDictionary
            {
                ["Type"] = new PdfName("Mask"),
                ["S"] = new PdfName(entry.Mask.Type == SoftMaskType.Alpha ? "Alpha" : "Luminosity"),
                ["G"] = maskenRef,
            };
        }

        // Ebenen einmal als OCG-Dictionaries schreiben.
        var layerOcgRefs = new Dictionary<PdfLayer, PdfReference>(ReferenceEqualityComparer.Instance);
        // Layers are keyed by reference, not by name, so two layers with the same name still get
        // separate OCGs.
        foreach (PdfLayer layer in _layers)
        {
            var ocg = new PdfDictionary
            {
                ["Type"] = new PdfName("OCG"),
                ["Name"] = new PdfString(PdfText.EncodeString(layer.Name)),
            };
            // Non-printable layers get a /Usage dictionary. The auto-state entries built later for
            // /OCProperties refer to exactly these layers.
            if (!layer.Printable)
            {
                ocg["Usage"] = new PdfDictionary
                {
                    ["Print"] = new PdfDictionary { ["PrintState"] = new PdfName("OFF") },
                    ["View"] = new PdfDictionary { ["ViewState"] = new PdfName("ON") }, // auf dem Bildschirm bleibt sie sichtbar
                };
            }
            layerOcgRefs[layer] = objects.Add(ocg);
        }

        // These three dictionaries start empty and the same instances are passed to every
        // BuildResources call, so entries collected for one page are visible while later pages are
        // built.
        var shadings = new Dictionary<string, PdfObject>(System.StringComparer.Ordinal);
        var extGStates = new Dictionary<string, PdfObject>(System.StringComparer.Ordinal);
        var colorSpaces = new Dictionary<string, PdfObject>(System.StringComparer.Ordinal);
        // The next two delegates are handed to BuildResources and ToContentBytes, so those methods
        // can add indirect objects and look up font resource names without getting the store or
        // the maps directly.
        PdfReference AddIndirect(PdfObject o) => objects.Add(o);
        string ResourceName(PdfFont font) => resourceNameByFont[font];
        // Turns text into the glyph ids that must appear in the content stream for the embedded
        // font. The lookup throws KeyNotFoundException if the font handle was never grouped as an
        // embedded font, because only embedded fonts have entries in subsetProgramsByName.
        IReadOnlyList<int> GlyphIds(PdfFont font, string text)
        {
            string resourceName = resourceNameByFont[font];
            TrueTypeFont program = subsetProgramsByName[resourceName];
            // With GSUB the ligated ids are original-font ids and are remapped through the subset
            // map. Example: with the map {5→1, 17→2}, ligated ids [5, 17, 40] become [1, 2, 0],
            // and 0 is the .notdef glyph.
            if (font.AppliesGsub && !program.IsCidKeyedCff)
            {
                // GSUB-Glyphen (Ligaturen) über die Glyphenabbildung des Subsets führen.
                IReadOnlyDictionary<int, int> esc = glyphMapsByName[resourceName];
                IReadOnlyList<int> alteStueckchen = font.LigatedGlyphIds(text);
                int[] neu = new int[alteStueckchen.Count];
                for (int i = 0; i < alteStueckchen.Count; i++) neu[i] = esc.TryGetValue(alteStueckchen[i], out int s) ? s : 0;
                return neu;
            }
            // Without GSUB, ids come from the subset program's own cmap lookup for the text.
            IReadOnlyList<int> gids = program.GlyphIdsForText(text);
            if (!program.IsCidKeyedCff) return gids; // TrueType/Identity: Subset-GID = altes cmap-GID (identisch)
            // CID-keyed CFF subsets renumber glyphs, so each id is translated through the map. Ids
            // missing from the map become 0 in the same way as above.
            IReadOnlyDictionary<int, int> remap = glyphMapsByName[resourceName];
            var mapped = new int[gids.Count];
            for (int i = 0; i < gids.Count; i++) mapped[i] = remap.TryGetValue(gids[i], out int n) ? n : 0;
            return mapped;
        }

        // Same remapping as in the GSUB branch, but for glyph ids that the caller has already
        // shaped. Missing ids become 0.
        IReadOnlyList<int> LigatedGlyphIds(PdfFont font, IReadOnlyList<int> gids)
        {
            IReadOnlyDictionary<int, int> esc = glyphMapsByName[resourceNameByFont[font]];
            var alteStueckchen = new int[gids.Count];
            for (int i = 0; i < gids.Count; i++) alteStueckchen[i] = esc.TryGetValue(gids[i], out int s) ? s : 0;
            return alteStueckchen;
        }

        // Builds the /Order array for the default layer configuration: each layer appears as its
        // OCG reference, followed by a nested array of its children.
        PdfArray BuildLayerOrder(IReadOnlyList<PdfLayer> layers, Dictionary<PdfLayer, PdfReference> refs)
        {
            var byName = new Dictionary<string, PdfLayer>(StringComparer.Ordinal);
            // TryAdd keeps the first layer for each name, so a parent name shared by several
            // layers resolves to the one registered first.
            foreach (PdfLayer l in layers) { byName.TryAdd(l.Name, l); }
            Dictionary<PdfLayer, PdfLayer?> parent = new(ReferenceEqualityComparer.Instance); // Wurzel: null
            foreach (PdfLayer l in layers)
            {
                // A layer whose ParentName is null or not found among the layers becomes a root.
                parent[l] = l.ParentName is { } pn && byName.TryGetValue(pn, out PdfLayer? p)
                    ? p : null; // unbekannter Elternname → Wurzel
            }
            var children = new Dictionary<PdfLayer, List<PdfLayer>>(ReferenceEqualityComparer.Instance);
            var roots = new List<PdfLayer>();
            // Roots and children keep the order of the layer list. Example: A (root), B (parent A)
            // and C (root) give [A, [B], C].
            foreach (PdfLayer l in layers)
            {
                PdfLayer? p = parent[l];
                if (p is not null)
                {
                    if (!children.TryGetValue(p, out List<PdfLayer>? list)) children[p] = list = new List<PdfLayer>();
                    list.Add(l);
                }
                else roots.Add(l);
            }
            return Walk(roots);

            PdfArray Walk(List<PdfLayer> level)
            {
                var arr = new PdfArray();
                foreach (PdfLayer l in level)
                {
                    // A group layer adds no reference of its own, only its children's array.
                    // Example: group G with children X and Y gives [[X, Y]].
                    if (!l.IsGroup) arr.Add(refs[l]); // Gruppe: nur ihre Kinder tragen eine OCG; die Gruppe selbst schaltet nichts
                    if (children.TryGetValue(l, out List<PdfLayer>? kids)) arr.Add(Walk(kids));
                }
                return arr;
            }
        }

        // Seitenbaum-Wurzel und je Seite eine Referenz vorab reservieren.
        PdfReference pagesObjRef = objects.Reserve();

        // One reserved reference per page, in page order. Links, widgets, beads, named
        // destinations, parts and outlines can point at any page, including pages not yet built.
        var orderedPageRefs = new List<PdfReference>();
        for (int i = 0; i < _pages.Count; i++)
            orderedPageRefs.Add(objects.Reserve());

        // Each finished page dictionary is also kept here by index, so associated files and
        // document parts can add /AF and /DPart to it after the page loop.
        var pageDicts = new PdfDictionary[_pages.Count];
        // StructParents-Schlüssel je Seite mit markiertem Inhalt.
        var structParents = new Dictionary<int, int>();
        // Keys are handed out consecutively, only to pages that carry marked content, and only
        // when tagging is on. Example: marked content on pages 0 and 2 gives keys 0 and 1.
        if (_taggingLanguage is not null)
            for (int i = 0; i < _pages.Count; i++) if (_pages[i].Item3.MarkedContent.Count > 0) structParents[i] = structParents.Count;

        for (int pageIndex = 0; pageIndex < _pages.Count; pageIndex++)
        {
            (PageSize size, bool doublePage, PageCanvas page, int rotation, PageBleed trimboxEdges, PageBleed whitespaceEdges) = _pages[pageIndex];

            // A double page doubles the trim width. Example: a width of 300 pt becomes 600 pt.
            double trimWidthPoints = doublePage ? size.WidthPoints * 2 : size.WidthPoints;
            double trimHeightPoints = size.HeightPoints;
            // The media box stacks the extra white margin, the bleed edge and the trim width on
            // each side. Example: 20 + 9 + 100 + 9 + 20 = 158 pt.
            double pageWidthPoints = whitespaceEdges.Left + trimboxEdges.Left + trimWidthPoints + trimboxEdges.Right + whitespaceEdges.Right;
            double pageHeightPoints = whitespaceEdges.Bottom + trimboxEdges.Bottom + trimHeightPoints + trimboxEdges.Top + whitespaceEdges.Top;

            var pageDict = new PdfDictionary
            {
                ["Type"] = new PdfName("Page"),
                ["Parent"] = pagesObjRef,
                ["MediaBox"] = new PdfArray { new PdfReal(0), new PdfReal(0), new PdfReal(pageWidthPoints), new PdfReal(pageHeightPoints) },
                ["Resources"] = BuildResources(page, imageRefs, placedRefs, extensionRefs, referenceXObjectRefs, tilingPatternRefs, softMaskDicts, embeddedFontRefs, resourceNameByFont, layerOcgRefs, shadings, extGStates, colorSpaces, AddIndirect),
            };
            // BleedBox und TrimBox schreiben, wenn Ränder gesetzt sind oder PDF/X verlangt wird;
            // die Invariante TrimBox ⊆ BleedBox ⊆ MediaBox wird dabei geprüft.
            if (!(trimboxEdges.IsNone && whitespaceEdges.IsNone) || PdfXConformance is not null)
            {
                // With the example numbers (whitespace 20, bleed 9, trim 100) the bleed box runs
                // from 20 to 138 and the trim box from 29 to 129, both inside the media box 0 to
                // 158.
                double bleedLeftPoints = whitespaceEdges.Left, bleedBottomPoints = whitespaceEdges.Bottom;
                double bleedRightPoints = whitespaceEdges.Left + trimboxEdges.Left + trimWidthPoints + trimboxEdges.Right;
                double bleedTopPoints = whitespaceEdges.Bottom + trimboxEdges.Bottom + trimHeightPoints + trimboxEdges.Top;
                double trimLeftPoints = whitespaceEdges.Left + trimboxEdges.Left, trimBottomPoints = whitespaceEdges.Bottom + trimboxEdges.Bottom;
                double trimRightPoints = trimLeftPoints + trimWidthPoints;
                double trimTopPoints = trimBottomPoints + trimHeightPoints;
                // This can only fail when edge values are negative. Example: a bleed edge of -5
                // puts the trim box outside the bleed box, and the page is rejected.
                if (trimLeftPoints < bleedLeftPoints || trimBottomPoints < bleedBottomPoints || trimRightPoints > bleedRightPoints || trimTopPoints > bleedTopPoints
                    || bleedLeftPoints < 0 || bleedBottomPoints < 0 || bleedRightPoints > pageWidthPoints || bleedTopPoints > pageHeightPoints)
                    throw new System.InvalidOperationException($"Die Seitenrahmen der Seite {pageIndex} verletzen die Invariante TrimBox ⊆ BleedBox ⊆ MediaBox.");
                // Under PDF/X both boxes are written even without edges. In that case they equal
                // the media box.
                pageDict["BleedBox"] = new PdfArray { new PdfReal(bleedLeftPoints), new PdfReal(bleedBottomPoints), new PdfReal(bleedRightPoints), new PdfReal(bleedTopPoints) };
                pageDict["TrimBox"] = new PdfArray { new PdfReal(trimLeftPoints), new PdfReal(trimBottomPoints), new PdfReal(trimRightPoints), new PdfReal(trimTopPoints) };
            }
            // Transparenzgruppe der Seite nur für PDF/X-Fassungen, die Transparenz erlauben, und nur bei transparentem Inhalt;
            // der Blending-Farbraum folgt der Ausgabeintention.
            if (PdfXConformance is { } groupPdfXVersion && groupPdfXVersion is not (PdfXVersion.X1a or PdfXVersion.X3))
            {
                if (PageUsesTransparency(page))
                    if (BlendingColorSpaceName() is { } groupColorSpace) pageDict["Group"] = new PdfDictionary
                    {
                        ["Type"] = new PdfName("Group"),
                        ["S"] = new PdfName("Transparency"),
                        ["CS"] = new PdfName(groupColorSpace),
                    };
            }

            // A rotation of 0 is left out, which is the same as no /Rotate entry.
            if (rotation != 0) pageDict["Rotate"] = new PdfInteger(rotation);

            // Tab-Reihenfolge nach Struktur, wenn das Dokument getaggt wird.
            if (_taggingLanguage is not null) pageDict["Tabs"] = new PdfName("S");
            // Seitenübergang (/Trans) und Anzeigedauer (/Dur).
            if (page.Transition is { } transition) pageDict["Trans"] = transition.BuildDictionary();
            // Duration and transition are written only when the canvas sets them.
            if (page.DisplayDuration is { } duration) pageDict["Dur"] = new PdfReal(duration);
            // The dictionary lookup uses the page index, matching the keys stored when thumbnails
            // were embedded.
            if (thumbnailRefs.TryGetValue(pageIndex, out PdfReference? thumbRef)) pageDict["Thumb"] = thumbRef;

            // Georeferenzierung: /VP-Viewports der Seite.
            if (page.GeoReferences.Count > 0) pageDict["VP"] = new PdfArray(page.GeoReferences.Select(g => (PdfObject)g.BuildViewport()));

            // Pages without content get no /Contents entry at all, not an empty stream.
            if (page.HasContent)
            {
                // The three delegates let the canvas write font resource names and subset glyph
                // ids without access to the font maps.
                byte[] contentBytes = page.ToContentBytes(ResourceName, GlyphIds, LigatedGlyphIds);
                PdfStream contentStream = CompressStreams
                    ? FlateEncoder.CompressStream(new PdfDictionary(), contentBytes)
                    : new PdfStream(new PdfDictionary(), contentBytes);
                pageDict["Contents"] = objects.Add(contentStream);
            }

            // Benannte Sprungmarken dieser Seite registrieren (GoTo-Ziele).
            foreach ((string name, double x, double y) in page.RunDestinations)
                _namedDestinations.TryAdd(name, (pageIndex, double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0));

            // Interaktive Links dieser Seite: je Link eine /Link-Annotation ohne sichtbaren Rahmen.
            var annotRefs = new List<PdfObject>();
            // Links are written in the canvas's order. The /P entry uses the page's reserved
            // reference, so it is valid before the page dictionary is set.
            foreach ((AlnoTo.Pdf.Pages.PdfRectangle rect, LinkAction action) in page.Links)
            {
                var annot = new PdfDictionary
                {
                    ["Type"] = new PdfName("Annot"),
                    ["Subtype"] = new PdfName("Link"),
                    ["Rect"] = new PdfArray { new PdfReal(rect.Left), new PdfReal(rect.Bottom), new PdfReal(rect.Right), new PdfReal(rect.Top) },
                    ["Border"] = new PdfArray { new PdfInteger(0), new PdfInteger(0), new PdfInteger(0) }, // kein sichtbarer Rahmen
                    ["P"] = orderedPageRefs[pageIndex],
                    ["A"] = BuildLinkAction(action),
                };
                annotRefs.Add(objects.Add(annot));
            }

            // Medien-Annotationen: Mediendaten als /EmbeddedFile hinter einem /Filespec, ein MediaClip mit Rendition
            // und eine /Screen-Annotation mit /Rendition-Aktion.
            foreach (ScreenAnnotation scr in page.ScreenAnnotations)
            {
                // The media bytes are stored uncompressed as an embedded file whose /Subtype is
                // the MIME type.
                var mediaData = new PdfStream(new PdfDictionary
                {
                    ["Type"] = new PdfName("EmbeddedFile"),
                    ["Subtype"] = new PdfName(scr.MimeType),
                }, scr.Media);
                PdfReference mediaDatei = objects.Add(mediaData);
                // A missing title falls back to "media" for the file name, while /N and /T are
                // left out entirely.
                string title = scr.Title ?? "media";
                var fileSpec = new PdfDictionary
                {
                    ["Type"] = new PdfName("Filespec"),
                    ["F"] = new PdfString(PdfText.EncodeString(title)),
                    ["UF"] = new PdfString(PdfText.EncodeString(title)),
                    ["EF"] = new PdfDictionary { ["F"] = mediaDatei },
                };
                PdfReference fileSpecRef = objects.Add(fileSpec);
                var mediaClip = new PdfDictionary
                {
                    ["Type"] = new PdfName("MediaClip"),
                    ["S"] = new PdfName("MCD"),
                    ["CT"] = new PdfString(PdfText.EncodeString(scr.MimeType)),
                    ["D"] = fileSpecRef,
                };
                if (scr.Title is { } clipTitle) mediaClip["N"] = new PdfString(PdfText.EncodeString(clipTitle));
                // The rendition uses a media clip inline, added as its own indirect object.
                var rendition = new PdfDictionary { ["Type"] = new PdfName("Rendition"), ["S"] = new PdfName("MR"), ["C"] = objects.Add(mediaClip) };
                PdfReference renditionRef = objects.Add(rendition);
                var screenAnnot = new PdfDictionary
                {
                    ["Type"] = new PdfName("Annot"),
                    ["Subtype"] = new PdfName("Screen"),
                    ["Rect"] = new PdfArray { new PdfReal(scr.Llx), new PdfReal(scr.Lly), new PdfReal(scr.Urx), new PdfReal(scr.Ury) },
                    ["P"] = orderedPageRefs[pageIndex],
                };
                if (scr.Title is { } scrTitle) screenAnnot["T"] = new PdfString(PdfText.EncodeString(scrTitle));
                PdfReference screenRef = objects.Add(screenAnnot); // vor der /A-Aktion, die auf die Annotation selbst zeigt
                // /OP 0 is the play operation, and /AN points back at this annotation so the
                // viewer knows where to play the rendition.
                screenAnnot["A"] = new PdfDictionary { ["Type"] = new PdfName("Action"), ["S"] = new PdfName("Rendition"), ["OP"] = new PdfInteger(0), ["AN"] = screenRef, ["R"] = renditionRef };
                annotRefs.Add(screenRef);
            }

            // Formularfelder der Seite → Widget-Annotationen dieser Seite.
            foreach (PendingFormField field in page.FormFields)
            {
                // Field types not listed here produce no widget and are not registered as a form
                // field.
                switch (field)
                {
                    case PendingTextField text:
                        // Each widget knows its page through the reserved page reference and is
                        // listed both as a page annotation and as a form field candidate.
                        PdfDictionary textWidget = EmitTextField(formFieldContext!, text, orderedPageRefs[pageIndex]);
                        PdfReference textRef = objects.Add(textWidget);
                        formFieldDicts.Add((text.Name, textRef, textWidget));
                        annotRefs.Add(textRef);
                        break;
                    case PendingCheckBoxField cb:
                        PdfDictionary cbWidget = EmitCheckBoxField(formFieldContext!, cb, orderedPageRefs[pageIndex]);
                        PdfReference cbRef = objects.Add(cbWidget);
                        formFieldDicts.Add((cb.Name, cbRef, cbWidget));
                        annotRefs.Add(cbRef);
                        break;
                    case PendingRadioGroupField rg:
                        // Eine Optionsgruppe trägt ihre Widgets selbst; diese landen direkt in den Annotationen der Seite.
                        PdfReference rgRef = EmitRadioGroupField(formFieldContext!, rg, orderedPageRefs[pageIndex], annotRefs);
                        // A radio group never shares its name with another field, because the
                        // earlier name check throws in that case. It therefore always reaches the
                        // single-member branch of the merge, and its null dictionary is never
                        // read.
                        formFieldDicts.Add((rg.Name, rgRef, null!));
                        break;
                    case PendingComboBoxField combo:
                        PdfDictionary comboWidget = EmitComboBoxField(formFieldContext!, combo, orderedPageRefs[pageIndex]);
                        PdfReference comboRef = objects.Add(comboWidget);
                        formFieldDicts.Add((combo.Name, comboRef, comboWidget));
                        annotRefs.Add(comboRef);
                        break;
                    case PendingListBoxField list:
                        PdfDictionary listWidget = EmitListBoxField(formFieldContext!, list, orderedPageRefs[pageIndex]);
                        PdfReference listRef = objects.Add(listWidget);
                        formFieldDicts.Add((list.Name, listRef, listWidget));
                        annotRefs.Add(listRef);
                        break;
                    case PendingPushButtonField pb:
                        PdfDictionary pbWidget = EmitPushButtonField(formFieldContext!, pb, orderedPageRefs[pageIndex]);
                        PdfReference pbRef = objects.Add(pbWidget);
                        formFieldDicts.Add((pb.Name, pbRef, pbWidget));
                        annotRefs.Add(pbRef);
                        break;
                }
            }

            // An empty annotation list adds no /Annots entry.
            if (annotRefs.Count > 0) pageDict["Annots"] = new PdfArray(annotRefs);
            // StructParents: Schlüssel in den ParentTree für den markierten Inhalt dieser Seite.
            if (structParents.TryGetValue(pageIndex, out int spKey)) pageDict["StructParents"] = new PdfInteger(spKey);

            pageDicts[pageIndex] = pageDict;
            // The reserved page reference now points at the finished dictionary. The same instance
            // stays in pageDicts for the later additions.
            objects.Set(orderedPageRefs[pageIndex], pageDict);
        }

        // Artikelfäden: je Faden ein /Thread mit zyklisch verketteten /Bead-Dictionaries (/T, /R, /P, /N, /V).
        PdfObject? threadsObject = null;
        // Threads without beads are skipped. If every thread is empty, no /Threads entry is
        // written.
        if (_articleThreads.Count > 0)
        {
            var threadRefs = new List<PdfObject>();
            foreach (ArticleThread thread in _articleThreads)
            {
                if (thread.Beads.Count == 0) continue;
                var beziehungCrop = new List<PdfDictionary>();
                var beziehungVerweise = new List<PdfReference>();
                // All bead dictionaries are added first so every bead's reference exists before
                // the next and previous links are filled in.
                foreach (var _ in thread.Beads)
                {
                    var bead = new PdfDictionary { ["Type"] = new PdfName("Bead") };
                    beziehungCrop.Add(bead);
                    beziehungVerweise.Add(objects.Add(bead));
                }
                // /F points at the first bead, and the thread's /I carries the title.
                var faden = new PdfDictionary { ["Type"] = new PdfName("Thread"), ["I"] = new PdfDictionary { ["Title"] = new PdfString(PdfText.EncodeString(thread.Title)) }, ["F"] = beziehungVerweise[0] };
                PdfReference threadRef = objects.Add(faden);
                for (int i = 0; i < beziehungCrop.Count; i++)
                {
                    (PageCanvas page, double x, double y, double breite, double höhe) = thread.Beads[i];
                    beziehungCrop[i]["T"] = threadRef;
                    beziehungCrop[i]["R"] = new PdfArray(new PdfObject[] { new PdfReal(x), new PdfReal(y), new PdfReal(breite), new PdfReal(höhe) });
                    // Pages are matched by canvas identity. A bead on a canvas that is not part of
                    // this document gets no /P entry.
                    int seitenIndex = _pages.FindIndex(p => ReferenceEquals(p.Item3, page));
                    if (seitenIndex >= 0) beziehungCrop[i]["P"] = orderedPageRefs[seitenIndex];
                    // Example with three beads: bead 0 has N = 1 and V = 2, and bead 2 has N = 0
                    // and V = 1. A single bead points at itself both ways.
                    beziehungCrop[i]["N"] = beziehungVerweise[(i + 1) % beziehungCrop.Count]; // Vor (zyklisch)
                    beziehungCrop[i]["V"] = beziehungVerweise[(i - 1 + beziehungCrop.Count) % beziehungCrop.Count]; // Zurück (zyklisch)
                }
                threadRefs.Add(threadRef);
            }
            if (threadRefs.Count > 0) threadsObject = new PdfArray(threadRefs);
        }

        // Felder mit mehreren Widgets unter einem gemeinsamen Stammdictionary zusammenfassen: /FT, /T, /Kids
        // und die gemeinsamen Schlüssel wandern dorthin, die Widgets verweisen per /Parent darauf.
        var fieldRefs = new List<PdfReference>();
        var fieldRefsByName = new Dictionary<string, PdfReference>(System.StringComparer.Ordinal);
        // Fields are grouped by exact name. Fields without a shared name go straight into /Fields,
        // and a shared name gets one parent in /Fields instead of its widgets.
        foreach (IGrouping<string, (string Name, PdfReference Ref, PdfDictionary Dict)> gruppe in formFieldDicts.GroupBy(f => f.Name, System.StringComparer.Ordinal))
        {
            List<(string Name, PdfReference Ref, PdfDictionary Dict)> mitglieder = gruppe.ToList();
            if (mitglieder.Count == 1)
            {
                fieldRefs.Add(mitglieder[0].Ref);
                fieldRefsByName[gruppe.Key] = mitglieder[0].Ref;
                continue;
            }
            // Type, name and the shared keys are copied from the first widget, which relies on the
            // earlier check that all widgets under one name have the same field type.
            PdfDictionary stamm = mitglieder[0].Dict;
            var aber = new PdfDictionary { ["FT"] = stamm["FT"], ["T"] = stamm["T"], ["Kids"] = new PdfArray(mitglieder.Select(f => (PdfObject)f.Ref).ToList()) };
            foreach (string gemein in MergedFieldSharedKeys)
            {
                if (stamm[gemein] is { } wert) aber[gemein] = wert;
            }
            PdfReference stammRef = objects.Add(aber);
            // Every widget, including the first, loses /T and gets /Parent. Example: two "Email"
            // widgets r1 and r2 end up as Kids [r1, r2] under one parent named "Email".
            foreach ((_, _, PdfDictionary k) in mitglieder) { k.Remove("T"); k["Parent"] = stammRef; }
            fieldRefs.Add(stammRef);
            fieldRefsByName[gruppe.Key] = stammRef;
        }

        // AcroForm: Felder + gemeinsame DR-Schriften — nur falls ein Formularfeld existiert.
        PdfReference? acroFormRef = null;
        if (anyForm)
        {
            var formFieldFonts = new PdfDictionary();
            // Finish is called only after every page has emitted its widgets, so the returned
            // fonts cover all widgets.
            foreach ((string fontName, PdfObject fontObject) in formFieldContext!.Finish())
                formFieldFonts[fontName] = fontObject;

            var acroForm = new PdfDictionary
            {
                ["Fields"] = new PdfArray(fieldRefs.Cast<PdfObject>()),
                ["DR"] = new PdfDictionary { ["Font"] = formFieldFonts },
                ["DA"] = new PdfString(PdfText.EncodeString("/" + formFieldContext.FontResourceName + " " + DefaultAcroFormFontSize.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " Tf 0 g")),
                ["NeedAppearances"] = PdfBoolean.Of(FormFieldsNeedAppearances),
            };
            if (CalculationOrder.Count > 0)
            {
                // Berechnungsreihenfolge: nur registrierte Felder, in der angegebenen Reihenfolge.
                var co = new PdfArray();
                // Names not registered as form fields are skipped without error. If none match,
                // /CO is left out.
                foreach (string fieldName in CalculationOrder)
                    if (fieldRefsByName.TryGetValue(fieldName, out PdfReference? hit)) co.Add(hit);
                if (co.Count > 0) acroForm["CO"] = co;
            }
            acroFormRef = objects.Add(acroForm);
        }

        // Seitenbaum-Wurzel belegen.
        var pagesDictionary = new PdfDictionary
        {
            ["Type"] = new PdfName("Pages"),
            ["Kids"] = new PdfArray(OrderedPageRefs(orderedPageRefs).Cast<PdfObject>()),
            ["Count"] = new PdfInteger(orderedPageRefs.Count),
        };
        objects.Set(pagesObjRef, pagesDictionary);
        // One timestamp is taken for the whole build, so XMP and the info dictionary carry the
        // same creation date.
        DateTimeOffset creationUtcTime = DateTimeOffset.UtcNow;

        // Katalogversion nach PDF/X-Fassung: X-6 → 2.0, X-1a/X-3 → 1.4, übrige PDF/X → 1.6, sonst 1.7.
        string pdfVersion = PdfXConformance == PdfXVersion.X6 ? "2.0"
            : PdfXConformance is PdfXVersion.X1a or PdfXVersion.X3 ? "1.4"
            : PdfXConformance is not null ? "1.6"
            : "1.7";
        var catalog = new PdfDictionary
        {
            ["Type"] = new PdfName("Catalog"),
            ["Version"] = new PdfName(pdfVersion),
            ["Pages"] = pagesObjRef,
        };
        if (threadsObject is not null) catalog["Threads"] = threadsObject;
        // Default values (single page, UseNone) are left out, and other values are written by
        // their enum member name.
        if (Layout != PageLayout.SinglePage) catalog["PageLayout"] = new PdfName(Layout.ToString());
        if (PageMode != PdfPageMode.UseNone) catalog["PageMode"] = new PdfName(PageMode.ToString());
        if (ViewerPreferences is { HasAnyValue: true } viewerPreferences)
            catalog["ViewerPreferences"] = BuildViewerPreferencesDictionary(viewerPreferences);

        // Öffnungsaktion: entweder eine Seite mit Position oder ein benanntes Sprungziel.
        if (_openActionDestination is { } openAt)
        {
            // The page index is checked against the page count. Example: index 5 in a 5-page
            // document throws.
            if (openAt.Item1 < 0 || openAt.Item1 >= orderedPageRefs.Count)
                throw new System.InvalidOperationException($"OpenAt-Seitenindex {openAt.Item1} liegt ausserhalb des Dokuments ({orderedPageRefs.Count} Seiten).");
            catalog["OpenAction"] = new PdfArray { orderedPageRefs[openAt.Item1], new PdfName("XYZ"), new PdfReal(openAt.Item2), new PdfReal(openAt.Item3), new PdfInteger(0) };
        }
        else if (_openActionNamedDestination is { } openName)
        {
            // The named destination must exist after the page loop has registered all run
            // destinations, otherwise the open action would point nowhere.
            if (!_namedDestinations.ContainsKey(openName))
                throw new System.InvalidOperationException("Unbekanntes Sprungziel '" + openName + "' fuer OpenAtNamedDestination.");
            catalog["OpenAction"] = new PdfDictionary { ["S"] = new PdfName("GoTo"), ["D"] = new PdfString(PdfText.EncodeString(openName)) };
        }
        if (acroFormRef is not null) catalog["AcroForm"] = acroFormRef;

        // /Names: benannte Ziele (/Dests) und eingebettete Dateien (/EmbeddedFiles), je flach und nach Name sortiert.
        PdfDictionary? namesDictionary = null;
        if (_namedDestinations.Count > 0)
        {
            var destNames = new PdfArray();
            // Name-tree keys must be sorted, so they are ordered ordinally. Each name is followed
            // by its XYZ destination, and the trailing 0 keeps the current zoom.
            foreach (string name in _namedDestinations.Keys.OrderBy(n => n, StringComparer.Ordinal))
            {
                (int destPageIndex, double destX, double destY) = _namedDestinations[name];
                destNames.Add(new PdfString(PdfText.EncodeString(name)));
                destNames.Add(new PdfArray { orderedPageRefs[destPageIndex], new PdfName("XYZ"), new PdfReal(destX), new PdfReal(destY), new PdfInteger(0) });
            }
            namesDictionary ??= new PdfDictionary();
            namesDictionary["Dests"] = new PdfDictionary { ["Names"] = destNames };
        }

        // Anhänge einbetten (Embedded Files): je EmbeddedFile-Stream + Filespec.
        var embeddedFileRefs = new Dictionary<string, PdfReference>(StringComparer.Ordinal);
        if (_attachments.Count > 0)
        {
            var paare = new PdfArray();
            // Attachments are sorted ordinally by name, as a flat name tree requires.
            foreach ((string Name, ReadOnlyMemory<byte> Daten, string? Beschreibung, string? MimeTyp, DateTimeOffset? Datum, string? Beziehung) in
                _attachments.OrderBy(a => a.Item1, StringComparer.Ordinal))
            {
                // The checksum is taken over the raw bytes before any compression. The size entry
                // is the uncompressed length.
                byte[] md5 = AlnoTo.Krypto.Alt.Md5.Hash(Daten.Span); // /Params/CheckSum ist nach PDF-Norm ein MD5-Wert
                var parms = new PdfDictionary
                {
                    ["Size"] = new PdfInteger(Daten.Length),
                    ["CheckSum"] = new PdfString(md5),
                };
                if (Datum is { } d) parms["ModDate"] = new PdfString(PdfText.EncodeString(PdfDate.Format(d)));
                // A missing MIME type falls back to application/octet-stream.
                var embeddedFile = new PdfDictionary { ["Type"] = new PdfName("EmbeddedFile"), ["Subtype"] = new PdfName(MimeTyp ?? "application/octet-stream"), ["Params"] = parms };
                PdfStream efStream = CompressStreams ? FlateEncoder.CompressStream(embeddedFile, Daten) : new PdfStream(embeddedFile, Daten);
                PdfReference efRef = objects.Add(efStream);
                var fileSpec = new PdfDictionary
                {
                    ["Type"] = new PdfName("Filespec"),
                    ["F"] = new PdfString(PdfText.EncodeString(Name)),
                    ["UF"] = new PdfString(PdfText.EncodeString(Name)),
                    ["EF"] = new PdfDictionary { ["F"] = efRef },
                };
                if (Beschreibung is { } BeschreibungName) fileSpec["Desc"] = new PdfString(PdfText.EncodeString(BeschreibungName));
                if (Beziehung is { } R) fileSpec["AFRelationship"] = new PdfName(R);
                PdfReference fsRef = objects.Add(fileSpec);
                // Filespec references are kept by name so the /AF arrays below can reuse them. A
                // duplicate name keeps the last filespec here but appears twice in the name tree.
                embeddedFileRefs[Name] = fsRef;
                paare.Add(new PdfString(PdfText.EncodeString(Name)));
                paare.Add(fsRef);
            }
            namesDictionary ??= new PdfDictionary();
            namesDictionary["EmbeddedFiles"] = new PdfDictionary { ["Names"] = paare };
        }
        if (namesDictionary is not null) catalog["Names"] = namesDictionary;

        // Dokument-assoziierte Dateien (/AF am Katalog) = Referenzen auf die eingebetteten Dateien (PDF/A-3).
        if (_documentAssociatedFiles.Count > 0)
        {
            var afArr = new PdfArray();
            // Every associated name must match an attachment name exactly, otherwise the
            // dictionary lookup throws KeyNotFoundException.
            foreach (string name in _documentAssociatedFiles) afArr.Add(embeddedFileRefs[name]);
            catalog["AF"] = afArr;
        }

        // Seiten-assoziierte Dateien (/AF am Seitendictionary).
        if (_pageAssociatedFiles.Count > 0)
        {
            // Entries are grouped by page index, so each page gets one /AF array listing its files
            // in registration order.
            foreach (IGrouping<int, (int PageIndex, string Name)> grp in _pageAssociatedFiles.GroupBy(a => a.Item1))
            {
                // Indices are checked against the built pages. Example: page 3 in a 3-page
                // document throws.
                if (grp.Key < 0 || grp.Key >= pageDicts.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(pageDicts), $"Eine assoziierte Datei verweist auf die nicht existierende Seite {grp.Key} (das Dokument hat {pageDicts.Length} Seiten).");
                var afArr = new PdfArray();
                foreach ((_, string Name) in grp)
                {
                    string name = Name;
                    afArr.Add(embeddedFileRefs[name]);
                }
                pageDicts[grp.Key]["AF"] = afArr;
            }
        }

        // Dokumentteile (PDF/VT): /DPartRoot mit einem Wurzel-/DPart, darunter je Teil ein /DPart mit /Start, /End
        // und /DPM-Metadaten; jede Seite des Bereichs verweist per /DPart auf ihren Teil.
        if (_documentParts.Count > 0)
        {
            // The root object and its top node are reserved first because every part refers to the
            // node as its parent before the node itself is built.
            PdfReference dpartRootRef = objects.Reserve();
            PdfReference dpartRootElementRef = objects.Reserve();
            var teilRefs = new PdfArray();
            foreach ((int startSeite, int schließSeite, IReadOnlyList<(string, string)> metadaten) in _documentParts)
            {
                // The check is made against the page count. Example: a part 2..4 in a 4-page
                // document throws, because index 4 does not exist.
                if (startSeite >= pageDicts.Length || schließSeite >= pageDicts.Length)
                    throw new System.ArgumentOutOfRangeException(nameof(_documentParts), $"Ein Dokumentteil verweist auf einen Seitenbereich {startSeite}..{schließSeite} ausserhalb des Dokuments ({pageDicts.Length} Seiten).");
                PdfReference teilRef = objects.Reserve();
                var dpart = new PdfDictionary { ["Type"] = new PdfName("DPart"), ["Parent"] = dpartRootElementRef, ["Start"] = orderedPageRefs[startSeite] };
                // A single-page part writes only /Start.
                if (schließSeite != startSeite) dpart["End"] = orderedPageRefs[schließSeite];
                if (metadaten.Count > 0)
                {
                    var dict = new PdfDictionary();
                    foreach ((string schlüssel, string wert) in metadaten) dict[schlüssel] = new PdfString(PdfText.EncodeString(wert));
                    dpart["DPM"] = dict;
                }
                objects.Set(teilRef, dpart);
                teilRefs.Add(teilRef);
                // The range is inclusive at both ends. A page covered by more than one part ends
                // up pointing at the part listed last.
                for (int p = startSeite; p <= schließSeite; p++) pageDicts[p]["DPart"] = teilRef;
            }
            objects.Set(dpartRootElementRef, new PdfDictionary { ["Type"] = new PdfName("DPart"), ["Parent"] = dpartRootRef, ["DParts"] = teilRefs });
            objects.Set(dpartRootRef, new PdfDictionary { ["Type"] = new PdfName("DPartRoot"), ["DPartRootNode"] = dpartRootElementRef });
            catalog["DPartRoot"] = dpartRootRef;
        }

        // Portfolio /Collection mit der gewünschten Ansicht.
        if (_portfolioView is { } portfolioView)
        {
            // Tile maps to T and Hidden to H. Every other view value is written as D.
            catalog["Collection"] = new PdfDictionary
            {
                ["Type"] = new PdfName("Collection"),
                ["View"] = new PdfName(portfolioView switch { PortfolioView.Tile => "T", PortfolioView.Hidden => "H", _ => "D" }),
            };
        }

        // Markierter Inhalt (Tagged PDF): /MarkInfo, /Lang und der Strukturbaum.
        if (_taggingLanguage is not null)
        {
            catalog["MarkInfo"] = new PdfDictionary { ["Marked"] = PdfBoolean.True };
            catalog["Lang"] = new PdfString(PdfText.EncodeString(_taggingLanguage));
            StructureElement? structureRoot = _structureRoot;
            // A structure tree is written only when the root has children or marked content of its
            // own. Otherwise the document is marked but has no /StructTreeRoot.
            if (structureRoot is not null && (structureRoot.Children.Count > 0 || structureRoot.MarkedContent.Count > 0))
                EmitStructureTree(objects, catalog, orderedPageRefs, structParents);
        }

        // Lesezeichenbaum (/Outlines).
        if (_outlines.Count > 0)
        {
            // The outline root is reserved so the first level can use it as its parent before the
            // root dictionary exists.
            PdfReference outlinesRef = objects.Reserve();
            (PdfReference firstRef, PdfReference lastRef, int visibleCount) = EmitOutlineLevel(_outlines, outlinesRef, objects, orderedPageRefs, 1);
            var outlinesDictionary = new PdfDictionary { ["Type"] = new PdfName("Outlines"), ["First"] = firstRef, ["Last"] = lastRef, ["Count"] = new PdfInteger(visibleCount) };
            objects.Set(outlinesRef, outlinesDictionary);
            catalog["Outlines"] = outlinesRef;
        }

        // Ebenen: /OCProperties mit allen OCGs, Standardsicht (/Order, /ON, /OFF, /Locked) und
        // Auto-States für nicht druckbare Ebenen.
        if (_layers.Count > 0)
        {
            // allRefs keeps the layer list order. ON and OFF split all layers by Visible, so every
            // layer lands in exactly one of them.
            var allRefs = new PdfArray(_layers.Select(l => (PdfObject)layerOcgRefs[l]));
            PdfArray orderArr = BuildLayerOrder(_layers, layerOcgRefs);
            var defaults = new PdfDictionary { ["Order"] = orderArr };
            var onArr = new PdfArray(_layers.Where(l => l.Visible).Select(l => (PdfObject)layerOcgRefs[l]));
            if (onArr.Count > 0) defaults["ON"] = onArr;
            var offArr = new PdfArray(_layers.Where(l => !l.Visible).Select(l => (PdfObject)layerOcgRefs[l]));
            if (offArr.Count > 0) defaults["OFF"] = offArr;
            var lockedArr = new PdfArray(_layers.Where(l => l.Locked).Select(l => (PdfObject)layerOcgRefs[l]));
            if (lockedArr.Count > 0) defaults["Locked"] = lockedArr;
            // Non-printable layers get two auto-state rules, one for the View event and one for
            // the Print event, both covering the same OCG list.
            var nonPrint = _layers.Where(l => !l.Printable).ToList();
            if (nonPrint.Count > 0)
            {
                var offAsArr = new PdfArray(nonPrint.Select(l => (PdfObject)layerOcgRefs[l]));
                defaults["AS"] = new PdfArray(new PdfObject[]
                {
                    new PdfDictionary { ["Event"] = new PdfName("View"), ["Category"] = new PdfArray(new PdfObject[] { new PdfName("View") }), ["OCGs"] = offAsArr },
                    new PdfDictionary { ["Event"] = new PdfName("Print"), ["Category"] = new PdfArray(new PdfObject[] { new PdfName("Print") }), ["OCGs"] = offAsArr },
                });
            }
            catalog["OCProperties"] = new PdfDictionary { ["OCGs"] = allRefs, ["D"] = defaults };
        }

        // Seitenbeschriftungen (/PageLabels); der erste Bereich muss bei Seite 0 beginnen.
        if (_pageLabelRanges.Count > 0)
        {
            // Only the first range is checked. Later ranges are written in list order with their
            // start index as the number-tree key.
            if (_pageLabelRanges[0].Item1 != 0)
                throw new System.InvalidOperationException("Der erste Seitenbeschriftungs-Bereich muss bei Seitenindex 0 beginnen.");
            var nums = new PdfArray();
            foreach ((int startIndex, PageLabelStyle style, string? prefix, int firstNumber) in _pageLabelRanges)
            {
                var label = new PdfDictionary();
                // A None style leaves out /S, so pages in that range show only the prefix.
                if (style != PageLabelStyle.None)
                {
                    label["S"] = new PdfName(style switch
                    {
                        PageLabelStyle.Decimal => "D",
                        PageLabelStyle.UppercaseRoman => "R",
                        PageLabelStyle.LowercaseRoman => "r",
                        PageLabelStyle.UppercaseLetters => "A",
                        PageLabelStyle.LowercaseLetters => "a",
                        _ => throw new System.ArgumentOutOfRangeException(nameof(style), style, null),
                    });
                }
                if (!string.IsNullOrEmpty(prefix)) label["P"] = new PdfString(PdfText.EncodeString(prefix));
                // 1 is the default start value, so /St is left out. Example: a range starting at 5
                // writes St 5.
                if (firstNumber != 1) label["St"] = new PdfInteger(firstNumber);
                nums.Add(new PdfInteger(startIndex));
                nums.Add(label);
            }
            catalog["PageLabels"] = new PdfDictionary { ["Nums"] = nums };
        }

        // XMP-Metadaten: vorgegebenes Paket oder, wo verlangt (PDF/X, PDF/A, PDF/UA, PDF/VT), ein erzeugtes.
        if (XmpMetadata is { } xmp)
        {
            // A given XMP string is used as is, encoded as UTF-8 and written uncompressed. It is
            // never merged with the generated fields.
            var xmpStream = new PdfStream(new PdfDictionary { ["Type"] = new PdfName("Metadata"), ["Subtype"] = new PdfName("XML") }, Encoding.UTF8.GetBytes(xmp));
            catalog["Metadata"] = objects.Add(xmpStream);
        }
        else if (IncludeXmpMetadata || PdfXConformance is not null || PdfAPart is not null || PdfUaPart is not null || PdfVtConformance is not null)
        {
            // The PDF/X identifier goes into XMP only for versions other than X-1a and X-3.
            string? xmpPdfXIdentifier = PdfXConformance is { } xmpX && xmpX is not (PdfXVersion.X1a or PdfXVersion.X3)
                ? PdfXConformanceReport.IdentifierFor(xmpX)
                : null;
            byte[] packet = XmpMetadataBuilder.BuildPacket(Title, Author, Subject, Creator, "Wellavik.PDFTools", creationUtcTime, Modified ?? creationUtcTime,
                xmpPdfXIdentifier, Keywords, PdfAPart, PdfAConformance, PdfUaPart, PdfVtConformance == PdfVtVersion.Vt1 ? "PDF/VT-1" : null);
            var xmpStream = new PdfStream(new PdfDictionary { ["Type"] = new PdfName("Metadata"), ["Subtype"] = new PdfName("XML") }, packet);
            catalog["Metadata"] = objects.Add(xmpStream);
        }

        // Ausgabeintention: eingebettetes ICC-Profil oder Verweis auf ein externes Profil.
        if (OutputIntent is { } outputIntent)
        {
            // The subtype is GTS_PDFA1 as soon as a PDF/A part is set, and GTS_PDFX otherwise,
            // even under a PDF/X claim.
            var intentDict = new PdfDictionary
            {
                ["Type"] = new PdfName("OutputIntent"),
                ["S"] = new PdfName(PdfAPart != null ? "GTS_PDFA1" : "GTS_PDFX"),
                ["OutputConditionIdentifier"] = new PdfString(PdfText.EncodeString(outputIntent.ConditionIdentifier)),
            };
            // Optional text entries are written only when present.
            void WriteText(string schlüssel, string? h111)
            {
                if (h111 is null) return;
                intentDict[schlüssel] = new PdfString(PdfText.EncodeString(h111));
            }
            WriteText("OutputCondition", outputIntent.Condition);
            WriteText("RegistryName", outputIntent.RegistryName);
            WriteText("Info", outputIntent.Info);
            byte[]? iccProfil = outputIntent.IccProfileBytes;
            // An embedded profile needs both non-empty bytes and a component count and takes
            // priority. If neither it nor an external reference is present, the intent carries no
            // profile entry.
            if (iccProfil is { Length: > 0 } && outputIntent.IccComponents is { } kanäle)
            {
                intentDict["DestOutputProfile"] = objects.Add(AlnoTo.Pdf.Colors.IccProfileStream.Build(iccProfil, kanäle, null));
            }
            else if (outputIntent.ExternalProfileReference is { } ext)
            {
                intentDict["DestOutputProfileRef"] = new PdfDictionary
                {
                    ["CheckSum"] = new PdfString(ext.CheckSum, true),
                    ["ProfileName"] = new PdfString(PdfText.EncodeString(ext.ProfileName)),
                    ["ProfileCS"] = new PdfName(ext.Components switch { 1 => "GRAY", 3 => "RGB ", _ => "CMYK" }),
                    ["URLs"] = new PdfArray
                    {
                        new PdfDictionary { ["FS"] = new PdfName("URL"), ["F"] = new PdfString(PdfText.EncodeString(ext.Url)) },
                    },
                };
            }
            catalog["OutputIntents"] = new PdfArray { intentDict };
        }

        // The catalog is added last among the catalog entries, after every object it refers to has
        // been set or reserved.
        PdfReference catalogRef = objects.Add(catalog);

        // Dokumentinformationen.
        var info = new PdfDictionary();
        if (Title is not null) info["Title"] = new PdfString(PdfText.EncodeString(Title));
        if (Author is not null) info["Author"] = new PdfString(PdfText.EncodeString(Author));
        if (Subject is not null) info["Subject"] = new PdfString(PdfText.EncodeString(Subject));
        if (Keywords is not null) info["Keywords"] = new PdfString(PdfText.EncodeString(Keywords));
        // Creator falls back to the fixed producer string, and ModDate falls back to the build
        // timestamp.
        info["Creator"] = new PdfString(PdfText.EncodeString(Creator ?? "Wellavik.PDFTools"));
        info["Producer"] = new PdfString(PdfText.EncodeString("Wellavik.PDFTools"));
        info["CreationDate"] = new PdfString(PdfText.EncodeString(PdfDate.Format(creationUtcTime)));
        info["ModDate"] = new PdfString(PdfText.EncodeString(PdfDate.Format(Modified ?? creationUtcTime)));
        // PDF/X-Kennung im Info-Dictionary: für PDF/X-1a und PDF/X-3 immer, sonst nur auf Wunsch (PdfXInfoKey).
        if (PdfXConformance is { } infoPdfXVersion && (PdfXInfoKey == PdfXInfoKeyMode.Write || infoPdfXVersion is PdfXVersion.X1a or PdfXVersion.X3))
        {
            info["GTS_PDFXVersion"] = new PdfString(PdfText.EncodeString(PdfXConformanceReport.IdentifierFor(infoPdfXVersion)));
            if (PdfXConformanceReport.ConformanceIdentifierFor(infoPdfXVersion) is { } conformanceIdentifier)
                info["GTS_PDFXConformance"] = new PdfString(PdfText.EncodeString(conformanceIdentifier));
        }
        if (PdfVtConformance == PdfVtVersion.Vt1)
            info["GTS_PDFVTVersion"] = new PdfString(PdfText.EncodeString("PDF/VT-1"));
        // /Trapped: expliziter Wert, sonst unter PDF/X "False", sonst weggelassen.
        bool? trapped = Trapped ?? (PdfXConformance is not null ? false : null);
        if (trapped is { } trappedValue)
            info["Trapped"] = new PdfName(trappedValue ? "True" : "False");

        PdfReference infoRef = objects.Add(info);

        // With encryption configured, the encrypted writer takes over. The version string computed
        // above is not passed to it.
        if (_encryption != null)
            return PdfEncryptedWriter.Write(objects, catalogRef, infoRef, _encryption);

        // The plain writer receives the catalog and info references and the version chosen from
        // the PDF/X claim.
        return objects.Write(catalogRef, infoRef, null, null, null, pdfVersion);
    }
}
