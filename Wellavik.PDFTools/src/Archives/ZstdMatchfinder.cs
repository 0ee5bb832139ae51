/*
 * Splits a byte range into Zstandard sequences by greedy LZ matching over hash chains. _kopf holds
 * the newest position for each 16-bit hash of four bytes, and _kette links each position to the
 * previous one with the same hash, so a chain walk visits candidates from nearest to farthest. The
 * chains live in the instance, so later Suche calls on the same buffer can match into earlier
 * ranges within _maxAbstand.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>Eine Sequenz: Zahl der vorangehenden Literale, Abstand und Laenge der Uebereinstimmung.</summary>
internal readonly record struct ZstdSequenz(int LiteralLaenge, int Abstand, int Laenge);

/// <summary>LZ-Suche mit Hash-Ketten fuer den eigenen Zstandard-Writer.</summary>
internal sealed class ZstdUebereinstimmungssucher
{
    internal const int MinLaenge = 4;
    private const int HashBits = 16;
    private readonly byte[] _daten;
    private readonly int[] _kopf;
    private readonly int[] _kette;
    private readonly int _tiefe;
    private readonly int _maxAbstand;

    internal ZstdUebereinstimmungssucher(byte[] daten, int maxAbstand, int tiefe)
    {
        _daten = daten;
        _maxAbstand = Math.Max(1, maxAbstand);
        _tiefe = Math.Max(1, tiefe);
        _kopf = new int[1 << HashBits];
        Array.Fill(_kopf, -1);
        _kette = new int[Math.Max(1, daten.Length)];
        Array.Fill(_kette, -1);
    }

    /// <summary>Zerlegt den Bereich in Sequenzen; sammelt nebenbei die Literale.</summary>
    internal (System.Collections.Generic.List<ZstdSequenz> Sequenzen, byte[] Literale) Suche(int von, int bis)
    {
        var sequenzen = new List<ZstdSequenz>();
        using var literale = new MemoryStream();
        // Example: for "abcabcabc" with von 0 and bis 9, positions 0 to 2 find nothing. Position 3
        // matches position 0 for six bytes, overlapping itself, which gives one sequence (3, 3, 6)
        // and the literals "abc".
        var anlauf = von;
        var pos = von;
        while (pos + MinLaenge <= bis)
        {
            // Kette vor dem Einfuegen absuchen, sonst findet jede Position sich selbst.
            var bestLaenge = 0;
            var bestAbstand = 0;
            var grenze = Math.Max(0, pos - _maxAbstand);
            var kandidat = _kopf[Hash(pos)];
            var tiefe = _tiefe;
            // Candidates only decrease along a chain, so the first one below grenze ends the walk.
            // The -1 end marker is always below grenze, since grenze is never negative. _tiefe
            // caps how many candidates are tried.
            while (kandidat >= grenze && tiefe-- > 0)
            {
                // A match may not run past bis, but it may overlap pos itself.
                var maxLaenge = bis - pos;
                if (bestLaenge >= maxLaenge)
                {
                    break;
                }
                // A candidate can only beat the best length if it also matches at offset
                // bestLaenge, so that byte is checked before the full compare. Hash collisions
                // yield short lengths, which the MinLaenge test discards.
                if (_daten[kandidat + bestLaenge] == _daten[pos + bestLaenge])
                {
                    var laenge = 0;
                    while (laenge < maxLaenge && _daten[kandidat + laenge] == _daten[pos + laenge])
                    {
                        laenge++;
                    }
                    if (laenge > bestLaenge)
                    {
                        bestLaenge = laenge;
                        bestAbstand = pos - kandidat;
                    }
                }
                kandidat = _kette[kandidat];
            }
            if (bestLaenge < MinLaenge)
            {
                Einfuegen(pos);
                pos++;
                continue;
            }
            var literalLaenge = pos - anlauf;
            literale.Write(_daten, anlauf, literalLaenge);
            sequenzen.Add(new ZstdSequenz(literalLaenge, bestAbstand, bestLaenge));

            // Alle ueberdeckten Positionen nachtragen; der Decoder kopiert die ganze Strecke.
            for (var i = 0; i < bestLaenge; i++)
            {
                Einfuegen(pos + i);
            }
            pos += bestLaenge;
            anlauf = pos;
        }
        // The last positions are still chained wherever four bytes exist in the whole buffer, so a
        // later range can match them.
        for (; pos < bis; pos++)
        {
            Einfuegen(pos);
        }
        literale.Write(_daten, anlauf, bis - anlauf);
        return (sequenzen, literale.ToArray());
    }

    private void Einfuegen(int pos)
    {
        // The hash reads four bytes, so positions closer than that to the buffer end are never
        // chained.
        if (pos + MinLaenge > _daten.Length)
        {
            return;
        }
        var hash = Hash(pos);
        _kette[pos] = _kopf[hash];
        _kopf[hash] = pos;
    }

    private int Hash(int pos)
    {
        // The four bytes are combined little-endian and multiplied by a fixed odd constant, and
        // the top 16 bits pick the head slot.
        var wert = _daten[pos] | (_daten[pos + 1] << 8) | (_daten[pos + 2] << 16) | (_daten[pos + 3] << 24);
        return (int)((uint)(wert * unchecked((int)0x9E3779B1)) >> (32 - HashBits));
    }
}
