namespace AlnoTo.Layout;

/// <summary>Horizontaler Ankerbezugsbereich.</summary>
public enum AnchorHorizontalReference
{
    /// <summary>Bezug auf die Spalte.</summary>
    Column,

    /// <summary>Bezug auf die Seite.</summary>
    Page,

    /// <summary>Bezug auf den Satzspiegel.</summary>
    Margin,

    /// <summary>Bezug auf den linken Rand.</summary>
    LeftMargin,

    /// <summary>Bezug auf den rechten Rand.</summary>
    RightMargin,

    /// <summary>Bezug auf den Innenrand.</summary>
    InsideMargin,

    /// <summary>Bezug auf den Außenrand.</summary>
    OutsideMargin,

    /// <summary>Bezug auf das Zeichen.</summary>
    Character,

    /// <summary>Bezug auf den Absatz.</summary>
    Paragraph,

    /// <summary>Bezug auf die Zeile.</summary>
    Line,

    /// <summary>Kein Bezug angegeben.</summary>
    Unspecified,
}

/// <summary>Vertikaler Ankerbezugsbereich.</summary>
public enum AnchorVerticalReference
{
    /// <summary>Bezug auf den Absatz.</summary>
    Paragraph,

    /// <summary>Bezug auf die Seite.</summary>
    Page,

    /// <summary>Bezug auf den Satzspiegel.</summary>
    Margin,

    /// <summary>Bezug auf den oberen Rand.</summary>
    TopMargin,

    /// <summary>Bezug auf den unteren Rand.</summary>
    BottomMargin,

    /// <summary>Bezug auf den Innenrand.</summary>
    InsideMargin,

    /// <summary>Bezug auf den Außenrand.</summary>
    OutsideMargin,

    /// <summary>Bezug auf die Zeile.</summary>
    Line,

    /// <summary>Kein Bezug angegeben.</summary>
    Unspecified,
}

/// <summary>Gespeicherter Ausrichtungswert.</summary>
public enum AnchorAlignment
{
    /// <summary>Wert nicht festgelegt.</summary>
    None,

    /// <summary>Ausrichtung an Anfang.</summary>
    Start,

    /// <summary>Ausrichtung an Mitte.</summary>
    Center,

    /// <summary>Ausrichtung an Ende.</summary>
    End,

    /// <summary>Innenausrichtung.</summary>
    Inside,

    /// <summary>Außenausrichtung.</summary>
    Outside,
}
