namespace AlnoTo.Office.Mail;

/// <summary>
/// Ein einzelnes Ereignis eines Kalenders — Transport-Datensatz.
/// </summary>
public sealed record KalenderEreignis
{
    /// <summary>Die eindeutige ID des Ereignisses.</summary>
    public required string Uid { get; init; }
    /// <summary>Die Betreffzeile.</summary>
    public string Betreff { get; init; } = Localization.StringTable.GetString59();
    /// <summary>Der Ort.</summary>
    public string Ort { get; init; } = Localization.StringTable.GetString59();
    /// <summary>Die Beschreibung.</summary>
    public string Beschreibung { get; init; } = Localization.StringTable.GetString59();
    /// <summary>Der Beginn.</summary>
    public DateTime Beginn { get; init; }
    /// <summary>Das Ende.</summary>
    public DateTime Ende { get; init; }
    /// <summary>Ob das Ereignis ganztägig ist.</summary>
    public bool Ganztaegig { get; init; }
    /// <summary>Die Wiederholungsregel.</summary>
    public Terminserie? Serie { get; init; }
    /// <summary>Der Erinnerungsvorlauf.</summary>
    public TimeSpan? Erinnerung { get; init; }
    /// <summary>Die Kategorien.</summary>
    public IReadOnlyList<string> Kategorien { get; init; } = Array.Empty<string>();
}
