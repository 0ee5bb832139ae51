namespace AlnoTo.Layout;

/// <summary>Diagrammtyp.</summary>
public enum ChartKind
{
    /// <summary>Senkrechtes oder waagrechtes Balkendiagramm.</summary>
    Bar,
    /// <summary>Liniendiagramm.</summary>
    Line,
    /// <summary>Tortendiagramm.</summary>
    Pie,
    /// <summary>Flächendiagramm.</summary>
    Area,
    /// <summary>Ringdiagramm.</summary>
    Doughnut,
    /// <summary>Streudiagramm.</summary>
    Scatter,
    /// <summary>Blasendiagramm.</summary>
    Bubble,
    /// <summary>Netzdiagramm.</summary>
    Radar,
    /// <summary>Kursdiagramm.</summary>
    Stock,
}

/// <summary>Schnittpunkt einer Diagrammachse.</summary>
public enum ChartAxisCrosses
{
    /// <summary>Automatisch bei null.</summary>
    AutoZero,
    /// <summary>Am Minimum.</summary>
    Min,
    /// <summary>Am Maximum.</summary>
    Max,
}

/// <summary>Richtung der Balken.</summary>
public enum ChartBarDirection
{
    /// <summary>Senkrechte Säulen.</summary>
    Column,
    /// <summary>Waagrechte Balken.</summary>
    Bar,
}

/// <summary>Richtung der Fehlerbalken.</summary>
public enum ChartErrorBarDirection
{
    /// <summary>In beide Richtungen.</summary>
    Both,
    /// <summary>Nur positiv.</summary>
    Plus,
    /// <summary>Nur negativ.</summary>
    Minus,
}

/// <summary>Berechnungsart der Fehlerbalken.</summary>
public enum ChartErrorBarKind
{
    /// <summary>Fester Wert.</summary>
    FixedValue,
    /// <summary>Prozentwert.</summary>
    Percentage,
    /// <summary>Standardabweichung.</summary>
    StandardDeviation,
    /// <summary>Standardfehler.</summary>
    StandardError,
}

/// <summary>Gruppierung der Datenreihen.</summary>
public enum ChartGrouping
{
    /// <summary>Nebeneinander.</summary>
    Clustered,
    /// <summary>Gestapelt.</summary>
    Stacked,
    /// <summary>Gestapelt auf 100 %.</summary>
    PercentStacked,
}

/// <summary>Position der Datenbeschriftung.</summary>
public enum ChartLabelPosition
{
    /// <summary>Automatisch.</summary>
    Auto,
    /// <summary>Mittig.</summary>
    Center,
    /// <summary>Innen am Ende.</summary>
    InsideEnd,
    /// <summary>Innen an der Basis.</summary>
    InsideBase,
    /// <summary>Außen am Ende.</summary>
    OutsideEnd,
    /// <summary>Oberhalb.</summary>
    Above,
    /// <summary>Unterhalb.</summary>
    Below,
    /// <summary>Links.</summary>
    Left,
    /// <summary>Rechts.</summary>
    Right,
}

/// <summary>Position der Legende.</summary>
public enum ChartLegendPosition
{
    /// <summary>Rechts.</summary>
    Right,
    /// <summary>Links.</summary>
    Left,
    /// <summary>Oben.</summary>
    Top,
    /// <summary>Unten.</summary>
    Bottom,
    /// <summary>Oben rechts.</summary>
    TopRight,
}

/// <summary>Symbol der Datenpunkte.</summary>
public enum ChartMarkerSymbol
{
    /// <summary>Kein Symbol.</summary>
    None,
    /// <summary>Kreis.</summary>
    Circle,
    /// <summary>Quadrat.</summary>
    Square,
    /// <summary>Raute.</summary>
    Diamond,
    /// <summary>Dreieck.</summary>
    Triangle,
    /// <summary>Kreuz.</summary>
    X,
    /// <summary>Stern.</summary>
    Star,
    /// <summary>Strich.</summary>
    Dash,
    /// <summary>Punkt.</summary>
    Dot,
    /// <summary>Pluszeichen.</summary>
    Plus,
}

/// <summary>Darstellung eines Netzdiagramms.</summary>
public enum ChartRadarStyle
{
    /// <summary>Nur Linien.</summary>
    Standard,
    /// <summary>Linien mit Datenpunkten.</summary>
    Marker,
    /// <summary>Gefüllte Fläche.</summary>
    Filled,
}

/// <summary>Art der Achsenstriche.</summary>
public enum ChartTickMark
{
    /// <summary>Keine Striche.</summary>
    None,
    /// <summary>Innen.</summary>
    Inside,
    /// <summary>Außen.</summary>
    Outside,
    /// <summary>Kreuzend.</summary>
    Cross,
}

/// <summary>Art einer Trendlinie.</summary>
public enum ChartTrendlineKind
{
    /// <summary>Linear.</summary>
    Linear,
    /// <summary>Exponentiell.</summary>
    Exponential,
    /// <summary>Logarithmisch.</summary>
    Logarithmic,
    /// <summary>Polynomisch.</summary>
    Polynomial,
    /// <summary>Potenz.</summary>
    Power,
    /// <summary>Gleitender Durchschnitt.</summary>
    MovingAverage,
}
