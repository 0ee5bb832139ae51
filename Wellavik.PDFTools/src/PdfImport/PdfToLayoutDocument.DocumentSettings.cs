/*
 * Reads document-wide settings out of a parsed PDF into a LayoutDocument: Info metadata, page
 * labels, page mode and layout, tagging language, field calculation order and the open action,
 * plus helpers for font style, paragraph matching and image resource numbers used during page
 * import. Every lookup goes through the ObjectResolver so indirect references are followed, and a
 * missing or wrongly typed entry just leaves that setting alone. ImportDocumentSettings runs its
 * steps in a fixed order, each wrapped by TryImport, so a recoverable exception in one step keeps
 * what earlier steps set and lets later steps still run.
 */
using System.IO.Compression;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.PdfImport;

public static partial class PdfToLayoutDocument
{
	/// <summary>
	/// Looks the resource name up in the page's effective Font resources, then ORs name hints with
	/// descriptor data, so any source can only switch a style on. In the descriptor Flags, 0x40 is
	/// the Italic bit and 0x40000 the ForceBold bit, and a FontWeight of 600 or more also counts as
	/// bold. For example, BaseFont "Arial-BoldMT" with Flags 0x40 gives (true, true).
	/// </summary>
	private static (bool Bold, bool Italic) ResolveFontStyle(ObjectResolver resolver, PdfDictionary page, string resource)
	{
		PdfObject obj;
		PdfDictionary effectiveResources = PageEditing.EffectiveResources(resolver, page);
		if (!(resolver.Resolve((effectiveResources != null && effectiveResources.TryGetValue("Font", out obj)) ? obj : null) is PdfDictionary fonts) || !(resolver.Resolve(fonts.TryGetValue(resource, out obj) ? obj : null) is PdfDictionary fontDict))
		{
			return (Bold: false, Italic: false);
		}
		// A missing BaseFont becomes an empty string, so both name checks come out false and only
		// the descriptor can set a style.
		string baseFont = (resolver.Resolve(fontDict.TryGetValue("BaseFont", out obj) ? obj : null) as PdfName)?.Value ?? "";
		bool bold = NameSuggestsBold(baseFont);
		bool italic = NameSuggestsItalic(baseFont);
		PdfDictionary descriptor = ResolveDescriptor(resolver, fontDict);
		if (descriptor != null)
		{
			if (resolver.Resolve(descriptor.TryGetValue("Flags", out obj) ? obj : null) is PdfInteger flags)
			{
				italic |= (flags.Value & 0x40) != 0;
				bold |= (flags.Value & 0x40000) != 0;
			}
			if (resolver.Resolve(descriptor.TryGetValue("FontWeight", out obj) ? obj : null) is PdfInteger weight)
			{
				bold |= weight.Value >= 600;
			}
		}
		return (Bold: bold, Italic: italic);
	}

	/// <summary>
	/// Simple fonts carry FontDescriptor directly, while composite fonts keep it on their first
	/// descendant font. Returns null when neither path yields a dictionary.
	/// </summary>
	private static PdfDictionary ResolveDescriptor(ObjectResolver resolver, PdfDictionary fontDict)
	{
		PdfObject obj;
		if (resolver.Resolve(fontDict.TryGetValue("FontDescriptor", out obj) ? obj : null) is PdfDictionary result)
		{
			return result;
		}
		if (resolver.Resolve(fontDict.TryGetValue("DescendantFonts", out obj) ? obj : null) is PdfArray descendantFonts && descendantFonts.Count > 0 && resolver.Resolve(descendantFonts[0]) is PdfDictionary descendantFont && resolver.Resolve(descendantFont.TryGetValue("FontDescriptor", out obj) ? obj : null) is PdfDictionary descendantDescriptor)
		{
			return descendantDescriptor;
		}
		return null;
	}

	/// <summary>
	/// Plain case-insensitive substring tests, so "SemiBold" and "ExtraBlack" also count as bold.
	/// </summary>
	private static bool NameSuggestsBold(string name)
	{
		return name.Contains("Bold", StringComparison.OrdinalIgnoreCase) || name.Contains("Black", StringComparison.OrdinalIgnoreCase) || name.Contains("Heavy", StringComparison.OrdinalIgnoreCase);
	}

