namespace Wellavik.PDFTools.Accessibility;

using System.Globalization;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Extraction;

/// <summary>
/// Schlagwortet eine Datei nachtraeglich: erkennt Absaetze, Ueberschriften und
/// Abbildungen und traegt sie als Strukturbaum ein.
/// Die Inhalte werden in Marked-Content-Folgen geklammert, der Strukturbaum erhaelt
/// einen /ParentTree, die Reihenfolge folgt dem Inhaltsstrom.
/// <para>
/// Heuristik: Textzeilen desselben <c>BT</c>-Blocks mit gleicher Schriftgroesse bilden einen
/// Absatz. Schriftgroessen ab dem <c>HeadingFactor</c>-fachen des Medians gelten als
/// Ueberschriften <c>H1</c> bis <c>H6</c>. Eingebettete Bilder werden zu Abbildungen.
/// Formulare, Tabellen und Listen werden nicht erschlossen. Wer bessere Zuordnungen kennt,
/// uebergibt sie ueber die Block-Ueberladung.
/// </para>
/// </summary>
public static class AutoTagger
{
	// Obergrenzen fuer den gesammelten Seiteninhalt und fuer jeden einzelnen Strom.
	const long MaxPageContentBytes = 128L * 1024 * 1024;
	const long MaxBytesPerStream = 64L * 1024 * 1024;

	/// <summary>
	/// Nur Planung, nichts am Dokument geaendert. Die Bloecke lassen sich an
	/// <see cref="Tag(ReadOnlyMemory{byte}, IReadOnlyList{TaggedBlock}, AutoTagOptions?)"/> uebergeben.
	/// Eine Datei, die nicht lesbar oder verschluesselt ist, liefert eine leere Folge.
	/// </summary>
	public static IReadOnlyList<TaggedBlock> Plan(ReadOnlyMemory<byte> pdf)
	{
		var result = PdfDocument.Load(pdf);
		var document = result.Document;
		// Encrypted or unreadable input yields an empty plan instead of an error.
		return result.Status == PdfLoadStatus.Success && document is not null
			       && !document.Trailer.ContainsKey("Encrypt")
			? BuildPlan(document, new AutoTagOptions())
			: [];
	}

	/// <summary>Schlagwortet das Dokument vollstaendig automatisch: erst Plan, dann Anwendung.</summary>
	public static AutoTagResult Tag(ReadOnlyMemory<byte> pdf, AutoTagOptions? options = null)
	{
		options ??= new AutoTagOptions();
		var result = PdfDocument.Load(pdf);
		var document = result.Document;
		return result.Status != PdfLoadStatus.Success || document is null
			       || document.Trailer.ContainsKey("Encrypt")
			? new AutoTagResult(pdf.ToArray(), false, 0, 0, 0, ["Das Dokument ist nicht lesbar oder verschluesselt."])
			: Apply(pdf, BuildPlan(document, options), options);
	}

	/// <summary>
	/// Handbestimmt: der Aufrufer entscheidet ueber Block und Rolle.
	/// </summary>
	public static AutoTagResult Tag(
		ReadOnlyMemory<byte> pdf, IReadOnlyList<TaggedBlock> blocks, AutoTagOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(blocks);
		return Apply(pdf, blocks, options ?? new AutoTagOptions());
	}

	/// <summary>Rohmaterial einer Seite fuer die Erschliessung: ein Text- oder Bildvorgang.</summary>
	private sealed record Item(
		int OperationIndex, bool IsText, double X, double Y,
		double Width, double Height, double FontSize, string Text, int TextObjectId);

