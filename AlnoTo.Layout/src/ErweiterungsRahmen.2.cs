namespace AlnoTo.Layout;

/// <summary>Kontext, den der Erzeuger eines <see cref="ErweiterungsRahmen"/> beim Bauen
/// seines Objekts erhält.</summary>
/// <param name="BlockIndex">Index des Blocks, für den das Objekt erzeugt wird.</param>
/// <param name="RecordTextPositions">Ob die Textpositionen des erzeugten Objekts
/// aufgezeichnet werden sollen.</param>
public readonly record struct ErweiterungsRahmenKontext(
    int BlockIndex,
    bool RecordTextPositions);

/// <summary>Registrierung einer Sonderrahmenart: der Name der Art und ein Erzeuger, der
/// aus dem <see cref="ErweiterungsRahmenKontext"/> das zugehörige <see cref="LayoutObject"/>
/// baut.</summary>
public sealed record ErweiterungsRahmen(
    string Art,
    Func<ErweiterungsRahmenKontext, LayoutObject> Erzeuge)
{
    /// <summary>Optionale Klon-Vorschrift für diese Registrierung.</summary>
    public Func<ErweiterungsRahmen, ErweiterungsRahmen>? Klonen { get; init; }

    /// <summary>Optionaler LaTeX-Formeltext dieser Rahmenart.</summary>
    public string? FormelLatex { get; init; }
}