	private static bool NameSuggestsItalic(string name)
	{
		return name.Contains("Italic", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
	}

	private static StandardFont StandardFontFor(bool bold, bool italic)
	{
		if (bold && italic)
		{
			return StandardFont.HelveticaBoldOblique;
		}
		if (bold)
		{
			return StandardFont.HelveticaBold;
		}
		if (italic)
		{
			return StandardFont.HelveticaOblique;
		}
		return StandardFont.Helvetica;
	}

	/// <summary>
	/// Picks the open paragraph with the smallest MatchDistance. The strict less-than keeps the
	/// earlier paragraph on ties and skips NaN distances; an empty list or all-infinite distances
	/// give null.
	/// </summary>
	private static Paragraph FindParagraph(List<Paragraph> open, TextRun run)
	{
		Paragraph result = null;
		double bestDistance = double.PositiveInfinity;
		foreach (Paragraph paragraph in open)
		{
			double distance = paragraph.MatchDistance(run);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				result = paragraph;
			}
		}
		if (!double.IsFinite(bestDistance))
		{
			return null;
		}
		return result;
	}

	/// <summary>
	/// Only entries stored as indirect references are recorded, keyed by resource name with the
	/// object number alone; XObjects written inline in the dictionary are left out.
	/// </summary>
	private static Dictionary<string, int> MapImageResourcesToObjectNumbers(ObjectResolver resolver, PdfDictionary page)
	{
		Dictionary<string, int> objectNumbers = new Dictionary<string, int>(StringComparer.Ordinal);
		PdfDictionary effectiveResources = PageEditing.EffectiveResources(resolver, page);
		PdfObject obj;
		if (!(resolver.Resolve((effectiveResources != null && effectiveResources.TryGetValue("XObject", out obj)) ? obj : null) is PdfDictionary xObjects))
		{
			return objectNumbers;
		}
		foreach (KeyValuePair<string, PdfObject> entry in xObjects.Entries)
		{
			var (key, value) = entry;
			if (value is PdfReference pdfReference)
			{
				objectNumbers[key] = pdfReference.Id.Number;
			}
		}
		return objectNumbers;
	}

	private static bool IsRecoverable(Exception exception)
	{
		// The type tests also match subclasses, so for example ArgumentNullException counts as
		// recoverable; any other exception escapes TryImport.
		if (!(exception is InvalidDataException) && !(exception is NotSupportedException) && !(exception is ArgumentException) && !(exception is OverflowException))
		{
			return exception is InvalidOperationException;
		}
		return true;
	}

	private static void ImportDocumentSettings(LayoutDocument document, PdfDocument source, ReadOnlyMemory<byte> pdf, int pageCount)
	{
		// Each step is isolated, so a malformed PageLabels tree does not stop the viewer
		// preferences or the outline from being imported.
		TryImport(delegate
		{
			ImportInfo(document, source);
		});
		TryImport(delegate
		{
			ImportPageLabels(document, source, pageCount);
		});
		TryImport(delegate
		{
			ImportPageModeAndLayout(document, source);
		});
		TryImport(delegate
		{
			ImportViewerPreferences(document, source);
		});
		TryImport(delegate
		{
			ImportOutline(document, pdf, pageCount);
		});
	}

	private static void TryImport(Action step)
	{
		try
		{
			step();
		}
		catch (Exception value) when (IsRecoverable(value))
		{
		}
	}

	/// <summary>
	/// Runs only when the trailer's Info entry resolves to a dictionary. Text fields are assigned
	/// even when InfoText returns null, but Modified is set only when ModDate parses as a PDF date.
	/// </summary>
	private static void ImportInfo(LayoutDocument document, PdfDocument source)
	{
		ObjectResolver resolver = source.Resolver;
		if (!(resolver.Resolve(source.Trailer["Info"]) is PdfDictionary info))
		{
			return;
		}
		document.Title = InfoText(resolver, info, "Title");
		document.Author = InfoText(resolver, info, "Author");
		document.Subject = InfoText(resolver, info, "Subject");
		document.Creator = InfoText(resolver, info, "Creator");
		document.Keywords = InfoText(resolver, info, "Keywords");
		string modDate = InfoText(resolver, info, "ModDate");
		if (modDate != null && PdfDate.TryParse(modDate) is DateTimeOffset value)
		{
			document.Modified = value;
		}
		// Accepts either the names True/False or a boolean; any other value, such as the name
		// Unknown, maps to null.
		bool? trapped = resolver.Resolve(info["Trapped"]) switch
		{
			PdfName { Value: "True" } => true,
			PdfName { Value: "False" } => false,
			PdfBoolean pdfBoolean => pdfBoolean.Value,
			_ => null,
		};
		document.Trapped = trapped;
	}

