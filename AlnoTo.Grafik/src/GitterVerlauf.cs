using System;
using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Gitter-Farbverlauf (Shading Typ 4..7).
/// </summary>
/// <remarks>
/// <see cref="Daten"/> wird nicht kopiert; erstellen Sie Instanzen ueber <see cref="Verlauf.Gitter"/>.
/// </remarks>
public sealed class GitterVerlauf : Verlauf
{
    /// <summary>
    /// Arguments are stored as given. Verlauf.Gitter has limited typ to 4..7, excluded palette
    /// colour spaces, and required punkteJeZeile &gt;= 2 for type 5 only.
    /// </summary>
    internal GitterVerlauf(int typ, Farbraum farbraum, int bitsJeKoordinate, int bitsJeKomponente,
        int bitsJeKennung, double[] decode, int? punkteJeZeile, ReadOnlyMemory<byte> daten)
        : base(farbraum)
    {
        Typ = typ;
        BitsJeKoordinate = bitsJeKoordinate;
        BitsJeKomponente = bitsJeKomponente;
        BitsJeKennung = bitsJeKennung;
        Decode = decode;
        PunkteJeZeile = punkteJeZeile;
        // Daten shares the caller's buffer, so later changes to it are visible here.
        Daten = daten;
    }

    /// <summary>Shading-Typ (4..7).</summary>
    public int Typ { get; }

    /// <summary>Bits je Koordinate.</summary>
    public int BitsJeKoordinate { get; }

    /// <summary>Bits je Farbkomponente.</summary>
    public int BitsJeKomponente { get; }

    /// <summary>Bits je Kennung (Flag).</summary>
    public int BitsJeKennung { get; }

    /// <summary>Decode-Array.</summary>
    public IReadOnlyList<double> Decode { get; }

    /// <summary>Punkte je Zeile fuer Typ 5 (<c>&gt;= 2</c>).</summary>
    public int? PunkteJeZeile { get; }

    /// <summary>PDF-Stream-Daten, nicht kopiert.</summary>
    public ReadOnlyMemory<byte> Daten { get; }
}
