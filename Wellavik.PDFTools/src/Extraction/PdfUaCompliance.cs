/*
 * Checks a PDF's bytes against a set of PDF/UA accessibility rules and gathers each failure as a
 * PreflightIssue with a severity, a code, a German message and, where known, a zero-based page
 * index and a font resource name. Check loads the document once and then runs its checks in a
 * fixed order, each appending to the one shared issue list: catalog-level checks, per-page font
 * and tab checks, a walk of the extracted structure tree, a text-based reading-order heuristic and
 * an XMP identification check. The structure and XMP checks work from the raw bytes through their
 * own extractors rather than from the loaded document. The result carries the issues, the page
 * count, the load status and the pdfuaid:part value read from XMP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Stateless; every check takes the issue list it appends to, so the order of issues follows the
/// order of calls in Check.
/// </summary>
public static class PdfUaCompliance
{
    /// <summary>
    /// Descriptor keys that hold an embedded font program; IsEmbedded treats the presence of any
    /// one of them as embedded, without reading the stream.
    /// </summary>
    private static readonly string[] FontFileKeys = new string[] { "FontFile", "FontFile2", "FontFile3" };

    /// <summary>
    /// Runs all checks and returns the collected result. Error marks a rule violation, while
    /// Warning marks a heuristic or undecidable finding.
    /// </summary>
    public static PdfUaComplianceResult Check(ReadOnlyMemory<byte> pdf)
    {
        List<PreflightIssue> issues = new List<PreflightIssue>();
        
        // Loads from the raw bytes; the returned status decides below whether any checks run.
        PdfLoadResult load = PdfDocument.Load(pdf, null);
        // An encrypted file stops here with a single error and a page count of zero, since no
        // object is read.
        if (load.Status == PdfLoadStatus.Encrypted)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_ENCRYPTED",
                "PDF/UA setzt zugaengliche Inhalte voraus; das Dokument ist passwortgeschuetzt.",
                null,
                null));
            return new PdfUaComplianceResult(issues, 0, load.Status, null);
        }
        
        // Any status other than Success or Repaired returns with an empty issue list and zero
        // pages, so only the status tells the caller that nothing was checked.
        if (load.Status != PdfLoadStatus.Success && load.Status != PdfLoadStatus.Repaired)
        {
            return new PdfUaComplianceResult(issues, 0, load.Status, null);
        }
        
        PdfDocument doc = load.Document;
        // A document object that is missing despite a successful status is handled the same way.
        if (doc == null) 
            return new PdfUaComplianceResult(issues, 0, load.Status, null);

        ObjectResolver resolver = doc.Resolver;
        
        // A document that loaded despite an /Encrypt entry in its trailer still gets the same
        // PDFUA_ENCRYPTED code, but checking continues.
        if (doc.Trailer.ContainsKey("Encrypt"))
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_ENCRYPTED",
                "PDF/UA setzt zugaengliche Inhalte voraus; das Dokument traegt ein /Encrypt.",
                null,
                null));
        }

        // Only the presence of the key is tested here; the tree's contents are checked later by
        // CheckStructure from the raw bytes.
        if (!doc.Catalog.ContainsKey("StructTreeRoot"))
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_NO_STRUCTTREE",
                "PDF/UA verlangt einen logischen Strukturbaum (/StructTreeRoot); er fehlt.",
                null,
                null));
        }

        // A missing /MarkInfo and a /Marked that is absent, not a boolean, or false all lead to
        // the same error.
        PdfDictionary markInfo = resolver.Resolve(doc.Catalog["MarkInfo"]) as PdfDictionary;
        if (markInfo == null || 
            !(resolver.Resolve(markInfo["Marked"]) is PdfBoolean marked && marked.Value))
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_NOT_MARKED",
                "PDF/UA verlangt die Kennzeichnung als getaggt (/MarkInfo /Marked true); sie fehlt.",
                null,
                null));
        }

        // A present /Lang that does not resolve to a string, for example a name, gets neither the
        // missing error nor the malformed error.
        if (!doc.Catalog.ContainsKey("Lang"))
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_NO_LANG",
                "PDF/UA verlangt eine Dokumentsprache (/Lang im Katalog); sie fehlt.",
                null,
                null));
        }
        else if (resolver.Resolve(doc.Catalog["Lang"]) is PdfString langString)
        {
            // The string bytes are decoded to text before the shape check; an empty decoded value
            // fails that check.
            string langValue = PdfText.DecodeString(langString.Bytes);
            if (!IsWellFormedBcp47(langValue))
            {
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Error,
                    "PDFUA_LANG_MALFORMED",
                    "PDF/UA verlangt eine wohlgeformte Sprachkennung (BCP 47, z. B. de-DE); die Dokumentsprache (/Lang) ist es nicht.",
                    null,
                    null));
            }
        }

        // Title and DisplayDocTitle are checked independently, so a document can get both errors.
        CheckTitle(resolver, doc, issues);

        // Page object ids in document order; their positions are the zero-based page indices
        // reported by the font and tab checks.
        IReadOnlyList<PdfObjectId> pages = PageEditing.EnumeratePages(resolver, doc.Catalog);
        CheckFonts(resolver, pages, issues);
        CheckTabs(resolver, pages, issues);

        // Re-reads the structure tree from the original bytes through StructureExtractor.
        CheckStructure(pdf, issues);
        // Extraction failures of the caught exception types are swallowed inside this call, so
        // they never abort Check.
        CheckReadingOrder(doc, issues);

        // The part value found, or null, is returned to the caller in the result and also decides
        // whether its own error is raised.
        string xmpPart = CheckXmpIdentification(pdf, issues);

        // The page count in the result comes from a fresh enumeration of the page tree.
        IReadOnlyList<PdfObjectId> allPages = PageEditing.EnumeratePages(resolver, doc.Catalog);
        return new PdfUaComplianceResult(issues, allPages.Count, PdfLoadStatus.Success, xmpPart);
    }

    /// <summary>
    /// Requires /Info /Title in the trailer to resolve to a string with at least one byte; a title
    /// made only of spaces passes, because only the byte length is tested.
    /// </summary>
    private static void CheckTitle(ObjectResolver resolver, PdfDocument doc, List<PreflightIssue> issues)
    {
        bool titleOk = false;
        if (doc.Trailer.TryGetValue("Info", out PdfObject infoObj) && resolver.Resolve(infoObj) is PdfDictionary info)
        {
            if (info.TryGetValue("Title", out PdfObject titleObj) && resolver.Resolve(titleObj) is PdfString title && title.Bytes.Length > 0)
            {
                titleOk = true;
            }
        }
        if (!titleOk)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_NO_TITLE",
                "PDF/UA verlangt einen Dokumenttitel (/Info /Title); er fehlt oder ist leer.",
                null,
                null));
        }

        // Only a boolean true passes; a missing /ViewerPreferences, a missing key or a false value
        // all give the error.
        bool displayOk = false;
        if (doc.Catalog.TryGetValue("ViewerPreferences", out PdfObject vpObj) && resolver.Resolve(vpObj) is PdfDictionary vp)
        {
            if (vp.TryGetValue("DisplayDocTitle", out PdfObject ddtObj) && resolver.Resolve(ddtObj) is PdfBoolean ddt && ddt.Value)
            {
                displayOk = true;
            }
        }
        if (!displayOk)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_TITLE_NOT_DISPLAYED",
                "PDF/UA verlangt, dass der Viewer den Titel statt des Dateinamens anzeigt (/ViewerPreferences /DisplayDocTitle true); die Anweisung fehlt.",
                null,
                null));
        }
    }

    /// <summary>
    /// Reports each non-embedded font once per document, keyed by its /BaseFont name, at the first
    /// page where that name appears.
    /// </summary>
    private static void CheckFonts(ObjectResolver resolver, IReadOnlyList<PdfObjectId> pages, List<PreflightIssue> issues)
    {
        // Comparison is ordinal, so names that differ only in case count as different fonts.
        HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
        for (int pi = 0; pi < pages.Count; pi++)
        {
            // Entries that do not resolve to a dictionary are skipped; pi still advances, so
            // reported indices stay aligned with the page list.
            if (!(resolver.GetObject(pages[pi]) is PdfDictionary page))
            {
                continue;
            }

            // The result includes fonts from Form XObjects reachable from the page resources, so
            // the same font can appear several times.
            var fontsFound = CollectFonts(resolver, page, 0);
            foreach (var (resourceName, fontDict) in fontsFound)
            {
                // Falls back to the resource name when /BaseFont does not resolve to a name, so
                // unrelated fonts sharing that fallback name are reported only once.
                string baseFontName = (resolver.Resolve(fontDict["BaseFont"]) as PdfName)?.Value ?? resourceName;
                
                // The name is recorded before the embedding test, so once a name has been seen on
                // any page, later dictionaries with the same name are not tested at all.
                if (!reported.Add(baseFontName))
                {
                    continue;
                }

                // The page index and resource name go into the issue so the font can be located.
                if (!IsEmbedded(resolver, fontDict))
                {
                    issues.Add(new PreflightIssue(
                        PreflightSeverity.Error,
                        "PDFUA_FONT_NOT_EMBEDDED",
                        $"PDF/UA verlangt jede Schrift eingebettet — »{baseFontName}« ist es nicht.",
                        pi,
                        resourceName));
                }
            }
        }
    }

    /// <summary>
    /// Emits one error for each page whose /Tabs is missing or is any name other than S;
    /// non-dictionary page entries are skipped.
    /// </summary>
    private static void CheckTabs(ObjectResolver resolver, IReadOnlyList<PdfObjectId> pages, List<PreflightIssue> issues)
    {
        for (int pi = 0; pi < pages.Count; pi++)
        {
            if (!(resolver.GetObject(pages[pi]) is PdfDictionary page))
            {
                continue;
            }

            // A missing key passes null to Resolve, and a value that is not a name fails the same
            // way as a wrong name.
            if (!(resolver.Resolve(page.TryGetValue("Tabs", out var tabsObj) ? tabsObj : null) is PdfName tabsName) || tabsName.Value != "S")
            {
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Error,
                    "PDFUA_TABS_MISSING",
                    "PDF/UA verlangt je Seite eine strukturgefuehrte Tab-Reihenfolge (/Tabs /S); sie fehlt.",
                    pi,
                    null));
            }
        }
    }

    /// <summary>
    /// Flags structure nodes by role in a single pre-order pass, after the containment check has
    /// already recursed through the tree once.
    /// </summary>
    private static void CheckStructure(ReadOnlyMemory<byte> pdf, List<PreflightIssue> issues)
    {
        IReadOnlyList<ExtractedStructureNode> tree = StructureExtractor.Extract(pdf);
        // Top-level nodes get the empty parent role, which ParentLabel prints as the root.
        CheckContainment(tree, "", issues);

        // Level of the last heading seen; it stays zero until the first heading.
        int previousHeading = 0;
        // Set once the first heading has been seen. The first heading is judged against H1, and
        // every later one against previousHeading.
        bool firstHeading = false;

        // Flatten yields each node before its children, so headings are visited in tree order.
        foreach (ExtractedStructureNode node in Flatten(tree))
        {
            switch (node.Role)
            {
                case "Figure":
                    // Only /Alt counts here; /ActualText does not replace it for a Figure, unlike
                    // for a Formula below.
                    if (string.IsNullOrWhiteSpace(node.AltText))
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_FIGURE_NO_ALT",
                            "PDF/UA verlangt zu jeder Abbildung (/Figure) einen Alternativtext (/Alt); er fehlt (Matterhorn 13-004).",
                            null,
                            null));
                    }
                    break;

                case "Formula":
                    // Either /Alt or /ActualText satisfies a Formula; the error needs both to be
                    // blank.
                    if (string.IsNullOrWhiteSpace(node.AltText) && string.IsNullOrWhiteSpace(node.ActualText))
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_FORMULA_NO_ALT",
                            "PDF/UA verlangt zu jeder Formel (/Formula) eine textuelle Ersatzdarstellung (/Alt oder /ActualText); beide fehlen.",
                            null,
                            null));
                    }
                    break;

                case "Table":
                    // The search covers all descendants, so a TH inside a nested table also
                    // satisfies the outer table.
                    if (!HasHeaderCell(node))
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_TABLE_NO_HEADER",
                            "PDF/UA verlangt in einer Datentabelle (/Table) mindestens eine Kopfzelle (/TH); keine gefunden (Matterhorn 15-003).",
                            null,
                            null));
                    }
                    break;
            }

            // Runs for every node, whatever its role, after the role switch.
            CheckNodeExtras(node, issues);

            // Only the roles H1 to H6 give a level; plain H and all other roles give zero and are
            // ignored here.
            int level = HeadingLevel(node.Role);
            if (level != 0)
            {
                if (!firstHeading)
                {
                    firstHeading = true;
                    // Example: a document whose first heading is H2 gets this error once, and its
                    // next heading is then compared with 2.
                    if (level != 1)
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_HEADING_FIRST_NOT_H1",
                            $"PDF/UA verlangt, dass die erste Ueberschrift H1 ist; sie ist H{level} " +
                            $"(Matterhorn 14-002).",
                            null,
                            null));
                    }
                }
                else if (level > previousHeading + 1)
                {
                    // Example: H1 followed by H3 gives 3 > 1 + 1 and is reported as a skip from H1
                    // to H3. H3 followed by H2 or H1 is never flagged, because only upward jumps
                    // are tested.
                    issues.Add(new PreflightIssue(
                        PreflightSeverity.Error,
                        "PDFUA_HEADING_SKIPPED",
                        $"PDF/UA verlangt eine lueckenlose Ueberschriften-Hierarchie; von H{previousHeading} " +
                        $"auf H{level} wird eine Ebene uebersprungen (Matterhorn 14-003).",
                        null,
                        null));
                }
                // Updated even after an error, so the sequence H1, H3, H4 reports only the jump
                // from H1 to H3.
                previousHeading = level;
            }
        }
    }

    /// <summary>
    /// Runs checks that need only one node's own fields; a Figure lacking /Alt may get the
    /// bounding-box warning here on top of the earlier error.
    /// </summary>
    private static void CheckNodeExtras(ExtractedStructureNode node, List<PreflightIssue> issues)
    {
        // A Link passes if either its /Alt or the annotation /Contents carried on the node is
        // non-blank.
        if (node.Role == "Link" && string.IsNullOrWhiteSpace(node.AltText) && string.IsNullOrWhiteSpace(node.Contents))
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_LINK_NO_CONTENTS",
                "PDF/UA verlangt zu jeder Verknuepfung (/Link) einen alternativen Kontakttext (/Alt am Struktur-Element oder /Contents an der Link-Annotation); beide fehlen (Matterhorn 28).",
                null,
                null));
        }

        // Raised as a warning rather than an error, as the message states, because structure alone
        // cannot tell whether the figure is inline.
        if (node.Role == "Figure" && !node.HasBoundingBox)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Warning,
                "PDFUA_FIGURE_NO_BBOX",
                "PDF/UA verlangt an einer nicht-inline-Abbildung (/Figure) ein Layout-Begrenzungsrechteck (/A << /O /Layout /BBox […] >>); es fehlt (Matterhorn). Warnung, da sich strukturell nicht entscheiden laesst, ob die Abbildung inline ist.",
                null,
                null));
        }

        // Null means the node has no /Lang and is not checked; an empty or whitespace value is
        // non-null and fails the shape check.
        string language = node.Language;
        if (language != null && !IsWellFormedBcp47(language))
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_LANG_MALFORMED",
                "PDF/UA verlangt eine wohlgeformte Sprachkennung (BCP 47); ein Struktur-Element traegt ein nicht wohlgeformtes /Lang (»" + language + "«).",
                null,
                null));
        }

        if (node.Role == "Figure" || node.Role == "Formula")
        {
            // /Alt is preferred, and /ActualText is used only when /Alt is null; an empty /Alt
            // string is non-null, so it is the text passed on.
            string altText = node.AltText ?? node.ActualText;
            // Runs even when the blank-alt error was already raised, as long as the text is not
            // null.
            if (altText != null && AltTextQualityCheck.IsPoor(altText))
            {
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Warning,
                    "ALT_TEXT_POOR",
                    $"Heuristik: der Alternativtext einer /{node.Role} (»{altText}«) wirkt unbrauchbar (leer/Dateiname/generischer Platzhalter/zu kurz). Ob er die Abbildung inhaltlich richtig beschreibt, bleibt unentscheidbar.",
                    null,
                    null));
            }
        }
    }

    /// <summary>
    /// Extracts each page's text runs and flags the pages whose run order the heuristic finds
    /// suspect; any page that cannot be read is skipped.
    /// </summary>
    private static void CheckReadingOrder(PdfDocument doc, List<PreflightIssue> issues)
    {
        int pageCount;
        try
        {
            // If the page tree cannot be enumerated because of one of the caught exception types,
            // the heuristic is silently skipped for the whole document.
            pageCount = PageEditing.EnumeratePages(doc.Resolver, doc.Catalog).Count;
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or AlnoTo.Pdf.Syntax.PdfSyntaxException)
        {
            return;
        }

        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            IReadOnlyList<AlnoTo.Pdf.Extraction.TextRun> runs;
            try
            {
                // Extraction works by page index on the loaded document, not by the object ids
                // used in the font and tab checks.
                runs = AlnoTo.Pdf.Extraction.PageTextExtractor.ExtractPage(doc, pageIndex);
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or AlnoTo.Pdf.Syntax.PdfSyntaxException)
            {
                // A page that fails to extract yields no issue and does not stop the remaining
                // pages.
                continue;
            }

            if (ReadingOrderCheck.IsSuspect(runs))
            {
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Warning,
                    "READING_ORDER_SUSPECT",
                    "Heuristik: die Zeichenreihenfolge dieser Seite laeuft grob gegen die geometrische Leseordnung (oben->unten) — moeglicherweise eine falsche Leseordnung. Die inhaltliche Richtigkeit bleibt unentscheidbar.",
                    pageIndex,
                    null));
            }
        }
    }

    /// <summary>
    /// Checks only the shape of the tag: a primary subtag of 2 to 8 letters, followed by any number
    /// of hyphen-separated subtags of 1 to 8 letters or digits. "de-DE" and "en" match, while
    /// "de_DE", "d" and "de-" do not; validity against a registry is not tested.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Bcp47 = 
        new System.Text.RegularExpressions.Regex("^[A-Za-z]{2,8}(-[A-Za-z0-9]{1,8})*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Null, empty and whitespace-only values are rejected before the regex runs.
    /// </summary>
    private static bool IsWellFormedBcp47(string lang)
    {
        return !string.IsNullOrWhiteSpace(lang) && Bcp47.IsMatch(lang);
    }

    /// <summary>
    /// Walks the tree depth first, checking each node against its parent's role and its direct
    /// children, then recurses with the node's own role as the new parent.
    /// </summary>
    private static void CheckContainment(IReadOnlyList<ExtractedStructureNode> nodes, string parentRole, List<PreflightIssue> issues)
    {
        foreach (ExtractedStructureNode node in nodes)
        {
            string role = node.Role;
            switch (role)
            {
                case "L":
                    // Only direct children count, so an L with no children fails, and so does an
                    // LI nested deeper under another element.
                    if (!node.Children.Any(c => c.Role == "LI"))
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_LIST_NO_LI",
                            "PDF/UA verlangt in einer Liste (/L) mindestens ein Listenelement (/LI); keines gefunden (ISO 14289-1 §7.10).",
                            null,
                            null));
                    }
                    break;
                case "LI":
                    if (!node.Children.Any(c => c.Role == "LBody"))
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_LISTITEM_NO_LBODY",
                            "PDF/UA verlangt in jedem Listenelement (/LI) einen Textkoerper (/LBody); er fehlt (ISO 14289-1 §7.10).",
                            null,
                            null));
                    }
                    break;
                case "Lbl":
                // Lbl and LBody must have an LI as their immediate parent; at the root the parent
                // is the empty role, and the message shows the root label.
                case "LBody":
                    if (parentRole != "LI")
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_LBL_LBODY_OUTSIDE_LI",
                            $"PDF/UA verlangt, dass /{node.Role} nur innerhalb eines Listenelements (/LI) steht; " +
                            $"das Elternelement ist /{ParentLabel(parentRole)} (ISO 14289-1 §7.10).",
                            null,
                            null));
                    }
                    break;
                case "TH":
                case "TD":
                    if (parentRole != "TR")
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_TABLE_CELL_OUTSIDE_ROW",
                            $"PDF/UA verlangt, dass eine Tabellenzelle (/{node.Role}) in einer Tabellenzeile (/TR) " +
                            $"steht; das Elternelement ist /{ParentLabel(parentRole)} " +
                            "(Matterhorn Checkpoint 15).",
                            null,
                            null));
                    }
                    break;
                case "TR":
                    // A row may sit directly in a Table or in one of its three row groups; any
                    // other parent, including the root, fails.
                    bool isRowParentOk = (parentRole == "Table" || parentRole == "THead" || parentRole == "TBody" || parentRole == "TFoot");
                    if (!isRowParentOk)
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_ROW_OUTSIDE_TABLE",
                            $"PDF/UA verlangt, dass eine Tabellenzeile (/TR) in einer Tabelle bzw. deren Kopf-/" +
                            $"Rumpf-/Fussgruppe (/Table, /THead, /TBody, /TFoot) steht; das Elternelement ist " +
                            $"/{ParentLabel(parentRole)} (Matterhorn Checkpoint 15).",
                            null,
                            null));
                    }
                    break;
                case "TOCI":
                    if (parentRole != "TOC")
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_TOCI_OUTSIDE_TOC",
                            "PDF/UA verlangt, dass ein Inhaltsverzeichnis-Eintrag (/TOCI) innerhalb eines Inhaltsverzeichnisses (/TOC) steht; das Elternelement ist /" + ParentLabel(parentRole) + " (ISO 14289-1 §7.9).",
                            null,
                            null));
                    }
                    break;
                case "Caption":
                    // Captions are accepted only directly under a Table, Figure or Formula.
                    bool isCaptionParentOk = (parentRole == "Table" || parentRole == "Figure" || parentRole == "Formula");
                    if (!isCaptionParentOk)
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_CAPTION_MISPLACED",
                            "PDF/UA verlangt, dass eine Beschriftung (/Caption) zu einer Tabelle, Abbildung oder Formel gehoert; das Elternelement ist /" + ParentLabel(parentRole) + " (ISO 14289-1 §7.6).",
                            null,
                            null));
                    }
                    break;
                case "Note":
                    // Only the presence of a non-empty /ID is checked; uniqueness across notes is
                    // not tested here.
                    if (string.IsNullOrEmpty(node.Id))
                    {
                        issues.Add(new PreflightIssue(
                            PreflightSeverity.Error,
                            "PDFUA_NOTE_NO_ID",
                            "PDF/UA verlangt an jeder Fuss-/Endnote (/Note) eine eindeutige Kennung (/ID), damit ein Verweis eindeutig darauf zeigen kann (Matterhorn 08-001).",
                            null,
                            null));
                    }
                    break;
            }

            // Recursion happens for every node, including nodes already flagged, so every error in
            // a subtree is reported. Roles are compared exactly as extracted.
            CheckContainment(node.Children, node.Role, issues);
        }
    }

    /// <summary>
    /// Turns the empty parent role used at the top level into a readable root label for messages.
    /// </summary>
    private static string ParentLabel(string parentRole) => string.IsNullOrEmpty(parentRole) ? "(Wurzel)" : parentRole;

    /// <summary>
    /// Example: "H3" gives '3' - '0' = 3, while "H", "H7", "H10" and "h1" all give 0.
    /// </summary>
    private static int HeadingLevel(string role)
    {
        if (role.Length == 2 && role[0] == 'H' && role[1] >= '1' && role[1] <= '6')
        {
            return role[1] - '0';
        }
        return 0;
    }

    /// <summary>
    /// Searches all descendants of the table, not just the direct rows.
    /// </summary>
    private static bool HasHeaderCell(ExtractedStructureNode table)
    {
        return Flatten(table.Children).Any(n => n.Role == "TH");
    }

    /// <summary>
    /// Lazy pre-order traversal that yields each node, then its whole subtree, before its next
    /// sibling. It is used both for the main pass and for the table header search.
    /// </summary>
    private static IEnumerable<ExtractedStructureNode> Flatten(IReadOnlyList<ExtractedStructureNode> nodes)
    {
        foreach (ExtractedStructureNode node in nodes)
        {
            yield return node;
            foreach (ExtractedStructureNode child in Flatten(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Decides embedding from the font's descriptor, descending into the first descendant font for
    /// composite fonts.
    /// </summary>
    private static bool IsEmbedded(ObjectResolver resolver, PdfDictionary fontDict)
    {
        // A Type3 font carries its glyphs in /CharProcs and needs no font program.
        if ((resolver.Resolve(fontDict["Subtype"]) as PdfName)?.Value == "Type3")
        {
            return true;
        }

        // For a font with /DescendantFonts, only the first descendant is examined; if it does not
        // resolve to a dictionary, the outer dictionary is kept and its own descriptor is used.
        PdfArray descendants = resolver.Resolve(fontDict["DescendantFonts"]) as PdfArray;
        if (descendants != null && descendants.Count > 0)
        {
            PdfDictionary descendant = resolver.Resolve(descendants[0]) as PdfDictionary;
            if (descendant != null)
            {
                fontDict = descendant;
            }
        }

        PdfDictionary fd = resolver.Resolve(fontDict["FontDescriptor"]) as PdfDictionary;
        // Any other font with no resolvable /FontDescriptor counts as not embedded.
        if (fd == null)
        {
            return false;
        }

        // Presence of the key is enough; its value is not resolved or checked.
        foreach (string key in FontFileKeys)
        {
            if (fd.ContainsKey(key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns pairs of resource name and resolved font dictionary from the container's own
    /// /Resources, recursing into Form XObjects. Depth starts at 0 for a page.
    /// </summary>
    private static List<(string, PdfDictionary)> CollectFonts(ObjectResolver resolver, PdfDictionary container, int depth)
    {
        List<(string, PdfDictionary)> result = new List<(string, PdfDictionary)>();
        // Stops at depth 9: a page is depth 0, forms nested up to depth 8 are still read, and
        // deeper ones return nothing. This also ends the recursion for a form that refers back to
        // itself.
        if (depth > 8)
        {
            return result;
        }

        // Only the container's own /Resources entry is read; a missing or non-dictionary value
        // yields an empty list.
        PdfDictionary resources = resolver.Resolve(container.TryGetValue("Resources", out var resObj) ? resObj : null) as PdfDictionary;
        if (resources == null)
        {
            return result;
        }

        PdfDictionary fonts = resolver.Resolve(resources.TryGetValue("Font", out var fontsObj) ? fontsObj : null) as PdfDictionary;
        if (fonts != null)
        {
            foreach (var entry in fonts.Entries)
            {
                string resourceName = entry.Key;
                PdfObject fdObj = entry.Value;
                // Entries that do not resolve to a dictionary are dropped. Resource names are kept
                // as they appear in the font dictionary, so the same name can repeat across forms.
                if (resolver.Resolve(fdObj) is PdfDictionary f)
                {
                    result.Add((resourceName, f));
                }
            }
        }

        PdfDictionary xObjects = resolver.Resolve(resources.TryGetValue("XObject", out var xObjs) ? xObjs : null) as PdfDictionary;
        if (xObjects != null)
        {
            foreach (var entry in xObjects.Entries)
            {
                PdfObject val = entry.Value;
                // Only streams with /Subtype /Form are entered; image XObjects and non-stream
                // values are skipped.
                if (resolver.Resolve(val) is PdfStream stream)
                {
                    PdfName subtype = resolver.Resolve(stream.Dictionary["Subtype"]) as PdfName;
                    if (subtype != null && subtype.Value == "Form")
                    {
                        // Form results are appended after the container's own fonts, so earlier
                        // entries come from the outer level.
                        result.AddRange(CollectFonts(resolver, stream.Dictionary, depth + 1));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Extracts the XMP packet from the raw bytes and reports an error when the packet is missing
    /// or has no pdfuaid:part value. The value itself, such as "1", is returned without being
    /// validated.
    /// </summary>
    private static string CheckXmpIdentification(ReadOnlyMemory<byte> pdf, List<PreflightIssue> issues)
    {
        string xmp = XmpMetadataExtractor.Extract(pdf);
        string part = xmp == null ? null : ReadPdfUaPart(xmp);
        if (part == null)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PDFUA_NO_XMP_IDENTIFICATION",
                "PDF/UA verlangt die XMP-Kennzeichnung (pdfuaid:part im /Metadata-Paket); sie fehlt.",
                null,
                null));
        }
        return part;
    }

    /// <summary>
    /// Liest den PDF/UA-Teil <c>pdfuaid:part</c> aus dem XMP-Text. Sowohl die Attributform
    /// (<c>pdfuaid:part="1"</c>) als auch die Element-Form (<c>&lt;pdfuaid:part&gt;1&lt;/pdfuaid:part&gt;</c>)
    /// werden erkannt; <c>null</c> heisst: fehlt.
    /// </summary>
    private static string ReadPdfUaPart(string xmp)
    {
        // The attribute form is tried first and wins when both forms are present; only
        // double-quoted attribute values are recognized.
        int i = xmp.IndexOf("pdfuaid:part=\"", StringComparison.Ordinal);
        if (i >= 0)
        {
            int start = i + "pdfuaid:part=\"".Length;
            int end = xmp.IndexOf('"', start);
            // Example: pdfuaid:part="1" gives start just after the opening quote and end one
            // position further, which returns "1". An empty value makes end equal start, so the
            // search falls through to the element form.
            if (end > start)
            {
                return xmp.Substring(start, end - start).Trim();
            }
        }

        int j = xmp.IndexOf("<pdfuaid:part>", StringComparison.Ordinal);
        if (j >= 0)
        {
            int start = j + "<pdfuaid:part>".Length;
            int end = xmp.IndexOf("</pdfuaid:part>", start, StringComparison.Ordinal);
            // A missing closing tag gives an end of -1, and an empty element gives end equal to
            // start; either way nothing is returned here.
            if (end > start)
            {
                return xmp.Substring(start, end - start).Trim();
            }
        }

        // Only these two literal spellings with the pdfuaid prefix are found; a different prefix
        // bound to the same namespace is not.
        return null;
    }
}
