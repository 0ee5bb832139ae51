/*
 * Collects the tiling patterns of a PDF page, merging identical ones and handing out resource
 * names. Register builds a key from the pattern's size, steps and content, and returns the
 * existing entry when the key is already present. Otherwise it stores a new entry whose name is a
 * fixed prefix plus a running number. BuildPatternObject later turns an entry into the pattern's
 * stream object.
 */
namespace AlnoTo.Layout.Pdf;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
/// <summary>
/// Ein registriertes Kachelmuster mit seinem Pattern-Ressourcennamen.
/// </summary>
public sealed record TilingPatternEntry(string ResourceName, TilingPattern Pattern);
/// <summary>
/// Verwaltet die auf einer PDF-Seite benutzten Kachelmuster-Objekte mit stabiler Pattern-Ressourcen-Nummerierung.
/// </summary>
public sealed class TilingPatternRegistry {
	/// <summary>
	/// Keys come from BuildKey, so two patterns with equal size, steps, content length and content
	/// hash share one entry.
	/// </summary>
	private readonly Dictionary<string, TilingPatternEntry> _entries = new Dictionary<string, TilingPatternEntry>(StringComparer.Ordinal); // Eintrag je Schlüssel
	/// <summary>
	/// Gibt eine schreibgeschützte Ansicht aller bislang registrierten Kachelmuster-Einträge zurück.
	/// </summary>
	public IReadOnlyList<TilingPatternEntry> Entries {
		get {
			// ToArray copies the values, so a list returned here does not change when later
			// patterns are registered.
			return new ReadOnlyCollection<TilingPatternEntry>(_entries.Values.ToArray());
		}
	}
	/// <summary>
	/// Registriert das angegebene Kachelmuster und gibt seinen Eintrag mit dem Ressourcennamen für Pattern-Aufrufe zurück.
	/// </summary>
	public TilingPatternEntry Register(TilingPattern pattern) {
		ArgumentNullException.ThrowIfNull(pattern, Strings.StringTable.HF());
		var key = BuildKey(pattern);
		TilingPatternEntry entry;
		if (_entries.TryGetValue(key, out entry)) { return entry; }
		// The number is the entry count plus one, so entries get 1, 2, 3 and so on. Nothing in
		// this class removes entries, so each name stays unique.
		entry = new TilingPatternEntry($"{Strings.StringTable.Ei()}{_entries.Count + 1}", pattern);
		_entries[key] = entry;
		return entry;
	}
	private static string BuildKey(TilingPattern pattern) {
		var hash = 2166136261;
		// FNV-1a 32-bit hash over the content bytes, using offset basis 2166136261 and prime
		// 16777619. The multiplication wraps around on overflow.
		foreach (var value in MusterPdf.PdfContent(pattern)) { hash = (hash ^ value) * 16777619u; }
		// Invariant culture keeps the number text the same under every current culture.
		return string.Create(CultureInfo.InvariantCulture, $"{pattern.Width.ToString(Strings.StringTable.Bq(), CultureInfo.InvariantCulture)}{Strings.StringTable.er()}{pattern.Height.ToString(Strings.StringTable.Bq(), CultureInfo.InvariantCulture)}{Strings.StringTable.er()}{pattern.XStep.ToString(Strings.StringTable.Bq(), CultureInfo.InvariantCulture)}{Strings.StringTable.er()}{pattern.YStep.ToString(Strings.StringTable.Bq(), CultureInfo.InvariantCulture)}{Strings.StringTable.er()}{MusterPdf.PdfContent(pattern).Length}{Strings.StringTable.er()}{hash}");
	}
	/// <summary>
	/// Baut den PDF-Typ 1-Musterstream fuer einen Registereintrag.
	/// </summary>
	public static PdfStream BuildPatternObject(TilingPatternEntry entry, bool compress) {
		ArgumentNullException.ThrowIfNull(entry, Strings.StringTable.gy());
		var pattern = entry.Pattern;
		// The four-number array spans from 0,0 to Width,Height, and the step values come directly
		// from the pattern.
		var dict = new PdfDictionary { [Strings.StringTable.j()] = new PdfName(Strings.StringTable.EV()), [Strings.StringTable.Ev()] = new PdfInteger(1), [Strings.StringTable.Hf()] = new PdfInteger(1), [Strings.StringTable.HG()] = new PdfInteger(1), [Strings.StringTable.o()] = new PdfArray(new ReadOnlyCollection<PdfObject>([new PdfReal(0), new PdfReal(0), new PdfReal(pattern.Width), new PdfReal(pattern.Height)])), [Strings.StringTable.Hg()] = new PdfReal(pattern.XStep), [Strings.StringTable.HH()] = new PdfReal(pattern.YStep), [Strings.StringTable.CL()] = new PdfDictionary() };
		// When compress is true, the content is Flate-encoded. Otherwise the raw content bytes are
		// stored.
		return compress ? FlateEncoder.CompressStream(dict, MusterPdf.PdfContent(pattern)) : new PdfStream(dict, MusterPdf.PdfContent(pattern));
	}
}