	/// <summary>Sammelt je Seite die Einheiten und ordnet ihnen anhand der Schriftgroesse eine Rolle zu.</summary>
	static IReadOnlyList<TaggedBlock> BuildPlan(PdfDocument doc, AutoTagOptions options)
	{
		var resolver = doc.Resolver;
		var pagesOf = new List<List<Item>>();
		var pages = PageEditing.EnumeratePages(resolver, doc.Catalog);
		for (var p = 0; p < pages.Count; p++)
			pagesOf.Add(CollectItems(doc, pages[p], p));

		// Median ueber alle Seiten und Grenzwerte fuer die Ueberschriften
		var sizes = pagesOf.SelectMany(p => p).Where(it => it.IsText).Select(it => it.FontSize).OrderBy(s => s).ToList();
		// Upper median: sizes 9, 10, 12, 20 give index 2 and so 12. Without text the median is 0,
		// and no block becomes a heading.
		var median = sizes.Count == 0 ? 0 : sizes[sizes.Count / 2];
		var units = new List<(int page, int firstOp, int lastOp, bool IsText, double x, double y,
			double width, double height, double size, string text)>();
		for (var p = 0; p < pagesOf.Count; p++)
			units.AddRange(GroupPage(pagesOf[p], p));
		// Each distinct size at or above the limit gets one heading level, largest first. With
		// median 10 and factor 1.3, sizes 24, 18 and 14 become H1, H2 and H3.
		var thresholds = units.Where(b => b.IsText && median > 0 && b.size >= median * options.HeadingFactor)
			.Select(b => Math.Round(b.size, 2)).Distinct().OrderByDescending(s => s).ToList();
		var plan = new List<TaggedBlock>();
		foreach (var u in units)
		{
			if (!u.IsText)
				plan.Add(new TaggedBlock(u.page, u.firstOp, u.lastOp, TaggedBlockRole.Figure, 0, string.Empty,
					u.x, u.y, u.width, u.height, 0));
			else
			{
				// Rounding to two decimals must match the thresholds, or a heading size would not
				// be found again.
				var idx = thresholds.IndexOf(Math.Round(u.size, 2));
				plan.Add(idx >= 0
					? new TaggedBlock(u.page, u.firstOp, u.lastOp, TaggedBlockRole.Heading, Math.Min(idx + 1, 6),
					                  u.text, u.x, u.y, 0, 0, u.size)
					: new TaggedBlock(u.page, u.firstOp, u.lastOp, TaggedBlockRole.Paragraph, 0, u.text,
					u.x, u.y, 0, 0, u.size));
			}
		}

		return plan;
	}

	/// <summary>Sammelt die Content-Operationen einer Seite nach Text und Bildern.</summary>
	static List<Item> CollectItems(PdfDocument doc, PdfObjectId pageId, int pageIndex)
	{
		var list = new List<Item>();
		var page = doc.Resolver.GetObject(pageId) as PdfDictionary;
		if (page is null)
			return list;

		// Nur direkter Seiteninhalt; Text und Bilder aus Form-XObjects bleiben aussen vor.
		var opText = TextObjectIds(doc.Resolver, page);
		var text = PageTextExtractor.ExtractPage(doc, pageIndex)
			.Where(r => r.XObjectPath is null && r.Text.Trim().Length > 0);
		var grouped = text.GroupBy(r => r.OperationIndex).OrderBy(g => g.Key);
		foreach (var byOperation in grouped)
		{
			// One operator such as TJ can yield several runs. They are joined from left to right,
			// take the leftmost Y and the largest font size.
			var runs = byOperation.OrderBy(r => r.X).ToList();
			list.Add(new Item(byOperation.Key, true, runs.Min(r => r.X), runs[0].Y,
			                  0, 0, runs.Max(r => r.FontSize), string.Concat(runs.Select(r => r.Text)),
			                  TextObjectAt(opText, byOperation.Key)));
		}

		foreach (var im in PageGraphicsExtractor.ExtractPage(doc, pageIndex).Images
			.Where(im => im.XObjectPath is null))
			list.Add(new Item(im.OperationIndex, false, im.X, im.Y + im.Height,
			                  im.Width, im.Height, 0, string.Empty, -1));
		// Text and images are merged into content-stream order, because GroupPage only joins
		// neighbouring items.
		list.Sort((a, b) => a.OperationIndex.CompareTo(b.OperationIndex));
		return list;
	}

	/// <summary>Liefert je Operation die Nummer des <c>BT</c>-Blocks; ausserhalb eines Textes: -1.</summary>
	static int[] TextObjectIds(ObjectResolver resolver, PdfDictionary page) =>
		TextObjectIds(ContentStreamParser.Parse(
			PageEditing.CollectContentBytes(resolver, page, MaxPageContentBytes, MaxBytesPerStream)));

	static int[] TextObjectIds(IReadOnlyList<ContentOperation> ops)
	{
		var ids = new int[ops.Count];
		var current = -1;
		var counter = 0;
		for (var i = 0; i < ops.Count; i++)
		{
			// The BT operation and its matching ET both carry the block number. Operations outside
			// any block get -1.
			if (string.Equals(ops[i].Operator, "BT", StringComparison.Ordinal))
				current = counter++;
			ids[i] = current;
			if (string.Equals(ops[i].Operator, "ET", StringComparison.Ordinal))
				current = -1;
		}

		return ids;
	}

	/// <summary>
	/// An index outside the parsed operations counts as outside any BT block, so that item is never
	/// joined with the next one.
	/// </summary>
	static int TextObjectAt(int[] ids, int index) => index >= 0 && index < ids.Length ? ids[index] : -1;

