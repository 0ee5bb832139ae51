using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>Der Wal-Index einer <c>*-shm</c>-Datei, fileformat2.html 4.</summary>
/// <remarks>
/// Alle Zahlen stehen in großer Folge (fileformat2.html 4.1) und werden durch
/// <see cref="BinaryPrimitives.ReadUInt32BigEndian(ReadOnlySpan{byte})" /> gelesen; nur die
/// Kennsumme liest ihre Wörter in der Folge, die die Kennzahl angibt.
/// 
/// Die <c>*-shm</c>-Datei wird nicht gelesen: der Index entsteht allein aus dem WAL, dessen
/// Rahmen hier nachgerechnet werden (fileformat2.html 4.3, 4.4).
/// 
/// Aus dem WAL wird nur der Teil eingerichtet, der <i>gültig</i> ist, von einem
/// Rahmenkopf mit Dateigrößen zur letzten solchen Rahmenkopf
/// (fileformat2.html 4.2.1; wal.c <c>walIndexRecover</c>). Auch der muss
/// bis zur Kennsumme stimmen (fileformat2.html 4.4).
/// </remarks>
internal sealed class Walindex
{
    /// <summary>Kennzahl für eine kleine Kennsumme, fileformat2.html 4.1, 4.4.</summary>
    internal const uint MagieKlein = 0x377f_0682;

    /// <summary>Kennzahl für eine große Kennsumme, fileformat2.html 4.1.</summary>
    internal const uint MagieGross = 0x377f_0683;

    /// <summary>Die einzige Format­fassung der WAL­datei, fileformat2.html 4.1.</summary>
    internal const uint Formatfassung = 3_007_000u;

    /// <summary>Der Kopf der WAL­datei, fileformat2.html 4.1.</summary>
    internal const int Kopflaenge = 32;

    /// <summary>Der Kopf eines Rahmens, fileformat2.html 4.3.</summary>
    internal const int Rahmenkopf = 24;

    private readonly Dictionary<uint, int> _seiten;

    private Walindex(
        IRohdatei datei,
        int seitengroesse,
        byte[] kopf,
        int rahmen,
        uint seitenzahl,
        Dictionary<uint, int> seiten)
    {
        // HoechsteSeite is the largest page number of any committed frame. It stays zero when the
        // map is empty.
        foreach (uint nr in seiten.Keys)
            HoechsteSeite = Math.Max(HoechsteSeite, nr);
        Datei = datei;
        Seitengroesse = seitengroesse;
        Kopf = kopf;
        Rahmen = rahmen;
        Seitenzahl = seitenzahl;
        _seiten = seiten;
    }

    /// <summary>Die WAL­datei.</summary>
    internal IRohdatei Datei { get; }

    /// <summary>Die Seiten­größe aus dem Kopf der WAL­datei.</summary>
    internal int Seitengroesse { get; }

    /// <summary>Der Kopf der WAL­datei, fileformat2.html 4.1.</summary>
    internal byte[] Kopf { get; }

    /// <summary>Die Zahl der gültigen Rahmen, von null an.</summary>
    internal int Rahmen { get; }

    /// <summary>
    /// Die Zahl der Seiten der Datei beim letzten gültigen Commit-Rahmen,
    /// fileformat2.html 4.2.1.
    /// </summary>
    internal uint Seitenzahl { get; }

    /// <summary>Die höchste Seite, deren jüngste Form das WAL enthält.</summary>
    internal uint HoechsteSeite { get; }

    /// <summary>Die Länge eines Rahmens: sein Kopf und seine Seite.</summary>
    internal int Rahmenlaenge => Rahmenkopf + Seitengroesse;

    /// <summary>Die Größe, die das WAL hätte, wenn nur die gültigen Rahmen in ihm stünden.</summary>
    internal long Ende => Kopflaenge + Rahmen * (long)(Rahmenkopf + Seitengroesse);

