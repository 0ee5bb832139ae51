using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

    /// <summary>
    /// Translates laid-out <see cref="LayoutObject"/> content back into the neutral
    /// flow model (<see cref="FlowContentItem"/>) for flow-native export.
    /// </summary>
    public static class LayoutContentExport
    {
        private const int MaxDepth = 8;

        /// <summary>Translates a laid-out document's content into the neutral flow model, preserving layout page numbering/breaks.</summary>
        public static FlowExportDocument FromLayout(LayoutDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);
            List<FlowContentItem> items = [];
            List<object> containers = [.. document.FlowContainersInOrder];
            if (containers.Count > 0)
            {
                // One page break per flow-container boundary that produced content. A
                // container on which a section starts gets a section break carrying that
                // section's properties instead.
                Dictionary<int, int> sectionStartAt = SectionStarts(document, containers.Count);
                bool first = true;
                for (int index = 0; index < containers.Count; index++)
                {
                    object container = containers[index];
                    // Container types other than the two regions yield no objects, so they add no
                    // page break.
                    IReadOnlyList<LayoutObject> objects = container switch
                    {
                        FlowRegion flow => flow.Objects,
                        MultiColumnRegion section => section.Objects,
                        _ => [],
                    };
                    // A section whose start lands on THIS container is its own page
                    // boundary (with its own properties), independent of `first`.
                    int sectionIndex = 0;
                    // With no valid section map, no section breaks are emitted and only the
                    // page-break rule applies.
                    bool isSectionStart = sectionStartAt != null && sectionStartAt.TryGetValue(index, out sectionIndex);
                    // A container adds a page break only if earlier content exists, it has objects
                    // of its own and no section starts on it. Empty containers add nothing, so
                    // runs of empty containers never stack breaks.
                    if (!first && objects.Count > 0 && !isSectionStart)
                    {
                        items.Add(new FlowPageBreakItem());
                    }

                    if (isSectionStart)
                    {
                        items.Add(new FlowSectionBreakItem(sectionIndex, document.Sections[sectionIndex].Section));
                    }

                    if (objects.Count > 0)
                    {
                        // The flag clears only once a container yields objects, so leading empty
                        // containers cause no break before the first content.
                        first = false;
                    }

                    foreach (LayoutObject laidOut in objects)
                    {
                        Translate(laidOut, items, 0);
                    }
                }
            }
            else
            {
                for (int page = 0; page < document.Pages.Count; page++)
                {
                    // Without flow containers, a break precedes every page after the first, even
                    // an empty one.
                    if (page > 0)
                    {
                        items.Add(new FlowPageBreakItem());
                    }

                    foreach (LayoutObject laidOut in document.Pages[page].Objects)
                    {
                        Translate(laidOut, items, 0);
                    }
                }
            }

            return new FlowExportDocument(items)
            {
                Sections = [.. document.Sections],
                Fields = [.. document.DocumentFields],
                // Annotations are part of the document-intrinsic state: an export built
                // from a layout keeps the document's comments/revisions.
                Annotations = document.TextAnnotations.IsEmpty ? null : document.TextAnnotations,
                Metadata = MetadataOf(document),
                PageSize = PageSizeOf(document, containers),
                OriginalParts = document.OriginalParts.AsReadOnly(),
                OriginalPartsFormat = document.OriginalPartsFormat,
            };
        }

        /// <summary>
        /// Translates a neutral flow document — which already IS the flow-native
        /// model — by carrying its content along. <see cref="FlowDocument.ExportContent"/>
        /// snapshots the builder's items, so the export is detached from later mutations
        /// of the source document.
        /// </summary>
        public static FlowExportDocument FromFlow(FlowDocument flow)
        {
            ArgumentNullException.ThrowIfNull(flow);
            return new FlowExportDocument(flow.ExportContent())
            {
                HeaderText = flow.HeaderText,
                FooterText = flow.FooterText,
            };
        }

        /// <summary>Maps each section's FIRST container index to its section index.
        /// Null when there are no sections or the arithmetic does not match the
        /// container stream — the flat loop then serves.</summary>
        private static Dictionary<int, int> SectionStarts(LayoutDocument document, int containerCount)
        {
            if (document.Sections.Count == 0)
            {
                return null;
            }

            Dictionary<int, int> starts = new(document.Sections.Count);
            int covered = 0;
            for (int index = 0; index < document.Sections.Count; index++)
            {
                FlowSectionRange range = document.Sections[index];
                // A single null section or non-positive count discards the whole map, not just
                // that section.
                if (range?.Section == null || range.ContainerCount <= 0)
                {
                    return null;
                }

                // Keys are cumulative container offsets. For example, sections spanning 2 and 3
                // containers give {0→0, 2→1}, with 5 covered.
                starts[covered] = index;
                covered += range.ContainerCount;
            }

            // The counts must cover the container stream exactly. A sum of 4 or 6 against 5
            // containers means no section breaks at all.
            return covered == containerCount ? starts : null;
        }

        private static FlowExportMetadata MetadataOf(LayoutDocument document)
        {
            FlowExportMetadata metadata = new FlowExportMetadata(
                document.Title,
                document.Author,
                document.Subject,
                document.Keywords,
                document.Creator,
                document.Category,
                document.Comments,
                document.Company,
                document.ContentStatus,
                document.LastModifiedBy,
                document.Created,
                document.Modified);
            // Metadata with no set fields is exported as null.
            return metadata.IsEmpty ? null : metadata;
        }

        /// <summary>The page size of the first flow container, else the rendered
        /// page size — carried along so the destination writers are page-size invariant.</summary>
        private static PageSize? PageSizeOf(LayoutDocument document, List<object> containers)
        {
            foreach (object container in containers)
            {
                PageSize? size = container switch
                {
                    FlowRegion flow => flow.PageSize,
                    MultiColumnRegion section => section.PageSize,
                    _ => null,
                };
                // Only the first container is ever consulted, because the loop returns on its
                // first pass. The page fallback applies only when there are no containers.
                return size;
            }

            return document.Pages.Count > 0 ? document.Pages[0].Size : null;
        }

        private static void Translate(LayoutObject obj, List<FlowContentItem> items, int depth)
        {
            // Depth starts at 0 and grows by one per group, so members down to depth 8 are
            // translated. Deeper objects are dropped without an unsupported marker.
            if (depth > MaxDepth)
            {
                return; // Bounded translation: pathological nesting is dropped rather than blowing the stack.
            }

            switch (obj)
            {
                case TextFrame text:
                    items.Add(TranslateText(text));
                    break;
                case ListFrame list:
                    items.Add(TranslateList(list));
                    break;
                case TableFrame table:
                    items.Add(TranslateTable(table));
                    break;
                case ImageFrame image:
                    items.Add(new FlowImageItem(image.ImageBytes, image.FrameSize.Width, image.FrameSize.Height) { LinkUrl = image.LinkUrl });
                    break;
                case IFormelRahmen formula:
                    items.Add(new FlowFormulaItem(formula.FormelLatex) { LinkUrl = obj.LinkUrl });
                    break;
                case ObjectGroup group:
                    // Groups are a layout-only construct with no neutral-flow equivalent;
                    // flatten their members in order and record that the container was dropped.
                    items.Add(new FlowUnsupportedItem(nameof(ObjectGroup) + "(flattened)"));
                    foreach (LayoutObject member in group.Items)
                    {
                        Translate(member, items, depth + 1);
                    }

                    break;
                default:
                    items.Add(new FlowUnsupportedItem(obj.GetType().Name));
                    break;
            }
        }

        private static FlowContentItem TranslateText(TextFrame frame)
        {
            IReadOnlyList<FlowContentRun> runs = RunsOf(frame);
            string outline = frame.OutlineTitle;
            if (!string.IsNullOrEmpty(outline))
            {
                // Single heading level: the layout model does not retain per-run heading
                // levels, so all of a frame's runs share its one outline level.
                return Decorate(new FlowHeadingItem(outline, frame.OutlineLevel < 1 ? 1 : frame.OutlineLevel)
                {
                    Runs = runs.Count > 1 ? runs : null,
                }, frame);
            }

            return Decorate(new FlowParagraphItem(runs), frame);
        }

        private static T Decorate<T>(T item, TextFrame frame)
            where T : FlowContentItem
        {
            FlowBreakControl breaks = new(
                frame.KeepParagraphTogether,
                frame.KeepWithNextParagraph,
                frame.BreakBefore,
                frame.BreakAfter,
                frame.MinLinesTogether);
            TextStyle style = frame.Style;
            // The cast to the base is needed for `with` on a generic. `with` clones through the
            // record's virtual copy, so the runtime type survives and the cast back to T holds.
            return (T)((FlowContentItem)item with
            {
                LinkUrl = frame.LinkUrl,
                FrameName = frame.FrameName,
                CrossReferenceTargetName = frame.CrossReferenceName,
                Breaks = breaks.IsEmpty ? null : breaks,
                LineSpacing = frame.LineSpacing,
                // Paragraph formatting rides along: the layout model stores it once on the
                // frame, so every paragraph — heading or not — inherits it, like breaks.
                Alignment = style.Alignment,
                ParagraphStyleName = frame.StyleName,
                SpaceBefore = style.SpaceBefore,
                SpaceAfter = style.ParagraphSpacing,
                LeftIndent = style.LeftIndent,
                RightIndent = style.RightIndent,
                FirstLineIndent = style.TextIndent,
            });
        }

        private static IReadOnlyList<FlowContentRun> RunsOf(TextFrame frame)
        {
            if (frame.Runs.Count > 0)
            {
                List<FlowContentRun> translated = new List<FlowContentRun>(frame.Runs.Count);
                foreach (StyledRun run in frame.Runs)
                {
                    // Inline-object placeholder runs are not carried into the neutral flow model.
                    if (run.Inline != null)
                    {
                        continue;
                    }

                    translated.Add(RunFrom(run, frame.Style));
                }

                if (translated.Count > 0)
                {
                    return translated;
                }
            }

            // A frame without translatable runs still carries its full text: fall through
            // to a single full-text run.
            return [RunFromStyle(frame.Text, frame.Style)];
        }

        private static FlowContentRun RunFrom(StyledRun run, TextStyle fallback)
        {
            // A run without its own style takes the frame's or list's style.
            return RunFromStyle(run.Text, run.Style ?? fallback) with
            {
                RunLinkUrl = run.LinkUrl,
                LinkTarget = run.LinkTarget,
                Anchor = run.Anchor,
                Language = run.Language,
                HighlightColor = run.HighlightColor,
                CrossReferenceName = run.CrossReferenceName,
            };
        }

        private static FlowContentRun RunFromStyle(string text, TextStyle style)
        {
            return new FlowContentRun(
                text,
                Bold: IsBoldFont(style.Font) || NameContains(style.FontName, "bold"),
                Italic: IsItalicFont(style.Font) || NameContains(style.FontName, "italic") || NameContains(style.FontName, "oblique"),
                Underline: style.Underline,
                Color: style.Color,
                FontSize: style.FontSize > 0 ? style.FontSize : 12.0)
            {
                Strikethrough = style.LineThrough,
                Rise = style.Rise,
                // The concrete face name is real flow content and is carried along like
                // every other styled fact.
                FontName = style.FontName,
            };
        }

        private static bool NameContains(string name, string needle)
        {
            // A null face name never matches.
            return name != null && name.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBoldFont(StandardFont font)
        {
            return font is StandardFont.HelveticaBold or StandardFont.HelveticaBoldOblique or StandardFont.TimesBold or StandardFont.TimesBoldItalic or StandardFont.CourierBold or StandardFont.CourierBoldOblique;
        }

        private static bool IsItalicFont(StandardFont font)
        {
            return font is StandardFont.HelveticaOblique or StandardFont.HelveticaBoldOblique or StandardFont.TimesItalic or StandardFont.TimesBoldItalic or StandardFont.CourierOblique or StandardFont.CourierBoldOblique;
        }

        public static FlowListItem TranslateList(ListFrame list)
        {
            List<string> texts = new List<string>(list.ItemCount);
            List<int> levels = new List<int>(list.ItemCount);
            List<IReadOnlyList<FlowContentRun>> itemRuns = new List<IReadOnlyList<FlowContentRun>>(list.ItemCount);
            bool anyStyledItem = false;
            bool anyLevel = false;
            for (int i = 0; i < list.ItemCount; i++)
            {
                texts.Add(list.ItemText(i));
                int level = list.ItemLevel(i);
                levels.Add(level);
                anyLevel |= level > 0;
                IReadOnlyList<StyledRun> styledRuns = list.ItemRuns(i);
                if (styledRuns != null && styledRuns.Count > 0)
                {
                    anyStyledItem = true;
                    // Inline runs are filtered without a fallback, so an item whose runs are all
                    // inline gets an empty run list here.
                    itemRuns.Add([.. styledRuns.Where(r => r.Inline == null).Select(r => RunFrom(r, list.ListStyle))]);
                }
                else
                {
                    // Unstyled items still get one run from their text, which keeps ItemRuns
                    // index-aligned with texts.
                    itemRuns.Add([RunFromStyle(list.ItemText(i), list.ListStyle)]);
                }
            }

            return new FlowListItem(texts, Ordered: IsOrdered(list.Marker), StartNumber: list.StartNumber)
            {
                Levels = anyLevel ? levels : null,
                ItemRuns = anyStyledItem ? itemRuns : null,
                LinkUrl = list.LinkUrl,
            };
        }

        private static bool IsOrdered(ListMarker marker)
        {
            // Every marker other than Bullet counts as ordered.
            return marker != ListMarker.Bullet;
        }

        private static FlowTableItem TranslateTable(TableFrame table)
        {
            // The column count comes from the column widths, not from the cell contents.
            int columns = table.ColumnWidths.Count;
            List<FlowTableCellItem> cells = new List<FlowTableCellItem>(table.RowCount * columns);
            for (int row = 0; row < table.RowCount; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    TableCell cell = table.Cell(row, column);
                    // Cells are emitted row-major, one per grid slot, including slots covered by
                    // merge regions. The merges travel separately.
                    cells.Add(new FlowTableCellItem(row, column, CellRuns(cell)) { FrameName = CellFrameName(cell) });
                }
            }

            return new FlowTableItem(table.RowCount, columns, cells, table.GetMergeRegions(), table.HeaderRowCount)
            {
                HeaderColumns = table.HeaderColumnCount,
                LinkUrl = table.LinkUrl,
            };
        }

        /// <summary>The one name under which the laid-out destination recorded a cell's
        /// text: its sole TextFrame's frame name. Null for empty cells or cells holding
        /// more than one text frame.</summary>
        private static string CellFrameName(TableCell cell)
        {
            TextFrame only = null;
            foreach (LayoutObject laid in cell.Objects)
            {
                if (laid is TextFrame frame)
                {
                    if (only != null)
                    {
                        // A second text frame makes the name ambiguous, so none is reported.
                        return null;
                    }

                    only = frame;
                }
            }

            return only?.FrameName;
        }

        private static IReadOnlyList<FlowContentRun> CellRuns(TableCell cell)
        {
            List<FlowContentRun> runs = new List<FlowContentRun>();
            foreach (LayoutObject obj in cell.Objects)
            {
                // Runs of all text frames in a cell are concatenated. Other objects contribute
                // nothing, and a cell with no text frame yields an empty list.
                if (obj is TextFrame text)
                {
                    runs.AddRange(RunsOf(text));
                }
            }

            return runs;
        }
    }
