namespace AlnoTo.Layout.Kdoc;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text.Hyphenation;

/// <summary>Conversions between the layout object model and the KDOC schema records. On the
/// save side a <see cref="KdocValidationReport"/> is passed along; physical fonts of styles are
/// collected in <see cref="KdocValidationReport.CollectedFonts"/>. At load time resources are read
/// via the resource delegate of the load pipeline.</summary>
public static class KdocConverter
{
	private static void WriteDocumentInfo(LayoutDocument document, KdocDocumentPart part)
	{
		part.Category = document.Category;
		part.Comments = document.Comments;
		part.Company = document.Company;
		part.ContentStatus = document.ContentStatus;
		part.Created = document.Created;
		part.LastModifiedBy = document.LastModifiedBy;
		// A null range, or a range without a section, is skipped through the null-conditional
		// access and is not reported.
		foreach (FlowSectionRange range in document.Sections)
		{
			FlowSection? section = range?.Section;
			if (section != null)
			{
				// Negative page and container counts are clamped to zero, so a range with
				// PageCount -1 is written as 0. Running texts that are null stay null in the
				// record.
				part.Sections.Add(new KdocSection()
				{
					Name = section.Name, PageCount = Math.Max(0, range.PageCount), ContainerCount = Math.Max(0, range.ContainerCount), PageWidth = section.PageSize.WidthPoints, PageHeight = section.PageSize.HeightPoints, MarginTop = section.MarginTop, MarginRight = section.MarginRight, MarginBottom = section.MarginBottom, MarginLeft = section.MarginLeft, ColumnCount = section.ColumnCount, ColumnGutter = section.ColumnGutter, RunningText = ToKdocRunningText(section.RunningText), FirstPageRunningText = ToKdocRunningText(section.FirstPageRunningText), EvenPageRunningText = ToKdocRunningText(section.EvenPageRunningText), RestartPageNumbering = section.RestartPageNumbering, StartPageNumber = section.StartPageNumber
				});
			}

		}

		// Fields whose name is null or empty are dropped, because a nameless field cannot be
		// looked up again after loading.
		foreach (DocumentField field in document.DocumentFields)
		{
			string? name = field?.Name;
			if (name != null && name.Length != 0)
			{
				// A null instruction becomes an empty string so the record always carries a string
				// there. The cached value is passed through unchanged.
				part.DocumentFields.Add(new KdocDocumentField(field.Name, field.Kind, field.Instruction ?? string.Empty, field.CachedValue));
			}

		}

	}

	/// <summary>
	/// Appends the sections and document fields of the record to the document and copies its
	/// metadata back. ToLayoutDocument calls it as the very last step, so these values are set
	/// after all content has been built.
	/// </summary>
	private static void ReadDocumentInfo(KdocDocumentPart part, LayoutDocument document)
	{
		document.Category = part.Category;
		document.Comments = part.Comments;
		document.Company = part.Company;
		document.ContentStatus = part.ContentStatus;
		document.Created = part.Created;
		document.LastModifiedBy = part.LastModifiedBy;
		// Each section record becomes a new FlowSection wrapped in a range that takes the stored
		// page count. Only the container count is clamped to zero here.
		foreach (KdocSection section in part.Sections)
		{
			document.Sections.Add(new FlowSectionRange(new FlowSection()
			{
				Name = section.Name, PageSize = new PageSize(section.PageWidth, section.PageHeight), MarginTop = section.MarginTop, MarginRight = section.MarginRight, MarginBottom = section.MarginBottom, MarginLeft = section.MarginLeft, ColumnCount = section.ColumnCount, ColumnGutter = section.ColumnGutter, RunningText = ToRunningText(section.RunningText), FirstPageRunningText = ToRunningText(section.FirstPageRunningText), EvenPageRunningText = ToRunningText(section.EvenPageRunningText), RestartPageNumbering = section.RestartPageNumbering, StartPageNumber = section.StartPageNumber
			}, section.PageCount)
			{
				ContainerCount = Math.Max(0, section.ContainerCount)
			});

		}

		// On load, fields are not filtered by name. Every field record is turned into a
		// DocumentField, including one with an empty name.
		foreach (KdocDocumentField field in part.DocumentFields)
		{
			document.DocumentFields.Add(new DocumentField(field.Name, field.Kind, field.Instruction, field.CachedValue));
		}

	}

	/// <summary>
	/// Returns null for a missing running text so the record leaves out the header/footer block. A
	/// present text has all six slots copied, left, center and right for the header and then for
	/// the footer.
	/// </summary>
	private static KdocRunningText? ToKdocRunningText(FlowSectionRunningText? text)
	{
		if (text != null)
		{
			return new KdocRunningText(text.HeaderLeft, text.HeaderCenter, text.HeaderRight, text.FooterLeft, text.FooterCenter, text.FooterRight);
		}

		return null;
	}

	/// <summary>
	/// The inverse of ToKdocRunningText. A null record gives a null running text, which the section
	/// then treats as having none.
	/// </summary>
	private static FlowSectionRunningText? ToRunningText(KdocRunningText? text)
	{
		if (text != null)
		{
			return new FlowSectionRunningText()
			{
				HeaderLeft = text.HeaderLeft, HeaderCenter = text.HeaderCenter, HeaderRight = text.HeaderRight, FooterLeft = text.FooterLeft, FooterCenter = text.FooterCenter, FooterRight = text.FooterRight
			};
		}

		return null;
	}

	/// <summary>The document metadata record of a layout document.</summary>
	public static KdocDocumentPart ToDocumentPart(LayoutDocument document, KdocValidationReport report)
	{
		KdocDocumentPart kdocDocumentPart = new KdocDocumentPart()
		{
			FormatVersion = 1, Title = document.Title, Author = document.Author, Subject = document.Subject, Creator = document.Creator, Keywords = document.Keywords, DefaultPageRotation = document.DefaultPageRotation, DefaultBleed = ToKdocBleed(document.DefaultBleed), DefaultPasteboard = ToKdocBleed(document.DefaultPasteboard), EditorPasteboardMargin = document.EditorPasteboardMargin, HyphenationLanguage = document.HyphenationLanguage, HyphenationEnabled = document.HyphenationEnabled, DefaultMasterPage = document.DefaultMasterPageName
		};
		// The extension hook gets the partially filled record and the report, so registered
		// extensions can add their own document data before the built-in lists are filled.
		KdocDokumentErweiterungen.AusLayout(document, kdocDocumentPart, report);
		foreach (OutlineItem outlineItem in document.Outlines)
		{
			kdocDocumentPart.Outline.Add(ToKdocOutline(outlineItem));
		}

		// Each page label range is a tuple of start page, numbering style, prefix and start
		// number, copied in the document's own order.
		foreach ((int Page, PageLabelStyle Style, string Prefix, int StartNumber) page in document.PageLabelRanges)
		{
			kdocDocumentPart.PageLabels.Add(new KdocPageLabel(page.Page, page.Style, page.Prefix, page.StartNumber));
		}

		kdocDocumentPart.TaggingLanguage = document.TaggingLanguage;
		// Master data is optional. Entries are copied by key, so the record's dictionary ends up
		// with exactly the document's pairs.
		IReadOnlyDictionary<string, string>? masterData = document.MasterData;
		if (masterData != null)
		{
			foreach (KeyValuePair<string, string> entry in masterData)
			{
				kdocDocumentPart.MasterData[entry.Key] = entry.Value;
			}
		}

		// WriteDocumentExtras and WriteDocumentInfo only write fields of the record that none of
		// the earlier steps touch, so their order relative to each other does not matter.
		WriteDocumentExtras(document, kdocDocumentPart);
		WriteDocumentInfo(document, kdocDocumentPart);
		// Watermark and printer marks are written only when present. A null value leaves the
		// record's field unset, and the loader then skips it.
		LayoutWatermark? watermark = document.Watermark;
		if (watermark != null)
		{
			kdocDocumentPart.Watermark = new KdocWatermark(watermark.Text, watermark.FontSize, watermark.Opacity, watermark.RotationDegrees, watermark.Gray);
		}

		PrinterMarks? printerMarks = document.PrinterMarks;
		if (printerMarks != null)
		{
			kdocDocumentPart.PrintMarks = new KdocPrintMarks(printerMarks.CropMarks, printerMarks.RegistrationMarks, printerMarks.ColorBar, printerMarks.PageInformation);
		}

		// Font names are sorted ordinally so the same document always gives the same list order.
		// Only the name and its resource name are recorded here, not the font bytes.
		foreach (string fontName in document.EmbeddedFonts.Keys.Order<string>(StringComparer.Ordinal))
		{
			kdocDocumentPart.EmbeddedFonts.Add(new KdocEmbeddedFont(fontName, KdocFormat.FontResourceName(fontName)));
		}

		// Original parts are written only when a format is named and at least one part exists.
		// Only the part keys go into the record, sorted ordinally. The loader looks up their bytes
		// under KdocFormat.OriginalPartResourceName.
		if (!string.IsNullOrEmpty(document.OriginalPartsFormat) && document.OriginalParts.Count > 0)
		{
			kdocDocumentPart.OriginalPartsFormat = document.OriginalPartsFormat;
			kdocDocumentPart.OriginalParts.AddRange(document.OriginalParts.Keys.Order<string>(StringComparer.Ordinal));
		}

		// Format-specific data is carried as is. ToKdocPptx returns null when the document has no
		// theme.
		kdocDocumentPart.PptxTheme = ToKdocPptx(document.PptxTheme);
		kdocDocumentPart.XlsxWorkbook = document.XlsxWorkbook;
		kdocDocumentPart.IdmlResources = document.IdmlResources;
		foreach (PptxSectionInfo pptxSection in document.PptxSections)
		{
			kdocDocumentPart.PptxSections.Add(new KdocPptxSection(pptxSection.Name, pptxSection.SlideIndices));
		}

		foreach (PptxPlaceholderInfo pptxLayoutPlaceholder in document.PptxLayoutPlaceholders)
		{
			kdocDocumentPart.PptxLayoutPlaceholders.Add(new KdocPptxPlaceholder(pptxLayoutPlaceholder.Type, pptxLayoutPlaceholder.Index, pptxLayoutPlaceholder.XPt, pptxLayoutPlaceholder.YPt, pptxLayoutPlaceholder.WidthPt, pptxLayoutPlaceholder.HeightPt));
		}

		foreach (PptxLayoutInfo pptxLayout in document.PptxLayouts)
		{
			// Each layout's placeholders are mapped one by one into fresh records, so the record
			// does not share lists with the layout document.
			kdocDocumentPart.PptxLayouts.Add(new KdocPptxLayout(pptxLayout.Name, pptxLayout.LayoutType, pptxLayout.Placeholders.Select<PptxPlaceholderInfo, KdocPptxPlaceholder>((PptxPlaceholderInfo p) => new KdocPptxPlaceholder(p.Type, p.Index, p.XPt, p.YPt, p.WidthPt, p.HeightPt)).ToList()));
		}

		foreach (PdfLayer layer in document.Layers)
		{
			kdocDocumentPart.Layers.Add(new KdocLayer(layer.Name, layer.Visible, layer.Printable, layer.Locked, layer.ParentName));
		}

		// regionIndex counts only regions that are actually written, so "FlowRegion 2" in a
		// message matches the third entry of the record's FlowRegions list.
		int regionIndex = 0;
		foreach (object container in document.FlowContainersInOrder)
		{
			// MultiColumnRegion is tested before FlowRegion. A container that is neither gives
			// null and is skipped without a report. Only the multi-column record gets ColumnCount,
			// Gutter and Fill, and only the single flow gets MirrorOnEvenPages and PageFootnotes.
			// On load, a ColumnCount of 1 or less selects a single flow.
			KdocFlowRegion? kdocFlowRegion = ((container is MultiColumnRegion multiColumnRegion) ? new KdocFlowRegion()
			{
				PageSize = multiColumnRegion.PageSize, X = multiColumnRegion.X, Y = multiColumnRegion.Y, Width = multiColumnRegion.Width, Height = multiColumnRegion.Height, Spacing = multiColumnRegion.Spacing, ColumnCount = multiColumnRegion.ColumnCount, Gutter = multiColumnRegion.Gutter, Fill = multiColumnRegion.Fill, InsertBeforePage = multiColumnRegion.InsertBeforePage
			} : ((container is FlowRegion flowRegion) ? new KdocFlowRegion()
			{
				PageSize = flowRegion.PageSize, X = flowRegion.X, Y = flowRegion.Y, Width = flowRegion.Width, Height = flowRegion.Height, Spacing = flowRegion.Spacing, MirrorOnEvenPages = flowRegion.MirrorOnEvenPages, InsertBeforePage = flowRegion.InsertBeforePage, PageFootnotes = flowRegion.PageFootnotes
			} : null));
			if (kdocFlowRegion == null)
			{
				continue;
			}

			// Records that came out null have been skipped, so container is a MultiColumnRegion or
			// a FlowRegion here and the cast in the else branch cannot fail.
			IReadOnlyList<LayoutObject> objects = ((!(container is MultiColumnRegion objectsColumnRegion)) ? ((FlowRegion)container).Objects : objectsColumnRegion.Objects);
			int floatingCount = ((!(container is MultiColumnRegion floatsColumnRegion)) ? ((FlowRegion)container).FloatingObjects.Count : floatsColumnRegion.ColumnFloats.Count);
			// Floating objects are not written at all. The region and its ordinary objects are
			// still saved, but the error tells the caller that the floats are lost.
			if (floatingCount > 0)
			{
				report.Error(KdocFormat.DocumentPartName, "FlowRegion " + regionIndex.ToString(CultureInfo.InvariantCulture) + "/", "Schwebende Objekte in Tabellenregionen werden nicht mehr unterstützt — in den universellen Layout-Fluss aufgegangen (im Programm gesetzt ohne expliziten Listenplatz). Beim Speichern gehen sie verloren.");
			}

			(IReadOnlyList<LayoutObject>, int) regionObjects = (objects, regionIndex);
			regionIndex++;
			for (int j = 0; j < regionObjects.Item1.Count; j++)
			{
				LayoutObject layoutObject = regionObjects.Item1[j];
				// The path label names region and object by index, for example "FlowRegion
				// 0/Object 3/". An object whose conversion returns null is left out, and the rest
				// of the region is kept.
				KdocObject? kdocObject = ToKdocObject(layoutObject, report, KdocFormat.DocumentPartName, "FlowRegion " + regionObjects.Item2.ToString(CultureInfo.InvariantCulture) + "/Object " + j.ToString(CultureInfo.InvariantCulture) + "/");
				if (kdocObject != null)
				{
					kdocFlowRegion.Objects.Add(kdocObject);
				}
			}

			kdocDocumentPart.FlowRegions.Add(kdocFlowRegion);
		}

		// The record lists only the part name of each page, in document order. ToLayoutDocument
		// uses this list to label messages for page i and falls back to KdocFormat.PagePartName(i)
		// when the list is shorter.
		for (int i = 0; i < document.Pages.Count; i++)
		{
			kdocDocumentPart.Pages.Add(KdocFormat.PagePartName(i));
		}

		return kdocDocumentPart;
	}

	/// <summary>
	/// Converts an outline entry and, recursively, all its children, keeping title, target page,
	/// position and open state. There is no depth limit, so the nesting of the output equals the
	/// nesting of the input.
	/// </summary>
	private static KdocOutlineItem ToKdocOutline(OutlineItem item)
	{
		string title = item.Title;
		int pageIndex = item.PageIndex;
		double x = item.X;
		double y = item.Y;
		bool isOpen = item.IsOpen;
		List<KdocOutlineItem> children = new List<KdocOutlineItem>();
		children.AddRange(from c in item.Children
			select ToKdocOutline(c));
		return new KdocOutlineItem(title, pageIndex, x, y, isOpen, new List<KdocOutlineItem>(children));
	}

	/// <summary>The style-catalog record of the layout styles as the KDOC "styles" subtree part.</summary>
	public static KdocStylesPart ToStylesPart(StyleCatalog catalog, ObjectStyleCatalog? objectStyles = null, TableStyleCatalog? tableStyles = null)
	{
		KdocStylesPart kdocStylesPart = new KdocStylesPart()
		{
			BaseStyle = catalog.BaseStyle
		};
		// When objectStyles is null, names is empty, so the loop body that dereferences
		// objectStyles never runs. The same holds for tableStyles below.
		IReadOnlyCollection<string> names = objectStyles?.ObjectStyleNames ?? Array.Empty<string>();
		foreach (string objectStyleName in names.Order<string>(StringComparer.Ordinal))
		{
			ObjectStyle objectStyle = objectStyles.GetObjectStyle(objectStyleName);
			if (objectStyle != null)
			{
				kdocStylesPart.ObjectStyles.Add(new KdocNamedObjectStyle(objectStyleName, objectStyle));
			}
		}

		names = tableStyles?.TableStyleNames ?? Array.Empty<string>();
		foreach (string tableStyleName in names.Order<string>(StringComparer.Ordinal))
		{
			TableStyle tableStyle = tableStyles.GetTableStyle(tableStyleName);
			if (tableStyle != null)
			{
				kdocStylesPart.TableStyles.Add(new KdocNamedTableStyle(tableStyleName, tableStyle));
			}
		}

		names = tableStyles?.CellStyleNames ?? Array.Empty<string>();
		foreach (string cellStyleName in names.Order<string>(StringComparer.Ordinal))
		{
			CellStyle cellStyle = tableStyles.GetCellStyle(cellStyleName);
			if (cellStyle != null)
			{
				kdocStylesPart.CellStyles.Add(new KdocNamedCellStyle(cellStyleName, cellStyle));
			}
		}

		// Paragraph and character styles come from the required main catalog. DefineInBaseOrder
		// restores the based-on order on load, so the alphabetical order here is safe.
		names = catalog.ParagraphStyleNames;
		foreach (string paragraphStyleName in names.Order<string>(StringComparer.Ordinal))
		{
			ParagraphStyle paragraphStyle = catalog.GetParagraphStyle(paragraphStyleName);
			if (paragraphStyle != null)
			{
				kdocStylesPart.ParagraphStyles.Add(new KdocNamedParagraphStyle(paragraphStyleName, paragraphStyle));
			}
		}

		names = catalog.CharacterStyleNames;
		foreach (string characterStyleName in names.Order<string>(StringComparer.Ordinal))
		{
			CharacterStyle characterStyle = catalog.GetCharacterStyle(characterStyleName);
			if (characterStyle != null)
			{
				kdocStylesPart.CharacterStyles.Add(new KdocNamedCharacterStyle(characterStyleName, characterStyle));
			}
		}

		return kdocStylesPart;
	}

	/// <summary>The masters record of the master pages of a layout document.</summary>
	public static KdocMastersPart ToMastersPart(LayoutDocument document, KdocValidationReport report)
	{
		KdocMastersPart kdocMastersPart = new KdocMastersPart();
		foreach (MasterPage masterPage in document.MasterPages)
		{
			KdocMasterPage kdocMasterPage = new KdocMasterPage()
			{
				Name = masterPage.Name, Size = masterPage.Size, Spread = masterPage.IsSpread, BasedOn = masterPage.BasedOn
			};
			foreach (MasterPageItem item in masterPage.Items)
			{
				// The path names master and item in quotes, for example "Master 'A'/Item 'Logo'/".
				// Names are used as they are, without escaping.
				KdocObject? kdocObject = ToKdocObject(item.Object, report, KdocFormat.MastersPartName, "Master '" + masterPage.Name + "'/Item '" + item.Name + "'/");
				if (kdocObject != null)
				{
					kdocMasterPage.Items.Add(new KdocMasterItem(item.Name, kdocObject));
				}
			}

			kdocMastersPart.MasterPages.Add(kdocMasterPage);
		}

		return kdocMastersPart;
	}

