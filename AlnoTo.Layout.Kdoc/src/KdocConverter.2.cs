using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlnoTo.Fonts;
using AlnoTo.Text;
using AlnoTo.Text.Hyphenation;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;
using AlnoTo.Layout.Math;
using AlnoTo.Layout.OfficeImport;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Wandelt im Speicher zwischen dem Layoutmodell und den Vertraegen (<c>04_IMPLEMENTIERUNGSPLAN_KDOC.md</c> §3).
/// Reine Funktion: kein Dateizugriff, deterministisch, auf Linux wie auf Windows dasselbe.
/// </summary>
/// <remarks>
/// <para>
/// Was sich nicht als Absicht beschreiben laesst — etwa ein Bereich mit Pixelinhalt, ein
/// Malprogramm, ein Werkzeug — wird <b>benannt abgelehnt</b> (§3.4): nie still uebernommen, nie
/// stillschweigend verworfen.
/// </para>
/// <para>
/// Eingebettete Teilschriften (<see cref="PhysicalFontKind.Subset"/>) werden als Ressource gesammelt;
/// andere Schriftarten bleiben unveraendert am Stil.
/// </para>
/// </remarks>
public static class KdocConverter {
    private static void ToDocumentSections(LayoutDocument document, KdocDocumentPart part) {
        part.Category = document.Category;
        part.Comments = document.Comments;
        part.Company = document.Company;
        part.ContentStatus = document.ContentStatus;
        part.Created = document.Created;
        part.LastModifiedBy = document.LastModifiedBy;
        // Sections are written in the order of document.Sections, and that order decides how
        // FromDocumentSections appends them again on read.
        foreach (FlowSectionRange range in document.Sections) {
            // The null-conditional access tolerates a null entry in the list. A null range yields
            // a null section and is skipped, which is why the later range! dereference cannot be
            // reached with a null range.
            FlowSection? section = range?.Section;
            if (section is null) {
                continue;
            }
            // Both counts are clamped at zero before writing. A PageCount of -3 is stored as 0,
            // and a ContainerCount of 5 is stored as 5.
            part.Sections.Add(
                new KdocSection {
                    Name = section.Name,
                    PageCount = System.Math.Max(0, range!.PageCount),
                    ContainerCount = System.Math.Max(0, range.ContainerCount),
                    PageWidth = section.PageSize.WidthPoints,
                    PageHeight = section.PageSize.HeightPoints,
                    MarginTop = section.MarginTop,
                    MarginRight = section.MarginRight,
                    MarginBottom = section.MarginBottom,
                    MarginLeft = section.MarginLeft,
                    ColumnCount = section.ColumnCount,
                    ColumnGutter = section.ColumnGutter,
                    RunningText = ToRunningText(section.RunningText),
                    FirstPageRunningText = ToRunningText(section.FirstPageRunningText),
                    EvenPageRunningText = ToRunningText(section.EvenPageRunningText),
                    RestartPageNumbering = section.RestartPageNumbering,
                    StartPageNumber = section.StartPageNumber,
                });
        }

        // A document field is written only when it is non-null and has a non-empty Name; fields
        // with a null or empty name are dropped without a report. A null Instruction is stored as
        // an empty string, and CachedValue passes through as it is.
        foreach (DocumentField field in document.DocumentFields) {
            if (field?.Name is { Length: > 0 }) {
                part.DocumentFields.Add(
                    new KdocDocumentField(field.Name, field.Kind, field.Instruction ?? string.Empty, field.CachedValue));
            }
        }
    }

    private static void FromDocumentSections(KdocDocumentPart part, LayoutDocument document) {
        document.Category = part.Category;
        document.Comments = part.Comments;
        document.Company = part.Company;
        document.ContentStatus = part.ContentStatus;
        document.Created = part.Created;
        document.LastModifiedBy = part.LastModifiedBy;

        foreach (KdocSection section in part.Sections) {
            // PageCount is passed to the range constructor unchanged, while ContainerCount is
            // clamped at zero again, so a stored ContainerCount of -2 becomes 0.
            document.Sections.Add(new FlowSectionRange(
                    new FlowSection {
                        Name = section.Name,
                        PageSize = new PageSize(section.PageWidth, section.PageHeight),
                        MarginTop = section.MarginTop,
                        MarginRight = section.MarginRight,
                        MarginBottom = section.MarginBottom,
                        MarginLeft = section.MarginLeft,
                        ColumnCount = section.ColumnCount,
                        ColumnGutter = section.ColumnGutter,
                        RunningText = FromRunningText(section.RunningText),
                        FirstPageRunningText = FromRunningText(section.FirstPageRunningText),
                        EvenPageRunningText = FromRunningText(section.EvenPageRunningText),
                        RestartPageNumbering = section.RestartPageNumbering,
                        StartPageNumber = section.StartPageNumber,
                    },
                    section.PageCount) { ContainerCount = System.Math.Max(0, section.ContainerCount) });
        }

        // No name filter runs on read: every field entry in the part becomes a DocumentField, in
        // the stored order.
        foreach (KdocDocumentField field in part.DocumentFields) {
            document.DocumentFields.Add(new DocumentField(field.Name, field.Kind, field.Instruction, field.CachedValue));
        }
    }

    /// <summary>
    /// A missing running text stays null, so a section without a header or footer carries no
    /// running-text object in the part. The six header and footer slots (left, center, right) map
    /// one to one onto the record's constructor arguments.
    /// </summary>
    private static KdocRunningText? ToRunningText(FlowSectionRunningText? text) {
        return text is null
            ? null
            : new KdocRunningText(text.HeaderLeft, text.HeaderCenter, text.HeaderRight, text.FooterLeft, text.FooterCenter,
                                  text.FooterRight);
    }

    /// <summary>
    /// The inverse of ToRunningText. It maps null to null and otherwise copies the six header and
    /// footer slots back into a new FlowSectionRunningText.
    /// </summary>
    private static FlowSectionRunningText? FromRunningText(KdocRunningText? text) {
        return text is null
            ? null
            : new FlowSectionRunningText {
                HeaderLeft = text.HeaderLeft,
                HeaderCenter = text.HeaderCenter,
                HeaderRight = text.HeaderRight,
                FooterLeft = text.FooterLeft,
                FooterCenter = text.FooterCenter,
                FooterRight = text.FooterRight,
            };
    }

    /// <summary>Das Layoutmodell als <c>document.json</c> — Schrift, Stile, Sprache, Metadaten.</summary>
    public static KdocDocumentPart ToDocumentPart(LayoutDocument document, KdocValidationReport report) {
        // FormatVersion is fixed at 1 on every write. Bleed and pasteboard go through ToBleed,
        // which turns a "none" bleed into null so the JSON leaves the property out.
        KdocDocumentPart part = new() {
            FormatVersion = 1,
            Title = document.Title,
            Author = document.Author,
            Subject = document.Subject,
            Creator = document.Creator,
            Keywords = document.Keywords,
            DefaultPageRotation = document.DefaultPageRotation,
            DefaultBleed = ToBleed(document.DefaultBleed),
            DefaultPasteboard = ToBleed(document.DefaultPasteboard),
            EditorPasteboardMargin = document.EditorPasteboardMargin,
            HyphenationLanguage = document.HyphenationLanguage,
            HyphenationEnabled = document.HyphenationEnabled,
            DefaultMasterPage = document.DefaultMasterPageName,
        };
        // Erweiterungsfelder zuerst, die folgenden Felder werden danach gesetzt.
        KdocDokumentErweiterungen.AusLayout(document, part, report);
        // Outline items are converted recursively by ToOutlineItem, which keeps both the nesting
        // and the order of the children.
        foreach (OutlineItem item in document.Outlines) {
            part.Outline.Add(ToOutlineItem(item));
        }
        // Each page label range is a tuple of start page, numbering style, prefix and start
        // number. It is stored as a KdocPageLabel, and ToLayoutDocument replays it through
        // AddPageLabelRange.
        foreach ((int page, PageLabelStyle style, string prefix, global::System.Int32 start) in document.PageLabelRanges) {
            part.PageLabels.Add(new KdocPageLabel(page, style, prefix, start));
        }

        part.TaggingLanguage = document.TaggingLanguage;
        // A null MasterData leaves part.MasterData untouched. Otherwise every key is copied
        // through the indexer, so a key already present in the part is overwritten rather than
        // throwing.
        IReadOnlyDictionary<string, string>? masterData = document.MasterData;
        if (masterData is not null) {
            foreach ((string s, string s1) in masterData) {
                part.MasterData[s] = s1;
            }
        }

        ToDocumentExtras(document, part);
        ToDocumentSections(document, part);

        // The watermark is written only when one is set; its text, size, opacity, rotation and
        // gray value go into a single KdocWatermark record.
        LayoutWatermark? watermark = document.Watermark;
        if (watermark is not null) {
            part.Watermark = new KdocWatermark(watermark.Text, watermark.FontSize, watermark.Opacity, watermark.RotationDegrees,
                                               watermark.Gray);
        }

        // Printer marks keep the four switches: crop marks, registration marks, color bar and page
        // information. A document without PrinterMarks leaves PrintMarks unset.
        PrinterMarks? printMarks = document.PrinterMarks;
        if (printMarks is not null) {
            part.PrintMarks = new KdocPrintMarks(printMarks.CropMarks, printMarks.RegistrationMarks, printMarks.ColorBar,
                                                 printMarks.PageInformation);
        }

        // Schriften ordinal nach Namen sortiert — eine stabile Reihenfolge.
        foreach (string name in document.EmbeddedFonts.Keys.Order(StringComparer.Ordinal)) {
            // Only the font name and the resource name that KdocFormat derives from it go into the
            // JSON; the font bytes themselves are not part of this DTO.
            part.EmbeddedFonts.Add(new KdocEmbeddedFont(name, KdocFormat.FontResourceName(name)));
        }
        // Original parts are written only when a format is named and at least one part exists. The
        // part names are sorted ordinally so that equal documents give equal output.
        if (!string.IsNullOrEmpty(document.OriginalPartsFormat) && document.OriginalParts.Count > 0) {
            part.OriginalPartsFormat = document.OriginalPartsFormat;
            part.OriginalParts.AddRange(document.OriginalParts.Keys.Order(StringComparer.Ordinal));
        }

        // PPTX-Formatbestand (04_PLAN_PPTX_IMPORT_KDOC.md §6).
        part.PptxTheme = ToPptxTheme(document.PptxTheme);

        // Tabellen-Bestand und InDesign-Bestand.
        part.XlsxWorkbook = document.XlsxWorkbook;
        // IdmlResources and XlsxWorkbook are assigned as whole objects; no per-field conversion
        // takes place here.
        part.IdmlResources = document.IdmlResources;
        // Section names and their slide indices, the layout placeholders and the layouts are each
        // mapped one to one into their Kdoc records, in the order of the source lists.
        foreach (PptxSectionInfo section in document.PptxSections) {
            part.PptxSections.Add(new KdocPptxSection(section.Name, section.SlideIndices));
        }
        foreach (PptxPlaceholderInfo ph in document.PptxLayoutPlaceholders) {
            part.PptxLayoutPlaceholders.Add(new KdocPptxPlaceholder(ph.Type, ph.Index, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt));
        }
        // Each layout carries its own placeholder list. These are converted with the same field
        // mapping as the document-level placeholders above.
        foreach (PptxLayoutInfo l in document.PptxLayouts) {
            part.PptxLayouts.Add(new KdocPptxLayout(
                l.Name, l.LayoutType,
                l.Placeholders.Select(ph => new KdocPptxPlaceholder(ph.Type, ph.Index, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt)).ToList()));
        }

        // Ebenen mit Name, Sichtbarkeit, Druckbarkeit, Sperre und Elternebene (04_IMPLEMENTIERUNGSPLAN_KDOC.md §P).
        foreach (PdfLayer layer in document.Layers) {
            // A layer keeps only the name of its parent, not a reference to it. On read,
            // ToLayoutDocument sets the parents in a second pass once all layers exist.
            part.Layers.Add(new KdocLayer(layer.Name, layer.Visible, layer.Printable, layer.Locked, layer.ParentName));
        }

        // Flusscontainer in ihrer Reihenfolge; mehrspaltige tragen Spaltenzahl, Zwischenraum und Fuellung.
        int regionIndex = 0;
        // MultiColumnRegion is tested before FlowRegion, and any other container type yields null.
        // The multi-column DTO carries ColumnCount, Gutter and Fill; the single-flow DTO carries
        // MirrorOnEvenPages and PageFootnotes instead. ToLayoutDocument uses ColumnCount above one
        // to tell the two apart again.
        foreach (object container in document.FlowContainersInOrder) {
            KdocFlowRegion? region = container is MultiColumnRegion mc
                ? new KdocFlowRegion {
                    PageSize = mc.PageSize,
                    X = mc.X,
                    Y = mc.Y,
                    Width = mc.Width,
                    Height = mc.Height,
                    Spacing = mc.Spacing,
                    ColumnCount = mc.ColumnCount,
                    Gutter = mc.Gutter,
                    Fill = mc.Fill,
                    InsertBeforePage = mc.InsertBeforePage,
                }
                : container is FlowRegion fr
                    ? new KdocFlowRegion {
                        PageSize = fr.PageSize,
                        X = fr.X,
                        Y = fr.Y,
                        Width = fr.Width,
                        Height = fr.Height,
                        Spacing = fr.Spacing,
                        MirrorOnEvenPages = fr.MirrorOnEvenPages,
                        InsertBeforePage = fr.InsertBeforePage,
                        PageFootnotes = fr.PageFootnotes,
                    }
                    : null;
            // An unrecognised container is skipped before regionIndex advances. As a result, the n
            // in a reported flowRegions[n] always equals the region's position in
            // part.FlowRegions.
            if (region is null) {
                continue;
            }
            // The cast cannot fail here: a non-null region means the container matched one of the
            // two region types above.
            IReadOnlyList<LayoutObject> regionObjects = container is MultiColumnRegion mcOut ? mcOut.Objects : ((FlowRegion)container).Objects;
            // Gleitende Objekte am Container selbst haben kein .kdoc-Pendant — benannt ablehnen.
            if ((container is MultiColumnRegion multiFloat ? multiFloat.ColumnFloats.Count : ((FlowRegion)container).FloatingObjects.Count) > 0) {
                report.Error("document.json", $"flowRegions[{regionIndex.ToString(CultureInfo.InvariantCulture)}]",
                    "Dieser Fluss-Container traegt gleitende Objekte (Seitenkopf/-fuss). Sie " +
                    "haben in .kdoc keine Entsprechung und wuerden beim Speichern verloren gehen.");
            }
            (IReadOnlyList<LayoutObject> regionObjectsOut, int index) = (regionObjects, regionIndex++);
            // A rejected object is left out. The stored list can then be shorter than the source:
            // if objects[1] is rejected, the source's objects[2] ends up at position 1, while
            // reports keep naming the source index.
            for (int i = 0; i < regionObjectsOut.Count; i++) {
                KdocObject? dto = ToObject(regionObjectsOut[i], report, "document.json",
                    $"flowRegions[{index.ToString(CultureInfo.InvariantCulture)}].objects[{i.ToString(CultureInfo.InvariantCulture)}]");

                if (dto is not null) {
                    region.Objects.Add(dto);
                }
            }
            part.FlowRegions.Add(region);
        }

        // Only page part names are recorded, one per page index via KdocFormat.PagePartName. The
        // page content comes from ToPage, and ToLayoutDocument pairs the names with the page list
        // by index.
        for (int index = 0; index < document.Pages.Count; index++) {
            part.Pages.Add(KdocFormat.PagePartName(index));
        }

        return part;
    }

    /// <summary>
    /// Converts depth first. Children are mapped through the same method and keep their order, so
    /// the stored outline mirrors the source tree.
    /// </summary>
    private static KdocOutlineItem ToOutlineItem(OutlineItem item) {
        IReadOnlyList<OutlineItem> source = item.Children;
        string title = item.Title;
        int page = item.PageIndex;
        double x = item.X;
        double y = item.Y;
        bool open = item.IsOpen;
        List<KdocOutlineItem> children = [];

        children.AddRange(source.Select(ToOutlineItem));

        return new KdocOutlineItem(title, page, x, y, open, children);
    }

    /// <summary>Der Stilkatalog als <c>styles.json</c>.</summary>
    public static KdocStylesPart ToStylesPart(StyleCatalog catalog, ObjectStyleCatalog? objectStyles = null,
        TableStyleCatalog? tableStyles = null) {
        // BaseStyle is carried over, and each style family is then listed in ordinal name order
        // for a stable output. A name whose lookup returns null is skipped.
        KdocStylesPart part = new() { BaseStyle = catalog.BaseStyle };

        // A null catalog turns into an empty name list, so the loop body never runs. The
        // objectStyles! access is therefore reached only when the catalog exists; the same holds
        // for the table and cell loops.
        foreach (string name in (objectStyles?.ObjectStyleNames ?? []).Order(StringComparer.Ordinal)) {
            ObjectStyle? entry = objectStyles!.GetObjectStyle(name);
            if (entry is not null) {
                part.ObjectStyles.Add(new KdocNamedObjectStyle(name, entry));
            }
        }
        foreach (string name in (tableStyles?.TableStyleNames ?? []).Order(StringComparer.Ordinal)) {
            TableStyle? style = tableStyles!.GetTableStyle(name);
            if (style is not null) {
                part.TableStyles.Add(new KdocNamedTableStyle(name, style));
            }
        }
        foreach (string name in (tableStyles?.CellStyleNames ?? []).Order(StringComparer.Ordinal)) {
            CellStyle? style = tableStyles!.GetCellStyle(name);
            if (style is not null) {
                part.CellStyles.Add(new KdocNamedCellStyle(name, style));
            }
        }

        // Paragraph and character styles come from the mandatory catalog. ToCatalog reads them
        // back in BasedOn order, so the sort here affects only the output order.
        foreach (string name in catalog.ParagraphStyleNames.Order(StringComparer.Ordinal)) {
            ParagraphStyle? style = catalog.GetParagraphStyle(name);
            if (style is not null) {
                part.ParagraphStyles.Add(new KdocNamedParagraphStyle(name, style));
            }
        }
        foreach (string name in catalog.CharacterStyleNames.Order(StringComparer.Ordinal)) {
            CharacterStyle? style = catalog.GetCharacterStyle(name);
            if (style is not null) {
                part.CharacterStyles.Add(new KdocNamedCharacterStyle(name, style));
            }
        }

        return part;
    }

    /// <summary>Die Musterseiten als <c>masters.json</c>.</summary>
    public static KdocMastersPart ToMastersPart(LayoutDocument document, KdocValidationReport report) {
        // Builds one KdocMasterPage per master page, in the document's order, with size, spread
        // flag and BasedOn name. Its items go through ToObject.
        KdocMastersPart part = new();

        // Report paths name masters and items by name, e.g. masterPages['A'].items['logo'],
        // because master items have no numeric position in the format.
        foreach (MasterPage master in document.MasterPages) {
            KdocMasterPage dto = new() {
                Name = master.Name,
                Size = master.Size,
                Spread = master.IsSpread,
                BasedOn = master.BasedOn,
            };
            foreach (MasterPageItem item in master.Items) {
                KdocObject? kdocItem =
                    ToObject(item.Object, report, "masters.json", $"masterPages['{master.Name}'].items['{item.Name}']");

                // A rejected item is dropped from the master while the master itself is still
                // written.
                if (kdocItem is not null) {
                    dto.Items.Add(new KdocMasterItem(item.Name, kdocItem));
                }
            }
            part.MasterPages.Add(dto);
        }

        return part;
    }

