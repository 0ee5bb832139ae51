namespace AlnoTo.Layout.Vorlagen;

/// <summary>Wie schwer ein Befund wiegt.</summary>
public enum VorlagenFundSchwere
{
    /// <summary>Ein Hinweis, der die Vorlage nicht bricht.</summary>
    Info,

    /// <summary>Etwas, das vermutlich nicht wie gewollt wirkt.</summary>
    Warnung,

    /// <summary>Ein Fehler, der die Vorlage unbrauchbar macht.</summary>
    Stoerung
}

/// <summary>Ein Befund aus dem Prüflauf einer Vorlage.</summary>
/// <param name="Schwere">Wie schwer der Befund wiegt.</param>
/// <param name="Stelle">Wo der Befund auftritt.</param>
/// <param name="Meldung">Der Wortlaut des Befunds.</param>
public sealed record VorlagenFund(VorlagenFundSchwere Schwere, string Stelle, string Meldung)
{
    /// <summary>
    /// The severity prints by name, e.g. "Warnung: Kopf: Feld fehlt". An empty Stelle still leaves
    /// both separators in place.
    /// </summary>
    public override string ToString() => $"{Schwere}: {Stelle}: {Meldung}";
}
