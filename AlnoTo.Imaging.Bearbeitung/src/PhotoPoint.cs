namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Ein Punkt in Bildkoordinaten der Quelle.</summary>
public readonly record struct PhotoPoint(double X, double Y);
