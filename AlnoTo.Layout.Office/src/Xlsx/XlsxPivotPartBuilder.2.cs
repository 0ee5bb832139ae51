/*
 * Builds the three XML parts of a pivot table with one value field: cache definition, cache
 * records and table definition. The source is a rectangular range of a sheet in an in-memory
 * workbook. Baue reads the range through LiesQuelle, maps the requested row fields and the first
 * data field to column indices, and collects each row field's distinct texts as shared items. It
 * then takes the distinct row-field combinations as the pivot's rows and hands these lists to each
 * part builder, so item positions in records, pivot fields and row items all point into the same
 * lists. A missing sheet, bad range, empty source or unknown field name makes Baue return null
 * instead of partial parts.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace AlnoTo.Layout.Office.Xlsx;

public static class XlsxPivotPartBuilder
{
	private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
	private const string RNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

	/// <summary>
	/// Returns null rather than throwing when the source cannot be read, has no header names or
	/// data rows, or a row field or the first data field's name is not among the header names; only
	/// DataFields[0] is used.
	/// </summary>
	public static XlsxPivotTeile? Baue(XlsxWritePivotTable pivot, XlsxWriteWorkbook workbook, int cacheId, string name)
	{
		var quelle = LiesQuelle(pivot, workbook);
		if (quelle is null || quelle.Feldnamen.Count == 0 || quelle.Zeilen.Count == 0)
		{
			return null;
		}
		var zeilenFelder = new List<int>();
		foreach (var feld in pivot.RowFields)
		{
			// Field names are matched ordinally against the header row, so case or spacing
			// differences count as unknown fields.
			var index = IndexVon(quelle.Feldnamen, feld);
			if (index < 0)
			{
				return null;
			}

			zeilenFelder.Add(index);
		}

		var wertIndex = IndexVon(quelle.Feldnamen, pivot.DataFields[0].FieldName);
		if (wertIndex < 0)
		{
			return null;
		}

		// Maps a source column index to its distinct texts in order of first appearance; a text's
		// position in this list is the shared-item index written by every part builder.
		var geteilt = new Dictionary<int, List<string>>();
		// Distinct avoids collecting the same column twice when a field is listed more than once;
		// short rows count as an empty text.
		foreach (var index in zeilenFelder.Distinct())
		{
			var werte = new List<string>();
			foreach (var zeile in quelle.Zeilen)
			{
				var text = index < zeile.Count ? zeile[index].AlsText : string.Empty;
				if (!werte.Contains(text, StringComparer.Ordinal))
				{
					werte.Add(text);
				}
			}

			geteilt[index] = werte;
		}

		// Each key holds, per row field, the shared-item index of a source row; keys are kept once
		// each in first-seen order, not sorted. For example, rows (Nord, A), (Süd, B), (Nord, A)
		// give keys [0,0] and [1,1].
		var schluessel = new List<int[]>();
		foreach (var zeile in quelle.Zeilen)
		{
			var key = zeilenFelder.Select(i => geteilt[i].IndexOf(i < zeile.Count ? zeile[i].AlsText : string.Empty)).ToArray();
			if (!schluessel.Any(k => k.SequenceEqual(key)))
			{
				schluessel.Add(key);
			}
		}

		return new XlsxPivotTeile(
			CacheDefinition(pivot, quelle, geteilt),
			CacheRecords(quelle, geteilt),
			TableDefinition(pivot, quelle, geteilt, zeilenFelder, wertIndex, schluessel, cacheId, name));
	}

	/// <summary>
	/// The first row of the range supplies field names and each later row one record; cells absent
	/// from the sheet read as empty text, so every record has exactly one value per field name.
	/// </summary>
	private static Quelldaten? LiesQuelle(XlsxWritePivotTable pivot, XlsxWriteWorkbook workbook)
	{
		var sheet = workbook.Sheets.FirstOrDefault(s => string.Equals(s.Name, pivot.SourceSheet, StringComparison.Ordinal));
		if (sheet is null || !TryParseRange(pivot.SourceRange, out var r1, out var c1, out var r2, out var c2))
		{
			return null;
		}

		// Indexed by position so each range cell is a single lookup; if the sheet lists a position
		// twice, the later cell wins.
		var cells = new Dictionary<(int Row, int Column), XlsxWriteCell>();
		foreach (var cell in sheet.Cells)
		{
			cells[(cell.Row, cell.Column)] = cell;
		}

		var namen = new List<string>();
		for (var column = c1; column <= c2; column++)
		{
			// Empty headers get a name from their 1-based offset in the range, e.g. an empty third
			// header in B2:D5 becomes "Feld 3".
			namen.Add(cells.TryGetValue((r1, column), out var cell) && cell.Value.Length > 0
				? cell.Value
				: "Feld " + (column - c1 + 1).ToString(CultureInfo.InvariantCulture));
		}

		var zeilen = new List<IReadOnlyList<XlsxPivotWert>>();
		for (var row = r1 + 1; row <= r2; row++)
		{
			var zeile = new List<XlsxPivotWert>();
			for (var column = c1; column <= c2; column++)
			{
				zeile.Add(cells.TryGetValue((row, column), out var cell) ? XlsxPivotWert.Aus(cell) : XlsxPivotWert.Text(string.Empty));
			}

			zeilen.Add(zeile);
		}

		return new Quelldaten(namen, zeilen);
	}

	/// <summary>
	/// Declares the source sheet and range and one cache field per column; only row-field columns
	/// carry string shared items, and the others get an empty sharedItems element. refreshOnLoad
	/// asks the spreadsheet to rebuild the cache when the file is opened.
	/// </summary>
	private static string CacheDefinition(
		XlsxWritePivotTable pivot,
		Quelldaten quelle,
		Dictionary<int, List<string>> geteilt)
	{
		var xml = new StringBuilder();
		xml.Append(Deklaration());
		xml.Append("<pivotCacheDefinition xmlns=\"").Append(MainNs).Append("\" xmlns:r=\"").Append(RNs).Append("\" r:id=\"rId1\" ");
		xml.Append("refreshOnLoad=\"1\" createdVersion=\"6\" refreshedVersion=\"6\" minRefreshableVersion=\"3\" ");
		xml.Append("recordCount=\"").Append(quelle.Zeilen.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
		xml.Append("<cacheSource type=\"worksheet\"><worksheetSource ref=\"")
			.Append(XlsxWriter.EscapeAttribut(pivot.SourceRange)).Append("\" sheet=\"")
			.Append(XlsxWriter.EscapeAttribut(pivot.SourceSheet)).Append("\"/></cacheSource>");
		xml.Append("<cacheFields count=\"").Append(quelle.Feldnamen.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
		for (var index = 0; index < quelle.Feldnamen.Count; index++)
		{
			xml.Append("<cacheField name=\"").Append(XlsxWriter.EscapeAttribut(quelle.Feldnamen[index])).Append("\" numFmtId=\"0\">");
			if (geteilt.TryGetValue(index, out var werte))
			{
				xml.Append("<sharedItems count=\"").Append(werte.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
				foreach (var wert in werte)
				{
					xml.Append("<s v=\"").Append(XlsxWriter.EscapeAttribut(wert)).Append("\"/>");
				}

				xml.Append("</sharedItems>");
			}
			else
			{
				xml.Append("<sharedItems/>");
			}

			xml.Append("</cacheField>");
		}

		xml.Append("</cacheFields></pivotCacheDefinition>");
		return xml.ToString();
	}

	/// <summary>
	/// Writes one record per source row with one entry per field: row fields as an index into their
	/// shared items, numbers as numeric values and all else as strings.
	/// </summary>
	private static string CacheRecords(Quelldaten quelle, Dictionary<int, List<string>> geteilt)
	{
		var xml = new StringBuilder();
		xml.Append(Deklaration());
		xml.Append("<pivotCacheRecords xmlns=\"").Append(MainNs).Append("\" xmlns:r=\"").Append(RNs).Append("\" ");
		xml.Append("count=\"").Append(quelle.Zeilen.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
		foreach (var zeile in quelle.Zeilen)
		{
			xml.Append("<r>");
			for (var index = 0; index < quelle.Feldnamen.Count; index++)
			{
				var wert = index < zeile.Count ? zeile[index] : XlsxPivotWert.Text(string.Empty);
				if (geteilt.TryGetValue(index, out var werte))
				{
					// Clamps a not-found index to 0, so the record always points at an existing
					// shared item.
					var position = Math.Max(0, werte.IndexOf(wert.AlsText));
					xml.Append("<x v=\"").Append(position.ToString(CultureInfo.InvariantCulture)).Append("\"/>");
				}
				else if (wert.Zahl.HasValue)
				{
					// The "R" round-trip format keeps the double's full precision, and the
					// invariant culture always uses a dot as the decimal separator.
					xml.Append("<n v=\"").Append(wert.Zahl.Value.ToString("R", CultureInfo.InvariantCulture)).Append("\"/>");
				}
				else
				{
					xml.Append("<s v=\"").Append(XlsxWriter.EscapeAttribut(wert.AlsText)).Append("\"/>");
				}
			}

			xml.Append("</r>");
		}

		xml.Append("</pivotCacheRecords>");
		return xml.ToString();
	}

	/// <summary>
	/// Lays the pivot out in tabular form with no subtotals and no grand totals: one header row,
	/// then one row per key, with a column for each row field and one value column.
	/// </summary>
	private static string TableDefinition(
		XlsxWritePivotTable pivot,
		Quelldaten quelle,
		Dictionary<int, List<string>> geteilt,
		IReadOnlyList<int> zeilenIndizes,
		int wertIndex,
		IReadOnlyList<int[]> schluessel,
		int cacheId,
		string name)
	{
		var spalten = zeilenIndizes.Count + 1;
		var zeilen = schluessel.Count + 1;
		// For example, target row 3, column 2, two row fields and four keys give 3 columns and 5
		// rows, so the location is B3:D7.
		var ausdehnung = Bereich(pivot.TargetRow, pivot.TargetColumn, pivot.TargetRow + zeilen - 1, pivot.TargetColumn + spalten - 1);
		var xml = new StringBuilder();
		xml.Append(Deklaration());
		xml.Append($"<pivotTableDefinition xmlns=\"{MainNs}\" name=\"{XlsxWriter.EscapeAttribut(name)}\" " +
			$"cacheId=\"{cacheId.ToString(CultureInfo.InvariantCulture)}\" ");
		xml.Append("applyNumberFormats=\"0\" applyBorderFormats=\"0\" applyFontFormats=\"0\" applyPatternFormats=\"0\" ");
		xml.Append("applyAlignmentFormats=\"0\" applyWidthHeightFormats=\"1\" dataCaption=\"Werte\" updatedVersion=\"6\" ");
		xml.Append("minRefreshableVersion=\"3\" useAutoFormatting=\"1\" itemPrintTitles=\"1\" createdVersion=\"6\" indent=\"0\" ");
		xml.Append("compact=\"0\" compactData=\"0\" outline=\"0\" outlineData=\"0\" rowGrandTotals=\"0\" colGrandTotals=\"0\" ");
		xml.Append("multipleFieldFilters=\"0\">");
		xml.Append("<location ref=\"").Append(ausdehnung).Append("\" firstHeaderRow=\"1\" firstDataRow=\"1\" ");
		// Values start right after the row-field columns, and the data row index is counted
		// relative to the location's top.
		xml.Append("firstDataCol=\"").Append(zeilenIndizes.Count.ToString(CultureInfo.InvariantCulture)).Append("\"/>");
		xml.Append("<pivotFields count=\"").Append(quelle.Feldnamen.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
		for (var index = 0; index < quelle.Feldnamen.Count; index++)
		{
			if (zeilenIndizes.Contains(index))
			{
				// Items list every shared item in order, so an item index equals the shared-item
				// index used in the keys and records.
				var werte = geteilt[index];
				// defaultSubtotal="0" suppresses subtotal rows, which keeps the row count equal to
				// the number of keys plus the header.
				xml.Append("<pivotField axis=\"axisRow\" compact=\"0\" outline=\"0\" showAll=\"0\" defaultSubtotal=\"0\">");
				xml.Append("<items count=\"").Append(werte.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
				for (var item = 0; item < werte.Count; item++)
				{
					xml.Append("<item x=\"").Append(item.ToString(CultureInfo.InvariantCulture)).Append("\"/>");
				}

				xml.Append("</items></pivotField>");
			}
			else if (index == wertIndex)
			{
				xml.Append("<pivotField dataField=\"1\" compact=\"0\" outline=\"0\" showAll=\"0\"/>");
			}
			else
			{
				xml.Append("<pivotField compact=\"0\" outline=\"0\" showAll=\"0\"/>");
			}
		}

		xml.Append("</pivotFields>");
		// Row fields keep the order of pivot.RowFields, which is also the order of positions
		// within each key.
		xml.Append("<rowFields count=\"").Append(zeilenIndizes.Count.ToString(CultureInfo.InvariantCulture)).Append("\">");
		foreach (var index in zeilenIndizes)
		{
			xml.Append("<field x=\"").Append(index.ToString(CultureInfo.InvariantCulture)).Append("\"/>");
		}

		xml.Append("</rowFields>");
		xml.Append(RowItems(schluessel, zeilenIndizes.Count));
		xml.Append("<colItems count=\"1\"><i/></colItems>");
		var df = pivot.DataFields[0];
		// Only "count" and "average" are written explicitly; any other aggregation omits the
		// attribute, and SpreadsheetML then takes the default subtotal, sum.
		var subtotal = df.Aggregation switch
		{
			"count" => " subtotal=\"count\"",
			"average" => " subtotal=\"average\"",
			_ => string.Empty
		};
		xml.Append("<dataFields count=\"1\"><dataField name=\"")
			.Append(XlsxWriter.EscapeAttribut(df.FieldName))
			.Append($"\" fld=\"{wertIndex.ToString(CultureInfo.InvariantCulture)}\"{subtotal} ")
			.Append("baseField=\"0\" baseItem=\"0\"/></dataFields>");
		xml.Append("</pivotTableDefinition>");
		return xml.ToString();
	}

	/// <summary>
	/// Each item writes only the levels that differ from the previous key, with r giving the number
	/// of leading levels repeated. For example, after [0,1] the key [0,2] yields &lt;i
	/// r="1"&gt;&lt;x v="2"/&gt;&lt;/i&gt;. Because keys are in first-seen order, only adjacent
	/// keys share a prefix.
	/// </summary>
	private static string RowItems(IReadOnlyList<int[]> schluessel, int ebenen)
	{
		var xml = new StringBuilder();
		xml.Append($"<rowItems count=\"{schluessel.Count.ToString(CultureInfo.InvariantCulture)}\">");
		int[]? vorher = null;
		foreach (var schlüssel in schluessel)
		{
			var gleich = 0;
			if (vorher is not null)
			{
				while (gleich < ebenen && vorher[gleich] == schlüssel[gleich])
				{
					gleich++;
				}
			}

			xml.Append(gleich > 0 ? "<i r=\"" + gleich.ToString(CultureInfo.InvariantCulture) + "\">" : "<i>");
			for (var index = gleich; index < ebenen; index++)
			{
				// An index of 0 is written as <x/>, since v defaults to 0 in SpreadsheetML.
				xml.Append(schlüssel[index] <= 0 ? "<x/>" : "<x v=\"" + schlüssel[index].ToString(CultureInfo.InvariantCulture) + "\"/>");
			}

			xml.Append("</i>");
			vorher = schlüssel;
		}

		xml.Append("</rowItems>");
		return xml.ToString();
	}

	/// <summary>
	/// Linear ordinal search returning the first match, or -1 when the name is absent.
	/// </summary>
	private static int IndexVon(IReadOnlyList<string> namen, string name)
	{
		for (var index = 0; index < namen.Count; index++)
		{
			if (string.Equals(namen[index], name, StringComparison.Ordinal))
			{
				return index;
			}
		}

		return -1;
	}

	private static string Deklaration() => "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

	/// <summary>
	/// Formats an A1-style range from 1-based row and column numbers.
	/// </summary>
	private static string Bereich(int r1, int c1, int r2, int c2) => Spalte(c1) + r1.ToString(CultureInfo.InvariantCulture) + ":" + Spalte(c2) + r2.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Converts a 1-based column number with bijective base 26, where the decrement before each
	/// digit makes 26 map to Z rather than A0. For example, 28 gives 27 → 'B', then 1 → 0 → 'A', so
	/// "AB"; values below 1 give "A".
	/// </summary>
	private static string Spalte(int spalte)
	{
		var text = string.Empty;
		for (var rest = Math.Max(1, spalte); rest > 0; rest /= 26)
		{
			rest--;
			text = (char)('A' + rest % 26) + text;
		}

		return text;
	}

	/// <summary>
	/// Accepts exactly two cell references joined by a colon, with any $ markers removed, so a
	/// single cell such as "A1" is rejected. The corners are normalised so r1 ≤ r2 and c1 ≤ c2; for
	/// example, "$D$5:B2" gives rows 2 to 5 and columns 2 to 4.
	/// </summary>
	public static bool TryParseRange(string range, out int r1, out int c1, out int r2, out int c2)
	{
		r1 = c1 = r2 = c2 = 0;
		if (string.IsNullOrWhiteSpace(range))
		{
			return false;
		}

		var teile = range.Replace("$", string.Empty, StringComparison.Ordinal).Split(':');
		if (teile.Length != 2 || !TryParseZelle(teile[0], out r1, out c1) || !TryParseZelle(teile[1], out r2, out c2))
		{
			return false;
		}

		if (r2 < r1)
		{
			(r1, r2) = (r2, r1);
		}

		if (c2 < c1)
		{
			(c1, c2) = (c2, c1);
		}

		return true;
	}

	private static bool TryParseZelle(string zelle, out int zeile, out int spalte)
	{
		zeile = 0;
		spalte = 0;
		var index = 0;
		// Letters are read as a bijective base-26 column, case-insensitive; for example, "AB12"
		// gives 1·26 + 2 = 28 and row 12.
		while (index < zelle.Length && char.IsAsciiLetter(zelle[index]))
		{
			spalte = spalte * 26 + (char.ToUpperInvariant(zelle[index]) - 'A' + 1);
			index++;
		}

		// Needs at least one letter followed by a positive row number; letters without digits or
		// digits without letters fail.
		return spalte > 0 && index < zelle.Length &&
			int.TryParse(zelle[index..], NumberStyles.Integer, CultureInfo.InvariantCulture, out zeile) &&
			zeile > 0;
	}

	/// <summary>
	/// Field names and record values are aligned by column offset within the source range.
	/// </summary>
	public sealed record Quelldaten(IReadOnlyList<string> Feldnamen, IReadOnlyList<IReadOnlyList<XlsxPivotWert>> Zeilen);
}

public sealed record XlsxPivotWert(string AlsText, double? Zahl)
{
	public static XlsxPivotWert Text(string text) => new(text, null);

	/// <summary>
	/// A cell counts as a number only if its type is Number and its value parses with the invariant
	/// culture; the original text is kept either way for shared items and string records.
	/// </summary>
	public static XlsxPivotWert Aus(XlsxWriteCell zelle) =>
		zelle.Type == XlsxCellType.Number && double.TryParse(zelle.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl)
			? new XlsxPivotWert(zelle.Value, zahl)
			: new XlsxPivotWert(zelle.Value, null);
}