    /// <summary>Eine Seite oder Doppelseite als <c>pages/NNNN.json</c>.</summary>
    public static KdocPage ToPage(LayoutPage page, KdocValidationReport report, string part) {
        // Converts one page into its DTO. The part argument is the page's part name and appears in
        // every report entry raised for objects on this page. A "none" bleed or pasteboard becomes
        // null, and the master page is stored by name.
        KdocPage dto = new() {
            Size = page.Size,
            Spread = page.IsSpread,
            Rotation = page.Rotation,
            Bleed = ToBleed(page.Bleed),
            Pasteboard = ToBleed(page.Pasteboard),
            MasterPage = page.MasterPageName,
        };

        // Hidden master items are stored by name only, and ToLayoutDocument hides them again
        // through HideMasterItem.
        foreach (string name in page.HiddenMasterItems) {
            dto.HiddenMasterItems.Add(name);
        }
        // An override is written only when the name is listed in OverriddenItems and a replacement
        // object exists under that name in MasterItemOverrides. A name found in just one of the
        // two is skipped.
        foreach (string name in page.MasterOverrides.OverriddenItems) {
            if (page.MasterItemOverrides.TryGetValue(name, out LayoutObject? replacement)) {
                KdocObject? kdocItem = ToObject(replacement, report, part, $"masterItemOverrides['{name}']");

                if (kdocItem is not null) {
                    dto.MasterItemOverrides.Add(new KdocMasterItem(name, kdocItem));
                }
            }
        }

        // Page objects keep their source order, and rejected ones are left out. Report paths use
        // the source index, e.g. objects[3].
        for (int i = 0; i < page.Objects.Count; i++) {
            KdocObject? item = ToObject(page.Objects[i], report, part, $"objects[{i.ToString(CultureInfo.InvariantCulture)}]");
            if (item is not null) {
                dto.Objects.Add(item);
            }
        }

        // Guides keep orientation, position, name and the liquid flag. ToLayoutDocument checks
        // orientation and position again on read.
        foreach (LayoutGuide guide in page.Guides) {
            dto.Guides.Add(new KdocGuide(guide.Orientation, guide.Position, guide.Name, guide.IsLiquid));
        }
        // Each of these mappers returns null for a missing or empty info, so pages without such
        // data carry no sub-object.
        dto.VisioInfo = ToVisioPageInfo(page.VisioInfo);
        dto.PptxInfo = ToPptxSlideInfo(page.PptxInfo);
        dto.IdmlInfo = ToIdmlPageInfo(page.IdmlInfo);

        // Annotations are copied field by field into KdocAnnotation. ToLayoutDocument copies the
        // same fields back, so the two lists have to be changed together.
        foreach (LayoutAnnotation annotation in page.Annotations) {
            dto.Annotations.Add(new KdocAnnotation {
                Kind = annotation.Kind,
                X0 = annotation.X0,
                Y0 = annotation.Y0,
                X1 = annotation.X1,
                Y1 = annotation.Y1,
                Contents = annotation.Contents,
                Author = annotation.Author,
                Color = annotation.Color,
                Id = annotation.Id,
                ReplyToId = annotation.ReplyToId,
                QuadPoints = annotation.QuadPoints,
                Vertices = annotation.Vertices,
                RichContent = annotation.RichContent,
                State = annotation.State,
                StateModel = annotation.StateModel,
            });
        }

        // Redaction marks keep their rectangle corners and fill color.
        foreach (LayoutRedactionMark mark in page.RedactionMarks) {
            dto.RedactionMarks.Add(new KdocRedactionMark { X0 = mark.X0, Y0 = mark.Y0, X1 = mark.X1, Y1 = mark.Y1, FillColor = mark.FillColor });
        }

        // Signature fields keep the field name, rectangle, reason, location and contact info.
        foreach (LayoutSignatureField signature in page.SignatureFields) {
            dto.SignatureFields.Add(new KdocSignatureField {
                FieldName = signature.FieldName,
                X0 = signature.X0,
                Y0 = signature.Y0,
                X1 = signature.X1,
                Y1 = signature.Y1,
                Reason = signature.Reason,
                Location = signature.Location,
                ContactInfo = signature.ContactInfo,
            });
        }

        return dto;
    }

    /// <summary>
    /// Entry point for a top-level object: the nesting depth starts at 1.
    /// </summary>
    private static KdocObject? ToObject(LayoutObject source, KdocValidationReport report, string part, string path) {
        return ToObject(source, report, part, path, 1);
    }

