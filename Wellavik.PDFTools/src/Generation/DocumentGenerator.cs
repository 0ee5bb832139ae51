/*
 * Turns a generation request, given as JSON, XML or an object, into the bytes of a new PDF, and
 * collects non-fatal problems as warning strings that travel in the result. Generate drives a
 * single pass. It converts the request data into a data tree once, builds the templates, applies
 * document-level settings, master pages and an optional cover, then builds each page's objects
 * through BuildObject and its per-kind builders. Frame names are gathered in one dictionary across
 * all pages, and text-flow links are resolved only after every page exists. Outlines, labels,
 * attachments and viewer settings follow, then rendering and an optional watermark applied to the
 * finished bytes. Size and structure errors, and any exception escaping the main block, produce a
 * failed result instead.
 */
namespace Wellavik.PDFTools.Generation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Security;
using AlnoTo.Rechnung;
using AlnoTo.Rechnung.QrBill;
using AlnoTo.Text.Hyphenation;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Layout;

/// <summary>
/// Erzeugung eines Dokuments aus einer <see cref="GenerationRequest"/>: der Generator baut immer eine
/// neue PDF.
/// <para>
/// Ein Fehler in einer <i>nutzerseitigen</i> Angabe — ein falscher Feldname, ein unbekannter Parameter,
/// eine ungueltige Farbe — ist eine <b>Warnung</b>, nicht das Ende der Erzeugung; nur Struktur- und
/// Groessenfehler brechen ab.
/// </para>
/// </summary>
public static partial class DocumentGenerator
{
    /// <summary>
    /// Upper bound on request.Pages, checked before anything is built; a request with 10001 pages
    /// fails at once with no warnings.
    /// </summary>
    private const int MaxPages = 10000;
    /// <summary>
    /// Per-page cap on the top-level entries of page.Objects only; children of groups, cells of
    /// tables and records of a repeat object are not counted against it.
    /// </summary>
    private const int MaxObjectsPerPage = 100_000;

    /// <summary>
    /// Erzeugt ein Dokument aus einer in JSON geschriebenen Anfrage (<c>--in</c>).
    /// </summary>
    /// <param name="json">Die Anfrage als JSON.</param>
    public static GenerationResult GenerateFromJson(string json)
    {
        // A null string throws instead of producing a failed result; only malformed content is
        // reported through GenerationResult.
        ArgumentNullException.ThrowIfNull(json);
        GenerationRequest request;
        try
        {
            // Only a JsonException from the parser becomes a failed result carrying the parser
            // message; any other exception leaves this method uncaught, and a parsed request goes
            // to Generate unchanged.
            request = GenerationJson.Parse(json);
        }
        catch (JsonException ex)
        {
            return GenerationResult.Fail("Ungueltiges JSON: " + ex.Message);
        }

        return Generate(request);
    }

    /// <summary>
    /// Erzeugt ein Dokument aus einer in XML geschriebenen Anfrage (<c>--in</c>); danach identisch
    /// zum JSON-Weg.
    /// </summary>
    /// <param name="xml">Die Anfrage als XML.</param>
    public static GenerationResult GenerateFromXml(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        GenerationRequest request;
        try
        {
            // Same contract as the JSON path: only an XmlException is turned into a failed result,
            // and everything after parsing is shared through Generate.
            request = GenerationXml.Parse(xml);
        }
        catch (XmlException ex)
        {
            return GenerationResult.Fail("Ungueltiges XML: " + ex.Message);
        }

        return Generate(request);
    }

