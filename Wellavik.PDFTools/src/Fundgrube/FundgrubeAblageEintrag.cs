namespace Wellavik.PDFTools.Fundgrube;

/// <summary>Ein Eintrag der Ablage: die Kennung, die Bytes von Akte und Kopie zusammen und die letzte Aenderung der Akte.</summary>
public readonly record struct FundgrubeAblageEintrag(string Kennung, long Bytes, DateTimeOffset Geaendert);
