namespace AlnoTo.Formeln;

/// <summary>Die Art eines Filters.</summary>
public enum FilterArt : byte
{
    Enthaelt,
    BeginntMit,
    EndetMit,
    Gleich,
    Ungleich,
    Kleiner,
    KleinerGleich,
    Groesser,
    GroesserGleich,
    Zwischen,
    InListe,
    Leer,
    NichtLeer
}

/// <summary>Wie mehrere Filter verknuepft werden.</summary>
public enum FilterVerknuepfung : byte
{
    /// <summary>
    /// Und is the first member, so a default FilterVerknuepfung is Und.
    /// </summary>
    Und,
    Oder
}