	/// <summary>The record of one layout page, vertical and spread layouts alike.</summary>
	public static KdocPage ToPage(LayoutPage page, KdocValidationReport report, string part)
	{
		KdocPage kdocPage = new KdocPage()
		{
			Size = page.Size, Spread = page.IsSpread, Rotation = page.Rotation, Bleed = ToKdocBleed(page.Bleed), Pasteboard = ToKdocBleed(page.Pasteboard), MasterPage = page.MasterPageName
		};
		foreach (string hiddenMasterItem in page.HiddenMasterItems)
		{
			kdocPage.HiddenMasterItems.Add(hiddenMasterItem);
		}

		// Only names listed as overridden that also have an override object are written. A listed
		// name without an object in MasterItemOverrides is skipped.
		foreach (string overriddenItem in page.MasterOverrides.OverriddenItems)
		{
			if (page.MasterItemOverrides.TryGetValue(overriddenItem, out var value))
			{
				// Each override is converted like a normal object at depth 1, under the path
				// "Master-Override 'name'/".
				KdocObject? kdocObject = ToKdocObject(value, report, part, "Master-Override '" + overriddenItem + "'/");
				if (kdocObject != null)
				{
					kdocPage.MasterItemOverrides.Add(new KdocMasterItem(overriddenItem, kdocObject));
				}
			}
		}

		// Page objects keep their order. Objects that cannot be saved are dropped with an error
		// already in the report, so indices in later messages still refer to the layout page.
		for (int i = 0; i < page.Objects.Count; i++)
		{
			KdocObject? kdocObject = ToKdocObject(page.Objects[i], report, part, "Object " + i.ToString(CultureInfo.InvariantCulture) + "/");
			if (kdocObject != null)
			{
				kdocPage.Objects.Add(kdocObject);
			}
		}

		foreach (LayoutGuide guide in page.Guides)
		{
			kdocPage.Guides.Add(new KdocGuide(guide.Orientation, guide.Position, guide.Name, guide.IsLiquid));
		}

		// Format-specific page data is written only when present and not empty. Each converter
		// returns null otherwise.
		kdocPage.VisioInfo = ToKdocVisio(page.VisioInfo);
		kdocPage.PptxInfo = ToKdocPptx(page.PptxInfo);
		kdocPage.IdmlInfo = ToKdocIdml(page.IdmlInfo);
		// Annotations, redaction marks and signature fields are copied field by field with no
		// checks. The loader copies them back the same way.
		foreach (LayoutAnnotation annotation in page.Annotations)
		{
			kdocPage.Annotations.Add(new KdocAnnotation()
			{
				Kind = annotation.Kind, X0 = annotation.X0, Y0 = annotation.Y0, X1 = annotation.X1, Y1 = annotation.Y1, Contents = annotation.Contents, Author = annotation.Author, Color = annotation.Color, Id = annotation.Id, ReplyToId = annotation.ReplyToId, QuadPoints = annotation.QuadPoints, Vertices = annotation.Vertices, RichContent = annotation.RichContent, State = annotation.State, StateModel = annotation.StateModel
			});
		}

		foreach (LayoutRedactionMark redactionMark in page.RedactionMarks)
		{
			kdocPage.RedactionMarks.Add(new KdocRedactionMark()
			{
				X0 = redactionMark.X0, Y0 = redactionMark.Y0, X1 = redactionMark.X1, Y1 = redactionMark.Y1, FillColor = redactionMark.FillColor
			});
		}

		foreach (LayoutSignatureField signatureField in page.SignatureFields)
		{
			kdocPage.SignatureFields.Add(new KdocSignatureField()
			{
				FieldName = signatureField.FieldName, X0 = signatureField.X0, Y0 = signatureField.Y0, X1 = signatureField.X1, Y1 = signatureField.Y1, Reason = signatureField.Reason, Location = signatureField.Location, ContactInfo = signatureField.ContactInfo
			});
		}

		return kdocPage;
	}

	/// <summary>The record of one layout object: geometry freeform, type tag and content.</summary>
	private static KdocObject? ToKdocObject(LayoutObject layoutObject, KdocValidationReport report, string part, string path)
	{
		return ToKdocObject(layoutObject, report, part, path, 1);
	}

	/// <summary>
	/// Builds the record for one object: first the properties every object shares, then the
	/// type-specific part chosen by the switch. It returns null, with a report entry, when the
	/// object cannot be saved. The caller then leaves it out of its list.
	/// </summary>
	private static KdocObject? ToKdocObject(LayoutObject e, KdocValidationReport report, string part, string path, int depth)
	{
		// With depth starting at 1, objects down to level 12 are written. An object on level 13 is
		// rejected together with its whole subtree, while its parent is kept. The loader stops at
		// the same depth.
		if (depth > 12)
		{
			report.Error(part, path, "Objektbaum zu tief verschachtelt (mehr als " + 12.ToString(CultureInfo.InvariantCulture) + " Ebenen) — tief verschachtelte Layout-Dokumente werden nicht gespeichert.");
			return null;
		}

		// The drop shadow is kept only when it is a TableShadow. A text wrap whose mode is None is
		// left out entirely, so it stays null in the record.
		KdocObject kdocObject = new KdocObject()
		{
			X = e.X, Y = e.Y, Width = e.FrameSize.Width, Height = e.FrameSize.Height, Sizing = e.Sizing, Rotation = e.Rotation, FlipH = e.FlipH, FlipV = e.FlipV, Opacity = e.Opacity, BlendMode = e.BlendMode, GroupResize = e.GroupResize, DropShadow = ((e.DropShadow is TableShadow shadow) ? new KdocShadow
			{
				OffsetX = shadow.OffsetX, OffsetY = shadow.OffsetY, Color = shadow.Color, Opacity = shadow.Opacity, Blur = shadow.Blur
			} : null),
			InnerShadow = e.InnerShadow, Glow = e.Glow, Bevel = e.Bevel, Satin = e.Satin, Feather = e.Feather, LinkUrl = e.LinkUrl, LinkTarget = e.LinkTarget, Anchor = e.Anchor, Name = e.FrameName, StyleName = e.StyleName, CharacterStyleName = e.CharacterStyleName, StructureRole = e.StructureRole, AltText = e.StructureAltText, ActualText = e.StructureActualText, TextWrap = ((e.TextWrap.Mode == TextWrapMode.None) ? null : new KdocTextWrap(e.TextWrap.Mode, e.TextWrap.Side, e.TextWrap.InsetLeft, e.TextWrap.InsetRight, e.TextWrap.InsetTop, e.TextWrap.InsetBottom))
		};
		// Anchored placement is copied as one record of thirteen values when present. Otherwise
		// the field is explicitly set to null.
		KdocAnchor? kdocAnchor = null;
		AnchoredPlacement? anchorPlacement = e.AnchorPlacement;
		if (anchorPlacement != null)
		{
			kdocAnchor = new KdocAnchor(anchorPlacement.HorizontalReference, anchorPlacement.HorizontalAlign, anchorPlacement.HorizontalOffset, anchorPlacement.HorizontalPercent, anchorPlacement.VerticalReference, anchorPlacement.VerticalAlign, anchorPlacement.VerticalOffset, anchorPlacement.VerticalPercent, anchorPlacement.Width, anchorPlacement.Height, anchorPlacement.BehindText, anchorPlacement.StackOrder, anchorPlacement.LargestSide);
		}

		kdocObject.AnchorPlacement = kdocAnchor;
		IReadOnlyList<(double, double)>? wrapPolygon = e.WrapPolygon;
		// The polygon is flattened into alternating x and y values: [(1,2),(3,4),(5,6)] becomes
		// [1,2,3,4,5,6]. An empty list becomes null. The loader restores it only from six or more
		// numbers, which means three or more points.
		kdocObject.WrapPolygon = ((wrapPolygon == null || wrapPolygon.Count <= 0) ? null : wrapPolygon.SelectMany(p => new double[2] { p.Item1, p.Item2 }).ToList());
		kdocObject.OutlineTitle = e.OutlineTitle;
		kdocObject.OutlineLevel = e.OutlineLevel;
		kdocObject.CrossReferenceName = e.CrossReferenceName;
		kdocObject.Float = e.Float;
		// ToFootnotes merges the single footnote and the footnote list into one list, or returns
		// null when both are empty.
		kdocObject.Footnotes = ToFootnotes(e);
		// Empty layer names are filtered out so the record never carries a layer reference that
		// nothing can resolve.
		kdocObject.LayerNames.AddRange(e.LayerNames.Where((string n) => !string.IsNullOrEmpty(n)));
		kdocObject.VisioInfo = ToKdocVisio(e.VisioInfo);
		kdocObject.IdmlInfo = ToKdocIdml(e.IdmlInfo);
		kdocObject.PptxInfo = ToKdocPptx(e.PptxInfo);
		// Keep-together and keep-with-next are written for every object. Break and line options
		// are written only for text frames.
		WriteFlowOptions(e, kdocObject);
		// IndexMarkers stays null unless the object has markers, so objects without markers add
		// nothing to the record.
		if (e.HasIndexMarkers)
		{
			kdocObject.IndexMarkers = (from m in e.IndexMarkers
				select new KdocIndexMarker(m.Term, m.SubTerm, m.SortKey, m.SubSortKey, m.See, m.SeeAlso)).ToList();
		}

		// An article chain is stored by the target frame's name. On load, ResolveArticleChains
		// looks the name up among top-level page objects. A chain needs a named target: without
		// one, the whole object is dropped with an error. A missing name on the source only raises
		// a warning.
		LayoutObject? linkNext = e.LinkNext;
		if (linkNext != null)
		{
			string? targetName = linkNext.FrameName;
			if (targetName != null && targetName.Length > 0)
			{
				kdocObject.LinkNext = targetName;
				if (string.IsNullOrEmpty(e.FrameName))
				{
					report.Warning(part, path, "Artikel-Verkettung ohne eigenen Rahmennamen — die Verkettung bleibt im Dokument gespeichert, der Zielrahmen aber namenlos unter einem generierten Schlüssel");
				}
			}
			else
			{
				report.Error(part, path, "Artikel-Verkettung ohne Zielrahmennamen — verkettete Rahmen brauchen einen Namen, damit die Textadressen von Abschnitten, Kopf-/Fußzeilen und Tabellenzellen sowie die Kreuzverweise eindeutig auflösen");
				return null;
			}
		}

		// Cases are tested in order and the first match wins, so a type that also matches a later
		// pattern must stay before it. An object matched by none of them goes to the extension
		// registry.
		switch (e)
		{
		case PageNumberFrame pageNumberFrame:
			kdocObject.Kind = KdocObjectKind.PageNumber;
			kdocObject.Format = pageNumberFrame.Format;
			kdocObject.Style = CheckStyle(pageNumberFrame.Style, report, part, path);
			break;
		case PartialInstance partialInstance:
			kdocObject.Kind = KdocObjectKind.Partial;
			kdocObject.TemplateName = partialInstance.TemplateName;
			if (partialInstance.Arguments.Count > 0)
			{
				kdocObject.Arguments = partialInstance.Arguments;
			}
			break;
		case TextFrame textFrame:
			kdocObject.Kind = KdocObjectKind.Text;
			kdocObject.Style = CheckStyle(textFrame.Style, report, part, path);
			// Runs take precedence. Plain text is written only when the frame has no runs, and
			// ToRuns keeps the depth of the frame itself and adds one only for inline objects.
			if (textFrame.Runs.Count > 0)
			{
				kdocObject.Runs = ToRuns(textFrame.Runs, report, part, path, depth);
			}
			else
			{
				kdocObject.Text = textFrame.Text;
			}
			kdocObject.HyphenationEnabled = textFrame.HyphenationEnabled;
			kdocObject.HyphenationLanguage = textFrame.HyphenationLanguage;
			kdocObject.TextPadding = ToKdocInsets(textFrame.Padding);
			// Top is the default and is written as null, because the loader turns a missing value
			// back into Top.
			kdocObject.TextVerticalAlignment = ((textFrame.VerticalAlignment != VerticalAlignment.Top) ? new VerticalAlignment?(textFrame.VerticalAlignment) : null);
			// Only a flag is saved. On load, a flagged frame is joined to the document's shared
			// line numbering state.
			kdocObject.LineNumbered = textFrame.LineNumbers != null;
			break;
		case FloatClearMarker:
			kdocObject.Kind = KdocObjectKind.FloatClear;
			break;
		case ConnectorFrame connectorFrame:
			kdocObject.Kind = KdocObjectKind.Connector;
			kdocObject.SourceName = connectorFrame.SourceName;
			kdocObject.TargetName = connectorFrame.TargetName;
			kdocObject.SourceGlue = connectorFrame.SourceGlue;
			kdocObject.TargetGlue = connectorFrame.TargetGlue;
			kdocObject.Routing = connectorFrame.Routing;
			kdocObject.Gap = connectorFrame.Gap;
			kdocObject.StrokeColor = connectorFrame.StrokeColor;
			kdocObject.LineWidth = connectorFrame.LineWidth;
			kdocObject.Dash = connectorFrame.Dash;
			kdocObject.ArrowAtTarget = connectorFrame.ArrowAtTarget;
			kdocObject.ArrowAtSource = connectorFrame.ArrowAtSource;
			kdocObject.ArrowSize = connectorFrame.ArrowSize;
			kdocObject.StartLineEnd = connectorFrame.SourceEnd;
			kdocObject.EndLineEnd = connectorFrame.TargetEnd;
			break;
		case ShapeFrame shapeFrame:
		{
			kdocObject.Kind = KdocObjectKind.Shape;
			kdocObject.Shape = shapeFrame.Kind;
			IReadOnlyList<(double, double)>? points = shapeFrame.Points;
			if (points != null && points.Count > 0)
			{
				// Points are flattened into pairs: two points (0,0),(10,5) become [0,0,10,5]. An
				// empty or null list leaves Points unset.
				double[] coordinates = new double[points.Count * 2];
				for (int index = 0; index < points.Count; index++)
				{
					coordinates[index * 2] = points[index].Item1;
					coordinates[index * 2 + 1] = points[index].Item2;
				}

				kdocObject.Points = coordinates;
			}

			kdocObject.ShapeClosed = shapeFrame.Closed;
			kdocObject.PathSegments = shapeFrame.PathSegments;
			kdocObject.EvenOdd = shapeFrame.EvenOdd;
			kdocObject.FillOpacity = shapeFrame.FillOpacity;
			kdocObject.StrokeOpacity = shapeFrame.StrokeOpacity;
			kdocObject.FillHatch = shapeFrame.FillHatch;
			kdocObject.FillColor = shapeFrame.FillColor;
			kdocObject.StrokeColor = shapeFrame.StrokeColor;
			kdocObject.LineWidth = shapeFrame.LineWidth;
			kdocObject.Dash = shapeFrame.Dash;
			kdocObject.LineCap = shapeFrame.LineCap;
			kdocObject.LineJoin = shapeFrame.LineJoin;
			kdocObject.DashLengths = shapeFrame.DashLengths;
			kdocObject.StartLineEnd = shapeFrame.StartLineEnd;
			kdocObject.EndLineEnd = shapeFrame.EndLineEnd;
			// Color spaces and gradients go through converters that report unknown kinds under a
			// sub-path such as "FillColorSpace/" and return null, so the shape itself is still
			// written.
			kdocObject.FillColorSpace = ToKdocColorSpace(shapeFrame.FillColorSpace, report, part, path + "FillColorSpace/");
			kdocObject.FillTints = shapeFrame.FillTints;
			kdocObject.StrokeTints = shapeFrame.StrokeTints;
			kdocObject.StrokeColorSpace = ToKdocColorSpace(shapeFrame.StrokeColorSpace, report, part, path + "StrokeColorSpace/");
			kdocObject.FillGradient = ToKdocGradient(shapeFrame.FillGradient, report, part, path + "FillGradient/");
			kdocObject.DropShadowOutline = shapeFrame.DropShadowFollowsOutline;
			WriteShapeExtras(shapeFrame, kdocObject);
			break;
		}
		case ImageFrame imageFrame:
		{
			kdocObject.Kind = KdocObjectKind.Image;
			kdocObject.Fit = imageFrame.Fit;
			kdocObject.Alignment = imageFrame.Alignment;
			kdocObject.CropScale = imageFrame.CropScale;
			kdocObject.CropOffsetX = imageFrame.CropOffsetX;
			kdocObject.CropOffsetY = imageFrame.CropOffsetY;
			// The source is the image's own path when it has one. Otherwise
			// KdocFormat.ImplicitImageName derives a name from the bytes. Only that name is
			// recorded here. When neither exists, the image is dropped with an error.
			kdocObject.Source = ((!string.IsNullOrEmpty(imageFrame.SourcePath)) ? imageFrame.SourcePath : KdocFormat.ImplicitImageName(imageFrame.ImageBytes.Span));
			if (kdocObject.Source == null)
			{
				report.Error(part, path, "Bild ohne Anzeige (weder Quellpfad noch erkanntes Format) wird nicht gespeichert");
				return null;
			}

			break;
		}
		case TableFrame tableFrame:
			kdocObject.Kind = KdocObjectKind.Table;
			kdocObject.Table = ToKdocTable(tableFrame, report, part, path, depth);
			break;
		case ListFrame listFrame:
			kdocObject.Kind = KdocObjectKind.List;
			kdocObject.List = ToKdocList(listFrame, report, part, path, depth);
			break;
		case ObjectGroup objectGroup:
			kdocObject.Kind = KdocObjectKind.Group;
			kdocObject.Items = new List<KdocObject>();
			// Group members get depth + 1 and a path such as "Item 2/". Members that fail are left
			// out, and the group keeps the others.
			for (int j = 0; j < objectGroup.Items.Count; j++)
			{
				KdocObject? kdocItem = ToKdocObject(objectGroup.Items[j], report, part, path + "Item " + FormatIndex(j) + "/", depth + 1);
				if (kdocItem != null)
				{
					kdocObject.Items.Add(kdocItem);
				}
			}
			break;
		case BoxFrame boxFrame:
			kdocObject.Kind = KdocObjectKind.Box;
			// Box, flex, grid and columns share ToKdocObjects for their children, which raises the
			// depth by one and labels each child "Item j/".
			kdocObject.Box = ToKdocBox(boxFrame, report, part, path);
			kdocObject.Items = ToKdocObjects(boxFrame.Items, report, part, path, depth);
			break;
		case FlexFrame flexFrame:
		{
			kdocObject.Kind = KdocObjectKind.Flex;
			KdocFlex kdocFlex = new KdocFlex()
			{
				Direction = flexFrame.Direction, Justify = flexFrame.Justify, AlignItems = flexFrame.AlignItems, Gap = flexFrame.Gap
			};
			kdocObject.Flex = kdocFlex;
			kdocObject.Items = ToKdocObjects(flexFrame.Items, report, part, path, depth);
			break;
		}
		case GridFrame gridFrame:
		{
			kdocObject.Kind = KdocObjectKind.Grid;
			KdocGrid kdocGrid = new KdocGrid()
			{
				ColumnGap = gridFrame.ColumnGap, RowGap = gridFrame.RowGap
			};
			// Only the column tracks of the grid are written, each as a fraction flag and a value.
			// The loader rebuilds them with GridTrack.Fraction or GridTrack.Fixed.
			foreach (GridTrack column in gridFrame.Columns)
			{
				kdocGrid.Columns.Add(new KdocGridTrack()
				{
					IsFraction = column.IsFraction, Value = column.Value
				});
			}
			kdocObject.Grid = kdocGrid;
			kdocObject.Items = ToKdocObjects(gridFrame.Items, report, part, path, depth);
			break;
		}
		case DropCapFrame dropCapFrame:
			kdocObject.Kind = KdocObjectKind.DropCap;
			kdocObject.DropCap = new KdocDropCap()
			{
				Text = dropCapFrame.Text, LineCount = dropCapFrame.Cap.LineCount, CharacterCount = dropCapFrame.Cap.CharacterCount, Style = CheckStyle(dropCapFrame.Style, report, part, path), InitialColor = dropCapFrame.InitialColor
			};
			break;
		case ConditionalFrame conditionalFrame:
			kdocObject.Kind = KdocObjectKind.Conditional;
			kdocObject.Visible = conditionalFrame.Visible;
			kdocObject.LayerName = conditionalFrame.Layer?.Name;
			// The wrapped content is converted one level deeper under "Condition/". If that fails,
			// Content is null, and the loader then puts an empty text frame in its place.
			kdocObject.Content = ToKdocObject(conditionalFrame.Content, report, part, path + "Condition/", depth + 1);
			break;
		case ColumnsFrame columnsFrame:
		{
			kdocObject.Kind = KdocObjectKind.Columns;
			KdocColumns kdocColumns = new KdocColumns()
			{
				Count = columnsFrame.Count, Gap = columnsFrame.Gap
			};
			kdocObject.Columns = kdocColumns;
			IEnumerable<LayoutObject> items = columnsFrame.Children;
			// The children enumeration is copied into a list first because ToKdocObjects needs
			// indexed access.
			kdocObject.Items = ToKdocObjects(new System.Collections.Generic.List<LayoutObject>(items), report, part, path, depth);
			break;
		}
		case RotatedFrame rotatedFrame:
			kdocObject.Kind = KdocObjectKind.RotatedText;
			kdocObject.Text = rotatedFrame.Text;
			kdocObject.Style = CheckStyle(rotatedFrame.Style, report, part, path);
			kdocObject.Clockwise = rotatedFrame.Clockwise;
			break;
		case ChartFrame chartFrame:
		{
			kdocObject.Kind = KdocObjectKind.Chart;
			KdocChart kdocChart = new KdocChart()
			{
				Kind = chartFrame.Kind, LabelSize = chartFrame.LabelSize
			};
			kdocChart.Categories.AddRange(chartFrame.Categories);
			kdocChart.AxisColor.AddRange(chartFrame.AxisColor);
			// Each series keeps name, values and an optional color. WriteSeriesExtras then adds
			// the chart-type details.
			foreach (ChartSeries series in chartFrame.Series)
			{
				KdocChartSeries kdocChartSeries = new KdocChartSeries()
				{
					Name = series.Name
				};
				kdocChartSeries.Values.AddRange(series.Values);
				IReadOnlyList<double>? color = series.Color;
				if (color != null)
				{
					kdocChartSeries.Color.AddRange(color);
				}

				WriteSeriesExtras(series, kdocChartSeries);
				kdocChart.Series.Add(kdocChartSeries);
			}

			kdocChart.Title = chartFrame.Title;
			IReadOnlyList<StyledRun>? titleRuns = chartFrame.TitleRuns;
			if (titleRuns != null && titleRuns.Count > 0)
			{
				// Title runs keep text, style and hyphenation only. Link and anchor extras and
				// inline objects are not carried, unlike the text runs written by ToRuns.
				kdocChart.TitleRuns = titleRuns.Select<StyledRun, KdocRun>((StyledRun r) => new KdocRun(r.Text, (r.Style == null) ? null : CheckStyle(r.Style, report, part, path + "Title/Style"), r.Hyphenate, r.HyphenationLanguage)).ToList();
			}
			kdocChart.TitleSize = chartFrame.TitleSize;
			kdocChart.Legend = chartFrame.Legend;
			kdocChart.BarDirection = chartFrame.BarDirection;
			kdocChart.Grouping = chartFrame.Grouping;
			kdocChart.RadarStyle = chartFrame.RadarStyle;
			kdocChart.HoleSize = chartFrame.HoleSize;
			kdocChart.FirstSliceAngle = chartFrame.FirstSliceAngle;
			kdocChart.GapWidth = chartFrame.GapWidth;
			kdocChart.Overlap = chartFrame.Overlap;
			kdocChart.BubbleScale = chartFrame.BubbleScale;
			kdocChart.View3D = chartFrame.View3D;
			kdocChart.VaryColors = chartFrame.VaryColors;
			kdocChart.DataLabels = chartFrame.DataLabels;
			kdocChart.ValueAxis = chartFrame.ValueAxis;
			kdocChart.CategoryAxis = chartFrame.CategoryAxis;
			kdocChart.SecondaryValueAxis = chartFrame.SecondaryValueAxis;
			kdocChart.HighLowLines = chartFrame.HighLowLines;
			kdocObject.Chart = kdocChart;
			break;
		}
		case TextPathFrame textPathFrame:
		{
			kdocObject.Kind = KdocObjectKind.TextPath;
			KdocTextPath kdocTextPath = new KdocTextPath()
			{
				Text = textPathFrame.Text, Font = textPathFrame.Font, FontSize = textPathFrame.FontSize
			};
			// The text path is flattened into alternating x and y values, and the loader pairs
			// them up again.
			foreach ((double pointX, double pointY) in textPathFrame.Path)
			{
				kdocTextPath.Path.Add(pointX);
				kdocTextPath.Path.Add(pointY);
			}
			kdocTextPath.Color.AddRange(textPathFrame.Color);
			kdocObject.TextPath = kdocTextPath;
			break;
		}
		default:
		{
			// Any type with no case of its own must be claimed by a registered extension kind. Its
			// name is stored in ArtName so the loader can find the same kind. When the extension's
			// own conversion returns false, the object is dropped. A type no kind claims is
			// dropped with an error.
			KdocObjektart? kdocObjektart = KdocObjektarten.ZuLayout(e);
			if (kdocObjektart != null)
			{
				kdocObject.Kind = KdocObjectKind.Erweiterung;
				kdocObject.ArtName = kdocObjektart.Name;
				if (!kdocObjektart.AusLayout(e, kdocObject, new KdocAusLayout(report, part, path, depth)))
				{
					return null;
				}
			}
			else
			{
				report.Error(part, path, "Objektart '" + e.GetType().Name + "' wird nicht unterstützt — ohne eingetragene Objektart nicht speicherbar.");
				return null;
			}
			break;
		}
		}

		return kdocObject;
	}

