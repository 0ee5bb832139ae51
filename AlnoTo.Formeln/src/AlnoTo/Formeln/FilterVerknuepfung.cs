namespace AlnoTo.Formeln;

/// <summary>Verknüpfung zwischen zwei Filterbedingungen.</summary>
public enum FilterVerknuepfung : byte {
    /// <summary>
    /// Value 0, so an unset link between conditions defaults to Und.
    /// </summary>
    Und,
    Oder
}
