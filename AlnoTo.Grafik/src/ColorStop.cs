using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Ein Farbstopp eines Verlaufs.
/// </summary>
/// <param name="Position">Lage auf dem Verlauf, 0 bis 1.</param>
/// <param name="Components">Die Farbkomponenten im Farbraum des Verlaufs.</param>
public sealed record ColorStop(double Position, IReadOnlyList<double> Components);