	/// <summary>Converts styled runs into records; an anchored inline object becomes an <see cref="KdocRun.InlineObject"/>.</summary>
	public static List<KdocRun> ToRuns(IReadOnlyList<StyledRun> runs, KdocValidationReport report, string part, string path, int depth)
	{
		// Each styled run gives exactly one record, so record i always belongs to run i. FromRuns
		// relies on this when it reapplies the extras.
		List<KdocRun> kdocRuns = new List<KdocRun>(runs.Count);
		for (int i = 0; i < runs.Count; i++)
		{
			StyledRun styledRun = runs[i];
			KdocRun kdocRun = WithRunExtras(new KdocRun(styledRun.Text, (styledRun.Style == null) ? null : CheckStyle(styledRun.Style, report, part, path + "Style"), styledRun.Hyphenate, styledRun.HyphenationLanguage)
			{
				ParagraphStyle = ((styledRun.ParagraphStyle == null) ? null : CheckStyle(styledRun.ParagraphStyle, report, part, path + "Style"))
			}, styledRun);
			IInlineBox? inline = styledRun.Inline;
			if (inline != null)
			{
				if (inline is AnchoredObject anchoredObject)
				{
					// Only an AnchoredObject can be saved inline. Its inner object is converted at
					// depth + 1, and its width, ascent and descent are kept. If the inner
					// conversion fails, InlineObject stays null and the run is saved as plain
					// text.
					kdocRun = kdocRun with
					{
						InlineObject = ToKdocObject(anchoredObject.Inner, report, part, path + "Run " + FormatIndex(i) + "/Inline/", depth + 1),
						InlineWidth = anchoredObject.Width,
						InlineAscent = anchoredObject.Ascent,
						InlineDescent = anchoredObject.Descent
					};
				}
				else
				{
					// Any other inline type is left out with a warning, but the run's text and
					// style are still saved.
					report.Warning(part, path + "Run " + FormatIndex(i) + "/", "Inline-Objekt-Art '" + inline.GetType().Name + "' wird beim Speichern ausgelassen — im Universellen Layout ist nur das verankerte Layoutobjekt als Inline-Objekt definiert");
				}
			}
			kdocRuns.Add(kdocRun);
		}
		return kdocRuns;
	}

	/// <summary>Converts run records into styled runs; inline objects are built back into anchored layout objects.</summary>
	public static List<StyledRun> FromRuns(IReadOnlyList<KdocRun> runs, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report, string part, string? itemName, LayoutDocument? layout)
	{
		// Rebuilds one styled run per record. A record with an inline object that loads
		// successfully becomes an anchored-object run. Otherwise it falls back to a plain text
		// run.
		List<StyledRun> styledRuns = new List<StyledRun>(runs.Count);
		foreach (KdocRun run in runs)
		{
			KdocObject? inlineObject = run.InlineObject;
			if (inlineObject != null)
			{
				LayoutObject? layoutObject = ToLayoutObject(inlineObject, resources, report, part, itemName, layout);
				if (layoutObject != null)
				{
					// The anchored run gets the record's style through ToRun, and then the
					// hyphenation and paragraph style of the record are set on the copy.
					StyledRun anchoredRun = new AnchoredObject(layoutObject, run.InlineWidth, run.InlineAscent, run.InlineDescent).ToRun(run.Style) with
					{
						Hyphenate = run.Hyphenate, HyphenationLanguage = run.HyphenationLanguage, ParagraphStyle = run.ParagraphStyle
					};
					styledRuns.Add(anchoredRun);
					continue;
				}
			}

			styledRuns.Add(new StyledRun(run.Text, run.Style)
			{
				Hyphenate = run.Hyphenate, HyphenationLanguage = run.HyphenationLanguage, ParagraphStyle = run.ParagraphStyle
			});
		}

		// Every record has added exactly one run above, through the continue or the plain add, so
		// index i pairs each run with its own record when the extras are copied.
		for (int i = 0; i < styledRuns.Count; i++)
		{
			styledRuns[i] = WithRunExtras(styledRuns[i], runs[i]);
		}

		return styledRuns;
	}

	/// <summary>Freeform part of a vector shape: multi-contour geometry, opacity, and patterns.</summary>
	private static void WriteShapeExtras(ShapeFrame shape, KdocObject target)
	{
		IReadOnlyList<IReadOnlyList<(double, double)>>? contours = shape.Contours;
		if (contours != null && contours.Count > 0)
		{
			// Each contour is flattened on its own, so two contours with three points each become
			// two lists of six numbers.
			target.Contours = contours.Select<IReadOnlyList<(double, double)>, IReadOnlyList<double>>(delegate(IReadOnlyList<(double, double)> c)
			{
				List<double> coordinates = new List<double>();
				coordinates.AddRange(c.SelectMany(p => new double[2] { p.Item1, p.Item2 }));
				return coordinates;
			}).ToList();
		}
		IReadOnlyList<(double, double)>? strokeBands = shape.StrokeBands;
		if (strokeBands != null && strokeBands.Count > 0)
		{
			List<double> bands = new List<double>();
			bands.AddRange(strokeBands.SelectMany(b => new double[2] { b.Item1, b.Item2 }));
			target.StrokeBands = new List<double>(bands);
		}

		TilingPattern? fillPattern = shape.FillPattern;
		if (fillPattern != null)
		{
			target.FillPattern = new KdocTilingPattern()
			{
				Width = fillPattern.Width, Height = fillPattern.Height, XStep = fillPattern.XStep, YStep = fillPattern.YStep, Content = KdocDokumentErweiterungen.MusterInhalt(fillPattern)
			};
		}

		target.ShapeClipPath = shape.ClipPathShape;
		MeshShadingFill? fillMeshShading = shape.FillMeshShading;
		if (fillMeshShading != null)
		{
			target.FillMeshShading = new KdocMeshShading()
			{
				ShadingType = fillMeshShading.ShadingType, ColorSpaceKind = fillMeshShading.ColorSpaceKind, BitsPerCoordinate = fillMeshShading.BitsPerCoordinate, BitsPerComponent = fillMeshShading.BitsPerComponent, BitsPerFlag = fillMeshShading.BitsPerFlag, Decode = fillMeshShading.Decode, VerticesPerRow = fillMeshShading.VerticesPerRow, Data = fillMeshShading.Data.ToArray()
			};
		}

		ShapeImageFill? fillImage = shape.FillImage;
		if (fillImage != null)
		{
			// The fill image's source name comes from KdocFormat.ContentResourceName with the
			// "resources/" prefix and the "fill" kind. The crop and fill rectangles are stored as
			// four-number insets, or null when None.
			target.FillImage = new KdocImageFill()
			{
				Source = KdocFormat.ContentResourceName("resources/", "fill", fillImage.ImageBytes), Mode = fillImage.Mode, SourceCrop = ToKdocInsets(fillImage.SourceCrop), FillRect = ToKdocInsets(fillImage.FillRect), TileOffsetX = fillImage.TileOffsetX, TileOffsetY = fillImage.TileOffsetY, TileScaleX = fillImage.TileScaleX, TileScaleY = fillImage.TileScaleY
			};
		}

		target.FillOverprint = shape.FillOverprint;
		target.StrokeOverprint = shape.StrokeOverprint;
	}

	/// <summary>
	/// Written in the order left, top, right, bottom. ToFractionalInsets reads the same order, so
	/// [0.1,0,0,0] round-trips to a left inset of 0.1.
	/// </summary>
	private static IReadOnlyList<double>? ToKdocInsets(FractionalInsets insets)
	{
		if (!(insets == FractionalInsets.None))
		{
			return new double[4] { insets.Left, insets.Top, insets.Right, insets.Bottom };
		}

		return null;
	}

	/// <summary>
	/// Anything other than exactly four numbers, null included, becomes FractionalInsets.None
	/// instead of a partial inset.
	/// </summary>
	private static FractionalInsets ToFractionalInsets(IReadOnlyList<double>? values)
	{
		if (values == null || values.Count != 4)
		{
			return FractionalInsets.None;
		}

		return new FractionalInsets(values[0], values[1], values[2], values[3]);
	}

	/// <summary>
	/// Restores the shape extras written by WriteShapeExtras. An invalid pattern or mesh fill is
	/// reported and left unset, so the shape still loads.
	/// </summary>
	private static void ReadShapeExtras(KdocObject source, ShapeFrame shape, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report, string part, string? itemName)
	{
		List<IReadOnlyList<double>>? contours = source.Contours;
		if (contours != null && contours.Count > 0)
		{
			List<IReadOnlyList<(double, double)>> pointContours = new List<IReadOnlyList<(double, double)>>(contours.Count);
			foreach (IReadOnlyList<double> contour in contours)
			{
				List<(double, double)> points = new List<(double, double)>(contour.Count / 2);
				// The loop stops before an unpaired last value: [1,2,3] gives the single point
				// (1,2).
				for (int i = 0; i + 1 < contour.Count; i += 2)
				{
					points.Add((contour[i], contour[i + 1]));
				}

				pointContours.Add(points);
			}

			shape.Contours = pointContours;
		}

		IReadOnlyList<double>? strokeBands = source.StrokeBands;
		// Fewer than two numbers cannot form a band, so StrokeBands then keeps the value it had on
		// the new shape.
		if (strokeBands != null && strokeBands.Count >= 2)
		{
			List<(double, double)> bands = new List<(double, double)>(strokeBands.Count / 2);
			for (int j = 0; j + 1 < strokeBands.Count; j += 2)
			{
				bands.Add((strokeBands[j], strokeBands[j + 1]));
			}

			shape.StrokeBands = bands;
		}

		KdocTilingPattern? fillPattern = source.FillPattern;
		if (fillPattern != null)
		{
			// TilingPattern.FromContent signals bad dimensions or content with an
			// ArgumentException. That is reported under the item's path, and the shape is kept
			// without a pattern.
			try
			{
				shape.FillPattern = TilingPattern.FromContent(fillPattern.Width, fillPattern.Height, fillPattern.XStep, fillPattern.YStep, fillPattern.Content);
			}
			catch (ArgumentException ex)
			{
				report.Error(part, Where(itemName), "Füllmuster ungültig — " + ex.Message);
			}
		}

		shape.ClipPathShape = source.ShapeClipPath;
		KdocMeshShading? fillMeshShading = source.FillMeshShading;
		if (fillMeshShading != null)
		{
			try
			{
				shape.FillMeshShading = new MeshShadingFill(fillMeshShading.ShadingType, fillMeshShading.ColorSpaceKind, fillMeshShading.BitsPerCoordinate, fillMeshShading.BitsPerComponent, fillMeshShading.BitsPerFlag, fillMeshShading.Decode, fillMeshShading.VerticesPerRow, fillMeshShading.Data);
			}
			catch (ArgumentException ex)
			{
				report.Error(part, Where(itemName), "Gitterfüllung ungültig — " + ex.Message);
			}
		}

		KdocImageFill? fillImage = source.FillImage;
		if (fillImage != null)
		{
			// LoadResource reports a missing fill image itself, so a null result only means the
			// shape gets no fill image.
			ReadOnlyMemory<byte>? imageData = LoadResource(fillImage.Source, "FillImage", resources, report, part, itemName);
			if (imageData.HasValue)
			{
				ReadOnlyMemory<byte> imageBytes = imageData.GetValueOrDefault();
				shape.FillImage = new ShapeImageFill(imageBytes.ToArray())
				{
					Mode = fillImage.Mode, SourceCrop = ToFractionalInsets(fillImage.SourceCrop), FillRect = ToFractionalInsets(fillImage.FillRect), TileOffsetX = fillImage.TileOffsetX, TileOffsetY = fillImage.TileOffsetY, TileScaleX = fillImage.TileScaleX, TileScaleY = fillImage.TileScaleY
				};
			}
		}

		shape.FillOverprint = source.FillOverprint;
		shape.StrokeOverprint = source.StrokeOverprint;
	}

	/// <summary>
	/// Converts a container's children one level deeper, labelling each "Item j/" under the
	/// container's path. Failed children are skipped, so the result may be shorter than the input.
	/// </summary>
	private static List<KdocObject> ToKdocObjects(IReadOnlyList<LayoutObject> objects, KdocValidationReport report, string part, string path, int depth)
	{
		List<KdocObject> kdocObjects = new List<KdocObject>();
		for (int j = 0; j < objects.Count; j++)
		{
			KdocObject? kdocObject = ToKdocObject(objects[j], report, part, path + "Item " + FormatIndex(j) + "/", depth + 1);
			if (kdocObject != null)
			{
				kdocObjects.Add(kdocObject);
			}
		}

		return kdocObjects;
	}

