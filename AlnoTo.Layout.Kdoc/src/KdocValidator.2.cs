/*
 * Checks a Kdoc document's parsed parts (document part, styles, master pages, flow containers,
 * pages with their objects, embedded fonts and original parts) and writes findings into a
 * KdocValidationReport as errors or warnings, mostly carrying on after each finding. Validate runs
 * the part checks in a fixed order and shares one ObjectContext among them. Object checks fill
 * that context with anchors, link targets, frame names and chains. Objects are checked recursively
 * through groups, containers, table cells and inline runs, with a depth cap. References that may
 * point forward are resolved only at the end of ValidatePages, and based-on and frame chains share
 * CheckCycle for ring and length checks.
 */
using System.Globalization;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Prüft ein Kdoc-Dokument: Dokumentteil, Formate, Musterseiten, Seiten, Fluss-Container,
/// mitgeführte Schriften und Originalteile. Die Befunde landen im <see cref="KdocValidationReport"/>.
/// </summary>
public static class KdocValidator
{
    /// <summary>Die längste Kette, die die Prüfung noch durchfährt.</summary>
    private const int MaxChainLength = 64;

    /// <summary>Die meisten Spalten, die ein Fluss-Container haben darf.</summary>
    private const int MaxFlowColumns = 64;

    /// <summary>
    /// Wie viele Zahlen eine Geometrie trägt — Quadpunkte oder Eckpunkte einer Anmerkung,
    /// die Punkte eines Umfluss-Umrisses.
    /// </summary>
    private const int MaxGeometryValues = 100_000;

