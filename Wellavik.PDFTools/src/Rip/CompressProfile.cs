namespace Wellavik.PDFTools.Rip;

/// <summary>Die Punktform der Rasterung.</summary>
public enum SpotFunction { Round, Ellipse, Diamond, Line }

/// <summary>Das Rasterverfahren.</summary>
public enum ScreeningMethod { Amplitude, Frequency }
