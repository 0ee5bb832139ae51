namespace Wellavik.PDFTools.Visio;

/// <summary>Das Dateiformat.</summary>
internal enum VisioDateiFormat { Vsdx, Vdx, Vsd }

/// <summary>Die Art einer Form.</summary>
public enum VsdxShapeKind { Rectangle, Ellipse, Polyline, Polygon, Text, Group, CompoundPath, Path, Image }

/// <summary>Schweregrad einer Meldung.</summary>
public enum VsdxFindingSeverity { Info, Warning }

/// <summary>Die Art eines Farbverlaufs.</summary>
public enum VsdxGradientKind { Linear, Radial, Rectangle, Shape }

/// <summary>Bilddarstellungsart: Rasterbild oder eingebettete Metadatei.</summary>
public enum VsdxImageKind { Raster, Metafile }

/// <summary>Die Art eines Pfadsegments.</summary>
public enum VsdxSegmentKind { MoveTo, LineTo, CurveTo, Close }

/// <summary>Die waagrechte Textausrichtung.</summary>
public enum VsdxTextAlign { Left, Center, Right, Justify, Distributed }

/// <summary>Die senkrechte Textausrichtung.</summary>
public enum VsdxTextVerticalAlign { Top, Middle, Bottom }
