namespace AlnoTo.Pdf.Pages;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using System;
using System.Collections.Generic;

/// <summary>
/// Kopiert Objektgraphen aus einem Quelldokument in einen Zielspeicher und merkt sich
/// bereits kopierte Referenzen in einer Karte.
/// </summary>
public static class ObjectGraphCopy
{
	/// <summary>Maximale Rekursionstiefe beim Kopieren, gegen endlose Verschachtelung.</summary>
	public const int MaxDepth = 100;

	/// <summary>Maximale Länge der Elternkette bei der Vererbungsauflösung, gegen Zyklen.</summary>
	public const int MaxParentChainDepth = 50;

	/// <summary>
	/// Kopiert einen Wert aus der Quelle in den Zielspeicher und gibt den kopierten Wert zurück.
	/// </summary>
	/// <param name="source">Das Quelldokument.</param>
	/// <param name="value">Der zu kopierende Wert (Referenz, Wörterbuch, Array, Stream, einfacher Wert oder null).</param>
	/// <param name="target">Der Zielspeicher, in den die Kopie geschrieben wird.</param>
	/// <param name="map">Karte `(Quell-Objektnummer -> Zielreferenz)` der bereits kopierten Objekte.</param>
	/// <param name="depth">Die aktuelle Rekursionstiefe.</param>
	/// <returns>Der kopierte Wert, <see cref="PdfNull"/> bei null oder zu großer Tiefe.</returns>
	public static PdfObject CopyValue(PdfDocument source, PdfObject? value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(target);
		ArgumentNullException.ThrowIfNull(map);
		return CopyValueCore(source, value, target, map, depth);
	}

	/// <summary>Kern von <see cref="CopyValue"/> ohne Argumentprüfung.</summary>
	private static PdfObject CopyValueCore(PdfDocument source, PdfObject? value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
	{
		if (value is null)
			return PdfNull.Instance;

		if (value is PdfReference reference)
		{
			// The map is keyed by object number only, so the generation number is not compared.
			if (map.TryGetValue(reference.Id.Number, out var existing))
				return existing;

			// The target slot is reserved and mapped before its content is copied. A cycle back to
			// the same object then returns this reference instead of recursing forever.
			var reserved = target.Reserve();
			map[reference.Id.Number] = reserved;
			PdfObject? resolved;
			try
			{ resolved = source.Resolver.GetObject(reference.Id); }
			catch (Exception ex) when (IsRecoverable(ex))
			{ resolved = null; }
			target.Set(reserved, resolved is null ? PdfNull.Instance : CopyInlineCore(source, resolved, target, map, depth + 1));
			return reserved;
		}

		return CopyInlineCore(source, value, target, map, depth);
	}

	/// <summary>Kopiert einen Wert tief; enthaltene Referenzen werden über die Karte kopiert.</summary>
	public static PdfObject CopyInline(PdfDocument source, PdfObject value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(value);
		ArgumentNullException.ThrowIfNull(target);
		ArgumentNullException.ThrowIfNull(map);
		return CopyInlineCore(source, value, target, map, depth);
	}

	/// <summary>Kern von <see cref="CopyInline"/> ohne Argumentprüfung.</summary>
	private static PdfObject CopyInlineCore(PdfDocument source, PdfObject value, PdfObjectStore target, Dictionary<int, PdfReference> map, int depth)
	{
		// Past MaxDepth the value becomes PdfNull, so deeper parts of the graph are dropped
		// without an error.
		if (depth > MaxDepth)
			return PdfNull.Instance;

		if (value is PdfReference r)
			return CopyValueCore(source, r, target, map, depth);

		if (value is PdfDictionary d)
		{
			var clone = new PdfDictionary();
			foreach (var (key, entry) in d.Entries)
				clone[key] = CopyValueCore(source, entry, target, map, depth + 1);
			return clone;
		}

		if (value is PdfArray arr)
		{
			var clone = new PdfArray();
			foreach (var entry in arr)
				clone.Add(CopyValueCore(source, entry, target, map, depth + 1));
			return clone;
		}

		// Past the limit the dictionary comes back as PdfNull, and the stream is dropped with it.
		if (value is PdfStream s)
			return CopyInlineCore(source, s.Dictionary, target, map, depth + 1) is PdfDictionary sd
				? new PdfStream(sd, s.RawData.ToArray())
				: PdfNull.Instance;

		// Simple values are returned as the same instance, not cloned.
		return value;
	}

	/// <summary>
	/// Sucht einen vererbten Eintrag in der Elternkette einer Seite.
	/// </summary>
	/// <param name="source">Das Quelldokument.</param>
	/// <param name="page">Das Seitenwörterbuch, bei dessen Eltern die Suche beginnt.</param>
	/// <param name="key">Der gesuchte Schlüssel.</param>
	/// <returns>Der Wert beim ersten Elternteil mit diesem Schlüssel oder null, wenn keiner ihn hat.</returns>
	public static PdfObject? FindInheritedValue(PdfDocument source, PdfDictionary page, string key)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(page);
		// The search starts at the parent; the page's own entry is not checked here.
		if (source.Resolver.Resolve(page["Parent"]) is not PdfDictionary parent)
			return null;
			var steps = 0;
		// Because steps is post-incremented and compared with <=, up to 51 parents are visited.
		while (parent is not null && steps++ <= MaxParentChainDepth)
				{
					// ContainsKey is used, so the nearest parent that has the key wins, whatever
					// value it holds.
					if (parent.ContainsKey(key))
						return parent[key];

			parent = source.Resolver.Resolve(parent["Parent"]) as PdfDictionary;
		}
		return null;
	}

	/// <summary>Liefert, ob nach der Ausnahme weitergearbeitet werden kann (alle außer Speicher- und Stapelüberlauf).</summary>
	public static bool IsRecoverable(Exception exception)
		=> exception is not OutOfMemoryException
			and not StackOverflowException;
}
