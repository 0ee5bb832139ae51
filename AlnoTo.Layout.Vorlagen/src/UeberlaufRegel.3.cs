namespace AlnoTo.Layout.Vorlagen;

/// <summary>Verhalten, wenn ein Vorlagen-Element mehr Platz braucht als vorhanden ist.</summary>
public abstract record UeberlaufRegel
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these five rules are the
    /// complete set a switch has to handle.
    /// </summary>
    private UeberlaufRegel() { }

    /// <summary>Neue Seite, ggf. auf eigener Musterseite.</summary>
    public static UeberlaufRegel Folgeseite(string? musterseite = null) => new FolgeseiteRegel(musterseite);

    /// <summary>Kürzt an der angegebenen Marke, optional mit eigenem Stil.</summary>
    public static UeberlaufRegel Kuerzen(string marke, TextStyle? stil = null) => new KuerzenRegel(marke ?? string.Empty, stil);

    /// <summary>Weiter im nächsten Rahmen.</summary>
    public static UeberlaufRegel NaechsterRahmen { get; } = new NaechsterRahmenRegel();

    /// <summary>Überlauf wird gemeldet.</summary>
    public static UeberlaufRegel Melden { get; } = new MeldenRegel();

    /// <summary>Das Element wird geteilt.</summary>
    public static UeberlaufRegel Teilen { get; } = new TeilenRegel();

    internal sealed record NaechsterRahmenRegel : UeberlaufRegel;
    internal sealed record MeldenRegel : UeberlaufRegel;
    internal sealed record TeilenRegel : UeberlaufRegel;
    internal sealed record FolgeseiteRegel(string? Musterseite) : UeberlaufRegel;
    /// <summary>
    /// When created through Kuerzen, Marke is never null, because a null argument is stored as an
    /// empty string.
    /// </summary>
    internal sealed record KuerzenRegel(string Marke, TextStyle? Stil) : UeberlaufRegel;
}