	/// <summary>
	/// Returns null both for a missing or non-string entry and for text that decodes to an empty
	/// string.
	/// </summary>
	private static string InfoText(ObjectResolver resolver, PdfDictionary info, string key)
	{
		if (!(resolver.Resolve(info[key]) is PdfString pdfString))
		{
			return null;
		}
		string text = PdfText.DecodeString(pdfString.Bytes);
		if (text != null && text.Length > 0)
		{
			return text;
		}
		return null;
	}

	/// <summary>
	/// The document counts as tagged when a StructTreeRoot dictionary exists or MarkInfo has Marked
	/// set to true, and tagging is enabled only with a non-empty Lang. Default roles are given only
	/// to objects already on document.Pages, so pages added later are not touched.
	/// </summary>
	private static void ImportTaggingLanguage(LayoutDocument document, PdfDocument source)
	{
		ObjectResolver resolver = source.Resolver;
		PdfDictionary catalog = source.Catalog;
		PdfDictionary markInfo;
		bool tagged;
		if (!(resolver.Resolve(catalog["StructTreeRoot"]) is PdfDictionary))
		{
			markInfo = resolver.Resolve(catalog["MarkInfo"]) as PdfDictionary;
			if (markInfo != null)
			{
				PdfBoolean marked = resolver.Resolve(markInfo["Marked"]) as PdfBoolean;
				tagged = marked != null && marked.Value;
			}
			else
			{
				tagged = false;
			}
		}
		else
		{
			tagged = true;
		}
		if (!tagged)
		{
			return;
		}
		if (!(resolver.Resolve(catalog["Lang"]) is PdfString pdfString))
		{
			return;
		}
		string language = PdfText.DecodeString(pdfString.Bytes).Trim();
		if (language == null || language.Length <= 0)
		{
			return;
		}
		document.EnableTagging(language);
		foreach (LayoutPage page in document.Pages)
		{
			foreach (LayoutObject layoutObject in page.Objects)
			{
				// Objects that already have a role keep it; text frames get P, tables Table,
				// images Figure, and any other object stays without a role.
				StructureTag? structureRole = layoutObject.StructureRole;
				if (!structureRole.HasValue)
				{
					StructureTag? defaultRole;
					if (!(layoutObject is TextFrame))
					{
						if (layoutObject is TableFrame)
						{
							defaultRole = StructureTag.Table;
						}
						else if (layoutObject is ImageFrame)
						{
							defaultRole = StructureTag.Figure;
						}
						else
						{
							defaultRole = null;
						}
					}
					else
					{
						defaultRole = StructureTag.P;
					}
					layoutObject.StructureRole = defaultRole;
				}
			}
		}
	}

	/// <summary>
	/// Reads the AcroForm CO array and appends each field's full name in array order. Entries that
	/// do not resolve to a dictionary, or have no name, are skipped.
	/// </summary>
	private static void ImportCalculationOrder(LayoutDocument document, PdfDocument source)
	{
		ObjectResolver resolver = source.Resolver;
		PdfDictionary acroForm;
		PdfArray calculationOrder;
		if (!((acroForm = resolver.Resolve(source.Catalog["AcroForm"]) as PdfDictionary) != null) || !((calculationOrder = resolver.Resolve(acroForm["CO"]) as PdfArray) != null))
		{
			return;
		}
		foreach (PdfObject item in calculationOrder)
		{
			if (!(resolver.Resolve(item) is PdfDictionary field))
			{
				continue;
			}
			string fieldName = FullyQualifiedFieldName(resolver, field);
			if (fieldName != null && fieldName.Length > 0)
			{
				document.FieldCalculationOrder.Add(fieldName);
			}
		}
	}

