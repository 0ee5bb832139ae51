namespace AlnoTo.Layout.Vorlagen;

/// <summary>Schwere einer während der Befüllung entdeckten Besonderheit.</summary>
public enum VorlagenFundSchwere
{
    /// <summary>Fehler.</summary>
    Fehler,

    /// <summary>Warnung.</summary>
    Warnung
}
