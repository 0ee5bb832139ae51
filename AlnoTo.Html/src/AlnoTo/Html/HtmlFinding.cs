namespace AlnoTo.Html;

/// <summary>
/// Ein einzelner Befund aus der Dateiueberpruefung. <paramref name="Severity"/> gibt die
/// Schwere an, <paramref name="Code"/> identifiziert den Befundtyp, <paramref name="Count"/>
/// zaehlt gleichartige Funde zu einer Zeile zusammen.
/// </summary>
/// <param name="Severity">Schwere (und Schwellenwert-Rang) des Befunds.</param>
/// <param name="Code">Stabiler Bezeichner, z.B. <c>"TOTE_LINKS"</c>.</param>
/// <param name="Message">Fertig formulierter, anzeigbarer Text (mit Stellenliste, falls vorhanden).</param>
/// <param name="Count">Anzahl der zusammengefassten Einzelfunde.</param>
public sealed record HtmlFinding(HtmlFindingSeverity Severity, string Code, string Message, int Count);
