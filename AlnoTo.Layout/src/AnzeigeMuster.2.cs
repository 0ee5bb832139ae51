/*
 * Describes an immutable repeating pattern for one page: a Zelle of AnzeigeElement items plus
 * Breite, Hoehe, SchrittX and SchrittY. The constructor and Deconstruct use the same five values
 * in the same order, so positional deconstruction gives back exactly what was constructed.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Feststehendes Muster einer einzelnen Seite.
/// </summary>
public sealed record AnzeigeMuster
{
    #region Konstruktoren

    public AnzeigeMuster(double Breite, double Hoehe, double SchrittX, double SchrittY,
        IReadOnlyList<AnzeigeElement> Zelle)
    {
        this.Breite = Breite;
        this.Hoehe = Hoehe;
        this.SchrittX = SchrittX;
        this.SchrittY = SchrittY;
        // The list is stored as given, so record equality compares Zelle by list reference rather
        // than element by element.
        this.Zelle = Zelle;
    }

    #endregion

    #region Eigenschaften

    public double Breite { get; init; }

    public double Hoehe { get; init; }

    public double SchrittX { get; init; }

    public double SchrittY { get; init; }

    public IReadOnlyList<AnzeigeElement> Zelle { get; init; }

    #endregion

    #region Methoden

    public void Deconstruct(out double Breite, out double Hoehe, out double SchrittX,
        out double SchrittY, out IReadOnlyList<AnzeigeElement> Zelle)
    {
        Breite = this.Breite;
        Hoehe = this.Hoehe;
        SchrittX = this.SchrittX;
        SchrittY = this.SchrittY;
        Zelle = this.Zelle;
    }

    #endregion
}
