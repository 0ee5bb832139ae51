using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using PdfRawStream = AlnoTo.Pdf.Objects.PdfStream;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Bewertet ein PDF auf <b>PDF/A-Konformität</b>. Der Bericht nennt jeden Verstoß
/// mit Schwere und Seite.
/// </summary>
/// <remarks>
/// <para>
/// Geprüft wird:
/// <list type="bullet">
///   <item>Kein LZW-Stream. JPEG 2000 (<c>JPXDecode</c>) gilt nur als
///     Verstoß in Teil&#160;1.</item>
///   <item>Jede im Dokument benutzte Schrift ist <b>eingebettet</b>.</item>
///   <item>Eine <b>Ausgabeabsicht</b> (OutputIntent) mit eingebettetem
///     Zielprofil ist vorhanden.</item>
///   <item>Keine <b>Verschlüsselung</b>.</item>
///   <item>Dokument-ID im Trailer vorhanden.</item>
///   <item>Keine Dateianlagen (nur Teil&#160;1).</item>
///   <item>Kein JavaScript.</item>
///   <item>Keine Transparenz im Grafikzustand (nur Teil&#160;1): konstante
///     Alpha &lt; 1, ein Mischmodus außer Normal/Compatible oder eine weiche
///     Maske je <c>/ExtGState</c> verletzt.</item>
///   <item>Keine Bildinterpolation.</item>
///   <item>Keine zusätzlichen Aktionen (<c>/AA</c>) am Katalog oder an einer Seite.</item>
///   <item>Ebene A: Strukturbaum, Kennzeichnung als getaggt und Dokumentsprache.</item>
/// </list>
/// </para>
/// <para>
/// Die XMP-Kennzeichnung wird <b>gelesen</b> und zurückgegeben; fehlt sie, ist
/// das ein Verstoß.
/// </para>
/// </remarks>
public static class PdfACompliance
{
    /// <summary>
    /// Filter, die <b>immer</b> verboten sind: das LZW-Muster.
    /// </summary>
    private static readonly string[] AlwaysForbiddenFilters = { "LZWDecode", "LZW" };

    /// <summary>
    /// In Teil&#160;1 (<c>/part=1</c>) verboten: LZW und zusätzlich JPEG 2000.
    /// </summary>
    private static readonly string[] Part1ForbiddenFilters = { "LZWDecode", "LZW", "JPXDecode" };

    /// <summary>
    /// Prüft <paramref name="pdf"/> auf PDF/A-1B-Konformität.
    /// </summary>
    /// <param name="pdf">Das zu prüfende PDF.</param>
    /// <returns>Der Prüfbericht, nie <c>null</c>.</returns>
    public static PdfAComplianceResult Check(ReadOnlyMemory<byte> pdf)
        => Check(pdf, "1");

    /// <summary>
    /// Prüft <paramref name="pdf"/> wie <see cref="Check(ReadOnlyMemory{byte})"/>,
    /// berücksichtigt aber den Norm-Teil: in Teil&#160;1 sind JPEG-2000-Bilder,
    /// Dateianlagen und Transparenz verboten, ab Teil&#160;2 erlaubt.
    /// </summary>
    /// <param name="pdf">Das zu prüfende PDF.</param>
    /// <param name="part">Norm-Teil (<c>"1"</c>–<c>"4"</c>).</param>
    public static PdfAComplianceResult Check(ReadOnlyMemory<byte> pdf, string part)
        => Check(pdf, part, "B");

