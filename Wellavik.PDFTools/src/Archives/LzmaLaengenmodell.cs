namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Die Waehlanzeiger eines LZMA-Laengenmodells: welches der drei Teilmodelle greift.
/// </summary>
internal sealed class LzmaLaengenModell
{
    /// <summary>Die Waehlanzeiger zwischen den Teilmodellen; von <see cref="SetzeZurueck"/> mit erfasst.</summary>
    public readonly ushort[] Wahl = new ushort[1];

    /// <summary>Die zweite Waehlanzeige.</summary>
    public readonly ushort[] Wahl2 = new ushort[1];

    /// <summary>Die Baeume mit drei Stellen je Positionszustand fuer kurze Laengen.</summary>
    public readonly ushort[] Niedrig = new ushort[1 << (LzmaModell.PositionsBitsMax + 3)];

    /// <summary>Die Baeume mit drei Stellen je Positionszustand fuer mittlere Laengen.</summary>
    public readonly ushort[] Mittel = new ushort[1 << (LzmaModell.PositionsBitsMax + 3)];

    /// <summary>Der Baum mit acht Stellen fuer lange Laengen.</summary>
    public readonly ushort[] Hoch = new ushort[1 << 8];

    /// <summary>
    /// Faengt das gesamte Modell von vorn an (Blockbeginn im Archiv).
    /// </summary>
    public void SetzeZurueck()
    {
        // The one-entry choice arrays are reset here too; leaving them out would carry adaptation
        // across blocks.
        LzmaRangeDecoder.SetzeZurueck(Wahl);
        LzmaRangeDecoder.SetzeZurueck(Wahl2);
        LzmaRangeDecoder.SetzeZurueck(Niedrig);
        LzmaRangeDecoder.SetzeZurueck(Mittel);
        LzmaRangeDecoder.SetzeZurueck(Hoch);
    }

    /// <summary>
    /// Liest eine Laenge oberhalb der Mindestlaenge.
    /// </summary>
    public int Lies(LzmaRangeDecoder leser, int positionsZustand)
    {
        // Values 0–7 use the low tree, 8–15 the middle tree and 16–271 the 8-bit high tree; adding
        // the minimum length 2 gives 2–273.
        if (leser.LiesBit(Wahl, 0) == 0)
        {
            // Each position state owns 8 entries of the shared array, of which a 3-bit tree uses
            // indices 1–7.
            return leser.LiesBaum(Niedrig, positionsZustand << 3, 3);
        }

        if (leser.LiesBit(Wahl2, 0) == 0)
        {
            return 8 + leser.LiesBaum(Mittel, positionsZustand << 3, 3);
        }

        return 16 + leser.LiesBaum(Hoch, 0, 8);
    }

    /// <summary>
    /// Schreibt eine bereits oberhalb der Mindestlaenge gemessene Laenge.
    /// </summary>
    public void Schreibe(LzmaRangeEncoder schreiber, int wert, int positionsZustand)
    {
        // The value must be 0–271 and is written with exactly the branch order that Lies reads.
        if (wert < 8)
        {
            schreiber.SchreibeBit(Wahl, 0, 0);
            schreiber.SchreibeBaum(Niedrig, positionsZustand << 3, 3, wert);
        }
        else if (wert < 16)
        {
            schreiber.SchreibeBit(Wahl, 0, 1);
            schreiber.SchreibeBit(Wahl2, 0, 0);
            schreiber.SchreibeBaum(Mittel, positionsZustand << 3, 3, wert - 8);
        }
        else
        {
            schreiber.SchreibeBit(Wahl, 0, 1);
            schreiber.SchreibeBit(Wahl2, 0, 1);
            schreiber.SchreibeBaum(Hoch, 0, 8, wert - 16);
        }
    }
}
