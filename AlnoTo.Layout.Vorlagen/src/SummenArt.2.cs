namespace AlnoTo.Layout.Vorlagen;

/// <summary>Ausgewertete Funktion einer Summenzeile.</summary>
public enum SummenArt
{
    /// <summary>Summe der Zahlenwerte.</summary>
    Summe,

    /// <summary>Anzahl der vorhandenen Werte.</summary>
    Anzahl,

    /// <summary>arithmetisches Mittel der Zahlenwerte.</summary>
    Mittel,

    /// <summary>kleinster Wert.</summary>
    Min,

    /// <summary>größter Wert.</summary>
    Max
}
