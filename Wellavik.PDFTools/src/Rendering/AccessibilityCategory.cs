namespace Wellavik.PDFTools.Rendering;

/// <summary>Befundkategorie (STRKRV007 FS 14).</summary>
public enum AccessibilityCategory { Structural, ReadingOrder, AltText, Contrast }
