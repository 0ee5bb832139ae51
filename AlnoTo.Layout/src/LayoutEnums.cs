namespace AlnoTo.Layout;

/// <summary>Wiederholung eines Hintergrundbilds.</summary>
public enum BackgroundRepeat
{
    /// <summary>Keine Wiederholung.</summary>
    None,

    /// <summary>Waagrecht wiederholen.</summary>
    RepeatX,

    /// <summary>Senkrecht wiederholen.</summary>
    RepeatY,

    /// <summary>In beide Richtungen wiederholen.</summary>
    Both,
}

/// <summary>Waagrechte Ausrichtung eines Kastens.</summary>
public enum BoxAlignment
{
    /// <summary>Links.</summary>
    Left,

    /// <summary>Mittig.</summary>
    Center,

    /// <summary>Rechts.</summary>
    Right,
}

/// <summary>Form eines Beschneidungspfads.</summary>
public enum ClipShapeKind
{
    /// <summary>Eingerücktes Rechteck.</summary>
    Inset,

    /// <summary>Kreis.</summary>
    Circle,

    /// <summary>Polygon.</summary>
    Polygon,
}

/// <summary>Linienführung eines Verbinders.</summary>
public enum ConnectorRouting
{
    /// <summary>Gerade.</summary>
    Straight,

    /// <summary>Rechtwinklig.</summary>
    Orthogonal,

    /// <summary>Gekrümmt.</summary>
    Curved,
}

/// <summary>Andockpunkt eines Verbinders.</summary>
public enum GluePoint
{
    /// <summary>Automatisch.</summary>
    Auto,

    /// <summary>Links.</summary>
    Left,

    /// <summary>Rechts.</summary>
    Right,

    /// <summary>Oben.</summary>
    Top,

    /// <summary>Unten.</summary>
    Bottom,

    /// <summary>Oben links.</summary>
    TopLeft,

    /// <summary>Oben rechts.</summary>
    TopRight,

    /// <summary>Unten links.</summary>
    BottomLeft,

    /// <summary>Unten rechts.</summary>
    BottomRight,

    /// <summary>Mitte.</summary>
    Center,
}

/// <summary>Verhalten einer Gruppe bei Größenänderung.</summary>
public enum GroupResizeMode
{
    /// <summary>Proportional skalieren.</summary>
    Proportional,

    /// <summary>Am Anfang verankert.</summary>
    Start,

    /// <summary>Am Ende verankert.</summary>
    End,

    /// <summary>Mittig verankert.</summary>
    Center,

    /// <summary>Gestreckt.</summary>
    Stretch,
}

/// <summary>Ausrichtung einer Hilfslinie.</summary>
public enum GuideOrientation
{
    /// <summary>Senkrecht.</summary>
    Vertical,

    /// <summary>Waagrecht.</summary>
    Horizontal,
}

/// <summary>Art eines IDML-XML-Inhalts.</summary>
public enum IdmlXmlContentKind
{
    /// <summary>Kein Inhalt.</summary>
    None,

    /// <summary>Textabschnitt.</summary>
    Story,

    /// <summary>Grafik.</summary>
    Graphic,

    /// <summary>Element.</summary>
    Item,
}

/// <summary>Verankerung eines Bilds im Rahmen.</summary>
public enum ImageAnchor
{
    /// <summary>Oben links.</summary>
    TopLeft,

    /// <summary>Oben Mitte.</summary>
    TopCenter,

    /// <summary>Oben rechts.</summary>
    TopRight,

    /// <summary>Mitte links.</summary>
    MiddleLeft,

    /// <summary>Mitte.</summary>
    Center,

    /// <summary>Mitte rechts.</summary>
    MiddleRight,

    /// <summary>Unten links.</summary>
    BottomLeft,

    /// <summary>Unten Mitte.</summary>
    BottomCenter,

    /// <summary>Unten rechts.</summary>
    BottomRight,
}

/// <summary>Einpassung eines Bilds in den Rahmen.</summary>
public enum ImageFit
{
    /// <summary>Gestreckt.</summary>
    Stretch,

    /// <summary>An Breite angepasst.</summary>
    FitWidth,

    /// <summary>An Höhe angepasst.</summary>
    FitHeight,

    /// <summary>Vollständig sichtbar.</summary>
    Contain,

    /// <summary>Rahmen vollständig gefüllt.</summary>
    Cover,
}

/// <summary>Art einer Anmerkung im Layout.</summary>
public enum LayoutAnnotationKind
{
    /// <summary>Notiz.</summary>
    Note,

    /// <summary>Hervorhebung.</summary>
    Highlight,

    /// <summary>Unterstreichung.</summary>
    Underline,

    /// <summary>Durchstreichung.</summary>
    StrikeOut,

    /// <summary>Wellenlinie.</summary>
    Squiggly,

    /// <summary>Freier Text.</summary>
    FreeText,

    /// <summary>Rechteck.</summary>
    Square,

    /// <summary>Kreis.</summary>
    Circle,

    /// <summary>Polygon.</summary>
    Polygon,

    /// <summary>Linienzug.</summary>
    PolyLine,

    /// <summary>Linie.</summary>
    Line,
}