	/// <summary>
	/// Fasst Folgen aus einer Seite in Gruppen zusammen: Zeilenabstand, gleiche Schriftgroessen,
	/// Bilder trennen den weiterfuehrenden Text.
	/// </summary>
	static List<(int page, int firstOp, int lastOp, bool IsText, double x, double y,
		double width, double height, double size, string text)> GroupPage(List<Item> items, int pageIndex)
	{
		var groups = new List<(int page, int firstOp, int lastOp, bool IsText, double x, double y,
			double width, double height, double size, string text)>();
		var i = 0;
		while (i < items.Count)
		{
			var it = items[i];
			if (!it.IsText)
			{
				groups.Add((pageIndex, it.OperationIndex, it.OperationIndex, false, it.X, it.Y,
				          it.Width, it.Height, 0, string.Empty));
				i += 1;
			}
			else
			{
				var last = i;
				var text = it.Text;
				var previousY = it.Y;

				// Eine Folge im selben Absatz: selber BT-Block, gleiche Schriftgroesse
				var j = i + 1;
				for (; j < items.Count; j++)
				{
					var o = items[j];
					// -1 stops any join. The 5 % tolerance is measured against the first item: at
					// 10 pt, 9.5 to 10.5 pt still belong.
					// Writers that set each word in a BT block of its own (016's DrawTextBlock) continue
					// in the next block.
					var previousId = items[last].TextObjectId;
					if (!o.IsText || previousId < 0 || (o.TextObjectId != previousId && o.TextObjectId != previousId + 1)
					    || Math.Abs(o.FontSize - it.FontSize) > it.FontSize * 0.05)
						break;

					// Gleiche Zeile oder die naechste darunter; groessere Spruenge trennen.
					var step = previousY - o.Y;
					// At 10 pt a drop of up to 22 units continues the paragraph. A rise of more
					// than 0.5 ends it.
					if (step < -0.5 || step > it.FontSize * 2.2)
						break;

					// Within 0.5 units counts as the same line and is joined without a separator.
					text += step > 0.5 ? "\n" + o.Text : o.TextObjectId != previousId ? " " + o.Text : o.Text;
					previousY = o.Y;
					last = j;
				}

				// Position and font size of the group come from its first item only.
				groups.Add((pageIndex, it.OperationIndex, items[last].OperationIndex, true, it.X, it.Y, 0, 0, it.FontSize, text));
				i = last + 1;
			}
		}

		return groups;
	}

