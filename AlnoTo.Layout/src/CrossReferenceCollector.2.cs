namespace AlnoTo.Layout;

/// <summary>
/// Sammelt Querverweis-Ziele mit ihrem Seitenindex; das erste Vorkommen eines Namens gilt.
/// </summary>
public sealed class CrossReferenceCollector
{
    private readonly System.Collections.Generic.Dictionary<string, int> _pageByName = new();

    public void Record(string name, int pageIndex)
    {
        // Null or empty names are dropped without error.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // TryAdd keeps the first page recorded for a name; later records are ignored.
        _pageByName.TryAdd(name, pageIndex);
    }

    /// <summary>Ziel → Seitenindex (0-basiert), jedes Ziel genau einmal, als Kopie.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, int> PagesByName =>
        new System.Collections.Generic.Dictionary<string, int>(_pageByName);
}
