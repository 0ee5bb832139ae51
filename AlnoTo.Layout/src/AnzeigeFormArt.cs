namespace AlnoTo.Layout;

/// <summary>Art einer Anzeigeform.</summary>
public enum AnzeigeFormArt
{
    /// <summary>Freier Pfad.</summary>
    Pfad,

    /// <summary>Rechteck.</summary>
    Rechteck,

    /// <summary>Ellipse.</summary>
    Ellipse,

    /// <summary>Linie.</summary>
    Linie,
}
