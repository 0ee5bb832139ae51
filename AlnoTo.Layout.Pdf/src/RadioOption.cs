namespace AlnoTo.Layout.Pdf;

/// <summary>Option einer Radio-Gruppe.</summary>
public sealed record RadioOption(string ExportValue, double X, double Y, double Width, double Height);