	/// <summary>Checks the nesting depth and the number of parts of one object against the format limits; a breach is reported.</summary>
	internal static bool CheckLimit(KdocValidationReport report, string part, string path, int depth, int parts)
	{
		if (depth > KdocFormat.MaxObjectDepth)
		{
			report.Error(part, path, "Objektbaum zu tief verschachtelt (mehr als " + KdocFormat.MaxObjectDepth.ToString(CultureInfo.InvariantCulture) + " Ebenen)");
			return false;
		}

		if (parts > KdocFormat.MaxObjectsPerContainer)
		{
			report.Error(part, path, "Mehr als " + KdocFormat.MaxObjectsPerContainer.ToString(CultureInfo.InvariantCulture) + " Teile in einem Objekt");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Writes the box's layout values, borders, optional background and shadow. Each border and the
	/// outline go through ToKdocLine under their own sub-path, so a bad color space is reported at
	/// that edge.
	/// </summary>
	private static KdocBox ToKdocBox(BoxFrame box, KdocValidationReport report, string part, string path)
	{
		KdocBox kdocBox = new KdocBox()
		{
			Padding = ToKdocInsets(box.Padding), Margin = ToKdocInsets(box.Margin), BorderTop = ToKdocLine(box.BorderTop, report, part, path + "BorderTop/"), BorderRight = ToKdocLine(box.BorderRight, report, part, path + "BorderRight/"), BorderBottom = ToKdocLine(box.BorderBottom, report, part, path + "BorderBottom/"), BorderLeft = ToKdocLine(box.BorderLeft, report, part, path + "BorderLeft/"), CollapseChildMargins = box.CollapseChildMargins, Width = box.Width, Alignment = box.Alignment, Spacing = box.Spacing, ClipPathShape = box.ClipPathShape, ClipOverflow = box.ClipOverflow, CornerRadius = box.CornerRadius, CornerRadiiPoints = box.CornerRadiiPoints, CornerRadiiPercent = box.CornerRadiiPercent, MinWidth = box.MinWidth, MaxWidth = box.MaxWidth, MinHeight = box.MinHeight, Height = box.Height, MaxHeight = box.MaxHeight, Outline = ToKdocLine(box.Outline, report, part, path + "Outline/"), OutlineOffset = box.OutlineOffset, Transform = box.Transform, TransformOriginX = box.TransformOriginX, TransformOriginY = box.TransformOriginY
		};
		// The background is split into a solid color and a gradient. On load, ToBackground prefers
		// a valid gradient and falls back to the color.
		TableAreaFill? background = box.Background;
		if (background != null)
		{
			kdocBox.BackgroundColor = background.Color;
			kdocBox.BackgroundGradient = ToKdocGradient(background.Gradient, report, part, path + "Background/");
		}

		TableShadow? shadow = box.Shadow;
		if (shadow != null)
		{
			kdocBox.Shadow = new KdocShadow()
			{
				OffsetX = shadow.OffsetX, OffsetY = shadow.OffsetY, Color = shadow.Color, Opacity = shadow.Opacity, Blur = shadow.Blur
			};
		}

		return kdocBox;
	}

	/// <summary>
	/// Box insets use the order top, right, bottom, left, which is not the order used for
	/// FractionalInsets. Four zero sides are written as null.
	/// </summary>
	private static IReadOnlyList<double>? ToKdocInsets(BoxInsets insets)
	{
		if (insets.Top != 0.0 || insets.Right != 0.0 || insets.Bottom != 0.0 || insets.Left != 0.0)
		{
			return new double[4] { insets.Top, insets.Right, insets.Bottom, insets.Left };
		}

		return null;
	}

	/// <summary>
	/// Null or a list that does not hold exactly four values gives BoxInsets.Zero. Otherwise the
	/// values are read as top, right, bottom, left.
	/// </summary>
	private static BoxInsets ToBoxInsets(IReadOnlyList<double>? values)
	{
		if (values == null || values.Count != 4)
		{
			return BoxInsets.Zero;
		}

		return new BoxInsets(values[0], values[1], values[2], values[3]);
	}

	/// <summary>
	/// Uses the invariant culture so path labels are the same on every machine locale.
	/// </summary>
	private static string FormatIndex(int index)
	{
		return index.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Only device, single spot color and spot color mixture spaces can be written. Any other kind,
	/// such as an ICC space, is reported and replaced by null, and the owning object is still
	/// saved.
	/// </summary>
	private static KdocColorSpace? ToKdocColorSpace(Farbraum? source, KdocValidationReport report, string part, string path)
	{
		if (source == null)
		{
			return null;
		}

		if (source is GeraeteFarbraum geraeteFarbraum)
		{
			return new KdocColorSpace
			{
				Kind = KdocColorSpaceKind.Device,
				Name = geraeteFarbraum.Name
			};
		}

		if (source is Sonderfarbe sonderfarbe)
		{
			// A single spot color becomes a Separation record holding one colorant name and one
			// solid-tone list.
			return new KdocColorSpace
			{
				Kind = KdocColorSpaceKind.Separation,
				Colorants = { sonderfarbe.Name },
				Solids = { sonderfarbe.Vollton.ToArray() }
			};
		}

		if (source is Sonderfarbmischung sonderfarbmischung)
		{
			// A mixture becomes DeviceN with all names and one solid-tone list per name, each
			// copied to a fresh array.
			KdocColorSpace kdocColorSpace = new KdocColorSpace
			{
				Kind = KdocColorSpaceKind.DeviceN
			};
			kdocColorSpace.Colorants.AddRange(sonderfarbmischung.Namen);
			foreach (IReadOnlyList<double> solid in sonderfarbmischung.Volltoene)
			{
				kdocColorSpace.Solids.Add(solid.ToArray());
			}

			return kdocColorSpace;
		}

		report.Error(part, path, "Farbraum " + DescribeColorSpace(source) + " wird nicht im Dokument gespeichert (unbekannte Farbraum-Art)");
		return null;
	}

	/// <summary>
	/// Copies the gradient's geometry, extension flags, color space, path settings, opacity stops,
	/// placement and color stops. A path gradient is labelled "outline", "circle" or "shape" in
	/// that order of checks, and a non-path gradient gets null.
	/// </summary>
	private static KdocGradient? ToKdocGradient(FrameGradient? source, KdocValidationReport report, string part, string path)
	{
		if (source == null)
		{
			return null;
		}

		KdocGradient kdocGradient = new KdocGradient
		{
			Radial = source.IsRadial,
			StartX = source.StartX,
			StartY = source.StartY,
			EndX = source.EndX,
			EndY = source.EndY,
			Radius = source.Radius,
			ColorSpace = ToKdocColorSpace(source.ColorSpace, report, part, path + "Farbraum/"),
			ExtendStart = source.ExtendStart,
			ExtendEnd = source.ExtendEnd,
			Path = ((!source.IsPath) ? null : (source.IsOutlinePath ? "outline" : (source.IsCirclePath ? "circle" : "shape"))),
			LinearLight = source.PathLinearLight,
			PathRotation = source.PathRotation,
			RingsRotate = source.PathRingsRotate,
			OpacityStops = source.OpacityStops,
			Placement = source.Placement
		};
		foreach (ColorStop stop in source.Stops)
		{
			kdocGradient.Stops.Add(new KdocColorStop(stop.Position, stop.Components.ToArray()));
		}

		return kdocGradient;
	}

	/// <summary>
	/// Device names map to the three built-in spaces: "DeviceGray" to gray, "DeviceCMYK" to CMYK,
	/// and every other name to RGB. Separation and DeviceN go through the spot color helpers, which
	/// throw ArgumentException for bad data. A null record or kind gives null.
	/// </summary>
	private static Farbraum? ToColorSpace(KdocColorSpace? colorSpace)
	{
		KdocColorSpaceKind? kind = colorSpace?.Kind;
		if (kind.HasValue)
		{
			KdocColorSpaceKind spaceKind = kind.GetValueOrDefault();
			switch (spaceKind)
			{
			case KdocColorSpaceKind.Device:
			{
				string name = colorSpace.Name;
				if (!(name == "DeviceGray"))
				{
					if (name == "DeviceCMYK")
					{
						return Farbraum.Cmyk;
					}
					return Farbraum.Rgb;
				}
				return Farbraum.Grau;
			}
			case KdocColorSpaceKind.Separation:
				return ToSpotColor(colorSpace.Colorants[0], colorSpace.Solids[0]);
			case KdocColorSpaceKind.DeviceN:
				return ToSpotColorMix(colorSpace.Colorants, colorSpace.Solids);
			}
		}

		return null;
	}

	/// <summary>
	/// A spot color needs a non-blank name and exactly four solid-tone values. Either breach throws
	/// ArgumentException naming the record field. The values are copied.
	/// </summary>
	private static Farbraum ToSpotColor(string name, IReadOnlyList<double> solid)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			throw new ArgumentException("Sonderfarbe ohne Namen.", "KdocColorSpace.Colorants");
		}

		if (solid.Count != 4)
		{
			throw new ArgumentException("Volltor-Profil mit " + solid.Count + " Volltoerten statt 4 — ohne eindeutiges Aufmischungsziel", "KdocColorSpace.Solids");
		}

		return new Sonderfarbe(name, solid.ToArray());
	}

	/// <summary>
	/// The checks run in a fixed order: equal counts, four values per solid tone, then the
	/// single-name case, which becomes a plain spot color. After that an empty mixture and blank
	/// names are rejected. Two names with two four-value solids give a mixture, and one name gives
	/// a Sonderfarbe.
	/// </summary>
	private static Farbraum ToSpotColorMix(IReadOnlyList<string> names, IReadOnlyList<IReadOnlyList<double>> solids)
	{
		if (names.Count != solids.Count)
		{
			throw new ArgumentException(names.Count + " Namen, aber " + solids.Count + " Volltoerten", "KdocColorSpace.Solids");
		}

		foreach (IReadOnlyList<double> solid in solids)
		{
			if (solid.Count != 4)
			{
				throw new ArgumentException("Volltor-Profil mit " + solid.Count + " Volltoerten statt 4 — ohne eindeutiges Aufmischungsziel", "KdocColorSpace.Solids");
			}
		}

		if (names.Count == 1)
		{
			return ToSpotColor(names[0], solids[0]);
		}

		if (names.Count == 0)
		{
			throw new ArgumentException("Sonderfarbmischung ohne Namen.", "KdocColorSpace.Colorants");
		}

		foreach (string name in names)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				throw new ArgumentException("Sonderfarbe ohne Namen.", "KdocColorSpace.Colorants");
			}
		}

