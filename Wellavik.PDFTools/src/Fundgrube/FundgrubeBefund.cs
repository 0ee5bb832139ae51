namespace Wellavik.PDFTools.Fundgrube;

/// <summary>
/// Der Befund einer Datengrenze: in welchem Format, in welcher Richtung, mit welchen Luecken.
/// </summary>
public sealed record FundgrubeBefund(
    string Format,
    FundgrubeRichtung Richtung,
    string? Quelldateiname,
    string? Version,
    IReadOnlyList<FundgrubeLuecke> Luecken);