	/// <summary>Klammert die Bloecke im Inhalt, schreibt Struktur und Metadaten.</summary>
	static AutoTagResult Apply(ReadOnlyMemory<byte> pdf, IReadOnlyList<TaggedBlock> blocks, AutoTagOptions options)
	{
		var notes = new List<string>();
		var editor = PdfEditor.TryOpen(pdf);
		if (editor is null)
			return new AutoTagResult(pdf.ToArray(), false, 0, 0, 0, ["Das Dokument ist nicht lesbar oder verschluesselt."]);
		// A document that already has a structure tree is returned as the original bytes.
		if (editor.Document.Catalog.ContainsKey("StructTreeRoot"))
			return new AutoTagResult(pdf.ToArray(), false, 0, 0, 0,
				["Das Dokument ist bereits verschlagwortet (/StructTreeRoot vorhanden) — es wird nicht angefasst."]);
		var resolver = editor.Document.Resolver;
		var pages = PageEditing.EnumeratePages(resolver, editor.Document.Catalog);
		var usable = new HashSet<int>();
		for (var p = 0; p < pages.Count; p++)
		{
			if (resolver.GetObject(pages[p]) is not PdfDictionary page)
				continue;

			// Ein vorhandenes Tagging fremder Herkunft bleibt stehen,
			// statt mit einer zweiten Ebene belegt zu werden.
			if (HasMarkedContent(resolver, page))
				notes.Add($"Seite {p + 1} traegt bereits markierten Inhalt und wurde uebersprungen.");
			else
				usable.Add(p);
		}

		var blocksX = blocks.Where(b => usable.Contains(b.PageIndex)).ToList();
		if (blocksX.Count == 0)
			return new AutoTagResult(pdf.ToArray(), false, 0, 0, 0,
				[.. notes, "Es wurde kein verschlagwortbarer Inhalt gefunden."]);

		// MCIDs je Seite fortlaufend vergeben
		var perPage = new Dictionary<TaggedBlock, int>();
		var countsPerPage = new Dictionary<int, int>();
		foreach (var b in blocksX)
		{
			countsPerPage.TryGetValue(b.PageIndex, out var c);
			perPage[b] = c;
			countsPerPage[b.PageIndex] = c + 1;
		}

		// Je Seite die Bloecke von hinten her mit BDC/EMC klammern, damit die Indizes gueltig bleiben
		var placed = new HashSet<TaggedBlock>();
		foreach (var pageIndex in countsPerPage.Keys.ToList())
		{
			var editor2 = PageContentEditor.TryOpenPage(editor, pageIndex);
			if (editor2 is null)
				continue;

			var list = new List<ContentOperation>(editor2.Read());
			var mcid = 0;
			var ids = TextObjectIds(list);
			// Blocks are bracketed from the highest first index down, so each insertion only
			// shifts operations after every block still to be bracketed.
			foreach (var block in blocksX.Where(b => b.PageIndex == pageIndex).OrderByDescending(b => b.FirstOperationIndex))
			{
				var start = block.FirstOperationIndex;
				var end = block.LastOperationIndex;
				if (start < 0 || end < start || end >= list.Count)
				{
					notes.Add($"Ein Block auf Seite {pageIndex + 1} liess sich nicht klammern (Bereich ausserhalb).");
					continue;
				}

				// A block over several BT blocks is bracketed around them whole, with their q/Q, so
				// that BDC/EMC do not cross BT/ET.
				if (ids[start] >= 0 && ids[end] >= 0 && ids[start] != ids[end])
				{
					var s = start;
					while (s > 0 && ids[s - 1] == ids[start] && list[s].Operator != "BT") s--;
					var e = end;
					while (e + 1 < list.Count && ids[e + 1] == ids[end] && list[e].Operator != "ET") e++;
					if (list[s].Operator == "BT" && list[e].Operator == "ET")
					{
						start = s > 0 && list[s - 1].Operator == "q" ? s - 1 : s;
						end = e + 1 < list.Count && list[e + 1].Operator == "Q" ? e + 1 : e;
					}
				}

				perPage[block] = mcid++;
				placed.Add(block);
				// EMC goes in after the block's last operation before BDC goes in at its first, so
				// inserting EMC never shifts `start`.
				list.Insert(end + 1, new ContentOperation("EMC", []));
				// The MCID in the property list must match the /K of the structure element and its
				// slot in this page's ParentTree array.
				list.Insert(start, new ContentOperation("BDC",
					[new PdfName(TagName(block)), new PdfDictionary { ["MCID"] = new PdfInteger(perPage[block]) }]));
			}

			editor2.Write(list, true);
			countsPerPage[pageIndex] = mcid;
		}

		blocksX = blocksX.Where(placed.Contains).ToList();

		// Struktur-Dict und Baum
		var documentDict = editor.Add(new PdfDictionary());
		var root = editor.Add(new PdfDictionary());
		var documentKids = new PdfArray();
		var kidsPerPage = new Dictionary<int, Dictionary<int, PdfReference>>();
		foreach (var block in blocksX)
		{
			var pageId = pages[block.PageIndex];
			var pageRef = new PdfReference(pageId.Number, pageId.Generation);
			var elem = new PdfDictionary
			{
				["Type"] = new PdfName("StructElem"),
				["S"] = new PdfName(TagName(block)),
				["P"] = documentDict,
				["Pg"] = pageRef,
				["K"] = new PdfInteger(perPage[block]),
			};
			if (block.Role == TaggedBlockRole.Figure)
			{
				// Every figure receives the same alternative text from the options.
				elem["Alt"] = new PdfString(PdfText.EncodeString(options.FigureAltText), false);
				elem["A"] = new PdfDictionary
				{
					["O"] = new PdfName("Layout"),
					["BBox"] = new PdfArray { new PdfReal(block.X), new PdfReal(block.Y - block.Height),
						new PdfReal(block.X + block.Width), new PdfReal(block.Y) },
				};
			}

			var id = editor.Add(elem);
			documentKids.Add(id);
			if (!kidsPerPage.TryGetValue(block.PageIndex, out var entries))
				kidsPerPage[block.PageIndex] = entries = [];
			// Keyed by MCID so the ParentTree can be built in MCID order.
			entries[perPage[block]] = id;
		}

		editor.Update(documentDict.Id, new PdfDictionary
		{
			["Type"] = new PdfName("StructElem"),
			["S"] = new PdfName("Document"),
			["P"] = root,
			["K"] = documentKids,
		});

		// ParentTree: je verschlagworteter Seite ein Eintrag unter ihrem /StructParents
		var nums = new PdfArray();
		// StructParents keys are handed out 0, 1, 2, … in ascending page order, so the /Nums pairs
		// stay sorted by key.
		var structParents = 0;
		foreach (var (pageIndex, tagged) in kidsPerPage.OrderBy(kv => kv.Key))
		{
			var kids = new PdfArray();
			// Walking i from 0 to the page count puts each element reference at the array position
			// equal to its MCID, as the ParentTree lookup expects.
			for (var i = 0; i < countsPerPage[pageIndex]; i++)
				if (tagged.TryGetValue(i, out var reference))
					kids.Add(reference);
			nums.Add(new PdfInteger(structParents));
			nums.Add(kids);
			if (editor.Get(pages[pageIndex]) is PdfDictionary pageDict)
			{
				pageDict["StructParents"] = new PdfInteger(structParents);
				// /S sets the tab order to follow the structure tree.
				pageDict["Tabs"] = new PdfName("S");
				editor.Touch(pages[pageIndex]);
			}

			structParents += 1;
		}

		editor.Update(root.Id, new PdfDictionary
		{
			["Type"] = new PdfName("StructTreeRoot"),
			["K"] = new PdfArray { documentDict },
			["ParentTree"] = editor.Add(new PdfDictionary { ["Nums"] = nums }),
			["RoleMap"] = new PdfDictionary(),
		});

		// Katalog: Baum und Tagged-PDF-Markierung
		var catalog = editor.Document.Catalog;
		catalog["StructTreeRoot"] = root;
		catalog["MarkInfo"] = new PdfDictionary { ["Marked"] = PdfBoolean.True };
		catalog["Lang"] = new PdfString(PdfText.EncodeString(options.Language), false);
		if (options.MarkAsPdfUa)
		{
			// PDF/UA verlangt die Anzeige des Dokumenttitels; vorhandene Einstellungen bleiben erhalten.
			catalog.TryGetValue("ViewerPreferences", out var prefId);
			// Existing preferences are copied into a new dictionary stored directly in the
			// catalog. An indirect object referenced before is left unchanged.
			var preferences = editor.Document.Resolver.Resolve<PdfDictionary>(prefId)
				?? new PdfDictionary();
			var prefs = new PdfDictionary();
			foreach (var (key, value) in preferences.Entries)
				prefs[key] = value;
			prefs["DisplayDocTitle"] = PdfBoolean.True;
			catalog["ViewerPreferences"] = prefs;
		}

		// Den geaenderten Katalog zum Schreiben vormerken.
		if (editor.Document.Trailer["Root"] is PdfReference r)
			editor.Touch(r.Id);

		// Titel: das uebergebene oder die erste Ueberschrift
		var title = options.Title ?? blocksX.FirstOrDefault(b => b.Role == TaggedBlockRole.Heading)?.Text ?? "Dokument";
		var now = DateTimeOffset.Now;
		MetadataEditor.Write(editor, new DocumentMetadata(
			title, null, null, null, null, null, null, now), options.MarkAsPdfUa
			? XmpMetadataBuilder.BuildPacket(title, null, null, null, "Wellavik.PDFTools", now, now, null, null, null, null, "1", null)
			: null);
		var headingCount = blocksX.Count(b => b.Role == TaggedBlockRole.Heading);
		var figureCount = blocksX.Count(b => b.Role == TaggedBlockRole.Figure);
		// Every block that is neither a heading nor a figure is counted as a paragraph.
		return new AutoTagResult(editor.Save(), true, headingCount,
		                        blocksX.Count - headingCount - figureCount, figureCount, notes);
	}

	/// <summary>Standard-Strukturtyp des Blocks.</summary>
	static string TagName(TaggedBlock block) =>
		block.Role switch
		{
			TaggedBlockRole.Heading => "H" + Math.Clamp(block.HeadingLevel, 1, 6).ToString(CultureInfo.InvariantCulture),
			TaggedBlockRole.Figure => "Figure",
			_ => "P",
		};

	/// <summary>Erkennt, ob der Seiteninhalt bereits markiert ist.</summary>
	static bool HasMarkedContent(ObjectResolver resolver, PdfDictionary page)
	{
		// Ein BDC mit /MCID zeigt vorhandenes Tagging an
		var ops = ContentStreamParser.Parse(PageEditing.CollectContentBytes(
			resolver, page, MaxPageContentBytes, MaxBytesPerStream));
		foreach (var op in ops)
		{
			if (string.Equals(op.Operator, "BDC", StringComparison.Ordinal) && op.Operands.Count > 1
			    && op.Operands[1] is PdfDictionary d && d.ContainsKey("MCID"))
				return true;
		}

		return false;
	}
}
