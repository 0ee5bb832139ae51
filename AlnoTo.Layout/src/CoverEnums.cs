namespace AlnoTo.Layout;

/// <summary>Aufbau eines Umschlags.</summary>
public enum CoverLayoutVariant
{
    /// <summary>Außen- und Innenbogen.</summary>
    OuterAndInnerSheet,

    /// <summary>Vier Einzelseiten.</summary>
    FourSinglePages,

    /// <summary>Broschur mit Klappen.</summary>
    SoftcoverWithFlaps,
}

/// <summary>Teilfläche eines Umschlags.</summary>
public enum CoverPanel
{
    /// <summary>Umschlagseite 1.</summary>
    U1,

    /// <summary>Umschlagseite 2.</summary>
    U2,

    /// <summary>Umschlagseite 3.</summary>
    U3,

    /// <summary>Umschlagseite 4.</summary>
    U4,

    /// <summary>Rücken außen.</summary>
    SpineOutside,

    /// <summary>Rücken innen.</summary>
    SpineInside,

    /// <summary>Vordere Klappe.</summary>
    FlapFront,

    /// <summary>Hintere Klappe.</summary>
    FlapBack,
}

/// <summary>Art einer Stanzlinie.</summary>
public enum DieLineKind
{
    /// <summary>Perforation.</summary>
    Perforation,

    /// <summary>Schnitt.</summary>
    Cut,

    /// <summary>Rillung.</summary>
    Crease,
}