    /// <summary>Alles, was die Prüfung zwischen Rahmen, Musterseiten und Dokument weiß.</summary>
    public sealed class ObjectContext
    {
        /// <summary>
        /// The resource entry names present in the document. Font sources, original parts and
        /// resource references are looked up here with the set's own comparer, so the caller's set
        /// decides how names are compared.
        /// </summary>
        public required IReadOnlySet<string> Resources { get; init; }
        /// <summary>
        /// Layer names declared in document.json, which Validate fills from document.Layers. An
        /// object's layer names must appear here. The default is an empty ordinal set, so a context
        /// built without layers rejects every named layer.
        /// </summary>
        public IReadOnlySet<string> Layers { get; init; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Ankername → „Teil und Pfad", damit ein doppelter Name genannt werden kann.</summary>
        public Dictionary<string, string> Anchors { get; } = new(StringComparer.Ordinal);

        /// <summary>Teil, Pfad und Anker-Ziel jedes Sprungs eines Rahmens.</summary>
        public List<(string Part, string Path, string Target)> LinkTargets { get; } = new();

        /// <summary>
        /// Name des Rahmens → „Teil und Pfad", damit ein doppelter Name genannt werden kann
        /// (Verkettung von Textfenstern).
        /// </summary>
        public Dictionary<string, string> FrameNames { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Jede Verkettung, als (Teil, Pfad der Verkettung, Name des verketteten Rahmens,
        /// Name des Rahmens, auf den sie zeigt), gesammelt. Die Ziele prueft
        /// <see cref="ValidateChains"/>, wenn FrameNames steht — der Name, auf den gezeigt
        /// wird, kann in einem anderen Teil liegen.
        /// </summary>
        public List<(string Part, string Path, string? Name, string Next)> Chains { get; } = new();

        /// <summary>Feldname → „Teil und Pfad", damit ein doppelter Name genannt werden kann.</summary>
        public Dictionary<string, (string Part, string Path)> FieldNames { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Prüft ein Dokument mit allen seinen Teilen und schreibt die Befunde in <paramref name="report"/>.
    /// </summary>
    public static void Validate(
        KdocDocumentPart document,
        KdocStylesPart styles,
        KdocMastersPart masters,
        IReadOnlyList<KdocPage> pages,
        IReadOnlyList<string> pagePartNames,
        IReadOnlySet<string> resourceEntries,
        KdocValidationReport report)
    {
        // One context is shared by every object check below, so anchors and frame names from
        // master items, flow objects and page objects land in the same dictionaries and duplicates
        // are caught across parts. Duplicate layer names simply collapse in this set;
        // ValidateDocument reports them separately.
        var context = new ObjectContext
        {
            Resources = resourceEntries,
            Layers = new HashSet<string>(document.Layers.Select(l => l.Name), StringComparer.Ordinal),
        };

        ValidateDocument(document, report);
        ValidateStyles(styles, report);
        // ValidateMasters and ValidateFlowRegions must run before ValidatePages. The anchor and
        // chain checks at the end of ValidatePages see only what has been collected into the
        // context by then, so moving either call after it would make their anchors and frame names
        // unknown.
        ValidateMasters(masters, report, context);
        ValidateFlowRegions(document, report, context);
        ValidatePages(document, masters, pages, pagePartNames, report, context);
        // Fonts and original parts add nothing to the context and only read context.Resources, so
        // placing them after the pages does not affect any reference check.
        ValidateEmbeddedFonts(document, report, context);
        ValidateOriginalParts(document, report, context);
    }

    /// <summary>
    /// Original parts are copied parts of a source container, stored as resources whose names
    /// depend on the declared format.
    /// </summary>
    private static void ValidateOriginalParts(KdocDocumentPart document, KdocValidationReport report,
        ObjectContext context)
    {
        // Without original parts there is nothing to check, even if a format is given.
        if (document.OriginalParts.Count == 0) return;
        // Without a format no resource name can be derived. So there is one error and none of the
        // entries is examined.
        if (string.IsNullOrEmpty(document.OriginalPartsFormat))
        {
            report.Error("document.json", "originalPartsFormat",
                "Mitgefuehrte Originalteile stehen ohne 'originalPartsFormat' — ohne das Format " +
                "ist nicht bekannt, zu welchem Behaelter sie gehoeren.");
            return;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < document.OriginalParts.Count; i++)
        {
            var entry = document.OriginalParts[i];
            // Invariant formatting keeps the index in the report path independent of the current
            // culture.
            var path = $"originalParts[{i.ToString(CultureInfo.InvariantCulture)}]";
            // An empty or unsafe entry gets one error and skips both the duplicate check and the
            // resource check. IsSafeEntryName decides what counts as unsafe.
            if (string.IsNullOrEmpty(entry) || !IsSafeEntryName(entry))
            {
                report.Error("document.json", path,
                    $"'{entry}' ist kein zulaessiger Teil-Pfad: keine absoluten Pfade, kein '..', " +
                    "keine Rueckwaertsschraegstriche.");
                continue;
            }
            // Each repeated occurrence is reported as a duplicate. The resource lookup runs only
            // for the first occurrence, so a missing resource is reported once per distinct entry.
            if (!seen.Add(entry))
                report.Error("document.json", path, $"Der Originalteil '{entry}' ist mehrfach mitgefuehrt.");
            else
            {
                // KdocFormat.OriginalPartResourceName derives the resource name from the format
                // and the entry, and that name must be among the document's resource entries.
                var resourceName = KdocFormat.OriginalPartResourceName(document.OriginalPartsFormat, entry);
                if (!context.Resources.Contains(resourceName))
                    report.Error("document.json", path,
                        $"Der Originalteil '{entry}' verweist auf die fehlende Ressource '{resourceName}'.");
            }
        }
    }

    private static void ValidateEmbeddedFonts(KdocDocumentPart document, KdocValidationReport report,
        ObjectContext context)
    {
        // Name and source are checked independently, so one font entry can produce two errors.
        // Empty names are never added to seen, so several unnamed fonts each get the missing-name
        // error but no duplicate error.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < document.EmbeddedFonts.Count; i++)
        {
            var font = document.EmbeddedFonts[i];
            var path = $"embeddedFonts[{i.ToString(CultureInfo.InvariantCulture)}]";
            if (string.IsNullOrEmpty(font.Name))
                report.Error("document.json", path + ".name", "Eine mitgefuehrte Schrift braucht einen Namen.");
            else if (!seen.Add(font.Name))
                report.Error("document.json", path + ".name", $"Die Schrift '{font.Name}' ist mehrfach mitgefuehrt.");
            // The source must pass IsSafeEntryName before it is looked up, so an unsafe source
            // never reaches the resource lookup.
            if (string.IsNullOrEmpty(font.Source) || !IsSafeEntryName(font.Source))
                report.Error("document.json", path + ".source",
                    $"'{font.Source}' ist kein zulaessiger Ressourcen-Eintragsname: keine absoluten Pfade, " +
                    "kein '..', keine Rueckwaertsschraegstriche.");
            else if (!context.Resources.Contains(font.Source))
                report.Error("document.json", path + ".source",
                    $"Die Schriftressource '{font.Source}' liegt nicht im Dokument.");
        }
    }

    /// <summary>
    /// Checks only document.json itself: format version, page entry names and layer names.
    /// References from pages and objects are checked by the other methods.
    /// </summary>
    private static void ValidateDocument(KdocDocumentPart document, KdocValidationReport report)
    {
        // Only format version 1 is accepted. The two checks together reject anything below or
        // above it, each with its own message: version 0 hits the first, version 2 the second.
        if (document.FormatVersion < 1)
            report.Error("document.json", "formatVersion",
                $"Formatversion {document.FormatVersion.ToString(CultureInfo.InvariantCulture)} ist aelter als die " +
                $"aelteste noch lesbare Version {1.ToString(CultureInfo.InvariantCulture)}.");
        if (document.FormatVersion > 1)
            report.Error("document.json", "formatVersion",
                $"Formatversion {document.FormatVersion.ToString(CultureInfo.InvariantCulture)} ist neuer als die " +
                $"von diesem Stand geschriebene Version {1.ToString(CultureInfo.InvariantCulture)}. " +
                "Eine neuere Datei wird abgelehnt statt halb gelesen.");

        // A document may consist of flow containers alone. It is an error only when both lists are
        // empty.
        if (document.Pages.Count == 0 && document.FlowRegions.Count == 0)
            report.Error("document.json", "pages", "Ein Dokument braucht mindestens eine Seite oder einen Fluss-Container.");

        var seenEntries = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < document.Pages.Count; i++)
        {
            var entry = document.Pages[i];
            var path = $"pages[{i.ToString(CultureInfo.InvariantCulture)}]";
            // An empty entry skips the remaining checks. An unsafe entry still goes through the
            // duplicate check, so one entry can yield two errors.
            if (string.IsNullOrEmpty(entry))
            {
                report.Error("document.json", path, "Ein Seiteneintrag darf nicht leer sein.");
                continue;
            }
            if (!IsSafeEntryName(entry))
                report.Error("document.json", path,
                    $"'{entry}' ist kein zulaessiger Eintragsname: keine absoluten Pfade, kein '..', keine Rueckwaertsschraegstriche.");
            if (!seenEntries.Add(entry))
                report.Error("document.json", path, $"Der Seiteneintrag '{entry}' kommt mehrfach vor.");
        }

        // Die Ebenen: Namen eindeutig und nicht leer — der Bezug eines Rahmens.
        var layerNames = new HashSet<string>(StringComparer.Ordinal);
        // The same pattern as styles and master pages: an empty name gets one error and is not
        // added, and every later repeat of a name gets a duplicate error.
        for (var i = 0; i < document.Layers.Count; i++)
        {
            var path = $"layers[{i.ToString(CultureInfo.InvariantCulture)}]";
            var name = document.Layers[i].Name;
            if (string.IsNullOrEmpty(name)) report.Error("document.json", path + ".name", "Eine Ebene braucht einen Namen.");
            else if (!layerNames.Add(name)) report.Error("document.json", path + ".name", $"Die Ebene '{name}' ist mehrfach definiert.");
        }
    }

    /// <summary>
    /// Each flow container is checked on its own, and its objects are validated with the shared
    /// context at depth 1.
    /// </summary>
    private static void ValidateFlowRegions(KdocDocumentPart document, KdocValidationReport report, ObjectContext context)
    {
        for (var i = 0; i < document.FlowRegions.Count; i++)
        {
            var path = $"flowRegions[{i.ToString(CultureInfo.InvariantCulture)}]";
            var flow = document.FlowRegions[i];
            // Several conditions share one message each, so a single error may stand for any of
            // the conditions listed in its text.
            if (flow.PageSize.WidthPoints <= 0 || flow.PageSize.HeightPoints <= 0)
                report.Error("document.json", path + ".size", "Ein Fluss-Container braucht positive Breite und Hoehe.");
            if (!IsFinite(flow.X) || !IsFinite(flow.Y) || !IsFinite(flow.Width) || !IsFinite(flow.Height)
                || !IsFinite(flow.Spacing))
                report.Error("document.json", path, "Die Geometrie eines Fluss-Containers muss aus endlichen Zahlen bestehen.");
            // ColumnCount must lie between 1 and MaxFlowColumns, the gutter must be finite and at
            // least 0, and Fill must be a defined enum value. For example, 0 or 65 columns fail
            // and 64 pass.
            if (flow.ColumnCount is < 1 or > MaxFlowColumns || !IsFinite(flow.Gutter) || flow.Gutter < 0
                || !Enum.IsDefined(flow.Fill))
                report.Error("document.json", path + ".columns",
                    $"Ein Fluss-Container hat 1 bis {Invariant(MaxFlowColumns)} Spalten, einen endlichen, " +
                    "nicht negativen Zwischensteg und eine bekannte Fuellstrategie.");
            // A missing InsertBeforePage matches no pattern and passes; only a negative index is
            // reported.
            if (flow.InsertBeforePage is < 0)
                report.Error("document.json", path + ".insertBeforePage",
                    "Die Seite, vor der ein Fluss-Container steht, ist ein Index ab 0.");
            // Page footnotes and mirrored margins are each tied to single-column flow and are
            // reported separately when ColumnCount is above 1.
            if (flow.ColumnCount > 1 && flow.PageFootnotes)
                report.Error("document.json", path + ".pageFootnotes",
                    "Notentexte am Seitenfuss gibt es nur im einspaltigen Fluss.");
            if (flow.ColumnCount > 1 && flow.MirrorOnEvenPages)
                report.Error("document.json", path + ".mirrorOnEvenPages",
                    "Gespiegelte Raender gibt es nur im einspaltigen Fluss.");
            // Exceeding the object limit is reported, but every object is still checked one by one
            // below.
            if (flow.Objects.Count > 10_000)
                report.Error("document.json", path + ".objects", $"Ein Fluss-Container traegt hoechstens {10_000.ToString(CultureInfo.InvariantCulture)} Objekte.");
            // Flow objects share the context, so their anchors and frame names count when page
            // objects link or chain to them.
            for (var j = 0; j < flow.Objects.Count; j++)
                ValidateObject(report, "document.json", $"{path}.objects[{j.ToString(CultureInfo.InvariantCulture)}]", flow.Objects[j], context, 1);
        }
    }

    /// <summary>
    /// Finite means neither NaN nor positive or negative infinity. The method is public so that
    /// checks elsewhere use the same test.
    /// </summary>
    public static bool IsFinite(double value) => double.IsFinite(value);

    /// <summary>
    /// Die Namen der Musterelemente, die eine mit „basiert auf" verkettete Musterseite
    /// liefert — auf demselben Wege wie beim Zeichnen fortgeklappt, nur rein nach Namen.
    /// </summary>
    /// <returns>
    /// null, wenn keine Musterseite genannt ist oder die Kette ins Leere, in einen Ring
    /// oder über mehr als <see cref="MaxChainLength"/> Glieder führt: dann prüft der
    /// Aufrufer die Namen nicht.
    /// </returns>
    private static HashSet<string>? ResolveMasterItemNames(KdocMastersPart masters, string? name)
    {
        // With no master page named there are no names to compare. The caller treats null as
        // unknown and skips the name checks.
        if (name is null) return null;
        var byName = new Dictionary<string, KdocMasterPage>(StringComparer.Ordinal);
        // TryAdd keeps the first master page of a repeated name, so a later duplicate does not
        // change which page the chain follows.
        foreach (var master in masters.MasterPages) byName.TryAdd(master.Name, master);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        string? current = name;
        var entries = 0;
        while (current is not null)
        {
            // visited stops a ring, entries stops chains longer than MaxChainLength, and a missing
            // master page also ends with null. Example: A based on B and B based on A visits A,
            // then B, then meets A again and returns null.
            if (!visited.Add(current)) return null;
            if (++entries > MaxChainLength) return null;
            if (!byName.TryGetValue(current, out var master)) return null;
            // Items from every link in the chain are merged, so a page can hide or override an
            // item that comes from a base master page.
            foreach (var item in master.Items) names.Add(item.Name);
            current = master.BasedOn;
        }
        return names;
    }

    /// <summary>
    /// Checks a page's annotations, redaction marks and signature fields. It does not use the
    /// shared context: only counts, finite geometry and field names matter here.
    /// </summary>
    private static void ValidatePageOverlays(KdocPage page, string part, KdocValidationReport report)
    {
        // A list longer than 10,000 entries gets an error, but its entries are still checked
        // below. Exactly 10,000 entries pass.
        CheckOverlayCount(page.Annotations.Count, "annotations", part, report);
        CheckOverlayCount(page.RedactionMarks.Count, "redactionMarks", part, report);
        CheckOverlayCount(page.SignatureFields.Count, "signatureFields", part, report);

        for (var i = 0; i < page.Annotations.Count; i++)
        {
            var annotation = page.Annotations[i];
            var path = $"annotations[{i.ToString(CultureInfo.InvariantCulture)}]";
            CheckRect(annotation.X0, annotation.Y0, annotation.X1, annotation.Y1, path, part, report);
            // Quad points come in groups of eight numbers and vertices in pairs. For example, 12
            // quad point values fail because 12 is not a multiple of 8, while 16 pass.
            CheckGeometry(annotation.QuadPoints, 8, MaxGeometryValues, path + ".quadPoints", part, report);
            CheckGeometry(annotation.Vertices, 2, MaxGeometryValues, path + ".vertices", part, report);
        }

        for (var i = 0; i < page.RedactionMarks.Count; i++)
        {
            var mark = page.RedactionMarks[i];
            CheckRect(mark.X0, mark.Y0, mark.X1, mark.Y1, $"redactionMarks[{i.ToString(CultureInfo.InvariantCulture)}]", part, report);
        }

        for (var i = 0; i < page.SignatureFields.Count; i++)
        {
            var field = page.SignatureFields[i];
            var path = $"signatureFields[{i.ToString(CultureInfo.InvariantCulture)}]";
            CheckRect(field.X0, field.Y0, field.X1, field.Y1, path, part, report);
            // Only the field name is required beyond the rectangle. The rectangle itself needs
            // only finite coordinates.
            if (string.IsNullOrEmpty(field.FieldName)) report.Error(part, path + ".fieldName", "Ein Signaturfeld braucht einen Feldnamen.");
        }
    }

    private static void CheckGeometry(IReadOnlyList<double>? values, int groupSize, int maxCount, string path, string part, KdocValidationReport report)
    {
        // A missing geometry is allowed. When the count is over the limit, only the count error is
        // reported, not the grouping error.
        if (values is null) return;
        if (values.Count > maxCount) report.Error(part, path, $"Die Geometrie traegt hoechstens {maxCount.ToString(CultureInfo.InvariantCulture)} Zahlenwerte.");
        else if (values.Count % groupSize != 0)
            report.Error(part, path, $"Die Geometrie braucht ein Vielfaches von {groupSize.ToString(CultureInfo.InvariantCulture)} Werten, " +
                $"hat aber {values.Count.ToString(CultureInfo.InvariantCulture)}.");
    }

    private static void CheckOverlayCount(int count, string name, string part, KdocValidationReport report)
    {
        if (count > 10_000) report.Error(part, name, $"Eine Seite traegt hoechstens {10_000.ToString(CultureInfo.InvariantCulture)} '{name}'.");
    }

    private static void CheckRect(double x0, double y0, double x1, double y1, string path, string part, KdocValidationReport report)
    {
        // Only finiteness is tested, so x0 may exceed x1 and y0 may exceed y1.
        if (!IsFinite(x0) || !IsFinite(y0) || !IsFinite(x1) || !IsFinite(y1))
            report.Error(part, path, "Das Rechteck muss aus endlichen Zahlen bestehen.");
    }

    /// <summary>
    /// Styles are checked in two passes: first names for emptiness and duplicates, then basedOn,
    /// nextStyle and cycles against the collected names.
    /// </summary>
    private static void ValidateStyles(KdocStylesPart styles, KdocValidationReport report)
    {
        // Collecting all names first lets basedOn and nextStyle point to styles defined later in
        // the list.
        var paragraphNames = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < styles.ParagraphStyles.Count; i++)
        {
            var path = $"paragraphStyles[{i.ToString(CultureInfo.InvariantCulture)}]";
            var name = styles.ParagraphStyles[i].Name;
            if (string.IsNullOrEmpty(name)) report.Error("styles.json", path + ".name", "Ein Absatzformat braucht einen Namen.");
            else if (!paragraphNames.Add(name)) report.Error("styles.json", path + ".name", $"Das Absatzformat '{name}' ist mehrfach definiert.");
        }
        var charNames = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < styles.CharacterStyles.Count; i++)
        {
            var path = $"characterStyles[{i.ToString(CultureInfo.InvariantCulture)}]";
            var name = styles.CharacterStyles[i].Name;
            if (string.IsNullOrEmpty(name)) report.Error("styles.json", path + ".name", "Ein Zeichenformat braucht einen Namen.");
            else if (!charNames.Add(name)) report.Error("styles.json", path + ".name", $"Das Zeichenformat '{name}' ist mehrfach definiert.");
        }
        var paragraphBases = new Dictionary<string, string?>(StringComparer.Ordinal);
        // TryAdd keeps the first style of a repeated name, so the cycle check follows the basedOn
        // of the first definition.
        foreach (var s in styles.ParagraphStyles) paragraphBases.TryAdd(s.Name, s.Style.BasedOn);
        var charBases = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var s in styles.CharacterStyles) charBases.TryAdd(s.Name, s.Style.BasedOn);
        for (var i = 0; i < styles.ParagraphStyles.Count; i++)
        {
            var style = styles.ParagraphStyles[i];
            var path = $"paragraphStyles[{i.ToString(CultureInfo.InvariantCulture)}]";
            CheckReference(report, "styles.json", path + ".basedOn", style.Style.BasedOn, paragraphNames, "Absatzformat");
            // nextStyle is checked only for paragraph styles. A null reference means not set, and
            // CheckReference lets it pass.
            CheckReference(report, "styles.json", path + ".nextStyle", style.Style.NextStyle, paragraphNames, "Absatzformat");
            // The cycle check starts from every style, so a ring is reported once for each style
            // whose chain reaches it.
            CheckCycle(report, "styles.json", path + ".basedOn", style.Name, paragraphBases, "Absatzformat");
        }
        for (var i = 0; i < styles.CharacterStyles.Count; i++)
        {
            var style = styles.CharacterStyles[i];
            var path = $"characterStyles[{i.ToString(CultureInfo.InvariantCulture)}]";
            CheckReference(report, "styles.json", path + ".basedOn", style.Style.BasedOn, charNames, "Zeichenformat");
            CheckCycle(report, "styles.json", path + ".basedOn", style.Name, charBases, "Zeichenformat");
        }
    }

