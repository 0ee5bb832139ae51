/*
 * Holds an SVG placed on a page as raw bytes plus X, Y, Breite, Hoehe and an Einpassen flag; Folge
 * and Stil go to the AnzeigeElement base. Each value sits in a private readonly field that the
 * constructor fills and an init accessor can replace in a with expression. Deconstruct returns all
 * eight values in constructor order.
 */
using System;

namespace AlnoTo.Layout;

/// <summary>
/// Ein eingebettetes SVG innerhalb der Seite.
/// </summary>
public sealed record AnzeigeSvg : AnzeigeElement
{
    #region Attribute

    /// <summary>
    /// Record equality compares this field with ReadOnlyMemory equality, which matches the same
    /// underlying buffer and range, not equal byte contents.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _bytes;

    private readonly double _x;

    private readonly double _y;

    private readonly double _breite;

    private readonly double _hoehe;

    private readonly bool _einpassen;

    #endregion

    #region Konstruktoren

    public AnzeigeSvg(int Folge, AnzeigeStil Stil, ReadOnlyMemory<byte> Bytes,
        double X, double Y, double Breite, double Hoehe, bool Einpassen)
        : base(Folge, Stil)
    {
        this._bytes = Bytes;
        this._x = X;
        this._y = Y;
        this._breite = Breite;
        this._hoehe = Hoehe;
        this._einpassen = Einpassen;
    }

    #endregion

    #region Eigenschaften

    public ReadOnlyMemory<byte> Bytes { get => _bytes; init => _bytes = value; }

    public double X { get => _x; init => _x = value; }

    public double Y { get => _y; init => _y = value; }

    public double Breite { get => _breite; init => _breite = value; }

    public double Hoehe { get => _hoehe; init => _hoehe = value; }

    public bool Einpassen { get => _einpassen; init => _einpassen = value; }

    #endregion

    #region Methoden

    public void Deconstruct(out int Folge, out AnzeigeStil Stil, out ReadOnlyMemory<byte> Bytes,
        out double X, out double Y, out double Breite, out double Hoehe, out bool Einpassen)
    {
        Folge = this.Folge;
        Stil = this.Stil;
        Bytes = this.Bytes;
        X = this.X;
        Y = this.Y;
        Breite = this.Breite;
        Hoehe = this.Hoehe;
        Einpassen = this.Einpassen;
    }

    #endregion
}
