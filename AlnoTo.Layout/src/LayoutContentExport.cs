/*
 * Flattens a layout document or a flow document into a flat list of export items, with section,
 * field, annotation, metadata and page-size details attached. FromLayout walks the flow containers
 * in order, or the pages when there are none, and sends each layout object through AppendObject.
 * AppendObject picks a translator by object type, and the text, list and table translators share
 * the run builders CreateRun and CollectRuns. Section boundaries come from MapSectionStarts and
 * are turned into section breaks, which take the place of page breaks at those points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;
using AlnoTo.Layout;

namespace AlnoTo.Layout;

/// <summary>라운드트립된 레이아웃을 contentOnly 표현으로 추출합니다.</summary>
public static class LayoutContentExport
{
    /// <summary>
    /// Deepest group nesting that AppendObject still descends into; objects below this depth are
    /// dropped without any item.
    /// </summary>
    private const Int32 MaxGroupDepth = 8;
    /// <summary>라운드트립된 레이아웃을 contentOnly 문서로 추출합니다.</summary>
    public static FlowExportDocument FromLayout(LayoutDocument document)
    {
        ArgumentNullException.ThrowIfNull(document, LayoutStringTable.fU());
        var items = new List<FlowContentItem>();
        // With no flow containers, the export falls back to walking the pages instead.
        var containers = document.FlowContainersInOrder.ToList();
        if (containers.Count > 0)
        {
            // Null here means sections are not emitted as breaks, and every later non-empty
            // container gets a page break instead.
            var sectionByFirst = MapSectionStarts(document, containers.Count);
            Boolean first = true;
            for (Int32 i = 0; i < containers.Count; i++)
            {
                // Containers of any other type contribute no objects, so they add no page break
                // and no items.
                var objects = containers[i] is FlowRegion region ? region.Objects : containers[i] is MultiColumnRegion column ? column.Objects : Array.Empty<LayoutObject>();
                Int32 sectionIndex = 0;
                Boolean sectionStart = sectionByFirst != null && sectionByFirst.TryGetValue(i, out sectionIndex);
                // A page break goes before each non-empty container after the first non-empty one,
                // unless a section break starts there. For example, containers of 2, 0 and 3
                // objects with no sections give the 2 items, one break, then the 3 items.
                if (!first && objects.Count > 0 && !sectionStart)
                {
                    items.Add(new FlowPageBreakItem());
                }

                if (sectionStart)
                {
                    items.Add(new FlowSectionBreakItem(sectionIndex, document.Sections[sectionIndex].Section));
                }

                if (objects.Count > 0)
                {
                    first = false;
                }
                foreach (AlnoTo.Layout.LayoutObject layoutObject in objects)
                {
                    AppendObject(layoutObject, items, 0);
                }
            }
        }
        else
        {
            // Page mode puts a break between consecutive pages, even when a page has no objects.
            for (Int32 p = 0; p < document.Pages.Count; p++)
            {
                if (p > 0) items.Add(new FlowPageBreakItem());
                foreach (AlnoTo.Layout.LayoutObject layoutObject in document.Pages[p].Objects) AppendObject(layoutObject, items, 0);
            }
        }
        return new FlowExportDocument(items)
        {
            Sections = [.. document.Sections],
            Fields = [.. document.DocumentFields],
            Annotations = document.TextAnnotations.IsEmpty ? null : document.TextAnnotations,
            Metadata = CreateMetadata(document),
            PageSize = ResolvePageSize(document, containers),
            OriginalParts = document.OriginalParts,
            OriginalPartsFormat = document.OriginalPartsFormat
        };
    }
    /// <summary>흐름 문서를 contentOnly 문서로 추출합니다.</summary>
    public static FlowExportDocument FromFlow(FlowDocument flow)
    {
        ArgumentNullException.ThrowIfNull(flow, LayoutStringTable.fu());
        return new FlowExportDocument(flow.ExportContent())
        {
            HeaderText = flow.HeaderText,
            FooterText = flow.FooterText
        };
    }

    /// <summary>
    /// Maps the index of each section's first container to that section's index by adding up
    /// container counts. For example, counts 2 and 3 with 5 containers give {0→0, 2→1}. Returns
    /// null if any section is null, has no section, has a count of zero or less, or if the counts
    /// do not add up to the container count.
    /// </summary>
    private static Dictionary<Int32, Int32>? MapSectionStarts(LayoutDocument document, Int32 containerCount)
    {
        if (document.Sections.Count == 0) return null;
        var sectionByFirst = new Dictionary<Int32, Int32>(document.Sections.Count);
        Int32 first = 0;
        for (Int32 sectionIndex = 0; sectionIndex < document.Sections.Count; sectionIndex++)
        {
            FlowSectionRange? range = document.Sections[sectionIndex];
            if (range?.Section == null || range.ContainerCount <= 0) return null;
            sectionByFirst[first] = sectionIndex;
            first += range.ContainerCount;
        }
        return first == containerCount ? sectionByFirst : null;
    }

    private static FlowExportMetadata? CreateMetadata(LayoutDocument document)
    {
        var metadata = new FlowExportMetadata(document.Title, document.Author, document.Subject, document.Keywords, document.Creator, document.Category, document.Comments, document.Company, document.ContentStatus, document.LastModifiedBy, document.Created, document.Modified);
        return metadata.IsEmpty ? null : metadata;
    }

    /// <summary>
    /// Only the first container decides the page size. Page 0 is consulted only when the container
    /// list is empty.
    /// </summary>
    private static PageSize? ResolvePageSize(LayoutDocument document, List<Object> containers)
    {
        foreach (Object container in containers)
        {
            return container switch
            {
                FlowRegion region => region.PageSize,
                MultiColumnRegion column => column.PageSize,
                _ => null
            };
        }
        return document.Pages.Count > 0 ? document.Pages[0].Size : null;
    }

    /// <summary>
    /// Each object adds exactly one item, except groups. A group adds a marker item and then its
    /// children, one level deeper. Once depth passes MaxGroupDepth, objects are skipped without a
    /// marker.
    /// </summary>
    private static void AppendObject(AlnoTo.Layout.LayoutObject layoutObject, List<FlowContentItem> items, Int32 depth)
    {
        if (depth > MaxGroupDepth) return;
        if (layoutObject is AlnoTo.Layout.TextFrame textFrame)
        {
            items.Add(TranslateText(textFrame)); return;
        }
        if (layoutObject is AlnoTo.Layout.ListFrame listFrame)
        {
            items.Add(TranslateList(listFrame)); return;
        }
        if (layoutObject is AlnoTo.Layout.TableFrame tableFrame)
        {
            items.Add(TranslateTable(tableFrame)); return;
        }
        if (layoutObject is AlnoTo.Layout.ImageFrame imageFrame)
        {
            items.Add(new FlowImageItem(imageFrame.ImageBytes, imageFrame.FrameSize.Width, imageFrame.FrameSize.Height) { LinkUrl = layoutObject.LinkUrl }); return;
        }
        if (layoutObject is IFormelRahmen formula)
        {
            items.Add(new FlowFormulaItem(formula.FormelLatex) { LinkUrl = layoutObject.LinkUrl }); return;
        }
        if (layoutObject is AlnoTo.Layout.ObjectGroup group)
        {
            items.Add(new FlowUnsupportedItem(LayoutStringTable.fV()));
            foreach (AlnoTo.Layout.LayoutObject child in group.Items) AppendObject(child, items, depth + 1);
            return;
        }
        items.Add(new FlowUnsupportedItem(layoutObject.GetType().Name));
    }

    /// <summary>
    /// A frame with a non-empty outline title becomes a heading, and its level is raised to at
    /// least 1. Its runs are attached only when there is more than one run. All other frames become
    /// paragraphs.
    /// </summary>
    private static FlowContentItem TranslateText(TextFrame frame)
    {
        IReadOnlyList<FlowContentRun> runs = CollectRuns(frame);
        if (frame.OutlineTitle is { Length: > 0 } outlineTitle) return ApplyFrameProperties(new FlowHeadingItem(outlineTitle, frame.OutlineLevel < 1 ? 1 : frame.OutlineLevel) { Runs = runs.Count > 1 ? runs : null }, frame);
        return ApplyFrameProperties(new FlowParagraphItem(runs), frame);
    }

    /// <summary>
    /// The with-expression copies the item as its runtime record type, so the cast back to T holds.
    /// Break control is left null when all its flags are empty. SpaceAfter comes from
    /// ParagraphSpacing and FirstLineIndent from TextIndent.
    /// </summary>
    private static T ApplyFrameProperties<T>(T item, TextFrame frame) where T : FlowContentItem
    {
        var breaks = new FlowBreakControl(frame.KeepParagraphTogether, frame.KeepWithNextParagraph, frame.BreakBefore, frame.BreakAfter, frame.MinLinesTogether);
        TextStyle style = frame.Style;
        var result = (T)((FlowContentItem)item with
        {
            LinkUrl = frame.LinkUrl,
            FrameName = frame.FrameName,
            CrossReferenceTargetName = frame.CrossReferenceName,
            Breaks = breaks.IsEmpty ? null : breaks,
            LineSpacing = frame.LineSpacing,
            Alignment = style.Alignment,
            ParagraphStyleName = frame.StyleName,
            SpaceBefore = style.SpaceBefore,
            SpaceAfter = style.ParagraphSpacing,
            LeftIndent = style.LeftIndent,
            RightIndent = style.RightIndent,
            FirstLineIndent = style.TextIndent
        });
        return result;
    }

    /// <summary>
    /// Runs that carry an inline object are skipped. If no runs are left, or the frame has none,
    /// the result is one run built from the frame's whole text and style, so the list is never
    /// empty.
    /// </summary>
    private static IReadOnlyList<FlowContentRun> CollectRuns(TextFrame frame)
    {
        if (frame.Runs.Count > 0)
        {
            var explicitRuns = new List<FlowContentRun>(frame.Runs.Count);
            foreach (StyledRun run in frame.Runs)
            {
                if (run.Inline is not null) continue;
                explicitRuns.Add(CreateRun(run, frame.Style));
            }
            if (explicitRuns.Count > 0) return explicitRuns;
        }
        return [CreateRun(frame.Text, frame.Style)];
    }

    /// <summary>
    /// A run without its own style takes the parent frame or list style. Link, anchor, language,
    /// highlight and cross-reference values are then laid over the base run.
    /// </summary>
    private static FlowContentRun CreateRun(StyledRun run, TextStyle parentStyle)
    {
        FlowContentRun contentRun = CreateRun(run.Text, run.Style ?? parentStyle) with
        {
            RunLinkUrl = run.LinkUrl,
            LinkTarget = run.LinkTarget,
            Anchor = run.Anchor,
            Language = run.Language,
            HighlightColor = run.HighlightColor,
            CrossReferenceName = run.CrossReferenceName
        };
        return contentRun;
    }

    /// <summary>
    /// Bold is set when the standard font is a bold variant or when the font name contains a
    /// string-table fragment, ignoring case. Italic works the same way, with two fragments. A font
    /// size of zero or less is exported as 12.
    /// </summary>
    private static FlowContentRun CreateRun(String text, TextStyle style)
    {
        FlowContentRun run = new FlowContentRun
        (
            text,
            IsBold(style.Font) || NameContains(style.FontName, LayoutStringTable.Ew()),
            IsItalic(style.Font) || NameContains(style.FontName, LayoutStringTable.EX()) || NameContains(style.FontName, LayoutStringTable.Ex()),
            style.Underline,
            style.Color,
            style.FontSize > 0 ? style.FontSize : 12
        )
        {
            Strikethrough = style.LineThrough,
            Rise = style.Rise,
            FontName = style.FontName
        };
        return run;
    }

    private static Boolean NameContains(String? name, String value) => name != null && name.Contains(value, StringComparison.OrdinalIgnoreCase);
    private static Boolean IsBold(StandardFont font) => font is StandardFont.TimesBold or StandardFont.TimesBoldItalic or StandardFont.HelveticaBold or StandardFont.HelveticaBoldOblique or StandardFont.CourierBold or StandardFont.CourierBoldOblique;
    private static Boolean IsItalic(StandardFont font) => font is StandardFont.TimesItalic or StandardFont.TimesBoldItalic or StandardFont.HelveticaOblique or StandardFont.HelveticaBoldOblique or StandardFont.CourierOblique or StandardFont.CourierBoldOblique;
    /// <summary>레이아웃 목록을 contentOnly 목록 항목으로 추출합니다.</summary>
    public static FlowListItem TranslateList(AlnoTo.Layout.ListFrame list)
    {
        var itemTexts = new List<String>(list.ItemCount);
        var itemLevels = new List<Int32>(list.ItemCount);
        var itemRuns = new List<IReadOnlyList<FlowContentRun>>(list.ItemCount);
        Boolean hasItemRuns = false;
        Boolean hasLevels = false;
        // The three per-item lists stay index-aligned with the items. An item without rich runs
        // still gets one plain run built from its text in the list style.
        for (Int32 i = 0; i < list.ItemCount; i++)
        {
            itemTexts.Add(list.ItemText(i));
            Int32 level = list.ItemLevel(i);
            itemLevels.Add(level);
            hasLevels |= level > 0;
            IReadOnlyList<StyledRun>? rich = list.ItemRuns(i);
            if (rich is { Count: > 0 })
            {
                hasItemRuns = true;
                // If every rich run of an item is inline, that item's run list ends up empty.
                itemRuns.Add([.. rich.Where(static run => run.Inline is null).Select(run => CreateRun(run, list.ListStyle))]);
            }
            else
            {
                itemRuns.Add([CreateRun(list.ItemText(i), list.ListStyle)]);
            }
        }
        // Levels are attached only when some item is nested above level 0. Item runs are attached
        // only when at least one item had rich runs. Otherwise both are null.
        return new FlowListItem(itemTexts, HasMarker(list.Marker), list.StartNumber)
        {
            Levels = hasLevels ? itemLevels : null,
            ItemRuns = hasItemRuns ? itemRuns : null,
            LinkUrl = list.LinkUrl
        };
    }

    private static Boolean HasMarker(ListMarker marker) => marker != ListMarker.None;
    private static FlowTableItem TranslateTable(TableFrame table)
    {
        // The column count comes from the number of column widths, and a cell is emitted for every
        // row and column position. Merged areas are passed separately as merge regions.
        Int32 columns = table.ColumnWidths.Count;
        var tableCells = new List<FlowTableCellItem>(table.RowCount * columns);
        for (Int32 row = 0; row < table.RowCount; row++)
        {
            for (Int32 column = 0; column < columns; column++)
            {
                TableCell cell = table.Cell(row, column); tableCells.Add(new FlowTableCellItem(row, column, CollectCellRuns(cell)) { FrameName = SingleFrameName(cell) });
            }
        }
        return new FlowTableItem(table.RowCount, columns, tableCells, table.GetMergeRegions(), table.HeaderRowCount) { HeaderColumns = table.HeaderColumnCount, LinkUrl = table.LinkUrl };
    }

    /// <summary>
    /// Concatenates the runs of every text frame in the cell, in order. Other object types in the
    /// cell add nothing.
    /// </summary>
    private static IReadOnlyList<FlowContentRun> CollectCellRuns(TableCell cell)
    {
        var result = new List<FlowContentRun>();
        foreach (AlnoTo.Layout.LayoutObject content in cell.Objects)
        {
            if (content is TextFrame text) result.AddRange(CollectRuns(text));
        }
        return result;
    }
    /// <summary>
    /// Returns a frame name only when the cell holds exactly one text frame. It returns null for
    /// zero or several text frames.
    /// </summary>
    private static String? SingleFrameName(TableCell cell)
    {
        TextFrame? source = null;
        foreach (AlnoTo.Layout.LayoutObject content in cell.Objects)
        {
            if (content is not TextFrame text) continue;
            if (source is not null) return null;
            source = text;
        }
        return source?.FrameName;
    }
}