    /// <summary>
    /// Erzeugt ein Dokument. Ein unbekanntes Element ist eine Warnung, kein Abbruch, ein
    /// fehlender Pflichtinhalt (gar keine Seite) aber ein Fehler.
    /// </summary>
    public static GenerationResult Generate(GenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        List<string> warnings = [];

        // An invoice request takes its own path through GenerateInvoice and returns that result
        // directly. The page-count checks and all page building below are skipped for it; the
        // shared warnings list is handed along.
        if (request.Invoice is not null)
        {
            return GenerateInvoice(request, request.Invoice, warnings);
        }

        // An empty page list is a hard failure, because there would be nothing to render. These
        // checks run before the try block, so a failure here returns without warnings.
        if (request.Pages.Count == 0)
            return GenerationResult.Fail("Die Anfrage enthaelt keine Seiten ('pages').");
        if (request.Pages.Count > MaxPages)
            return GenerationResult.Fail($"Zu viele Seiten (> {MaxPages}).");

        // Everything below runs inside one try block. An exception not handled locally ends in a
        // failed result made from the exception type name and message, and the warnings collected
        // up to that point are not returned with it.
        try
        {
            // Die <data> gilt in jeder Seite — und wird deshalb EINMAL hier je Erzeugung in ihren
            // Datenbaum gewandelt, nicht je Seite neu geparst.
            DataContext data = new(request.Data);
            IDatenKnoten daten = data.AlsDatenKnoten("daten");
            // Sub fills placeholders for page content and document metadata from the shared data
            // tree and maps null to an empty string, so a missing title becomes "" and the
            // IsNullOrEmpty checks below leave that property unset. Templates and master items use
            // KeepText instead, so their placeholders stay in the text.
            string Sub(string? text) => text is null ? string.Empty
                : Platzhalter.Ersetze(text, daten, null);

            // MathML-Schrift: aus dem document-Element, Base64; eine ungueltige
            // Schrift ist eine Warnung, die Formeln entfallen.
            ReadOnlyMemory<byte> mathFont = default;
            if (!string.IsNullOrWhiteSpace(request.Document.MathFont))
            {
                try
                {
                    // Whitespace is trimmed before decoding. If decoding fails, mathFont stays
                    // empty, and each formula object is later warned about and skipped in
                    // BuildFormula instead of the whole document failing.
                    mathFont = Convert.FromBase64String(request.Document.MathFont.Trim());
                }
                catch (FormatException)
                {
                    warnings.Add("Dokument: 'mathFont' ist kein gueltiges Base64 — Formeln werden uebersprungen.");
                }
            }

            // Vorlagenobjekte werden ohne Platzhalterersetzung gebaut.
            TemplateCatalog templateCatalog = new TemplateCatalog();
            // Templates are built once, before any page. They get page index -1, so warnings from
            // template objects read "Seite 0". Objects whose build fails are left out of the
            // block, and the template is still defined with the remaining objects.
            foreach (GenerationTemplate gt in request.Templates)
            {
                List<LayoutObject> blockObjects = new(gt.Objects.Count);
                for (int oi = 0; oi < gt.Objects.Count; oi++)
                {
                    LayoutObject? obj = BuildObject(gt.Objects[oi], KeepText, -1, oi,
                        warnings, mathFont);
                    if (obj is not null)
                    {
                        blockObjects.Add(obj);
                    }
                }

                // Parameters keep only their name and default. The catalog is consulted later by
                // partial and repeat objects on the pages, so every template is defined here
                // before the first page refers to one.
                List<TemplateParameter> parameter =
                    [.. gt.Parameters.Select(p => new TemplateParameter(p.Name, p.Default))];
                templateCatalog.Define(new Template(gt.Name, blockObjects, parameter));
            }

            // A null size yields A4 without error. An unknown name such as "B5" returns an error
            // text that ends generation, unlike most bad values, which are only warnings. " letter
            // " resolves to Letter because NamedSize trims and upper-cases.
            PageSize documentSize = ParsePageSize(request.Document.PageSize, out string? sizeWarning);
            if (sizeWarning is not null)
            {
                return GenerationResult.Fail(sizeWarning);
            }

            // Each metadata string passes through Sub, so placeholders in title, author, subject,
            // creator and keywords are filled from the request data. A value that is empty after
            // substitution leaves the document property at its default.
            LayoutDocument layoutDocument = new();
            string? title = Sub(request.Document.Title);
            string? author = Sub(request.Document.Author);
            if (!string.IsNullOrEmpty(title))
            {
                layoutDocument.Title = title;
            }
            if (!string.IsNullOrEmpty(author))
            {
                layoutDocument.Author = author;
            }

            string? subject = Sub(request.Document.Subject);
            if (!string.IsNullOrEmpty(subject))
            {
                layoutDocument.Subject = subject;
            }

            string? creator = Sub(request.Document.Creator);
            if (!string.IsNullOrEmpty(creator))
            {
                layoutDocument.Creator = creator;
            }

            string? keywords = Sub(request.Document.Keywords);
            if (!string.IsNullOrEmpty(keywords))
            {
                layoutDocument.Keywords = keywords;
            }

            layoutDocument.IncludeXmpMetadata = request.Document.Xmp;

            if (request.Document.Tagged)
            {
                // When no language is given, "en" is used; PDF/UA below uses the same fallback.
                layoutDocument.EnableTagging(string.IsNullOrEmpty(request.Document.Lang)
                    ? "en" : request.Document.Lang);
            }

            // Druckvorstufe: Ausgabeabsicht und PDF/X-Anspruch am Dokument.
            if (request.Document.OutputIntent is { } intent)
            {
                // BuildOutputIntent reports its own problems as warnings and returns null; the
                // document then keeps no output intent, and generation continues.
                OutputIntent? outputIntent = BuildOutputIntent(intent, warnings);
                if (outputIntent is not null)
                {
                    layoutDocument.OutputIntent = outputIntent;
                }
            }

            if (!string.IsNullOrWhiteSpace(request.Document.PdfX))
            {
                // Separators and case are ignored, so "PDF/X-4" and "x4" both give X4. Besides the
                // versions named in the warning, the parser also accepts X5n and X5pg forms.
                if (ParsePdfXVersion(request.Document.PdfX) is { } pdfXVersion)
                {
                    layoutDocument.PdfXConformance = pdfXVersion;
                }
                else
                {
                    warnings.Add($"Dokument: unbekannte PDF/X-Fassung '{request.Document.PdfX}' — erlaubt sind " +
                        "x1a, x3, x4, x5g, x6. Der PDF/X-Anspruch wird uebersprungen.");
                }
            }

            if (!string.IsNullOrWhiteSpace(request.Document.PdfA))
            {
                // "PDF/A-2b" normalises to "PDFA2B" and sets part "2" with conformance "B"; the
                // two halves are stored separately on the document.
                if (ParsePdfA(request.Document.PdfA) is { } pdfA)
                {
                    layoutDocument.PdfAPart = pdfA.Part;
                    layoutDocument.PdfAConformance = pdfA.Conformance;
                }
                else
                {
                    warnings.Add($"Dokument: unbekannte PDF/A-Fassung '{request.Document.PdfA}' — erlaubt sind " +
                        "1a, 1b, 2a, 2b, 3a, 3b. Der PDF/A-Anspruch wird uebersprungen.");
                }
            }

            if (!string.IsNullOrWhiteSpace(request.Document.PdfUa))
            {
                // "PDF/UA-1", "UA1", "1": nur Ziffern zaehlen; nur Fassung 1 ist
                // baubar (ISO 14289-1) — jede andere Angabe wird uebersprungen, nicht zu 1 erklaert.
                string ua = new([.. request.Document.PdfUa.Where(char.IsDigit)]);
                if (ua != "1")
                {
                    warnings.Add($"Dokument: unbekannte PDF/UA-Fassung '{request.Document.PdfUa}' — erlaubt " +
                        "ist nur 1 (ISO 14289-1). Der PDF/UA-Anspruch wird uebersprungen.");
                }
                else if (string.IsNullOrEmpty(title))
                {
                    // Fehlt document.title, wird kein Titel geraten, sondern der Anspruch uebersprungen.
                    warnings.Add("Dokument: PDF/UA verlangt einen Titel (document.title). Der PDF/UA-Anspruch " +
                        "wird uebersprungen.");
                }
                else
                {
                    // The title passed here is the substituted one, which the previous branch has
                    // proved non-empty.
                    layoutDocument.MakePdfUa(title, string.IsNullOrEmpty(request.Document.Lang) ? "en" : request.Document.Lang);
                }
            }

            // Druckmarken: Beschnitt und Seitenluft in Millimetern (0 laesst den Standard stehen);
            // Marken ohne eigene Seitenluft bekommen 20 mm.
            if (request.Document.BleedMm is { } bleedMm && bleedMm > 0)
            {
                // Only positive values are applied; zero, negative or missing values keep the
                // document defaults. For example, bleedMm 3 gives a uniform 3 mm bleed on every
                // side.
                layoutDocument.DefaultBleed = PageBleed.Uniform(bleedMm, LengthUnit.Millimeters);
            }
            if (request.Document.PasteboardMm is { } pasteboardMm && pasteboardMm > 0)
            {
                layoutDocument.DefaultPasteboard = PageBleed.Uniform(pasteboardMm, LengthUnit.Millimeters);
            }
            if (request.Document.PrintMarks is { } marks)
            {
                layoutDocument.PrinterMarks = new PrinterMarks
                {
                    CropMarks = marks.CropMarks,
                    RegistrationMarks = marks.RegistrationMarks,
                    ColorBar = marks.ColorBar,
                    PageInformation = marks.PageInformation
                };
                // Bleed and pasteboard are set before this block, so a pasteboard given in the
                // request is kept. The 20 mm fallback applies only when no pasteboard was set.
                if (layoutDocument.DefaultPasteboard.IsNone)
                {
                    layoutDocument.DefaultPasteboard = PageBleed.Uniform(20, LengthUnit.Millimeters);
                }
            }

            // Musterseiten: jede Musterseite hat ihre eigene Seitengroesse; ohne eigene Angabe gilt
            // die Seitengroesse des Dokuments.
            foreach (GenerationMaster master in request.MasterPages)
            {
                // A master with an unknown size fails the whole generation, and the message names
                // the master. A null size passes here and falls back to the document size on the
                // next line.
                string? masterSizeWarning = ParsePageSizeError(master.PageSize);
                if (masterSizeWarning is not null)
                {
                    return GenerationResult.Fail($"Musterseite '{master.Name}': {masterSizeWarning}");
                }

                // The null-forgiving access holds because ParsePageSizeError has just confirmed
                // that any non-null name is a known size.
                PageSize masterSize = master.PageSize is null
                    ? documentSize
                    : NamedSize(master.PageSize)!.Value;

                // A spread master is created with AddMasterSpread, otherwise a single master page
                // is created. BasedOn is set only when it is non-empty.
                MasterPage masterPage = master.Spread
                    ? layoutDocument.AddMasterSpread(master.Name!, masterSize)
                    : layoutDocument.AddMasterPage(master.Name!, masterSize);
                if (!string.IsNullOrEmpty(master.BasedOn))
                {
                    masterPage.BasedOn = master.BasedOn;
                }

                for (int mi = 0; mi < master.Items.Count; mi++)
                {
                    GenerationMasterItem item = master.Items[mi];
                    // Master items are built with KeepText and page index -1, so their
                    // placeholders stay unsubstituted. Each built object is registered under its
                    // item name, which pages later use to hide or override it.
                    LayoutObject? mobj = BuildObject(item.Object, KeepText, -1, mi,
                        warnings, mathFont);
                    if (mobj is not null)
                    {
                        masterPage.Add(item.Name, mobj);
                    }
                }
            }

            // The layout document receives the default master name and the raw request data as
            // given, not the substituted data tree used for page objects.
            layoutDocument.DefaultMasterPageName = request.DefaultMaster;
            layoutDocument.MasterData = request.Data;

            // Umschlag: die Inhaltsseiten der Anfrage werden auf die Umschlagseiten verteilt.
            IReadOnlyList<LayoutPage>? coverPages = null;
            if (request.Document.Cover is { } cover)
            {
                // A cover error ends generation. Once a cover exists, request pages no longer
                // create new pages; each one is mapped by its index onto the cover pages that
                // AddCover returns.
                CoverLayout coverLayout = BuildCover(cover, documentSize, out string? coverError);
                if (coverError is not null)
                {
                    return GenerationResult.Fail(coverError);
                }
                coverPages = layoutDocument.AddCover(coverLayout);
            }

            if (request.HyphenationPatterns.Count > 0)
            {
                // A hyphenator is built only when pattern lines are present, using the left and
                // right minimums from the request. Language and the enabled flag are copied in
                // every case.
                layoutDocument.Hyphenator = Hyphenator.FromPatternLines(request.HyphenationPatterns,
                    request.HyphenationLeftMin, request.HyphenationRightMin);
            }
            layoutDocument.HyphenationLanguage = request.HyphenationLanguage;
            layoutDocument.HyphenationEnabled = request.HyphenationEnabled;

            // Frame names are collected across all pages with ordinal, case-sensitive matching.
            // pendingLinks keeps each flow source with its page and object index, so a link can
            // target a frame that appears later and its warning can still name where it came from.
            Dictionary<string, LayoutObject> framesByName = new(StringComparer.Ordinal);
            List<(LayoutObject Object, string Target, int PageIndex, int ObjectIndex)> pendingLinks = [];
            for (int pi = 0; pi < request.Pages.Count; pi++)
            {
                GenerationPage page = request.Pages[pi];
                PageSize pageSize = documentSize;
                // Even with a cover, each page's own size is validated and an unknown name fails
                // generation, although a cover page does not use that size.
                if (page.PageSize is not null)
                {
                    string? pageSizeWarning = ParsePageSizeError(page.PageSize);
                    if (pageSizeWarning is not null)
                    {
                        return GenerationResult.Fail($"Seite {pi + 1}: {pageSizeWarning}");
                    }

                    pageSize = NamedSize(page.PageSize)!.Value;
                }

                // The cap is checked before any object on the page is built, so an oversized page
                // fails without doing any work on it.
                if (page.Objects.Count > MaxObjectsPerPage)
                {
                    return GenerationResult.Fail($"Seite {pi + 1}: zu viele Objekte (> {MaxObjectsPerPage}).");
                }

                LayoutPage layoutPage;
                if (coverPages is not null)
                {
                    // Example: a four-page cover with six request pages fills cover pages 1–4 and
                    // skips pages 5 and 6 with one warning each. Cover pages take no spread,
                    // master, hidden or overridden items from the request.
                    if (pi >= coverPages.Count)
                    {
                        warnings.Add($"Seite {pi + 1}: der Einband hat nur {coverPages.Count} Umschlagseiten — uebersprungen.");
                        continue;
                    }
                    layoutPage = coverPages[pi];
                }
                else
                {
                    // Without a cover, each request page adds a new page or spread, in request
                    // order, at the page's own size or the document size.
                    layoutPage = page.Spread
                        ? layoutDocument.AddSpread(pageSize)
                        : layoutDocument.AddPage(pageSize);
                    if (!string.IsNullOrEmpty(page.Master))
                    {
                        layoutPage.MasterPageName = page.Master;
                    }
                    // Null lists count as empty and empty names are skipped. Overrides are built
                    // with KeepText and object index -1, so their warnings read "Objekt -1".
                    foreach (string hidden in page.HideMasterItems ?? [])
                    {
                        if (!string.IsNullOrEmpty(hidden))
                        {
                            layoutPage.HideMasterItem(hidden);
                        }
                    }
                    foreach (GenerationMasterItem overridden in page.OverrideMasterItems ?? [])
                    {
                        if (!string.IsNullOrEmpty(overridden.Name))
                        {
                            LayoutObject? objectOverride = BuildObject(overridden.Object, KeepText, pi, -1,
                                warnings, mathFont);
                            if (objectOverride is not null)
                            {
                                layoutPage.OverrideMasterItem(overridden.Name, objectOverride);
                            }
                        }
                    }
                }

                // Objects are processed in order, and the order matters: a frame name is
                // registered only after its object is placed, so relative placement can find only
                // frames named earlier on this page or on an earlier page.
                for (int oi = 0; oi < page.Objects.Count; oi++)
                {
                    GenerationObject spec = page.Objects[oi];

                    // Serien-Komposition: ein repeat-Objekt fuegt den Baustein einmal je
                    // Datensatz ein — x/y = Anker, stepX/stepY = Versatz je Einsatz.
                    if (string.Equals(spec.Type, "repeat", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each record is merged with the shared request data into its own tree
                        // named "daten". A missing record list becomes empty, so the series places
                        // no copies.
                        List<Dictionary<string, string>> records = spec.Records ?? [];
                        List<IDatenKnoten> datasets = [.. records.Select(r =>
                            data.Merge(new DataContext(r))
                                .AlsDatenKnoten("daten"))];
                        // The box carries the anchor position and the template name, "" when none
                        // is given. Serie writes its findings into serieFund, and each finding
                        // becomes a warning prefixed with its location.
                        PartialInstance box = new(spec.Template ?? string.Empty, spec.Arguments)
                        {
                            X = spec.X,
                            Y = spec.Y
                        };
                        List<VorlagenFund> serieFund = [];
                        foreach (LayoutObject gemittelt in VorlagenGenerator.Serie(
                            box, templateCatalog, datasets, spec.StepX, spec.StepY,
                            null, serieFund,
                            $"Seite {pi + 1}, Objekt {oi}"))
                        {
                            layoutPage.Add(gemittelt);
                        }
                        warnings.AddRange(serieFund.Select(f => $"{f.Stelle}: {f.Meldung}"));
                        // Repeat objects stop here: they are not registered under a frame name,
                        // not placed relatively and not linked, even if the spec carries those
                        // fields.
                        continue;
                    }

                    // Page objects are built with Sub, so placeholders are filled. A "partial"
                    // comes back as an unexpanded PartialInstance and is expanded here against the
                    // shared data tree; its copies are added directly and, like repeat output, are
                    // not entered in framesByName.
                    LayoutObject? obj = BuildObject(spec, Sub, pi, oi, warnings, mathFont);
                    if (obj is PartialInstance instance)
                    {
                        List<VorlagenFund> instanzFund = [];
                        foreach (LayoutObject kopie in VorlagenGenerator.Instanziere(
                            instance, templateCatalog, daten, null, instanzFund,
                            $"Seite {pi + 1}, Objekt {oi}"))
                        {
                            layoutPage.Add(kopie);
                        }
                        warnings.AddRange(instanzFund.Select(f => $"{f.Stelle}: {f.Meldung}"));
                    }
                    else if (obj is not null)
                    {
                        // Relative placement runs before this object's own name is registered, so
                        // its reference must be a frame named before it.
                        if (!string.IsNullOrEmpty(spec.RelativeTo))
                        {
                            ApplyRelativePlacement(obj, spec, framesByName, pi, oi, warnings);
                        }
                        layoutPage.Add(obj);
                        if (!string.IsNullOrEmpty(spec.FrameName))
                        {
                            // Duplikat-Name ist eine Warnung, kein Abbruch.
                            if (!framesByName.TryAdd(spec.FrameName, obj))
                            {
                                warnings.Add($"Seite {pi + 1}, Objekt {oi}: doppelter Rahmenname '{spec.FrameName}' — ignoriert.");
                            }
                        }
                        // A flow link is only queued here; it is resolved after all pages are
                        // built so that it can point forward.
                        if (!string.IsNullOrEmpty(spec.LinkTo))
                        {
                            pendingLinks.Add((obj, spec.LinkTo!, pi, oi));
                        }
                    }
                }
            }

            // Each queued link is resolved by name. An unknown target, or an ArgumentException
            // thrown by LinkTo, becomes a warning, and the remaining links are still tried.
            foreach ((LayoutObject source, string target, int pi, int oi) in pendingLinks)
            {
                if (!framesByName.TryGetValue(target, out LayoutObject? destination))
                {
                    warnings.Add($"Seite {pi + 1}, Objekt {oi}: Fluss-Ziel '{target}' nicht gefunden.");
                    continue;
                }

                try
                {
                    source.LinkTo(destination);
                }
                catch (ArgumentException ex)
                {
                    warnings.Add($"Seite {pi + 1}, Objekt {oi}: Verkettung nach '{target}': {ex.Message}");
                }
            }

            // The count is taken after cover and page creation. Outline entries, page labels and
            // the open-at page are checked against it as zero-based indexes, while their warnings
            // show the index plus one.
            int pageCount = layoutDocument.Pages.Count;

            // Lesezeichen: mehrstufig, ein leerer Titel oder eine unbekannte Seite ist eine Warnung,
            // kein Abbruch.
            foreach (GenerationOutlineItem item in request.Document.Outline)
            {
                AddOutlineItem(layoutDocument, item, null, Sub, pageCount, warnings);
            }

            foreach (GenerationPageLabel spec in request.Document.PageLabels)
            {
                // Example: with 5 pages, StartPage 5 is out of range and is reported as
                // "Startseite 6". A StartNumber of 0 or less makes the range start at 1.
                if (spec.StartPage < 0 || spec.StartPage >= pageCount)
                {
                    warnings.Add($"Seitenbeschriftung: Startseite {spec.StartPage + 1} liegt ausserhalb " +
                        "des Dokuments — uebersprungen.");
                    continue;
                }
                try
                {
                    layoutDocument.AddPageLabelRange(
                        spec.StartPage,
                        ParsePageLabelStyle(spec.Style),
                        spec.Prefix,
                        spec.StartNumber > 0 ? spec.StartNumber : 1);
                }
                catch (ArgumentException ex)
                {
                    warnings.Add($"Seitenbeschriftung: {ex.Message}");
                }
            }

            // Dateianhaenge: die Bytes kommen als Base64.
            foreach (GenerationAttachment attachment in request.Document.Attachments)
            {
                // The name is checked after substitution, so a name made only of a placeholder
                // that resolves to nothing skips the attachment. The description also passes
                // through Sub; the MIME type is passed as given.
                string? attachmentName = Sub(attachment.Name);
                if (string.IsNullOrEmpty(attachmentName))
                {
                    warnings.Add("Anhang ohne 'name' — uebersprungen.");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(attachment.Data))
                {
                    warnings.Add($"Anhang '{attachmentName}' ohne 'data' — uebersprungen.");
                    continue;
                }
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(attachment.Data.Trim());
                }
                catch (FormatException)
                {
                    warnings.Add($"Anhang '{attachmentName}': 'data' ist kein gueltiges Base64 — uebersprungen.");
                    continue;
                }
                layoutDocument.AttachFile(attachmentName, bytes,
                    Sub(attachment.Description), attachment.MimeType);
            }

            if (!string.IsNullOrEmpty(request.Document.PageMode))
            {
                // A non-empty but unknown mode becomes UseNone rather than a warning; an empty
                // value leaves the document setting untouched.
                layoutDocument.PageMode = ParsePageMode(request.Document.PageMode);
            }

            if (request.Document.OpenAt is { } openAt)
            {
                // The page index is zero-based; X and Y are passed through unchecked.
                if (openAt.Page < 0 || openAt.Page >= pageCount)
                {
                    warnings.Add($"OpenAt: Seite {openAt.Page + 1} liegt ausserhalb " +
                        "des Dokuments — uebersprungen.");
                }
                else
                {
                    layoutDocument.OpenAt(openAt.Page, openAt.X, openAt.Y);
                }
            }

            if (request.Document.ViewerPreferences is { } viewer)
            {
                // Each text-valued preference goes through its own parser, which warns on unknown
                // text and leaves that setting null. The boolean flags and the copy count are
                // copied as given.
                layoutDocument.ViewerPreferences = new ViewerPreferences
                {
                    HideToolbar = viewer.HideToolbar,
                    HideMenubar = viewer.HideMenubar,
                    HideWindowUI = viewer.HideWindowUi,
                    FitWindow = viewer.FitWindow,
                    CenterWindow = viewer.CenterWindow,
                    DisplayDocTitle = viewer.DisplayDocTitle,
                    Direction = ParseReadingDirection(viewer.Direction, warnings),
                    PrintScaling = ParsePrintScaling(viewer.PrintScaling, warnings),
                    Duplex = ParseDuplex(viewer.Duplex, warnings),
                    NumCopies = viewer.NumCopies
                };
            }

            // Matching is case-insensitive, so "True" gives true; a missing value also gives null.
            layoutDocument.Trapped = request.Document.Trapped?.ToLowerInvariant() switch
            {
                "true" => true,
                "false" => false,
                _ => null // "generate" und alles Unbekannte: die Anwendung entscheidet
            };

            // Normalises the rotation into 0..359, then truncates it to a multiple of 90 when the
            // value is in whole degrees. Example: -90 % 360 = -90, +360 = 270, % 360 = 270, /90*90
            // = 270. 135 gives 90, and 450 gives 90.
            layoutDocument.DefaultPageRotation =
                ((request.Document.PageRotation % 360) + 360) % 360 / 90 * 90;

            if (request.Document.Encrypt is { } encrypt)
            {
                // A missing user password becomes an empty string, the owner password is passed as
                // given, and an unknown or missing algorithm means AES-256.
                layoutDocument.Encrypt(new PdfEncryption
                {
                    UserPassword = encrypt.UserPassword ?? string.Empty,
                    OwnerPassword = encrypt.OwnerPassword,
                    Algorithm = ParseEncryptionAlgorithm(encrypt.Algorithm)
                });
            }

            byte[] pdfBytes;
            if (request.Document.Index is { } idx)
            {
                // Das Stichwortverzeichnis entsteht im selben Render-Durchlauf wie die Seiten.
                const double indexMargin = 57;
                // The index area is the document page size less a 57-point margin on each side. A
                // 600 × 800 point page gives a 486 × 686 area placed at (57, 57). The report and
                // index are received only because the call declares them as out parameters.
                double indexWidth = documentSize.WidthPoints - 2 * indexMargin;
                double indexHeight = documentSize.HeightPoints - 2 * indexMargin;
                LayoutReport report = default!;
                DocumentIndex documentIndex = default!;
                pdfBytes = LayoutDocumentPdf.RenderWithIndex(layoutDocument, documentSize,
                    indexMargin, indexMargin,
                    indexWidth, indexHeight,
                    new IndexOptions
                    {
                        Title = Sub(idx.Title),
                        AutoLink = idx.AutoLink,
                        GroupByLetter = idx.GroupByLetter
                    }, out report, out documentIndex);
            }
            else
            {
                // Without an index request, the document is rendered in one plain pass.
                pdfBytes = LayoutDocumentPdf.Render(layoutDocument);
            }

            // Applied only when the watermark text is non-blank. The text is substituted, the font
            // size defaults to 48, and opacity and gray are clamped to 0..1, so 1.4 becomes 1 and
            // -0.2 becomes 0. Rotation is passed unchanged.
            if (request.Document.Watermark is { } watermark && watermark.Text is { } watermarkText
                && !string.IsNullOrWhiteSpace(watermarkText))
            {
                // Wasserzeichen ueber alle Seiten, auf die fertig gerenderte PDF gesetzt.
                pdfBytes = PdfWatermarker.AddTextWatermark(pdfBytes, Sub(watermarkText), new WatermarkOptions(
                    watermark.FontSize > 0 ? watermark.FontSize : 48,
                    Math.Clamp(watermark.Opacity, 0, 1),
                    watermark.Rotation,
                    Math.Clamp(watermark.Gray, 0, 1)));
            }

            // A successful result carries every warning collected along the way, including those
            // from templates, masters and viewer settings.
            return GenerationResult.Ok(pdfBytes, warnings);
        }
        catch (Exception ex)
        {
            // The failure text has the form "TypeName: message", for example
            // "InvalidOperationException: …".
            return GenerationResult.Fail($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Reicht einen Text ohne Platzhalterersetzung durch; null wird zur leeren Zeichenfolge.</summary>
    internal static string KeepText(string? text) => text ?? string.Empty;

    /// <summary>
    /// Dispatches on the type name, matched case-insensitively. A null type becomes "", which falls
    /// to the unknown-type warning. The sub argument decides whether placeholders are filled: Sub
    /// for pages and tables, KeepText for templates and masters. Kinds handled by a dedicated
    /// builder return directly and set their own position fields, skipping the shared tail below. A
    /// skipped object returns null after one warning.
    /// </summary>
    private static LayoutObject? BuildObject(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings, ReadOnlyMemory<byte> mathFont = default)
    {
        string kind = spec.Type?.ToLowerInvariant() ?? string.Empty;
        LayoutObject built;
        switch (kind)
        {
            case "text":
                {
                    // Font comes from family, bold and italic; a non-positive size means 12.
                    // Color, alignment, line height and paragraph spacing are taken as given.
                    TextStyle style = new(
                        PickStandardFont(spec.FontFamily, spec.Bold, spec.Italic),
                        spec.FontSize > 0 ? spec.FontSize : 12,
                        spec.Color,
                        ParseAlign(spec.Align),
                        spec.LineHeight,
                        spec.ParagraphSpacing);
                    // With at least one run, spec.Text is ignored and each run is styled from this
                    // frame style; otherwise the whole text becomes one substituted string.
                    TextFrame frame = spec.Runs is { Count: > 0 }
                        ? new TextFrame(BuildRuns(spec.Runs, style, sub), style)
                        : new TextFrame(sub(spec.Text), style);
                    frame.StructureRole = ParseRole(spec.Role);
                    frame.HyphenationEnabled = spec.Hyphenate;
                    frame.HyphenationLanguage = spec.HyphenationLanguage;
                    built = frame;
                    break;
                }

            case "rect":
                // Rectangle and ellipse share the same properties. BuildGradient returns null
                // after a warning for an unusable gradient, so the shape is still drawn with its
                // plain fill and stroke.
                built = new ShapeFrame(ShapeKind.Rectangle)
                {
                    FillColor = spec.Fill,
                    StrokeColor = spec.Stroke,
                    LineWidth = spec.LineWidth,
                    Dash = ParseDash(spec.Dash),
                    FillGradient = BuildGradient(spec.FillGradient, pageIndex, objectIndex, warnings)
                };
                break;

            case "ellipse":
                built = new ShapeFrame(ShapeKind.Ellipse)
                {
                    FillColor = spec.Fill,
                    StrokeColor = spec.Stroke,
                    LineWidth = spec.LineWidth,
                    Dash = ParseDash(spec.Dash),
                    FillGradient = BuildGradient(spec.FillGradient, pageIndex, objectIndex, warnings)
                };
                break;

            case "line":
                // A line has no fill, so when no stroke color is given, the fill color is used for
                // the stroke.
                built = new ShapeFrame(ShapeKind.Line)
                {
                    StrokeColor = spec.Stroke ?? spec.Fill,
                    LineWidth = spec.LineWidth,
                    Dash = ParseDash(spec.Dash)
                };
                break;

            case "image":
                // Three separate skips, each with its own warning: missing data, invalid Base64,
                // and bytes that ImageFrame rejects with an ArgumentException.
                if (string.IsNullOrWhiteSpace(spec.ImageData))
                {
                    warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Bild ohne 'imageData' — uebersprungen.");
                    return null;
                }
                byte[] imageBytes;
                try { imageBytes = Convert.FromBase64String(spec.ImageData.Trim()); }
                catch (FormatException)
                {
                    warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: 'imageData' ist kein gueltiges Base64 — uebersprungen.");
                    return null;
                }
                try
                {
                    built = new ImageFrame(imageBytes, ParseFit(spec.Fit));
                }
                catch (ArgumentException)
                {
                    warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: 'imageData' ist kein unterstuetztes Bildformat — uebersprungen.");
                    return null;
                }
                break;

            case "svg":
                if (string.IsNullOrWhiteSpace(spec.SvgContent))
                {
                    warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: SVG ohne 'svgContent' — uebersprungen.");
                    return null;
                }
                // Placeholders inside the SVG markup are substituted before UTF-8 encoding; the
                // frame size comes from the shared tail, as for other fixed-size kinds.
                built = new Wellavik.PDFTools.Layout.SvgFrame(
                    System.Text.Encoding.UTF8.GetBytes(sub(spec.SvgContent)), null);
                break;

            case "list":
                return BuildList(spec, sub, pageIndex, objectIndex, warnings);

            case "formula":
                return BuildFormula(spec, sub, pageIndex, objectIndex, warnings, mathFont);

            case "table":
                return BuildTable(spec, sub, pageIndex, objectIndex, warnings, mathFont);

            case "group":
                return BuildGroup(spec, sub, pageIndex, objectIndex, warnings, mathFont);

            case "barcode":
                return BuildBarcode(spec, sub, pageIndex, objectIndex, warnings);

            case "qrbill":
                return BuildQrBill(spec, sub, pageIndex, objectIndex, warnings);

            case "partial":
                // Only a placeholder object here. Generate expands top-level partials through the
                // template catalog after this method returns.
                built = new PartialInstance(spec.Template ?? string.Empty, spec.Arguments);
                break;

            case "formfield":
                {
                    // BuildFormField returns null after its own warning. When a field does come
                    // back, spec.Field is known to be non-null, since a missing field is rejected
                    // first.
                    FormFieldFrame? field = BuildFormField(spec, sub, pageIndex, objectIndex, warnings);
                    if (field is null)
                    {
                        return null;
                    }
                    ApplyFieldAppearance(field, spec.Field!);
                    built = field;
                    break;
                }

            case "pagenumber":
                // The default text "{page}" is used when none is given. The font is always
                // Helvetica, ignoring family, bold and italic, with a default size of 12.
                built = new PageNumberFrame(
                    sub(spec.Text ?? "{page}"),
                    new TextStyle(StandardFont.Helvetica,
                        spec.FontSize > 0 ? spec.FontSize : 12, spec.Color, ParseAlign(spec.Align), 0, 0));
                break;

            case "reference":
                if (string.IsNullOrWhiteSpace(spec.ReferenceFile))
                {
                    warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: 'reference' braucht referenceFile — uebersprungen.");
                    return null;
                }

                // The file name is substituted. A page number below 1, including a missing 0,
                // becomes page 1.
                built = new ReferenceXObjectFrame(sub(spec.ReferenceFile), spec.ReferencePage < 1 ? 1 : spec.ReferencePage);
                break;

            default:
                warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: unbekannte Art '{spec.Type}' — uebersprungen.");
                return null;
        }

        // Shared tail for the kinds that break out of the switch. Negative width or height becomes
        // 0. ApplyLinks also applies text wrap, and an index marker is attached only when a term
        // is present.
        built.X = spec.X;
        built.Y = spec.Y;
        built.FrameSize = new Size(Math.Max(spec.Width, 0), Math.Max(spec.Height, 0));
        // Breite/Hoehe aus dem Anfragemodell sind eine feste Boxgroesse.
        built.Sizing = SizingMode.Fixed;
        built.FrameName = spec.FrameName;
        built.Opacity = spec.Opacity;
        built.Rotation = spec.Rotation;
        ApplyLinks(built, spec);
        AttachIndexMarker(built, spec, sub);
        return built;
    }

    /// <summary>Verweis, Sprungmarke, Sprungziel und Textumfluss eines Objekts.</summary>
    private static void ApplyLinks(LayoutObject target, GenerationObject spec)
    {
        // Only non-empty values are written, so an empty string leaves the object's own default
        // link, anchor or jump target in place.
        if (!string.IsNullOrEmpty(spec.Url))
        {
            target.LinkUrl = spec.Url;
        }
        if (!string.IsNullOrEmpty(spec.Anchor))
        {
            target.Anchor = spec.Anchor;
        }
        if (!string.IsNullOrEmpty(spec.JumpTo))
        {
            target.LinkTarget = spec.JumpTo;
        }
        ApplyTextWrap(target, spec);
    }

    /// <summary>
    /// Formularfeld aus der Feldbeschreibung; fehlende oder ungueltige Angaben sind Warnungen,
    /// das Feld entfaellt.
    /// </summary>
    private static FormFieldFrame? BuildFormField(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings)
    {
        // A field without a description or with a blank name is skipped with a warning before any
        // size or kind is read.
        GenerationFormField? field = spec.Field;
        if (field is null || string.IsNullOrWhiteSpace(field.Name))
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Formularfeld ohne field/name — uebersprungen.");
            return null;
        }

        string name = field.Name;
        // Width and height are raised to at least 1, so a field with no size still receives a 1 ×
        // 1 box instead of a zero or negative one.
        double width = Math.Max(spec.Width, 1);
        double height = Math.Max(spec.Height, 1);
        try
        {
            switch (field.Kind?.ToLowerInvariant())
            {
                case "text":
                    return FormFieldFrame.TextField(name, width, height, new TextFieldOptions
                    {
                        Value = field.Value is null ? null : sub(field.Value),
                        Multiline = field.Multiline,
                        MaxLen = field.MaxLen,
                        Password = field.Password,
                        ReadOnly = field.ReadOnly,
                        Required = field.Required,
                        FontSize = field.FontSize
                    });

                case "checkbox":
                    // A checkbox is square with the smaller side: a 20 × 14 box gives 14. OnValue
                    // defaults to "Yes".
                    return FormFieldFrame.CheckBox(name, Math.Min(width, height), new CheckBoxOptions
                    {
                        Checked = field.Checked,
                        OnValue = string.IsNullOrEmpty(field.OnValue) ? "Yes" : field.OnValue,
                        ReadOnly = field.ReadOnly,
                        Required = field.Required
                    });

                case "radio":
                    {
                        // Option values take precedence over plain choices when options are
                        // present. Empty or null values are dropped, so choices ["a", "", "b"]
                        // give the group ["a", "b"], and an empty result skips the field.
                        IEnumerable<string> values = field.Options is { Count: > 0 }
                            ? field.Options.Select(o => o.Value)
                            : field.Choices ?? Enumerable.Empty<string>();
                        List<string> radioValues = [.. values.Where(v => !string.IsNullOrEmpty(v))];
                        if (radioValues.Count == 0)
                        {
                            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Optionsgruppe '{name}' ohne choices/options — uebersprungen.");
                            return null;
                        }
                        return FormFieldFrame.RadioGroup(name, radioValues, new RadioGroupOptions
                        {
                            SelectedValue = field.Value,
                            ReadOnly = field.ReadOnly,
                            Required = field.Required
                        });
                    }

                case "combo":
                    {
                        // Combo and list fields both need choices. The list field turns a single
                        // Value into a one-element selection, or leaves the selection null when no
                        // value is given.
                        if (field.Choices is not { Count: > 0 } comboChoices)
                        {
                            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Auswahlfeld '{name}' ohne choices — uebersprungen.");
                            return null;
                        }
                        return FormFieldFrame.ComboBox(name, width, height, comboChoices, new ComboBoxOptions
                        {
                            SelectedValue = field.Value,
                            Editable = field.Editable,
                            Sort = field.Sort,
                            ReadOnly = field.ReadOnly,
                            Required = field.Required
                        });
                    }

                case "list":
                    {
                        if (field.Choices is not { Count: > 0 } listChoices)
                        {
                            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Listenfeld '{name}' ohne choices — uebersprungen.");
                            return null;
                        }
                        return FormFieldFrame.ListBox(name, width, height, listChoices, new ListBoxOptions
                        {
                            SelectedValues = field.Value is null ? null : [field.Value],
                            MultiSelect = field.MultiSelect,
                            Sort = field.Sort,
                            ReadOnly = field.ReadOnly,
                            Required = field.Required
                        });
                    }

                case "button":
                    {
                        // Only "submit" (any case) builds a submit action, and it needs a
                        // non-blank URL. Every other action, including a missing one, becomes a
                        // reset. The caption defaults to an empty string.
                        string? action = field.Action?.ToLowerInvariant();
                        PushButtonAction? buttonAction = action == "submit"
                            ? (string.IsNullOrWhiteSpace(field.Url) ? null : PushButtonAction.Submit(field.Url))
                            : PushButtonAction.Reset();
                        if (buttonAction is null)
                        {
                            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Schaltflaeche '{name}' — Absenden braucht eine url — uebersprungen.");
                            return null;
                        }
                        return FormFieldFrame.PushButton(name, width, height, new PushButtonOptions
                        {
                            Caption = field.Caption ?? string.Empty,
                            Action = buttonAction,
                            ReadOnly = field.ReadOnly,
                            FontSize = field.FontSize
                        });
                    }

                default:
                    warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Formularfeld-Art '{field.Kind}' wird (noch) nicht unterstuetzt — uebersprungen.");
                    return null;
            }
        }
        catch (ArgumentException ex)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Formularfeld '{name}' — {ex.Message}");
            return null;
        }
    }

    /// <summary>Hintergrund, Rahmenfarbe und Rahmenbreite am Erscheinungsbild des Formularfelds.</summary>
    private static void ApplyFieldAppearance(FormFieldFrame frame, GenerationFormField field)
    {
        // Picks the first non-null option set in a fixed order (text, checkbox, radio, combo,
        // list, button); when the frame has none, nothing is applied.
        FormFieldAppearanceOptions? options = frame.TextOptions;
        options ??= frame.CheckBoxOptions;
        options ??= frame.RadioOptions;
        options ??= frame.ComboOptions;
        options ??= frame.ListOptions;
        options ??= frame.ButtonOptions;
        if (options is null)
        {
            return;
        }

        // Color arrays are passed as device color components. The border width is written every
        // time, clamped so that a negative value becomes 0.
        if (field.BackgroundColor is { Count: > 0 } background)
        {
            options.BackgroundColor = AppearanceColor.Device(background.ToArray());
        }
        if (field.BorderColor is { Count: > 0 } border)
        {
            options.BorderColor = AppearanceColor.Device(border.ToArray());
        }
        options.BorderWidth = Math.Max(0, field.BorderWidth);
    }

    /// <summary>
    /// Haengt einen Stichwortverzeichnis-Eintrag an das Objekt, sofern die Beschreibung einen
    /// Begriff traegt.
    /// </summary>
    private static void AttachIndexMarker(LayoutObject target, GenerationObject spec, Func<string, string> sub)
    {
        // No marker is attached without a term. A blank sub-term or sort key becomes null;
        // non-blank ones are substituted like the term.
        if (string.IsNullOrWhiteSpace(spec.IndexTerm))
        {
            return;
        }
        string? subTerm = string.IsNullOrWhiteSpace(spec.IndexSubTerm) ? null : sub(spec.IndexSubTerm);
        string? sortKey = string.IsNullOrWhiteSpace(spec.IndexSortKey) ? null : sub(spec.IndexSortKey);
        target.IndexMarkers.Add(new IndexMarker(sub(spec.IndexTerm), subTerm, sortKey));
    }

    private static LayoutObject? BuildList(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings)
    {
        List<string>? items = spec.Items;
        // A list needs at least one item; a missing or empty list is skipped with a warning.
        if (items is not { Count: > 0 })
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Liste ohne 'items' — uebersprungen.");
            return null;
        }

        // "decimal" (any case) gives numbered markers; every other value, including none, gives
        // bullets.
        ListMarker kind = string.Equals(spec.Marker, "decimal", StringComparison.OrdinalIgnoreCase)
            ? ListMarker.Decimal
            : ListMarker.Bullet;
        TextStyle style = new(StandardFont.Helvetica,
            spec.FontSize > 0 ? spec.FontSize : 12, spec.Color, ParseAlign(spec.Align), 0, 0);
        // The marker width defaults to 18 when it is not positive. The indent is taken as given.
        ListFrame frame = new(kind, style)
        {
            MarkerWidth = spec.MarkerWidth > 0 ? spec.MarkerWidth : 18,
            Indent = spec.Indent
        };
        foreach (string item in items)
        {
            frame.AddItem(sub(item));
        }

        frame.X = spec.X;
        frame.Y = spec.Y;
        frame.FrameSize = new Size(Math.Max(spec.Width, 0), Math.Max(spec.Height, 0));
        // A positive height fixes the box; otherwise the list auto-sizes, so the frame grows with
        // its items.
        frame.Sizing = spec.Height > 0 ? SizingMode.Fixed : SizingMode.AutoSize;
        frame.FrameName = spec.FrameName;
        ApplyLinks(frame, spec);
        frame.Opacity = spec.Opacity;
        frame.Rotation = spec.Rotation;
        AttachIndexMarker(frame, spec, sub);
        return frame;
    }