    /// <summary>
    /// Der Ort einer Seite im WAL: der Anfang ihres Inhalts, das ist nach dem Rahmenkopf
    /// (fileformat2.html 4.3). Nichts und <c>false</c>, wenn das WAL die Seite nicht enthält.
    /// </summary>
    internal bool Stelle(uint seite, out long stelle)
    {
        if (_seiten.TryGetValue(seite, out int rahmen))
        {
            // Example with page size 4096: frame 2 starts at 32 + 2 × 4120 = 8272, and its page
            // content starts 24 bytes later at 8296.
            stelle = Kopflaenge + rahmen * (long)(Rahmenkopf + Seitengroesse) + Rahmenkopf;
            return true;
        }
        stelle = 0;
        return false;
    }

    /// <summary>
    /// Liest das WAL und setzt den gültigen Teil seines Index ein; fileformat2.html 4.2.1.
    /// <c>null</c>, wenn es keinen gültigen Rahmen gibt. <paramref name="seitengroesse" /> ist
    /// <c>0</c> oder die Seiten­größe aus dem Kopf der Hauptdatei. Nach der muss eingetragen sein: hat
    /// das WAL eine andere — ob es von einer anderen Datei stammt oder der Kopf beschädigt ist —,
    /// ist es hier nichts.
    /// </summary>
    internal static Walindex Lies(IRohdatei wal, int seitengroesse)
    {
        long laenge = wal.Laenge;
        if (laenge < Kopflaenge)
            return null;

        var kopf = new byte[Kopflaenge];
        if (wal.Lies(0, kopf) < Kopflaenge)
            return null;

        uint magie = BinaryPrimitives.ReadUInt32BigEndian(kopf);
        if (magie is not (MagieKlein or MagieGross))
            return null;
        bool gross = magie == MagieGross;

        // The value at offset 8 is the page size. It must be a power of two from 512 to 65536, and
        // it must equal the main file's page size when that size is given.
        uint fassung = BinaryPrimitives.ReadUInt32BigEndian(kopf.AsSpan(8));
        if (fassung is < 512 or > 65_536 || !uint.IsPow2(fassung)
            || (seitengroesse != 0 && fassung != seitengroesse))
            return null;

        // The two running sums start at zero for the header and are never reset afterwards. Each
        // frame's checksum continues from the previous frame's, so one bad frame invalidates every
        // later one.
        uint s0 = 0, s1 = 0;
        Pruefsumme(kopf.AsSpan(0, 24), gross, ref s0, ref s1);
        if (s0 != BinaryPrimitives.ReadUInt32BigEndian(kopf.AsSpan(24))
            || s1 != BinaryPrimitives.ReadUInt32BigEndian(kopf.AsSpan(28)))
            return null;

        // The version is checked only after the header checksum has matched. A damaged header
        // therefore yields null, while an intact header of another version throws with code 14.
        uint version = BinaryPrimitives.ReadUInt32BigEndian(kopf.AsSpan(4));
        if (version != Formatfassung)
            // Keine Versionen früher oder später als 3007000; fileformat2.html 4.1.
            throw new SqliteException(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Das WAL hat die unbekannte Formatfassung {version} (bekannt ist {Formatfassung}, fileformat2.html 4.1)."),
                Sqlitecode.Cantopen);

        int seitengroesse0 = (int)fassung;
        int rahmenlaenge = Rahmenkopf + seitengroesse0;
        // Only complete frames count, and a trailing partial frame is ignored. With page size 4096
        // and a length of 32 + 2 × 4120 + 100, this gives 2.
        long moeglich = (laenge - Kopflaenge) / rahmenlaenge;

        var seiten = new Dictionary<uint, int>();
        // Frames since the last commit frame wait here. If no later commit frame follows them,
        // they never enter the index.
        var bisher = new List<(uint, int)>();
        // The rented array may be longer than requested, and only its first rahmenlaenge bytes are
        // used.
        byte[] puffer = ArrayPool<byte>.Shared.Rent(rahmenlaenge);
        int gueltig = 0;
        uint seitenzahl = 0;
        try
        {
            // The frame index is stored as int, hence the second limit.
            for (long nr = 0; nr < moeglich && nr < int.MaxValue; nr++)
            {
                var rahmen = puffer.AsSpan(0, rahmenlaenge);
                if (wal.Lies(Kopflaenge + nr * rahmenlaenge, rahmen) < rahmenlaenge)
                    break;

                // Beide Salze wie im Kopf; fileformat2.html 4.2.1 Punkt 4.
                if (!rahmen.Slice(8, 8).SequenceEqual(kopf.AsSpan(16, 8)))
                    break;

                // Only the first eight bytes of the frame header are summed, which are the page
                // number and the file size, along with the page content. The salts and the stored
                // sums themselves are not summed.
                Pruefsumme(rahmen.Slice(0, 8), gross, ref s0, ref s1);
                Pruefsumme(rahmen.Slice(Rahmenkopf, seitengroesse0), gross, ref s0, ref s1);
                if (s0 != BinaryPrimitives.ReadUInt32BigEndian(rahmen.Slice(16)))
                    // Die Kennsumme wächst entlang der Datei: widerspricht sie hier, geht eine noch
                    // später auch nicht zusammen; fileformat2.html 4.4.
                    break;
                if (s1 != BinaryPrimitives.ReadUInt32BigEndian(rahmen.Slice(20)))
                    break;

                uint seite = BinaryPrimitives.ReadUInt32BigEndian(rahmen);
                // Page number zero does not exist, so it ends the valid part.
                if (seite == 0)
                    break;
                bisher.Add((seite, (int)nr));

                uint dateigroesse = BinaryPrimitives.ReadUInt32BigEndian(rahmen.Slice(4));
                // Frames are applied in file order, so a later frame for the same page overwrites
                // an earlier one. Each page ends up mapped to its newest committed frame.
                if (dateigroesse != 0)
                {
                    // Ein gültiger Commit-Rahmen: erst die vorigen einrichten.
                    // fileformat2.html 4.2.1, wal.c walIndexRecover und walIndexAppend.
                    foreach ((uint s, int n) in bisher)
                        seiten[s] = n;
                    bisher.Clear();
                    // The valid part ends with the last commit frame. Frames after it are not
                    // counted even when their checksums match, and Ende and Stelle only reach this
                    // far.
                    gueltig = (int)nr + 1;
                    seitenzahl = dateigroesse;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(puffer);
        }

        // This is also null when frames exist but none of them is a commit frame.
        return gueltig == 0
            ? null
            : new Walindex(wal, seitengroesse0, kopf, gueltig, seitenzahl, seiten);
    }

    /// <summary>
    /// Rechnet eine Kennsumme über <paramref name="daten" />, fileformat2.html 4.4. Die Länge muss
    /// ein Vielfaches von acht sein; ein angebrochenes Stück am Ende bleibt unbeachtet.
    /// </summary>
    private static void Pruefsumme(ReadOnlySpan<byte> daten, bool gross, ref uint s0, ref uint s1)
    {
        uint a = s0, b = s1;
        for (int i = 0; i + 8 <= daten.Length; i += 8)
        {
            uint x, y;
            // MagieGross selects big-endian words and MagieKlein selects little-endian ones.
            if (gross)
            {
                x = BinaryPrimitives.ReadUInt32BigEndian(daten.Slice(i));
                y = BinaryPrimitives.ReadUInt32BigEndian(daten.Slice(i + 4));
            }
            else
            {
                x = BinaryPrimitives.ReadUInt32LittleEndian(daten.Slice(i));
                y = BinaryPrimitives.ReadUInt32LittleEndian(daten.Slice(i + 4));
            }
            // The sums wrap modulo 2^32, and b uses the a that was just updated. In a checked
            // context this line would throw on overflow.
            a += x + b;
            b += y + a;
        }
        s0 = a;
        s1 = b;
    }
}
