/*
 * Validates an already-read .kdoc package, meaning the document, styles, masters and page parts
 * plus the set of resource entry names, and records every finding in a KdocValidationReport
 * instead of throwing. Validate creates one ObjectContext and runs the part checks in a fixed
 * order. Each object reached from masters, flow regions, table cells, groups and pages goes
 * through the recursive Validate overload, which records anchors, link targets, frame names and
 * article links in that shared context. Link targets and article chains are resolved only after
 * every object has been seen, at the end of CheckDocumentReferences.
 */
namespace AlnoTo.Layout.Kdoc;

using System.Globalization;

/// <summary>The .kdoc validation rules: reference resolution, named-entry naming/limits/safety and coordinate plausibility.</summary>
public static class KdocValidator
{
    /// <summary>A safety limit (not a format version): the maximum number of columns in one flow region.</summary>
    private const int _MaxColumns = 64;

    /// <summary>A safety limit (not a format version) for composite dimensions.</summary>
    private const int _MaxCompositeDimension = 64;

    /// <summary>A safety limit (not a format version): the maximum number of elements in a point list and of vertices in a wrap polygon.</summary>
    private const int _MaxCollectionCount = 100000;

    /// <summary>Runs all checks on a read document and adds their findings to the report.</summary>
    public static void Validate(KdocDocumentPart document, KdocStylesPart styles, KdocMastersPart masters, IReadOnlyList<KdocPage> pages, IReadOnlyList<string> pagePartNames, IReadOnlySet<string> resourceEntries, KdocValidationReport report)
    {
        // Layer names come from the document part so that object layer references in every later
        // check can be tested against them; the other context collections start empty and fill
        // while objects are validated.
        ObjectContext context = new()
        {
            Resources = resourceEntries,
            Layers = new HashSet<string>(document.Layers.Select(l => l.Name), StringComparer.Ordinal)
        };
        CheckFormat(document, report);
        CheckStyles(styles, report);
        // Order matters: masters and flow regions must be validated before
        // CheckDocumentReferences, which resolves link targets and article successors against the
        // anchors and frame names collected so far. The order also decides which location a
        // duplicate-anchor or duplicate-frame-name error names as the first definition.
        CheckMasters(masters, report, context);
        CheckFlowRegions(document, report, context);
        CheckDocumentReferences(document, masters, pages, pagePartNames, report, context);
        // These last two checks only read the resource set, so they do not depend on the objects
        // seen earlier.
        CheckResources(document, report, context);
        CheckOriginalParts(document, report, context);
    }

