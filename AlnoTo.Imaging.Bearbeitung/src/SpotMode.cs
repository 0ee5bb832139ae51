namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Die Reparatur-Methode einer Bereichsreparatur (crs:SpotType heal oder clone).</summary>
public enum SpotMode
{
    /// <summary>Verblendet die Quelle mit der Umgebung.</summary>
    Heal,
    /// <summary>Mischt die Quelle nach der Deckung ein.</summary>
    Clone,
}
