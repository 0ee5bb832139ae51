namespace AlnoTo.Layout.Pdf;
using System.Text;
using AlnoTo.Layout.Vorlagen;
/// <summary>
/// Seriendruck: setzt eine Vorlage je Datensatz einer <see cref="DataMergeSource"/> mit ersetzten Platzhalterfeldern
/// und verbindet alle Ergebnisse zu einem PDF.
/// </summary>
public static class DataMerge {
	/// <summary>
	/// Erzeugt ein PDF, in dem <paramref name="template"/> fuer jeden Datensatz aus <paramref name="source"/> einmal gesetzt wird;
	/// ohne Datensatz wird die Vorlage einmal mit einem leeren Datensatz gesetzt.
	/// </summary>
	public static byte[] Generate(FlowDocument template, DataMergeSource source) {
		ArgumentNullException.ThrowIfNull(template, Strings.StringTable.Hq());
		ArgumentNullException.ThrowIfNull(source, Strings.StringTable.eN());
		// Capacity is at least 1, because an empty source still gets one provider below.
		var providers = new List<Func<string, string>>(Math.Max(1, source.Records.Count));
		foreach (var record in source.Records) {
			// The foreach variable is fresh on each iteration, so every lambda keeps its own
			// record.
			providers.Add(text => ReplaceFields(text, record));
		}
		// Kein Datensatz: ein einziger Durchlauf mit leerem Datensatz.
		if (providers.Count == 0) {
			providers.Add(static text => ReplaceFields(text, DataMergeRecord.Empty));
		}
		// One template pass per provider, in the order of source.Records.
		return FlowDocumentPdf.A(template, providers);
	}
	/// <summary>
	/// Ersetzt jedes Platzhalterfeld in <paramref name="value"/> durch den Wert des gleichnamigen Felds von <paramref name="record"/>;
	/// ein unbekanntes Feld wird entfernt, ein nicht geschlossenes bleibt stehen.
	/// </summary>
	internal static string ReplaceFields(string value, DataMergeRecord record) {
		// Null, empty, or text without an opening delimiter is returned unchanged.
		if (string.IsNullOrEmpty(value) || value.IndexOf(Strings.StringTable.HR(), StringComparison.Ordinal) < 0) {
			return value;
		}
		var sb = new StringBuilder(value.Length);
		var index = 0;
		string fieldValue = default;
		while (index < value.Length) {
			var start = value.IndexOf(Strings.StringTable.HR(), index, StringComparison.Ordinal);
			if (start < 0) {
				sb.Append(value, index, value.Length - index);
				break;
			}
			// The code takes both delimiters as two characters. The search starts after the
			// opener, so the closer cannot overlap it.
			var end = value.IndexOf(Strings.StringTable.Hr(), start + 2, StringComparison.Ordinal);
			if (end < 0) {
				// An unclosed field and all text after it are copied verbatim.
				sb.Append(value, index, value.Length - index);
				break;
			}
			sb.Append(value, index, start - index);
			// Whitespace inside the delimiters is ignored when looking up the name.
			var name = value[(start + 2)..end].Trim();
			sb.Append(record.TryGet(name, out fieldValue) ? fieldValue : string.Empty);
			index = end + 2;
		}
		return sb.ToString();
	}
}