    /// <summary>The original-part catalog must name safe, distinct parts and point at actual resource entries.</summary>
    private static void CheckOriginalParts(KdocDocumentPart document, KdocValidationReport report, ObjectContext context)
    {
        // An empty catalog needs no format, so nothing is checked.
        if (document.OriginalParts.Count == 0)
        {
            return;
        }

        // Without a format no resource name can be derived, so one error is reported and the
        // entries are not inspected.
        if (string.IsNullOrEmpty(document.OriginalPartsFormat))
        {
            report.Error(KdocFormat.DocumentPart, KdocValidationPath.DocumentOriginalParts, Strings.KdocOriginalPartsMissingFormat);
            return;
        }

        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int index = 0; index < document.OriginalParts.Count; index++)
        {
            string partName = document.OriginalParts[index];
            string path = "$.OriginalParts[" + index.ToString(CultureInfo.InvariantCulture) + "]";
            // The else-if chain gives each entry at most one error: an unsafe name is not also
            // tested for duplicates, and only a safe, first-seen name is looked up among the
            // resources.
            if (string.IsNullOrEmpty(partName) || !IsSafeEntryName(partName))
            {
                report.Error(KdocFormat.DocumentPart, path, Strings.KdocResourceUnsafe1Period1(partName));
            }
            else if (!seen.Add(partName))
            {
                report.Error(KdocFormat.DocumentPart, path, Strings.KdocOriginalPartDuplicate1Period1(partName));
            }
            else
            {
                // The resource entry expected for a part is derived from the catalog format and
                // the part name; that entry must be among the package's resource names.
                string resourceName = KdocFormat.OriginalPartResourceName(document.OriginalPartsFormat, partName);
                if (!context.Resources.Contains(resourceName))
                {
                    report.Error(KdocFormat.DocumentPart, path, Strings.KdocOriginalPartMissing2(partName, resourceName));
                }
            }
        }
    }

    /// <summary>Document.Ebook.EmbeddedFonts: each named font must point at an existing resource entry.</summary>
    private static void CheckResources(KdocDocumentPart document, KdocValidationReport report, ObjectContext context)
    {
        // Font names are compared ordinally, so names that differ only in case count as distinct.
        HashSet<string> fontNames = new(StringComparer.Ordinal);
        for (int index = 0; index < document.EmbeddedFonts.Count; index++)
        {
            KdocEmbeddedFont font = document.EmbeddedFonts[index];
            string path = "$.Ebook.EmbeddedFonts[" + index.ToString(CultureInfo.InvariantCulture) + "]";
            if (string.IsNullOrEmpty(font.Name))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.NameSuffix, Strings.KdocDataFontNameEmpty);
            }
            else if (!fontNames.Add(font.Name))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.NameSuffix, Strings.KdocDataFontNameDuplicate1(font.Name));
            }

            // The name and the source are checked independently, so one font can produce two
            // errors. An unsafe source is reported and not looked up.
            if (string.IsNullOrEmpty(font.Source) || !IsSafeEntryName(font.Source))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.FontSourceSuffix, Strings.KdocResourceUnsafe1Period1(font.Source));
            }
            else if (!context.Resources.Contains(font.Source))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.FontSourceSuffix, Strings.KdocResourceMissing2(font.Source, KdocFormat.FontResourceKind));
            }
        }
    }

    /// <summary>Document.Format: the version must be the reader's, the page list and the layer names must be safe, non-empty and distinct.</summary>
    private static void CheckFormat(KdocDocumentPart document, KdocValidationReport report)
    {
        // Only format version 1 is accepted. A lower and a higher version yield different
        // messages, and the higher one also appends an upgrade hint; for example 0 reports too old
        // and 2 reports too new.
        if (document.FormatVersion < 1)
        {
            report.Error(KdocFormat.DocumentPart, KdocValidationPath.DocumentFormatVersion, Strings.KdocFormatVersionTooOld1Of2(document.FormatVersion.ToString(CultureInfo.InvariantCulture), 1.ToString(CultureInfo.InvariantCulture)));
        }
        else if (document.FormatVersion > 1)
        {
            report.Error(KdocFormat.DocumentPart, KdocValidationPath.DocumentFormatVersion, Strings.KdocFormatVersionTooNew1Of2(document.FormatVersion.ToString(CultureInfo.InvariantCulture), 1.ToString(CultureInfo.InvariantCulture)) + Strings.KdocUpgradeHint);
        }

        // A document must have at least one page part or at least one flow region; either alone is
        // enough.
        if (document.Pages.Count == 0 && document.FlowRegions.Count == 0)
        {
            report.Error(KdocFormat.DocumentPart, KdocValidationPath.RootDocument, Strings.KdocNoPagesNoFlowRegions);
        }
        HashSet<string> partNames = new(StringComparer.Ordinal);
        for (int index = 0; index < document.Pages.Count; index++)
        {
            string partName = document.Pages[index];
            string path = KdocValidationPath.DocumentPages + index.ToString(CultureInfo.InvariantCulture) + "]";
            if (string.IsNullOrEmpty(partName))
            {
                report.Error(KdocFormat.DocumentPart, path, Strings.KdocDocumentPageEmpty);
            }
            else
            {
                // Safety and duplication are tested separately here rather than with else-if, so
                // the second occurrence of an unsafe name gets both the unsafe and the duplicate
                // error.
                if (!IsSafeEntryName(partName))
                {
                    report.Error(KdocFormat.DocumentPart, path, Strings.KdocResourceUnsafe1Period1(partName));
                }
                if (!partNames.Add(partName))
                {
                    report.Error(KdocFormat.DocumentPart, path, Strings.KdocDocumentPagePartDuplicate1Period1(partName));
                }
            }
        }
        // Layer names must be non-empty and distinct; the layer set built in Validate is what
        // object layer references are checked against.
        HashSet<string> layerNames = new(StringComparer.Ordinal);
        for (int index = 0; index < document.Layers.Count; index++)
        {
            string path = KdocValidationPath.DocumentLayers + index.ToString(CultureInfo.InvariantCulture) + "]";
            string? name = document.Layers[index].Name;
            if (string.IsNullOrEmpty(name))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.NameSuffix, Strings.KdocDocumentLayerNameEmpty);
            }
            else if (!layerNames.Add(name))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.NameSuffix, Strings.KdocLayerNameDuplicate1Period1(name));
            }
        }
    }

    /// <summary>Document.Region: each flow region needs a positive frame, finite coordinates, a valid column layout and a bounded number of objects, each of which is validated.</summary>
    private static void CheckFlowRegions(KdocDocumentPart document, KdocValidationReport report, ObjectContext context)
    {
        for (int index = 0; index < document.FlowRegions.Count; index++)
        {
            KdocFlowRegion region = document.FlowRegions[index];
            string path = KdocValidationPath.DocumentFlowRegions + index.ToString(CultureInfo.InvariantCulture) + "]";
            // Both frame dimensions must be strictly positive; zero counts as invalid.
            if (region.PageSize.WidthPoints <= 0 || region.PageSize.HeightPoints <= 0)
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.PageSizeSuffix, Strings.KdocFlowFrameInvalid);
            }
            // Finiteness rejects NaN and both infinities for position, size and spacing alike.
            if (!(IsFinite(region.X) && IsFinite(region.Y) && IsFinite(region.Width) && IsFinite(region.Height) && IsFinite(region.Spacing)))
            {
                report.Error(KdocFormat.DocumentPart, path, Strings.KdocFlowCoordinatesFinite);
            }
            // Column count, gutter and fill share one error at the column-count path: the count
            // must lie in 1..64, the gutter must be finite and not negative, and Fill must be a
            // defined enum value. For example ColumnCount 0 or 65 fails, as does a gutter of -1
            // with a valid count.
            if (region.ColumnCount is < 1 or > _MaxColumns || !IsFinite(region.Gutter) || region.Gutter < 0 || !Enum.IsDefined(region.Fill))
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.ColumnCountSuffix, Strings.KdocFlowLayoutInvalid1(Invariant(_MaxColumns)));
            }
            // InsertBeforePage is optional; an unset value does not match the negative pattern and
            // passes.
            if (region.InsertBeforePage is < 0)
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.InsertBeforePageSuffix, Strings.KdocFlowInsertIndexNegative);
            }
            // Page footnotes and mirroring on even pages are allowed only in single-column
            // regions, so each combination with two or more columns gives its own error.
            if (region.ColumnCount > 1 && region.PageFootnotes)
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.PageFootnotesSuffix, Strings.KdocFlowPageFootnotesRequireOneColumn);
            }
            if (region.ColumnCount > 1 && region.MirrorOnEvenPages)
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.MirrorSuffix, Strings.KdocFlowMirroringRequiresOneColumn);
            }
            // Exceeding 10000 objects is reported, but the loop below still validates every
            // object.
            if (region.Objects.Count > 10000)
            {
                report.Error(KdocFormat.DocumentPart, path + KdocValidationPath.ObjectsSuffix, Strings.KdocFlowObjectCount1(10000.ToString(CultureInfo.InvariantCulture)));
            }
            for (int objectIndex = 0; objectIndex < region.Objects.Count; objectIndex++)
            {
                // Region objects start at depth 1 and share the context, so their anchors and
                // frame names count document-wide.
                Validate(report, KdocFormat.DocumentPart, path + KdocValidationPath.ObjectElementSuffix(objectIndex), region.Objects[objectIndex], context, 1);
            }
        }
    }

    /// <summary>
    /// Shorthand for double.IsFinite: false for NaN and for positive or negative infinity.
    /// </summary>
    public static bool IsFinite(double value) => double.IsFinite(value);

    /// <summary>Annotations, redaction marks and signature fields: capped counts, finite rectangles, point lists in whole tuples and named signature fields.</summary>
    private static void CheckPage(KdocPage page, string part, KdocValidationReport report)
    {
        // Each collection is capped at 10000 entries; a count error does not stop the per-entry
        // checks that follow.
        CheckWholeData(page.Annotations.Count, KdocValidationPath.DataAnnotations, part, report);
        CheckWholeData(page.RedactionMarks.Count, KdocValidationPath.DataRedactionMarks, part, report);
        CheckWholeData(page.SignatureFields.Count, KdocValidationPath.DataSignatureFields, part, report);
        for (int index = 0; index < page.Annotations.Count; index++)
        {
            KdocAnnotation annotation = page.Annotations[index];
            string path = KdocValidationPath.DataAnnotations + index.ToString(CultureInfo.InvariantCulture) + "]";
            CheckFiniteRectangle(annotation.X0, annotation.Y0, annotation.X1, annotation.Y1, path, part, report);
            // Quad points must come in whole groups of eight values and vertices in pairs; each
            // list may hold at most 100000 values.
            CheckPointList(annotation.QuadPoints, 8, _MaxCollectionCount, path + KdocValidationPath.DataQuadPointsSuffix, part, report);
            CheckPointList(annotation.Vertices, 2, _MaxCollectionCount, path + KdocValidationPath.DataVerticesSuffix, part, report);
        }
        for (int index = 0; index < page.RedactionMarks.Count; index++)
        {
            KdocRedactionMark mark = page.RedactionMarks[index];
            CheckFiniteRectangle(mark.X0, mark.Y0, mark.X1, mark.Y1, KdocValidationPath.DataRedactionMarks + index.ToString(CultureInfo.InvariantCulture) + "]", part, report);
        }
        for (int index = 0; index < page.SignatureFields.Count; index++)
        {
            KdocSignatureField field = page.SignatureFields[index];
            string path = KdocValidationPath.DataSignatureFields + index.ToString(CultureInfo.InvariantCulture) + "]";
            CheckFiniteRectangle(field.X0, field.Y0, field.X1, field.Y1, path, part, report);
            // A signature field needs a non-empty field name in addition to a finite rectangle.
            if (string.IsNullOrEmpty(field.FieldName))
            {
                report.Error(part, path + KdocValidationPath.FieldNameSuffix, Strings.KdocSignatureFieldNameEmpty);
            }
        }
    }

    /// <summary>
    /// An absent list is accepted. A list over the limit reports only the limit error and returns,
    /// so its tuple size is not checked; otherwise the count must be a multiple of tupleSize. For
    /// example 10 quad values with tupleSize 8 leave a remainder of 2 and are reported with both
    /// numbers.
    /// </summary>
    private static void CheckPointList(IReadOnlyList<double>? values, int tupleSize, int maxElements, string path, string part, KdocValidationReport report)
    {
        if (values is null)
        {
            return;
        }
        if (values.Count > maxElements)
        {
            report.Error(part, path, Strings.KdocGeometryLimit1(maxElements.ToString(CultureInfo.InvariantCulture)));
            return;
        }
        if (values.Count % tupleSize != 0)
        {
            report.Error(part, path, Strings.KdocGeometryMultiple1Of2(tupleSize.ToString(CultureInfo.InvariantCulture), values.Count.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// The plural data name is used both as the reported path and inside the message.
    /// </summary>
    private static void CheckWholeData(int count, string pluralDataName, string part, KdocValidationReport report)
    {
        if (count > 10000)
        {
            report.Error(part, pluralDataName, Strings.KdocDataMaximum1(10000.ToString(CultureInfo.InvariantCulture), pluralDataName));
        }
    }

    /// <summary>
    /// Only finiteness is tested; the order of the corners and the rectangle's size are not.
    /// </summary>
    private static void CheckFiniteRectangle(double x0, double y0, double x1, double y1, string path, string part, KdocValidationReport report)
    {
        if (!IsFinite(x0) || !IsFinite(y0) || !IsFinite(x1) || !IsFinite(y1))
        {
            report.Error(part, path, Strings.KdocRectangleCoordinatesFinite);
        }
    }

    /// <summary>KDS.Root.Styles: style names are non-empty and distinct per kind; BasedOn/NextStyle name existing styles of the same kind; BasedOn chains do not cycle.</summary>
    private static void CheckStyles(KdocStylesPart styles, KdocValidationReport report)
    {
        // Paragraph and character styles have separate namespaces: the same name may appear once
        // in each.
        HashSet<string> paragraphNames = new(StringComparer.Ordinal);
        for (int index = 0; index < styles.ParagraphStyles.Count; index++)
        {
            string path = KdocValidationPath.StylesParagraph + index.ToString(CultureInfo.InvariantCulture) + "]";
            string? name = styles.ParagraphStyles[index].Name;
            if (string.IsNullOrEmpty(name))
            {
                report.Error(KdocFormat.StylesPart, path + KdocValidationPath.NameSuffix, Strings.KdocParagraphStyleNameEmpty);
            }
            else if (!paragraphNames.Add(name))
            {
                report.Error(KdocFormat.StylesPart, path + KdocValidationPath.NameSuffix, Strings.KdocParagraphStyleDuplicate1(name));
            }
        }
        HashSet<string> characterNames = new(StringComparer.Ordinal);
        for (int index = 0; index < styles.CharacterStyles.Count; index++)
        {
            string path = KdocValidationPath.StylesCharacter + index.ToString(CultureInfo.InvariantCulture) + "]";
            string? name = styles.CharacterStyles[index].Name;
            if (string.IsNullOrEmpty(name))
            {
                report.Error(KdocFormat.StylesPart, path + KdocValidationPath.NameSuffix, Strings.KdocCharacterStyleNameEmpty);
            }
            else if (!characterNames.Add(name))
            {
                report.Error(KdocFormat.StylesPart, path + KdocValidationPath.NameSuffix, Strings.KdocCharacterStyleDuplicate1(name));
            }
        }
        // The base maps are built with TryAdd, so when a name repeats, the first style with it
        // supplies the BasedOn used in cycle detection; the duplicate itself was already reported
        // above.
        Dictionary<string, string?> paragraphBases = new(StringComparer.Ordinal);
        foreach (KdocNamedParagraphStyle style in styles.ParagraphStyles)
        {
            paragraphBases.TryAdd(style.Name, style.Style.BasedOn);
        }
        Dictionary<string, string?> characterBases = new(StringComparer.Ordinal);
        foreach (KdocNamedCharacterStyle style in styles.CharacterStyles)
        {
            characterBases.TryAdd(style.Name, style.Style.BasedOn);
        }
        for (int index = 0; index < styles.ParagraphStyles.Count; index++)
        {
            KdocNamedParagraphStyle style = styles.ParagraphStyles[index];
            string path = KdocValidationPath.StylesParagraph + index.ToString(CultureInfo.InvariantCulture) + "]";
            // BasedOn and NextStyle must name a paragraph style, and only paragraph styles are
            // checked for NextStyle. An unset reference is skipped by CheckReference.
            CheckReference(report, KdocFormat.StylesPart, path + KdocValidationPath.BasedOnSuffix, style.Style.BasedOn, paragraphNames, Strings.KdocStyleKindParagraph);
            CheckReference(report, KdocFormat.StylesPart, path + KdocValidationPath.NextStyleSuffix, style.Style.NextStyle, paragraphNames, Strings.KdocStyleKindParagraph);
            // Cycle detection starts from every style, so a cycle is reported once for each style
            // on it and for each style whose chain leads into it. For example A based on B and B
            // based on A gives one error at A and one at B.
            CheckCycle(report, KdocFormat.StylesPart, path + KdocValidationPath.BasedOnSuffix, style.Name, paragraphBases, Strings.KdocStyleKindParagraph);
        }
        for (int index = 0; index < styles.CharacterStyles.Count; index++)
        {
            KdocNamedCharacterStyle style = styles.CharacterStyles[index];
            string path = KdocValidationPath.StylesCharacter + index.ToString(CultureInfo.InvariantCulture) + "]";
            CheckReference(report, KdocFormat.StylesPart, path + KdocValidationPath.BasedOnSuffix, style.Style.BasedOn, characterNames, Strings.KdocStyleKindCharacter);
            CheckCycle(report, KdocFormat.StylesPart, path + KdocValidationPath.BasedOnSuffix, style.Name, characterBases, Strings.KdocStyleKindCharacter);
        }
    }

    /// <summary>KDS.Root.Masters: master names are non-empty and distinct, a master page has a positive size, the item names of a master are non-empty and distinct, a master's BasedOn names an existing master and its chain does not cycle.</summary>
    private static void CheckMasters(KdocMastersPart masters, KdocValidationReport report, ObjectContext objectContext)
    {
        HashSet<string> masterNames = new(StringComparer.Ordinal);
        for (int index = 0; index < masters.MasterPages.Count; index++)
        {
            KdocMasterPage master = masters.MasterPages[index];
            string path = KdocValidationPath.MastersMaster + index.ToString(CultureInfo.InvariantCulture) + "]";
            if (string.IsNullOrEmpty(master.Name))
            {
                report.Error(KdocFormat.MastersPart, path + KdocValidationPath.NameSuffix, Strings.KdocMasterKindNameEmpty);
            }
            else if (!masterNames.Add(master.Name))
            {
                report.Error(KdocFormat.MastersPart, path + KdocValidationPath.NameSuffix, Strings.KdocMasterNameDuplicate1(master.Name));
            }
            if (master.Size.WidthPoints <= 0 || master.Size.HeightPoints <= 0)
            {
                report.Error(KdocFormat.MastersPart, path + KdocValidationPath.PageSizeSuffix, Strings.KdocMasterPageSizeInvalid);
            }
            // Item names are only unique within one master; two masters may each have an item of
            // the same name.
            HashSet<string> itemNames = new(StringComparer.Ordinal);
            for (int itemIndex = 0; itemIndex < master.Items.Count; itemIndex++)
            {
                string itemPath = path + KdocValidationPath.ItemPath(itemIndex);
                string? itemName = master.Items[itemIndex].Name;
                if (string.IsNullOrEmpty(itemName))
                {
                    report.Error(KdocFormat.MastersPart, itemPath + KdocValidationPath.NameSuffix, Strings.KdocMasterItemNameEmpty);
                }
                else if (!itemNames.Add(itemName))
                {
                    report.Error(KdocFormat.MastersPart, itemPath + KdocValidationPath.NameSuffix, Strings.KdocMasterItemNameDuplicate2(master.Name, itemName) + Strings.KdocGroupFormFieldNamesAreCaseSensitive);
                }
                // Master items are validated with the shared context at depth 1, so their anchors,
                // frame names and article links take part in the document-wide checks.
                Validate(report, KdocFormat.MastersPart, itemPath, master.Items[itemIndex].Object, objectContext, 1);
            }
        }
        // The indexer is used here, so a later master with a repeated name replaces the earlier
        // entry's BasedOn in the map.
        Dictionary<string, string?> masterBases = new(StringComparer.Ordinal);
        foreach (KdocMasterPage master in masters.MasterPages)
        {
            masterBases[master.Name] = master.BasedOn;
        }
        for (int index = 0; index < masters.MasterPages.Count; index++)
        {
            KdocMasterPage master = masters.MasterPages[index];
            // Both the unresolved reference and the cycle are reported at the master's BasedOn
            // path.
            string path = KdocValidationPath.MastersMaster + index.ToString(CultureInfo.InvariantCulture) + KdocValidationPath.BasedIdentifierSuffix;
            CheckReference(report, KdocFormat.MastersPart, path, master.BasedOn, masterNames, Strings.KdocStyleKindMaster);
            CheckCycle(report, KdocFormat.MastersPart, path, master.Name, masterBases, Strings.KdocStyleKindMaster);
        }
    }

    /// <summary>Page checks and references resolved across parts: DefaultMasterPage, Page.MasterPage, page size, rotation, guides, HiddenMasterItems, MasterItemOverrides, page objects, link targets and article chains.</summary>
    private static void CheckDocumentReferences(KdocDocumentPart document, KdocMastersPart masters, IReadOnlyList<KdocPage> pages, IReadOnlyList<string> pagePartNames, KdocValidationReport report, ObjectContext objectContext)
    {
        // This set decides whether DefaultMasterPage and each page's MasterPage resolve.
        HashSet<string> masterNames = masters.MasterPages.Select(mp => mp.Name).ToHashSet(StringComparer.Ordinal);
        CheckReference(report, KdocFormat.DocumentPart, KdocValidationPath.YourDocumentDefaultMasterPage, document.DefaultMasterPage, masterNames, Strings.KdocStyleKindMaster);
        for (int index = 0; index < pages.Count; index++)
        {
            KdocPage page = pages[index];
            // When fewer part names than pages are given, findings for the extra pages use the
            // part name KdocFormat.PagePartName builds for that index.
            string part = index < pagePartNames.Count ? pagePartNames[index] : KdocFormat.PagePartName(index);
            if (page.Size.WidthPoints <= 0 || page.Size.HeightPoints <= 0)
            {
                report.Error(part, KdocValidationPath.YourPagePath, Strings.KdocPageSizeInvalid);
            }
            // An unset rotation passes; a set one must be a multiple of 90 degrees. For example
            // 270 and -90 pass, 45 is reported.
            if (page.Rotation is { } rotation && rotation % 90 != 0)
            {
                report.Error(part, KdocValidationPath.PageRotationPath, Strings.KdocPageRotationRightAngle1(rotation.ToString(CultureInfo.InvariantCulture)));
            }
            CheckReference(report, part, KdocValidationPath.MasterPagePath, page.MasterPage, masterNames, Strings.KdocStyleKindMaster);
            for (int guideIndex = 0; guideIndex < page.Guides.Count; guideIndex++)
            {
                KdocGuide guide = page.Guides[guideIndex];
                string guidePath = KdocValidationPath.PageGuides + guideIndex.ToString(CultureInfo.InvariantCulture) + "]";
                if (!Enum.IsDefined(guide.Orientation))
                {
                    report.Error(part, guidePath + KdocValidationPath.OrientationSuffix, Strings.KdocGuideOrientationUnknown);
                }
                if (!IsFinite(guide.Position))
                {
                    report.Error(part, guidePath + KdocValidationPath.PositionSuffix, Strings.KdocGuideCoordinateFinite);
                }
            }
            // A page without its own master uses the document default; when both are unset, hidden
            // items and overrides have no master to refer to.
            string? resolvedMaster = page.MasterPage ?? document.DefaultMasterPage;
            // The effective item set is null when no master resolves or its BasedOn chain is
            // broken; then the name lookups below are skipped, since the unknown master or the
            // cycle is reported by the reference and master checks.
            HashSet<string>? effectiveItems = GetEffectiveMasterItemNames(masters, resolvedMaster);
            for (int hiddenIndex = 0; hiddenIndex < page.HiddenMasterItems.Count; hiddenIndex++)
            {
                string? hiddenName = page.HiddenMasterItems[hiddenIndex];
                string hiddenPath = KdocValidationPath.PageHiddenMasterItems + hiddenIndex.ToString(CultureInfo.InvariantCulture) + "]";
                // Without a master every hidden name is reported and the lookup is skipped.
                if (resolvedMaster is null)
                {
                    report.Error(part, hiddenPath, Strings.KdocHiddenMasterItemNoMaster1(hiddenName));
                    continue;
                }
                if (effectiveItems is not null && !effectiveItems.Contains(hiddenName))
                {
                    report.Error(part, hiddenPath, Strings.KdocMasterItemNameDuplicate2(resolvedMaster, hiddenName) + Strings.KdocHiddenMasterItemNotFound);
                }
            }
            for (int overrideIndex = 0; overrideIndex < page.MasterItemOverrides.Count; overrideIndex++)
            {
                KdocMasterItem masterItem = page.MasterItemOverrides[overrideIndex];
                string overridePath = KdocValidationPath.PageMasterItemOverrides + overrideIndex.ToString(CultureInfo.InvariantCulture) + "]";
                // Each override gets at most one name error, but its object is validated in every
                // case.
                if (string.IsNullOrEmpty(masterItem.Name))
                {
                    report.Error(part, overridePath + KdocValidationPath.NameSuffix, Strings.KdocMasterItemNameEmpty);
                }
                else if (resolvedMaster is null)
                {
                    report.Error(part, overridePath + KdocValidationPath.NameSuffix, Strings.KdocOverrideNoMaster1(masterItem.Name));
                }
                else if (effectiveItems is not null && !effectiveItems.Contains(masterItem.Name))
                {
                    report.Error(part, overridePath + KdocValidationPath.NameSuffix, Strings.KdocMasterItemNameDuplicate2(resolvedMaster, masterItem.Name) + Strings.KdocMasterOverrideNotFound);
                }
                Validate(report, part, overridePath, masterItem.Object, objectContext, 1);
            }
            // Page objects share the context at depth 1, like master items and flow-region
            // objects.
            for (int objectIndex = 0; objectIndex < page.Objects.Count; objectIndex++)
            {
                Validate(report, part, KdocValidationPath.PageObjects + objectIndex.ToString(CultureInfo.InvariantCulture) + "]", page.Objects[objectIndex], objectContext, 1);
            }
            CheckPage(page, part, report);
        }
        // Link targets are resolved only now, after masters, flow regions and all pages have
        // registered their anchors, so a link may point to an anchor defined later in the
        // document.
        foreach ((string Part, string Path, string Target) in objectContext.LinkTargets)
        {
            if (!objectContext.Anchors.ContainsKey(Target))
            {
                report.Error(Part, Path, Strings.KdocLinkTargetMissing1(Target));
            }
        }
        // Article chains are checked last for the same reason: every frame name must be known
        // first.
        CheckChains(report, objectContext);
    }

    /// <summary>Checks one object and, recursively, its children: group resize, nesting depth, size, path start, opacity, index terms, text content, references, anchoring, inline objects, resources and kind-specific data.</summary>
    private static void Validate(KdocValidationReport report, string part, string path, KdocObject obj, ObjectContext? context, int depth, bool allowEmpty = false)
    {
        // Non-default GroupResize data is warned about unless the object was reached as a direct
        // child of a group, which passes allowEmpty. The warning comes before the depth check, so
        // even an over-deep object gets it.
        if (!allowEmpty && !obj.GroupResize.IsDefault)
        {
            report.Warning(part, path + KdocValidationPath.GroupResizeSuffix, Strings.KdocComponentDataInGroup);
        }
        // Top-level objects start at depth 1 and each nesting level adds one, so the thirteenth
        // level is reported and nothing inside it is checked further.
        if (depth > 12)
        {
            report.Error(part, path, Strings.KdocNestingTooDeep1(Invariant(12)));
            return;
        }
        // Line shapes are exempt from the size rule; every other object needs a width and height
        // that are not negative.
        if (!(obj.Kind == KdocObjectKind.Shape && obj.Shape == ShapeKind.Line) && (obj.Width < 0 || obj.Height < 0))
        {
            report.Error(part, path, Strings.KdocShapeInvalidSize);
        }
        // A path shape needs at least one segment and its first segment must be MoveTo; an absent
        // or empty segment list fails too.
        if (obj.Kind == KdocObjectKind.Shape && obj.Shape == ShapeKind.Path && !(obj.PathSegments is { Count: > 0 } segments && segments[0].Operation == ShapePathOperation.MoveTo))
        {
            report.Error(part, path + KdocValidationPath.PathSuffix, Strings.KdocPathStartsWithMoveTo);
        }
        // Opacity runs from 0 to 1 inclusive.
        if (obj.Opacity is < 0 or > 1)
        {
            report.Error(part, path + KdocValidationPath.OpacitySuffix, Strings.KdocObjectOpacityRange1(obj.Opacity.ToString(CultureInfo.InvariantCulture)));
        }
        if (obj.IndexMarkers is { Count: > 0 } markers)
        {
            for (int markerIndex = 0; markerIndex < markers.Count; markerIndex++)
            {
                // A term that is empty or only whitespace is rejected.
                if (string.IsNullOrWhiteSpace(markers[markerIndex].Term))
                {
                    report.Error(part, path + KdocValidationPath.IndexMarkersSuffix + Invariant(markerIndex) + KdocValidationPath.TermSuffix, Strings.KdocIndexTermEmpty);
                }
            }
        }
        // A text object needs Text or Runs. An empty Runs list is a separate error: Text null with
        // Runs empty yields only the runs-empty error, because Runs is not null.
        if (obj.Kind == KdocObjectKind.Text && obj.Text is null && obj.Runs is null)
        {
            report.Error(part, path, Strings.KdocTextObjectContent);
        }
        if (obj.Kind == KdocObjectKind.Text && obj.Runs is { Count: 0 })
        {
            report.Error(part, path + KdocValidationPath.RunsSuffix, Strings.KdocRunsEmpty);
        }
        // Without a context, anchor, link, frame-name and layer registration is skipped, and
        // resource references are checked only for being set and safe.
        if (context is not null)
        {
            CheckStructure(report, part, path, obj, context);
        }
        CheckAnchorGeometry(report, part, path, obj);
        if (obj.Runs is { } inlineRuns)
        {
            for (int runIndex = 0; runIndex < inlineRuns.Count; runIndex++)
            {
                KdocRun inlineRun = inlineRuns[runIndex];
                // Only runs carrying an inline object are checked; other runs are skipped.
                if (inlineRun.InlineObject is not { } anchoredObject)
                {
                    continue;
                }
                string anchorPath = path + KdocValidationPath.RunsPath + Invariant(runIndex) + KdocValidationPath.InlineObjectElement;
                // The inline width, ascent and descent must each be finite and not negative; the
                // inline object itself is then validated one level deeper.
                if (!double.IsFinite(inlineRun.InlineWidth) || inlineRun.InlineWidth < 0 ||
                    !double.IsFinite(inlineRun.InlineAscent) || inlineRun.InlineAscent < 0 ||
                    !double.IsFinite(inlineRun.InlineDescent) || inlineRun.InlineDescent < 0)
                {
                    report.Error(part, anchorPath, Strings.KdocInlineObjectSizeInvalid);
                }
                Validate(report, part, anchorPath + KdocValidationPath.ObjectSuffix, anchoredObject, context, depth + 1);
            }
        }
        if (obj.FillImage is { } fillImage)
        {
            // The literal passed last is only a sample file name inserted into the message for a
            // missing source.
            ValidateResourceReference(report, part, path + KdocValidationPath.FillImageSourceSuffix, fillImage.Source, context, KdocValidationPath.DataSource, Strings.KdocResourceImageFill, "KAT-2.JPG");
        }
        // Image objects get the source check. For other kinds, KdocObjektarten.ZuObjekt may supply
        // a kind-specific checker, which receives the report, part, path and context.
        if (obj.Kind == KdocObjectKind.Image)
        {
            ValidateResourceReference(report, part, path, obj.Source, context, KdocValidationPath.DataSource, Strings.KdocResourceImageObject, "KOM-2.JPG");
        }
        else if (KdocObjektarten.ZuObjekt(obj) is { } datenPruefer)
        {
            datenPruefer.Pruefe(obj, new KdocPruefKontext(report, part, path, context));
        }
        switch (obj.Kind)
        {
            // CheckTable validates cell objects one level deeper than the table.
            case KdocObjectKind.Table:
                CheckTable(report, part, path, obj.Table, context, depth);
                break;
            case KdocObjectKind.Group:
                // Group children are validated with allowEmpty, which suppresses the group-resize
                // warning for them; a null item list counts as empty.
                List<KdocObject> children = obj.Items ?? [];
                for (int index = 0; index < children.Count; index++)
                {
                    Validate(report, part, path + KdocValidationPath.ItemPath(index), children[index], context, depth + 1, allowEmpty: true);
                }
                break;
            case KdocObjectKind.List:
                if (obj.List is { MarkerWidth: < 0 })
                {
                    report.Error(part, path + KdocValidationPath.MarkerWidthSuffix, Strings.KdocListMarkerWidthNegative);
                }
                break;
            case KdocObjectKind.Box:
            case KdocObjectKind.Flex:
                CheckItems(report, part, path, obj.Items, context, depth);
                break;
            case KdocObjectKind.Grid:
                // A missing grid descriptor leaves the count null, which also matches "not > 0",
                // so a grid without a descriptor is reported like one with no columns.
                if (obj.Grid?.Columns.Count is not > 0)
                {
                    report.Error(part, path + KdocValidationPath.ColumnCountSuffix, Strings.KdocGridColumnsEmpty);
                }
                CheckItems(report, part, path, obj.Items, context, depth);
                break;
            case KdocObjectKind.DropCap:
                // A missing drop-cap descriptor makes this comparison false, so only a present
                // descriptor with a line count below 1 is reported.
                if (obj.DropCap?.LineCount < 1)
                {
                    report.Error(part, path + KdocValidationPath.LineCountSuffix, Strings.KdocDropCapLineCountInvalid);
                }
                break;
        }
    }

    /// <summary>Anchor placement: known references and alignments, finite offsets and percentages, a finite non-negative size; a wrap polygon is an even list of at least three points within the limit.</summary>
    private static void CheckAnchorGeometry(KdocValidationReport report, string part, string path, KdocObject obj)
    {
        KdocAnchor? anchor = obj.AnchorPlacement;
        if (anchor is not null)
        {
            string anchorPath = path + KdocValidationPath.AnchorSuffix;
            // All four enum fields must be defined values; one error covers any of them.
            if (!Enum.IsDefined(anchor.HorizontalReference) || !Enum.IsDefined(anchor.VerticalReference) || !Enum.IsDefined(anchor.HorizontalAlign) || !Enum.IsDefined(anchor.VerticalAlign))
            {
                report.Error(part, anchorPath, Strings.KdocAnchorReferenceAlignmentUnknown);
            }
            // Offsets must always be finite; the percentages are optional and checked only when
            // set.
            if (!IsFinite(anchor.HorizontalOffset) || !IsFinite(anchor.VerticalOffset)
                || anchor.HorizontalPercent is { } hp && !IsFinite(hp)
                || anchor.VerticalPercent is { } vp && !IsFinite(vp))
            {
                report.Error(part, anchorPath, Strings.KdocAnchorCoordinatesFinite);
            }
            if (!IsFinite(anchor.Width) || !IsFinite(anchor.Height) || anchor.Width < 0 || anchor.Height < 0)
            {
                report.Error(part, anchorPath, Strings.KdocAnchorSizeInvalid);
            }
        }
        if (obj.WrapPolygon is { } wrap)
        {
            // The wrap polygon is a flat x,y list: the count must be even and at least 6, that is
            // three points. For example 7 values or 4 values fail. The limit counts points, so up
            // to 200000 values pass.
            if (wrap.Count % 2 != 0 || wrap.Count < 6)
            {
                report.Error(part, path + KdocValidationPath.WrapPolygonSuffix, Strings.KdocWrapPolygonInvalid);
            }
            else if (wrap.Count / 2 > _MaxCollectionCount)
            {
                report.Error(part, path + KdocValidationPath.WrapPolygonSuffix, Strings.KdocWrapPolygonLimit1(Invariant(_MaxCollectionCount)));
            }
        }
    }

    /// <summary>True for a six-digit hexadecimal colour without prefix.</summary>
    public static bool IsHexColor(string value) => value.Length == 6 && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// A null item list counts as empty; each item is validated one level deeper with the
    /// group-resize warning active.
    /// </summary>
    private static void CheckItems(KdocValidationReport report, string part, string path, List<KdocObject>? items, ObjectContext? context, int depth)
    {
        List<KdocObject> children = items ?? [];
        for (int index = 0; index < children.Count; index++)
        {
            Validate(report, part, path + KdocValidationPath.ItemPath(index), children[index], context, depth + 1);
        }
    }

    /// <summary>A resource reference must be set, be a safe entry name and, with a context, name an existing package entry.</summary>
    public static void ValidateResourceReference(KdocValidationReport report, string part, string path, string? source, ObjectContext? context, string field, string what, string example)
    {
        // The finding is reported on the named field below the object's path.
        string sourcePath = path + KdocValidationPath.FieldSeparatorPath + field;
        // The checks stop at the first failure, in this order: unset, unsafe, then absent from the
        // package. For example an empty source gives only the unset message. Existence is checked
        // only when a context supplies the resource set.
        if (string.IsNullOrEmpty(source))
        {
            report.Error(part, sourcePath, what + Strings.KdocResourceMaySet1 + example + Strings.ExceptionDot);
        }
        else if (!IsSafeEntryName(source))
        {
            report.Error(part, sourcePath, Strings.KdocResourceUnsafe1Period1(source));
        }
        else if (context is not null && !context.Resources.Contains(source))
        {
            report.Error(part, sourcePath, Strings.KdocResourceReferenceNotFound1(source));
        }
    }

    /// <summary>Anchors, link targets, frame names, article successors and layer names of one object; the cross-object checks follow once all objects are seen.</summary>
    private static void CheckStructure(KdocValidationReport report, string part, string path, KdocObject obj, ObjectContext context)
    {
        // The first object to use an anchor name records its location as part plus path; a later
        // object with the same name is reported with that first location. An empty anchor is
        // ignored rather than reported.
        string? anchor = obj.Anchor;
        if (anchor is { Length: > 0 } && !context.Anchors.TryAdd(anchor, part + KdocValidationPath.YourOf + path))
        {
            report.Error(part, path + KdocValidationPath.AnchorSuffix, Strings.KdocAnchorDuplicate2(anchor, context.Anchors[anchor]) + Strings.KdocAnchorNamesMustBeUnique);
        }
        string? target = obj.LinkTarget;
        // Link targets are only collected here; they are resolved against all anchors at the end
        // of CheckDocumentReferences.
        if (target is { Length: > 0 })
        {
            context.LinkTargets.Add((part, path + KdocValidationPath.LinkTargetSuffix, target));
        }
        string? name = obj.Name;
        // An unset Name is fine, but a set empty Name is an error; set names must be unique across
        // the whole document, master items included.
        if (name is not null)
        {
            if (name.Length == 0)
            {
                report.Error(part, path + KdocValidationPath.NameSuffix, Strings.KdocFrameNameEmpty);
            }
            else if (!context.FrameNames.TryAdd(name, part + KdocValidationPath.YourOf + path))
            {
                report.Error(part, path + KdocValidationPath.NameSuffix, Strings.KdocFrameNameDuplicate2(name, context.FrameNames[name]) + Strings.KdocFrameNamesMustBeUnique);
            }
        }
        string? next = obj.LinkNext;
        // A non-empty LinkNext is recorded together with the object's Name, which may be null, for
        // CheckChains; it cannot be resolved yet because its target frame may appear later.
        if (next is not null)
        {
            if (next.Length == 0)
            {
                report.Error(part, path + KdocValidationPath.LinkNextSuffix, Strings.KdocLinkNextEmpty);
            }
            else
            {
                context.Chains.Add((part, path + KdocValidationPath.LinkNextSuffix, obj.Name, next));
            }
        }
        // Each layer name must be non-empty and be declared among the document's layers.
        for (int index = 0; index < obj.LayerNames.Count; index++)
        {
            string? layer = obj.LayerNames[index];
            string layerPath = path + KdocValidationPath.LayerNames + index.ToString(CultureInfo.InvariantCulture) + "]";
            if (string.IsNullOrEmpty(layer))
            {
                report.Error(part, layerPath, Strings.KdocLayerNameEmpty);
            }
            else if (!context.Layers.Contains(layer))
            {
                report.Error(part, layerPath, Strings.KdocLayerNameMissing1(layer));
            }
        }
        CheckVisioInfo(report, part, path, obj.VisioInfo);
    }

    /// <summary>Visio.Info: the geometry index is not negative, shape data records have a name, connection-point coordinates are finite and field positions are not negative.</summary>
    private static void CheckVisioInfo(KdocValidationReport report, string part, string path, KdocVisioInfo? info)
    {
        // Objects without Visio information need no checks.
        if (info is null)
        {
            return;
        }
        string infoPath = path + KdocValidationPath.VisioInfoSuffix;
        // Each Visio rule is independent, so one info block can produce several errors.
        if (info.GeometryIndex < 0)
        {
            report.Error(part, infoPath + KdocValidationPath.GeometryIndexSuffix, Strings.KdocVisioGeometryIndexNegative);
        }
        for (int index = 0; index < info.ShapeData.Count; index++)
        {
            if (string.IsNullOrEmpty(info.ShapeData[index].Name))
            {
                report.Error(part, infoPath + KdocValidationPath.ShapeDataPath(index) + KdocValidationPath.NameSuffix, Strings.KdocVisioShapeDataNameEmpty);
            }
        }
        for (int index = 0; index < info.ConnectionPoints.Count; index++)
        {
            VisioConnectionPoint point = info.ConnectionPoints[index];
            if (!double.IsFinite(point.Position.X) || !double.IsFinite(point.Position.Y))
            {
                report.Error(part, infoPath + KdocValidationPath.ConnectionPointPath(index), Strings.KdocVisioConnectionPointFinite);
            }
        }
        for (int index = 0; index < info.Fields.Count; index++)
        {
            VisioTextField field = info.Fields[index];
            // Paragraph and run positions are indexes and may be zero.
            if (field.Paragraph < 0 || field.Run < 0)
            {
                report.Error(part, infoPath + KdocValidationPath.FieldsPath(index), Strings.KdocVisioFieldLocationNegative);
            }
        }
    }

    /// <summary>A table: at least one column, positive column widths, rows as wide as the column list, non-negative cell padding, each cell's objects validated recursively; then edge lines and merges.</summary>
    private static void CheckTable(KdocValidationReport report, string part, string path, KdocTable? table, ObjectContext? context, int depth)
    {
        // A missing table or one without columns gives one error and stops, so rows, cells, lines
        // and merges are not inspected.
        if (table is null || table.Columns.Count == 0)
        {
            report.Error(part, path + KdocValidationPath.ColumnCountSuffix, Strings.KdocTableColumnsEmpty);
            return;
        }
        for (int index = 0; index < table.Columns.Count; index++)
        {
            // Column widths must be strictly positive; zero is invalid.
            if (table.Columns[index] <= 0)
            {
                report.Error(part, path + KdocValidationPath.ColumnsPath(index), Strings.KdocTableColumnWidthInvalid);
            }
        }
        for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            List<KdocTableCell> row = table.Rows[rowIndex];
            // A row of the wrong width is reported, but its cells are still validated.
            if (row.Count != table.Columns.Count)
            {
                report.Error(part, path + KdocValidationPath.RowPath(rowIndex), Strings.KdocTableCellCount2(Invariant(row.Count), Invariant(table.Columns.Count)) + Strings.KdocTableRowsMustBeRectangular);
            }
            for (int cellIndex = 0; cellIndex < row.Count; cellIndex++)
            {
                string cellPath = KdocValidationPath.CellPath(path, rowIndex, cellIndex);
                KdocTableCell cell = row[cellIndex];
                if (cell.Padding < 0)
                {
                    report.Error(part, cellPath + KdocValidationPath.PaddingSuffix, Strings.KdocTablePaddingNegative);
                }
                for (int objectIndex = 0; objectIndex < cell.Objects.Count; objectIndex++)
                {
                    Validate(report, part, cellPath + KdocValidationPath.ObjectElementSuffix(objectIndex), cell.Objects[objectIndex], context, depth + 1);
                }
            }
        }
        // Row bottom-line indexes are bounded by the row count and column right-line indexes by
        // the column count.
        CheckEdgeLines(report, part, path + KdocValidationPath.DataRowBottomLinesSuffix, table.RowBottomLines, table.Rows.Count, KdocValidationPath.DataRowBottomLines);
        CheckEdgeLines(report, part, path + KdocValidationPath.DataColumnRightLinesSuffix, table.ColumnRightLines, table.Columns.Count, KdocValidationPath.DataColumnRightLines);
        CheckMerges(report, part, path, table);
    }

    /// <summary>DataRowBottomLine/DataColumnRightLine: Line.Index must lie inside the table and each index may occur only once.</summary>
    private static void CheckEdgeLines(KdocValidationReport report, string part, string path, List<KdocEdgeLine> lines, int count, string dataName)
    {
        // For example with 3 rows an index of 3 is out of range. An out-of-range index is never
        // added to the seen set, so repeating it gives range errors only and never a duplicate
        // error.
        HashSet<int> seen = [];
        for (int index = 0; index < lines.Count; index++)
        {
            int lineIndex = lines[index].Index;
            if (lineIndex < 0 || lineIndex >= count)
            {
                report.Error(part, path + KdocValidationPath.LineElementPath(index), Strings.KdocTableLineIndexRange2(dataName, Invariant(lineIndex)) + Strings.KdocTableLineCount1(Invariant(count)));
            }
            else if (!seen.Add(lineIndex))
            {
                report.Error(part, path + KdocValidationPath.LineElementPath(index), Strings.KdocTableLineIndexDuplicate2(dataName.ToLowerInvariant(), Invariant(lineIndex)) + Strings.KdocAppearsMoreThanOnce);
            }
        }
    }

    /// <summary>Merges lie inside the table with end ≥ start, and no cell belongs to two merges.</summary>
    private static void CheckMerges(KdocValidationReport report, string part, string path, KdocTable table)
    {
        // Maps each covered cell to the index of the first merge that covers it.
        Dictionary<(int Row, int Column), int> metered = [];
        for (int index = 0; index < table.Merges.Count; index++)
        {
            KdocMerge merge = table.Merges[index];
            string mergePath = path + KdocValidationPath.MergeElementPath(index);
            // Start and end are inclusive and end may equal start. For example with 2 rows and 3
            // columns, Row1 0, Col1 0, Row2 1, Col2 2 covers all six cells, while Row2 2 is out of
            // range. An invalid merge is reported and skipped, so it claims no cells.
            if (merge.Row1 < 0 || merge.Col1 < 0 || merge.Row2 < merge.Row1 || merge.Col2 < merge.Col1
                || merge.Row2 >= table.Rows.Count || merge.Col2 >= table.Columns.Count)
            {
                report.Error(part, mergePath, Strings.KdocTableMergeRange(Invariant(merge.Row1), Invariant(merge.Col1), Invariant(merge.Row2), Invariant(merge.Col2), Invariant(table.Rows.Count), Invariant(table.Columns.Count)));
                continue;
            }
            for (int row = merge.Row1; row <= merge.Row2; row++)
            {
                for (int column = merge.Col1; column <= merge.Col2; column++)
                {
                    // On the first overlapping cell the error names that cell and the earlier
                    // merge, and the method returns, so later merges are not checked. For example
                    // merge 0 covering (0,0)-(1,1) and merge 1 covering (1,1)-(1,1) report cell
                    // (1,1) against merge 0.
                    if (!metered.TryAdd((row, column), index))
                    {
                        report.Error(part, mergePath, Strings.KdocTableMergeCellOverlap(Invariant(row), Invariant(column), Invariant(metered[(row, column)])));
                        return;
                    }
                }
            }
        }
    }

    /// <summary>A selected value must be one of the choices; the error lists up to twenty of them.</summary>
    public static void CheckSelected(KdocValidationReport report, string part, string path, string? value, IReadOnlySet<string> choices)
    {
        // An unset value is not checked.
        if (value is null)
        {
            return;
        }
        if (!choices.Contains(value))
        {
            // The listed choices are sorted ordinally and cut to the first twenty; an empty choice
            // set gets its own hint instead.
            report.Error(part, path, Strings.KdocSelectionInvalid1(value) + (choices.Count == 0 ? Strings.KdocSelectionNoChoice : Strings.KdocSelectionChoicePrefix + string.Join(Strings.ListSeparatorComma, choices.Order(StringComparer.Ordinal).Take(20)) + Strings.ExceptionPeriod1));
        }
    }

    /// <summary>Article chains: each successor names an existing frame, is not the frame itself and has only one predecessor; the resulting chains must not cycle.</summary>
    private static void CheckChains(KdocValidationReport report, ObjectContext context)
    {
        // predecessors maps each successor to the location of the first link naming it; successors
        // maps a frame name to its next frame and only holds links that passed every check.
        Dictionary<string, string> predecessors = new(StringComparer.Ordinal);
        Dictionary<string, string?> successors = new(StringComparer.Ordinal);
        foreach ((string Part, string Path, string? Name, string Successor) in context.Chains)
        {
            // The else-if chain gives each link at most one error, tested in this order: missing
            // target frame, link to itself, then a second predecessor, because chains must not
            // branch.
            if (!context.FrameNames.ContainsKey(Successor))
            {
                string hint = context.FrameNames.Count == 0 ? Strings.KdocLinkNextNoFrames : Strings.KdocReferenceChoicePrefix + string.Join(Strings.ListSeparatorComma, context.FrameNames.Keys.Order(StringComparer.Ordinal).Take(20)) + Strings.ExceptionPeriod1;
                report.Error(Part, Path, Strings.KdocLinkNextTargetMissing2(Successor, hint));
            }
            else if (Name is not null && string.Equals(Name, Successor, StringComparison.Ordinal))
            {
                report.Error(Part, Path, Strings.KdocLinkNextSelf);
            }
            else if (!predecessors.TryAdd(Successor, Part + KdocValidationPath.YourOf + Path))
            {
                report.Error(Part, Path, Strings.KdocLinkNextDuplicate2(Successor, predecessors[Successor]) + Strings.KdocChainsMustNotBranch);
            }
            else if (Name is not null)
            {
                // Links from unnamed objects are checked for their target but do not enter cycle
                // detection, since a chain step needs a name to continue from.
                successors[Name] = Successor;
            }
        }
        // Names are visited in ordinal order so findings come out in a stable order. Every name on
        // a cycle starts its own walk, so A to B to A is reported twice, once from each name. All
        // chain findings are filed under the document part and one fixed path.
        foreach (string name in successors.Keys.Order(StringComparer.Ordinal))
        {
            CheckCycle(report, KdocFormat.DocumentPart, KdocValidationPath.LinkChainPath, name, successors, Strings.KdocChainKindFrame);
        }
    }

    /// <summary>
    /// Formats with the invariant culture, so numbers in messages do not depend on the current
    /// culture.
    /// </summary>
    public static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Effective master item names: the master itself plus everything it is based on — null when the chain names an unknown master, cycles or is too long.</summary>
    private static HashSet<string>? GetEffectiveMasterItemNames(KdocMastersPart masters, string? name)
    {
        // No resolved master means no item set.
        if (name is null)
        {
            return null;
        }
        // With repeated master names the first master wins here.
        Dictionary<string, KdocMasterPage> byName = new(StringComparer.Ordinal);
        foreach (KdocMasterPage master in masters.MasterPages)
        {
            byName.TryAdd(master.Name, master);
        }
        HashSet<string> effectiveItems = new(StringComparer.Ordinal);
        HashSet<string> visited = new(StringComparer.Ordinal);
        string? current = name;
        int guard = 0;
        while (current is not null)
        {
            // Returns null on a repeated name, that is a cycle, on a chain of more than 64
            // masters, or on a name with no master; callers then skip the item-name lookups. For
            // example page master B based on A yields the item names of both B and A.
            if (!visited.Add(current) || ++guard > 64 || !byName.TryGetValue(current, out KdocMasterPage? master))
            {
                return null;
            }
            foreach (KdocMasterItem item in master.Items)
            {
                effectiveItems.Add(item.Name);
            }
            current = master.BasedOn;
        }
        return effectiveItems;
    }

    /// <summary>A set reference must name one of the choices; the error lists up to twenty of them.</summary>
    private static void CheckReference(KdocValidationReport report, string part, string path, string? reference, IReadOnlySet<string> choices, string noun)
    {
        // An unset reference is allowed; only a set one must resolve.
        if (reference is null)
        {
            return;
        }
        if (!choices.Contains(reference))
        {
            // Choices are listed in ordinal order and cut to the first twenty; an empty choice set
            // gets its own hint instead.
            string hint = choices.Count == 0 ? Strings.KdocReferenceNoChoice : Strings.KdocReferenceChoicePrefix + string.Join(Strings.ListSeparatorComma, choices.Order(StringComparer.Ordinal).Take(20)) + Strings.ExceptionPeriod1;
            report.Error(part, path, Strings.KdocReferenceMissing3(noun, reference, hint));
        }
    }

    /// <summary>A BasedOn or successor chain must not cycle and must end within 64 steps.</summary>
    private static void CheckCycle(KdocValidationReport report, string part, string path, string start, IReadOnlyDictionary<string, string?> bases, string noun)
    {
        // chain keeps the walk in order so the cycle can be quoted, while seen detects the repeat.
        List<string> chain = [start];
        HashSet<string> seen = new(StringComparer.Ordinal) { start };
        string current = start;
        for (int guard = 0; guard < 64; guard++)
        {
            // A missing key or a null next value ends the chain without error; an unknown name is
            // reported by CheckReference instead.
            if (!bases.TryGetValue(current, out string? next) || next is null)
            {
                return;
            }
            chain.Add(next);
            if (!seen.Add(next))
            {
                // Only the part from the first occurrence of the repeated name is quoted. For
                // example start X with X to Y, Y to Z and Z to Y gives the chain X, Y, Z, Y and
                // quotes Y, Z, Y, joined with Strings.CycleArrow.
                int repeat = chain.IndexOf(next);
                report.Error(part, path, Strings.KdocReferenceCycle(noun, string.Join(Strings.CycleArrow, chain.Skip(repeat))));
                return;
            }
            current = next;
        }
        // Reached when 64 steps pass with the chain still going and no repeat, so more than 64
        // distinct links count as too long.
        report.Error(part, path, Strings.KdocReferenceTooLongChain2(noun, start, 64.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Named-entry safety: 1 to 512 characters, no backslash, no leading '/', no colon, no NUL character and no empty or relative path segments.</summary>
    public static bool IsSafeEntryName(string name)
    {
        // The name must be 1 to 512 characters long.
        if (name.Length == 0 || name.Length > 512)
        {
            return false;
        }
        if (name.Contains('\\', StringComparison.Ordinal) || name.StartsWith('/') || name.Contains(':', StringComparison.Ordinal) || name.Contains('\0', StringComparison.Ordinal))
        {
            return false;
        }
        // Splitting keeps empty segments, so "a//b" and a trailing slash as in "a/" are rejected,
        // as are segments equal to the current- or parent-directory constants.
        foreach (string segment in name.Split('/', StringSplitOptions.None))
        {
            if (segment.Length == 0 || segment == KdocFormat.CurrentDirectorySegment || segment == KdocFormat.ParentDirectorySegment)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Cross-object state collected while validating objects: resource entries, layer names, anchors, link targets, frame names, article chains and field names.</summary>
    public sealed class ObjectContext
    {
        /// <summary>
        /// Names of all package resource entries; existence checks look names up here.
        /// </summary>
        public required IReadOnlySet<string> Resources { get; init; }
        /// <summary>
        /// Defaults to an empty set, in which case every object layer reference is reported
        /// missing.
        /// </summary>
        public IReadOnlySet<string> Layers { get; init; } = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an anchor name to the location, part plus path, where it was first defined.
        /// </summary>
        public Dictionary<string, string> Anchors { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Collected link targets, resolved only after all objects are validated.
        /// </summary>
        public List<(string Part, string Path, string Target)> LinkTargets { get; } = [];
        /// <summary>
        /// Maps a frame name to the location of its first definition; article successors must name
        /// one of these.
        /// </summary>
        public Dictionary<string, string> FrameNames { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Article links recorded by CheckStructure and consumed by CheckChains.
        /// </summary>
        public List<(string Part, string Path, string? Name, string Successor)> Chains { get; } = [];
        public Dictionary<string, (string Part, string Path)> FieldNames { get; } = new(StringComparer.Ordinal);
    }
}