    /// <summary>
    /// Prüft <paramref name="pdf"/> auf PDF/A-<paramref name="part"/><paramref name="conformance"/>.
    /// </summary>
    /// <param name="pdf">Das zu prüfende PDF.</param>
    /// <param name="part">Norm-Teil (<c>"1"</c>–<c>"4"</c>).</param>
    /// <param name="conformance">Konformitätsstufe: <c>"B"</c> (Einbettung) oder <c>"A"</c> (+ Tagging).</param>
    public static PdfAComplianceResult Check(ReadOnlyMemory<byte> pdf, string? part, string? conformance)
    {
        // Only null or "1" selects the Part 1 rules. Every other string, including "2" to "4" or
        // an unknown value, gets the relaxed rules.
        bool part1 = part is null or "1";

        // Ebene A verlangt zusätzlich die Tagging-Regeln.
        bool levelA = conformance is "A" or "a";
        var issues = new List<PreflightIssue>();

        // The document is loaded without a password. An encrypted file that cannot be opened is
        // therefore reported as an encryption violation rather than as a load failure.
        var attempt = PdfDocument.Load(pdf, null);
        if (attempt.Status == PdfLoadStatus.PasswordRequired)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_ENCRYPTED",
                "PDF/A verbietet Verschluesselung; das Dokument ist passwortgeschuetzt.", PageIndex: null, ResourceName: null));
            // No other check runs here. The page count is 0 and both XMP values are null.
            return new PdfAComplianceResult(issues, 0, attempt.Status, null, null);
        }

        // For any other failed load the issue list comes back empty. Callers must read the load
        // status rather than treat an empty list as compliant.
        if (attempt.Status is not (PdfLoadStatus.Success or PdfLoadStatus.Repaired) || attempt.Document is not { } doc)
            return new PdfAComplianceResult(issues, 0, attempt.Status, null, null);

        // This covers a document that loaded despite carrying /Encrypt, which still violates
        // PDF/A.
        if (doc.Trailer.ContainsKey("Encrypt"))
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_ENCRYPTED",
                "PDF/A verbietet Verschluesselung; das Dokument traegt ein /Encrypt.", PageIndex: null, ResourceName: null));

        if (!doc.Trailer.ContainsKey("ID"))
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_NO_DOCUMENT_ID",
                "PDF/A verlangt einen Dokument-Identifikator (/ID im Trailer); er fehlt.", PageIndex: null, ResourceName: null));

        var resolver = doc.Resolver;
        var pageIds = PageEditing.EnumeratePages(resolver, doc.Catalog);

        CheckFonts(resolver, pageIds, issues);
        CheckOutputIntent(resolver, doc, issues);
        CheckForbiddenFilters(resolver, issues, part1);
        if (part1) CheckEmbeddedFiles(resolver, doc, issues);
        CheckJavaScript(resolver, doc, issues);
        if (part1) CheckTransparency(resolver, pageIds, issues);
        CheckImageInterpolation(resolver, issues);
        CheckAdditionalActions(resolver, doc, pageIds, issues);
        if (levelA) CheckTagging(resolver, doc, issues);

        // XMP-Kennzeichnung lesen; fehlt sie, ist das ein Verstoß.
        var (detectedPart, detectedConformance) = CheckXmpIdentification(pdf, issues);

        // The page count is the number of pages enumerated from the catalog.
        return new PdfAComplianceResult(issues, pageIds.Count, PdfLoadStatus.Success, detectedPart,
            detectedConformance);
    }

    /// <summary>
    /// Jede von einer Seite benutzte Schrift muss einen eingebetteten
    /// <c>/FontFile</c>-Strom haben (eine Type3-Schrift traegt ihre Zeichen selbst).
    /// Eine Schriftart wird über ihren Grundschriftnamen dedupliziert.
    /// </summary>
    private static void CheckFonts(ObjectResolver resolver, IReadOnlyList<PdfObjectId> pages,
        List<PreflightIssue> issues)
    {
        var checked_ = new HashSet<string>(StringComparer.Ordinal);
        for (int p = 0; p < pages.Count; p++)
        {
            if (resolver.GetObject(pages[p]) is not PdfDictionary page) continue;
            foreach (var (resName, fd) in CollectFonts(resolver, page, 0))
            {
                // Fonts without /BaseFont fall back to their resource name, so two unnamed fonts
                // that are both called, say, F1 on different pages share one dedup key.
                string baseName = (resolver.Resolve(fd["BaseFont"]) as PdfName)?.Value ?? resName;
                // A font used on several pages is reported only once, on the first page index
                // where it appears. The page index p is zero-based.
                if (!checked_.Add(baseName)) continue; // Schriftart schon geprueft
                if (!IsEmbedded(resolver, fd))
                    issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_FONT_NOT_EMBEDDED",
                        $"PDF/A verlangt jede Schrift eingebettet — »{baseName}« ist es nicht " +
                        "(auch die Standard-14 muessen in PDF/A eingebettet sein).",
                        PageIndex: p, ResourceName: resName));
            }
        }
    }

    private static readonly string[] FontFileKeys =
    {
        "FontFile", "FontFile2", "FontFile3",
    };

    /// <summary>
    /// A Type3 font counts as embedded, since its glyphs lie in /CharProcs. Any other font that has
    /// no /FontDescriptor counts as not embedded. Only the presence of a FontFile key is tested, not
    /// the stream contents.
    /// </summary>
    private static bool IsEmbedded(ObjectResolver resolver, PdfDictionary fontDict)
    {
        if (resolver.Resolve(fontDict["Subtype"]) is PdfName { Value: "Type3" }) return true;
        // Bei einer zusammengesetzten Schrift liegt der Deskriptor am DescendantFont.
        if (resolver.Resolve(fontDict["DescendantFonts"]) is PdfArray da && da.Count > 0
            && resolver.Resolve(da[0]) is PdfDictionary cid)
            fontDict = cid;
        if (resolver.Resolve(fontDict["FontDescriptor"]) is not PdfDictionary fd) return false;
        foreach (var key in FontFileKeys)
            if (fd.ContainsKey(key))
                return true;
        return false;
    }

    /// <summary>
    /// Sammelt die <c>/Font</c>-Wörterbücher einer Seite aus ihren <c>/Resources</c>
    /// — direkte und über Form-XObjects verschachtelte.
    /// </summary>
    private static List<(string Name, PdfDictionary Font)> CollectFonts(
        ObjectResolver resolver, PdfDictionary container, int depth)
    {
        var fonts = new List<(string Name, PdfDictionary Font)>();
        // The depth guard stops the descent at depth 9. The page is depth 0, so Form XObjects
        // nested up to eight levels are read. It also bounds the recursion when forms reference
        // each other in a cycle.
        if (depth > 8 || resolver.Resolve(container.TryGetValue("Resources", out var r) ? r : null)
            is not PdfDictionary resources)
            return fonts;

        if (resolver.Resolve(resources.TryGetValue("Font", out var fo) ? fo : null)
            is PdfDictionary fontMap)
            foreach (var (name, value) in fontMap.Entries)
            {
                // Font entries that do not resolve to a dictionary are skipped and never reach the
                // embedding check.
                if (resolver.Resolve(value) is PdfDictionary fd)
                    fonts.Add((name, fd));
            }

        // Verschachtelung: Form-XObjects mit eigenen Ressourcen.
        if (resolver.Resolve(resources.TryGetValue("XObject", out var xo) ? xo : null)
            is PdfDictionary xDict)
            foreach (var (_, value) in xDict.Entries)
                if (resolver.Resolve(value) is PdfRawStream xs
                    && resolver.Resolve(xs.Dictionary["Subtype"]) is PdfName st
                    && st.Value == "Form")
                    fonts.AddRange(CollectFonts(resolver, xs.Dictionary, depth + 1));

        return fonts;
    }

    /// <summary>
    /// Streams dürfen keine verbotenen Filter nutzen: in Teil&#160;1 LZW und
    /// JPEG 2000, sonst nur LZW. Jeder Filter wird einmal gemeldet.
    /// </summary>
    private static void CheckForbiddenFilters(ObjectResolver resolver,
        List<PreflightIssue> issues, bool part1)
    {
        var forbidden = part1 ? Part1ForbiddenFilters : AlwaysForbiddenFilters;
        var reported = new HashSet<string>(StringComparer.Ordinal);
        // This scans every object number, not just objects reachable from pages, so unused streams
        // are checked too.
        int max = resolver.MaxObjectNumber;
        for (int n = 1; n <= max; n++)
        {
            if (resolver.GetObject(new PdfObjectId(n, 0)) is not PdfRawStream s) continue;
            foreach (var name in FilterNames(resolver, s.Dictionary))
            {
                // The forbidden-name test runs before reported.Add, so the set holds only
                // forbidden names. "LZW" and "LZWDecode" are reported as two separate issues.
                if (Array.IndexOf(forbidden, name) >= 0 && reported.Add(name))
                    issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_FORBIDDEN_FILTER",
                        $"PDF/A-1 verbietet den Filter »{name}«; ein Stream verwendet ihn.",
                        PageIndex: null, ResourceName: null));
            }
        }
    }

    /// <summary>
    /// PDF/A Ebene A (accessibility): ein getaggtes Dokument. Verlangt werden:
    /// <list type="bullet">
    ///   <item><c>/StructTreeRoot</c> im Katalog — der logische Strukturbaum;</item>
    ///   <item><c>/MarkInfo &lt;&lt; /Marked true &gt;&gt;</c> im Katalog — die
    ///     Kennzeichnung als getaggt;</item>
    ///   <item><c>/Lang</c> im Katalog — die Dokumentsprache.</item>
    /// </list>
    /// </summary>
    private static void CheckTagging(ObjectResolver resolver, PdfDocument doc,
        List<PreflightIssue> issues)
    {
        // Only the presence of /StructTreeRoot is tested, not the content of the tree.
        if (!doc.Catalog.ContainsKey("StructTreeRoot"))
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_NO_STRUCTTREE",
                "PDF/A Ebene A verlangt einen logischen Strukturbaum (/StructTreeRoot); er fehlt.",
                PageIndex: null, ResourceName: null));

        // Marking requires /Marked to be a boolean true. A missing /MarkInfo, /Marked false, or a
        // non-boolean value all count as unmarked.
        bool marked = resolver.Resolve(doc.Catalog["MarkInfo"]) is PdfDictionary mark
                      && resolver.Resolve(mark["Marked"]) is PdfBoolean mb && mb.Value;
        if (!marked)
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_NOT_MARKED",
                "PDF/A Ebene A verlangt die Kennzeichnung als getaggt (/MarkInfo /Marked true); sie fehlt.",
                PageIndex: null, ResourceName: null));

        // Only the presence of /Lang is tested; its value is not examined.
        if (!doc.Catalog.ContainsKey("Lang"))
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_NO_LANG",
                "PDF/A Ebene A verlangt eine Dokumentsprache (/Lang im Katalog); sie fehlt.",
                PageIndex: null, ResourceName: null));
    }

    /// <summary>
    /// PDF/A verbietet zusätzliche Aktionen (<c>/AA</c>) am Dokumentkatalog und an
    /// Seiten.
    /// </summary>
    private static void CheckAdditionalActions(ObjectResolver resolver,
        PdfDocument doc, IReadOnlyList<PdfObjectId> pages, List<PreflightIssue> issues)
    {
        // The catalog is checked first; if it has /AA, the page loop is skipped. At most one issue
        // is raised, and it carries no page number.
        bool found = doc.Catalog.ContainsKey("AA");
        if (!found)
            for (int p = 0; p < pages.Count; p++)
                if (resolver.GetObject(pages[p]) is PdfDictionary pd && pd.ContainsKey("AA"))
                {
                    found = true;
                    break;
                }
        if (found)
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_ADDITIONAL_ACTIONS",
                "PDF/A verbietet zusaetzliche Aktionen (/AA) am Katalog oder an einer Seite.",
                PageIndex: null, ResourceName: null));
    }

    /// <summary>
    /// PDF/A verbietet Bildinterpolation: das erste Bild mit
    /// <c>/Interpolate true</c> wird gemeldet.
    /// </summary>
    private static void CheckImageInterpolation(ObjectResolver resolver, List<PreflightIssue> issues)
    {
        int max = resolver.MaxObjectNumber;
        for (int n = 1; n <= max; n++)
        {
            if (resolver.GetObject(new PdfObjectId(n, 0)) is not PdfRawStream s) continue;
            var d = s.Dictionary;
            if (resolver.Resolve(d.TryGetValue("Subtype", out var so) ? so : null) is not PdfName st
                || st.Value != "Image")
                continue;
            // Only a boolean true counts, so /Interpolate false or a non-boolean value passes.
            // Scanning stops at the first hit.
            if (resolver.Resolve(d.TryGetValue("Interpolate", out var io) ? io : null) is PdfBoolean ib
                && ib.Value)
                {
                    issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_IMAGE_INTERPOLATION",
                        "PDF/A-1 verbietet Bildinterpolation; ein Bild traegt /Interpolate true.",
                        PageIndex: null, ResourceName: null));
                    return;
                }
        }
    }

    /// <summary>
    /// Ein Stream kann seinen Filter als Namen oder als Namensliste tragen;
    /// liefert alle gefundenen Namen.
    /// </summary>
    private static IEnumerable<string> FilterNames(ObjectResolver resolver, PdfDictionary dict)
    {
        // A /Filter that is neither a name nor an array yields no names. Array items that do not
        // resolve to a name are skipped.
        var f = resolver.Resolve(dict.TryGetValue("Filter", out var fo) ? fo : null);
        if (f is PdfName one)
            yield return one.Value;
        else if (f is PdfArray arr)
            foreach (var item in arr)
                if (resolver.Resolve(item) is PdfName n)
                    yield return n.Value;
    }

    /// <summary>
    /// PDF/A-1 verbietet eingebettete Dateien — nur Teil&#160;1; ab PDF/A-2 sind
    /// sie erlaubt.
    /// </summary>
    private static void CheckEmbeddedFiles(ObjectResolver resolver, PdfDocument doc, List<PreflightIssue> issues)
    {
        // The presence of the /EmbeddedFiles key is enough, even if the name tree is empty.
        if (resolver.Resolve(doc.Catalog["Names"]) is PdfDictionary names
            && names.ContainsKey("EmbeddedFiles"))
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_EMBEDDED_FILE",
                "PDF/A-1 verbietet eingebettete Dateien; das Dokument fuehrt einen /Names /EmbeddedFiles-Namensbaum.",
                PageIndex: null, ResourceName: null));
    }

    /// <summary>
    /// PDF/A verbietet JavaScript: ein JavaScript-Namensbaum oder eine
    /// JavaScript-Öffnungsaktion.
    /// </summary>
    private static void CheckJavaScript(ObjectResolver resolver, PdfDocument doc, List<PreflightIssue> issues)
    {
        bool js = false;
        if (resolver.Resolve(doc.Catalog["Names"]) is PdfDictionary names && names.ContainsKey("JavaScript"))
            js = true;
        // Only an /OpenAction that is a dictionary is inspected. An array-form /OpenAction never
        // triggers this branch.
        if (!js && resolver.Resolve(doc.Catalog["OpenAction"]) is PdfDictionary oa
            && resolver.Resolve(oa["S"]) is PdfName actType && actType.Value == "JavaScript")
            js = true;
        if (js)
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_JAVASCRIPT",
                "PDF/A verbietet JavaScript; das Dokument fuehrt eine JavaScript-Aktion (/Names /JavaScript oder /OpenAction /S /JavaScript).",
                PageIndex: null, ResourceName: null));
    }

    /// <summary>
    /// PDF/A-1 verbietet Transparenz — nur Teil&#160;1; ab PDF/A-2 ist sie erlaubt.
    /// Geprüft wird je <c>/ExtGState</c>-Grafikzustand aller Seiten (auch in
    /// Form-XObjects): eine <b>konstante Alpha der Füllung/Kontur &lt; 1</b>
    /// (<c>/ca</c>/<c>/CA</c>), ein <b>Mischmodus</b> (<c>/BM</c>) außer
    /// <c>Normal</c>/<c>Compatible</c> oder eine <b>weiche Maske</b>
    /// (<c>/SMask</c> mit Wert) verletzt PDF/A-1.
    /// </summary>
    private static void CheckTransparency(ObjectResolver resolver, IReadOnlyList<PdfObjectId> pages,
        List<PreflightIssue> issues)
    {
        for (int p = 0; p < pages.Count; p++)
        {
            if (resolver.GetObject(pages[p]) is not PdfDictionary page) continue;
            // ExtGStates reached through a form shared by several pages are collected again for
            // each page.
            foreach (var gs in CollectExtGStates(resolver, page, 0))
                if (IsTransparent(resolver, gs))
                {
                    issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_TRANSPARENCY",
                        "PDF/A-1 verbietet Transparenz; ein Grafikzustand (/ExtGState) nutzt eine konstante Alpha < 1, einen Mischmodus oder eine weiche Maske.",
                        PageIndex: p, ResourceName: null));
                    // Only the first transparent graphics state is reported, with the zero-based
                    // index of its page.
                    return; // ein Fund genügt
                }
        }
    }

    private static bool IsTransparent(ObjectResolver resolver, PdfDictionary gs)
    {
        // Konstante Alpha der Füllung (/ca) bzw. Kontur (/CA) unterhalb 1.
        foreach (var key in new[] { "ca", "CA" })
        {
            var v = resolver.Resolve(gs.TryGetValue(key, out var vo) ? vo : null);
            // The value must be below 1 to count. /ca 0.5 is transparent, while /ca 1 or 1.0 is
            // not, and a non-numeric value is ignored.
            if (v is not null && AsNumber(v) is { } alpha && alpha < 1.0)
                return true;
        }

        // Mischmodus außerhalb des deckenden Normal/Compatible.
        if (resolver.Resolve(gs.TryGetValue("BM", out var bmo) ? bmo : null) is PdfName bm
            && bm.Value != "Normal" && bm.Value != "Compatible")
            return true;

        // Weiche Maske (/SMask) mit Wert statt /None.
        var sm = resolver.Resolve(gs.TryGetValue("SMask", out var smo) ? smo : null);
        // Both /None and null count as no soft mask. Any other value, whether a dictionary or
        // another name, counts as transparency.
        if (sm is not null && sm is not PdfNull
            && !(sm is PdfName none && none.Value == "None"))
            return true;

        return false;
    }

    /// <summary>
    /// Zahlenwert eines Objekts oder <c>null</c> bei einem anderen Typ.
    /// </summary>
    private static double? AsNumber(PdfObject obj) => obj switch
    {
        PdfReal r => r.Value,
        PdfInteger i => i.Value,
        _ => null,
    };

    /// <summary>
    /// Sammelt die <c>/ExtGState</c>-Wörterbücher einer Seite aus ihren
    /// <c>/Resources</c> — direkte und über Form-XObjects verschachtelte
    /// (in Anlehnung an <see cref="CollectFonts"/>).
    /// </summary>
    private static List<PdfDictionary> CollectExtGStates(ObjectResolver resolver, PdfDictionary container, int depth)
    {
        var states = new List<PdfDictionary>();
        if (depth > 8 || resolver.Resolve(container.TryGetValue("Resources", out var r) ? r : null)
            is not PdfDictionary resources)
            return states;

        if (resolver.Resolve(resources.TryGetValue("ExtGState", out var eo) ? eo : null)
            is PdfDictionary gsDict)
            foreach (var (_, value) in gsDict.Entries)
                if (resolver.Resolve(value) is PdfDictionary gs)
                    states.Add(gs);

        // Verschachtelung: Form-XObjects mit eigenen Ressourcen.
        if (resolver.Resolve(resources.TryGetValue("XObject", out var xo) ? xo : null)
            is PdfDictionary xDict)
            foreach (var (_, value) in xDict.Entries)
                if (resolver.Resolve(value) is PdfRawStream xs
                    && resolver.Resolve(xs.Dictionary["Subtype"]) is PdfName st
                    && st.Value == "Form")
                    states.AddRange(CollectExtGStates(resolver, xs.Dictionary, depth + 1));

        return states;
    }

    /// <summary>
    /// PDF/A verlangt eine Ausgabeabsicht mit eingebettetem Zielprofil (ICC).
    /// </summary>
    private static void CheckOutputIntent(ObjectResolver resolver, PdfDocument doc, List<PreflightIssue> issues)
    {
        bool ok = false;
        if (resolver.Resolve(doc.Catalog["OutputIntents"]) is PdfArray oi)
        {
            // One intent with a stream profile is enough. Later entries are still iterated but
            // cannot reset ok, and the profile bytes themselves are not examined.
            foreach (var item in oi)
                if (resolver.Resolve(item) is PdfDictionary intent
                    && resolver.Resolve(intent["DestOutputProfile"]) is PdfRawStream)
                    ok = true;
        }

        if (!ok)
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_NO_OUTPUT_INTENT",
                "PDF/A verlangt eine Ausgabeabsicht mit eingebettetem Zielprofil (/OutputIntents mit /DestOutputProfile); sie fehlt.",
                PageIndex: null, ResourceName: null));
    }

    /// <summary>
    /// Liest die XMP-Kennzeichnung (<c>pdfaid:part</c>, <c>pdfaid:conformance</c>)
    /// aus dem Metadaten-Paket. Fehlt einer der beiden Werte, ist das ein Verstoß.
    /// </summary>
    private static (string? Part, string? Conformance) CheckXmpIdentification(
        ReadOnlyMemory<byte> pdf, List<PreflightIssue> issues)
    {
        // The XMP packet is read from the raw bytes, independent of the parsed document.
        string? xmp = XmpMetadataExtractor.Extract(pdf);
        string? detectedPart = xmp is null ? null : ReadXmpValue(xmp, "part");
        string? detectedConformance = xmp is null ? null : ReadXmpValue(xmp, "conformance");

        // Missing part and missing conformance produce a single issue together. The detected
        // values are returned but never compared with the requested part or level.
        if (detectedPart is null || detectedConformance is null)
            issues.Add(new PreflightIssue(PreflightSeverity.Error, "PDFA_NO_XMP_IDENTIFICATION",
                "PDF/A verlangt die XMP-Kennzeichnung (pdfaid:part und pdfaid:conformance im /Metadata-Paket); sie fehlt oder ist unvollstaendig.",
                PageIndex: null, ResourceName: null));

        return (detectedPart, detectedConformance);
    }

    /// <summary>
    /// Liest den Wert <c>pdfaid:&lt;key&gt;="…"</c> oder das Element
    /// <c>&lt;pdfaid:&lt;key&gt;&gt;…&lt;/pdfaid:&lt;key&gt;&gt;</c> aus einem XMP-
    /// Paket; <c>null</c>, wenn beide fehlen.
    /// </summary>
    private static string? ReadXmpValue(string xmp, string key)
    {
        // The attribute form is tried first and wins when both forms are present; for example,
        // pdfaid:part="2" yields "2". An empty value such as pdfaid:part="" gives end == start, so
        // it falls through to the element form and then to null.
        string attr = "pdfaid:" + key + "=\"";
        int attrAt = xmp.IndexOf(attr, StringComparison.Ordinal);
        if (attrAt >= 0)
        {
            int start = attrAt + attr.Length;
            int end = xmp.IndexOf('"', start);
            if (end > start)
                return xmp.Substring(start, end - start).Trim();
        }

        string element = "<pdfaid:" + key + ">";
        int elemAt = xmp.IndexOf(element, StringComparison.Ordinal);
        if (elemAt >= 0)
        {
            // For example, "<pdfaid:part>1</pdfaid:part>" yields "1". The surrounding whitespace
            // is trimmed, and an element with no content returns null.
            int start = elemAt + element.Length;
            int end = xmp.IndexOf("</pdfaid:" + key + ">", start, StringComparison.Ordinal);
            if (end > start)
                return xmp.Substring(start, end - start).Trim();
        }

        return null;
    }
}