		// Each solid-tone list is copied to its own array so the new color space owns its values.
		List<IReadOnlyList<double>> solidCopies = new List<IReadOnlyList<double>>();
		solidCopies.AddRange(solids.Select((IReadOnlyList<double> v) => (IReadOnlyList<double>)v.ToArray()));
		return new Sonderfarbmischung(names.ToArray(), solidCopies);
	}

	/// <summary>
	/// Gives a readable label for error messages. An ICC space is described by its component count,
	/// the SHA-256 hex of its profile and its fallback space, described the same way, so two
	/// profiles can be told apart without printing the profile itself.
	/// </summary>
	private static string DescribeColorSpace(Farbraum colorSpace)
	{
		if (colorSpace is GeraeteFarbraum geraeteFarbraum)
		{
			return geraeteFarbraum.Name;
		}

		if (!(colorSpace is IccFarbraum iccFarbraum))
		{
			return colorSpace.ToString();
		}

		return "ICC:" + iccFarbraum.AnzahlKomponenten + ":" + Convert.ToHexString(SHA256.HashData(iccFarbraum.Profil)) + ":" + ((iccFarbraum.Ersatz != null) ? DescribeColorSpace(iccFarbraum.Ersatz) : string.Empty);
	}

	/// <summary>
	/// At least six numbers, meaning three points, and an even count are required. Otherwise the
	/// result is null. [0,0,10,0,10,10] gives three points, while [0,0,10,0] gives null.
	/// </summary>
	private static IReadOnlyList<(double X, double Y)>? ToPoints(IReadOnlyList<double>? values)
	{
		if (values == null || values.Count < 6 || values.Count % 2 != 0)
		{
			return null;
		}

		List<(double, double)> points = new List<(double, double)>(values.Count / 2);
		for (int i = 0; i + 1 < values.Count; i += 2)
		{
			points.Add((values[i], values[i + 1]));
		}

		return points;
	}

	/// <summary>
	/// A gradient needs at least two color stops, otherwise null. The path label chooses outline,
	/// circle or shape form. Only when there is no path does the Radial flag choose between radial
	/// and linear. The color space falls back to RGB and is passed only to the linear and radial
	/// forms.
	/// </summary>
	private static FrameGradient? ToGradient(KdocGradient? gradient)
	{
		if (gradient == null || gradient.Stops.Count < 2)
		{
			return null;
		}

		Farbraum farbraum = ToColorSpace(gradient.ColorSpace) ?? Farbraum.Rgb;
		ColorStop[] stops = gradient.Stops.Select((KdocColorStop s) => new ColorStop(s.Position, s.Components)).ToArray();
		FrameGradient frameGradient = gradient.Path switch
		{
			"outline" => FrameGradient.Outline(gradient.EndX, gradient.EndY, stops, gradient.LinearLight), 
			"circle" => FrameGradient.Path(gradient.EndX, gradient.EndY, circle: true, stops, gradient.LinearLight, gradient.PathRotation, gradient.RingsRotate), 
			"shape" => FrameGradient.Path(gradient.EndX, gradient.EndY, circle: false, stops, gradient.LinearLight, gradient.PathRotation, gradient.RingsRotate), 
			_ => (!gradient.Radial) ? FrameGradient.Linear(gradient.StartX, gradient.StartY, gradient.EndX, gradient.EndY, farbraum, stops, gradient.ExtendStart, gradient.ExtendEnd) : FrameGradient.Radial(gradient.EndX, gradient.EndY, gradient.Radius, farbraum, stops, gradient.ExtendStart, gradient.ExtendEnd), 
		};
		IReadOnlyList<OpacityStop>? opacityStops = gradient.OpacityStops;
		// Opacity stops are applied only when there are two or more, so a single stop is ignored.
		if (opacityStops != null && opacityStops.Count >= 2)
		{
			frameGradient = frameGradient.WithOpacityStops(opacityStops);
		}

		GradientPlacement? placement = gradient.Placement;
		// The cast to object makes this a plain null check, not a call to any equality operator
		// GradientPlacement may define.
		if ((object?)placement == null)
		{
			return frameGradient;
		}

		return frameGradient.WithPlacement(placement);
	}

	/// <summary>
	/// Writes the table's global settings, per-row and per-column fills, edge lines, merges, column
	/// hyphenation and then every cell with its objects. Maps and merge lists are sorted before
	/// writing so equal tables give equal records.
	/// </summary>
	private static KdocTable ToKdocTable(TableFrame e, KdocValidationReport report, string part, string path, int depth)
	{
		// A header row or column count of 0 or 1 is written as -1, and the loader sets counts only
		// when the value is 0 or more. A table with 3 header rows stores 3, and one with a single
		// header row stores -1 and keeps HasHeader.
		KdocTable kdocTable = new KdocTable()
		{
			BorderWidth = e.BorderWidth, BorderColor = e.BorderColor, HyphenationEnabled = e.Hyphenation.Enabled, HyphenationLanguage = e.Hyphenation.Language, HasHeader = e.HasHeader, HeaderRows = ((e.HeaderRowCount > 1) ? e.HeaderRowCount : (-1)), HeaderColumns = ((e.HeaderColumnCount > 1) ? e.HeaderColumnCount : (-1)), HasHeaderColumn = e.HasHeaderColumn, HeaderBackground = e.HeaderBackground, RepeatHeader = e.RepeatHeader, BorderSpacing = e.BorderSpacing, HeaderColumnBackground = e.HeaderColumnBackground, OuterTop = ToKdocLine(e.OuterTop, report, part, path + "OuterTop/"), OuterRight = ToKdocLine(e.OuterRight, report, part, path + "OuterRight/"), OuterBottom = ToKdocLine(e.OuterBottom, report, part, path + "OuterBottom/"), OuterLeft = ToKdocLine(e.OuterLeft, report, part, path + "OuterLeft/"), InnerHorizontal = ToKdocLine(e.InnerHorizontal, report, part, path + "InnerHorizontal/"), InnerVertical = ToKdocLine(e.InnerVertical, report, part, path + "InnerVertical/")
		};
		kdocTable.Columns.AddRange(e.ColumnWidths);
		for (int j = 0; j < e.RowCount; j++)
		{
			// Only rows and columns that have a background are written, each tagged with its own
			// index, because the list skips the others.
			KdocAreaFill? kdocAreaFill = ToKdocAreaFill(e.GetRowBackground(j), j, report, part, path + "RowBackground " + FormatIndex(j) + "/");
			if (kdocAreaFill != null)
			{
				kdocTable.RowBackgrounds.Add(kdocAreaFill);
			}
		}

		for (int k = 0; k < e.ColumnWidths.Count; k++)
		{
			KdocAreaFill? kdocAreaFill = ToKdocAreaFill(e.GetColumnBackground(k), k, report, part, path + "ColumnBackground " + FormatIndex(k) + "/");
			if (kdocAreaFill != null)
			{
				kdocTable.ColumnBackgrounds.Add(kdocAreaFill);
			}
		}

		foreach (KeyValuePair<int, TableLineStyle> rowLine in e.RowBottomLines.OrderBy<KeyValuePair<int, TableLineStyle>, int>((KeyValuePair<int, TableLineStyle> p) => p.Key))
		{
			var (row, style) = rowLine;
			KdocLine? kdocLine = ToKdocLine(style, report, part, path + "RowBottomLine " + FormatIndex(row) + "/");
			if (kdocLine != null)
			{
				kdocTable.RowBottomLines.Add(new KdocEdgeLine(row, kdocLine));
			}
		}

		foreach (KeyValuePair<int, TableLineStyle> columnLine in e.ColumnRightLines.OrderBy<KeyValuePair<int, TableLineStyle>, int>((KeyValuePair<int, TableLineStyle> p) => p.Key))
		{
			var (column, style) = columnLine;
			KdocLine? kdocLine = ToKdocLine(style, report, part, path + "ColumnRightLine " + FormatIndex(column) + "/");
			if (kdocLine != null)
			{
				kdocTable.ColumnRightLines.Add(new KdocEdgeLine(column, kdocLine));
			}
		}

		// Merges are sorted by first row, first column, last row, then last column, which gives a
		// fixed order whatever order they were added in.
		foreach (TableMergeRegion mergeRegion in e.MergeRegions.OrderBy((TableMergeRegion r) => r.Row1).ThenBy((TableMergeRegion r) => r.Col1).ThenBy((TableMergeRegion r) => r.Row2).ThenBy((TableMergeRegion r) => r.Col2))
		{
			kdocTable.Merges.Add(new KdocMerge(mergeRegion.Row1, mergeRegion.Col1, mergeRegion.Row2, mergeRegion.Col2));
		}

		foreach (KeyValuePair<int, HyphenationSetting> columnHyphenation in e.ColumnHyphenations().OrderBy<KeyValuePair<int, HyphenationSetting>, int>((KeyValuePair<int, HyphenationSetting> p) => p.Key))
		{
			var (column, hyphenationSetting) = columnHyphenation;
			kdocTable.ColumnHyphenation.Add(new KdocColumnHyphenation(column, hyphenationSetting.Enabled, hyphenationSetting.Language));
		}

		for (int rowIndex = 0; rowIndex < e.RowCount; rowIndex++)
		{
			List<KdocTableCell> kdocCells = new List<KdocTableCell>();
			IReadOnlyList<TableCell> cells = e.Row(rowIndex);
			for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
			{
				// The cell path, such as "Row 1/Cell 2/", prefixes every message for the cell, its
				// borders and its objects.
				string cellPath = path + "Row " + FormatIndex(rowIndex) + "/Cell " + FormatIndex(cellIndex) + "/";
				TableCell tableCell = cells[cellIndex];
				KdocTableCell kdocTableCell = new KdocTableCell
				{
					HyphenationEnabled = tableCell.Hyphenation?.Enabled,
					HyphenationLanguage = tableCell.Hyphenation?.Language,
					Background = tableCell.Background,
					Padding = tableCell.Padding,
					Spacing = tableCell.Spacing,
					VerticalAlignment = tableCell.VerticalAlignment,
					BorderTop = ToKdocLine(tableCell.BorderTop, report, part, cellPath + "BorderTop/"),
					BorderRight = ToKdocLine(tableCell.BorderRight, report, part, cellPath + "BorderRight/"),
					BorderBottom = ToKdocLine(tableCell.BorderBottom, report, part, cellPath + "BorderBottom/"),
					BorderLeft = ToKdocLine(tableCell.BorderLeft, report, part, cellPath + "BorderLeft/")
				};
				kdocTableCell.BackgroundGradient = ToKdocGradient(tableCell.BackgroundGradient, report, part, cellPath + "BackgroundGradient/");
				ReadOnlyMemory<byte>? backgroundImage = tableCell.BackgroundImage;
				// A background image is written only by name. Image bytes without a named source
				// are reported and not saved, and the cell keeps its other settings.
				if (backgroundImage.HasValue)
				{
					ReadOnlyMemory<byte> imageBytes = backgroundImage.GetValueOrDefault();
					if (imageBytes.Length > 0)
					{
						if (string.IsNullOrEmpty(tableCell.BackgroundImageSource))
						{
							report.Error(part, cellPath, "Zellenhintergrund-Bild ohne benanntes Bild in den Ressourcen wird nicht gespeichert");
						}
						else
						{
							kdocTableCell.BackgroundImageSource = tableCell.BackgroundImageSource;
							kdocTableCell.BackgroundImageFit = tableCell.BackgroundImageFit;
						}
					}
				}
				for (int objectIndex = 0; objectIndex < tableCell.Objects.Count; objectIndex++)
				{
					// Cell objects are one level deeper than the table. Failed objects are
					// skipped, and the cell record is still added so the column positions stay
					// intact.
					KdocObject? kdocObject = ToKdocObject(tableCell.Objects[objectIndex], report, part, cellPath + "Item " + FormatIndex(objectIndex) + "/", depth + 1);
					if (kdocObject != null)
					{
						kdocTableCell.Objects.Add(kdocObject);
					}
				}
				kdocCells.Add(kdocTableCell);
			}
			kdocTable.Rows.Add(kdocCells);
		}
		return kdocTable;
	}

	/// <summary>
	/// A null line style gives null, meaning no line. A color space is checked under "Farbraum/"
	/// below the given path.
	/// </summary>
	private static KdocLine? ToKdocLine(TableLineStyle? style, KdocValidationReport report, string part, string path)
	{
		if (style == null)
		{
			return null;
		}

		return new KdocLine
		{
			Width = style.Width,
			Color = style.Color,
			Dash = style.Dash,
			ColorSpace = ToKdocColorSpace(style.ColorSpace, report, part, path + "Farbraum/"),
			Tints = style.Tints
		};
	}

	/// <summary>
	/// The index is stored with the fill so the loader can put it back on the right row or column.
	/// </summary>
	private static KdocAreaFill? ToKdocAreaFill(TableAreaFill? fill, int index, KdocValidationReport report, string part, string path)
	{
		if (fill != null)
		{
			return new KdocAreaFill(index, fill.Color, ToKdocGradient(fill.Gradient, report, part, path + "Gradient/"));
		}

		return null;
	}

	/// <summary>
	/// A gradient with at least two stops wins over the solid color. With neither a gradient nor a
	/// color, the result is null and the slot gets no background.
	/// </summary>
	private static TableAreaFill? ToAreaFill(KdocAreaFill fill)
	{
		FrameGradient? frameGradient = ToGradient(fill.Gradient);
		if (frameGradient != null)
		{
			return TableAreaFill.Verlauf(frameGradient);
		}

		IReadOnlyList<double>? color = fill.Color;
		if (color == null)
		{
			return null;
		}

		return TableAreaFill.Solid(color);
	}

	/// <summary>
	/// The same rule as ToAreaFill for box backgrounds: a valid gradient first, then the solid
	/// color, otherwise null.
	/// </summary>
	private static TableAreaFill? ToBackground(KdocBox box)
	{
		FrameGradient? frameGradient = ToGradient(box.BackgroundGradient);
		if (frameGradient != null)
		{
			return TableAreaFill.Verlauf(frameGradient);
		}

		IReadOnlyList<double>? backgroundColor = box.BackgroundColor;
		if (backgroundColor == null)
		{
			return null;
		}

		return TableAreaFill.Solid(backgroundColor);
	}

	/// <summary>
	/// Writes the list settings, its levels and each item's text, level and optional style and
	/// runs.
	/// </summary>
	private static KdocList ToKdocList(ListFrame e, KdocValidationReport report, string part, string path, int depth)
	{
		KdocList kdocList = new KdocList()
		{
			Marker = e.Marker, MarkerWidth = e.MarkerWidth, Indent = e.Indent, ItemSpacing = e.ItemSpacing, StartNumber = e.StartNumber, LevelIndentStep = e.LevelIndentStep, Style = CheckStyle(e.ListStyle, report, part, path)
		};
		foreach (ListLevel level in e.Levels)
		{
			kdocList.Levels.Add(new KdocListLevel(level.Marker, level.Indent, level.StartNumber));
		}

		for (int j = 0; j < e.ItemCount; j++)
		{
			TextStyle? textStyle = e.ItemStyle(j);
			string itemPath = path + "Item " + FormatIndex(j) + "/";
			List<KdocListItem> items = kdocList.Items;
			// An item style that is the very same object as the list style is written as null, so
			// on load the item inherits the list style and is not given a copy of it.
			KdocListItem kdocListItem = new KdocListItem(e.ItemText(j), ReferenceEquals(textStyle, e.ListStyle) ? null : CheckStyle(textStyle, report, part, itemPath))
			{
				Level = e.ItemLevel(j)
			};
			IReadOnlyList<StyledRun>? itemRuns = e.ItemRuns(j);
			// Runs are written only when the item has any. Otherwise the loader uses the item
			// text.
			kdocListItem.Runs = ((itemRuns != null && itemRuns.Count > 0) ? ToRuns(itemRuns, report, part, itemPath, depth) : null);
			items.Add(kdocListItem);
		}

		return kdocList;
	}

	/// <summary>The style itself, or — for a physical font — its registered face under a unique name stored styles refer to.</summary>
	public static TextStyle? CheckStyle(TextStyle? style, KdocValidationReport report, string part, string path)
	{
		// Only a font of the Embedded kind is registered. Any other style, null included, is
		// returned unchanged.
		PhysicalFont? embeddedFont = style?.EmbeddedFont;
		if (embeddedFont != null && embeddedFont.Kind == PhysicalFontKind.Embedded)
		{
			string fontName = RegisterFont(embeddedFont, report);
			// A style without a font name takes the registered name. A style that already names a
			// font keeps that name and only loses the embedded font reference. Either way the
			// result is a copy made with a with-expression.
			if (style.FontName == null || style.FontName.Length == 0)
			{
				return style with
				{
					EmbeddedFont = null,
					FontName = fontName
				};
			}

			return style with
			{
				EmbeddedFont = null
			};
		}

		return style;
	}

	/// <summary>
	/// Stores the font program's bytes in the report under the name KdocFormat.EmbeddedFontName
	/// derives from them. A second registration under the same name replaces the entry, so
	/// CollectedFonts holds one entry per name.
	/// </summary>
	public static string RegisterFont(PhysicalFont handle, KdocValidationReport report)
	{
		ReadOnlyMemory<byte> bytes = handle.Program.Bytes;
		string fontName = KdocFormat.EmbeddedFontName(bytes.Span);
		report.CollectedFonts[fontName] = bytes;
		return fontName;
	}

	/// <summary>
	/// The nullable overload maps a missing bleed and a bleed that is None to null, so no record is
	/// written for either.
	/// </summary>
	private static KdocBleed? ToKdocBleed(PageBleed? bleed)
	{
		if (bleed.HasValue)
		{
			PageBleed pageBleed = bleed.GetValueOrDefault();
			if (!pageBleed.IsNone)
			{
				return new KdocBleed(pageBleed.Top, pageBleed.Right, pageBleed.Bottom, pageBleed.Left);
			}
		}

		return null;
	}

	/// <summary>
	/// The same mapping for a bleed that is always present. A bleed that IsNone gives null.
	/// </summary>
	private static KdocBleed? ToKdocBleed(PageBleed bleed)
	{
		if (!bleed.IsNone)
		{
			return new KdocBleed(bleed.Top, bleed.Right, bleed.Bottom, bleed.Left);
		}

		return null;
	}

	/// <summary>
	/// Object styles are defined through DefineInBaseOrder so each style's base exists before the
	/// styles that build on it.
	/// </summary>
	public static ObjectStyleCatalog ToObjectStyleCatalog(KdocStylesPart part)
	{
		ObjectStyleCatalog c = new ObjectStyleCatalog();
		DefineInBaseOrder(part.ObjectStyles, (KdocNamedObjectStyle p) => p.Name, (KdocNamedObjectStyle p) => p.Style.BasedOn, delegate(KdocNamedObjectStyle p)
		{
			c.DefineObjectStyle(p.Name, p.Style);
		});
		return c;
	}

	/// <summary>
	/// Table styles and cell styles are ordered separately, so a base is looked up only among
	/// styles of its own kind.
	/// </summary>
	public static TableStyleCatalog ToTableStyleCatalog(KdocStylesPart part)
	{
		TableStyleCatalog c = new TableStyleCatalog();
		DefineInBaseOrder(part.TableStyles, (KdocNamedTableStyle p) => p.Name, (KdocNamedTableStyle p) => p.Style.BasedOn, delegate(KdocNamedTableStyle p)
		{
			c.DefineTableStyle(p.Name, p.Style);
		});
		DefineInBaseOrder(part.CellStyles, (KdocNamedCellStyle p) => p.Name, (KdocNamedCellStyle p) => p.Style.BasedOn, delegate(KdocNamedCellStyle p)
		{
			c.DefineCellStyle(p.Name, p.Style);
		});
		return c;
	}

	/// <summary>The style catalog of the styles part; every base entry is defined before its derivatives.</summary>
	public static StyleCatalog ToCatalog(KdocStylesPart part)
	{
		StyleCatalog c = new StyleCatalog()
		{
			BaseStyle = part.BaseStyle
		};
		// Paragraph and character styles each get their own base ordering, like the table and cell
		// styles above.
		DefineInBaseOrder(part.ParagraphStyles, (KdocNamedParagraphStyle p) => p.Name, (KdocNamedParagraphStyle p) => p.Style.BasedOn, delegate(KdocNamedParagraphStyle p)
		{
			c.DefineParagraphStyle(p.Name, p.Style);
		});
		DefineInBaseOrder(part.CharacterStyles, (KdocNamedCharacterStyle p) => p.Name, (KdocNamedCharacterStyle p) => p.Style.BasedOn, delegate(KdocNamedCharacterStyle p)
		{
			c.DefineCharacterStyle(p.Name, p.Style);
		});
		return c;
	}

	/// <summary>
	/// Defines the entries so that every entry whose base can be found comes after that base. Each
	/// pass walks the pending list from the end so RemoveAt never shifts an entry not yet visited.
	/// With [A based on B, B without base], B is defined first and A follows in the same pass.
	/// </summary>
	private static void DefineInBaseOrder<T>(IReadOnlyList<T> entries, Func<T, string> name, Func<T, string?> basedOn, Action<T> define)
	{
		List<T> pending = new List<T>(entries);
		System.Collections.Generic.HashSet<string> definedNames = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
		while (pending.Count > 0)
		{
			bool progressed = false;
			for (int index = pending.Count - 1; index >= 0; index--)
			{
				T entry = pending[index];
				string? baseName = basedOn(entry);
				if (baseName == null || definedNames.Contains(baseName))
				{
					define(entry);
					definedNames.Add(name(entry));
					pending.RemoveAt(index);
					progressed = true;
				}
			}
			// When a whole pass defines nothing, the remaining entries name a base that is missing
			// or lies in a cycle. They are then defined in their current order so no style is
			// lost.
			if (!progressed)
			{
				foreach (T entry in pending)
				{
					define(entry);
				}
				break;
			}
		}
	}

	/// <summary>
	/// Builds a layout document from the semantic records; images and embedded fonts are
	/// taken from the resources — a missing record is reported on the validation record and leaves a gap.
	/// </summary>
	public static LayoutDocument ToLayoutDocument(KdocDocumentPart document, KdocMastersPart masters, IReadOnlyList<KdocPage> pages, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report)
	{
		LayoutDocument d = new LayoutDocument
		{
			Title = document.Title,
			Author = document.Author,
			Subject = document.Subject,
			Creator = document.Creator,
			Keywords = document.Keywords,
			DefaultPageRotation = document.DefaultPageRotation,
			DefaultBleed = ToPageBleed(document.DefaultBleed),
			DefaultPasteboard = ToPageBleed(document.DefaultPasteboard),
			EditorPasteboardMargin = document.EditorPasteboardMargin,
			HyphenationLanguage = document.HyphenationLanguage,
			HyphenationEnabled = document.HyphenationEnabled
		};
		KdocLineNumbering? lineNumbering = document.LineNumbering;
		// The line numbering state is created here, before any object, so text frames flagged as
		// line-numbered can attach to it while they load.
		if (lineNumbering != null)
		{
			d.LineNumbers = new LineNumberState(new LineNumberOptions
			{
				Start = lineNumbering.Start,
				Interval = lineNumbering.Interval,
				RestartEachPage = lineNumbering.RestartEachPage,
				Gutter = lineNumbering.Gutter,
				Style = lineNumbering.Style
			});
		}

		// Layers are created in a first pass and parents are linked in a second, so a child may
		// come before its parent in the record. Layers without a name are skipped.
		foreach (KdocLayer layer in document.Layers)
		{
			if (!string.IsNullOrEmpty(layer.Name))
			{
				PdfLayer pdfLayer = d.AddLayer(layer.Name, layer.Visible);
				pdfLayer.Printable = layer.Printable;
				pdfLayer.Locked = layer.Locked;
			}
		}

		foreach (KdocLayer layer in document.Layers)
		{
			if (!string.IsNullOrEmpty(layer.Name) && !string.IsNullOrEmpty(layer.ParentName))
			{
				PdfLayer? pdfLayer = d.FindLayer(layer.Name);
				if (pdfLayer != null)
				{
					pdfLayer.ParentName = layer.ParentName;
				}
			}
		}

		// A font without a name, or whose resource is missing, is skipped with no report.
		foreach (KdocEmbeddedFont embeddedFont in document.EmbeddedFonts)
		{
			if (!string.IsNullOrEmpty(embeddedFont.Name) && resources(embeddedFont.Source) is ReadOnlyMemory<byte> fontBytes)
			{
				d.EmbeddedFonts[embeddedFont.Name] = fontBytes;
			}
		}

		// Each named part is loaded from its resource, and a missing one is reported as a warning.
		// The format is set on the document only if at least one part loaded.
		if (!string.IsNullOrEmpty(document.OriginalPartsFormat))
		{
			foreach (string originalPart in document.OriginalParts)
			{
				string resourceName = KdocFormat.OriginalPartResourceName(document.OriginalPartsFormat, originalPart);
				if (resources(resourceName) is ReadOnlyMemory<byte> partBytes)
				{
					d.OriginalParts[originalPart] = partBytes;
				}
				else
				{
					report.Warning(KdocFormat.DocumentPartName, "XlsxWorkbook/OriginalParts", "Teilressource '" + originalPart + "' (" + resourceName + ") fehlt — der Teil wird beim Schreiben nicht wiederhergestellt und geht öffentlich in einem leeren Inhalt auf");
				}
			}

			if (d.OriginalParts.Count > 0)
			{
				d.OriginalPartsFormat = document.OriginalPartsFormat;
			}
		}

		d.PptxTheme = ToPptx(document.PptxTheme);
		d.XlsxWorkbook = document.XlsxWorkbook;
		// A null workbook gives an empty sheet list. Image bytes are fetched only for images with
		// a source path, and a missing resource is reported as an error.
		IList<XlsxSheetInfo> sheets = d.XlsxWorkbook?.Sheets ?? new System.Collections.Generic.List<XlsxSheetInfo>();
		foreach (XlsxSheetInfo sheet in sheets)
		{
			foreach (XlsxImageInfo image in sheet.Images)
			{
				string? sourcePath = image.SourcePath;
				if (sourcePath == null || sourcePath.Length <= 0)
				{
					continue;
				}

				if (resources(sourcePath) is ReadOnlyMemory<byte> imageBytes)
				{
					image.Bytes = imageBytes;
				}
				else
				{
					report.Error(KdocFormat.DocumentPartName, "XlsxWorkbook/Images", "Ressource '" + sourcePath + "' fehlt in den Ressourcen — Layout-Dokumente ohne aufgelöste Bild-Bytes werden nicht erzeugt");
				}
			}
		}

		// This hook runs before masters and pages are built, so data an extension adds here is
		// already in place while objects load.
		KdocDokumentErweiterungen.ZuLayoutVorInhalt(document, d);
		d.IdmlResources = document.IdmlResources;
		foreach (KdocPptxSection pptxSection in document.PptxSections)
		{
			d.PptxSections.Add(new PptxSectionInfo(pptxSection.Name, pptxSection.SlideIndices));
		}

		foreach (KdocPptxPlaceholder pptxLayoutPlaceholder in document.PptxLayoutPlaceholders)
		{
			d.PptxLayoutPlaceholders.Add(new PptxPlaceholderInfo(pptxLayoutPlaceholder.Type, pptxLayoutPlaceholder.Index, pptxLayoutPlaceholder.XPt, pptxLayoutPlaceholder.YPt, pptxLayoutPlaceholder.WidthPt, pptxLayoutPlaceholder.HeightPt));
		}

		foreach (KdocPptxLayout pptxLayout in document.PptxLayouts)
		{
			d.PptxLayouts.Add(new PptxLayoutInfo(pptxLayout.Name, pptxLayout.LayoutType, pptxLayout.Placeholders.Select((KdocPptxPlaceholder p) => new PptxPlaceholderInfo(p.Type, p.Index, p.XPt, p.YPt, p.WidthPt, p.HeightPt)).ToList()));
		}

		// Masters are built before any page, so master items exist when pages hide or override
		// them. An item that fails to load is left off its master.
		foreach (KdocMasterPage masterPage in masters.MasterPages)
		{
			MasterPage layoutMaster = (masterPage.Spread ? d.AddMasterSpread(masterPage.Name, masterPage.Size) : d.AddMasterPage(masterPage.Name, masterPage.Size));
			layoutMaster.BasedOn = masterPage.BasedOn;
			foreach (KdocMasterItem masterItem in masterPage.Items)
			{
				LayoutObject? layoutObject = ToLayoutObject(masterItem.Object, resources, report, KdocFormat.MastersPartName, masterPage.Name, d);
				if (layoutObject != null)
				{
					layoutMaster.Add(masterItem.Name, layoutObject);
				}
			}
		}

		d.DefaultMasterPageName = document.DefaultMasterPage;
		if (document.MasterData.Count > 0)
		{
			d.MasterData = new Dictionary<string, string>(document.MasterData);
		}

		KdocWatermark? watermark = document.Watermark;
		if (watermark != null)
		{
			d.Watermark = new LayoutWatermark(watermark.Text, watermark.FontSize, watermark.Opacity, watermark.RotationDegrees, watermark.Gray);
		}

		KdocPrintMarks? printMarks = document.PrintMarks;
		if (printMarks != null)
		{
			d.PrinterMarks = new PrinterMarks
			{
				CropMarks = printMarks.CropMarks,
				RegistrationMarks = printMarks.RegistrationMarks,
				ColorBar = printMarks.ColorBar,
				PageInformation = printMarks.PageInformation
			};
		}

		// Only top-level page objects are collected here, together with their part name. Article
		// chains are resolved among exactly these objects once every page has loaded.
		List<(KdocObject, LayoutObject, string)> chained = new List<(KdocObject, LayoutObject, string)>();
		for (int i = 0; i < pages.Count; i++)
		{
			KdocPage kdocPage = pages[i];
			// The part name comes from the document's page list when it has an entry for i, and
			// otherwise from KdocFormat.PagePartName(i).
			string part = ((i < document.Pages.Count) ? document.Pages[i] : KdocFormat.PagePartName(i));
			LayoutPage layoutPage = (kdocPage.Spread ? d.AddSpread(kdocPage.Size) : d.AddPage(kdocPage.Size));
			layoutPage.Rotation = kdocPage.Rotation;
			// A missing bleed or pasteboard stays null on the page, so the document default
			// applies. A present one is converted to points.
			layoutPage.Bleed = (kdocPage.Bleed != null) ? ToPageBleed(kdocPage.Bleed) : null;
			layoutPage.Pasteboard = (kdocPage.Pasteboard != null) ? ToPageBleed(kdocPage.Pasteboard) : null;
			layoutPage.MasterPageName = kdocPage.MasterPage;
			foreach (string hiddenMasterItem in kdocPage.HiddenMasterItems)
			{
				layoutPage.HideMasterItem(hiddenMasterItem);
			}

			foreach (KdocMasterItem masterItemOverride in kdocPage.MasterItemOverrides)
			{
				LayoutObject? overrideObject = ToLayoutObject(masterItemOverride.Object, resources, report, part, masterItemOverride.Name, d);
				if (overrideObject != null)
				{
					layoutPage.OverrideMasterItem(masterItemOverride.Name, overrideObject);
				}
			}

			foreach (KdocObject kdocObject in kdocPage.Objects)
			{
				LayoutObject? layoutObject = ToLayoutObject(kdocObject, resources, report, part, null, d);
				if (layoutObject != null)
				{
					layoutPage.Add(layoutObject);
					// Each object is recorded after it is added, so that its LinkNext can be
					// linked once every named target exists.
					chained.Add((kdocObject, layoutObject, part));
				}
			}

			layoutPage.VisioInfo = ToVisio(kdocPage.VisioInfo);
			layoutPage.PptxInfo = ToPptx(kdocPage.PptxInfo);
			layoutPage.IdmlInfo = ToIdml(kdocPage.IdmlInfo);
			for (int j = 0; j < kdocPage.Guides.Count; j++)
			{
				KdocGuide kdocGuide = kdocPage.Guides[j];
				// A guide is restored only when its orientation is a defined enum value and its
				// position is finite. NaN or infinity is reported and skipped.
				if (Enum.IsDefined(kdocGuide.Orientation) && double.IsFinite(kdocGuide.Position))
				{
					layoutPage.AddGuide(new LayoutGuide(kdocGuide.Orientation, kdocGuide.Position, kdocGuide.Name, kdocGuide.Liquid));
				}
				else
				{
					report.Error(part, "Guide " + j.ToString(CultureInfo.InvariantCulture) + "/", "Hilfslinie ohne eindeutige Ausrichtung oder mit nicht-endlicher Position wird nicht wiederhergestellt");
				}
			}

			foreach (KdocAnnotation annotation in kdocPage.Annotations)
			{
				layoutPage.Annotations.Add(new LayoutAnnotation
				{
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
					StateModel = annotation.StateModel
				});
			}

			foreach (KdocRedactionMark redactionMark in kdocPage.RedactionMarks)
			{
				layoutPage.RedactionMarks.Add(new LayoutRedactionMark
				{
					X0 = redactionMark.X0,
					Y0 = redactionMark.Y0,
					X1 = redactionMark.X1,
					Y1 = redactionMark.Y1,
					FillColor = redactionMark.FillColor
				});
			}

			foreach (KdocSignatureField signatureField in kdocPage.SignatureFields)
			{
				layoutPage.SignatureFields.Add(new LayoutSignatureField
				{
					FieldName = signatureField.FieldName,
					X0 = signatureField.X0,
					Y0 = signatureField.Y0,
					X1 = signatureField.X1,
					Y1 = signatureField.Y1,
					Reason = signatureField.Reason,
					Location = signatureField.Location,
					ContactInfo = signatureField.ContactInfo
				});
			}
		}

		// Chains are resolved after all pages because a frame can link forward to a frame on a
		// later page.
		ResolveArticleChains(chained, report);

		foreach (KdocFlowRegion flowRegion in document.FlowRegions)
		{
			Action<LayoutObject> action;
			// A region with one column or fewer becomes a single flow region, and any other count
			// becomes a multi-column region. The action delegate hides which of the two receives
			// the objects.
			if (flowRegion.ColumnCount <= 1)
			{
				FlowRegion flow = d.AddFlow(flowRegion.PageSize, flowRegion.X, flowRegion.Y, flowRegion.Width, flowRegion.Height);
				flow.Spacing = flowRegion.Spacing;
				flow.MirrorOnEvenPages = flowRegion.MirrorOnEvenPages;
				flow.InsertBeforePage = flowRegion.InsertBeforePage;
				flow.PageFootnotes = flowRegion.PageFootnotes;
				action = delegate(LayoutObject x)
				{
					flow.Add(x);
				};
			}
			else
			{
				MultiColumnRegion columns = d.AddColumns(flowRegion.PageSize, flowRegion.X, flowRegion.Y, flowRegion.Width, flowRegion.Height, flowRegion.ColumnCount, flowRegion.Gutter, flowRegion.Fill);
				columns.Spacing = flowRegion.Spacing;
				columns.InsertBeforePage = flowRegion.InsertBeforePage;
				action = delegate(LayoutObject x)
				{
					columns.Add(x);
				};
			}

			foreach (KdocObject kdocObject in flowRegion.Objects)
			{
				LayoutObject? x = ToLayoutObject(kdocObject, resources, report, KdocFormat.DocumentPartName, null, d);
				if (x != null)
				{
					// Adding to a region can throw ArgumentException. That is reported under
					// "FlowRegion/Memberschaft", and the remaining objects are still added.
					try
					{
						action(x);
					}
					catch (ArgumentException ex)
					{
						report.Error(KdocFormat.DocumentPartName, "FlowRegion/Memberschaft", ex.Message);
					}
				}
			}
		}

		// Outlines are added after all pages so their page indices refer to pages that already
		// exist.
		foreach (KdocOutlineItem outlineItem in document.Outline)
		{
			AddOutline(d, null, outlineItem, report);
		}

		foreach (KdocPageLabel pageLabel in document.PageLabels)
		{
			// An invalid page label range throws ArgumentException. That is reported, and the
			// remaining ranges are still added.
			try
			{
				d.AddPageLabelRange(pageLabel.Page, pageLabel.Style, pageLabel.Prefix, pageLabel.StartNumber);
			}
			catch (ArgumentException ex)
			{
				report.Error(KdocFormat.DocumentPartName, "PageLabels", ex.Message);
			}
		}

		KdocDokumentErweiterungen.ZuLayout(document, d, resources, report);
		string? taggingLanguage = document.TaggingLanguage;
		// Tagging is switched on only for a non-empty language, so a document saved without
		// tagging stays untagged.
		if (taggingLanguage != null && taggingLanguage.Length > 0)
		{
			d.EnableTagging(taggingLanguage);
		}

		ReadDocumentExtras(document, d, resources, report);
		ReadDocumentInfo(document, d);
		return d;
	}

	/// <summary>
	/// Writes the document-wide options that are not part of the header: outline and modified
	/// flags, tab stops, text variables, text conditions, line numbering and die lines.
	/// </summary>
	private static void WriteDocumentExtras(LayoutDocument document, KdocDocumentPart part)
	{
		part.GenerateOutline = document.GenerateOutline;
		part.Modified = document.Modified;
		part.DefaultTabStops = document.DefaultTabStops;
		IReadOnlyDictionary<string, string>? textVariables = document.TextVariables;
		if (textVariables != null && textVariables.Count > 0)
		{
			// Text variables are written in ordinal key order so the record does not depend on
			// dictionary order.
			foreach (KeyValuePair<string, string> entry in textVariables.OrderBy<KeyValuePair<string, string>, string>((KeyValuePair<string, string> p) => p.Key, StringComparer.Ordinal))
			{
				part.TextVariables[entry.Key] = entry.Value;
			}
		}
		IReadOnlyList<TextCondition>? textConditions = document.TextConditions;
		if (textConditions != null && textConditions.Count > 0)
		{
			foreach (TextCondition textCondition in textConditions)
			{
				// Null conditions and conditions without a name are skipped, since conditions are
				// found by name.
				string? name = textCondition?.Name;
				if (name != null && name.Length != 0)
				{
					part.TextConditions.Add(new KdocTextCondition(name, textCondition.Visible));
				}
			}
		}
		LineNumberState? lineNumbers = document.LineNumbers;
		if (lineNumbers != null)
		{
			part.LineNumbering = new KdocLineNumbering()
			{
				Start = lineNumbers.Options.Start, Interval = lineNumbers.Options.Interval, RestartEachPage = lineNumbers.Options.RestartEachPage, Gutter = lineNumbers.Options.Gutter, Style = lineNumbers.Options.Style
			};
		}
		foreach (DieLineShape dieLine in document.DieLines)
		{
			DieLine line = dieLine.DieLine;
			List<KdocDieLine> dieLines = part.DieLines;
			KdocDieLine kdocDieLine = new KdocDieLine()
			{
				Kind = line.Kind, ColorantName = line.ColorantName
			};
			IReadOnlyList<double>? dashPattern = line.DashPattern;
			// Empty dash patterns and preview colors are written as null, so the record carries
			// them only when they hold values.
			kdocDieLine.DashPattern = ((dashPattern != null && dashPattern.Count > 0) ? dashPattern.ToArray() : null);
			kdocDieLine.Unit = line.Unit;
			kdocDieLine.LineWidth = line.LineWidth;
			kdocDieLine.Overprint = line.Overprint;
			IReadOnlyList<double>? previewCmyk = line.PreviewCmyk;
			kdocDieLine.PreviewCmyk = ((previewCmyk != null && previewCmyk.Count > 0) ? previewCmyk.ToArray() : null);
			kdocDieLine.LayerName = line.LayerName;
			// Die-line points are flattened into x, y pairs. For a rectangle the loader reads the
			// first two points as opposite corners.
			kdocDieLine.Points = dieLine.Points.SelectMany(p => new double[2] { p.Item1, p.Item2 }).ToList();
			kdocDieLine.Close = dieLine.Close;
			kdocDieLine.IsRectangle = dieLine.IsRectangle;
			dieLines.Add(kdocDieLine);
		}
	}

	/// <summary>
	/// Restores the document-wide options. Text variables get an ordinal comparer, and die lines
	/// with fewer than two points are reported and skipped.
	/// </summary>
	private static void ReadDocumentExtras(KdocDocumentPart part, LayoutDocument document, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report)
	{
		document.GenerateOutline = part.GenerateOutline;
		document.Modified = part.Modified;
		document.DefaultTabStops = part.DefaultTabStops;
		if (part.TextVariables.Count > 0)
		{
			document.TextVariables = new Dictionary<string, string>(part.TextVariables, StringComparer.Ordinal);
		}
		if (part.TextConditions.Count > 0)
		{
			List<TextCondition> conditions = new List<TextCondition>();
			conditions.AddRange(part.TextConditions.Select((KdocTextCondition c) => new TextCondition(c.Name, c.Visible)));
			document.TextConditions = conditions;
		}
		for (int i = 0; i < part.DieLines.Count; i++)
		{
			KdocDieLine kdocDieLine = part.DieLines[i];
			List<(double, double)> points = new List<(double, double)>(kdocDieLine.Points.Count / 2);
			for (int j = 0; j + 1 < kdocDieLine.Points.Count; j += 2)
			{
				points.Add((kdocDieLine.Points[j], kdocDieLine.Points[j + 1]));
			}
			if (points.Count < 2)
			{
				report.Error(KdocFormat.DocumentPartName, "DieLine " + FormatIndex(i) + "/", "Stanzmessershapes mit weniger als zwei Stützpunkten werden nicht wiederhergestellt.");
				continue;
			}
			// Cut and crease are matched explicitly. Any other kind, including an unknown value,
			// becomes a perforation line.
			DieLine line = ((kdocDieLine.Kind == DieLineKind.Cut) ? DieLine.Cut() : ((kdocDieLine.Kind == DieLineKind.Crease) ? DieLine.Crease() : DieLine.Perforation()));
			if (!string.IsNullOrEmpty(kdocDieLine.ColorantName))
			{
				line.ColorantName = kdocDieLine.ColorantName;
			}
			IReadOnlyList<double>? dashPattern = kdocDieLine.DashPattern;
			if (dashPattern != null)
			{
				line.DashPattern = dashPattern;
			}
			line.Unit = kdocDieLine.Unit;
			line.LineWidth = kdocDieLine.LineWidth;
			line.Overprint = kdocDieLine.Overprint;
			IReadOnlyList<double>? previewCmyk = kdocDieLine.PreviewCmyk;
			// The preview color is taken only with exactly four values. Otherwise the die line
			// keeps the default from its factory method.
			if (previewCmyk != null && previewCmyk.Count == 4)
			{
				line.PreviewCmyk = previewCmyk;
			}
			line.LayerName = kdocDieLine.LayerName;
			// A rectangle uses the first two points as corners, so points (0,0) and (100,50) give
			// a 100 by 50 rectangle. Otherwise the points form a path that is closed or not
			// according to the record.
			document.DieLines.Add(kdocDieLine.IsRectangle ? DieLineShape.Rectangle(line, points[0].Item1, points[0].Item2, points[1].Item1, points[1].Item2) : DieLineShape.Path(line, points, kdocDieLine.Close));
		}
	}

	/// <summary>
	/// Adds an outline entry to the document or to its parent, then adds its children depth-first.
	/// An entry with a blank title is reported and skipped together with its whole subtree.
	/// </summary>
	private static void AddOutline(LayoutDocument document, OutlineItem? parent, KdocOutlineItem item, KdocValidationReport report)
	{
		if (string.IsNullOrWhiteSpace(item.Title))
		{
			report.Error(KdocFormat.DocumentPartName, "outline", "Lesezeichen ohne Titel wird nicht wiederhergestellt");
			return;
		}
		OutlineItem outlineItem = ((parent == null) ? document.AddOutline(item.Title, item.Page, item.X, item.Y) : parent.AddChild(item.Title, item.Page, item.X, item.Y));
		outlineItem.IsOpen = item.Open;
		foreach (KdocOutlineItem child in item.Children)
		{
			AddOutline(document, outlineItem, child, report);
		}
	}

	/// <summary>
	/// Builds a name map from the collected objects and links each source to the object its
	/// LinkNext names. When two objects share a name, the first one collected wins through TryAdd.
	/// </summary>
	private static void ResolveArticleChains(List<(KdocObject Source, LayoutObject Target, string Part)> chained, KdocValidationReport report)
	{
		Dictionary<string, LayoutObject> objectsByName = new Dictionary<string, LayoutObject>(StringComparer.Ordinal);
		foreach (var entry in chained)
		{
			KdocObject source = entry.Source;
			LayoutObject target = entry.Target;
			string? name = source.Name;
			if (name != null && name.Length > 0)
			{
				objectsByName.TryAdd(name, target);
			}
		}
		foreach (var entry in chained)
		{
			KdocObject source = entry.Source;
			LayoutObject target = entry.Target;
			string part = entry.Part;
			string? linkNext = source.LinkNext;
			// A LinkNext name that matches no collected object is ignored without a report.
			if (linkNext != null && linkNext.Length > 0 && objectsByName.TryGetValue(linkNext, out var linkTarget))
			{
				try
				{
					// LinkTo can reject a link with ArgumentException. That is reported under the
					// object's page part, and the other chains are still resolved.
					target.LinkTo(linkTarget);
				}
				catch (ArgumentException ex)
				{
					report.Error(part, "FlowRegion/", "Artikel-Verkettung zu '" + linkNext + "' nicht aufgelöst: " + ex.Message);
				}
			}
		}
	}

	/// <summary>Path label for validation findings of an item on the load side.</summary>
	public static string Where(string? itemName)
	{
		// An item name gives a label such as "FlowRegion 'Header'/". Without a name the label is
		// "FlowRegion/".
		if (itemName != null)
		{
			return "FlowRegion '" + itemName + "'/";
		}

		return "FlowRegion/";
	}

	/// <summary>Resolves a resource: an absent resource is reported on the validation record.</summary>
	public static ReadOnlyMemory<byte>? LoadResource(string? source, string art, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report, string part, string? itemName)
	{
		// A null source is looked up as the empty key, so it is reported like any other missing
		// resource.
		string key = source ?? string.Empty;
		if (resources(key) is ReadOnlyMemory<byte> bytes)
		{
			return bytes;
		}
		report.Error(part, Where(itemName), "Ressource '" + key + "' (" + art + ".) im Archiv nicht enthalten");
		return null;
	}

	/// <summary>
	/// Counts the current load nesting per thread, so loads on different threads each have their
	/// own limit.
	/// </summary>
	[ThreadStatic]
	private static int loadDepth;

	/// <summary>
	/// Wraps the builder with a depth limit. A top-level object sees 0, and the call that finds 12
	/// already open is the thirteenth level and is rejected. The counter goes back down in finally,
	/// even when the builder throws.
	/// </summary>
	private static LayoutObject? ToLayoutObject(KdocObject e, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report, string part, string? itemName, LayoutDocument? layout)
	{
		if (loadDepth >= 12)
		{
			report.Error(part, Where(itemName), "Objektbaum zu tief verschachtelt (mehr als " + 12.ToString(CultureInfo.InvariantCulture) + " Ebenen) — tief verschachtelte Layout-Dokumente werden nicht geladen.");
			return null;
		}

		loadDepth++;
		try
		{
			return ToLayoutObjectCore(e, resources, report, part, itemName, layout);
		}
		finally
		{
			loadDepth--;
		}
	}

	/// <summary>
	/// Builds the type-specific object first. The properties every object shares are then set after
	/// the switch. Kinds without a case, PageNumber among them, go to the default branch, where a
	/// registered extension kind can claim the record and otherwise a page number frame is built.
	/// </summary>
	private static LayoutObject? ToLayoutObjectCore(KdocObject e, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report, string part, string? itemName, LayoutDocument? layout)
	{
		LayoutObject layoutObject;
		switch (e.Kind)
		{
		case KdocObjectKind.Text:
		{
			List<KdocRun>? runs = e.Runs;
			// Runs take precedence over plain text. Records with neither give a text frame with
			// empty text.
			layoutObject = ((runs != null && runs.Count > 0) ? new TextFrame(FromRuns(runs, resources, report, part, itemName, layout), e.Style) : new TextFrame(e.Text ?? string.Empty, e.Style));
			((TextFrame)layoutObject).HyphenationEnabled = e.HyphenationEnabled;
			((TextFrame)layoutObject).HyphenationLanguage = e.HyphenationLanguage;
			((TextFrame)layoutObject).Padding = ToBoxInsets(e.TextPadding);
			// A line-numbered frame is attached to the document's shared state. With no layout, or
			// a layout without line numbering, it gets null.
			if (e.LineNumbered)
			{
				((TextFrame)layoutObject).LineNumbers = layout?.LineNumbers;
			}
			TextFrame textFrame = (TextFrame)layoutObject;
			VerticalAlignment? textVerticalAlignment = e.TextVerticalAlignment;
			textFrame.VerticalAlignment = textVerticalAlignment ?? VerticalAlignment.Top;
			break;
		}
		case KdocObjectKind.FloatClear:
			layoutObject = new FloatClearMarker();
			break;
		case KdocObjectKind.Connector:
			layoutObject = new ConnectorFrame
			{
				SourceName = e.SourceName,
				TargetName = e.TargetName,
				SourceGlue = e.SourceGlue,
				TargetGlue = e.TargetGlue,
				Routing = e.Routing,
				Gap = e.Gap,
				StrokeColor = e.StrokeColor,
				LineWidth = e.LineWidth,
				Dash = e.Dash,
				ArrowAtTarget = e.ArrowAtTarget,
				ArrowAtSource = e.ArrowAtSource,
				ArrowSize = e.ArrowSize,
				SourceEnd = e.StartLineEnd,
				TargetEnd = e.EndLineEnd
			};
			break;
		case KdocObjectKind.Shape:
			layoutObject = new ShapeFrame(e.Shape)
			{
				Points = ToPoints(e.Points),
				Closed = e.ShapeClosed,
				PathSegments = e.PathSegments,
				EvenOdd = e.EvenOdd,
				FillOpacity = e.FillOpacity,
				StrokeOpacity = e.StrokeOpacity,
				FillHatch = e.FillHatch,
				FillColor = e.FillColor,
				FillColorSpace = ToColorSpace(e.FillColorSpace),
				FillTints = e.FillTints,
				StrokeTints = e.StrokeTints,
				StrokeColorSpace = ToColorSpace(e.StrokeColorSpace),
				FillGradient = ToGradient(e.FillGradient),
				DropShadowFollowsOutline = e.DropShadowOutline,
				StrokeColor = e.StrokeColor,
				LineWidth = e.LineWidth,
				Dash = e.Dash,
				LineCap = e.LineCap,
				LineJoin = e.LineJoin,
				DashLengths = e.DashLengths,
				StartLineEnd = e.StartLineEnd,
				EndLineEnd = e.EndLineEnd
			};
			ReadShapeExtras(e, (ShapeFrame)layoutObject, resources, report, part, itemName);
			break;
		case KdocObjectKind.Image:
		{
			string source = e.Source ?? string.Empty;
			// The image bytes must come from the resources. A missing resource drops the object
			// with an error labelled like Where.
			ReadOnlyMemory<byte>? imageBytes = resources(source);
			if (!imageBytes.HasValue)
			{
				report.Error(part, (itemName == null) ? "FlowRegion/" : ("FlowRegion '" + itemName + "'/"), "Ressource '" + source + "' (Bild.) im Archiv nicht enthalten");
				return null;
			}
			try
			{
				// Bytes that cannot be read as an image end in InvalidDataException,
				// NotSupportedException or ArgumentException. Only these are caught, and each
				// drops the object with an error.
				layoutObject = new ImageFrame(imageBytes.Value, e.Fit)
				{
					SourcePath = source
				};
			}
			catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException || ex is ArgumentException)
			{
				report.Error(part, (itemName == null) ? "FlowRegion/" : ("FlowRegion '" + itemName + "'/"), "Ressource '" + source + "' ist kein lesbares Bild: " + ex.Message);
				return null;
			}
			((ImageFrame)layoutObject).Alignment = e.Alignment;
			// A crop is applied only for a positive scale, so a record with scale 0 keeps the
			// uncropped image.
			if (e.CropScale > 0.0)
			{
				((ImageFrame)layoutObject).Crop(e.CropScale, e.CropOffsetX, e.CropOffsetY);
			}
			break;
		}
		case KdocObjectKind.Table:
			// A missing table record gives an empty table with one column.
			layoutObject = ToTableFrame(e.Table ?? new KdocTable(), resources, report, part, itemName, layout);
			break;
		case KdocObjectKind.List:
		{
			KdocList kdocList = e.List ?? new KdocList();
			ListFrame listFrame = new ListFrame(kdocList.Marker, kdocList.Style)
			{
				MarkerWidth = kdocList.MarkerWidth,
				Indent = kdocList.Indent,
				ItemSpacing = kdocList.ItemSpacing,
				StartNumber = kdocList.StartNumber
			};
			foreach (KdocListLevel level in kdocList.Levels)
			{
				listFrame.Levels.Add(new ListLevel(level.Marker, level.Indent, level.StartNumber));
			}

			listFrame.LevelIndentStep = kdocList.LevelIndentStep;
			foreach (KdocListItem listItem in kdocList.Items)
			{
				List<KdocRun>? runs = listItem.Runs;
				if (runs != null && runs.Count > 0)
				{
					// Items with runs are rebuilt through FromRuns, so their inline objects come
					// back too. Items without runs use their plain text.
					listFrame.AddItem(FromRuns(runs, resources, report, part, itemName, layout), listItem.Level, listItem.Style);
				}
				else
				{
					listFrame.AddItem(listItem.Text, listItem.Level, listItem.Style);
				}
			}
			layoutObject = listFrame;
			break;
		}
		case KdocObjectKind.Group:
		{
			ObjectGroup objectGroup = new ObjectGroup();
			// Missing member lists count as empty. Each member goes through ToLayoutObject, so the
			// depth limit applies, and failed members are skipped.
			foreach (KdocObject kdocItem in e.Items ?? new System.Collections.Generic.List<KdocObject>())
			{
				LayoutObject? child = ToLayoutObject(kdocItem, resources, report, part, itemName, layout);
				if (child != null)
				{
					objectGroup.Add(child);
				}
			}
			layoutObject = objectGroup;
			break;
		}
		case KdocObjectKind.Box:
		{
			KdocBox kdocBox = e.Box ?? new KdocBox();
			BoxFrame boxFrame = new BoxFrame
			{
				Padding = ToBoxInsets(kdocBox.Padding),
				Margin = ToBoxInsets(kdocBox.Margin),
				BorderTop = ToLineStyle(kdocBox.BorderTop),
				BorderRight = ToLineStyle(kdocBox.BorderRight),
				BorderBottom = ToLineStyle(kdocBox.BorderBottom),
				BorderLeft = ToLineStyle(kdocBox.BorderLeft),
				Background = ToBackground(kdocBox)
			};
			KdocShadow? shadow = kdocBox.Shadow;
			TableShadow? boxShadow = ((shadow != null) ? new TableShadow(shadow.OffsetX, shadow.OffsetY, shadow.Color, shadow.Opacity, shadow.Blur) : null);
			boxFrame.Shadow = boxShadow;
			boxFrame.CollapseChildMargins = kdocBox.CollapseChildMargins;
			boxFrame.Width = kdocBox.Width;
			boxFrame.Alignment = kdocBox.Alignment;
			boxFrame.Spacing = kdocBox.Spacing;
			boxFrame.ClipPathShape = kdocBox.ClipPathShape;
			boxFrame.ClipOverflow = kdocBox.ClipOverflow;
			boxFrame.CornerRadius = kdocBox.CornerRadius;
			IReadOnlyList<double>? cornerRadiiPoints = kdocBox.CornerRadiiPoints;
			// Per-corner radii are kept only with exactly four values. Otherwise the box uses its
			// single corner radius.
			boxFrame.CornerRadiiPoints = ((cornerRadiiPoints != null && cornerRadiiPoints.Count == 4) ? cornerRadiiPoints.ToArray() : null);
			IReadOnlyList<double>? cornerRadiiPercent = kdocBox.CornerRadiiPercent;
			boxFrame.CornerRadiiPercent = ((cornerRadiiPercent != null && cornerRadiiPercent.Count == 4) ? cornerRadiiPercent.ToArray() : null);
			boxFrame.MinWidth = kdocBox.MinWidth;
			boxFrame.MaxWidth = kdocBox.MaxWidth;
			boxFrame.MinHeight = kdocBox.MinHeight;
			boxFrame.Height = kdocBox.Height;
			boxFrame.MaxHeight = kdocBox.MaxHeight;
			boxFrame.Outline = ToLineStyle(kdocBox.Outline);
			boxFrame.OutlineOffset = kdocBox.OutlineOffset;
			boxFrame.Transform = kdocBox.Transform;
			boxFrame.TransformOriginX = kdocBox.TransformOriginX;
			boxFrame.TransformOriginY = kdocBox.TransformOriginY;
			foreach (KdocObject kdocItem in e.Items ?? new System.Collections.Generic.List<KdocObject>())
			{
				LayoutObject? child = ToLayoutObject(kdocItem, resources, report, part, itemName, layout);
				if (child != null)
				{
					boxFrame.Add(child);
				}
			}
			layoutObject = boxFrame;
			break;
		}
		case KdocObjectKind.Flex:
		{
			KdocFlex kdocFlex = e.Flex ?? new KdocFlex();
			FlexFrame flexFrame = new FlexFrame
			{
				Direction = kdocFlex.Direction,
				Justify = kdocFlex.Justify,
				AlignItems = kdocFlex.AlignItems,
				Gap = kdocFlex.Gap
			};
			foreach (KdocObject kdocItem in e.Items ?? new System.Collections.Generic.List<KdocObject>())
			{
				LayoutObject? child = ToLayoutObject(kdocItem, resources, report, part, itemName, layout);
				if (child != null)
				{
					flexFrame.Add(child);
				}
			}
			layoutObject = flexFrame;
			break;
		}
		case KdocObjectKind.Grid:
		{
			KdocGrid kdocGrid = e.Grid ?? new KdocGrid();
			// A grid record without columns gets one fraction track of 1, so it still has one
			// column to place items in.
			IEnumerable<GridTrack> items = ((kdocGrid.Columns.Count > 0) ? kdocGrid.Columns.Select((KdocGridTrack t) => t.IsFraction ? GridTrack.Fraction(t.Value) : GridTrack.Fixed(t.Value)) : new GridTrack[1] { GridTrack.Fraction(1.0) });
			GridFrame gridFrame = new GridFrame(items)
			{
				ColumnGap = kdocGrid.ColumnGap,
				RowGap = kdocGrid.RowGap
			};
			foreach (KdocObject kdocItem in e.Items ?? new System.Collections.Generic.List<KdocObject>())
			{
				LayoutObject? child = ToLayoutObject(kdocItem, resources, report, part, itemName, layout);
				if (child != null)
				{
					gridFrame.Add(child);
				}
			}
			layoutObject = gridFrame;
			break;
		}
		case KdocObjectKind.DropCap:
		{
			KdocDropCap kdocDropCap = e.DropCap ?? new KdocDropCap();
			layoutObject = new DropCapFrame(kdocDropCap.Text, new DropCap(kdocDropCap.LineCount, kdocDropCap.CharacterCount), kdocDropCap.Style, kdocDropCap.InitialColor);
			break;
		}
		case KdocObjectKind.Columns:
		{
			KdocColumns kdocColumns = e.Columns ?? new KdocColumns();
			ColumnsFrame columnsFrame = new ColumnsFrame(kdocColumns.Count, kdocColumns.Gap);
			foreach (KdocObject kdocItem in e.Items ?? new System.Collections.Generic.List<KdocObject>())
			{
				LayoutObject? child = ToLayoutObject(kdocItem, resources, report, part, itemName, layout);
				if (child != null)
				{
					columnsFrame.Add(child);
				}
			}
			layoutObject = columnsFrame;
			break;
		}
		case KdocObjectKind.RotatedText:
			// A missing Clockwise flag means false.
			layoutObject = new RotatedFrame(e.Text ?? string.Empty, e.Style, e.Clockwise ?? false);
			break;
		case KdocObjectKind.Chart:
		{
			KdocChart kdocChart = e.Chart ?? new KdocChart();
			ChartFrame chartFrame = new ChartFrame(kdocChart.Kind)
			{
				LabelSize = kdocChart.LabelSize
			};
			foreach (string category in kdocChart.Categories)
			{
				chartFrame.Categories.Add(category);
			}
			if (kdocChart.AxisColor.Count > 0)
			{
				chartFrame.AxisColor = kdocChart.AxisColor.ToArray();
			}
			foreach (KdocChartSeries series in kdocChart.Series)
			{
				chartFrame.Series.Add(ToChartSeries(series));
			}
			chartFrame.Title = kdocChart.Title;
			List<KdocRun>? titleRuns = kdocChart.TitleRuns;
			chartFrame.TitleRuns = ((titleRuns == null || titleRuns.Count <= 0) ? null : new System.Collections.Generic.List<StyledRun>(titleRuns.Select((KdocRun r) => new StyledRun(r.Text, r.Style)
			{
				Hyphenate = r.Hyphenate,
				HyphenationLanguage = r.HyphenationLanguage
			})));
			chartFrame.TitleSize = kdocChart.TitleSize;
			chartFrame.Legend = kdocChart.Legend;
			chartFrame.BarDirection = kdocChart.BarDirection;
			chartFrame.Grouping = kdocChart.Grouping;
			chartFrame.RadarStyle = kdocChart.RadarStyle;
			chartFrame.HoleSize = kdocChart.HoleSize;
			chartFrame.FirstSliceAngle = kdocChart.FirstSliceAngle;
			chartFrame.GapWidth = kdocChart.GapWidth;
			chartFrame.Overlap = kdocChart.Overlap;
			chartFrame.BubbleScale = kdocChart.BubbleScale;
			chartFrame.View3D = kdocChart.View3D;
			chartFrame.VaryColors = kdocChart.VaryColors;
			chartFrame.DataLabels = kdocChart.DataLabels;
			chartFrame.ValueAxis = kdocChart.ValueAxis;
			chartFrame.CategoryAxis = kdocChart.CategoryAxis;
			chartFrame.SecondaryValueAxis = kdocChart.SecondaryValueAxis;
			chartFrame.HighLowLines = kdocChart.HighLowLines;
			layoutObject = chartFrame;
			break;
		}
		case KdocObjectKind.TextPath:
		{
			KdocTextPath kdocTextPath = e.TextPath ?? new KdocTextPath();
			List<(double, double)> points = new List<(double, double)>();
			// The flat path list is paired up again, and an unpaired last value is ignored.
			for (int i = 0; i + 1 < kdocTextPath.Path.Count; i += 2)
			{
				points.Add((kdocTextPath.Path[i], kdocTextPath.Path[i + 1]));
			}
			TextPathFrame textPathFrame = new TextPathFrame(kdocTextPath.Text, points);
			textPathFrame.Font = kdocTextPath.Font;
			textPathFrame.FontSize = kdocTextPath.FontSize;
			// An empty color list gives a one-element array holding zero.
			textPathFrame.Color = ((kdocTextPath.Color.Count > 0) ? kdocTextPath.Color.ToArray() : new double[1]);
			layoutObject = textPathFrame;
			break;
		}
		case KdocObjectKind.Partial:
			layoutObject = new PartialInstance(e.TemplateName ?? string.Empty, e.Arguments);
			break;
		case KdocObjectKind.Conditional:
		{
			// Content that is missing or fails to load is replaced by an empty text frame, so the
			// conditional frame always wraps an object. A missing Visible flag means visible.
			LayoutObject content = ((e.Content != null) ? ToLayoutObject(e.Content, resources, report, part, itemName, layout) : null) ?? new TextFrame(string.Empty, null);
			ConditionalFrame conditionalFrame = new ConditionalFrame(content)
			{
				Visible = (e.Visible ?? true)
			};
			string? layerName = e.LayerName;
			if (layerName != null && layerName.Length > 0)
			{
				// The layer is matched by its exact ordinal name among the document's layers,
				// which ToLayoutDocument has already created. A record with a layer name therefore
				// needs a non-null layout.
				foreach (PdfLayer layer in layout.Layers)
				{
					if (string.Equals(layer.Name, layerName, StringComparison.Ordinal))
					{
						conditionalFrame.Layer = layer;
						break;
					}
				}
			}
			layoutObject = conditionalFrame;
			break;
		}
		default:
		{
			KdocObjektart? kdocObjektart = KdocObjektarten.ZuObjekt(e);
			if (kdocObjektart != null)
			{
				// An extension kind that returns null drops the object. The extension is expected
				// to report the reason itself.
				LayoutObject? extensionObject = kdocObjektart.ZuLayout(e, new KdocZuLayout(resources, report, part, itemName, layout));
				if (extensionObject == null)
				{
					return null;
				}
				layoutObject = extensionObject;
			}
			else
			{
				// Without a stored format, the page number frame uses "{page}".
				layoutObject = new PageNumberFrame(e.Format ?? "{page}", e.Style);
			}
			break;
		}
		}

		// These shared properties are set after the type-specific build, so they override anything
		// the constructors chose.
		layoutObject.X = e.X;
		layoutObject.Y = e.Y;
		layoutObject.Sizing = e.Sizing;
		layoutObject.Rotation = e.Rotation;
		layoutObject.FlipH = e.FlipH;
		layoutObject.FlipV = e.FlipV;
		layoutObject.Opacity = e.Opacity;
		layoutObject.BlendMode = e.BlendMode;
		layoutObject.GroupResize = e.GroupResize;
		foreach (string layerName in e.LayerNames)
		{
			layoutObject.LayerNames.Add(layerName);
		}
		layoutObject.VisioInfo = ToVisio(e.VisioInfo);
		layoutObject.IdmlInfo = ToIdml(e.IdmlInfo);
		layoutObject.PptxInfo = ToPptx(e.PptxInfo);
		KdocShadow? dropShadow = e.DropShadow;
		if (dropShadow != null)
		{
			layoutObject.DropShadow = new TableShadow(dropShadow.OffsetX, dropShadow.OffsetY, dropShadow.Color, dropShadow.Opacity, dropShadow.Blur);
		}
		layoutObject.InnerShadow = e.InnerShadow;
		layoutObject.Glow = e.Glow;
		layoutObject.Bevel = e.Bevel;
		layoutObject.Satin = e.Satin;
		layoutObject.Feather = e.Feather;
		layoutObject.LinkUrl = e.LinkUrl;
		layoutObject.LinkTarget = e.LinkTarget;
		layoutObject.Anchor = e.Anchor;
		layoutObject.FrameName = e.Name;
		layoutObject.StyleName = e.StyleName;
		layoutObject.CharacterStyleName = e.CharacterStyleName;
		layoutObject.StructureRole = e.StructureRole;
		layoutObject.StructureAltText = e.AltText;
		layoutObject.StructureActualText = e.ActualText;
		ReadFlowOptions(e, layoutObject);
		layoutObject.OutlineTitle = e.OutlineTitle;
		layoutObject.OutlineLevel = e.OutlineLevel;
		layoutObject.CrossReferenceName = e.CrossReferenceName;
		layoutObject.Float = e.Float;
		// All saved footnotes, including one that was the object's single footnote, are restored
		// into FootnoteMarks.
		List<(int, string)>? footnotes = e.Footnotes;
		if (footnotes != null && footnotes.Count > 0)
		{
			List<FootnoteMark> footnoteMarks = new List<FootnoteMark>();
			footnoteMarks.AddRange(footnotes.Select(f => new FootnoteMark(f.Item1, f.Item2)));
			layoutObject.FootnoteMarks = footnoteMarks;
		}
		KdocTextWrap? textWrap = e.TextWrap;
		// A text wrap is copied only when present. Otherwise the object keeps the wrap its
		// constructor created.
		if (textWrap != null)
		{
			layoutObject.TextWrap.Mode = textWrap.Mode;
			layoutObject.TextWrap.Side = textWrap.Side;
			layoutObject.TextWrap.InsetLeft = textWrap.InsetLeft;
			layoutObject.TextWrap.InsetRight = textWrap.InsetRight;
			layoutObject.TextWrap.InsetTop = textWrap.InsetTop;
			layoutObject.TextWrap.InsetBottom = textWrap.InsetBottom;
		}
		KdocAnchor? anchorPlacement = e.AnchorPlacement;
		if (anchorPlacement != null)
		{
			layoutObject.AnchorPlacement = new AnchoredPlacement(anchorPlacement.HorizontalReference, anchorPlacement.HorizontalAlign, anchorPlacement.HorizontalOffset, anchorPlacement.HorizontalPercent, anchorPlacement.VerticalReference, anchorPlacement.VerticalAlign, anchorPlacement.VerticalOffset, anchorPlacement.VerticalPercent, anchorPlacement.Width, anchorPlacement.Height, anchorPlacement.BehindText, anchorPlacement.StackOrder, anchorPlacement.LargestSide);
		}
		IReadOnlyList<double>? wrapPolygon = e.WrapPolygon;
		// At least six numbers, meaning three points, are needed to restore a wrap polygon.
		// Shorter lists are ignored.
		if (wrapPolygon != null && wrapPolygon.Count >= 6)
		{
			List<(double, double)> polygon = new List<(double, double)>(wrapPolygon.Count / 2);
			for (int j = 0; j + 1 < wrapPolygon.Count; j += 2)
			{
				polygon.Add((wrapPolygon[j], wrapPolygon[j + 1]));
			}
			layoutObject.WrapPolygon = polygon;
		}
		List<KdocIndexMarker>? indexMarkers = e.IndexMarkers;
		if (indexMarkers != null && indexMarkers.Count > 0)
		{
			foreach (KdocIndexMarker marker in indexMarkers)
			{
				// Index markers with a blank term are skipped.
				if (!string.IsNullOrWhiteSpace(marker.Term))
				{
					layoutObject.IndexMarkers.Add(new IndexMarker(marker.Term, marker.SubTerm, marker.SortKey, marker.SubSortKey, marker.See, marker.SeeAlso));
				}
			}
		}
		KdocObjektart? registeredKind = KdocObjektarten.ZuObjekt(e);
		// The frame size is set from the record unless a registered extension kind says it sizes
		// the object itself.
		if (!((registeredKind != null) ? registeredKind.BestimmtGroesseSelbst(e) : false))
		{
			layoutObject.FrameSize = new Size(e.Width, e.Height);
		}
		return layoutObject;
	}

	/// <summary>
	/// Builds the table with its column widths and settings, then its rows, and only then the row
	/// and column lines, fills and merges, which refer to row indices that must already exist.
	/// </summary>
	private static TableFrame ToTableFrame(KdocTable e, Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report, string part, string? itemName, LayoutDocument? layout)
	{
		TableFrame tableFrame = new TableFrame((e.Columns.Count > 0) ? e.Columns : new List<double> { 1.0 })
		{
			BorderWidth = e.BorderWidth,
			BorderColor = e.BorderColor,
			Hyphenation = new HyphenationSetting(e.HyphenationEnabled, e.HyphenationLanguage),
			HasHeader = e.HasHeader,
			HasHeaderColumn = e.HasHeaderColumn,
			HeaderBackground = e.HeaderBackground,
			RepeatHeader = e.RepeatHeader,
			BorderSpacing = e.BorderSpacing,
			HeaderColumnBackground = e.HeaderColumnBackground,
			OuterTop = ToLineStyle(e.OuterTop),
			OuterRight = ToLineStyle(e.OuterRight),
			OuterBottom = ToLineStyle(e.OuterBottom),
			OuterLeft = ToLineStyle(e.OuterLeft),
			InnerHorizontal = ToLineStyle(e.InnerHorizontal),
			InnerVertical = ToLineStyle(e.InnerVertical)
		};
		foreach (KdocColumnHyphenation columnHyphenation in e.ColumnHyphenation)
		{
			// Negative column indices in the hyphenation list are skipped.
			if (columnHyphenation.Column >= 0)
			{
				tableFrame.SetColumnHyphenation(columnHyphenation.Column, new HyphenationSetting(columnHyphenation.Enabled, columnHyphenation.Language));
			}
		}

		// -1 is the stored marker for "not set". Any value of 0 or more is applied, so a stored 0
		// also resets the count.
		if (e.HeaderRows >= 0)
		{
			tableFrame.HeaderRowCount = e.HeaderRows;
		}
		if (e.HeaderColumns >= 0)
		{
			tableFrame.HeaderColumnCount = e.HeaderColumns;
		}

		foreach (List<KdocTableCell> row in e.Rows)
		{
			// Each row gets exactly one cell per column. A row with 2 cells in a 3-column table
			// gets a default third cell, and cells beyond the column count are dropped.
			TableCell[] cells = new TableCell[tableFrame.ColumnWidths.Count];
			for (int i = 0; i < cells.Length; i++)
			{
				KdocTableCell kdocTableCell = ((i < row.Count) ? row[i] : new KdocTableCell());
				List<LayoutObject> cellObjects = new List<LayoutObject>();
				foreach (KdocObject kdocObject in kdocTableCell.Objects)
				{
					LayoutObject? layoutObject = ToLayoutObject(kdocObject, resources, report, part, itemName, layout);
					if (layoutObject != null)
					{
						cellObjects.Add(layoutObject);
					}
				}
				TableCell tableCell = new TableCell(cellObjects.ToArray())
				{
					Hyphenation = new HyphenationSetting(kdocTableCell.HyphenationEnabled, kdocTableCell.HyphenationLanguage),
					Background = kdocTableCell.Background,
					BackgroundGradient = ToGradient(kdocTableCell.BackgroundGradient),
					Padding = kdocTableCell.Padding,
					Spacing = kdocTableCell.Spacing,
					VerticalAlignment = kdocTableCell.VerticalAlignment,
					BorderTop = ToLineStyle(kdocTableCell.BorderTop),
					BorderRight = ToLineStyle(kdocTableCell.BorderRight),
					BorderBottom = ToLineStyle(kdocTableCell.BorderBottom),
					BorderLeft = ToLineStyle(kdocTableCell.BorderLeft)
				};
				// A background image is loaded only when a source is named. A missing resource is
				// reported by LoadResource, and the cell keeps no image.
				if (!string.IsNullOrEmpty(kdocTableCell.BackgroundImageSource))
				{
					ReadOnlyMemory<byte>? imageData = LoadResource(kdocTableCell.BackgroundImageSource, "Zellenhintergrund-Bild", resources, report, part, itemName);
					if (imageData.HasValue)
					{
						ReadOnlyMemory<byte> imageBytes = imageData.GetValueOrDefault();
						tableCell.BackgroundImage = imageBytes;
						tableCell.BackgroundImageFit = kdocTableCell.BackgroundImageFit;
						tableCell.BackgroundImageSource = kdocTableCell.BackgroundImageSource;
					}
				}
				cells[i] = tableCell;
			}
			tableFrame.AddRow(cells);
		}

		foreach (KdocEdgeLine rowBottomLine in e.RowBottomLines)
		{
			tableFrame.SetRowBottomLine(rowBottomLine.Index, ToLineStyle(rowBottomLine.Line));
		}
		foreach (KdocEdgeLine columnRightLine in e.ColumnRightLines)
		{
			tableFrame.SetColumnRightLine(columnRightLine.Index, ToLineStyle(columnRightLine.Line));
		}
		foreach (KdocAreaFill rowBackground in e.RowBackgrounds)
		{
			tableFrame.SetRowBackground(rowBackground.Index, ToAreaFill(rowBackground));
		}
		foreach (KdocAreaFill columnBackground in e.ColumnBackgrounds)
		{
			tableFrame.SetColumnBackground(columnBackground.Index, ToAreaFill(columnBackground));
		}
		foreach (KdocMerge merge in e.Merges)
		{
			tableFrame.MergeCells(merge.Row1, merge.Col1, merge.Row2, merge.Col2);
		}
		return tableFrame;
	}

	/// <summary>
	/// The inverse of ToKdocLine. A null record means no line. A bad color space throws from the
	/// spot color helpers.
	/// </summary>
	private static TableLineStyle? ToLineStyle(KdocLine? line)
	{
		if (line != null)
		{
			return new TableLineStyle(line.Width, line.Color, line.Dash)
			{
				ColorSpace = ToColorSpace(line.ColorSpace),
				Tints = line.Tints
			};
		}
		return null;
	}

	/// <summary>
	/// A null record gives PageBleed.None. A present one is built from four sides in points.
	/// </summary>
	private static PageBleed ToPageBleed(KdocBleed? bleed)
	{
		if (bleed != null)
		{
			return PageBleed.Sides(bleed.Top, bleed.Right, bleed.Bottom, bleed.Left, LengthUnit.Points);
		}
		return PageBleed.None;
	}

	/// <summary>
	/// Copies the series details that differ by chart type. Point colors and explosions go into a
	/// SortedDictionary, so the record lists them in ascending point index.
	/// </summary>
	private static void WriteSeriesExtras(ChartSeries series, KdocChartSeries target)
	{
		target.Kind = series.Kind;
		target.Secondary = series.Secondary;
		target.XValues = ((series.XValues == null) ? null : series.XValues.ToList());
		target.BubbleSizes = ((series.BubbleSizes == null) ? null : series.BubbleSizes.ToList());
		target.Marker = series.Marker;
		target.Smooth = series.Smooth;
		target.NoLine = series.NoLine;
		target.LineWidth = series.LineWidth;
		target.OutlineColor = ((series.OutlineColor == null) ? null : series.OutlineColor.ToList());
		target.PointColors = ((series.PointColors == null) ? null : new SortedDictionary<int, IReadOnlyList<double>>(series.PointColors.ToDictionary((KeyValuePair<int, IReadOnlyList<double>> kv) => kv.Key, (KeyValuePair<int, IReadOnlyList<double>> kv) => kv.Value)));
		target.Explosion = series.Explosion;
		target.PointExplosions = ((series.PointExplosions == null) ? null : new SortedDictionary<int, double>(series.PointExplosions.ToDictionary((KeyValuePair<int, double> kv) => kv.Key, (KeyValuePair<int, double> kv) => kv.Value)));
		target.DataLabels = series.DataLabels;
		target.Trendline = series.Trendline;
		target.ErrorBars = series.ErrorBars;
	}

	/// <summary>
	/// An empty color list gives a series without its own color, so the chart's default applies.
	/// </summary>
	private static ChartSeries ToChartSeries(KdocChartSeries series)
	{
		return new ChartSeries(series.Name, series.Values.ToArray(), (series.Color.Count <= 0) ? null : series.Color.ToArray())
		{
			Kind = series.Kind,
			Secondary = series.Secondary,
			XValues = series.XValues,
			BubbleSizes = series.BubbleSizes,
			Marker = series.Marker,
			Smooth = series.Smooth,
			NoLine = series.NoLine,
			LineWidth = series.LineWidth,
			OutlineColor = series.OutlineColor,
			PointColors = series.PointColors,
			Explosion = series.Explosion,
			PointExplosions = series.PointExplosions,
			DataLabels = series.DataLabels,
			Trendline = series.Trendline,
			ErrorBars = series.ErrorBars
		};
	}

	/// <summary>
	/// Break, line-count and line-spacing options exist only on text frames. Other objects carry
	/// only the two keep flags.
	/// </summary>
	private static void WriteFlowOptions(LayoutObject source, KdocObject target)
	{
		target.KeepTogether = source.KeepTogether;
		target.KeepWithNext = source.KeepWithNext;
		if (source is TextFrame textFrame)
		{
			target.BreakBefore = textFrame.BreakBefore;
			target.BreakAfter = textFrame.BreakAfter;
			target.MinLinesTogether = textFrame.MinLinesTogether;
			target.LineSpacing = textFrame.LineSpacing;
		}
	}

	/// <summary>
	/// The inverse of WriteFlowOptions. A stored text option is set only when the built object is a
	/// TextFrame.
	/// </summary>
	private static void ReadFlowOptions(KdocObject source, LayoutObject target)
	{
		target.KeepTogether = source.KeepTogether;
		target.KeepWithNext = source.KeepWithNext;
		if (target is TextFrame textFrame)
		{
			textFrame.BreakBefore = source.BreakBefore;
			textFrame.BreakAfter = source.BreakAfter;
			textFrame.MinLinesTogether = source.MinLinesTogether;
			textFrame.LineSpacing = source.LineSpacing;
		}
	}

	/// <summary>
	/// Empty IDML data is not written. The applied conditions are copied into the record's own
	/// list.
	/// </summary>
	private static KdocIdmlObjectInfo? ToKdocIdml(IdmlObjectInfo? info)
	{
		if (info == null || info.IsEmpty)
		{
			return null;
		}

		KdocIdmlObjectInfo kdocIdmlObjectInfo = new KdocIdmlObjectInfo
		{
			Self = info.Self,
			StoryId = info.StoryId,
			PreviousTextFrame = info.PreviousTextFrame,
			NextTextFrame = info.NextTextFrame,
			ParagraphStyle = info.ParagraphStyle,
			TextColumnCount = info.TextColumnCount,
			ObjectStyle = info.ObjectStyle,
			TextWrapModeName = info.TextWrapModeName,
			TextWrapSideName = info.TextWrapSideName,
			LinkUri = info.LinkUri
		};
		kdocIdmlObjectInfo.AppliedConditions.AddRange(info.AppliedConditions);
		return kdocIdmlObjectInfo;
	}

	/// <summary>
	/// The data is rebuilt and then discarded if it turns out empty, so an empty record never gives
	/// a non-null info object.
	/// </summary>
	private static IdmlObjectInfo? ToIdml(KdocIdmlObjectInfo? info)
	{
		if (info == null)
		{
			return null;
		}

		IdmlObjectInfo idmlObjectInfo = new IdmlObjectInfo
		{
			Self = info.Self,
			StoryId = info.StoryId,
			PreviousTextFrame = info.PreviousTextFrame,
			NextTextFrame = info.NextTextFrame,
			ParagraphStyle = info.ParagraphStyle,
			TextColumnCount = info.TextColumnCount,
			ObjectStyle = info.ObjectStyle,
			TextWrapModeName = info.TextWrapModeName,
			TextWrapSideName = info.TextWrapSideName,
			LinkUri = info.LinkUri
		};
		idmlObjectInfo.AppliedConditions.AddRange(info.AppliedConditions);
		if (!idmlObjectInfo.IsEmpty)
		{
			return idmlObjectInfo;
		}

		return null;
	}

	/// <summary>
	/// Page-level IDML data is written only when it has content.
	/// </summary>
	private static KdocIdmlPageInfo? ToKdocIdml(IdmlPageInfo? info)
	{
		if (info != null && !info.IsEmpty)
		{
			return new KdocIdmlPageInfo
			{
				Self = info.Self,
				SpreadId = info.SpreadId,
				Name = info.Name,
				AppliedMaster = info.AppliedMaster
			};
		}

		return null;
	}

	private static IdmlPageInfo? ToIdml(KdocIdmlPageInfo? info)
	{
		if (info == null)
		{
			return null;
		}

		IdmlPageInfo idmlPageInfo = new IdmlPageInfo
		{
			Self = info.Self,
			SpreadId = info.SpreadId,
			Name = info.Name,
			AppliedMaster = info.AppliedMaster
		};
		if (!idmlPageInfo.IsEmpty)
		{
			return idmlPageInfo;
		}

		return null;
	}

	/// <summary>
	/// Copies the link, anchor, language, highlight, cross-reference and color-scheme fields from a
	/// styled run into its record. The with-expression returns a copy, and the input record stays
	/// unchanged.
	/// </summary>
	private static KdocRun WithRunExtras(KdocRun run, StyledRun source)
	{
		return run with
		{
			LinkUrl = source.LinkUrl,
			LinkTarget = source.LinkTarget,
			Anchor = source.Anchor,
			Language = source.Language,
			HighlightColor = source.HighlightColor,
			CrossReferenceName = source.CrossReferenceName,
			ColorSchemeRef = source.ColorSchemeRef
		};
	}

	/// <summary>
	/// The same seven fields copied back from a record onto a loaded run, again as a copy.
	/// </summary>
	private static StyledRun WithRunExtras(StyledRun run, KdocRun source)
	{
		StyledRun result = run with
		{
			LinkUrl = source.LinkUrl,
			LinkTarget = source.LinkTarget,
			Anchor = source.Anchor,
			Language = source.Language,
			HighlightColor = source.HighlightColor,
			CrossReferenceName = source.CrossReferenceName,
			ColorSchemeRef = source.ColorSchemeRef
		};
		return result;
	}

	/// <summary>
	/// The single footnote comes first, then the list. Number 1 alone gives [(1, text)]. An object
	/// with neither gives null, so the record omits the field.
	/// </summary>
	private static List<(int Number, string Text)>? ToFootnotes(LayoutObject layoutObject)
	{
		List<(int, string)> footnotes = new List<(int, string)>();
		FootnoteMark? footnote = layoutObject.Footnote;
		if (footnote.HasValue)
		{
			FootnoteMark mark = footnote.GetValueOrDefault();
			footnotes.Add((mark.Number, mark.Text));
		}

		IReadOnlyList<FootnoteMark>? footnoteMarks = layoutObject.FootnoteMarks;
		if (footnoteMarks != null)
		{
			footnotes.AddRange(footnoteMarks.Select((FootnoteMark f) => (f.Number, f.Text)));
		}

		if (footnotes.Count <= 0)
		{
			return null;
		}

		return footnotes;
	}

	/// <summary>
	/// Empty slide data is not written. Comments are copied as author and text pairs.
	/// </summary>
	private static KdocPptxSlideInfo? ToKdocPptx(PptxSlideInfo? info)
	{
		if (info == null || info.IsEmpty)
		{
			return null;
		}

		KdocPptxSlideInfo kdocPptxSlideInfo = new KdocPptxSlideInfo
		{
			Notes = info.Notes,
			Hidden = info.Hidden,
			TransitionXml = info.TransitionXml,
			TimingXml = info.TimingXml,
			BackgroundFillHex = info.BackgroundFillHex,
			LayoutIndex = info.LayoutIndex
		};
		foreach (PptxSlideComment comment in info.Comments)
		{
			kdocPptxSlideInfo.Comments.Add(new KdocPptxComment(comment.Author, comment.Text));
		}
		return kdocPptxSlideInfo;
	}

	/// <summary>
	/// A negative layout index is clamped to 0 on load. Slide data that ends up empty gives null.
	/// </summary>
	private static PptxSlideInfo? ToPptx(KdocPptxSlideInfo? info)
	{
		if (info == null)
		{
			return null;
		}

		PptxSlideInfo pptxSlideInfo = new PptxSlideInfo
		{
			Notes = info.Notes,
			Hidden = info.Hidden,
			TransitionXml = info.TransitionXml,
			TimingXml = info.TimingXml,
			BackgroundFillHex = info.BackgroundFillHex,
			LayoutIndex = Math.Max(0, info.LayoutIndex)
		};
		foreach (KdocPptxComment comment in info.Comments)
		{
			pptxSlideInfo.Comments.Add(new PptxSlideComment(comment.Author, comment.Text));
		}
		if (!pptxSlideInfo.IsEmpty)
		{
			return pptxSlideInfo;
		}

		return null;
	}

	/// <summary>
	/// The ten theme colors and the major and minor Latin fonts are copied in fixed order into the
	/// record.
	/// </summary>
	private static KdocPptxTheme? ToKdocPptx(PptxThemeInfo? theme)
	{
		if (theme == null)
		{
			return null;
		}

		PptxThemeColorsInfo colors = theme.Colors;
		return new KdocPptxTheme(new KdocPptxThemeColors(colors.Dark1, colors.Light1, colors.Dark2, colors.Light2, colors.Accent1, colors.Accent2, colors.Accent3, colors.Accent4, colors.Accent5, colors.Accent6), theme.MajorLatin, theme.MinorLatin);
	}

	/// <summary>
	/// Shape data without a placeholder type is not written, and the loader applies the same rule.
	/// </summary>
	private static KdocPptxShapeInfo? ToKdocPptx(PptxShapeInfo? info)
	{
		if (info == null || info.PlaceholderType.Length == 0)
		{
			return null;
		}

		return new KdocPptxShapeInfo(info.PlaceholderType, info.PlaceholderIndex, info.InheritsFrame);
	}

	private static PptxShapeInfo? ToPptx(KdocPptxShapeInfo? info)
	{
		if (info == null || info.PlaceholderType.Length == 0)
		{
			return null;
		}

		return new PptxShapeInfo(info.PlaceholderType, info.PlaceholderIndex, info.InheritsFrame);
	}

	private static PptxThemeInfo? ToPptx(KdocPptxTheme? theme)
	{
		if (theme == null)
		{
			return null;
		}

		KdocPptxThemeColors colors = theme.Colors;
		return new PptxThemeInfo(new PptxThemeColorsInfo(colors.Dark1, colors.Light1, colors.Dark2, colors.Light2, colors.Accent1, colors.Accent2, colors.Accent3, colors.Accent4, colors.Accent5, colors.Accent6), theme.MajorLatin, theme.MinorLatin);
	}

	/// <summary>
	/// Empty Visio shape data is not written. The four lists are copied into the record's own
	/// lists.
	/// </summary>
	private static KdocVisioInfo? ToKdocVisio(VisioShapeInfo? info)
	{
		if (info == null || info.IsEmpty)
		{
			return null;
		}

		KdocVisioInfo kdocVisioInfo = new KdocVisioInfo
		{
			ShapeId = info.ShapeId,
			GeometryIndex = info.GeometryIndex,
			MasterId = info.MasterId,
			MasterName = info.MasterName,
			Connector = info.Connector,
			Theme = info.Theme,
			Reflection = info.Reflection,
			Extrusion = info.Extrusion
		};
		kdocVisioInfo.ShapeData.AddRange(info.ShapeData);
		kdocVisioInfo.Hyperlinks.AddRange(info.Hyperlinks);
		kdocVisioInfo.ConnectionPoints.AddRange(info.ConnectionPoints);
		kdocVisioInfo.Fields.AddRange(info.Fields);
		return kdocVisioInfo;
	}

	/// <summary>
	/// The lists are copied item by item. Data that ends up empty gives null.
	/// </summary>
	private static VisioShapeInfo? ToVisio(KdocVisioInfo? info)
	{
		if (info == null)
		{
			return null;
		}

		VisioShapeInfo visioShapeInfo = new VisioShapeInfo
		{
			ShapeId = info.ShapeId,
			GeometryIndex = info.GeometryIndex,
			MasterId = info.MasterId,
			MasterName = info.MasterName,
			Connector = info.Connector,
			Theme = info.Theme,
			Reflection = info.Reflection,
			Extrusion = info.Extrusion
		};
		foreach (VisioShapeDatum shapeDatum in info.ShapeData)
		{
			visioShapeInfo.ShapeData.Add(shapeDatum);
		}
		foreach (VisioHyperlink hyperlink in info.Hyperlinks)
		{
			visioShapeInfo.Hyperlinks.Add(hyperlink);
		}
		foreach (VisioConnectionPoint connectionPoint in info.ConnectionPoints)
		{
			visioShapeInfo.ConnectionPoints.Add(connectionPoint);
		}
		foreach (VisioTextField field in info.Fields)
		{
			visioShapeInfo.Fields.Add(field);
		}
		if (!visioShapeInfo.IsEmpty)
		{
			return visioShapeInfo;
		}

		return null;
	}

	private static KdocVisioPageInfo? ToKdocVisio(VisioPageInfo? info)
	{
		if (info == null || info.IsEmpty)
		{
			return null;
		}

		KdocVisioPageInfo kdocVisioPageInfo = new KdocVisioPageInfo();
		kdocVisioPageInfo.Layers.AddRange(info.Layers);
		return kdocVisioPageInfo;
	}

	/// <summary>
	/// A page record without layers gives null, matching the save side, which writes nothing for
	/// empty page data.
	/// </summary>
	private static VisioPageInfo? ToVisio(KdocVisioPageInfo? info)
	{
		if (info == null || info.Layers.Count == 0)
		{
			return null;
		}

		VisioPageInfo visioPageInfo = new VisioPageInfo();
		foreach (VisioLayerInfo layer in info.Layers)
		{
			visioPageInfo.Layers.Add(layer);
		}
		return visioPageInfo;
	}
}
