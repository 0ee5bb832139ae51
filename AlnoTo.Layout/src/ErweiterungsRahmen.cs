using System;

namespace AlnoTo.Layout;

/// <summary>
/// Beschreibt eine zusätzliche Rahmenart: eine Kennung und eine Funktion,
/// die den <see cref="LayoutObject"/>-Rahmen im Layout erzeugt.
/// </summary>
public sealed record ErweiterungsRahmen(string Art, Func<ErweiterungsRahmenKontext, LayoutObject> Erzeuge)
{
    /// <summary>Kennung der Rahmenart, etwa <c>planung/summe</c>.</summary>
    public string Art { get; init; } = Art;

    /// <summary>
    /// Erzeugt das Element aus dem <see cref="ErweiterungsRahmenKontext"/>.
    /// </summary>
    public Func<ErweiterungsRahmenKontext, LayoutObject> Erzeuge { get; init; } = Erzeuge;

    /// <summary>
    /// Optionale Funktion, die eine Kopie dieser Beschreibung liefert.
    /// </summary>
    public Func<ErweiterungsRahmen, ErweiterungsRahmen>? Klonen { get; init; }

    /// <summary>
    /// Optionaler LaTeX-Quelltext einer Formel.
    /// </summary>
    public string? FormelLatex { get; init; }
}

/// <summary>
/// Erzeugungskontext für <see cref="ErweiterungsRahmen"/> im Layout: der
/// Index des Blocks und ob Textpositionen aufgezeichnet werden.
/// </summary>
public readonly record struct ErweiterungsRahmenKontext(int BlockIndex, bool RecordTextPositions);