	/// <summary>
	/// Walks up the Parent chain gathering each T, then reverses so the root name comes first. A
	/// widget named "city" under a parent "address" gives "address.city". Nodes without T add
	/// nothing, and the 32-step limit ends a Parent chain that loops.
	/// </summary>
	private static string FullyQualifiedFieldName(ObjectResolver resolver, PdfDictionary node)
	{
		List<string> nameParts = new List<string>();
		PdfDictionary current = node;
		int depth = 0;
		while (current != null && depth++ < 32)
		{
			if (resolver.Resolve(current["T"]) is PdfString pdfString)
			{
				nameParts.Add(PdfText.DecodeString(pdfString.Bytes));
			}
			current = resolver.Resolve(current["Parent"]) as PdfDictionary;
		}
		if (nameParts.Count == 0)
		{
			return null;
		}
		nameParts.Reverse();
		return string.Join('.', nameParts);
	}

	/// <summary>
	/// Page labels are imported only if the number tree has a range starting at page 0. The
	/// SortedDictionary yields ranges in ascending start order, and starts at or beyond pageCount
	/// are dropped.
	/// </summary>
	private static void ImportPageLabels(LayoutDocument document, PdfDocument source, int pageCount)
	{
		ObjectResolver resolver = source.Resolver;
		if (!(resolver.Resolve(source.Catalog["PageLabels"]) is PdfDictionary root))
		{
			return;
		}
		SortedDictionary<int, PdfDictionary> ranges = new SortedDictionary<int, PdfDictionary>();
		CollectNumberTree(resolver, root, ranges, 0, new HashSet<PdfDictionary>());
		if (ranges.Count == 0 || !ranges.ContainsKey(0))
		{
			return;
		}
		foreach (var (startPage, labelEntry) in ranges)
		{
			if (startPage < 0 || startPage >= pageCount)
			{
				continue;
			}
			// A missing or unknown S gives PageLabelStyle.None, so the label is just the prefix.
			PageLabelStyle style = (((resolver.Resolve(labelEntry["S"]) is PdfName styleName) ? styleName.Value : null) switch
			{
				"D" => PageLabelStyle.Decimal, 
				"R" => PageLabelStyle.UppercaseRoman, 
				"r" => PageLabelStyle.LowercaseRoman, 
				"A" => PageLabelStyle.UppercaseLetters, 
				"a" => PageLabelStyle.LowercaseLetters, 
				_ => PageLabelStyle.None, 
			});
			PdfString prefixString = resolver.Resolve(labelEntry["P"]) as PdfString;
			string prefix = ((prefixString != null) ? PdfText.DecodeString(prefixString.Bytes) : null);
			// St must lie from 1 to int.MaxValue; otherwise numbering starts at 1.
			int startAt = ((resolver.Resolve(labelEntry["St"]) is PdfInteger startValue && startValue.Value >= 1 && startValue.Value <= 2147483647L) ? ((int)startValue.Value) : 1);
			document.AddPageLabelRange(startPage, style, string.IsNullOrEmpty(prefix) ? null : prefix, startAt);
		}
	}

	/// <summary>
	/// Stops on depth over 32, on a node already visited (which breaks Kids cycles) or once more
	/// than 100000 entries are collected. Nums is read as key/value pairs, so a trailing odd
	/// element is ignored and keys must be non-negative and fit in an int. TryAdd keeps the first
	/// value found for a duplicate key.
	/// </summary>
	private static void CollectNumberTree(ObjectResolver resolver, PdfDictionary node, SortedDictionary<int, PdfDictionary> entries, int depth, HashSet<PdfDictionary> visited)
	{
		if (depth > 32 || !visited.Add(node) || entries.Count > 100000)
		{
			return;
		}
		if (resolver.Resolve(node["Nums"]) is PdfArray nums)
		{
			for (int i = 0; i + 1 < nums.Count; i += 2)
			{
				if (resolver.Resolve(nums[i]) is PdfInteger key && key.Value >= 0 && key.Value <= 2147483647L && resolver.Resolve(nums[i + 1]) is PdfDictionary value)
				{
					entries.TryAdd((int)key.Value, value);
				}
			}
		}
		if (!(resolver.Resolve(node["Kids"]) is PdfArray kids))
		{
			return;
		}
		foreach (PdfObject item in kids)
		{
			if (resolver.Resolve(item) is PdfDictionary kid)
			{
				CollectNumberTree(resolver, kid, entries, depth + 1, visited);
			}
		}
	}

