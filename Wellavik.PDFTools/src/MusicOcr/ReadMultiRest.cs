namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Ein Mehrtaktpausenzeichen: horizontaler Balken innerhalb eines Takts mit der
/// Taktzahl, sofern sie gelesen werden konnte.
/// </summary>
internal sealed record ReadMultiRest(int Left, int Right, double CentreX, int? Takte);
