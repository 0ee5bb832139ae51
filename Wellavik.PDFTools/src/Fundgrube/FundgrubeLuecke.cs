namespace Wellavik.PDFTools.Fundgrube;

/// <summary>
/// Eine festgestellte Luecke: welches Merkmal fehlt, mit welcher Meldung, an welcher Stelle.
/// </summary>
public sealed record FundgrubeLuecke(string Merkmal, string Meldung, string? Stelle = null);