    /// <summary>
    /// Core of the writing side. It first fills the properties that every object kind shares, then
    /// checks the frame chain, then switches on the concrete type to fill the kind-specific
    /// properties. Containers recurse with depth + 1. A return of null means the object was
    /// rejected and its reason is in the report; callers then leave it out of their lists.
    /// </summary>
    private static KdocObject? ToObject(LayoutObject source, KdocValidationReport report, string part, string path, int depth) {
        // The limit counts levels. A top-level object has depth 1 and each container level adds 1,
        // so an object at depth 12 is still written, while one at depth 13 is reported and
        // dropped. The parent is written without it.
        if (depth > 12) {
            report.Error(part, path,
                $"Die Verschachtelung ist tiefer als {12.ToString(CultureInfo.InvariantCulture)} Ebenen. " +
                "Tiefer wird nicht geschrieben — was sich nicht lesen laesst, wird auch nicht abgelegt.");

            return null;
        }

        // Shared properties for every kind. TextWrap is left null when its mode is None. The
        // anchor is copied only if set. A wrap polygon is flattened to x,y pairs: [(0,0),(10,5)]
        // becomes [0,0,10,5]. FromObject restores the polygon only when at least six numbers, that
        // is three points, are present.
        KdocObject dto = new() {
            X = source.X,
            Y = source.Y,
            Width = source.FrameSize.Width,
            Height = source.FrameSize.Height,
            Sizing = source.Sizing,
            Rotation = source.Rotation,
            FlipH = source.FlipH,
            FlipV = source.FlipV,
            Opacity = source.Opacity,
            BlendMode = source.BlendMode,
            GroupResize = source.GroupResize,
            DropShadow = source.DropShadow is null
                ? null
                : new KdocShadow {
                    OffsetX = source.DropShadow.OffsetX,
                    OffsetY = source.DropShadow.OffsetY,
                    Color = source.DropShadow.Color,
                    Opacity = source.DropShadow.Opacity,
                    Blur = source.DropShadow.Blur,
                },
            InnerShadow = source.InnerShadow,
            Glow = source.Glow,
            Bevel = source.Bevel,
            Satin = source.Satin,
            Feather = source.Feather,
            LinkUrl = source.LinkUrl,
            LinkTarget = source.LinkTarget,
            Anchor = source.Anchor,
            Name = source.FrameName,
            StyleName = source.StyleName,
            CharacterStyleName = source.CharacterStyleName,
            StructureRole = source.StructureRole,
            AltText = source.StructureAltText,
            ActualText = source.StructureActualText,
            TextWrap = source.TextWrap.Mode == TextWrapMode.None
                ? null
                : new KdocTextWrap(source.TextWrap.Mode, source.TextWrap.Side, source.TextWrap.InsetLeft,
                                   source.TextWrap.InsetRight, source.TextWrap.InsetTop, source.TextWrap.InsetBottom),
            AnchorPlacement = source.AnchorPlacement is { } anchor
                ? new KdocAnchor(anchor.HorizontalReference, anchor.HorizontalAlign, anchor.HorizontalOffset, anchor.HorizontalPercent,
                                 anchor.VerticalReference, anchor.VerticalAlign, anchor.VerticalOffset, anchor.VerticalPercent, anchor.Width, anchor.Height,
                                 anchor.BehindText, anchor.StackOrder, anchor.LargestSide)
                : null,
            WrapPolygon = source.WrapPolygon is { Count: > 0 } wrapPolygon
                ? new List<double>(wrapPolygon.SelectMany(p => new[] { p.X, p.Y }))
                : null,
            OutlineTitle = source.OutlineTitle,
            OutlineLevel = source.OutlineLevel,
            CrossReferenceName = source.CrossReferenceName,
            Float = source.Float,
            Footnotes = FootnotesOf(source),
        };

        // Null or empty layer names are not written.
        dto.LayerNames.AddRange(source.LayerNames.Where(n => !string.IsNullOrEmpty(n)));

        // The info mappers return null for empty info, so objects without such data stay free of
        // these sub-objects.
        dto.VisioInfo = ToVisioInfo(source.VisioInfo);
        dto.IdmlInfo = ToIdmlInfo(source.IdmlInfo);
        dto.PptxInfo = ToPptxShapeInfo(source.PptxInfo);
        // Keep-together and keep-with-next are written for every object. Break and line settings
        // are added only for TextFrame.
        ToFliesstextA(source, dto);

        // Index markers are written only when the object reports any. FromObject later drops
        // entries whose Term is blank.
        if (source.HasIndexMarkers) {
            dto.IndexMarkers = source.IndexMarkers.Select(m => new KdocIndexMarker(m.Term, m.SubTerm, m.SortKey, m.SubSortKey, m.See, m.SeeAlso)).ToList();
        }

        // Rahmenverkettung — gespeichert wird der FrameName des Ziels, keine Objektidentitaet (§R).
        // Ohne Namen am Ziel gaebe es keine Kette.
        LayoutObject? linkTarget = source.LinkNext;
        // The chain is written as the target's FrameName. WireChains resolves it on read by
        // matching that name against the names of the loaded objects.
        if (linkTarget is not null) {
            string? targetName = linkTarget.FrameName;
            if (targetName is { Length: > 0 }) {
                dto.LinkNext = targetName;
                // A named target with an unnamed source still gives a working chain. Only a
                // warning is raised, because no other frame can point to this one.
                if (string.IsNullOrEmpty(source.FrameName)) {
                    report.Warning(part, path,
                        "Dieser Rahmen ist mit einem anderen verkettet, traegt aber selbst keinen " +
                        "FrameName. Die Kette wird gespeichert; auf diesen Rahmen kann aber kein " +
                        "weiterer verweisen.");
                }
            } else {
                // Without a name on the target, the whole object is rejected, not just the link,
                // and the caller omits it.
                report.Error(part, path,
                    "Dieser Rahmen ist verkettet, aber sein Ziel traegt keinen FrameName. Eine Verkettung wird als " +
                    "NAME gespeichert, nicht als Objektidentitaet — ohne Namen am Ziel liesse sie sich nicht " +
                    "wiederherstellen. Setze am Zielrahmen z. B. FrameName = \"spalte-2\".");

                return null;
            }
        }

        // Type patterns are checked top down and the first matching case wins. A new case whose
        // type shares a base with an existing case must be placed with that in mind.
        switch (source) {
            case PageNumberFrame pageNumber:
                dto.Kind = KdocObjectKind.PageNumber;
                dto.Format = pageNumber.Format;
                dto.Style = CheckStyle(pageNumber.Style, report, part, path);

                return dto;

            case PartialInstance partial: {
                    dto.Kind = KdocObjectKind.Partial;
                    dto.TemplateName = partial.TemplateName;

                    // Arguments are written only when there is at least one, so a partial without
                    // arguments leaves the property empty.
                    if (partial.Arguments.Count > 0) {
                        dto.Arguments = partial.Arguments;
                    }

                    return dto;
                }

            case TextFrame text:
                dto.Kind = KdocObjectKind.Text;
                dto.Style = CheckStyle(text.Style, report, part, path);

                // With runs present the runs alone are written and Text stays unset. Without runs
                // the plain Text is written. FromObject makes the same choice by checking whether
                // Runs is non-empty.
                if (text.Runs.Count > 0) {
                    dto.Runs = ToRuns(text.Runs, report, part, path, depth);

                    // Der Lesetext traegt bei Runs keinen Text, die Runs sind die Wahrheit (§H.1).
                } else {
                    dto.Text = text.Text;
                }

                dto.HyphenationEnabled = text.HyphenationEnabled;
                dto.HyphenationLanguage = text.HyphenationLanguage;
                dto.TextPadding = ToInsets(text.Padding);
                // Top is the default and is stored as null. FromObject maps null back to Top, so
                // only other alignments show up in the JSON.
                dto.TextVerticalAlignment = text.VerticalAlignment == VerticalAlignment.Top ? null : text.VerticalAlignment;
                // Only the fact that line numbering is on is stored, not the state object. On read
                // the frame is attached to the document's shared LineNumbers, which
                // ToLayoutDocument sets before any objects are created.
                dto.LineNumbered = text.LineNumbers is not null;

                return dto;

            // A float-clear marker has no properties of its own; the shared properties above are
            // all it carries.
            case FloatClearMarker:
                dto.Kind = KdocObjectKind.FloatClear;
                return dto;

            // A connector names its source and target by frame name and copies glue, routing, gap,
            // stroke, dash and arrow settings. Its line ends are stored as StartLineEnd and
            // EndLineEnd, the same properties shapes use.
            case ConnectorFrame connector:
                dto.Kind = KdocObjectKind.Connector;
                dto.SourceName = connector.SourceName;
                dto.TargetName = connector.TargetName;
                dto.SourceGlue = connector.SourceGlue;
                dto.TargetGlue = connector.TargetGlue;
                dto.Routing = connector.Routing;
                dto.Gap = connector.Gap;
                dto.StrokeColor = connector.StrokeColor;
                dto.LineWidth = connector.LineWidth;
                dto.Dash = connector.Dash;
                dto.ArrowAtTarget = connector.ArrowAtTarget;
                dto.ArrowAtSource = connector.ArrowAtSource;
                dto.ArrowSize = connector.ArrowSize;
                dto.StartLineEnd = connector.SourceEnd;
                dto.EndLineEnd = connector.TargetEnd;
                return dto;

            // Shapes carry geometry, fill and stroke settings. Color spaces and the gradient can
            // raise report entries, but a failure there leaves only that property null; the shape
            // is still written.
            case ShapeFrame shape: {
                    dto.Kind = KdocObjectKind.Shape;
                    dto.Shape = shape.Kind;

                    IReadOnlyList<(double X, double Y)>? points = shape.Points;
                    // The point list is flattened into an array twice as long: [(10,20),(30,40)]
                    // gives [10,20,30,40]. A null or empty list leaves Points unset.
                    if (points is { Count: > 0 }) {
                        double[] flat = new double[points.Count * 2];

                        for (int i = 0; i < points.Count; i++) {
                            flat[i * 2] = points[i].X;
                            flat[i * 2 + 1] = points[i].Y;
                        }

                        dto.Points = flat;
                    }

                    dto.ShapeClosed = shape.Closed;
                    dto.PathSegments = shape.PathSegments;
                    dto.EvenOdd = shape.EvenOdd;
                    dto.FillOpacity = shape.FillOpacity;
                    dto.StrokeOpacity = shape.StrokeOpacity;
                    dto.FillHatch = shape.FillHatch;
                    dto.FillColor = shape.FillColor;
                    dto.StrokeColor = shape.StrokeColor;
                    dto.LineWidth = shape.LineWidth;
                    dto.Dash = shape.Dash;
                    dto.LineCap = shape.LineCap;
                    dto.LineJoin = shape.LineJoin;
                    dto.DashLengths = shape.DashLengths;
                    dto.StartLineEnd = shape.StartLineEnd;
                    dto.EndLineEnd = shape.EndLineEnd;
                    // Each color space is reported under its own sub-path, e.g.
                    // objects[2].fillColorSpace, so an error names the exact property.
                    dto.FillColorSpace = ToColorSpace(shape.FillColorSpace, report, part, path + ".fillColorSpace");
                    dto.FillTints = shape.FillTints;
                    dto.StrokeTints = shape.StrokeTints;
                    dto.StrokeColorSpace = ToColorSpace(shape.StrokeColorSpace, report, part, path + ".strokeColorSpace");
                    dto.FillGradient = ToGradient(shape.FillGradient, report, part, path + ".fillGradient");
                    dto.DropShadowOutline = shape.DropShadowFollowsOutline;
                    // Contours, stroke bands, patterns, clip path, mesh shading, image fill and
                    // overprint are handled by ToShapeExtras so that this case stays short.
                    ToShapeExtras(shape, dto);

                    return dto;
                }

            // Images keep fit, alignment and crop. The pixel data is not stored in the JSON, only
            // a resource name under which the image has to appear in the package.
            case ImageFrame image: {
                    dto.Kind = KdocObjectKind.Image;
                    dto.Fit = image.Fit;
                    dto.Alignment = image.Alignment;
                    dto.CropScale = image.CropScale;
                    dto.CropOffsetX = image.CropOffsetX;
                    dto.CropOffsetY = image.CropOffsetY;

                    // Der Ressourcenname ist der SourcePath oder ein aus den Bytes abgeleiteter Name (§I.1).
                    string source1 = image.SourcePath ?? string.Empty;
                    // A non-empty SourcePath such as "resources/logo.png" is used as it stands.
                    // Otherwise KdocFormat derives a name from the image bytes, and a null result
                    // is treated as an image without content.
                    string? resourceName = source1.Length > 0 ? source1 : KdocFormat.ImplicitImageName(image.ImageBytes.Span);
                    if (resourceName is null) {
                        report.Error(part, path,
                            "Dieser Bildrahmen hat weder Bytes noch einen SourcePath. Ein Bild wird im Paket als eigener " +
                            "Eintrag abgelegt und im JSON beim Namen genannt; ohne Inhalt laesst sich weder das eine " +
                            "noch das andere. Setze Bilddaten oder SourcePath = \"resources/logo.png\".");

                        return null;
                    }

                    // On read, FromObject looks up exactly this name in the resources and reports
                    // an error if it is absent.
                    dto.Source = resourceName;
                    return dto;
                }

            // The table body, including cells and their nested objects at depth + 1, is built by
            // ToTable.
            case TableFrame table:
                dto.Kind = KdocObjectKind.Table;
                dto.Table = ToTable(table, report, part, path, depth);

                return dto;

            // Lists go through ToList, which runs item runs through ToRuns at the same depth.
            case ListFrame list:
                dto.Kind = KdocObjectKind.List;
                dto.List = ToList(list, report, part, path, depth);

                return dto;

            // Group members are converted at depth + 1 with the path suffix .items[i]. Rejected
            // members are dropped, and the group keeps the others in order.
            case ObjectGroup group: {
                    dto.Kind = KdocObjectKind.Group;
                    dto.Items = [];

                    for (int i = 0; i < group.Items.Count; i++) {
                        KdocObject? item1 = ToObject(group.Items[i], report, part, path + ".items[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                            depth + 1);

                        if (item1 is not null) {
                            dto.Items.Add(item1);
                        }
                    }

                    return dto;
                }

            // Box settings go through ToBox and the children through ToChildren, which adds one
            // nesting level.
            case BoxFrame box:
                dto.Kind = KdocObjectKind.Box;
                dto.Box = ToBox(box, report, part, path);
                dto.Items = ToChildren(box.Items, report, part, path, depth);

                return dto;

            // A flex container stores direction, justification, item alignment and gap, plus its
            // children one level deeper.
            case FlexFrame flex:
                dto.Kind = KdocObjectKind.Flex;
                dto.Flex = new KdocFlex { Direction = flex.Direction, Justify = flex.Justify, AlignItems = flex.AlignItems, Gap = flex.Gap };
                dto.Items = ToChildren(flex.Items, report, part, path, depth);

                return dto;

            // Only the column tracks are stored, each as fraction or fixed value. On read an empty
            // track list becomes a single fraction track of 1.
            case GridFrame grid: {
                    dto.Kind = KdocObjectKind.Grid;
                    KdocGrid dtoGrid = new() { ColumnGap = grid.ColumnGap, RowGap = grid.RowGap };

                    foreach (GridTrack track in grid.Columns) {
                        dtoGrid.Columns.Add(new KdocGridTrack { IsFraction = track.IsFraction, Value = track.Value });
                    }

                    dto.Grid = dtoGrid;
                    dto.Items = ToChildren(grid.Items, report, part, path, depth);

                    return dto;
                }

            case DropCapFrame dropCap:
                dto.Kind = KdocObjectKind.DropCap;
                dto.DropCap = new KdocDropCap {
                    Text = dropCap.Text,
                    LineCount = dropCap.Cap.LineCount,
                    CharacterCount = dropCap.Cap.CharacterCount,
                    Style = CheckStyle(dropCap.Style, report, part, path),
                    InitialColor = dropCap.InitialColor,
                };

                return dto;

            // The layer is stored by name only. Content goes one level deeper, and if it is
            // rejected the frame is still written with Content null; FromObject then uses an empty
            // TextFrame in its place.
            case ConditionalFrame conditional:
                dto.Kind = KdocObjectKind.Conditional;
                dto.Visible = conditional.Visible;
                dto.LayerName = conditional.Layer?.Name;

                dto.Content = ToObject(conditional.Content, report, part, path + ".content", depth + 1);
                return dto;

            // The columns' children are copied into an array so they can be passed as the
            // read-only list that ToChildren expects.
            case ColumnsFrame columns:
                dto.Kind = KdocObjectKind.Columns;
                dto.Columns = new KdocColumns {
                    Count = columns.Count,
                    Gap = columns.Gap,
                };

                dto.Items = ToChildren([.. columns.Children], report, part, path, depth);

                return dto;

            // Rotated text stores text, style and direction.
            case RotatedFrame rotatedText:
                dto.Kind = KdocObjectKind.RotatedText;
                dto.Text = rotatedText.Text;
                dto.Style = CheckStyle(rotatedText.Style, report, part, path);
                dto.Clockwise = rotatedText.Clockwise;

                return dto;

            // A chart stores kind, label size, categories, axis color, its series with their
            // extensions, and the title with its runs and settings. Each list is appended in
            // source order.
            case ChartFrame chart: {
                    dto.Kind = KdocObjectKind.Chart;
                    dto.Chart = new KdocChart {
                        Kind = chart.Kind,
                        LabelSize = chart.LabelSize,
                    };

                    foreach (string c in chart.Categories) {
                        dto.Chart.Categories.Add(c);
                    }

                    // The axis color is a component list. On read an empty list leaves the chart's
                    // own AxisColor unchanged.
                    dto.Chart.AxisColor.AddRange(chart.AxisColor);

                    // Each series keeps its values and, when set, its color. The other series
                    // settings are copied by CopySeriesExtensions.
                    foreach (ChartSeries series in chart.Series) {
                        KdocChartSeries kdocSeries = new() { Name = series.Name };
                        kdocSeries.Values.AddRange(series.Values);

                        IReadOnlyList<double>? seriesColor = series.Color;
                        if (seriesColor is not null) {
                            kdocSeries.Color.AddRange(seriesColor);
                        }

                        CopySeriesExtensions(series, kdocSeries);
                        dto.Chart.Series.Add(kdocSeries);
                    }

                    dto.Chart.Title = chart.Title;

                    IReadOnlyList<StyledRun>? titleRuns = chart.TitleRuns;

                    if (titleRuns is { Count: > 0 }) {
                        dto.Chart.TitleRuns = titleRuns.Select(r =>
                                                                   new KdocRun(r.Text, r.Style is null ? null : CheckStyle(r.Style, report,
                                                                           part, path + ".titleRuns"), r.Hyphenate, r.HyphenationLanguage))
                            .ToList();
                    }
                    dto.Chart.TitleSize = chart.TitleSize;
                    dto.Chart.Legend = chart.Legend;
                    dto.Chart.BarDirection = chart.BarDirection;
                    dto.Chart.Grouping = chart.Grouping;
                    dto.Chart.RadarStyle = chart.RadarStyle;
                    dto.Chart.HoleSize = chart.HoleSize;
                    dto.Chart.FirstSliceAngle = chart.FirstSliceAngle;
                    dto.Chart.GapWidth = chart.GapWidth;
                    dto.Chart.Overlap = chart.Overlap;
                    dto.Chart.BubbleScale = chart.BubbleScale;
                    dto.Chart.View3D = chart.View3D;
                    dto.Chart.VaryColors = chart.VaryColors;
                    dto.Chart.DataLabels = chart.DataLabels;
                    dto.Chart.ValueAxis = chart.ValueAxis;
                    dto.Chart.CategoryAxis = chart.CategoryAxis;
                    dto.Chart.SecondaryValueAxis = chart.SecondaryValueAxis;
                    dto.Chart.HighLowLines = chart.HighLowLines;

                    return dto;
                }

            // Text on a path keeps text, font and size. The path points are flattened to x,y pairs
            // and the color to a component list.
            case TextPathFrame textPath: {
                    dto.Kind = KdocObjectKind.TextPath;
                    KdocTextPath kdocTextPath = new() {
                        Text = textPath.Text,
                        Font = textPath.Font,
                        FontSize = textPath.FontSize,
                    };

                    foreach ((double x, double y) in textPath.Path) {
                        kdocTextPath.Path.Add(x);
                        kdocTextPath.Path.Add(y);
                    }

                    kdocTextPath.Color.AddRange(textPath.Color);
                    dto.TextPath = kdocTextPath;

                    return dto;
                }

            // Types not matched above are offered to the registered object-kind extensions. If one
            // claims the object, the kind is Erweiterung and the extension fills the DTO; when it
            // returns false the object is dropped.
            default:
                // Erweiterungen, die ein .kdoc-Objektarten-Modul (z. B. AlnoTo.Layout.Math) beitraegt.
                // Was keines traegt, wird benannt abgelehnt, nie still verworfen.
                KdocObjektart? artenMerkmal = KdocObjektarten.ZuLayout(source);
                if (artenMerkmal is not null) {
                    dto.Kind = KdocObjectKind.Erweiterung;
                    dto.ArtName = artenMerkmal.Name;
                    if (!artenMerkmal.AusLayout(source, dto, new KdocAusLayout(report, part, path, depth))) {
                        return null;
                    }

                    return dto;
                }

                // Neither a known type nor an extension: the object is reported with its type name
                // and not written.
                report.Error(part, path,
                    "Objekte vom Typ '" + source.GetType().Name + "' traegt .kdoc nicht. Sie werden ausdruecklich abgelehnt, " +
                    "statt still verschluckt zu werden.");

                return null;
        }
    }

    /// <summary>Die Laeufe und die Absatzwechsel, die einer Textsequenz innewohnen (§H.1).</summary>
    public static List<KdocRun> ToRuns(IReadOnlyList<StyledRun> runs, KdocValidationReport report, string part, string path,
        int depth) {
        // Produces exactly one KdocRun per StyledRun, in order. FromRuns relies on this when it
        // pairs both lists by index.
        List<KdocRun> list = new(runs.Count);

        for (int i = 0; i < runs.Count; i++) {
            StyledRun run = runs[i];
            KdocRun dto = new(run.Text, run.Style is null ? null : CheckStyle(run.Style, report, part, path + ".runs"), run.Hyphenate,
                              run.HyphenationLanguage) {
                ParagraphStyle = run.ParagraphStyle is null ? null : CheckStyle(run.ParagraphStyle, report, part, path + ".runs"),
            };
            // Link, anchor, language, highlight, cross reference and color scheme are copied by
            // ToRunLaufmerkmale.
            dto = ToRunLaufmerkmale(dto, run);

            // Only AnchoredObject is carried as an inline object. Any other inline type keeps the
            // run with its text and only raises a warning.
            if (run.Inline is not null) {
                // Ein verankertes Objekt im Text wird mitgeschrieben (§IH.1). Andere Inline-Kaesten haben in .kdoc
                // keine Entsprechung — sie werden gemeldet, der Platzhalter bleibt stehen (§3.3).
                if (run.Inline is AnchoredObject anchored) {
                    // The record copy keeps every other property. If ToObject rejects the anchored
                    // content, InlineObject stays null and FromRuns reads the run back as plain
                    // text.
                    dto = dto with {
                        InlineObject = ToObject(anchored.Inner, report, part, path + ".runs[" + i.ToString(CultureInfo.InvariantCulture) + "].inline",
                            depth + 1),
                        InlineWidth = anchored.Width,
                        InlineAscent = anchored.Ascent,
                        InlineDescent = anchored.Descent,
                    };
                }
                else {
                    // A warning, not an error: the run is still written, and only the inline box
                    // is lost.
                    report.Warning(part, path + ".runs[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        "Der Inline-Kasten '" + run.Inline.GetType().Name + "' hat in .kdoc keine Entsprechung; an seiner Stelle " +
                        "bleibt nur der Platzhalter stehen.");
                }
            }

            list.Add(dto);
        }

        return list;
    }

    /// <summary>Die Laeufe zurueck; verankerte Inline-Objekte werden mit <paramref name="resources"/> wiederhergestellt (§H.1).</summary>
    public static List<StyledRun> FromRuns(IReadOnlyList<KdocRun> runs, Func<string, ReadOnlyMemory<byte>?> resources,
        KdocValidationReport report, string part, string itemName, LayoutDocument layout) {
        // Rebuilds the runs in two passes. The first creates one StyledRun per stored run, turning
        // runs with a readable InlineObject into anchored runs. The second pass restores the
        // per-run extras by index.
        List<StyledRun> list = new(runs.Count);

        foreach (KdocRun dto in runs) {
            // If the inline object cannot be rebuilt, FromObject returns null and the code below
            // falls through to a plain text run. Each stored run therefore still yields exactly
            // one entry.
            if (dto.InlineObject is not null) {
                LayoutObject? inner = FromObject(dto.InlineObject, resources, report, part, itemName, layout);

                if (inner is not null) {
                    // ToRun builds the anchored run with the stored character style; the with
                    // expression then adds hyphenation and the paragraph style.
                    list.Add(new AnchoredObject(inner, dto.InlineWidth, dto.InlineAscent, dto.InlineDescent).ToRun(dto.Style) with {
                        Hyphenate = dto.Hyphenate,
                        HyphenationLanguage = dto.HyphenationLanguage,
                        ParagraphStyle = dto.ParagraphStyle,
                    });

                    continue;
                }
            }

            // A run without an inline object, or whose inline object failed, becomes a plain
            // styled text run.
            list.Add(new StyledRun(dto.Text, dto.Style) {
                Hyphenate = dto.Hyphenate,
                HyphenationLanguage = dto.HyphenationLanguage,
                ParagraphStyle = dto.ParagraphStyle,
            });
        }

        // The indices line up because the first loop added exactly one entry per stored run. With
        // runs of length 3, list[0..2] are paired with runs[0..2].
        for (int i = 0; i < list.Count; i++) {
            list[i] = FromRunLaufmerkmale(list[i], runs[i]);
        }

        return list;
    }

    /// <summary>Die weiteren Kontur- und Fuellmerkmale einer Form (§HA.2).</summary>
    private static void ToShapeExtras(ShapeFrame shape, KdocObject dto) {
        // Each contour is flattened separately into x,y pairs: the contour [(0,0),(5,0),(5,5)]
        // becomes [0,0,5,0,5,5]. Empty or missing contour lists are not written.
        if (shape.Contours is { Count: > 0 } contours) {
            dto.Contours = contours
                .Select(c => (IReadOnlyList<double>)new List<double>(c.SelectMany(p => new[] { p.X, p.Y })))
                .ToList();
        }
        // Stroke bands become alternating offset and width values: bands (0,1) and (2,0.5) become
        // [0,1,2,0.5].
        if (shape.StrokeBands is { Count: > 0 } bands) {
            dto.StrokeBands = new List<double>(bands.SelectMany(b => new[] { b.Offset, b.Width }));
        }

        // A tiling pattern stores its size and steps. Its content is produced by
        // KdocDokumentErweiterungen.MusterInhalt and rebuilt on read by TilingPattern.FromContent.
        if (shape.FillPattern is { } pattern) {
            dto.FillPattern = new KdocTilingPattern
            {
                Width = pattern.Width,
                Height = pattern.Height,
                XStep = pattern.XStep,
                YStep = pattern.YStep,
                Content = KdocDokumentErweiterungen.MusterInhalt(pattern),
            };
        }

        dto.ShapeClipPath = shape.ClipPathShape;

        // The mesh shading's data is copied with ToArray into the DTO, together with the bit
        // widths and the decode array needed to interpret it again.
        if (shape.FillMeshShading is { } mesh) {
            dto.FillMeshShading = new KdocMeshShading
            {
                ShadingType = mesh.ShadingType,
                ColorSpaceKind = mesh.ColorSpaceKind,
                BitsPerCoordinate = mesh.BitsPerCoordinate,
                BitsPerComponent = mesh.BitsPerComponent,
                BitsPerFlag = mesh.BitsPerFlag,
                Decode = mesh.Decode,
                VerticesPerRow = mesh.VerticesPerRow,
                Data = mesh.Data.ToArray(),
            };
        }

        // The fill image's name is derived by KdocFormat.ContentResourceName from the prefix
        // "resources/", the tag "fill" and the image bytes. Crop and fill rectangles are written
        // as fractions via ToFractions.
        if (shape.FillImage is { } image) {
            dto.FillImage = new KdocImageFill
            {
                Source = KdocFormat.ContentResourceName("resources/", "fill", image.ImageBytes),
                Mode = image.Mode,
                SourceCrop = ToFractions(image.SourceCrop),
                FillRect = ToFractions(image.FillRect),
                TileOffsetX = image.TileOffsetX,
                TileOffsetY = image.TileOffsetY,
                TileScaleX = image.TileScaleX,
                TileScaleY = image.TileScaleY,
            };
        }

        // Overprint flags are copied for both fill and stroke.
        dto.FillOverprint = shape.FillOverprint;
        dto.StrokeOverprint = shape.StrokeOverprint;
    }

    /// <summary>
    /// Fractional insets are written in left, top, right, bottom order, which differs from ToInsets
    /// (top, right, bottom, left). FractionalInsets.None is written as null.
    /// </summary>
    private static IReadOnlyList<double>? ToFractions(FractionalInsets insets) {
        return insets == FractionalInsets.None ? null : new[] { insets.Left, insets.Top, insets.Right, insets.Bottom };
    }

    /// <summary>
    /// Exactly four values are required. For example [0.1,0,0.2,0] gives Left 0.1 and Right 0.2.
    /// Null or any other count yields FractionalInsets.None.
    /// </summary>
    private static FractionalInsets FromFractions(IReadOnlyList<double>? values) {
        return values is not { Count: 4 }
            ? FractionalInsets.None
            : new FractionalInsets(values[0], values[1], values[2], values[3]);
    }

    /// <summary>
    /// The reverse of ToShapeExtras. Contours and bands are unflattened, and pattern and mesh
    /// shading are rebuilt, with an ArgumentException reported instead of thrown. The fill image is
    /// loaded by name from the resources. Every failure affects only that one property; the shape
    /// is still returned.
    /// </summary>
    private static void FromShapeExtras(KdocObject dto, ShapeFrame shape, Func<string, ReadOnlyMemory<byte>?> resources,
        KdocValidationReport report, string part, string itemName) {
        if (dto.Contours is { Count: > 0 } contours) {
            List<IReadOnlyList<(double X, double Y)>> parsed = new(contours.Count);

            foreach (IReadOnlyList<double> values in contours) {
                List<(double X, double Y)> contour = new(values.Count / 2);

                // Values are taken in pairs, and a trailing odd value is dropped: five numbers
                // give two points.
                for (int j = 0; j + 1 < values.Count; j += 2) {
                    contour.Add((values[j], values[j + 1]));
                }
                parsed.Add(contour);
            }

            shape.Contours = parsed;
        }

        // At least one offset and width pair is required. A list of three numbers yields one band
        // and drops the last value.
        if (dto.StrokeBands is { Count: >= 2 } bands) {
            List<(double Offset, double Width)> parsedBands = new(bands.Count / 2);

            for (int j = 0; j + 1 < bands.Count; j += 2) {
                parsedBands.Add((bands[j], bands[j + 1]));
            }
            shape.StrokeBands = parsedBands;
        }

        if (dto.FillPattern is { } pattern) {
            // If the stored pattern is rejected, the error is reported under the item's path and
            // FillPattern stays unset.
            try {
                shape.FillPattern = TilingPattern.FromContent(pattern.Width, pattern.Height, pattern.XStep, pattern.YStep, pattern.Content);
            } catch (ArgumentException ex) {
                report.Error(part, Where(itemName), "Das Kachelmuster liess sich nicht wiederherstellen: " + ex.Message);
            }
        }

        shape.ClipPathShape = dto.ShapeClipPath;

        if (dto.FillMeshShading is { } mesh) {
            // The mesh constructor's ArgumentException is turned into a report entry, so a bad
            // mesh leaves the fill empty instead of aborting the whole load.
            try {
                shape.FillMeshShading = new MeshShadingFill(mesh.ShadingType, mesh.ColorSpaceKind, mesh.BitsPerCoordinate, mesh.BitsPerComponent,
                    mesh.BitsPerFlag, mesh.Decode, mesh.VerticesPerRow, mesh.Data);
            } catch (ArgumentException ex) {
                report.Error(part, Where(itemName), "Die Mesh-Schattierung liess sich nicht wiederherstellen: " + ex.Message);
            }
        }

        // The image fill is restored only when LoadResource finds the bytes. A missing resource
        // has already been reported there, and FillImage stays unset.
        if (dto.FillImage is { } image && LoadResource(image.Source, "Bild als Fuellung", resources, report, part, itemName) is { } data) {
            shape.FillImage = new ShapeImageFill(data.ToArray()) {
                Mode = image.Mode,
                SourceCrop = FromFractions(image.SourceCrop),
                FillRect = FromFractions(image.FillRect),
                TileOffsetX = image.TileOffsetX,
                TileOffsetY = image.TileOffsetY,
                TileScaleX = image.TileScaleX,
                TileScaleY = image.TileScaleY,
            };
        }

        shape.FillOverprint = dto.FillOverprint;
        shape.StrokeOverprint = dto.StrokeOverprint;
    }

    /// <summary>
    /// Converts container children at depth + 1 with the path suffix .items[i]. Rejected children
    /// are left out, so the result can be shorter than the input.
    /// </summary>
    private static List<KdocObject> ToChildren(IReadOnlyList<LayoutObject> children, KdocValidationReport report, string part,
        string path, int depth) {
        List<KdocObject> result = [];

        for (int i = 0; i < children.Count; i++) {
            KdocObject? child = ToObject(children[i], report, part, path + ".items[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                depth + 1);

            if (child is not null) {
                result.Add(child);
            }
        }

        return result;
    }

    /// <summary>
    /// Maps box padding, margin, borders, size limits, clipping, corner radii, outline and
    /// transform. Borders go through ToLine, which can report a color-space error under .borderTop
    /// and similar sub-paths.
    /// </summary>
    private static KdocBox ToBox(BoxFrame box, KdocValidationReport report, string part, string path) {
        KdocBox dto = new() {
            Padding = ToInsets(box.Padding),
            Margin = ToInsets(box.Margin),
            BorderTop = ToLine(box.BorderTop, report, part, path + ".borderTop"),
            BorderRight = ToLine(box.BorderRight, report, part, path + ".borderRight"),
            BorderBottom = ToLine(box.BorderBottom, report, part, path + ".borderBottom"),
            BorderLeft = ToLine(box.BorderLeft, report, part, path + ".borderLeft"),
            CollapseChildMargins = box.CollapseChildMargins,
            Width = box.Width,
            Alignment = box.Alignment,
            Spacing = box.Spacing,
            ClipPathShape = box.ClipPathShape,
            ClipOverflow = box.ClipOverflow,
            CornerRadius = box.CornerRadius,
            CornerRadiiPoints = box.CornerRadiiPoints,
            CornerRadiiPercent = box.CornerRadiiPercent,
            MinWidth = box.MinWidth,
            MaxWidth = box.MaxWidth,
            MinHeight = box.MinHeight,
            Height = box.Height,
            MaxHeight = box.MaxHeight,
            Outline = ToLine(box.Outline, report, part, path + ".outline"),
            OutlineOffset = box.OutlineOffset,
            Transform = box.Transform,
            TransformOriginX = box.TransformOriginX,
            TransformOriginY = box.TransformOriginY,
        };

        // Color and gradient are both stored when present. FromBoxFill gives the gradient priority
        // on read.
        if (box.Background is { } background) {
            dto.BackgroundColor = background.Color;
            dto.BackgroundGradient = ToGradient(background.Gradient, report, part, path + ".background");
        }

        // The box shadow is stored in the same KdocShadow shape used for the drop shadow of any
        // object.
        if (box.Shadow is { } shadow) {
            dto.Shadow = new KdocShadow {
                OffsetX = shadow.OffsetX,
                OffsetY = shadow.OffsetY,
                Color = shadow.Color,
                Opacity = shadow.Opacity,
                Blur = shadow.Blur,
            };
        }

        return dto;
    }

    /// <summary>Nur verbindliche (nicht-Null) Seitenabstaende — Null-Abstaende bleiben als Standard weg.</summary>
    private static IReadOnlyList<double>? ToInsets(BoxInsets insets) {
        // Insets are written in top, right, bottom, left order, and all four zero gives null. For
        // example Top 2, Right 0, Bottom 2, Left 0 becomes [2,0,2,0].
        return insets is { Top: 0d, Right: 0d, Bottom: 0d, Left: 0d }
            ? null
            : new[] { insets.Top, insets.Right, insets.Bottom, insets.Left };
    }

    private static BoxInsets FromInsets(IReadOnlyList<double>? values) {
        // Exactly four values in top, right, bottom, left order are needed. Null or any other
        // count falls back to BoxInsets.Zero.
        return values is not { Count: 4 } ? BoxInsets.Zero : new BoxInsets(values[0], values[1], values[2], values[3]);
    }

    /// <summary>
    /// Formats report path indices culture-independently, so "rows[1000]" never carries a group
    /// separator.
    /// </summary>
    private static string Invariant(int value) {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Den geraetezugewandten Farbraum als Farbabsicht; anderes wird abgelehnt (§IH.2).</summary>
    private static KdocColorSpace? ToColorSpace(Grafik.Farbraum? source, KdocValidationReport report, string part, string path) {
        // Maps the three supported color-space types to their Kdoc kind. Any other space, for
        // example an ICC-based one, is reported with a key from Schluessel, and the property ends
        // up null.
        if (source is null) {
            return null;
        }
        switch (source) {
            case Grafik.GeraeteFarbraum device:
                return new KdocColorSpace { Kind = KdocColorSpaceKind.Device, Name = device.Name };
            case Grafik.Sonderfarbe spot:
                // A single spot color becomes a Separation space with one colorant name and one
                // full-tone component array.
                return new KdocColorSpace { Kind = KdocColorSpaceKind.Separation, Colorants = { spot.Name }, Solids = { spot.Vollton.ToArray() } };
            // A blend becomes DeviceN with parallel lists: the n-th name belongs to the n-th
            // solid.
            case Grafik.Sonderfarbmischung blend: {
                    KdocColorSpace mischung = new() { Kind = KdocColorSpaceKind.DeviceN };
                    mischung.Colorants.AddRange(blend.Namen);
                    foreach (IReadOnlyList<double> solid in blend.Volltoene) {
                        mischung.Solids.Add(solid.ToArray());
                    }
                    return mischung;
                }
            // Any other space type falls through to this case. The null return leaves the owning
            // property null while the object itself is kept.
            default:
                report.Error(part, path,
                    $"Dieser Farbraum ('{Schluessel(source)}') laesst sich nicht als Absicht ablegen. Getragen werden Geraeteraeume, " +
                    "Sonderfarben (PdfColorSpace.Spot) und Mehrfarb-Raeume (PdfColorSpace.SpotBlend). Ein ICC-Profil " +
                    "gehoert in die Ausgabeabsicht, nicht in eine Flaechenfuellung, und ein /Indexed-Raum ist eine " +
                    "Palette, kein Fuellwert — beide werden benannt abgelehnt, statt die Farbe stillschweigend zu verlieren.");
                return null;
        }
    }

    /// <summary>Der Verlauf als .kdoc-Absicht (§IH.2).</summary>
    private static KdocGradient? ToGradient(FrameGradient? source, KdocValidationReport report, string part, string path) {
        // Null stays null. Otherwise the geometry, extend flags, path settings, opacity stops and
        // placement are copied, and the color space goes through ToColorSpace under the sub-path
        // .colorSpace.
        if (source is null) {
            return null;
        }
        // The path kind is encoded as a string: not a path gives null, otherwise "outline",
        // "circle" or "rect". FromGradient switches on the same three strings.
        KdocGradient gradient = new() {
            Radial = source.IsRadial,
            StartX = source.StartX,
            StartY = source.StartY,
            EndX = source.EndX,
            EndY = source.EndY,
            Radius = source.Radius,
            ColorSpace = ToColorSpace(source.ColorSpace, report, part, path + ".colorSpace"),
            ExtendStart = source.ExtendStart,
            ExtendEnd = source.ExtendEnd,
            Path = !source.IsPath ? null : source.IsOutlinePath ? "outline" : source.IsCirclePath ? "circle" : "rect",
            LinearLight = source.PathLinearLight,
            PathRotation = source.PathRotation,
            RingsRotate = source.PathRingsRotate,
            OpacityStops = source.OpacityStops,
            Placement = source.Placement,
        };

        // Each color stop keeps its position and a copied component array.
        foreach (Grafik.ColorStop s in source.Stops) {
            gradient.Stops.Add(new KdocColorStop(s.Position, s.Components.ToArray()));
        }

        return gradient;
    }

    /// <summary>
    /// Null DTO or an unknown kind gives null. A Device kind maps by name, and any name other than
    /// DeviceGray or DeviceCMYK, including null, maps to RGB.
    /// </summary>
    private static Grafik.Farbraum? FromColorSpace(KdocColorSpace? dto) {
        return dto?.Kind switch {
            KdocColorSpaceKind.Device => dto.Name switch {
                "DeviceGray" => Grafik.Farbraum.Grau,
                "DeviceCMYK" => Grafik.Farbraum.Cmyk,
                _ => Grafik.Farbraum.Rgb,
            },
            KdocColorSpaceKind.Separation => Sonderfarbe(dto.Colorants[0], dto.Solids[0]),
            KdocColorSpaceKind.DeviceN => Sonderfarbmischung(dto.Colorants, dto.Solids),
            _ => null,
        };
    }

    /// <summary>
    /// Validates before building. A blank colorant name or a solid without exactly four CMYK
    /// components throws an ArgumentException that carries the parameter name.
    /// </summary>
    private static Grafik.Farbraum Sonderfarbe(string colorantName, IReadOnlyList<double> cmykSolid) {
        if (string.IsNullOrWhiteSpace(colorantName)) {
            throw new ArgumentException("Ein Farbmittelname darf nicht leer sein.", nameof(colorantName));
        }
        if (cmykSolid.Count != 4) {
            throw new ArgumentException($"Ein CMYK-Vollton braucht genau 4 Komponenten, hat aber {cmykSolid.Count}.", nameof(cmykSolid));
        }
        return new Grafik.Sonderfarbe(colorantName, cmykSolid.ToArray());
    }

    /// <summary>
    /// Checks run in this order: equal list lengths, four components per solid, a single-name
    /// shortcut, non-empty lists, non-blank names. With ["A","B"] and one solid it throws at the
    /// first check. With two empty lists the first check passes and the empty check throws.
    /// </summary>
    private static Grafik.Farbraum Sonderfarbmischung(IReadOnlyList<string> colorantNames, IReadOnlyList<IReadOnlyList<double>> cmykSolids) {
        if (colorantNames.Count != cmykSolids.Count) {
            throw new ArgumentException($"{colorantNames.Count} Farbmittelnamen, aber {cmykSolids.Count} Volltoene — die Listen muessen gleich lang sein.", nameof(cmykSolids));
        }
        foreach (IReadOnlyList<double> solid in cmykSolids) {
            if (solid.Count != 4) {
                throw new ArgumentException($"Ein CMYK-Vollton braucht genau 4 Komponenten, hat aber {solid.Count}.", nameof(cmykSolids));
            }
        }
        // A one-colorant blend is built as a plain Sonderfarbe, so DeviceN with one name is read
        // back as a separation.
        if (colorantNames.Count == 1) {
            return Sonderfarbe(colorantNames[0], cmykSolids[0]);
        }
        if (colorantNames.Count == 0) {
            throw new ArgumentException("Mindestens ein Farbmittelname wird benoetigt.", nameof(colorantNames));
        }
        foreach (string name in colorantNames) {
            if (string.IsNullOrWhiteSpace(name)) {
                throw new ArgumentException("Ein Farbmittelname darf nicht leer sein.", nameof(colorantNames));
            }
        }
        string[] namen = colorantNames.ToArray();
        // Names and solids are copied into new arrays, so the created space does not share lists
        // with the DTO.
        List<IReadOnlyList<double>> solids = [.. cmykSolids.Select(c => (IReadOnlyList<double>)c.ToArray())];
        return new Grafik.Sonderfarbmischung(namen, solids);
    }

    /// <summary>
    /// Ein Schluessel, der einen Farbraum in Meldungen benennt: Geraeteraeume beim Namen, ICC-Raeume ueber
    /// Komponentenzahl, Profil-Hash und Ersatzraum.
    /// </summary>
    private static string Schluessel(Grafik.Farbraum farbraum)
    {
        // Builds the report key. Device spaces use their name. ICC spaces give
        // "ICC|<components>|<SHA-256 of the profile as hex>|<fallback key or ->", where the
        // fallback key comes from the same method recursively. Other spaces use ToString.
        return farbraum switch
        {
            Grafik.GeraeteFarbraum geraet => geraet.Name,
            Grafik.IccFarbraum icc => $"ICC|{icc.AnzahlKomponenten}|{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(icc.Profil))}|{(icc.Ersatz is { } ers ? Schluessel(ers) : "-")}",
            _ => farbraum.ToString()!,
        };
    }

    /// <summary>Eine flache Koordinatenliste zurueck in Punkte; unter drei Punkten oder bei ungerader Anzahl keine.</summary>
    private static IReadOnlyList<(double X, double Y)>? FromFlatPoints(IReadOnlyList<double>? flat) {
        // At least three points (six numbers) and an even count are required. Four numbers, or
        // seven, give null, so the shape has no points.
        if (flat is null || flat.Count < 6 || flat.Count % 2 != 0) {
            return null;
        }
        List<(double X, double Y)> points = new(flat.Count / 2);
        for (int i = 0; i + 1 < flat.Count; i += 2) {
            points.Add((flat[i], flat[i + 1]));
        }
        return points;
    }

    /// <summary>
    /// A gradient needs at least two stops. Fewer makes the whole gradient null, and the owning
    /// fill falls back to having none.
    /// </summary>
    private static FrameGradient? FromGradient(KdocGradient? dto) {
        if (dto is not { Stops.Count: >= 2 }) {
            return null;
        }

        // A missing or unknown color space defaults to RGB. Only the radial and linear gradients
        // below take a color space.
        Grafik.Farbraum colorSpace = FromColorSpace(dto.ColorSpace) ?? Grafik.Farbraum.Rgb;
        Grafik.ColorStop[] stops = [.. dto.Stops.Select(s => new Grafik.ColorStop(s.Position, s.Components))];
        FrameGradient gradient;
        // The stored path string selects the factory: "outline" builds an outline gradient, while
        // "circle" and "rect" share Path with a flag that is true only for "circle". Anything
        // else, including null, builds radial or linear from the Radial flag.
        switch (dto.Path) {
            case "outline":
                gradient = FrameGradient.Outline(dto.EndX, dto.EndY, stops, dto.LinearLight);
                break;
            case "circle":
            case "rect":
                gradient = FrameGradient.Path(dto.EndX, dto.EndY, dto.Path == "circle", stops, dto.LinearLight, dto.PathRotation,
                    dto.RingsRotate);
                break;
            default:
                gradient = dto.Radial
                    ? FrameGradient.Radial(dto.EndX, dto.EndY, dto.Radius, colorSpace, stops, dto.ExtendStart, dto.ExtendEnd)
                    : FrameGradient.Linear(dto.StartX, dto.StartY, dto.EndX, dto.EndY, colorSpace, stops, dto.ExtendStart, dto.ExtendEnd);
                break;
        }
        // Deckkraftstufen und Platzierung werden nachgetragen.
        IReadOnlyList<OpacityStop>? opacityStops = dto.OpacityStops;
        // Opacity stops are applied only when there are at least two, and placement only when
        // stored. Each is added by returning a new gradient.
        if (opacityStops is { Count: >= 2 }) {
            gradient = gradient.WithOpacityStops(opacityStops);
        }
        GradientPlacement? placement = dto.Placement;
        return placement is null ? gradient : gradient.WithPlacement(placement);
    }

    /// <summary>
    /// Maps table-wide settings, row and column fills, edge lines, merges, per-column hyphenation
    /// and every cell. Each cell's objects go through ToObject at depth + 1. Sorted keys and merges
    /// make the output order independent of dictionary order.
    /// </summary>
    private static KdocTable ToTable(TableFrame source, KdocValidationReport report, string part, string path, int depth) {
        // Header counts of 0 or 1 are stored as -1, and larger counts as they are: 3 stays 3, 1
        // becomes -1. FromTable sets HeaderRowCount and HeaderColumnCount only for values of 0 and
        // up, so -1 leaves the table's own default.
        KdocTable dto = new() {
            BorderWidth = source.BorderWidth,
            BorderColor = source.BorderColor,
            HyphenationEnabled = source.Hyphenation.Enabled,
            HyphenationLanguage = source.Hyphenation.Language,
            HasHeader = source.HasHeader,
            HeaderRows = source.HeaderRowCount > 1 ? source.HeaderRowCount : -1,
            HeaderColumns = source.HeaderColumnCount > 1 ? source.HeaderColumnCount : -1,
            HasHeaderColumn = source.HasHeaderColumn,
            HeaderBackground = source.HeaderBackground,
            RepeatHeader = source.RepeatHeader,
            BorderSpacing = source.BorderSpacing,
            HeaderColumnBackground = source.HeaderColumnBackground,
            OuterTop = ToLine(source.OuterTop, report, part, path + ".outerTop"),
            OuterRight = ToLine(source.OuterRight, report, part, path + ".outerRight"),
            OuterBottom = ToLine(source.OuterBottom, report, part, path + ".outerBottom"),
            OuterLeft = ToLine(source.OuterLeft, report, part, path + ".outerLeft"),
            InnerHorizontal = ToLine(source.InnerHorizontal, report, part, path + ".innerHorizontal"),
            InnerVertical = ToLine(source.InnerVertical, report, part, path + ".innerVertical"),
        };

        dto.Columns.AddRange(source.ColumnWidths);
        // Each row's fill is asked for by index. Only rows with a fill are written, and the row
        // index is kept inside KdocAreaFill so that gaps do not shift rows.
        for (int row = 0; row < source.RowCount; row++) {
            KdocAreaFill? areaFill = ToAreaFill(source.GetRowBackground(row), row, report, part, path + ".rowBackgrounds[" + Invariant(row) + "]");
            if (areaFill is not null) {
                dto.RowBackgrounds.Add(areaFill);
            }
        }

        // Column fills work like row fills, bounded by the number of column widths.
        for (int column = 0; column < source.ColumnWidths.Count; column++) {
            KdocAreaFill? columnFill = ToAreaFill(source.GetColumnBackground(column), column, report, part,
                path + ".columnBackgrounds[" + Invariant(column) + "]");
            if (columnFill is not null) {
                dto.ColumnBackgrounds.Add(columnFill);
            }
        }

        // Row bottom lines are written in ascending row order with their row index. A null line
        // style produces no entry.
        foreach ((int row, TableLineStyle style) in source.RowBottomLines.OrderBy(e => e.Key)) {
            KdocLine? line = ToLine(style, report, part, path + ".rowBottomLines[" + Invariant(row) + "]");
            if (line is not null) {
                dto.RowBottomLines.Add(new KdocEdgeLine(row, line));
            }
        }

        foreach ((int column, TableLineStyle style) in source.ColumnRightLines.OrderBy(e => e.Key)) {
            KdocLine? line = ToLine(style, report, part, path + ".columnRightLines[" + Invariant(column) + "]");
            if (line is not null) {
                dto.ColumnRightLines.Add(new KdocEdgeLine(column, line));
            }
        }

        // Merges are sorted by first row, first column, last row and last column, so the same set
        // of merges always gives the same list.
        foreach (TableMergeRegion region in source.MergeRegions.OrderBy(r => r.Row1).ThenBy(r => r.Col1).ThenBy(r => r.Row2).ThenBy(r => r.Col2)) {
            dto.Merges.Add(new KdocMerge(region.Row1, region.Col1, region.Row2, region.Col2));
        }

        // Per-column hyphenation is written in column order. FromTable skips negative column
        // indices on read.
        foreach ((int column, HyphenationSetting setting) in source.ColumnHyphenations().OrderBy(e => e.Key)) {
            dto.ColumnHyphenation.Add(new KdocColumnHyphenation(column, setting.Enabled, setting.Language));
        }

        // Every row is written with exactly the cells that Row(row) returns. FromTable pads or
        // trims each stored row to the column count.
        for (int row = 0; row < source.RowCount; row++) {
            List<KdocTableCell> rowCells = [];
            IReadOnlyList<TableCell> cells = source.Row(row);

            for (int col = 0; col < cells.Count; col++) {
                string cellPath = path + ".rows[" + Invariant(row) + "][" + Invariant(col) + "]";
                TableCell cell = cells[col];
                KdocTableCell dtoCell = new() {
                    HyphenationEnabled = cell.Hyphenation.Enabled,
                    HyphenationLanguage = cell.Hyphenation.Language,
                    Background = cell.Background,
                    Padding = cell.Padding,
                    Spacing = cell.Spacing,
                    VerticalAlignment = cell.VerticalAlignment,
                    BorderTop = ToLine(cell.BorderTop, report, part, cellPath + ".borderTop"),
                    BorderRight = ToLine(cell.BorderRight, report, part, cellPath + ".borderRight"),
                    BorderBottom = ToLine(cell.BorderBottom, report, part, cellPath + ".borderBottom"),
                    BorderLeft = ToLine(cell.BorderLeft, report, part, cellPath + ".borderLeft"),
                    BackgroundGradient = ToGradient(cell.BackgroundGradient, report, part, cellPath + ".backgroundGradient"),
                };

                // A background image is stored only by its source name. Bytes without a name are
                // reported, and the cell is written without an image reference.
                if (cell.BackgroundImage is { Length: > 0 }) {
                    if (string.IsNullOrEmpty(cell.BackgroundImageSource)) {
                        report.Error(part, cellPath,
                            "Diese Zelle hat ein BackgroundImage, aber keinen BackgroundImageSource. Setze z. B. " +
                            "BackgroundImageSource = \"resources/zellbild.png\".");
                    }
                    else {
                        dtoCell.BackgroundImageSource = cell.BackgroundImageSource;
                        dtoCell.BackgroundImageFit = cell.BackgroundImageFit;
                    }
                }

                // Cell objects nest one level deeper than the table, with paths like
                // rows[2][1].objects[0].
                for (int i = 0; i < cell.Objects.Count; i++) {
                    KdocObject? object1 = ToObject(cell.Objects[i], report, part,
                        cellPath + ".objects[" + i.ToString(CultureInfo.InvariantCulture) + "]", depth + 1);

                    if (object1 is not null) {
                        dtoCell.Objects.Add(object1);
                    }
                }

                rowCells.Add(dtoCell);
            }

            dto.Rows.Add(rowCells);
        }

        return dto;
    }

    /// <summary>
    /// Null stays null. Width, color, dash and tints are copied, and the color space goes through
    /// ToColorSpace under the sub-path .colorSpace.
    /// </summary>
    private static KdocLine? ToLine(TableLineStyle? style, KdocValidationReport report, string part, string path) {
        return style is null
            ? null
            : new KdocLine { Width = style.Width, Color = style.Color, Dash = style.Dash, ColorSpace = ToColorSpace(style.ColorSpace, report, part, path + ".colorSpace"), Tints = style.Tints };
    }

    /// <summary>
    /// The fill keeps its row or column index, its color and its gradient. The gradient is
    /// converted under the sub-path .gradient.
    /// </summary>
    private static KdocAreaFill? ToAreaFill(TableAreaFill? fill, int index, KdocValidationReport report, string part, string path) {
        return fill is null ? null : new KdocAreaFill(index, fill.Color, ToGradient(fill.Gradient, report, part, path + ".gradient"));
    }

    /// <summary>Eine zeilen- oder spaltengebundene Flaeche aus der Absicht zurueckholen — Farbfuellung oder Verlauf.</summary>
    private static TableAreaFill? FromAreaFill(KdocAreaFill dto) {
        // A readable gradient takes priority over a color. An entry whose gradient has fewer than
        // two stops and which has no color gives null.
        FrameGradient? gradient = FromGradient(dto.Gradient);
        if (gradient is not null) {
            return TableAreaFill.Verlauf(gradient);
        }

        IReadOnlyList<double>? color = dto.Color;
        return color is null ? null : TableAreaFill.Solid(color);
    }

    /// <summary>Eine Box-Fuellung aus der Absicht zurueckholen — Farbfuellung oder Verlauf.</summary>
    private static TableAreaFill? FromBoxFill(KdocBox dto) {
        // Same priority as FromAreaFill: a gradient with at least two stops wins, then
        // BackgroundColor, otherwise no background.
        FrameGradient? gradient = FromGradient(dto.BackgroundGradient);
        if (gradient is not null) {
            return TableAreaFill.Verlauf(gradient);
        }

        IReadOnlyList<double>? color = dto.BackgroundColor;
        return color is null ? null : TableAreaFill.Solid(color);
    }

    /// <summary>
    /// Maps list settings, levels and items. Each item gets its own path, e.g. items[4], for the
    /// reports of its style and runs.
    /// </summary>
    private static KdocList ToList(ListFrame source, KdocValidationReport report, string part, string path, int depth) {
        KdocList dto = new() {
            Marker = source.Marker,
            MarkerWidth = source.MarkerWidth,
            Indent = source.Indent,
            ItemSpacing = source.ItemSpacing,
            StartNumber = source.StartNumber,
            LevelIndentStep = source.LevelIndentStep,
            Style = CheckStyle(source.ListStyle, report, part, path),
        };

        foreach (ListLevel level in source.Levels) {
            dto.Levels.Add(new KdocListLevel(level.Marker, level.Indent, level.StartNumber));
        }

        for (int i = 0; i < source.ItemCount; i++) {
            TextStyle itemStyle = source.ItemStyle(i);
            string itemPath = path + ".items[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            // An item style equal to the list style is written as null, so only styles that differ
            // appear. Item runs are written only when there is at least one.
            dto.Items.Add(new KdocListItem(source.ItemText(i), itemStyle == source.ListStyle ? null : CheckStyle(itemStyle, report, part, itemPath)) {
                Level = source.ItemLevel(i),
                Runs = source.ItemRuns(i) is { Count: > 0 } itemRuns ? ToRuns(itemRuns, report, part, itemPath, depth) : null,
            });
        }

        return dto;
    }

    /// <summary>
    /// Only a subset embedded font changes anything. Its bytes are registered under a derived name,
    /// and the returned style drops the font handle. It takes that name as FontName only when it
    /// had no FontName of its own; any other style is returned unchanged.
    /// </summary>
    public static TextStyle CheckStyle(TextStyle style, KdocValidationReport report, string part, string path) {
        PhysicalFont? font = style.EmbeddedFont;
        if (font is null || font.Kind != PhysicalFontKind.Subset) {
            return style;
        }

        // The name comes from the font program's bytes, and the same name ends up in the style, so
        // the style refers to the collected resource.
        string name = RegisterFont(font, report);

        // Die Schrift reist als Ressource mit; ohne eigenen Schriftnamen traegt der Stil den Ressourcennamen.
        return string.IsNullOrEmpty(style.FontName)
            ? style with { EmbeddedFont = null, FontName = name }
            : style with { EmbeddedFont = null };
    }

    /// <summary>
    /// Derives the resource name from the font program bytes and records the bytes under it in the
    /// report's CollectedFonts. Registering a name that is already present overwrites that entry,
    /// so the collection keeps one entry per name.
    /// </summary>
    public static string RegisterFont(PhysicalFont handle, KdocValidationReport report) {
        ReadOnlyMemory<byte> bytes = handle.Program.Bytes;
        string name = KdocFormat.EmbeddedFontName(bytes.Span);

        report.CollectedFonts[name] = bytes;
        return name;
    }

    /// <summary>
    /// Overload for nullable bleeds: null and "none" both map to null. Otherwise the four sides are
    /// stored in top, right, bottom, left order.
    /// </summary>
    private static KdocBleed? ToBleed(PageBleed? bleed) {
        return bleed is not { } b || b.IsNone ? null : new KdocBleed(b.Top, b.Right, b.Bottom, b.Left);
    }

    /// <summary>
    /// Overload for non-nullable bleeds such as the document defaults; only "none" maps to null.
    /// </summary>
    private static KdocBleed? ToBleed(PageBleed bleed) {
        return bleed.IsNone ? null : new KdocBleed(bleed.Top, bleed.Right, bleed.Bottom, bleed.Left);
    }

    /// <summary>Der Stilkatalog aus <c>styles.json</c>; ein Stil wird erst nach seinem <c>BasedOn</c>-Stil angelegt.</summary>
    public static StyleCatalog ToCatalog(KdocStylesPart part) {
        // Paragraph styles are defined before character styles, each group through InsertInWaves
        // so that a BasedOn style is defined before the styles that depend on it.
        StyleCatalog catalog = new() { BaseStyle = part.BaseStyle };

        // The static lambdas extract name and parent; the instance lambda defines the style in the
        // catalog that this call creates.
        InsertInWaves(part.ParagraphStyles, static s => s.Name, static s => s.Style.BasedOn,
            entry => catalog.DefineParagraphStyle(entry.Name, entry.Style));

        InsertInWaves(part.CharacterStyles, static s => s.Name, static s => s.Style.BasedOn,
            entry => catalog.DefineCharacterStyle(entry.Name, entry.Style));

        return catalog;
    }

    /// <inheritdoc cref="ToCatalog(KdocStylesPart)" />
    public static ObjectStyleCatalog ToObjectStyleCatalog(KdocStylesPart part) {
        // Object styles use the same wave insertion, keyed by name and BasedOn.
        ObjectStyleCatalog catalog = new();
        InsertInWaves(part.ObjectStyles, static s => s.Name, static s => s.Style.BasedOn,
            entry => catalog.DefineObjectStyle(entry.Name, entry.Style));
        return catalog;
    }

    /// <inheritdoc cref="ToCatalog(KdocStylesPart)" />
    public static TableStyleCatalog ToTableStyleCatalog(KdocStylesPart part) {
        // Table styles are inserted first and cell styles second, each group ordered by its own
        // BasedOn links.
        TableStyleCatalog catalog = new();
        InsertInWaves(part.TableStyles, static s => s.Name, static s => s.Style.BasedOn,
            entry => catalog.DefineTableStyle(entry.Name, entry.Style));
        InsertInWaves(part.CellStyles, static s => s.Name, static s => s.Style.BasedOn,
            entry => catalog.DefineCellStyle(entry.Name, entry.Style));
        return catalog;
    }

    /// <summary>
    /// Entnimmt geordnete Eintraege in Wellen: Ein Eintrag wird eingefuegt, sobald sein Vorgaenger-Name
    /// bereits im Katalog steht — unabhaengig von der Reihenfolge in der geladenen Datei.
    /// </summary>
    private static void InsertInWaves<T>(
        IReadOnlyList<T> entries,
        Func<T, string> name,
        Func<T, string?> basedOn,
        Action<T> insert
    ) {
        // Works on a copy so the input list is not changed. Each pass inserts every entry whose
        // parent is null or already inserted. Entries left over when a pass makes no progress,
        // because their parent is missing or part of a cycle, are inserted in their current order
        // anyway.
        List<T> pending = [.. entries];
        HashSet<string> inserted = new(StringComparer.Ordinal);
        while (pending.Count > 0) {
            bool advanced = false;
            // The pass runs from the end so that RemoveAt does not shift the entries still to be
            // visited. With [H2 based on H1, H1 based on null] one pass inserts H1 and then H2.
            // With [H1, H2 based on H1] H2 waits for the second pass.
            for (int i = pending.Count - 1; i >= 0; i--) {
                T entry = pending[i];
                string? parent = basedOn(entry);
                if (parent is null || inserted.Contains(parent)) {
                    insert(entry);
                    inserted.Add(name(entry));
                    pending.RemoveAt(i);
                    advanced = true;
                }
            }
            // No entry could be placed, so the rest is inserted without a parent check. A style
            // whose BasedOn is "X", with no X among the entries, still ends up in the catalog.
            if (!advanced) {
                foreach (T entry in pending) {
                    insert(entry);
                }
                return;
            }
        }
    }

    /// <summary>Aus den gelesenen Teilen wieder ein <see cref="LayoutDocument"/>.</summary>
    public static LayoutDocument ToLayoutDocument(KdocDocumentPart document, KdocMastersPart masters, IReadOnlyList<KdocPage> pages,
        Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report) {
        // Rebuilds the document from the parts. Order matters: layers, line numbering and fonts
        // come before any objects so that objects can refer to them. Masters precede pages, chains
        // are wired once all pages exist, and flow regions, outline, labels, extensions, extras
        // and sections follow. Every problem goes into the report and the load continues.
        LayoutDocument layout = new() {
            Title = document.Title,
            Author = document.Author,
            Subject = document.Subject,
            Creator = document.Creator,
            Keywords = document.Keywords,
            DefaultPageRotation = document.DefaultPageRotation,
            DefaultBleed = FromBleed(document.DefaultBleed),
            DefaultPasteboard = FromBleed(document.DefaultPasteboard),
            EditorPasteboardMargin = document.EditorPasteboardMargin,
            HyphenationLanguage = document.HyphenationLanguage,
            HyphenationEnabled = document.HyphenationEnabled,
        };

        // Line numbering is set before any page is read because FromObject attaches numbered text
        // frames to layout.LineNumbers. Setting it later would leave those frames without
        // numbering.
        KdocLineNumbering? lineNumbering = document.LineNumbering;
        if (lineNumbering is not null) {
            layout.LineNumbers = new LineNumberState(
                new LineNumberOptions {
                    Start = lineNumbering.Start,
                    Interval = lineNumbering.Interval,
                    RestartEachPage = lineNumbering.RestartEachPage,
                    Gutter = lineNumbering.Gutter,
                    Style = lineNumbering.Style,
                });
        }

        // First pass: every named layer is created with visibility, printability and lock state.
        // Entries with an empty name are skipped.
        foreach (KdocLayer layer in document.Layers) {
            if (!string.IsNullOrEmpty(layer.Name)) {
                PdfLayer result = layout.AddLayer(layer.Name, layer.Visible);
                result.Printable = layer.Printable;
                result.Locked = layer.Locked;
            }
        }
        // Second pass: parents are set only once every named layer exists, so a parent listed
        // after its child in the part is already present when the link is made.
        foreach (KdocLayer layer in document.Layers) {
            if (!string.IsNullOrEmpty(layer.Name) && !string.IsNullOrEmpty(layer.ParentName)) {
                PdfLayer? target = layout.FindLayer(layer.Name);
                if (target is not null) {
                    target.ParentName = layer.ParentName;
                }
            }
        }

        // A font is taken over only when it has a name and its Source resource is found. A missing
        // resource is skipped without a report entry.
        foreach (KdocEmbeddedFont font in document.EmbeddedFonts) {
            if (!string.IsNullOrEmpty(font.Name)) {
                if (resources(font.Source) is { } data) {
                    layout.EmbeddedFonts[font.Name] = data;
                }
            }
        }

        // Mitgefuehrte Originalteile (04_PLAN_PDF2KDOC.md), unveraendert gehalten; fehlende Ressourcen
        // werden gemeldet und uebergangen.
        if (!string.IsNullOrEmpty(document.OriginalPartsFormat)) {
            // Each original part is looked up under the resource name KdocFormat builds from
            // format and part name. Missing ones produce a warning and are left out.
            foreach (string part in document.OriginalParts) {
                string resourceName = KdocFormat.OriginalPartResourceName(document.OriginalPartsFormat, part);
                if (resources(resourceName) is { } bytes) {
                    layout.OriginalParts[part] = bytes;
                }
                else {
                    report.Warning("document.json", "originalParts",
                        $"Der mitgefuehrte Originalteil '{part}' verweist auf die fehlende Ressource " +
                        $"'{resourceName}' — er wird uebergangen.");
                }
            }
            // The format is recorded only when at least one part could be loaded, which matches
            // the rule on the writing side that both must be present.
            if (layout.OriginalParts.Count > 0) {
                layout.OriginalPartsFormat = document.OriginalPartsFormat;
            }
        }

        // PPTX-Formatbestand und InDesign-Bestand (§PX.4, §IP.10).
        layout.PptxTheme = FromPptxTheme(document.PptxTheme);

        // Tabellen-Bestand: die Bilder der Blaetter kommen aus den Ressourcen (05_PLAN_XLSX_IMPORT_KDOC.md §X.2).
        layout.XlsxWorkbook = document.XlsxWorkbook;
        // Workbook sheet images get their bytes from the resources by SourcePath. An image without
        // a path is left as it is, and a path with no matching resource is reported as an error.
        foreach (XlsxSheetInfo sheet in layout.XlsxWorkbook?.Sheets ?? []) {
            foreach (XlsxImageInfo image in sheet.Images) {
                string? resourceName = image.SourcePath;
                if (resourceName is { Length: > 0 }) {
                    if (resources(resourceName) is { } bytes) {
                        image.Bytes = bytes;
                    }
                    else {
                        report.Error("document.json", "xlsxWorkbook", "Die Bildressource '" + resourceName + "' des Tabellen-Bestands liegt nicht im Paket.");
                    }
                }
            }
        }

        // Erweiterungen, die vor dem Inhalt gesetzt werden.
        KdocDokumentErweiterungen.ZuLayoutVorInhalt(document, layout);
        // IdmlResources is assigned as one object, and the section, placeholder and layout lists
        // are appended in stored order.
        layout.IdmlResources = document.IdmlResources;
        foreach (KdocPptxSection section in document.PptxSections) {
            layout.PptxSections.Add(new PptxSectionInfo(section.Name, section.SlideIndices));
        }
        foreach (KdocPptxPlaceholder ph in document.PptxLayoutPlaceholders) {
            layout.PptxLayoutPlaceholders.Add(new PptxPlaceholderInfo(ph.Type, ph.Index, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt));
        }
        foreach (KdocPptxLayout l in document.PptxLayouts) {
            layout.PptxLayouts.Add(new PptxLayoutInfo(l.Name, l.LayoutType,
                l.Placeholders.Select(ph => new PptxPlaceholderInfo(ph.Type, ph.Index, ph.XPt, ph.YPt, ph.WidthPt, ph.HeightPt)).ToList()));
        }

        // Musterseiten zuerst — Seiten stuetzen sich auf den Namen.
        foreach (KdocMasterPage dto in masters.MasterPages) {
            // Spread masters are created with AddMasterSpread and single masters with
            // AddMasterPage. BasedOn is set afterwards as a plain name.
            MasterPage master = dto.Spread ? layout.AddMasterSpread(dto.Name, dto.Size) : layout.AddMasterPage(dto.Name, dto.Size);
            master.BasedOn = dto.BasedOn;
            foreach (KdocMasterItem item in dto.Items) {
                // Errors from master items are reported with the master's name as item name, so
                // their path reads ['<master>'] and not the item's name.
                LayoutObject? created = FromObject(item.Object, resources, report, "masters.json", dto.Name, layout);
                if (created is not null) {
                    master.Add(item.Name, created);
                }
            }
        }

        // The default master page is restored only after all masters exist. MasterData is copied
        // into a new dictionary only when it holds entries.
        layout.DefaultMasterPageName = document.DefaultMasterPage;
        if (document.MasterData.Count > 0) {
            layout.MasterData = new Dictionary<string, string>(document.MasterData);
        }
        KdocWatermark? watermark = document.Watermark;
        if (watermark is not null) {
            layout.Watermark = new LayoutWatermark(watermark.Text, watermark.FontSize, watermark.Opacity, watermark.RotationDegrees,
                                                   watermark.Gray);
        }
        KdocPrintMarks? printMarks = document.PrintMarks;
        if (printMarks is not null) {
            layout.PrinterMarks = new PrinterMarks {
                CropMarks = printMarks.CropMarks,
                RegistrationMarks = printMarks.RegistrationMarks,
                ColorBar = printMarks.ColorBar,
                PageInformation = printMarks.PageInformation,
            };
        }

        // Verkettete Rahmen tragen `LinkNext` als Namen (§R.1); aufgeloest wird erst, wenn alle Seitenobjekte stehen.
        List<(KdocObject Dto, LayoutObject Object, string ItemName)> chained = [];

        // Pages are created in list order, which fixes their index in the document. A spread flag
        // selects AddSpread instead of AddPage.
        for (int index = 0; index < pages.Count; index++) {
            KdocPage dtoPage = pages[index];
            string pageName = index < document.Pages.Count ? document.Pages[index] : KdocFormat.PagePartName(index);
            LayoutPage page = dtoPage.Spread ? layout.AddSpread(dtoPage.Size) : layout.AddPage(dtoPage.Size);
            page.Rotation = dtoPage.Rotation;
            // A null bleed or pasteboard stays null on the page. Otherwise FromBleed builds the
            // sides in points.
            page.Bleed = dtoPage.Bleed is null ? null : FromBleed(dtoPage.Bleed);
            page.Pasteboard = dtoPage.Pasteboard is null ? null : FromBleed(dtoPage.Pasteboard);
            page.MasterPageName = dtoPage.MasterPage;

            foreach (string name in dtoPage.HiddenMasterItems) {
                page.HideMasterItem(name);
            }

            // Override objects are created like top-level objects. An override whose object cannot
            // be rebuilt is dropped, and the master item then shows unchanged.
            foreach (KdocMasterItem dtoMasterItem in dtoPage.MasterItemOverrides) {
                LayoutObject? replacement = FromObject(dtoMasterItem.Object, resources, report, pageName, dtoMasterItem.Name, layout);

                if (replacement is not null) {
                    page.OverrideMasterItem(dtoMasterItem.Name, replacement);
                }
            }

            // Each created top-level page object is added to the page and also remembered with its
            // DTO. Only objects collected in this list, and not nested ones, master items or flow
            // content, take part in chain wiring.
            foreach (KdocObject? item in dtoPage.Objects) {
                LayoutObject? created = FromObject(item, resources, report, pageName, null, layout);

                if (created is not null) {
                    page.Add(created);
                    chained.Add((item, created, pageName));
                }
            }
            page.VisioInfo = FromVisioPageInfo(dtoPage.VisioInfo);
            page.PptxInfo = FromPptxSlideInfo(dtoPage.PptxInfo);
            page.IdmlInfo = FromIdmlPageInfo(dtoPage.IdmlInfo);

            // A guide with an orientation outside the enum or a position that is NaN or infinite
            // is reported and skipped; the rest of the page loads normally.
            for (int i = 0; i < dtoPage.Guides.Count; i++) {
                KdocGuide guide = dtoPage.Guides[i];
                if (!Enum.IsDefined(guide.Orientation) || !double.IsFinite(guide.Position)) {
                    report.Error(pageName, "guides[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        "Die Hilfslinie hat keine gueltige Ausrichtung oder Lage und wurde nicht uebernommen.");
                    continue;
                }
                page.AddGuide(new LayoutGuide(guide.Orientation, guide.Position, guide.Name, guide.Liquid));
            }

            // Annotations are copied with the same field list that ToPage writes.
            foreach (KdocAnnotation annotation in dtoPage.Annotations) {
                page.Annotations.Add(new LayoutAnnotation {
                    Kind = annotation.Kind,
                    X0 = annotation.X0,
                    Y0 = annotation.Y0,
                    X1 = annotation.X1,
                    Y1 = annotation.Y1,
                    Contents = annotation.Contents,
                    Author = annotation.Author,
                    Color = annotation.Color,
                    Id = annotation.Id,
                    ReplyToId = annotation.ReplyToId,
                    QuadPoints = annotation.QuadPoints,
                    Vertices = annotation.Vertices,
                    RichContent = annotation.RichContent,
                    State = annotation.State,
                    StateModel = annotation.StateModel,
                });
            }

            foreach (KdocRedactionMark mark in dtoPage.RedactionMarks) {
                page.RedactionMarks.Add(new LayoutRedactionMark { X0 = mark.X0, Y0 = mark.Y0, X1 = mark.X1, Y1 = mark.Y1, FillColor = mark.FillColor });
            }

            foreach (KdocSignatureField signature in dtoPage.SignatureFields) {
                page.SignatureFields.Add(new LayoutSignatureField {
                    FieldName = signature.FieldName,
                    X0 = signature.X0,
                    Y0 = signature.Y0,
                    X1 = signature.X1,
                    Y1 = signature.Y1,
                    Reason = signature.Reason,
                    Location = signature.Location,
                    ContactInfo = signature.ContactInfo,
                });
            }
        }

        // Chains are wired only after every page has been loaded, because a LinkNext name can
        // point to an object on a later page.
        WireChains(chained, report);

        // Flow regions are built after the pages. Their objects are created as they are read, but
        // they are not collected for chain wiring.
        foreach (KdocFlowRegion dtoRegion in document.FlowRegions) {
            // Mehrspaltig oder einspaltig, danach der Inhalt.
            Action<LayoutObject> add;

            // A ColumnCount above one builds a MultiColumnRegion; anything else, including 0 or 1,
            // builds a single FlowRegion. The add delegate then captures the region that was
            // created.
            if (dtoRegion.ColumnCount > 1) {
                MultiColumnRegion columns = layout.AddColumns(dtoRegion.PageSize, dtoRegion.X, dtoRegion.Y, dtoRegion.Width,
                    dtoRegion.Height, dtoRegion.ColumnCount, dtoRegion.Gutter, dtoRegion.Fill);
                columns.Spacing = dtoRegion.Spacing;
                columns.InsertBeforePage = dtoRegion.InsertBeforePage;
                add = o => columns.Add(o);
            }
            else {
                FlowRegion flow = layout.AddFlow(dtoRegion.PageSize, dtoRegion.X, dtoRegion.Y, dtoRegion.Width, dtoRegion.Height);
                flow.Spacing = dtoRegion.Spacing;
                flow.MirrorOnEvenPages = dtoRegion.MirrorOnEvenPages;
                flow.InsertBeforePage = dtoRegion.InsertBeforePage;
                flow.PageFootnotes = dtoRegion.PageFootnotes;
                add = o => flow.Add(o);
            }

            foreach (KdocObject? item in dtoRegion.Objects) {
                LayoutObject? created = FromObject(item, resources, report, "document.json", null, layout);

                if (created is not null) {
                    // Adding can throw ArgumentException for content the region refuses. The
                    // message is reported under flowRegions and the remaining objects are still
                    // added.
                    try {
                        add(created);
                    } catch (ArgumentException ex) {
                        report.Error("document.json", "flowRegions", ex.Message);
                    }
                }
            }
        }

        // Top-level outline entries are added through the recursive AddOutline, which also builds
        // their children.
        foreach (KdocOutlineItem item in document.Outline) {
            AddOutline(layout, null, item, report);
        }
        // A page label range that AddPageLabelRange rejects with ArgumentException is reported,
        // and the following ranges are still tried.
        foreach (KdocPageLabel dto in document.PageLabels) {
            try {
                layout.AddPageLabelRange(dto.Page, dto.Style, dto.Prefix, dto.StartNumber);
            } catch (ArgumentException ex) {
                report.Error("document.json", "pageLabels", ex.Message);
            }
        }
        // Extensions run after all content exists. Tagging is enabled only when a non-empty
        // language is stored.
        KdocDokumentErweiterungen.ZuLayout(document, layout, resources, report);
        string? lang = document.TaggingLanguage;
        if (lang is { Length: > 0 }) {
            layout.EnableTagging(lang);
        }

        // Extras and sections are applied last, onto the finished document.
        FromDocumentExtras(document, layout, resources, report);
        FromDocumentSections(document, layout);

        return layout;
    }

    /// <summary>
    /// Writes outline generation, modification data, default tab stops, text variables sorted
    /// ordinally, named text conditions, line numbering options and die lines. Variables and
    /// conditions are written only when there are any.
    /// </summary>
    private static void ToDocumentExtras(LayoutDocument document, KdocDocumentPart part) {
        part.GenerateOutline = document.GenerateOutline;
        part.Modified = document.Modified;
        part.DefaultTabStops = document.DefaultTabStops;
        if (document.TextVariables is { Count: > 0 } variables) {
            // The ordinal sort makes the dictionary's output order independent of insertion order.
            foreach ((string key, string value) in variables.OrderBy(v => v.Key, StringComparer.Ordinal)) {
                part.TextVariables[key] = value;
            }
        }
        if (document.TextConditions is { Count: > 0 } conditions) {
            foreach (TextCondition condition in conditions) {
                // Null conditions and conditions without a name are skipped.
                if (condition?.Name is { Length: > 0 } cname) {
                    part.TextConditions.Add(new KdocTextCondition(cname, condition.Visible));
                }
            }
        }

        // Only the options of the line-numbering state are stored. ToLayoutDocument builds a fresh
        // LineNumberState from them.
        LineNumberState? lineNumbers = document.LineNumbers;
        if (lineNumbers is not null) {
            part.LineNumbering = new KdocLineNumbering {
                Start = lineNumbers.Options.Start,
                Interval = lineNumbers.Options.Interval,
                RestartEachPage = lineNumbers.Options.RestartEachPage,
                Gutter = lineNumbers.Options.Gutter,
                Style = lineNumbers.Options.Style,
            };
        }

        // Each die line stores its kind, colorant, optional dash and CMYK preview, unit, width,
        // overprint, layer, and its points flattened to x,y pairs. The shape's close and rectangle
        // flags are stored as well. Empty dash and preview lists are written as null.
        foreach (DieLineShape shape in document.DieLines) {
            DieLine line = shape.DieLine;
            part.DieLines.Add(new KdocDieLine {
                Kind = line.Kind,
                ColorantName = line.ColorantName,
                DashPattern = line.DashPattern is { Count: > 0 } pattern ? pattern.ToArray() : null,
                Unit = line.Unit,
                LineWidth = line.LineWidth,
                Overprint = line.Overprint,
                PreviewCmyk = line.PreviewCmyk is { Count: > 0 } cmyk ? cmyk.ToArray() : null,
                LayerName = line.LayerName,
                Points = new List<double>(shape.Points.SelectMany(p => new[] { p.X, p.Y })),
                Close = shape.Close,
                IsRectangle = shape.IsRectangle,
            });
        }
    }

    private static void FromDocumentExtras(KdocDocumentPart part, LayoutDocument layout, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report) {
        layout.GenerateOutline = part.GenerateOutline;
        layout.Modified = part.Modified;
        layout.DefaultTabStops = part.DefaultTabStops;
        // The variables go into a new dictionary with ordinal key comparison.
        if (part.TextVariables.Count > 0) {
            layout.TextVariables = new Dictionary<string, string>(part.TextVariables, StringComparer.Ordinal);
        }
        if (part.TextConditions.Count > 0) {
            layout.TextConditions = [.. part.TextConditions.Select(c => new TextCondition(c.Name, c.Visible))];
        }

        // Points are unflattened in pairs, and an odd trailing value is dropped: [0,0,100,0,100]
        // gives two points.
        for (int i = 0; i < part.DieLines.Count; i++) {
            KdocDieLine dto = part.DieLines[i];
            List<(double X, double Y)> points = new(dto.Points.Count / 2);
            for (int j = 0; j + 1 < dto.Points.Count; j += 2) {
                points.Add((dto.Points[j], dto.Points[j + 1]));
            }
            // At least two points are needed. One point, or an empty list, is reported under
            // dieLines[i] and not added.
            if (points.Count < 2) {
                report.Error("document.json", "dieLines[" + Invariant(i) + "]", "Eine Werkzeuglinie braucht mindestens zwei Stuetzpunkte.");
                continue;
            }

            // Cut and Crease map to their factories. Every other stored kind becomes a
            // perforation.
            DieLine line = dto.Kind switch
            {
                DieLineKind.Cut => DieLine.Cut(),
                DieLineKind.Crease => DieLine.Crease(),
                _ => DieLine.Perforation(),
            };
            // The colorant name from the factory is replaced only by a non-empty stored name. A
            // dash pattern replaces it only when stored.
            if (!string.IsNullOrEmpty(dto.ColorantName)) {
                line.ColorantName = dto.ColorantName;
            }
            if (dto.DashPattern is { } pattern) {
                line.DashPattern = pattern;
            }
            line.Unit = dto.Unit;
            line.LineWidth = dto.LineWidth;
            line.Overprint = dto.Overprint;
            // The CMYK preview is taken over only with exactly four components. Any other count
            // keeps the factory's value.
            if (dto.PreviewCmyk is { Count: 4 } cmyk) {
                line.PreviewCmyk = cmyk;
            }
            line.LayerName = dto.LayerName;

            // A rectangle uses only the first two points as opposite corners: [(0,0),(50,30),…]
            // gives the rectangle from (0,0) to (50,30). Otherwise the full point list is a path,
            // closed when Close is set.
            layout.DieLines.Add(dto.IsRectangle
                ? DieLineShape.Rectangle(line, points[0].X, points[0].Y, points[1].X, points[1].Y)
                : DieLineShape.Path(line, points, dto.Close));
        }
    }

    /// <summary>
    /// Adds an outline entry under the given parent, or at the top when parent is null, and then
    /// recurses into its children. An entry with a blank title is reported and skipped together
    /// with all its children.
    /// </summary>
    private static void AddOutline(LayoutDocument layout, OutlineItem? parent, KdocOutlineItem item, KdocValidationReport report) {
        string title = item.Title;
        if (string.IsNullOrWhiteSpace(title)) {
            report.Error("document.json", "outline", "Ein Lesezeichen ohne Titel wird uebersprungen — ein Titel ist Pflicht.");
            return;
        }

        OutlineItem created = parent is null
            ? layout.AddOutline(title, item.Page, item.X, item.Y)
            : parent.AddChild(title, item.Page, item.X, item.Y);

        created.IsOpen = item.Open;
        foreach (KdocOutlineItem child in item.Children) {
            AddOutline(layout, created, child, report);
        }
    }

    // Erst nach vollstaendiger Objektliste: `LinkNext` reist als Name, und Ziele duerfen
    // auf jeder Seite liegen.
    private static void WireChains(List<(KdocObject Dto, LayoutObject Object, string ItemName)> chained, KdocValidationReport report) {
        // Maps names to created objects with ordinal comparison. TryAdd keeps the first object
        // with a given name, so a later duplicate is never a chain target.
        Dictionary<string, LayoutObject> byName = new(StringComparer.Ordinal);
        foreach ((KdocObject dto, LayoutObject result, string pageItemName) in chained) {
            string? nm = dto.Name;
            if (nm is { Length: > 0 }) {
                byName.TryAdd(nm, result);
            }
        }

        foreach ((KdocObject dto, LayoutObject result, string pageName) in chained) {
            string? target = dto.LinkNext;
            // A chain without a target name, or whose name matches no collected object, is skipped
            // without a report entry.
            if (target is not { Length: > 0 } || !byName.TryGetValue(target, out LayoutObject? next)) {
                continue;
            }

            // LinkTo can throw ArgumentException. The error is reported under the page's part
            // name, and the remaining chains are still wired.
            try {
                result.LinkTo(next);
            } catch (ArgumentException ex) {
                report.Error(pageName, "objects", "Die Verkettung auf '" + target + "' liess sich nicht herstellen: " + ex.Message);
            }
        }
    }

    /// <summary>Der Meldepfad eines Objekts.</summary>
    public static string Where(string? itemName)
    {
        // Builds the report path for an object: null gives "objects", and the name logo gives
        // "['logo']".
        return itemName is null ? "objects" : "['" + itemName + "']";
    }

    /// <summary>Eine Ressource lesen; ihr Fehlen wird gemeldet.</summary>
    public static ReadOnlyMemory<byte>? LoadResource(
        string? source,
        string art,
        Func<string, ReadOnlyMemory<byte>?> resources,
        KdocValidationReport report,
        string part,
        string itemName
    ) {
        // A null source is looked up as an empty name. When nothing is found, the error names the
        // resource and its purpose, e.g. "Zell-Hintergrundbild", under the path from Where.
        string name = source ?? string.Empty;

        if (resources(name) is { } bytes) {
            return bytes;
        }

        report.Error(part, Where(itemName), $"Die Ressource '{name}' ({art}) liegt nicht im Dokument.");

        return null;
    }

    /// <summary>
    /// Core of the reading side. It builds the kind-specific object and returns null when required
    /// data cannot be rebuilt. It then applies the shared properties that ToObject wrote for every
    /// kind and sets the frame size last. Nested objects go back through FromObject with the same
    /// resource delegate, report and item name.
    /// </summary>
    private static LayoutObject? FromObject(KdocObject dto, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report,
        string part, string? itemName, LayoutDocument layout) {
        LayoutObject result;
        switch (dto.Kind) {
            case KdocObjectKind.Text: {
                    // Runs sind die Wahrheit einer Textsequenz; fehlen sie, traegt das Feld Text sie.
                    List<KdocRun>? runs = dto.Runs;
                    // Runs take priority when there is at least one; otherwise the plain Text is
                    // used, and null becomes an empty string.
                    TextFrame text = runs is { Count: > 0 }
                        ? new TextFrame(FromRuns(runs, resources, report, part, itemName!, layout), dto.Style)
                        : new TextFrame(dto.Text ?? string.Empty, dto.Style);
                    text.HyphenationEnabled = dto.HyphenationEnabled;
                    text.HyphenationLanguage = dto.HyphenationLanguage;
                    text.Padding = FromInsets(dto.TextPadding);
                    // A numbered frame shares the document's LineNumbers object. ToLayoutDocument
                    // sets it before any objects are read.
                    if (dto.LineNumbered) {
                        text.LineNumbers = layout.LineNumbers;
                    }
                    // A missing alignment means Top, mirroring how ToObject leaves Top out.
                    text.VerticalAlignment = dto.TextVerticalAlignment ?? VerticalAlignment.Top;
                    result = text;
                }
                break;

            case KdocObjectKind.FloatClear:
                result = new FloatClearMarker();
                break;

            case KdocObjectKind.Connector: {
                    result = new ConnectorFrame {
                        SourceName = dto.SourceName,
                        TargetName = dto.TargetName,
                        SourceGlue = dto.SourceGlue,
                        TargetGlue = dto.TargetGlue,
                        Routing = dto.Routing,
                        Gap = dto.Gap,
                        StrokeColor = dto.StrokeColor,
                        LineWidth = dto.LineWidth,
                        Dash = dto.Dash,
                        ArrowAtTarget = dto.ArrowAtTarget,
                        ArrowAtSource = dto.ArrowAtSource,
                        ArrowSize = dto.ArrowSize,
                        SourceEnd = dto.StartLineEnd,
                        TargetEnd = dto.EndLineEnd,
                    };
                    break;
                }

            case KdocObjectKind.Shape: {
                    // Points need at least three pairs to be restored, and fewer leaves Points
                    // null. Color spaces and the fill gradient go through FromColorSpace and
                    // FromGradient, each with their own fallbacks.
                    result = new ShapeFrame(dto.Shape) {
                        Points = FromFlatPoints(dto.Points),
                        Closed = dto.ShapeClosed,
                        PathSegments = dto.PathSegments,
                        EvenOdd = dto.EvenOdd,
                        FillOpacity = dto.FillOpacity,
                        StrokeOpacity = dto.StrokeOpacity,
                        FillHatch = dto.FillHatch,
                        FillColor = dto.FillColor,
                        FillColorSpace = FromColorSpace(dto.FillColorSpace),
                        FillTints = dto.FillTints,
                        StrokeTints = dto.StrokeTints,
                        StrokeColorSpace = FromColorSpace(dto.StrokeColorSpace),
                        FillGradient = FromGradient(dto.FillGradient),
                        DropShadowFollowsOutline = dto.DropShadowOutline,
                        StrokeColor = dto.StrokeColor,
                        LineWidth = dto.LineWidth,
                        Dash = dto.Dash,
                        LineCap = dto.LineCap,
                        LineJoin = dto.LineJoin,
                        DashLengths = dto.DashLengths,
                        StartLineEnd = dto.StartLineEnd,
                        EndLineEnd = dto.EndLineEnd,
                    };

                    // Extras are applied to the new shape. Their failures are reported, and the
                    // shape is still returned.
                    FromShapeExtras(dto, (ShapeFrame)result, resources, report, part, itemName!);

                    break;
                }

            case KdocObjectKind.Image: {
                    // Ein Bild wird im Paket als eigener Eintrag abgelegt und im JSON beim Namen genannt.
                    // Was sich nicht findet oder nicht lesen laesst, wird benannt.
                    string source = dto.Source ?? string.Empty;
                    // An image needs its bytes. A missing resource is reported, and null is
                    // returned so the caller drops the frame.
                    if (resources(source) is not { } bytes) {
                        report.Error(part, itemName == null ? "objects" : "['" + itemName + "']", "Die Bildressource '" + source + "' liegt nicht im Paket.");
                        return null;
                    }
                    // Bytes that ImageFrame cannot decode raise one of the listed exceptions. The
                    // error is reported and the frame dropped, while other exception types
                    // propagate.
                    try {
                        result = new ImageFrame(bytes, dto.Fit) {
                            SourcePath = source
                        };
                    } catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException) {
                        report.Error(part, itemName == null ? "objects" : "['" + itemName + "']", "Die Bildressource '" + source + "' liess sich nicht als Bild lesen: " + ex.Message);
                        return null;
                    }

                    ((ImageFrame)result).Alignment = dto.Alignment;

                    // A crop is applied only for a scale above zero, so a stored scale of 0 keeps
                    // the whole image.
                    if (dto.CropScale > 0d) {
                        ((ImageFrame)result).Crop(dto.CropScale, dto.CropOffsetX, dto.CropOffsetY);
                    }

                    break;
                }

            case KdocObjectKind.Table: {
                    // A missing table DTO gives an empty KdocTable, so FromTable still builds a
                    // one-column table.
                    result = FromTable(dto.Table ?? new KdocTable(), resources, report, part, itemName!, layout);
                    break;
                }

            case KdocObjectKind.List: {
                    // A missing list DTO yields a default KdocList. Levels are added before the
                    // items so that item levels can refer to them.
                    KdocList source = dto.List ?? new KdocList();
                    ListFrame list = new(source.Marker, source.Style) {
                        MarkerWidth = source.MarkerWidth,
                        Indent = source.Indent,
                        ItemSpacing = source.ItemSpacing,
                        StartNumber = source.StartNumber,
                    };

                    foreach (KdocListLevel level in source.Levels) {
                        list.Levels.Add(new ListLevel(level.Marker, level.Indent, level.StartNumber));
                    }

                    list.LevelIndentStep = source.LevelIndentStep;

                    // Items with runs are rebuilt through FromRuns, and the others from their
                    // plain text; level and style are passed in both cases.
                    foreach (KdocListItem item in source.Items) {
                        List<KdocRun>? runs = item.Runs;
                        if (runs is { Count: > 0 }) {
                            list.AddItem(FromRuns(runs, resources, report, part, itemName!, layout), item.Level, item.Style);
                        }
                        else {
                            list.AddItem(item.Text, item.Level, item.Style);
                        }
                    }

                    result = list;
                    break;
                }

            case KdocObjectKind.Group: {
                    ObjectGroup group = new();

                    // A null Items list counts as empty. Rebuilt children are added in stored
                    // order, and failed ones are skipped.
                    foreach (KdocObject item in dto.Items ?? []) {
                        LayoutObject? child = FromObject(item, resources, report, part, itemName, layout);
                        if (child is not null) {
                            group.Add(child);
                        }
                    }

                    result = group;
                    break;
                }

            case KdocObjectKind.Box: {
                    KdocBox source = dto.Box ?? new KdocBox();
                    BoxFrame box = new() {
                        Padding = FromInsets(source.Padding),
                        Margin = FromInsets(source.Margin),
                        BorderTop = FromLine(source.BorderTop),
                        BorderRight = FromLine(source.BorderRight),
                        BorderBottom = FromLine(source.BorderBottom),
                        BorderLeft = FromLine(source.BorderLeft),
                        Background = FromBoxFill(source),
                    };

                    // The shadow becomes a TableShadow, and no shadow stays null.
                    box.Shadow = source.Shadow is { } sh ? new TableShadow(sh.OffsetX, sh.OffsetY, sh.Color, sh.Opacity, sh.Blur) : null;
                    box.CollapseChildMargins = source.CollapseChildMargins;
                    box.Width = source.Width;
                    box.Alignment = source.Alignment;
                    box.Spacing = source.Spacing;
                    box.ClipPathShape = source.ClipPathShape;
                    box.ClipOverflow = source.ClipOverflow;
                    box.CornerRadius = source.CornerRadius;
                    // Corner radii are taken over only with exactly four values and are copied
                    // into new arrays. Any other count leaves them null.
                    box.CornerRadiiPoints = source.CornerRadiiPoints is { Count: 4 } crp ? crp.ToArray() : null;
                    box.CornerRadiiPercent = source.CornerRadiiPercent is { Count: 4 } crs ? crs.ToArray() : null;
                    box.MinWidth = source.MinWidth;
                    box.MaxWidth = source.MaxWidth;
                    box.MinHeight = source.MinHeight;
                    box.Height = source.Height;
                    box.MaxHeight = source.MaxHeight;
                    box.Outline = FromLine(source.Outline);
                    box.OutlineOffset = source.OutlineOffset;
                    box.Transform = source.Transform;
                    box.TransformOriginX = source.TransformOriginX;
                    box.TransformOriginY = source.TransformOriginY;
                    foreach (KdocObject item in dto.Items ?? []) {
                        LayoutObject? child = FromObject(item, resources, report, part, itemName, layout);
                        if (child is not null) {
                            box.Add(child);
                        }
                    }

                    result = box;
                    break;
                }

            case KdocObjectKind.Flex: {
                    KdocFlex source = dto.Flex ?? new KdocFlex();
                    FlexFrame flex = new() {
                        Direction = source.Direction,
                        Justify = source.Justify,
                        AlignItems = source.AlignItems,
                        Gap = source.Gap
                    };

                    foreach (KdocObject item in dto.Items ?? []) {
                        LayoutObject? child = FromObject(item, resources, report, part, itemName, layout);
                        if (child is not null) {
                            flex.Add(child);
                        }
                    }

                    result = flex;
                    break;
                }

            case KdocObjectKind.Grid: {
                    KdocGrid source = dto.Grid ?? new KdocGrid();

                    // Fraction tracks and fixed tracks are rebuilt by flag. With no stored columns
                    // the grid gets one fraction track of 1.
                    IEnumerable<GridTrack> tracks = source.Columns.Count > 0
                        ? source.Columns.Select(t => t.IsFraction ? GridTrack.Fraction(t.Value) : GridTrack.Fixed(t.Value))
                        : [GridTrack.Fraction(1d)];

                    GridFrame grid = new(tracks) {
                        ColumnGap = source.ColumnGap,
                        RowGap = source.RowGap
                    };

                    foreach (KdocObject item in dto.Items ?? []) {
                        LayoutObject? child = FromObject(item, resources, report, part, itemName, layout);
                        if (child is not null) {
                            grid.Add(child);
                        }
                    }

                    result = grid;
                    break;
                }

            case KdocObjectKind.DropCap: {
                    KdocDropCap source = dto.DropCap ?? new KdocDropCap();
                    // A missing drop-cap DTO falls back to default values, so the frame is always
                    // created.
                    result = new DropCapFrame(source.Text, new DropCap(source.LineCount, source.CharacterCount), source.Style,
                                              source.InitialColor);
                    break;
                }

            case KdocObjectKind.Columns: {
                    KdocColumns source = dto.Columns ?? new KdocColumns();
                    ColumnsFrame columns = new(source.Count, source.Gap);

                    foreach (KdocObject item in dto.Items ?? []) {
                        LayoutObject? child = FromObject(item, resources, report, part, itemName, layout);
                        if (child is not null) {
                            columns.Add(child);
                        }
                    }

                    result = columns;
                    break;
                }

            case KdocObjectKind.RotatedText:
                // Missing text becomes an empty string, and a missing direction means
                // counterclockwise (false).
                result = new RotatedFrame(dto.Text ?? string.Empty, dto.Style, dto.Clockwise ?? false);
                break;

            case KdocObjectKind.Chart: {
                    KdocChart source = dto.Chart ?? new KdocChart();
                    // The chart is built from its stored kind. A missing chart DTO gives a default
                    // KdocChart.
                    ChartFrame chart = new(source.Kind) { LabelSize = source.LabelSize };

                    foreach (string category in source.Categories) {
                        chart.Categories.Add(category);
                    }

                    // The axis color is set only when stored, so an empty list keeps the chart's
                    // own default.
                    if (source.AxisColor.Count > 0) {
                        chart.AxisColor = source.AxisColor.ToArray();
                    }

                    foreach (KdocChartSeries series in source.Series) {
                        chart.Series.Add(BuildSeries(series));
                    }

                    chart.Title = source.Title;

                    List<KdocRun>? titleRuns = source.TitleRuns;
                    // Title runs get text, style and hyphenation back. An empty list becomes null.
                    chart.TitleRuns = titleRuns is { Count: > 0 }
                        ? titleRuns.Select(r => new StyledRun(r.Text, r.Style) {
                            Hyphenate = r.Hyphenate,
                            HyphenationLanguage = r.HyphenationLanguage,
                        }).ToList()
                        : null;
                    chart.TitleSize = source.TitleSize;
                    chart.Legend = source.Legend;
                    chart.BarDirection = source.BarDirection;
                    chart.Grouping = source.Grouping;
                    chart.RadarStyle = source.RadarStyle;
                    chart.HoleSize = source.HoleSize;
                    chart.FirstSliceAngle = source.FirstSliceAngle;
                    chart.GapWidth = source.GapWidth;
                    chart.Overlap = source.Overlap;
                    chart.BubbleScale = source.BubbleScale;
                    chart.View3D = source.View3D;
                    chart.VaryColors = source.VaryColors;
                    chart.DataLabels = source.DataLabels;
                    chart.ValueAxis = source.ValueAxis;
                    chart.CategoryAxis = source.CategoryAxis;
                    chart.SecondaryValueAxis = source.SecondaryValueAxis;
                    chart.HighLowLines = source.HighLowLines;

                    result = chart;
                    break;
                }

            case KdocObjectKind.TextPath: {
                    KdocTextPath text = dto.TextPath ?? new KdocTextPath();
                    List<(double X, double Y)> path = [];

                    // The path is unflattened in pairs, and a trailing odd value is dropped.
                    for (int i = 0; i + 1 < text.Path.Count; i += 2) {
                        path.Add((text.Path[i], text.Path[i + 1]));
                    }

                    // An empty color list becomes a single zero component.
                    result = new TextPathFrame(text.Text, path) {
                        Font = text.Font,
                        FontSize = text.FontSize,
                        Color = text.Color.Count > 0 ? text.Color.ToArray() : [0d],
                    };

                    break;
                }

            case KdocObjectKind.Partial:
                // A missing template name becomes an empty string, and the arguments are passed as
                // stored.
                result = new PartialInstance(dto.TemplateName ?? string.Empty, dto.Arguments);
                break;

            case KdocObjectKind.Conditional: {
                    KdocObject? content = dto.Content;
                    // Content that is missing or cannot be rebuilt is replaced by an empty
                    // TextFrame, so the conditional frame always wraps something. A missing
                    // Visible counts as true.
                    LayoutObject inner = (content is not null ? FromObject(content, resources, report, part, itemName, layout) : null)
                                         ?? new TextFrame(string.Empty);
                    ConditionalFrame frame = new(inner) { Visible = dto.Visible ?? true };

                    string? stackValue = dto.LayerName;
                    // The layer is found by exact ordinal name among the layers created at the
                    // start of ToLayoutDocument. An unknown name leaves Layer unset.
                    if (!string.IsNullOrEmpty(stackValue)) {
                        foreach (PdfLayer candidate in layout.Layers) {
                            if (string.Equals(candidate.Name, stackValue, StringComparison.Ordinal)) {
                                frame.Layer = candidate;
                                break;
                            }
                        }
                    }

                    result = frame;
                    break;
                }

            default:
                {
                    // An Erweiterung kind, or any other kind not handled above, is first offered
                    // to the registered extensions. An extension that returns null drops the
                    // object.
                    KdocObjektart? artenStatus = KdocObjektarten.ZuObjekt(dto);
                    if (artenStatus is not null) {
                        LayoutObject? erweitert = artenStatus.ZuLayout(dto, new KdocZuLayout(resources, report, part, itemName, layout));
                        if (erweitert is null) {
                            return null;
                        }
                        result = erweitert;
                        break;
                    }
                    // Sonst eine Seitenzahl.
                    result = new PageNumberFrame(dto.Format ?? "{page}", dto.Style);
                    break;
                }
        }

        // Shared properties are applied to every rebuilt object, whatever its kind, in the same
        // grouping in which ToObject wrote them.
        result.X = dto.X;
        result.Y = dto.Y;
        result.Sizing = dto.Sizing;
        result.Rotation = dto.Rotation;
        result.FlipH = dto.FlipH;
        result.FlipV = dto.FlipV;
        result.Opacity = dto.Opacity;
        result.BlendMode = dto.BlendMode;
        result.GroupResize = dto.GroupResize;
        // Layer names are appended to the object's existing list, not assigned as a new list.
        foreach (string name in dto.LayerNames) {
            result.LayerNames.Add(name);
        }
        result.VisioInfo = FromVisioInfo(dto.VisioInfo);
        result.IdmlInfo = FromIdmlInfo(dto.IdmlInfo);
        result.PptxInfo = FromPptxShapeInfo(dto.PptxInfo);
        // A stored drop shadow becomes a TableShadow. Without one the object's DropShadow is left
        // as the constructor set it.
        KdocShadow? filter = dto.DropShadow;
        if (filter is not null) {
            result.DropShadow = new TableShadow(filter.OffsetX, filter.OffsetY, filter.Color, filter.Opacity, filter.Blur);
        }
        result.InnerShadow = dto.InnerShadow;
        result.Glow = dto.Glow;
        result.Bevel = dto.Bevel;
        result.Satin = dto.Satin;
        result.Feather = dto.Feather;
        result.LinkUrl = dto.LinkUrl;
        result.LinkTarget = dto.LinkTarget;
        result.Anchor = dto.Anchor;
        result.FrameName = dto.Name;
        result.StyleName = dto.StyleName;
        result.CharacterStyleName = dto.CharacterStyleName;
        result.StructureRole = dto.StructureRole;
        result.StructureAltText = dto.AltText;
        result.StructureActualText = dto.ActualText;
        FromFliesstextA(dto, result);

        result.OutlineTitle = dto.OutlineTitle;
        result.OutlineLevel = dto.OutlineLevel;
        result.CrossReferenceName = dto.CrossReferenceName;
        result.Float = dto.Float;

        // All footnotes come back as FootnoteMarks, including one that was the object's single
        // Footnote when written.
        IReadOnlyList<(int Number, string Text)>? footnotes = dto.Footnotes;
        if (footnotes is { Count: > 0 }) {
            result.FootnoteMarks = footnotes.Select(f => new FootnoteMark(f.Number, f.Text)).ToList();
        }

        // The text wrap object is changed in place, field by field. Without a stored wrap it keeps
        // its initial mode.
        KdocTextWrap? wrap = dto.TextWrap;
        if (wrap is not null) {
            result.TextWrap.Mode = wrap.Mode;
            result.TextWrap.Side = wrap.Side;
            result.TextWrap.InsetLeft = wrap.InsetLeft;
            result.TextWrap.InsetRight = wrap.InsetRight;
            result.TextWrap.InsetTop = wrap.InsetTop;
            result.TextWrap.InsetBottom = wrap.InsetBottom;
        }

        KdocAnchor? anchor = dto.AnchorPlacement;
        if (anchor is not null) {
            result.AnchorPlacement = new AnchoredPlacement(anchor.HorizontalReference, anchor.HorizontalAlign, anchor.HorizontalOffset,
                                                           anchor.HorizontalPercent, anchor.VerticalReference, anchor.VerticalAlign, anchor.VerticalOffset,
                                                           anchor.VerticalPercent, anchor.Width, anchor.Height, anchor.BehindText, anchor.StackOrder,
                                                           anchor.LargestSide);
        }
        // A wrap polygon needs at least six numbers; a trailing odd value is dropped.
        if (dto.WrapPolygon is { Count: >= 6 } wrapPolygon) {
            List<(double X, double Y)> polygon = new(wrapPolygon.Count / 2);
            for (int i = 0; i + 1 < wrapPolygon.Count; i += 2) {
                polygon.Add((wrapPolygon[i], wrapPolygon[i + 1]));
            }
            result.WrapPolygon = polygon;
        }

        List<KdocIndexMarker>? indexMarkers = dto.IndexMarkers;
        if (indexMarkers is { Count: > 0 }) {
            // Index markers without a term are skipped, as the comment above says, and the others
            // are appended in stored order.
            foreach (KdocIndexMarker dtoMarker in indexMarkers) {
                // Eintraege ohne Begriff werden uebergangen.
                if (!string.IsNullOrWhiteSpace(dtoMarker.Term)) {
                    result.IndexMarkers.Add(new IndexMarker(dtoMarker.Term, dtoMarker.SubTerm, dtoMarker.SortKey, dtoMarker.SubSortKey, dtoMarker.See, dtoMarker.SeeAlso));
                }
            }
        }

        // Objektarten, die ihre Groesse selbst bestimmen, behalten sie.
        if (KdocObjektarten.ZuObjekt(dto)?.BestimmtGroesseSelbst(dto) != true) {
            // The frame size is set last so that no earlier step that changes the size can
            // override the stored one.
            result.FrameSize = new Size(dto.Width, dto.Height);
        }
        return result;
    }

    /// <summary>
    /// Builds the table from its column widths, settings and lines, then adds the rows cell by
    /// cell. Row and column lines, fills and merges are applied only after all rows exist. Cell
    /// objects and background images are loaded through FromObject and LoadResource, which report
    /// their own failures.
    /// </summary>
    private static TableFrame FromTable(KdocTable dto, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report,
        string part, string itemName, LayoutDocument layout) {

        // Ohne Spaltenbreiten eine einzige Spalte.
        IReadOnlyList<double> columns = dto.Columns.Count > 0 ? dto.Columns : [1d];
        // Table-wide lines are rebuilt through FromLine, which maps a missing line to null.
        TableFrame table = new(columns) {
            BorderWidth = dto.BorderWidth,
            BorderColor = dto.BorderColor,
            Hyphenation = new HyphenationSetting(dto.HyphenationEnabled, dto.HyphenationLanguage),
            HasHeader = dto.HasHeader,
            HasHeaderColumn = dto.HasHeaderColumn,
            HeaderBackground = dto.HeaderBackground,
            RepeatHeader = dto.RepeatHeader,
            BorderSpacing = dto.BorderSpacing,
            HeaderColumnBackground = dto.HeaderColumnBackground,
            OuterTop = FromLine(dto.OuterTop),
            OuterRight = FromLine(dto.OuterRight),
            OuterBottom = FromLine(dto.OuterBottom),
            OuterLeft = FromLine(dto.OuterLeft),
            InnerHorizontal = FromLine(dto.InnerHorizontal),
            InnerVertical = FromLine(dto.InnerVertical),
        };

        // Only column indices of 0 and above are applied.
        foreach (KdocColumnHyphenation column in dto.ColumnHyphenation) {
            if (column.Column >= 0) {
                table.SetColumnHyphenation(column.Column, new HyphenationSetting(column.Enabled, column.Language));
            }
        }

        // A stored -1 leaves the count as the table sets it by default. The writer stores -1 for
        // counts of 0 and 1.
        if (dto.HeaderRows >= 0) {
            table.HeaderRowCount = dto.HeaderRows;
        }
        if (dto.HeaderColumns >= 0) {
            table.HeaderColumnCount = dto.HeaderColumns;
        }

        foreach (List<KdocTableCell> rowCells in dto.Rows) {
            // Every row gets exactly as many cells as the table has columns. A short stored row is
            // padded with empty cells, and cells beyond the column count are ignored: with 3
            // columns, a stored row of 2 cells gets one empty cell.
            TableCell[] cells = new TableCell[table.ColumnWidths.Count];

            for (int col = 0; col < cells.Length; col++) {
                KdocTableCell dtoCell = col < rowCells.Count ? rowCells[col] : new KdocTableCell();
                List<LayoutObject> objects = [];

                foreach (KdocObject item in dtoCell.Objects) {
                    LayoutObject? child = FromObject(item, resources, report, part, itemName, layout);

                    if (child is not null) {
                        objects.Add(child);
                    }
                }

                TableCell cell = new(objects.ToArray()) {
                    Hyphenation = new HyphenationSetting(dtoCell.HyphenationEnabled, dtoCell.HyphenationLanguage),
                    Background = dtoCell.Background,
                    BackgroundGradient = FromGradient(dtoCell.BackgroundGradient),
                    Padding = dtoCell.Padding,
                    Spacing = dtoCell.Spacing,
                    VerticalAlignment = dtoCell.VerticalAlignment,
                    BorderTop = FromLine(dtoCell.BorderTop),
                    BorderRight = FromLine(dtoCell.BorderRight),
                    BorderBottom = FromLine(dtoCell.BorderBottom),
                    BorderLeft = FromLine(dtoCell.BorderLeft)
                };

                // Das Zell-Hintergrundbild kommt aus den Ressourcen; fehlt es, wird das gemeldet.
                if (dtoCell.BackgroundImageSource is { Length: > 0 } backgroundImageSource) {
                    // The background image is set only when the resource loads; otherwise
                    // LoadResource reports it and the cell keeps no image.
                    ReadOnlyMemory<byte>? backgroundImage = LoadResource(backgroundImageSource, "Zell-Hintergrundbild", resources, report, part, itemName);
                    if (backgroundImage is { } backgroundBytes) {
                        cell.BackgroundImage = backgroundBytes;
                        cell.BackgroundImageFit = dtoCell.BackgroundImageFit;
                        cell.BackgroundImageSource = backgroundImageSource;
                    }
                }
                cells[col] = cell;
            }
            // Rows are appended in stored order. The row lines, fills and merges below refer to
            // rows by their index in this order.
            table.AddRow(cells);
        }

        // Lines and fills are applied after the rows so that their indices point to existing rows;
        // the index inside each entry is used as stored.
        foreach (KdocEdgeLine entry in dto.RowBottomLines) {
            table.SetRowBottomLine(entry.Index, FromLine(entry.Line));
        }

        foreach (KdocEdgeLine entry in dto.ColumnRightLines) {
            table.SetColumnRightLine(entry.Index, FromLine(entry.Line));
        }

        foreach (KdocAreaFill entry in dto.RowBackgrounds) {
            table.SetRowBackground(entry.Index, FromAreaFill(entry));
        }

        foreach (KdocAreaFill entry in dto.ColumnBackgrounds) {
            table.SetColumnBackground(entry.Index, FromAreaFill(entry));
        }

        // Merges are applied last, after all cells are in place.
        foreach (KdocMerge merge in dto.Merges) {
            table.MergeCells(merge.Row1, merge.Col1, merge.Row2, merge.Col2);
        }

        return table;
    }

    /// <summary>
    /// Null stays null. Otherwise width, color and dash build the line style, and color space and
    /// tints are set on it.
    /// </summary>
    private static TableLineStyle? FromLine(KdocLine? line) {
        return line is null ? null : new TableLineStyle(line.Width, line.Color, line.Dash) { ColorSpace = FromColorSpace(line.ColorSpace), Tints = line.Tints };
    }

    /// <summary>
    /// A missing bleed becomes PageBleed.None, and stored sides are read in points.
    /// </summary>
    private static PageBleed FromBleed(KdocBleed? bleed) {
        return bleed is null ? PageBleed.None : PageBleed.Sides(bleed.Top, bleed.Right, bleed.Bottom, bleed.Left, LengthUnit.Point);
    }

    /// <summary>
    /// Copies the per-series settings. Value lists are copied into new lists. The point colors and
    /// explosions go into SortedDictionary, so their keys appear in ascending order in the output.
    /// </summary>
    private static void CopySeriesExtensions(ChartSeries series, KdocChartSeries dto) {
        dto.Kind = series.Kind;
        dto.Secondary = series.Secondary;
        dto.XValues = series.XValues is null ? null : ([.. series.XValues]);
        dto.BubbleSizes = series.BubbleSizes is null ? null : ([.. series.BubbleSizes]);
        dto.Marker = series.Marker;
        dto.Smooth = series.Smooth;
        dto.NoLine = series.NoLine;
        dto.LineWidth = series.LineWidth;
        dto.OutlineColor = series.OutlineColor is null ? null : ([.. series.OutlineColor]);
        dto.PointColors = series.PointColors is null
            ? null
            : new SortedDictionary<int, IReadOnlyList<double>>(series.PointColors.ToDictionary(p => p.Key, p => p.Value));
        dto.Explosion = series.Explosion;
        dto.PointExplosions = series.PointExplosions is null ? null : new SortedDictionary<int, double>(series.PointExplosions.ToDictionary(p => p.Key, p => p.Value));
        dto.DataLabels = series.DataLabels;
        dto.Trendline = series.Trendline;
        dto.ErrorBars = series.ErrorBars;
    }
    /// <summary>
    /// An empty color list becomes a null color. The stored lists and dictionaries are assigned to
    /// the series as they are.
    /// </summary>
    private static ChartSeries BuildSeries(KdocChartSeries dto) {
        string name = dto.Name;
        double[] values = dto.Values.ToArray();
        IReadOnlyList<double>? color;
        color = dto.Color.Count > 0 ? dto.Color.ToArray() : null;
        return new ChartSeries(name, values, color) { Kind = dto.Kind, Secondary = dto.Secondary, XValues = dto.XValues, BubbleSizes = dto.BubbleSizes, Marker = dto.Marker, Smooth = dto.Smooth, NoLine = dto.NoLine, LineWidth = dto.LineWidth, OutlineColor = dto.OutlineColor, PointColors = dto.PointColors, Explosion = dto.Explosion, PointExplosions = dto.PointExplosions, DataLabels = dto.DataLabels, Trendline = dto.Trendline, ErrorBars = dto.ErrorBars };
    }

    /// <summary>
    /// Keep-together and keep-with-next are written for every object. Page breaks, minimum lines
    /// and line spacing only for TextFrame, since other kinds do not have them.
    /// </summary>
    private static void ToFliesstextA(LayoutObject source, KdocObject dto) {
        dto.KeepTogether = source.KeepTogether;
        dto.KeepWithNext = source.KeepWithNext;
        if (source is not TextFrame text) {
            return;
        }
        dto.BreakBefore = text.BreakBefore;
        dto.BreakAfter = text.BreakAfter;
        dto.MinLinesTogether = text.MinLinesTogether;
        dto.LineSpacing = text.LineSpacing;
    }

    /// <summary>
    /// Mirror of ToFliesstextA. For anything that is not a TextFrame only the two keep flags are
    /// restored.
    /// </summary>
    private static void FromFliesstextA(KdocObject dto, LayoutObject result) {
        result.KeepTogether = dto.KeepTogether;
        result.KeepWithNext = dto.KeepWithNext;
        if (result is not TextFrame text) {
            return;
        }
        text.BreakBefore = dto.BreakBefore;
        text.BreakAfter = dto.BreakAfter;
        text.MinLinesTogether = dto.MinLinesTogether;
        text.LineSpacing = dto.LineSpacing;
    }

    /// <summary>
    /// Missing or empty info gives null. Otherwise the reference fields are copied, and the applied
    /// conditions are appended.
    /// </summary>
    private static KdocIdmlObjectInfo? ToIdmlInfo(IdmlObjectInfo? info) {
        if (info is null || info.IsEmpty) {
            return null;
        }
        KdocIdmlObjectInfo dto = new() {
            Self = info.Self,
            StoryId = info.StoryId,
            PreviousTextFrame = info.PreviousTextFrame,
            NextTextFrame = info.NextTextFrame,
            ParagraphStyle = info.ParagraphStyle,
            TextColumnCount = info.TextColumnCount,
            ObjectStyle = info.ObjectStyle,
            TextWrapModeName = info.TextWrapModeName,
            TextWrapSideName = info.TextWrapSideName,
            LinkUri = info.LinkUri,
        };
        dto.AppliedConditions.AddRange(info.AppliedConditions);
        return dto;
    }

    /// <summary>
    /// After filling, info that is empty gives null, so an empty stored object does not create a
    /// field on the layout object.
    /// </summary>
    private static IdmlObjectInfo? FromIdmlInfo(KdocIdmlObjectInfo? dto) {
        if (dto is null) {
            return null;
        }
        IdmlObjectInfo info = new() {
            Self = dto.Self,
            StoryId = dto.StoryId,
            PreviousTextFrame = dto.PreviousTextFrame,
            NextTextFrame = dto.NextTextFrame,
            ParagraphStyle = dto.ParagraphStyle,
            TextColumnCount = dto.TextColumnCount,
            ObjectStyle = dto.ObjectStyle,
            TextWrapModeName = dto.TextWrapModeName,
            TextWrapSideName = dto.TextWrapSideName,
            LinkUri = dto.LinkUri,
        };
        foreach (string condition in dto.AppliedConditions) {
            info.AppliedConditions.Add(condition);
        }
        return info.IsEmpty ? null : info;
    }

    /// <summary>
    /// Empty page info is written as null.
    /// </summary>
    private static KdocIdmlPageInfo? ToIdmlPageInfo(IdmlPageInfo? info) {
        return info is null || info.IsEmpty
            ? null
            : new KdocIdmlPageInfo {
                Self = info.Self,
                SpreadId = info.SpreadId,
                Name = info.Name,
                AppliedMaster = info.AppliedMaster,
            };
    }

    /// <summary>
    /// Same rule as FromIdmlInfo: a filled but empty result counts as missing.
    /// </summary>
    private static IdmlPageInfo? FromIdmlPageInfo(KdocIdmlPageInfo? dto) {
        if (dto is null) {
            return null;
        }
        IdmlPageInfo info = new() {
            Self = dto.Self,
            SpreadId = dto.SpreadId,
            Name = dto.Name,
            AppliedMaster = dto.AppliedMaster,
        };
        return info.IsEmpty ? null : info;
    }

    // Laufmerkmale — Verweis, Anker, Sprache, Hervorhebung, Querverweis und Farbschema eines Laufs.
    private static KdocRun ToRunLaufmerkmale(KdocRun dto, StyledRun run) {
        // Copies the run-level extras onto the run record with a with expression, leaving text,
        // style and hyphenation as ToRuns set them.
        return dto with
        {
            LinkUrl = run.LinkUrl,
            LinkTarget = run.LinkTarget,
            Anchor = run.Anchor,
            Language = run.Language,
            HighlightColor = run.HighlightColor,
            CrossReferenceName = run.CrossReferenceName,
            ColorSchemeRef = run.ColorSchemeRef
        };
    }

    private static StyledRun FromRunLaufmerkmale(StyledRun run, KdocRun dto) {
        // The reverse of ToRunLaufmerkmale. FromRuns applies it in its second pass, after the run
        // itself exists.
        return run with
        {
            LinkUrl = dto.LinkUrl,
            LinkTarget = dto.LinkTarget,
            Anchor = dto.Anchor,
            Language = dto.Language,
            HighlightColor = dto.HighlightColor,
            CrossReferenceName = dto.CrossReferenceName,
            ColorSchemeRef = dto.ColorSchemeRef
        };
    }

    /// <summary>
    /// Joins the single Footnote, when set, and the FootnoteMarks into one list, the single
    /// footnote first. No footnotes at all gives null instead of an empty list.
    /// </summary>
    private static List<(int Number, string Text)>? FootnotesOf(LayoutObject source) {
        List<(int Number, string Text)> result = [];

        if (source.Footnote is { } first) {
            result.Add((first.Number, first.Text));
        }

        IReadOnlyList<FootnoteMark>? other = source.FootnoteMarks;
        if (other is not null) {
            result.AddRange(other.Select(m => (m.Number, m.Text)));
        }

        return result.Count > 0 ? result : null;
    }
    /// <summary>
    /// Empty slide info gives null. Otherwise notes, visibility, transition and timing data,
    /// background and layout index are copied, and the comments become KdocPptxComment entries.
    /// </summary>
    private static KdocPptxSlideInfo? ToPptxSlideInfo(PptxSlideInfo? info) {
        if (info is null || info.IsEmpty) {
            return null;
        }
        KdocPptxSlideInfo dto = new() {
            Notes = info.Notes,
            Hidden = info.Hidden,
            TransitionXml = info.TransitionXml,
            TimingXml = info.TimingXml,
            BackgroundFillHex = info.BackgroundFillHex,
            LayoutIndex = info.LayoutIndex,
        };
        foreach (PptxSlideComment comment in info.Comments) {
            dto.Comments.Add(new KdocPptxComment(comment.Author, comment.Text));
        }
        return dto;
    }

    /// <summary>
    /// The layout index is clamped to 0 or above: a stored -1 becomes 0. A result that is empty
    /// after filling counts as missing.
    /// </summary>
    private static PptxSlideInfo? FromPptxSlideInfo(KdocPptxSlideInfo? dto) {
        if (dto is null) {
            return null;
        }
        PptxSlideInfo info = new() {
            Notes = dto.Notes,
            Hidden = dto.Hidden,
            TransitionXml = dto.TransitionXml,
            TimingXml = dto.TimingXml,
            BackgroundFillHex = dto.BackgroundFillHex,
            LayoutIndex = System.Math.Max(0, dto.LayoutIndex),
        };
        foreach (KdocPptxComment comment in dto.Comments) {
            info.Comments.Add(new PptxSlideComment(comment.Author, comment.Text));
        }
        return info.IsEmpty ? null : info;
    }

    /// <summary>
    /// The ten theme colors are passed in a fixed order, from Dark1 through Accent6, together with
    /// the two Latin font names. FromPptxTheme must use the same order.
    /// </summary>
    private static KdocPptxTheme? ToPptxTheme(PptxThemeInfo? theme) {
        return theme is null
            ? null
            : new KdocPptxTheme(
                new KdocPptxThemeColors(theme.Colors.Dark1, theme.Colors.Light1, theme.Colors.Dark2, theme.Colors.Light2,
                    theme.Colors.Accent1, theme.Colors.Accent2, theme.Colors.Accent3, theme.Colors.Accent4, theme.Colors.Accent5,
                    theme.Colors.Accent6),
                theme.MajorLatin, theme.MinorLatin);
    }

    /// <summary>
    /// Shape info is written only when it names a placeholder type, so an empty PlaceholderType
    /// gives null.
    /// </summary>
    private static KdocPptxShapeInfo? ToPptxShapeInfo(PptxShapeInfo? info) {
        return info is { PlaceholderType.Length: > 0 }
            ? new KdocPptxShapeInfo(info.PlaceholderType, info.PlaceholderIndex, info.InheritsFrame)
            : null;
    }

    /// <summary>
    /// Restored only with a non-empty placeholder type, mirroring ToPptxShapeInfo.
    /// </summary>
    private static PptxShapeInfo? FromPptxShapeInfo(KdocPptxShapeInfo? dto) {
        return dto is { PlaceholderType.Length: > 0 }
            ? new PptxShapeInfo(dto.PlaceholderType, dto.PlaceholderIndex, dto.InheritsFrame)
            : null;
    }

    /// <summary>
    /// Mirror of ToPptxTheme, with the colors in the same order.
    /// </summary>
    private static PptxThemeInfo? FromPptxTheme(KdocPptxTheme? dto) {
        return dto is null
            ? null
            : new PptxThemeInfo(
                new PptxThemeColorsInfo(dto.Colors.Dark1, dto.Colors.Light1, dto.Colors.Dark2, dto.Colors.Light2,
                    dto.Colors.Accent1, dto.Colors.Accent2, dto.Colors.Accent3, dto.Colors.Accent4, dto.Colors.Accent5,
                    dto.Colors.Accent6),
                dto.MajorLatin, dto.MinorLatin);
    }

    /// <summary>
    /// Missing or empty info gives null. Otherwise the identifiers and flags are copied, and the
    /// shape data, hyperlinks, connection points and fields are appended.
    /// </summary>
    private static KdocVisioInfo? ToVisioInfo(VisioShapeInfo? info) {
        if (info is null || info.IsEmpty) {
            return null;
        }
        KdocVisioInfo dto = new() {
            ShapeId = info.ShapeId,
            GeometryIndex = info.GeometryIndex,
            MasterId = info.MasterId,
            MasterName = info.MasterName,
            Connector = info.Connector,
            Theme = info.Theme,
            Reflection = info.Reflection,
            Extrusion = info.Extrusion,
        };
        dto.ShapeData.AddRange(info.ShapeData);
        dto.Hyperlinks.AddRange(info.Hyperlinks);
        dto.ConnectionPoints.AddRange(info.ConnectionPoints);
        dto.Fields.AddRange(info.Fields);
        return dto;
    }

    /// <summary>
    /// The stored entries are added one by one into a new info object. An empty result counts as
    /// missing.
    /// </summary>
    private static VisioShapeInfo? FromVisioInfo(KdocVisioInfo? dto) {
        if (dto is null) {
            return null;
        }
        VisioShapeInfo info = new() {
            ShapeId = dto.ShapeId,
            GeometryIndex = dto.GeometryIndex,
            MasterId = dto.MasterId,
            MasterName = dto.MasterName,
            Connector = dto.Connector,
            Theme = dto.Theme,
            Reflection = dto.Reflection,
            Extrusion = dto.Extrusion,
        };
        foreach (VisioShapeDatum datum in dto.ShapeData) {
            info.ShapeData.Add(datum);
        }
        foreach (VisioHyperlink hyperlink in dto.Hyperlinks) {
            info.Hyperlinks.Add(hyperlink);
        }
        foreach (VisioConnectionPoint point in dto.ConnectionPoints) {
            info.ConnectionPoints.Add(point);
        }
        foreach (VisioTextField field in dto.Fields) {
            info.Fields.Add(field);
        }
        return info.IsEmpty ? null : info;
    }

    /// <summary>
    /// Only the page's layer list is stored, and empty info gives null.
    /// </summary>
    private static KdocVisioPageInfo? ToVisioPageInfo(VisioPageInfo? info) {
        if (info is null || info.IsEmpty) {
            return null;
        }
        KdocVisioPageInfo dto = new();
        dto.Layers.AddRange(info.Layers);
        return dto;
    }

    /// <summary>
    /// A stored page info without layers gives null; otherwise the layers are appended to a new
    /// info object.
    /// </summary>
    private static VisioPageInfo? FromVisioPageInfo(KdocVisioPageInfo? dto) {
        if (dto is null || dto.Layers.Count == 0) {
            return null;
        }
        VisioPageInfo info = new();
        foreach (VisioLayerInfo layer in dto.Layers) {
            info.Layers.Add(layer);
        }
        return info;
    }
}