    private static LayoutObject? BuildFormula(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings, ReadOnlyMemory<byte> mathFont)
    {
        // Preconditions are checked in order: the font first, then the LaTeX source, so a document
        // without a math font warns about the font even when the source is also missing.
        if (mathFont.IsEmpty)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Formel ohne Mathe-Schrift " +
                "('document.mathFont' fehlt) — uebersprungen.");
            return null;
        }
        if (string.IsNullOrWhiteSpace(spec.Latex))
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Formel ohne 'latex' — uebersprungen.");
            return null;
        }

        FormulaFrame frame;
        try
        {
            // The size defaults to 11. An InvalidDataException from building the options or the
            // frame is read as a font without a MATH table, and the formula is skipped.
            FormulaOptions options = new(mathFont,
                spec.FontSize > 0 ? spec.FontSize : 11, spec.Display, spec.Color);
            frame = new FormulaFrame(sub(spec.Latex), options);
        }
        catch (InvalidDataException)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: 'document.mathFont' hat keine " +
                "MATH-Tabelle — Formel uebersprungen.");
            return null;
        }

        frame.X = spec.X;
        frame.Y = spec.Y;
        frame.FrameSize = new Size(Math.Max(spec.Width, 0), Math.Max(spec.Height, 0));
        frame.Sizing = spec.Height > 0 ? SizingMode.Fixed : SizingMode.AutoSize;
        frame.FrameName = spec.FrameName;
        frame.Opacity = spec.Opacity;
        frame.Rotation = spec.Rotation;
        AttachIndexMarker(frame, spec, sub);
        return frame;
    }

    private static LayoutObject? BuildBarcode(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings)
    {
        // An unknown or missing symbology name skips the barcode and quotes the given value in the
        // warning.
        if (ParseSymbology(spec.Symbology) is not { } symbology)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Barcode mit unbekannter/fehlender " +
                $"'symbology' ('{spec.Symbology}') — uebersprungen.");
            return null;
        }

        string text = sub(spec.Text) ?? string.Empty;
        BarcodeRenderOptions options = new()
        {
            Unit = LengthUnit.Points,
            SwissCross = spec.SwissCross,
        };
        // A positive module size wins. Otherwise a positive width becomes the target size; with
        // neither, TargetSize is null and the options keep their own defaults.
        if (spec.ModuleSize > 0)
        {
            options.ModuleSize = spec.ModuleSize;
        }
        else
        {
            options.TargetSize = spec.Width > 0 ? spec.Width : null;
        }
        // The quiet-zone width applies only when it is given and not negative; the include flag
        // applies only when it is given.
        if (spec.QuietZoneModules is { } quietZone and >= 0)
        {
            options.QuietZoneModules = quietZone;
        }
        if (spec.QuietZone is { } includeQuietZone)
        {
            options.IncludeQuietZone = includeQuietZone;
        }
        // Colors with 1, 3 or 4 components map to gray, RGB or CMYK. Any other length leaves the
        // option default in place.
        BarcodeColor? foreground = BarcodeColorOf(spec.Fill);
        if (foreground is not null)
        {
            options.Foreground = foreground;
        }
        // A transparent background takes precedence over any background color that is given.
        if (spec.BackgroundTransparent)
        {
            options.Background = null;
        }
        else
        {
            BarcodeColor? background = BarcodeColorOf(spec.Background);
            if (background is not null)
            {
                options.Background = background;
            }
        }
        // Guard bars are on unless explicitly switched off. Unusable gradients come back as null
        // with a warning, and the barcode is still built.
        options.GuardBars = spec.GuardBars ?? true;
        options.ForegroundGradient = BuildGradient(spec.FillGradient, pageIndex, objectIndex, warnings);
        options.BackgroundGradient = BuildGradient(spec.BackgroundGradient, pageIndex, objectIndex, warnings);
        options.ModuleShape = ParseModuleShape(spec.ModuleShape);
        options.CenterShape = ParseCenterShape(spec.CenterShape);
        if (BarcodeColorOf(spec.CenterShapeColor) is { } centerShapeColor)
        {
            options.CenterShapeColor = centerShapeColor;
        }
        if (spec.CenterShapeSize > 0)
        {
            options.CenterShapeRelativeSize = spec.CenterShapeSize;
        }
        // A logo that is not valid Base64 drops only the logo; the barcode is still built without
        // a center image.
        if (!string.IsNullOrWhiteSpace(spec.ImageData))
        {
            try
            {
                options.CenterImage = Convert.FromBase64String(spec.ImageData.Trim());
                if (spec.CenterImageSize > 0)
                {
                    options.CenterImageRelativeSize = spec.CenterImageSize;
                }
                if (spec.CenterImageSeparator is { } separator)
                {
                    options.CenterImageSeparator = separator;
                }
            }
            catch (FormatException)
            {
                warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: 'imageData' ist kein gueltiges Base64 " +
                    "— Logo uebersprungen.");
            }
        }

        BarcodeFrame frame;
        try
        {
            // Creating the source validates the text against the symbology, and the caption is
            // derived from that source. Content mismatch and other argument errors get different
            // warnings. The frame size comes from the render options; no FrameSize is set here.
            BarcodeSource source = BarcodeSource.Create(symbology, text);
            if (spec.BarcodeText)
            {
                options.Caption = BarcodeSourceCaption.CreateCaption(source);
            }
            frame = new BarcodeFrame(source, options, 40);
        }
        catch (BarcodeEncodingException ex)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Barcode-Inhalt passt nicht zur " +
                $"Symbologie ({ex.Message}) — uebersprungen.");
            return null;
        }
        catch (ArgumentException ex)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Barcode konnte nicht gebaut werden " +
                $"({ex.Message}) — uebersprungen.");
            return null;
        }

        frame.X = spec.X;
        frame.Y = spec.Y;
        frame.FrameName = spec.FrameName;
        frame.Opacity = spec.Opacity;
        frame.Rotation = spec.Rotation;
        return frame;
    }

    private static LayoutObject? BuildQrBill(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings)
    {
        // Ohne Waehrungsangabe gilt CHF.
        SwissQrBill bill = new()
        {
            Iban = spec.Iban,
            Currency = string.IsNullOrWhiteSpace(spec.Currency) ? "CHF" : spec.Currency.Trim(),
            ReferenceType = ParseReferenceType(spec.ReferenceType),
            Reference = spec.Reference,
            UnstructuredMessage = string.IsNullOrEmpty(spec.Message) ? null : sub(spec.Message),
            BillingInformation = string.IsNullOrEmpty(spec.BillingInfo) ? null : spec.BillingInfo,
            Amount = spec.Amount > 0 ? (decimal)spec.Amount : null
        };

        try
        {
            // Addresses without a name are left out. Only a SwissQrBillException from building the
            // frame is caught; it turns the whole bill into a warning.
            if (BuildAddress(spec.Creditor, sub) is { } creditor)
            {
                bill.Creditor = creditor;
            }
            if (BuildAddress(spec.Debtor, sub) is { } debtor)
            {
                bill.UltimateDebtor = debtor;
            }

            SwissQrBillFrame frame = new(bill, new SwissQrBillLayoutOptions
            {
                Language = ParseQrLanguage(spec.QrLanguage)
            });
            // Both coordinates at 0 place the bill at the page bottom. Any non-zero coordinate
            // places it explicitly: x 0 with y 40 puts it at (0, 40).
            if (spec.X != 0 || spec.Y != 0)
            {
                frame.X = spec.X;
                frame.Y = spec.Y;
            }
            else
            {
                frame.PlaceAtPageBottom();
            }
            frame.FrameName = spec.FrameName;
            return frame;
        }
        catch (SwissQrBillException ex)
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: QR-Rechnung ungueltig ({ex.Message}) — uebersprungen.");
            return null;
        }
    }

    private static SwissQrAddress? BuildAddress(GenerationAddress? a, Func<string, string> sub)
    {
        // An address without a name yields null. A missing country becomes "CH"; a given one is
        // trimmed.
        if (a is null || string.IsNullOrWhiteSpace(a.Name))
        {
            return null;
        }

        string country = string.IsNullOrWhiteSpace(a.Country) ? "CH" : a.Country.Trim();
        // When both postal code and town are present, the structured form is used, with the postal
        // code trimmed but not substituted. Otherwise the combined form is used, which has no
        // postal code or town.
        if (!string.IsNullOrWhiteSpace(a.PostalCode) && !string.IsNullOrWhiteSpace(a.Town))
        {
            return SwissQrAddress.Structured(sub(a.Name), sub(a.Street ?? string.Empty),
                sub(a.HouseNumber ?? string.Empty), a.PostalCode.Trim(), sub(a.Town), country);
        }

        return SwissQrAddress.Combined(sub(a.Name), sub(a.Street ?? string.Empty),
            sub(a.HouseNumber ?? string.Empty), country);
    }

    /// <summary>
    /// Anything other than "qrr" or "scor", including null, means no reference.
    /// </summary>
    private static SwissQrReferenceType ParseReferenceType(string? name) => name?.ToLowerInvariant() switch
    {
        "qrr" => SwissQrReferenceType.Qrr,
        "scor" => SwissQrReferenceType.Scor,
        _ => SwissQrReferenceType.NoReference
    };

    /// <summary>
    /// The code is trimmed and lower-cased; anything unrecognised, including null, gives German.
    /// </summary>
    private static SwissQrBillLanguage ParseQrLanguage(string? code) => code?.Trim().ToLowerInvariant() switch
    {
        "fr" => SwissQrBillLanguage.French,
        "it" => SwissQrBillLanguage.Italian,
        "en" => SwissQrBillLanguage.English,
        _ => SwissQrBillLanguage.German
    };

    /// <summary>
    /// A party without a name yields null. Only the name and the contact lines are substituted;
    /// address fields and VAT number are copied unchanged.
    /// </summary>
    private static InvoiceParty? BuildParty(GenerationInvoiceParty? p, Func<string, string> sub)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Name))
        {
            return null;
        }

        return new InvoiceParty
        {
            Name = sub(p.Name),
            Street = p.Street,
            HouseNumber = p.HouseNumber,
            PostalCode = p.PostalCode,
            Town = p.Town,
            Country = p.Country,
            VatNumber = p.VatNumber,
            ContactLines = [.. p.ContactLines.Select(l => sub(l))]
        };
    }

    // Datum im invarianten Format; ein ungueltiges Datum entfaellt.
    private static DateOnly? ParseDate(string? raw)
        => DateOnly.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly date) ? date : null;

    /// <summary>
    /// Anything other than "dashed" or "dotted" gives a solid line.
    /// </summary>
    private static TableLineDash ParseDash(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "dashed" => TableLineDash.Dashed,
        "dotted" => TableLineDash.Dotted,
        _ => TableLineDash.Solid
    };

    private static TableLineStyle? BuildLine(GenerationLine? line)
    {
        if (line is null)
        {
            return null;
        }

        // A null spec returns null and leaves the border unset. A width of 0, a negative width or
        // NaN gives TableLineStyle.None. For example, width 0.75 with dash "dotted" gives a dotted
        // 0.75 line.
        return !(line.Width > 0)
            ? TableLineStyle.None
            : new TableLineStyle(line.Width, line.Color, ParseDash(line.Dash));
    }

    /// <summary>Balkenfarbe aus Grau/RGB/CMYK-Komponenten; null = Generatorstandard.</summary>
    private static BarcodeColor? BarcodeColorOf(double[]? c) => c switch
    {
        { Length: 1 } => BarcodeColor.Gray(c[0]),
        { Length: 3 } => BarcodeColor.Rgb(c[0], c[1], c[2]),
        { Length: 4 } => BarcodeColor.Cmyk(c[0], c[1], c[2], c[3]),
        _ => null,
    };

    /// <summary>Symbologie zu ihrem Namen; null = unbekannt.</summary>
    private static BarcodeSymbology? ParseSymbology(string? name)
        => BarcodeSymbologyNames.Parse(name);

    /// <summary>
    /// Only "round" gives round modules; everything else is square.
    /// </summary>
    private static BarcodeModuleShape ParseModuleShape(string? name)
        => name?.ToLowerInvariant() == "round" ? BarcodeModuleShape.Round : BarcodeModuleShape.Square;

    /// <summary>
    /// Unrecognised values give no center shape.
    /// </summary>
    private static BarcodeCenterShape ParseCenterShape(string? name) => name?.ToLowerInvariant() switch
    {
        "square" => BarcodeCenterShape.Square,
        "circle" => BarcodeCenterShape.Circle,
        _ => BarcodeCenterShape.None,
    };

    /// <summary>
    /// Unrecognised or missing alignment means left.
    /// </summary>
    private static TextAlignment ParseAlign(string? align) => align?.ToLowerInvariant() switch
    {
        "center" => TextAlignment.Center,
        "right" => TextAlignment.Right,
        "justify" => TextAlignment.Justify,
        _ => TextAlignment.Left
    };

    /// <summary>
    /// Relatives Platzieren: statt der absoluten Koordinate wird der Rahmen an den benannten
    /// Bezugsrahmen gelegt — <c>above</c>, <c>below</c> (Standard), <c>left</c>, <c>right</c>,
    /// <c>inside</c> (oben links) oder <c>sameas</c>; <c>gap</c> ist der Zwischenraum, <c>x</c>/<c>y</c>
    /// werden als Versatz aufaddiert. Ein unbekannter Bezugsname ist eine Warnung, kein Abbruch; das
    /// Objekt behaelt seine <c>x</c>/<c>y</c>.
    /// </summary>
    private static void ApplyRelativePlacement(LayoutObject obj, GenerationObject spec,
        Dictionary<string, LayoutObject> framesByName, int pageIndex, int objectIndex, List<string> warnings)
    {
        // The reference must already be registered by name. When it is not found, the object keeps
        // its absolute x and y.
        if (!framesByName.TryGetValue(spec.RelativeTo!, out LayoutObject? reference))
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Bezugsobjekt " +
                $"'{spec.RelativeTo}' fuer relatives Platzieren nicht gefunden.");
            return;
        }

        // Y grows upward here: "above" adds the reference height. Example: a reference at (50,
        // 400) sized 200 × 100, an object 30 high and gap 10. The default "below" gives (50, 400 -
        // 10 - 30) = (50, 360), and "above" gives (50, 510). "right" and "left" align the top
        // edges.
        double refLeft = reference.X;
        double refBottom = reference.Y;
        double refWidth = reference.FrameSize.Width;
        double refHeight = reference.FrameSize.Height;
        double objWidth = obj.FrameSize.Width;
        double objHeight = obj.FrameSize.Height;
        double gap = spec.Gap;
        (double xBase, double yBase) = spec.Placement?.ToLowerInvariant() switch
        {
            "above" => (refLeft, refBottom + refHeight + gap),
            "right" => (refLeft + refWidth + gap, refBottom + refHeight - objHeight),
            "left" => (refLeft - gap - objWidth, refBottom + refHeight - objHeight),
            "inside" => (refLeft, refBottom + refHeight - objHeight),
            "sameas" => (refLeft, refBottom),
            _ => (refLeft, refBottom - gap - objHeight),
        };
        // The spec's x and y act as offsets from the computed base, so x 5 moves the example above
        // to 55.
        obj.X = xBase + spec.X;
        obj.Y = yBase + spec.Y;
    }

    /// <summary>
    /// Unrecognised values keep the whole image visible with Contain.
    /// </summary>
    private static ImageFit ParseFit(string? fit) => fit?.ToLowerInvariant() switch
    {
        "stretch" => ImageFit.Stretch,
        "fitwidth" => ImageFit.FitWidth,
        "fitheight" => ImageFit.FitHeight,
        "cover" => ImageFit.Cover,
        _ => ImageFit.Contain
    };

    /// <summary>
    /// Only h1 to h6 are recognised; everything else is tagged as a paragraph.
    /// </summary>
    private static StructureTag ParseRole(string? role) => role?.ToLowerInvariant() switch
    {
        "h1" => StructureTag.H1,
        "h2" => StructureTag.H2,
        "h3" => StructureTag.H3,
        "h4" => StructureTag.H4,
        "h5" => StructureTag.H5,
        "h6" => StructureTag.H6,
        _ => StructureTag.P
    };

    private static PdfXVersion? ParsePdfXVersion(string raw)
    {
        // Only letters and digits are kept, then upper-cased: "pdf/x-1a:2003" becomes "PDFX1A2003"
        // and gives X1a.
        string value = new(raw.Where(char.IsLetterOrDigit).ToArray());
        return value.ToUpperInvariant() switch
        {
            "PDFX1A" or "X1A" or "PDFX1A2003" or "X1A2003" => PdfXVersion.X1a,
            "X32003" or "PDFX32003" or "PDFX3" or "X3" => PdfXVersion.X3,
            "PDFX4" or "X4" => PdfXVersion.X4,
            "PDFX5G" or "X5G" or "PDFX5" or "X5" => PdfXVersion.X5g,
            "PDFX5N" or "X5N" => PdfXVersion.X5n,
            "PDFX5PG" or "X5PG" => PdfXVersion.X5pg,
            "PDFX6" or "X6" => PdfXVersion.X6,
            _ => null,
        };
    }

    /// <summary>
    /// PDF/A-Fassung: ISO-19005-Teil ("1" bis "3") und Konformitaetsstufe ("A" oder "B");
    /// null, wenn die Angabe keiner bekannten Fassung entspricht.
    /// </summary>
    private static (string Part, string Conformance)? ParsePdfA(string raw)
    {
        // Same normalisation as for PDF/X. Part numbers other than 1 to 3, such as "4b", give
        // null.
        string value = new(raw.Where(char.IsLetterOrDigit).ToArray());
        return value.ToUpperInvariant() switch
        {
            "PDFA1A" or "A1A" or "1A" => ("1", "A"),
            "PDFA1B" or "A1B" or "1B" => ("1", "B"),
            "PDFA2A" or "A2A" or "2A" => ("2", "A"),
            "PDFA2B" or "A2B" or "2B" => ("2", "B"),
            "PDFA3A" or "A3A" or "3A" => ("3", "A"),
            "PDFA3B" or "A3B" or "3B" => ("3", "B"),
            _ => null,
        };
    }

    /// <summary>
    /// Die Druckbedingung: ein externes Profil, eine benannte Bedingung oder ein eingebettetes
    /// ICC-Profil — ein unbaubares Profil ist eine Warnung, kein Erzeugungsabbruch.
    /// </summary>
    private static OutputIntent? BuildOutputIntent(GenerationOutputIntent spec, List<string> warnings)
    {
        // Records the message and returns null, so each failure branch is a single return.
        OutputIntent? Warn(string message)
        {
            warnings.Add(message);
            return null;
        }

        // Precedence: an external profile URL wins over a named condition, which wins over an
        // embedded ICC profile. An external reference needs all four fields at once.
        if (!string.IsNullOrWhiteSpace(spec.ProfileUrl))
        {
            if (string.IsNullOrWhiteSpace(spec.Identifier)
                || string.IsNullOrWhiteSpace(spec.ProfileChecksum)
                || string.IsNullOrWhiteSpace(spec.ProfileName))
            {
                return Warn("Druckbedingung: eine externe Ausgabeabsicht braucht identifier, profileUrl, " +
                    "profileChecksum (32 Hex) UND profileName.");
            }
            byte[] metaChecksum;
            try
            {
                // FromHexString rejects odd lengths and non-hex characters. The byte length itself
                // is not checked here.
                metaChecksum = Convert.FromHexString(spec.ProfileChecksum.Trim());
            }
            catch (FormatException)
            {
                return Warn("Druckbedingung: profileChecksum ist keine gueltige Hex-Zeichenkette (16 Byte = 32 Hex).");
            }
            try
            {
                return OutputIntent.ExternalReference(spec.Identifier.Trim(), spec.ProfileUrl.Trim(),
                    metaChecksum, spec.ProfileComponents, spec.ProfileName.Trim());
            }
            catch (ArgumentException ex)
            {
                return Warn($"Druckbedingung: die externe Ausgabeabsicht ist unbrauchbar ({ex.Message}) — uebersprungen.");
            }
        }

        if (!string.IsNullOrWhiteSpace(spec.Condition))
        {
            // NamedCondition yields null for an unknown name, which falls through to the warning.
            return OutputIntent.NamedCondition(spec.Condition)
                ?? Warn($"Druckbedingung: unbekannte Bedingung '{spec.Condition}' — uebersprungen.");
        }

        // Without a URL or a condition, an embedded profile needs both an identifier and Base64
        // profile data.
        if (string.IsNullOrWhiteSpace(spec.Identifier) || string.IsNullOrWhiteSpace(spec.IccProfile))
        {
            return Warn("Druckbedingung: ohne benannte Bedingung braucht es identifier UND iccProfile (Base64).");
        }

        byte[] profile;
        try
        {
            profile = Convert.FromBase64String(spec.IccProfile.Trim());
        }
        catch (FormatException)
        {
            return Warn("Druckbedingung: das iccProfile ist kein gueltiges Base64 — uebersprungen.");
        }
        try
        {
            // Argument, state and data errors while reading the profile all become warnings; other
            // exceptions reach the outer catch in Generate.
            return OutputIntent.FromProfile(spec.Identifier.Trim(), profile);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            return Warn($"Druckbedingung: das ICC-Profil ist unbrauchbar ({ex.Message}) — uebersprungen.");
        }
    }

    // Ohne oder mit unbekannter Angabe gilt AES-256.
    private static PdfEncryptionAlgorithm ParseEncryptionAlgorithm(string? algorithm) => algorithm?.ToLowerInvariant() switch
    {
        "aes128" => PdfEncryptionAlgorithm.Aes128,
        "rc4" or "rc4_128" => PdfEncryptionAlgorithm.Rc4_128,
        _ => PdfEncryptionAlgorithm.Aes256
    };

    // Ein unbekannter Wert ist eine Warnung und das Merkmal entfaellt — nie ein Erzeugungsabbruch.
    private static ReadingDirection? ParseReadingDirection(string? value, List<string> warnings)
        => value?.ToLowerInvariant() switch
        {
            "l2r" => ReadingDirection.L2R,
            "r2l" => ReadingDirection.R2L,
            null => null,
            _ => Warn<ReadingDirection>($"viewerPreferences.direction: unbekannter Wert '{value}' — ignoriert.", warnings),
        };

    /// <summary>
    /// A null value keeps the setting unset without a warning; unknown text warns.
    /// </summary>
    private static PrintScaling? ParsePrintScaling(string? value, List<string> warnings)
        => value?.ToLowerInvariant() switch
        {
            "none" => PrintScaling.None,
            "appdefault" => PrintScaling.AppDefault,
            null => null,
            _ => Warn<PrintScaling>($"viewerPreferences.printScaling: unbekannter Wert '{value}' — ignoriert.", warnings),
        };

    /// <summary>
    /// The values are matched in lower case, so "FlipLongEdge" works.
    /// </summary>
    private static DuplexMode? ParseDuplex(string? value, List<string> warnings)
        => value?.ToLowerInvariant() switch
        {
            "simplex" => DuplexMode.Simplex,
            "flipshortedge" => DuplexMode.DuplexFlipShortEdge,
            "fliplongedge" => DuplexMode.DuplexFlipLongEdge,
            null => null,
            _ => Warn<DuplexMode>($"viewerPreferences.duplex: unbekannter Wert '{value}' — ignoriert.", warnings),
        };

    /// <summary>
    /// Records the warning and returns null as T?, which lets it sit in the arms of the nullable
    /// enum switches above.
    /// </summary>
    private static T? Warn<T>(string message, List<string> warnings) where T : struct
    {
        warnings.Add(message);
        return null;
    }

    /// <summary>
    /// Unrecognised values, including "usenone" itself, give UseNone.
    /// </summary>
    private static PdfPageMode ParsePageMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        "useoutlines" => PdfPageMode.UseOutlines,
        "usethumbs" => PdfPageMode.UseThumbs,
        "fullscreen" => PdfPageMode.FullScreen,
        "useoc" => PdfPageMode.UseOC,
        "useattachments" => PdfPageMode.UseAttachments,
        _ => PdfPageMode.UseNone
    };

    /// <summary>
    /// Unrecognised or missing styles give decimal numbering.
    /// </summary>
    private static PageLabelStyle ParsePageLabelStyle(string? style) => style?.ToLowerInvariant() switch
    {
        "uppercaseroman" => PageLabelStyle.UppercaseRoman,
        "lowercaseroman" => PageLabelStyle.LowercaseRoman,
        "uppercaseletters" => PageLabelStyle.UppercaseLetters,
        "lowercaseletters" => PageLabelStyle.LowercaseLetters,
        "none" => PageLabelStyle.None,
        _ => PageLabelStyle.Decimal
    };

    /// <summary>
    /// An unknown name returns A4 together with an error text; the caller must check the error,
    /// because the returned size alone does not show the failure.
    /// </summary>
    private static PageSize ParsePageSize(string? name, out string? error)
    {
        error = ParsePageSizeError(name);
        return NamedSize(name) ?? PageSize.A4;
    }

    /// <summary>
    /// Null counts as valid, so only a given but unknown name produces an error.
    /// </summary>
    private static string? ParsePageSizeError(string? name)
        => name is null || NamedSize(name) is not null
            ? null
            : $"Unbekannte Seitengroesse '{name}'. Erlaubt: A0..A6, Letter, Legal, Tabloid, Executive.";

    /// <summary>
    /// Trims and upper-cases before matching, so " a4 " gives A4.
    /// </summary>
    private static PageSize? NamedSize(string? name) => name?.Trim().ToUpperInvariant() switch
    {
        "A0" => PageSize.A0,
        "A1" => PageSize.A1,
        "A2" => PageSize.A2,
        "A3" => PageSize.A3,
        "A4" => PageSize.A4,
        "A5" => PageSize.A5,
        "A6" => PageSize.A6,
        "LETTER" => PageSize.Letter,
        "LEGAL" => PageSize.Legal,
        "TABLOID" => PageSize.Tabloid,
        "EXECUTIVE" => PageSize.Executive,
        _ => null
    };

    /// <summary>
    /// Baut die Textlaeufe eines Rahmens (<see cref="GenerationRun"/>): je Lauf die Schriftvariante,
    /// Groesse und Farbe wechseln, sonst den Rahmenstil behalten.
    /// </summary>
    private static IReadOnlyList<StyledRun> BuildRuns(List<GenerationRun> runs, TextStyle frameStyle,
        Func<string, string> sub)
    {
        // Each run's font comes only from its bold and italic flags, so it is a Helvetica variant
        // whatever the frame family. A size of 0 or less and a null color inherit from the frame.
        // Run text is substituted, and run-level hyphenation is copied.
        List<StyledRun> result = new(runs.Count);
        foreach (GenerationRun run in runs)
        {
            TextStyle style = frameStyle with { Font = PickStandardFont(run.Bold, run.Italic),
                FontSize = run.FontSize > 0 ? run.FontSize : frameStyle.FontSize,
                Color = run.Color ?? frameStyle.Color };
            result.Add(new StyledRun(sub(run.Text),
                style)
            { Hyphenate = run.Hyphenate, HyphenationLanguage = run.HyphenationLanguage });
        }
        return result;
    }

    /// <summary>Schriftvariante fuer Fett/Kursiv in der Standardfamilie.</summary>
    private static StandardFont PickStandardFont(bool bold, bool italic) => (bold, italic) switch
    {
        (true, true) => StandardFont.HelveticaBoldOblique,
        (true, false) => StandardFont.HelveticaBold,
        (false, true) => StandardFont.HelveticaOblique,
        _ => StandardFont.Helvetica
    };

    /// <summary>Wie <see cref="PickStandardFont(bool,bool)"/>, zusaetzlich die Familie — erkannt:
    /// "serif"/"times" und "mono"/"courier"; alles andere ist die Standardfamilie.</summary>
    private static StandardFont PickStandardFont(string? family, bool bold, bool italic)
        => family?.Trim().ToLowerInvariant() switch
        {
            "serif" or "times" => (bold, italic) switch
            {
                (true, true) => StandardFont.TimesBoldItalic,
                (true, false) => StandardFont.TimesBold,
                (false, true) => StandardFont.TimesItalic,
                _ => StandardFont.TimesRoman
            },
            "mono" or "courier" => (bold, italic) switch
            {
                (true, true) => StandardFont.CourierBoldOblique,
                (true, false) => StandardFont.CourierBold,
                (false, true) => StandardFont.CourierOblique,
                _ => StandardFont.Courier
            },
            _ => PickStandardFont(bold, italic)
        };

    /// <summary>
    /// Without a wrap spec, the object's wrap settings are left untouched. Unknown modes give None,
    /// and unknown sides give both sides.
    /// </summary>
    private static void ApplyTextWrap(LayoutObject target, GenerationObject spec)
    {
        if (spec.TextWrap is not { } w)
        {
            return;
        }
        target.TextWrap.Mode = w.Mode?.ToLowerInvariant() switch { "boundingbox" => TextWrapMode.BoundingBox, "jumpbelow" => TextWrapMode.JumpBelow, "contour" => TextWrapMode.Contour, _ => TextWrapMode.None };
        target.TextWrap.Side = w.Side?.ToLowerInvariant() switch { "left" => TextWrapSide.LeftOnly, "right" => TextWrapSide.RightOnly, _ => TextWrapSide.BothSides };
        target.TextWrap.InsetLeft = w.InsetLeft;
        target.TextWrap.InsetRight = w.InsetRight;
        target.TextWrap.InsetTop = w.InsetTop;
        target.TextWrap.InsetBottom = w.InsetBottom;
    }

    /// <summary>Lesezeichenbaum rekursiv: ein leerer Titel oder eine Seite ausserhalb des
    /// Dokuments entfaellt samt Unterbaum mit Warnung.</summary>
    private static void AddOutlineItem(LayoutDocument document, GenerationOutlineItem spec,
        OutlineItem? parent, Func<string, string> sub, int pageCount, List<string> warnings)
    {
        // The title is substituted first, so a title that resolves to empty skips the entry
        // together with all its children.
        string title = sub(spec.Title);
        if (string.IsNullOrEmpty(title))
        {
            warnings.Add("Lesezeichen ohne Titel — uebersprungen.");
            return;
        }
        if (spec.Page < 0 || spec.Page >= pageCount)
        {
            warnings.Add($"Lesezeichen '{title}': Seite {spec.Page + 1} liegt ausserhalb des Dokuments — uebersprungen.");
            return;
        }
        // Top-level entries attach to the document, nested ones to their parent. Children are
        // added recursively under the same page bounds.
        OutlineItem item = parent is null
            ? document.AddOutline(title, spec.Page, spec.X, spec.Y)
            : parent.AddChild(title, spec.Page, spec.X, spec.Y);
        item.IsOpen = spec.Open;
        foreach (GenerationOutlineItem child in spec.Children)
        {
            AddOutlineItem(document, child, item, sub, pageCount, warnings);
        }
    }

    private static LayoutObject? BuildTable(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings, ReadOnlyMemory<byte> mathFont = default)
    {
        // Column widths are required; without them the table is skipped.
        List<double>? columns = spec.Columns;
        if (columns is not { Count: > 0 })
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Tabelle ohne 'columns' — uebersprungen.");
            return null;
        }

        TableFrame frame = new(columns);
        // Die tabellenweite Silbentrennung zuerst, DANN die Spalten — so schlaegt eine
        // Spaltenangabe die tabellenweite Angabe.
        frame.Hyphenation = new AlnoTo.Text.Hyphenation.HyphenationSetting(spec.TableHyphenate, spec.TableHyphenationLanguage);
        foreach (GenerationColumnHyphenation spalte in spec.ColumnHyphenation ?? [])
        {
            // Negative column indexes are skipped without a warning.
            if (spalte.Column >= 0)
            {
                frame.SetColumnHyphenation(spalte.Column,
                    new AlnoTo.Text.Hyphenation.HyphenationSetting(spalte.Hyphenate, spalte.HyphenationLanguage));
            }
        }
        // The header row count is capped by the number of rows: 3 header rows with only 2 rows
        // gives 2.
        if (spec.HeaderRows > 0)
        {
            frame.HeaderRowCount = Math.Min(spec.HeaderRows, Math.Max(spec.TableRows?.Count ?? 0, 0));
        }
        if (spec.HeaderBackground is not null)
        {
            frame.HeaderBackground = spec.HeaderBackground;
        }
        // Setting a border color also sets the width, which defaults to 0.5 when lineWidth is not
        // positive.
        if (spec.Border is not null)
        {
            frame.BorderColor = spec.Border;
            frame.BorderWidth = spec.LineWidth > 0 ? spec.LineWidth : 0.5;
        }
        foreach (GenerationTableRow row in spec.TableRows ?? [])
        {
            List<TableCell> cells = new(columns.Count);
            foreach (GenerationCell gc in row.Cells)
            {
                TableCell cell;
                // Cells with objects build them with the table's own substitution and object
                // index, so warnings from nested objects point to the table.
                if (gc.Objects is { Count: > 0 } cellObjects)
                {
                    // Zelle mit eingebetteten Objekten statt Text.
                    List<LayoutObject> content = new(cellObjects.Count);
                    foreach (GenerationObject co in cellObjects)
                    {
                        LayoutObject? built = BuildObject(co, sub, pageIndex, objectIndex, warnings, mathFont);
                        if (built is not null)
                        {
                            content.Add(built);
                        }
                    }
                    cell = new TableCell(content.ToArray());
                }
                else
                {
                    // Text cells use Helvetica, with a default size of 10.
                    TextStyle cellStyle = new(StandardFont.Helvetica,
                        gc.FontSize > 0 ? gc.FontSize : 10, gc.Color, ParseAlign(gc.Align), 0, 0);
                    cell = TableCell.Text(sub(gc.Text), cellStyle);
                }
                // Cell hyphenation is set on every cell, text or object.
                cell.Hyphenation = new AlnoTo.Text.Hyphenation.HyphenationSetting(gc.Hyphenate, gc.HyphenationLanguage);
                if (gc.Background is not null)
                {
                    cell.Background = gc.Background;
                }
                cell.BackgroundGradient = BuildGradient(gc.BackgroundGradient, pageIndex, objectIndex, warnings);
                // An image that is not valid Base64 is dropped with a warning; the cell keeps its
                // other settings.
                if (gc.BackgroundImageData is { Length: > 0 } bgSource)
                {
                    try
                    {
                        cell.BackgroundImage = Convert.FromBase64String(bgSource.Trim());
                        cell.BackgroundImageFit = ParseFit(gc.BackgroundImageFit);
                    }
                    catch (FormatException)
                    {
                        warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: " +
                            "Zell-Hintergrundbild ist kein gueltiges Base64 — uebersprungen.");
                    }
                }
                cell.BorderTop = BuildLine(gc.BorderTop);
                cell.BorderRight = BuildLine(gc.BorderRight);
                cell.BorderBottom = BuildLine(gc.BorderBottom);
                cell.BorderLeft = BuildLine(gc.BorderLeft);
                cells.Add(cell);
            }
            // Rows are padded or cut to the column count. With 3 columns, a row of 2 cells gets
            // one empty cell, and a row of 4 cells loses its last cell.
            while (cells.Count < columns.Count)
            {
                cells.Add(TableCell.Text(string.Empty, null));
            }
            if (cells.Count > columns.Count)
            {
                cells.RemoveRange(columns.Count, cells.Count - columns.Count);
            }
            frame.AddRow([.. cells]);
        }

        frame.X = spec.X;
        frame.Y = spec.Y;
        // The table width is the sum of the column widths, so [100, 50, 80] gives 230 regardless
        // of spec.Width. A positive height fixes the box; otherwise the table auto-sizes.
        frame.FrameSize = new Size(columns.Sum(), Math.Max(spec.Height, 0));
        frame.Sizing = spec.Height > 0 ? SizingMode.Fixed : SizingMode.AutoSize;
        frame.FrameName = spec.FrameName;
        ApplyLinks(frame, spec);
        frame.Opacity = spec.Opacity;
        frame.Rotation = spec.Rotation;
        return frame;
    }

    /// <summary>
    /// Objektgruppe: die Kinder werden einzeln gebaut und mit ihrem Groessenverhalten in die Gruppe
    /// gelegt; eine angegebene Breite oder Hoehe skaliert die Gruppe auf diese Ausdehnung.
    /// </summary>
    private static LayoutObject? BuildGroup(GenerationObject spec, Func<string, string> sub,
        int pageIndex, int objectIndex, List<string> warnings, ReadOnlyMemory<byte> mathFont = default)
    {
        // A group needs at least one child; children that fail to build are left out, and the
        // group is still returned.
        List<GenerationObject>? children = spec.Children;
        if (children is not { Count: > 0 })
        {
            warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: Gruppe ohne 'children' — uebersprungen.");
            return null;
        }
        ObjectGroup group = new();
        foreach (GenerationObject childSpec in children)
        {
            LayoutObject? child = BuildObject(childSpec, sub, pageIndex, objectIndex, warnings, mathFont);
            if (child is not null)
            {
                // Each child records how it behaves when the group is resized. An unknown mode
                // falls back to proportional with a warning.
                child.GroupResize = new GroupResizeBehavior(
                    ParseGroupResizeMode(childSpec.GroupResizeHorizontal, pageIndex, objectIndex, warnings),
                    ParseGroupResizeMode(childSpec.GroupResizeVertical, pageIndex, objectIndex, warnings));
                group.Add(child);
            }
        }
        group.X = spec.X;
        group.Y = spec.Y;
        // The group starts auto-sized, and its extent comes from its children.
        group.Sizing = SizingMode.AutoSize;
        // Fehlt eine der beiden Angaben, gilt dort die Ausdehnung des Gruppeninhalts.
        if (spec.Width > 0 || spec.Height > 0)
        {
            // Example: width 300, no height and content 200 × 80 calls Resize with 300 and 80.
            Size extent = GroupResize.Extent(group);
            GroupResize.Resize(group,
                spec.Width > 0 ? spec.Width : extent.Width,
                spec.Height > 0 ? spec.Height : extent.Height);
        }
        group.FrameName = spec.FrameName;
        ApplyLinks(group, spec);
        group.Opacity = spec.Opacity;
        group.Rotation = spec.Rotation;
        AttachIndexMarker(group, spec, sub);
        return group;
    }

    private static GroupResizeMode ParseGroupResizeMode(string? value, int pageIndex, int objectIndex,
        List<string> warnings)
    {
        // A missing or empty value silently means proportional; only an unknown non-empty value
        // warns.
        switch (value?.Trim().ToLowerInvariant())
        {
            case null:
            case "":
            case "proportional":
                return GroupResizeMode.Proportional;
            case "start":
                return GroupResizeMode.Start;
            case "end":
                return GroupResizeMode.End;
            case "center":
                return GroupResizeMode.Center;
            case "stretch":
                return GroupResizeMode.Stretch;
            default:
                warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: unbekanntes Groessenverhalten '{value}' " +
                    "— erlaubt sind proportional, start, end, center, stretch; es gilt proportional.");
                return GroupResizeMode.Proportional;
        }
    }

    /// <summary>
    /// Verlaufsfuellung aus der Generationsbeschreibung: alle Stufen brauchen dieselbe Komponentenzahl
    /// (1 = Grau, 3 = RGB, 4 = CMYK). Nicht baubare Angaben sind Warnungen, nie ein Erzeugungsabbruch.
    /// </summary>
    private static FrameGradient? BuildGradient(GenerationGradient? spec, int pageIndex, int objectIndex,
        List<string> warnings)
    {
        void Warn(string message)
            => warnings.Add($"Seite {pageIndex + 1}, Objekt {objectIndex}: {message}");

        if (spec is null)
        {
            return null;
        }
        // Every stop needs 1, 3 or 4 components, and all stops must use the same count. [1, 0, 0]
        // and [0, 0, 1] pass as RGB; [0.5] followed by [1, 0, 0] drops the whole gradient.
        List<ColorStop> stops = new(spec.Stops.Count);
        int? colorSize = null;
        foreach (GenerationGradientStop stop in spec.Stops)
        {
            if (stop.Color is not { Length: 1 or 3 or 4 })
            {
                Warn("Verlaufsstopp mit ungueltiger Farbe (1/3/4 Komponenten) — Verlauf ignoriert.");
                return null;
            }
            colorSize ??= stop.Color.Length;
            if (stop.Color.Length != colorSize)
            {
                Warn("alle Verlaufsstopps muessen denselben Farbraum (gleiche Komponentenzahl) haben — Verlauf ignoriert.");
                return null;
            }
            stops.Add(new ColorStop(stop.Offset, stop.Color));
        }
        if (stops.Count < 2)
        {
            Warn("ein Verlauf braucht mindestens zwei Farbstopps — Verlauf ignoriert.");
            return null;
        }
        // Three components, the remaining case, map to RGB.
        PdfColorSpace space = colorSize switch
        {
            1 => PdfColorSpace.DeviceGray,
            4 => PdfColorSpace.DeviceCmyk,
            _ => PdfColorSpace.DeviceRgb
        };
        try
        {
            // Only "radial" (any case) builds a radial gradient; any other type, including none,
            // builds a linear one from the two end points.
            return string.Equals(spec.Type, "radial", StringComparison.OrdinalIgnoreCase)
                ? FrameGradient.Radial(spec.CenterX, spec.CenterY, spec.Radius,
                                       (Farbraum)space, stops, true, true)
                : FrameGradient.Linear(spec.X0, spec.Y0, spec.X1, spec.Y1,
                                       (Farbraum)space, stops, true, true);
        }
        catch (ArgumentException ex)
        {
            Warn($"Verlauf ungueltig ({ex.Message}) — ignoriert.");
            return null;
        }
    }

    /// <summary>Baut das Einbandlayout; ein Fehler wird als Text in <paramref name="error"/> gemeldet.</summary>
    private static CoverLayout? BuildCover(GenerationCover spec, PageSize documentSize, out string? error)
    {
        // The trim size defaults to the document size; an unknown trim size name fails.
        error = null;
        PageSize size = documentSize;
        if (!string.IsNullOrEmpty(spec.TrimSize))
        {
            string? sizeError = ParsePageSizeError(spec.TrimSize);
            if (sizeError is not null)
            {
                error = "Einband: " + sizeError;
                return null;
            }
            size = NamedSize(spec.TrimSize)!.Value;
        }
        // The spine width must be positive; 0, a negative value or NaN fails.
        if (!(spec.SpineWidthMillimeters > 0))
        {
            error = "Einband: 'spineWidthMm' muss groesser als 0 sein.";
            return null;
        }
        PageBleed bleed = spec.BleedMillimeters > 0 ? PageBleed.Uniform(spec.BleedMillimeters, LengthUnit.Millimeters) : PageBleed.None;
        // A missing variant means "outerInner", and matching is case-insensitive.
        string variant = (spec.Variant ?? "outerInner").ToLowerInvariant();
        try
        {
            return variant switch
            {
                "outerinner" => CoverLayout.Create(size, spec.SpineWidthMillimeters, CoverLayoutVariant.OuterAndInnerSheet, bleed),
                "fourpages" => CoverLayout.Create(size, spec.SpineWidthMillimeters, CoverLayoutVariant.FourSinglePages, bleed),
                "flaps" => spec.FlapWidthMillimeters > 0
                    ? CoverLayout.CreateWithFlaps(size, spec.SpineWidthMillimeters, spec.FlapWidthMillimeters, bleed)
                    : CoverError(out error, "Einband: 'flaps' braucht 'flapWidthMm' groesser als 0."),
                _ => CoverError(out error, $"Einband: unbekannte Variante '{spec.Variant}' (outerInner | fourPages | flaps)."),
            };
        }
        catch (ArgumentException ex)
        {
            error = "Einband: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Sets the error text and returns null, so it can serve as a switch arm that fails.
    /// </summary>
    internal static CoverLayout? CoverError(out string? error, string message) { error = message; return null; }
}