    /// <summary>
    /// Checks names, sizes and items of every master page, then the basedOn references and rings
    /// between master pages.
    /// </summary>
    private static void ValidateMasters(KdocMastersPart masters, KdocValidationReport report, ObjectContext context)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < masters.MasterPages.Count; i++)
        {
            var master = masters.MasterPages[i];
            var masterPath = $"masterPages[{i.ToString(CultureInfo.InvariantCulture)}]";
            // Only non-empty, first-seen names enter names, and basedOn references are later
            // checked against that set alone.
            if (string.IsNullOrEmpty(master.Name)) report.Error("masters.json", masterPath + ".name", "Eine Musterseite braucht einen Namen.");
            else if (!names.Add(master.Name)) report.Error("masters.json", masterPath + ".name", $"Die Musterseite '{master.Name}' ist mehrfach definiert.");
            if (master.Size.WidthPoints <= 0 || master.Size.HeightPoints <= 0)
                report.Error("masters.json", masterPath + ".size", "Eine Musterseite braucht positive Breite und Hoehe.");
            // Der Name eines Musterelements ist sein Bezug: eine Kopie überschreibt die
            // Musterseite unter diesem Namen, das Weglassen blendet sie aus. Doppelt wäre
            // mehrdeutig — die Überschreibung bekäme zwei Bezüge.
            var itemNames = new HashSet<string>(StringComparer.Ordinal);
            for (var itemIndex = 0; itemIndex < master.Items.Count; itemIndex++)
            {
                var itemPath = $"{masterPath}.items[{itemIndex.ToString(CultureInfo.InvariantCulture)}]";
                var itemName = master.Items[itemIndex].Name;
                if (string.IsNullOrEmpty(itemName))
                    report.Error("masters.json", itemPath + ".name", "Ein Musterelement braucht einen Namen — er ist der Bezug fuer Ueberschreiben und Ausblenden.");
                else if (!itemNames.Add(itemName))
                    report.Error("masters.json", itemPath + ".name", $"Die Musterseite '{master.Name}' hat mehrere Elemente namens '{itemName}'. " +
                        "Ein doppelter Name waere ein mehrdeutiger Bezug.");
                // Master item objects are validated with the shared context, so their anchors and
                // frame names are registered before any page is checked.
                ValidateObject(report, "masters.json", itemPath, master.Items[itemIndex].Object, context, 1);
            }
        }

