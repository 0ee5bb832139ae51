namespace AlnoTo.Layout;

/// <summary>
/// Ein Schritt eines Pfades; Koordinaten in Punkten.
/// </summary>
/// <param name="Art">Die Art des Schrittes.</param>
/// <param name="X1">Erste X-Koordinate.</param>
/// <param name="Y1">Erste Y-Koordinate.</param>
/// <param name="X2">Zweite X-Koordinate.</param>
/// <param name="Y2">Zweite Y-Koordinate.</param>
/// <param name="X3">Dritte X-Koordinate.</param>
/// <param name="Y3">Dritte Y-Koordinate.</param>
public readonly record struct PfadSchritt(
    PfadSchrittArt Art,
    double X1,
    double Y1,
    double X2,
    double Y2,
    double X3,
    double Y3);