	private static void ImportPageModeAndLayout(LayoutDocument document, PdfDocument source)
	{
		ObjectResolver resolver = source.Resolver;
		if (resolver.Resolve(source.Catalog["PageMode"]) is PdfName pageModeName && ParsePageMode(pageModeName.Value) is PdfPageMode pageMode)
		{
			document.PageMode = pageMode;
		}
		// Enum.TryParse is case-sensitive here, and IsDefined rejects numeric strings that parse
		// but name no member.
		if (resolver.Resolve(source.Catalog["PageLayout"]) is PdfName pageLayoutName && Enum.TryParse<PageLayout>(pageLayoutName.Value, ignoreCase: false, out var pageLayout) && Enum.IsDefined(pageLayout))
		{
			document.Layout = pageLayout;
		}
	}

	private static PdfPageMode? ParsePageMode(string name)
	{
		if (!Enum.TryParse<PdfPageMode>(name, ignoreCase: false, out var result) || !Enum.IsDefined(result))
		{
			return null;
		}
		return result;
	}

	/// <summary>
	/// OpenAction may be an explicit destination array or a GoTo action whose D holds one; other
	/// action types are ignored. Coordinates are shifted by the page's origin: destX 100 with
	/// originX 20 gives x 80. A missing or non-finite X falls back to 0, and Y falls back to the
	/// page's third origin value.
	/// </summary>
	private static void ImportOpenAction(LayoutDocument document, PdfDocument source, IReadOnlyList<PdfObjectId> pages, IReadOnlyList<(double Width, double Height, double ArtHeight)> origins)
	{
		ObjectResolver resolver = source.Resolver;
		PdfObject destination = resolver.Resolve(source.Catalog["OpenAction"]);
		if (destination is PdfDictionary action)
		{
			if (resolver.Resolve(action["S"]) is not PdfName { Value: "GoTo" })
			{
				return;
			}
			destination = resolver.Resolve(action["D"]);
		}
		(int, double?, double?)? target = ResolveExplicitDestination(resolver, destination, pages);
		if (!target.HasValue)
		{
			return;
		}
		var (originX, originY, defaultY) = origins[target.GetValueOrDefault().Item1];
		double rawX = ((target.GetValueOrDefault().Item2 is double destX) ? (destX - originX) : 0.0);
		double x = (double.IsFinite(rawX) ? rawX : 0.0);
		double rawY = ((target.GetValueOrDefault().Item3 is double destY) ? (destY - originY) : defaultY);
		double y = (double.IsFinite(rawY) ? rawY : defaultY);
		LayoutDocumentPdf.OpenAt(document, target.GetValueOrDefault().Item1, x, y);
	}

	/// <summary>
	/// A page reference is matched against pages by object number only; a bare integer is taken as
	/// a zero-based page index when it is in range. Only an XYZ destination with at least four
	/// elements yields coordinates, and a non-numeric operand such as null leaves that axis null.
	/// Any other fit type gives only the page.
	/// </summary>
	internal static (int PageIndex, double? X, double? Y)? ResolveExplicitDestination(ObjectResolver resolver, PdfObject? destination, IReadOnlyList<PdfObjectId> pages)
	{
		if (!(destination is PdfArray destinationArray) || destinationArray.Count < 1)
		{
			return null;
		}
		int pageIndex = -1;
		if (destinationArray[0] is PdfReference pageReference)
		{
			for (int i = 0; i < pages.Count; i++)
			{
				if (pages[i].Number == pageReference.Id.Number)
				{
					pageIndex = i;
					break;
				}
			}
		}
		else if (resolver.Resolve(destinationArray[0]) is PdfInteger pageNumber && pageNumber.Value >= 0 && pageNumber.Value < pages.Count)
		{
			pageIndex = (int)pageNumber.Value;
		}
		if (pageIndex < 0)
		{
			return null;
		}
		double? x = null;
		double? y = null;
		if (destinationArray.Count >= 4 && resolver.Resolve(destinationArray[1]) is PdfName { Value: "XYZ" })
		{
			x = ((!(resolver.Resolve(destinationArray[2]) is PdfInteger) && !(resolver.Resolve(destinationArray[2]) is PdfReal)) ? null : new double?(PageEditing.Number(resolver.Resolve(destinationArray[2]))));
			y = ((!(resolver.Resolve(destinationArray[3]) is PdfInteger) && !(resolver.Resolve(destinationArray[3]) is PdfReal)) ? null : new double?(PageEditing.Number(resolver.Resolve(destinationArray[3]))));
		}
		return (PageIndex: pageIndex, X: x, Y: y);
	}
}
