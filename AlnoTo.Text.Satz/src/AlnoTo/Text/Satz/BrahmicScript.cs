namespace AlnoTo.Text.Satz;

/// <summary>
/// The Brahmic scripts the cluster shaper covers.
/// </summary>
internal enum BrahmicScript
{
/// <summary>
/// Explicit values keep each script's number fixed if members are reordered.
/// </summary>
Tamil = 0,
Bengali = 1,
Malayalam = 2,
Telugu = 3,
Kannada = 4,
Khmer = 5,
Myanmar = 6,
}