        var bases = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Unlike the first-wins TryAdd in ResolveMasterItemNames, the indexer here keeps the last
        // master page of a repeated name.
        foreach (var master in masters.MasterPages) bases[master.Name] = master.BasedOn;
        for (var i = 0; i < masters.MasterPages.Count; i++)
        {
            var master = masters.MasterPages[i];
            var path = $"masterPages[{i.ToString(CultureInfo.InvariantCulture)}].basedOn";
            CheckReference(report, "masters.json", path, master.BasedOn, names, "Musterseite");
            CheckCycle(report, "masters.json", path, master.Name, bases, "Musterseite");
        }
    }

    private static void ValidatePages(
        KdocDocumentPart document,
        KdocMastersPart masters,
        IReadOnlyList<KdocPage> pages,
        IReadOnlyList<string> pagePartNames,
        KdocValidationReport report,
        ObjectContext context)
    {
        // Built straight from the list, so every master page name counts here, including empty and
        // repeated ones.
        var masterNames = masters.MasterPages.Select(m => m.Name).ToHashSet(StringComparer.Ordinal);
        CheckReference(report, "document.json", "defaultMasterPage", document.DefaultMasterPage, masterNames, "Musterseite");

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            // When fewer part names than pages are passed, KdocFormat.PagePartName supplies one
            // for that index, so every report entry still names a part.
            var part = i < pagePartNames.Count ? pagePartNames[i] : KdocFormat.PagePartName(i);
            if (page.Size.WidthPoints <= 0 || page.Size.HeightPoints <= 0)
                report.Error(part, "size", "Eine Seite braucht positive Breite und Hoehe.");
            // A page without rotation passes. Otherwise the value must be divisible by 90: 270 and
            // -90 pass, 45 fails.
            if (page.Rotation is { } rot && rot % 90 != 0)
                report.Error(part, "rotation", $"Die Seitendrehung muss ein Vielfaches von 90 sein, ist aber {rot.ToString(CultureInfo.InvariantCulture)}.");
            // Die Musterseite der Seite: ihre eigene oder die des Dokuments. Auf sie zielen
            // die Ausblendungen und die Ueberschreibungen der Seite.
            CheckReference(report, part, "masterPage", page.MasterPage, masterNames, "Musterseite");
            for (var gi = 0; gi < page.Guides.Count; gi++)
            {
                var guidePath = "guides[" + gi.ToString(CultureInfo.InvariantCulture) + "]";
                var guide = page.Guides[gi];
                if (!Enum.IsDefined(guide.Orientation)) report.Error(part, guidePath + ".orientation", "Unbekannte Ausrichtung einer Hilfslinie.");
                if (!IsFinite(guide.Position)) report.Error(part, guidePath + ".position", "Die Lage einer Hilfslinie muss eine endliche Zahl sein.");
            }
            // The page's own master page takes precedence over the document default. Hiding and
            // overriding are measured against this effective master page.
            var effectiveMaster = page.MasterPage ?? document.DefaultMasterPage;
            // Die Namen, die die Musterseitenkette liefert; null, wenn sich die Kette nicht
            // auflösen lässt — dann bleibt die Prüfung der Namen aus.
            var masterItemNames = ResolveMasterItemNames(masters, effectiveMaster);
            for (var hi = 0; hi < page.HiddenMasterItems.Count; hi++)
            {
                var hiddenPath = "hiddenMasterItems[" + hi.ToString(CultureInfo.InvariantCulture) + "]";
                var hidden = page.HiddenMasterItems[hi];
                // There are three outcomes. No master page at all is an error. An unresolvable
                // chain (null names) skips the check. A resolved chain must contain the name.
                if (effectiveMaster is null)
                    report.Error(part, hiddenPath, $"'{hidden}' blendet ein Musterelement aus, aber diese Seite hat gar keine Musterseite.");
                else if (masterItemNames is not null && !masterItemNames.Contains(hidden))
                    report.Error(part, hiddenPath, $"Die Musterseite '{effectiveMaster}' hat kein Element namens '{hidden}'. " +
                        "Eine Ausblendung ins Leere bliebe still wirkungslos.");
            }
            for (var oi = 0; oi < page.MasterItemOverrides.Count; oi++)
            {
                var overridePath = "masterItemOverrides[" + oi.ToString(CultureInfo.InvariantCulture) + "]";
                var over = page.MasterItemOverrides[oi];
                // An override with an empty name is reported once and not compared with the master
                // items. Its object is still validated below, including its anchor and frame name.
                if (string.IsNullOrEmpty(over.Name)) report.Error(part, overridePath + ".name", "Eine Ueberschreibung braucht den Namen des Musterelements.");
                else if (effectiveMaster is null) report.Error(part, overridePath + ".name", $"'{over.Name}' ueberschreibt ein Musterelement, aber diese Seite hat gar keine Musterseite.");
                else if (masterItemNames is not null && !masterItemNames.Contains(over.Name)) report.Error(part, overridePath + ".name",
                    $"Die Musterseite '{effectiveMaster}' hat kein Element namens '{over.Name}'. Eine Ueberschreibung ins Leere bliebe still wirkungslos.");
                ValidateObject(report, part, overridePath, over.Object, context, 1);
            }
            for (var j = 0; j < page.Objects.Count; j++)
                ValidateObject(report, part, $"objects[{j.ToString(CultureInfo.InvariantCulture)}]", page.Objects[j], context, 1);
            // The overlays are checked last for each page and without the context.
            ValidatePageOverlays(page, part, report);
        }
        // Sprünge und Verkettungen erst, wenn alle Rahmen gesammelt sind, damit ein Ziel
        // oder ein Folger auf einer späteren Seite noch zählt.
        foreach (var target in context.LinkTargets)
            if (!context.Anchors.ContainsKey(target.Target))
                report.Error(target.Part, target.Path, $"Der Sprung zielt auf '{target.Target}', aber kein Rahmen dieses Dokuments traegt diesen Anker.");
        // Chains are resolved only after every frame name is known, so a frame may chain to a
        // frame on a later page, in a flow container or on a master page. Both this call and the
        // link-target loop above depend on ValidateMasters and ValidateFlowRegions having run
        // first.
        ValidateChains(report, context);
    }

    /// <summary>
    /// Without a context, reference collection and the resource-existence checks are skipped; the
    /// structural checks still run.
    /// </summary>
    private static void ValidateObject(KdocValidationReport report, string part, string path, KdocObject obj)
        => ValidateObject(report, part, path, obj, null, 1);

    private static void ValidateObject(KdocValidationReport report, string part, string path, KdocObject obj,
        ObjectContext? context, int depth, bool inGroup = false)
    {
        // Das Groessenverhalten gilt nur fuer Kinder einer Gruppe.
        if (!inGroup && !obj.GroupResize.IsDefault)
            report.Warning(part, path + ".groupResize", "Das Groessenverhalten wirkt nur bei einem Kind einer Gruppe; " +
                "hier bleibt es ohne Wirkung.");
        // Top-level objects start at depth 1 and each nesting level adds one, so 12 levels are
        // allowed. At depth 13 the object gets one error and none of its further checks or
        // children run, which also ends the recursion there.
        if (depth > 12) { report.Error(part, path, "Die Verschachtelung ist tiefer als " + Invariant(12) + " Ebenen."); return; }
        // Line shapes are exempt from this check, so a line may carry a negative width or height.
        // Every other object needs a non-negative size.
        if (!(obj.Kind == KdocObjectKind.Shape && obj.Shape == ShapeKind.Line) && (obj.Width < 0 || obj.Height < 0))
            report.Error(part, path, "Breite und Hoehe eines Rahmens duerfen nicht negativ sein.");

        // Eine Freiform braucht gültige Pfadbefehle, die mit einem 'M' beginnen.
        if (obj.Kind == KdocObjectKind.Shape && obj.Shape == ShapeKind.Path
            && !(obj.PathSegments is { Count: > 0 } segments && segments[0].Operation == ShapePathOperation.MoveTo))
            report.Error(part, path + ".path",
                "Eine Form 'Path' braucht 'path'-Abschnitte, und der erste ist ein 'M'.");

        if (obj.Opacity is < 0 or > 1)
            report.Error(part, path + ".opacity", "Die Deckkraft muss zwischen 0 und 1 liegen, ist aber " + obj.Opacity.ToString(CultureInfo.InvariantCulture) + ".");

        if (obj.IndexMarkers is { Count: > 0 } markers)
            for (var i = 0; i < markers.Count; i++)
                if (string.IsNullOrWhiteSpace(markers[i].Term))
                    report.Error(part, path + ".indexMarkers[" + Invariant(i) + "].term", "Eine Registermarke braucht einen nicht leeren Begriff ('term').");

        // A text frame needs text or runs, and runs, when given, must not be empty. A frame with
        // both passes.
        if (obj.Kind is KdocObjectKind.Text && obj.Text is null && obj.Runs is null)
            report.Error(part, path, "Ein Textrahmen braucht entweder 'text' oder 'runs'.");
        if (obj.Kind is KdocObjectKind.Text && obj.Runs is { Count: 0 })
            report.Error(part, path + ".runs", "'runs' darf nicht leer sein — dann gehoert 'text' hierhin.");
        // Anchors, link targets, frame names, chains, layers and Visio details are collected and
        // checked only when a context is present.
        if (context is not null)
            CollectObjectReferences(report, part, path, obj, context);
        ValidateAnchorAndWrap(report, part, path, obj);

        // Die mitfliessenden Objekte: hier Vorschub, Ober- und Unterlaenge, das
        // enthaltene Objekt wird selbst geprueft.
        if (obj.Runs is { } objRuns)
            for (var i = 0; i < objRuns.Count; i++)
            {
                var run = objRuns[i];
                // Only runs that carry an inline object are checked. Their metrics must be finite
                // and non-negative, and the object itself is validated one level deeper without
                // the group flag.
                if (run.InlineObject is not { } inlined) continue;
                var inlinePath = path + ".runs[" + Invariant(i) + "].inline";
                if (!double.IsFinite(run.InlineWidth) || run.InlineWidth < 0
                    || !double.IsFinite(run.InlineAscent) || run.InlineAscent < 0
                    || !double.IsFinite(run.InlineDescent) || run.InlineDescent < 0)
                    report.Error(part, inlinePath, "Vorschub, Ober- und Unterlaenge eines mitfliessenden Objekts " +
                        "muessen endlich und nicht negativ sein.");
                ValidateObject(report, part, inlinePath + ".object", inlined, context, depth + 1);
            }

        // Das Bild einer Fuellung ist eine Ressource wie das Bild eines Bildrahmens.
        if (obj.FillImage is { } imageFill)
            ValidateResourceReference(report, part, path + ".fillImage", imageFill.Source, context, "source", "Ein Bild als Fuellung", "resources/fill-0123456789abcdef.png");

        // Image frames check their own source. Every other kind is handed to
        // KdocObjektarten.ZuObjekt, and if that returns an object, its Pruefe receives a
        // KdocPruefKontext with the report, part, path and context. The fill image above is
        // checked for every kind.
        if (obj.Kind == KdocObjectKind.Image)
            ValidateResourceReference(report, part, path, obj.Source, context, "source", "Ein Bildrahmen", "resources/logo.png");
        else
            KdocObjektarten.ZuObjekt(obj)?.Pruefe(obj,
                new KdocPruefKontext(report, part, path, context));

        switch (obj.Kind)
        {
            // Table content goes through ValidateTable, which passes depth + 1 to cell objects.
            case KdocObjectKind.Table: ValidateTable(report, part, path, obj.Table, context, depth); break;
            case KdocObjectKind.Group:
                // A group without items counts as empty. Only group children receive inGroup true,
                // so only there does a groupResize escape the warning.
                var groupItems = obj.Items ?? new List<KdocObject>();
                for (var i = 0; i < groupItems.Count; i++) ValidateObject(report, part, $"{path}.items[{Invariant(i)}]", groupItems[i], context, depth + 1, true);
                break;
            case KdocObjectKind.List:
                var listDef = obj.List;
                // A missing list definition passes; only a negative marker width is reported.
                if (listDef is { MarkerWidth: < 0 }) report.Error(part, path + ".markerWidth", "Die Marker-Breite darf nicht negativ sein.");
                break;
            // Container-Rahmen: ihre Kinder werden eine Ebene tiefer geprueft.
            case KdocObjectKind.Box:
            case KdocObjectKind.Flex:
                // Box and Flex children are checked at depth + 1 without the group flag, so a
                // groupResize on them draws the warning.
                ValidateContainerChildren(report, part, path, obj.Items, context, depth);
                break;
            // Raster: mindestens eine Spaltenspur.
            case KdocObjectKind.Grid:
                // A missing grid definition counts as zero column tracks and is reported like an
                // empty one.
                if ((obj.Grid?.Columns.Count ?? 0) == 0)
                    report.Error(part, path + ".columns", "Ein Raster braucht mindestens eine Spaltenspur (grid-template-columns).");
                ValidateContainerChildren(report, part, path, obj.Items, context, depth);
                break;
            // DropCap: die Initiale braucht mindestens eine Zeile, ueber die sie ragt.
            case KdocObjectKind.DropCap:
                // A missing drop cap definition is treated as 3 lines and passes; only a count
                // below 1 is an error.
                if ((obj.DropCap?.LineCount ?? 3) < 1)
                    report.Error(part, path + ".lineCount", "Eine Initiale muss ueber mindestens eine Zeile reichen.");
                break;
        }
    }

    /// <summary>
    /// Checks the anchored placement and the wrap outline of one object; both are optional and
    /// skipped when absent.
    /// </summary>
    private static void ValidateAnchorAndWrap(KdocValidationReport report, string part, string path, KdocObject obj)
    {
        if (obj.AnchorPlacement is { } anchor)
        {
            var anchorPath = path + ".anchorPlacement";
            // All four enum values must be defined. One combined error covers any undefined one.
            if (!Enum.IsDefined(anchor.HorizontalReference) || !Enum.IsDefined(anchor.VerticalReference)
                || !Enum.IsDefined(anchor.HorizontalAlign) || !Enum.IsDefined(anchor.VerticalAlign))
                report.Error(part, anchorPath, "Unbekannter Bezug oder unbekannte Ausrichtung einer verankerten Lage.");
            // The percentages are optional; only values that are given must be finite.
            if (!IsFinite(anchor.HorizontalOffset) || !IsFinite(anchor.VerticalOffset)
                || (anchor.HorizontalPercent is { } hp && !IsFinite(hp)) || (anchor.VerticalPercent is { } vp && !IsFinite(vp)))
                report.Error(part, anchorPath, "Versatz und Prozentwert einer verankerten Lage muessen endliche Zahlen sein.");
            // Breite und Hoehe einer verankerten Lage: endlich und nicht negativ.
            if (!IsFinite(anchor.Width) || !IsFinite(anchor.Height) || anchor.Width < 0 || anchor.Height < 0)
                report.Error(part, anchorPath, "Breite und Hoehe einer verankerten Lage muessen endlich und nicht negativ sein.");
        }
        if (obj.WrapPolygon is { } polygonValues)
        {
            // At least three points as x,y pairs: 6 values pass, while 4 or 7 fail. The upper
            // bound compares the point count (half the values) with MaxGeometryValues, so up to
            // 200,000 numbers pass.
            if (polygonValues.Count % 2 != 0 || polygonValues.Count < 6)
                report.Error(part, path + ".wrapPolygon", "Ein Umfluss-Umriss braucht mindestens drei Punkte als Zahlenpaare (x0, y0, x1, y1, …).");
            else if (polygonValues.Count / 2 > MaxGeometryValues)
                report.Error(part, path + ".wrapPolygon", $"Ein Umfluss-Umriss traegt hoechstens {Invariant(MaxGeometryValues)} Punkte.");
        }
    }

    /// <summary>
    /// Exactly six ASCII hex digits in either case, with no leading '#'. For example, "ff00AA"
    /// passes, while "#ff00aa" and "fff" fail.
    /// </summary>
    public static bool IsHexColor(string value) => value.Length == 6 && value.All(char.IsAsciiHexDigit);

    private static void ValidateContainerChildren(KdocValidationReport report, string part, string path, List<KdocObject>? items, ObjectContext? context, int depth)
    {
        // A missing item list counts as empty, so a container without children passes.
        var children = items ?? new List<KdocObject>();
        for (var i = 0; i < children.Count; i++)
            ValidateObject(report, part, $"{path}.items[{Invariant(i)}]", children[i], context, depth + 1);
    }

    /// <summary>
    /// Prüft einen Ressourcenverweis: überhaupt angegeben, als Eintragsname gültig und,
    /// mit <paramref name="context"/>, im Dokument vorhanden.
    /// </summary>
    public static void ValidateResourceReference(KdocValidationReport report, string part,
        string path, string? source, ObjectContext? context, string field, string what, string example)
    {
        var fieldPath = path + "." + field;
        // The checks stop at the first failure, in the order missing, unsafe, absent. The example
        // text appears only in the message.
        if (string.IsNullOrEmpty(source))
        {
            report.Error(part, fieldPath, what + " braucht einen Ressourcenverweis (z. B. \"" + example + "\").");
            return;
        }
        if (!IsSafeEntryName(source))
        {
            report.Error(part, fieldPath, $"'{source}' ist kein zulaessiger Eintragsname: keine absoluten Pfade, kein '..', keine Rueckwaertsschraegstriche.");
            return;
        }
        // With no context the existence check is skipped, but the name has still passed the safety
        // check.
        if (context is not null && !context.Resources.Contains(source))
            report.Error(part, fieldPath, $"Das Dokument enthaelt keinen Eintrag '{source}'. Ein Verweis ins Leere ist der haeufigste Fehler einer maschinell erzeugten Datei.");
    }

    /// <summary>
    /// Sammelt Anker, Sprungziel, Rahmenname und Verkettung eines Rahmens und prüft
    /// seine Ebenen-Verweise und Visio-Angaben.
    /// </summary>
    private static void CollectObjectReferences(
        KdocValidationReport report, string part, string path, KdocObject obj, ObjectContext context)
    {
        var anchor = obj.Anchor;
        // A null or empty anchor is ignored. The first frame to claim an anchor keeps it, and each
        // later one gets an error naming the first holder's part and path.
        if (anchor is { Length: > 0 } && !context.Anchors.TryAdd(anchor, $"{part}: {path}"))
        {
            report.Error(part, path + ".anchor",
                $"Der Anker '{anchor}' ist bereits vergeben ({context.Anchors[anchor]}). Ein Sprungziel ist ein " +
                "einzelner Punkt; ein doppelter Name waere mehrdeutig.");
        }
        var linkTarget = obj.LinkTarget;
        // Link targets are only collected here. ValidatePages checks them against all anchors once
        // every object has been seen.
        if (linkTarget is { Length: > 0 })
            context.LinkTargets.Add((part, path + ".linkTarget", linkTarget));

        // Der Rahmenname ist Bezug einer Verkettung und muss im ganzen Dokument
        // eindeutig sein; leer ist keine Handhabe.
        string? name = obj.Name;
        // A null name means an unnamed frame. An empty string is an error and is not registered.
        if (name is not null)
        {
            if (name.Length == 0)
            {
                report.Error(part, path + ".frameName", "Ein Rahmenname darf nicht leer sein — ein leerer Name ist keine Handhabe.");
            }
            else if (!context.FrameNames.TryAdd(name, $"{part}: {path}"))
            {
                report.Error(part, path + ".frameName", $"Der Rahmenname '{name}' ist bereits vergeben ({context.FrameNames[name]}). Er ist der " +
                    "Bezug einer Verkettung; ein doppelter Name waere mehrdeutig.");
            }
        }
        // Die Verkettung wird gesammelt und erst geprueft, wenn alle Rahmennamen bekannt sind.
        string? linkNext = obj.LinkNext;
        // The chain also records this frame's own name, possibly null. ValidateChains uses it for
        // the self-link check and to build the map walked for rings.
        if (linkNext is not null)
        {
            if (linkNext.Length == 0)
                report.Error(part, path + ".linkNext", "Eine Verkettung braucht den Namen des Zielrahmens.");
            else
                context.Chains.Add((part, path + ".linkNext", obj.Name, linkNext));
        }

        // Each layer name must be non-empty and declared in document.json, checked against the set
        // built in Validate.
        for (var i = 0; i < obj.LayerNames.Count; i++)
        {
            var layerName = obj.LayerNames[i];
            var layerPath = path + ".layers[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            if (string.IsNullOrEmpty(layerName))
                report.Error(part, layerPath, "Ein Ebenenname darf nicht leer sein.");
            else if (!context.Layers.Contains(layerName))
                report.Error(part, layerPath, $"Die Ebene '{layerName}' gibt es im Dokument nicht (document.json, 'layers').");
        }
        // Visio details are checked here, so they are checked only for objects validated with a
        // context.
        ValidateVisio(report, part, path, obj.VisioInfo);
    }

    private static void ValidateVisio(KdocValidationReport report, string part, string path, KdocVisioInfo? info)
    {
        if (info is null) return;
        var visioPath = path + ".visio";
        // A negative geometry index is rejected. Shape data entries need names, connection points
        // need finite positions, and fields refer to a paragraph and a run by zero-based index.
        if (info.GeometryIndex < 0)
            report.Error(part, visioPath + ".geometryIndex", "Der Geometrie-Abschnitt darf nicht negativ sein.");
        for (var i = 0; i < info.ShapeData.Count; i++)
            if (string.IsNullOrEmpty(info.ShapeData[i].Name))
                report.Error(part, $"{visioPath}.shapeData[{i.ToString(CultureInfo.InvariantCulture)}].name", "Eine Shape-Eigenschaft braucht einen Namen - Formeln sprechen sie darueber an.");
        for (var i = 0; i < info.ConnectionPoints.Count; i++)
        {
            var cp = info.ConnectionPoints[i];
            if (!double.IsFinite(cp.Position.X) || !double.IsFinite(cp.Position.Y))
                report.Error(part, $"{visioPath}.connectionPoints[{i.ToString(CultureInfo.InvariantCulture)}]", "Ein Verbindungspunkt braucht eine endliche Stelle.");
        }
        for (var i = 0; i < info.Fields.Count; i++)
        {
            var field = info.Fields[i];
            if (field.Paragraph < 0 || field.Run < 0)
                report.Error(part, $"{visioPath}.fields[{i.ToString(CultureInfo.InvariantCulture)}]", "Ein Feld nennt einen Absatz und einen Lauf; beide zaehlen ab 0.");
        }
    }

    /// <summary>
    /// Checks column widths, row shapes, cell padding and cell objects, then edge line indices and
    /// merges against the grid size.
    /// </summary>
    private static void ValidateTable(
        KdocValidationReport report,
        string part,
        string path,
        KdocTable? table,
        KdocValidator.ObjectContext? context,
        int depth)
    {
        // A missing table or one without columns gets one error and nothing else, since the row,
        // edge line and merge checks all measure against the column count.
        if (table == null || table.Columns.Count == 0)
        {
            report.Error(part, path + ".columns", "Eine Tabelle braucht mindestens eine Spalte.");
            return;
        }
        for (var col = 0; col < table.Columns.Count; col++)
            if (table.Columns[col] <= 0)
                report.Error(part, path + ".columns[" + Invariant(col) + "]", "Eine Spaltenbreite muss groesser als 0 sein.");
        for (var row = 0; row < table.Rows.Count; row++)
        {
            List<KdocTableCell> rowCells = table.Rows[row];
            // A row with the wrong cell count is reported, but its cells are still validated.
            // Merges do not change the grid, so every row needs exactly one cell per column.
            if (rowCells.Count != table.Columns.Count)
                report.Error(part, path + ".rows[" + Invariant(row) + "]", $"Diese Zeile hat {Invariant(rowCells.Count)} Zellen, die Tabelle aber {Invariant(table.Columns.Count)} Spalten. Das Raster ist rechteckig — auch mit " + "verbundenen Zellen: ein Verbund veraendert nur, was gezeichnet wird, nicht das Raster.");
            for (var col = 0; col < rowCells.Count; col++)
            {
                var cellPath = $"{path}.rows[{Invariant(row)}][{Invariant(col)}]";
                KdocTableCell cell = rowCells[col];
                if (cell.Padding < 0)
                    report.Error(part, cellPath + ".padding", "Der Innenabstand darf nicht negativ sein.");
                // Cell objects go one level deeper, so content nested in tables counts toward the
                // 12-level limit.
                for (var i = 0; i < cell.Objects.Count; i++)
                    ValidateObject(report, part, $"{cellPath}.objects[{Invariant(i)}]", cell.Objects[i], context, depth + 1);
            }
        }
        // Row lines are indexed against the row count and column lines against the column count.
        ValidateEdgeLineIndices(report, part, path + ".rowBottomLines", table.RowBottomLines, table.Rows.Count,
            "Zeile");
        ValidateEdgeLineIndices(report, part, path + ".columnRightLines", table.ColumnRightLines,
            table.Columns.Count, "Spalte");
        ValidateMerges(report, part, path, table);
    }

    /// <summary>Ein Index auf eine Zeile oder Spalte, die es nicht gibt, ist ein Schreiberfehler.</summary>
    private static void ValidateEdgeLineIndices(
        KdocValidationReport report,
        string part,
        string path,
        List<KdocEdgeLine> lines,
        int count,
        string what)
    {
        var seen = new HashSet<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            var index = lines[i].Index;
            // Valid indices run from 0 to count - 1. For example, with 3 rows index 3 is out of
            // range, and a second line for index 1 is a duplicate. Out-of-range indices are never
            // added to seen.
            if (index < 0 || index >= count)
                report.Error(part, path + "[" + Invariant(i) + "]",
                    $"{what} {Invariant(index)} gibt es nicht — die Tabelle hat {Invariant(count)}. " +
                    "Eine Linienfestlegung ins Leere bliebe still wirkungslos.");
            else if (!seen.Add(index))
                report.Error(part, path + "[" + Invariant(i) + "]",
                    $"Fuer {what.ToLowerInvariant()} {Invariant(index)} ist schon eine Linie festgelegt. " +
                    "Die zweite Festlegung wuerde die erste still ersetzen.");
        }
    }

    /// <summary>
    /// Verbund-Rechtecke: im Raster, und keine zwei aus zwei Verbünden überlagern sich —
    /// bei einer überlagerten Zelle wäre unbestimmt, wessen Ausdehnung gemalt wird.
    /// </summary>
    private static void ValidateMerges(KdocValidationReport report, string part, string path, KdocTable table)
    {
        // occupied maps each covered cell to the index of the merge that claimed it first, so an
        // overlap error can name that merge.
        var occupied = new Dictionary<(int Row, int Col), int>();
        for (var i = 0; i < table.Merges.Count; i++)
        {
            KdocMerge merge = table.Merges[i];
            var mergePath = path + ".merges[" + Invariant(i) + "]";
            // A merge needs ordered corners inside the grid. One outside it gets an error and
            // claims no cells.
            if (merge.Row1 < 0 || merge.Col1 < 0 || merge.Row2 < merge.Row1 || merge.Col2 < merge.Col1
                || merge.Row2 >= table.Rows.Count || merge.Col2 >= table.Columns.Count)
            {
                report.Error(part, mergePath, $"Der Verbund ({Invariant(merge.Row1)},{Invariant(merge.Col1)})-" +
                    $"({Invariant(merge.Row2)},{Invariant(merge.Col2)}) liegt nicht vollstaendig im " +
                    $"{Invariant(table.Rows.Count)}x{Invariant(table.Columns.Count)}-Raster.");
                continue;
            }
            // Example: in a 2x2 table, merges (0,0)-(1,0) and (1,0)-(1,1) both cover cell (1,0),
            // so the second is reported against merges[0]. The method then returns, and merges
            // after the first overlap are not examined.
            for (var r = merge.Row1; r <= merge.Row2; r++)
                for (var c = merge.Col1; c <= merge.Col2; c++)
                    if (!occupied.TryAdd((r, c), i))
                    {
                        report.Error(part, mergePath, $"Dieser Verbund ueberlappt bei Zelle ({Invariant(r)},{Invariant(c)}) den " +
                            $"Verbund merges[{Invariant(occupied[(r, c)])}].");
                        return;
                    }
        }
    }

    /// <summary>
    /// Prüft einen Auswahl-Wert gegen die Auswahlwerte seines Feldes. Eine Vorauswahl ins
    /// Leere ließe das Feld leer aussehen, obwohl ein Wert dasteht.
    /// </summary>
    public static void CheckSelected(KdocValidationReport report, string part, string path, string? value, IReadOnlySet<string> choices)
    {
        // A missing value passes. The message lists at most 20 choices in ordinal order, which
        // keeps it short and stable from run to run.
        if (value is null) return;
        if (!choices.Contains(value))
            report.Error(part, path, $"'{value}' ist keiner der Auswahlwerte dieses Feldes. Eine Vorauswahl ins Leere " +
                "bliebe still wirkungslos — das Feld saehe leer aus, obwohl ein Wert dasteht." +
                (choices.Count == 0 ? " Es ist keiner definiert." : " Bekannt sind: " + string.Join(", ", choices.Order(StringComparer.Ordinal).Take(20)) + "."));
    }

    /// <summary>
    /// Prüft die Verkettungen eines Dokuments: das Ziel jeder Kette ist ein benannter
    /// Rahmen (<see cref="ObjectContext.FrameNames"/>), kein Rahmen ist mit sich selbst
    /// verkettet, Ketten sind streng <b>linear</b> — jeder Rahmen nimmt den Überlauf
    /// höchstens EINES anderen auf — und keine läuft im Kreis.
    /// </summary>
    private static void ValidateChains(KdocValidationReport report, ObjectContext context)
    {
        // Jedes Ziel darf nur von EINER Verkettung erreicht werden; sonst waere der
        // Ueberlauf nicht mehr eindeutig.
        var targetUser = new Dictionary<string, string>(StringComparer.Ordinal);
        // next maps a frame name to the frame it chains to. Only chains that pass every check and
        // come from a named frame are entered.
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var chain in context.Chains)
        {
            var target = chain.Next;
            // The checks are exclusive and ordered: unknown target, then self-link, then target
            // already taken. Only the first one that matches is reported for a chain.
            if (!context.FrameNames.ContainsKey(target))
            {
                var targetNames = context.FrameNames.Count == 0
                    ? "Es traegt kein Rahmen einen Namen."
                    : "Bekannt sind: " + string.Join(", ", context.FrameNames.Keys.Order(StringComparer.Ordinal).Take(20)) + ".";
                report.Error(chain.Part, chain.Path, $"Die Verkettung zeigt auf '{target}', aber kein Rahmen dieses Dokuments traegt diesen Namen. " + targetNames);
            }
            else if (chain.Name is not null && string.Equals(chain.Name, target, StringComparison.Ordinal))
            {
                report.Error(chain.Part, chain.Path, "Ein Rahmen kann nicht mit sich selbst verkettet werden.");
            }
            else if (!targetUser.TryAdd(target, $"{chain.Part}: {chain.Path}"))
            {
                report.Error(chain.Part, chain.Path, $"Auf '{target}' zeigt bereits eine andere Verkettung ({targetUser[target]}). Ketten sind streng " + "linear: ein Rahmen nimmt den Ueberlauf genau EINES anderen auf.");
            }
            else if (chain.Name is not null)
            {
                // A chain from an unnamed frame can still be valid, but no other chain can point
                // back to that frame by name, so it can never close a ring.
                next[chain.Name] = target;
            }
        }
        // Each name in next starts its own walk, in ordinal order for a stable report. A ring is
        // reported once from each frame on it and from frames leading into it: A to B and B to A
        // gives two errors, A → B → A and B → A → B.
        foreach (var start in next.Keys.Order(StringComparer.Ordinal))
            CheckCycle(report, "document.json", "linkNext", start, next, "Rahmenkett");
    }

    // --- kleine Helfer -------------------------------------------------------

    public static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null reference means not set and passes. For an unknown reference, the message lists at
    /// most 20 known names in ordinal order.
    /// </summary>
    private static void CheckReference(KdocValidationReport report, string part, string path, string? reference, IReadOnlySet<string> known, string what)
    {
        if (reference is null) return;
        if (!known.Contains(reference))
        {
            var names = known.Count == 0 ? "Es ist keines definiert." : "Bekannt sind: " + string.Join(", ", known.Order(StringComparer.Ordinal).Take(20)) + ".";
            report.Error(part, path, $"Verweist auf unbekannte(s) {what} '{reference}'. {names}");
        }
    }

    /// <summary>
    /// Folgt einer „basiert auf"-Kette von <paramref name="start"/> aus und meldet, wenn sie
    /// in einen Ring führt oder länger als <see cref="MaxChainLength"/> Glieder ist.
    /// </summary>
    private static void CheckCycle(
        KdocValidationReport report,
        string part,
        string path,
        string start,
        IReadOnlyDictionary<string, string?> bases,
        string what)
    {
        // chain keeps the order of the walk so that the ring can be printed from where it closes,
        // and seen detects the close.
        var chain = new List<string> { start };
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var current = start;
        for (var step = 0; step < MaxChainLength; step++)
        {
            // A name without an entry, or with a null parent, ends the walk without error. A base
            // that does not exist is reported by CheckReference instead.
            if (!bases.TryGetValue(current, out var parent) || parent is null) return;
            chain.Add(parent);
            if (!seen.Add(parent))
            {
                // Only the ring is printed, not the lead-in. For example, D based on A, A on B and
                // B on A gives the chain D, A, B, A, and the message shows A → B → A.
                var cycleStart = chain.IndexOf(parent);
                report.Error(part, path, $"Ringschluss in der „basiert auf“-Kette der {what}e: " + string.Join(" → ", chain.Skip(cycleStart)) + ".");
                return;
            }
            current = parent;
        }
        // After MaxChainLength steps that each reached a new name, the loop ends and the chain is
        // reported as too long.
        report.Error(part, path, $"Die „basiert auf“-Kette der {what} '{start}' ist laenger als {MaxChainLength.ToString(CultureInfo.InvariantCulture)} Glieder.");
    }

    /// <summary>
    /// Ein zulässiger Eintragsname: 1 bis 512 Zeichen, kein absoluter Pfad, kein
    /// Laufwerksbuchstabe, keine Rückwärtsschrägstriche, kein Nullzeichen und keine
    /// leeren, „." oder „.." Abschnitte.
    /// </summary>
    public static bool IsSafeEntryName(string name)
    {
        // For example, "fonts/a.ttf" passes, while "/a", "a\b", "C:a", "a//b", "a/" and "a/../b"
        // fail. The length limit counts UTF-16 characters.
        if (name.Length == 0 || name.Length > 512) return false;
        if (name.Contains('\\', StringComparison.Ordinal) || name.StartsWith('/') || name.Contains(':', StringComparison.Ordinal) || name.Contains('\0', StringComparison.Ordinal)) return false;
        // Splitting on '/' turns a doubled or trailing slash into an empty segment, which is
        // rejected just like "." and "..".
        foreach (var segment in name.Split('/'))
            if (segment is "" or "." or "..") return false;
        return true;
    }
}
