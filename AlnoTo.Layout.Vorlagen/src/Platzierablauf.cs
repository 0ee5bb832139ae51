namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Eine aus einer Vorlage erzeugte Seitenfolge.
/// </summary>
public sealed record Platzierablauf(IReadOnlyList<AblaufSchritt> Schritte)
{
    /// <summary>
    /// A positional record accepts null, so it is rejected here explicitly.
    /// </summary>
    public IReadOnlyList<AblaufSchritt> Schritte { get; } = Schritte ?? throw new ArgumentNullException(nameof(Schritte));

    /// <summary>Vorgabe ist DIN A4.</summary>
    public PageSize Seitengroesse { get; init; } = PageSize.A4;
    public string? Musterseite { get; init; }
    public Formatangaben? Kultur { get; init; }
}

/// <summary>Ein Schritt einer Platzierungsübersicht.</summary>
public abstract record AblaufSchritt
{
    /// <summary>
    /// Only types in this assembly can derive, which keeps the set of step kinds closed.
    /// </summary>
    private protected AblaufSchritt()
    {
    }
}

/// <summary>Fügt eine benannte Layoutvorlage mit ihrem Verschiebungspunkt ein.</summary>
public sealed record TeilvorlageSchritt(
    string Vorlage,
    double X,
    double Y,
    IReadOnlyDictionary<string, string>? Argumente = null) : AblaufSchritt;

/// <summary>Eine direkt platzierte Textzelle ausserhalb einer wiederverwendbaren Teilvorlage.</summary>
public sealed record FeldSchritt(
    string Text,
    double X,
    double Y,
    double Breite,
    double Hoehe) : AblaufSchritt
{
    public TextStyle? Stil { get; init; }
}
