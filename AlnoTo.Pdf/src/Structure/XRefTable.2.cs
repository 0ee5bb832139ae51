namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Zusammengefuehrte Querverweis-Tabelle ueber die gesamte Aktualisierungs-Kette.
/// </summary>
/// <remarks>
/// Nach <c>/Prev</c> gelesene aeltere Abschnitte duerfen einen bereits bekannten Eintrag nicht ueberschreiben,
/// ausser der bekannte Eintrag ist frei.
/// </remarks>
public sealed class XRefTable
{
	private readonly Dictionary<int, XRefEntry> _entries = [];

	public int Count => _entries.Count;

	public IEnumerable<int> ObjectNumbers => _entries.Keys;

	/// <summary>
	/// The first entry for a number wins, so the newest section must be added first. A later
	/// section can only replace a free entry with a used one.
	/// </summary>
	public void Add(int number, XRefEntry entry)
	{
		if (!_entries.TryGetValue(number, out XRefEntry existing))
		{
			_entries[number] = entry;
		}
		else if (existing.Type == XRefEntryType.Free && entry.Type != XRefEntryType.Free)
		{
			_entries[number] = entry;
		}
	}

	public bool TryGet(int number, out XRefEntry entry) => _entries.TryGetValue(number, out entry!);
}
