using System.Buffers.Binary;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>Der Kopf sind die ersten 100 Bytes der Datei (fileformat2.html §1.3).</summary>
/// <remarks>Die Zahlen dahinter: Schreibfassung (18), Lesefassung (19), ungenützte
/// Pufferanteile (20), Änderungszähler (24), Seitenzahl im Kopf (28), erste Stammseite der
/// Freiliste (32), Blätter der Freiliste (36), Schemacookie (40), Schemaformat (44),
/// Cachegrösse (48), grösste Wurzelseite (52), Kodierung (56), `user_version` (60), Inkremell
/// (64), ApplicationId (68), `gueltig_fuer` (92), SQLite-Fassung (96)</remarks>
internal sealed class Dateikopf
{
    /// <summary>Der Kopf umfasst 100 Bytes.</summary>
    internal const int Laenge = 100;

    /// <summary>
    /// Wo die Sperrbytes liegen: an der Gigabytegrenze (PENDING_BYTE).
    /// </summary>
    internal const long Sperrstelle = 1_073_741_824L;

    /// <summary>Die vorgegebene Seitengrösse (`SQLITE_DEFAULT_PAGE_SIZE`).</summary>
    internal const int VorgabeSeitengroesse = 4096;

    /// <summary>Die `SQLite format 3`-Kennung: 15 Buchstaben und ein Null-Byte.</summary>
    private static ReadOnlySpan<byte> Magie => "SQLite format 3\0"u8;

    /// <summary>
    /// Instances come only from Lies or FuerLeereDatei.
    /// </summary>
    private Dateikopf()
    {
    }

    /// <summary>Ob die Datei kein einziges Byte hat: eine neue DB.</summary>
    internal bool Leer { get; private init; }

    /// <summary>Die Seitengrösse in Bytes: 512 bis 65536, eine Zweierpotenz.</summary>
    internal int Seitengroesse { get; private init; }

    /// <summary>Die Pufferanteile am Seitenende.</summary>
    internal int Reserviert { get; private init; }

    /// <summary>Die nutzbare Länge einer Seite (fileformat2.html §1.3.2).</summary>
    internal int Nutzbar => Seitengroesse - Reserviert;

    /// <summary>Die Schreibfassung: über 2 nur lesbar.</summary>
    internal byte Schreibfassung { get; private init; }

    /// <summary>Die Lesefassung: mehr als 2 heisst: diese Engine kann die Datei nicht lesen.</summary>
    internal byte Lesefassung { get; private init; }

    /// <summary>Der Änderungszähler.</summary>
    internal uint Aenderungszaehler { get; private init; }

    /// <summary>Die Grösse in Seiten so wie der Kopf sie angibt.</summary>
    internal uint SeitenzahlImKopf { get; private init; }

    /// <summary>Die Grösse in Seiten: die des Kopfs, wenn sie gilt, sonst die des WAL oder die aus der Grösse der Datei.</summary>
    internal uint Seitenzahl { get; private init; }

    /// <summary>Die erste Stammseite der Freiliste.</summary>
    internal uint ErsteFreilistenStammseite { get; private init; }

    /// <summary>Die Blätter der Freiliste.</summary>
    internal uint Freilistenseiten { get; private init; }

    /// <summary>Der Schemacookie.</summary>
    internal uint SchemaCookie { get; private init; }

    /// <summary>Das Schemaformat: 1 bis 4. Ein höheres lehnt der Dateikopf ab.</summary>
    internal uint Schemaformat { get; private init; }

    /// <summary>Die Cachegrösse.</summary>
    internal int Cachegroesse { get; private init; }

    /// <summary>Die grösste Wurzelseite bei Auto-Vakuum und inkrementellvakuum, sonst 0.</summary>
    internal uint GroessteWurzelseite { get; private init; }

    /// <summary>Die Kodierung so wie der Kopf sie meldet: 0 ist nicht zulässig.</summary>
    internal uint KodierungImKopf { get; private init; }

    /// <summary>Die wirksame Kodierung: 0 meldet UTF-8.</summary>
    internal int Kodierung { get; private init; }

    /// <summary>Die Nutzerfassung, von der Anwendung vergeben und in `PRAGMA user_version` zu sehen.</summary>
    internal uint UserVersion { get; private init; }

    /// <summary>Das Umschalten des Inkrementellvakuums.</summary>
    internal uint Inkrementell { get; private init; }

    /// <summary>Die Anwendungsnummer (`PRAGMA application_id`).</summary>
    internal uint ApplicationId { get; private init; }

    /// <summary><c>gueltig_fuer</c>: der Änderungszähler, zu dem <c>SchemaCookie</c> und
    /// <c>SeitenzahlImKopf</c> gelten (fileformat2.html §1.3.7).</summary>
    internal uint GueltigFuer { get; private init; }

    /// <summary>Die Fassung der SQLite, mit der die Datei zuletzt geschrieben wurde (§1.3.9).</summary>
    internal uint SqliteFassung { get; private init; }

    /// <summary>Die Seitenzahl der Sperrstelle.</summary>
    internal uint Sperrseite => (uint)(Sperrstelle / Seitengroesse) + 1;

    /// <summary>Ob die Datei nur lesbar ist: bei einer Schreibfassung über 2 (§1.3.3).</summary>
    internal bool NurLesbar => Schreibfassung > 2;

    /// <summary>Der Kopf einer Datei, die kein einziges Byte hat: eine neue DB mit den Vorgaben.</summary>
    internal static Dateikopf FuerLeereDatei() => new()
    {
        Leer = true,
        Seitengroesse = VorgabeSeitengroesse,
        Kodierung = (int)Kodierungen.Utf8,
        Schreibfassung = 1,
        Lesefassung = 1
    };

    /// <summary>
    /// Zerlegt die ersten 100 Bytes einer Datei. <paramref name="dateilaenge"/> ist ihre Länge:
    /// aus ihr ergibt sich die Seitenzahl, wenn der Kopf keine gültige nennt; <paramref name="walSeitenzahl"/>
    /// ist die des WAL, die dann an ihre Stelle tritt.
    /// </summary>
    internal static Dateikopf Lies(ReadOnlySpan<byte> kopf, long dateilaenge, uint? walSeitenzahl = null)
    {
        // Fields are read up to offset 99, so fewer than 100 bytes would read past the end.
        if (kopf.Length < Laenge)
        {
            throw new ArgumentException("Der Kopf muss 100 Bytes umfassen.", nameof(kopf));
        }

        // All 16 bytes are compared, including the trailing null byte.
        if (!kopf[..16].SequenceEqual(Magie))
        {
            throw Dateifehler.KeineDatenbank("die Kennung „SQLite format 3“ fehlt.");
        }

        // The page size is a big-endian two-byte value at offset 16.
        int seitengroesse = BinaryPrimitives.ReadUInt16BigEndian(kopf[16..]);
        // 1 is the stored form of 65536, which two bytes cannot hold.
        if (seitengroesse == 1)
        {
            // 65536 passt nicht in zwei Bytes.
            seitengroesse = 65536;
        }

        // Two bytes hold at most 65535, so together with the rewrite above the range is 512 to
        // 65536. A value of 0 fails the lower bound.
        if (seitengroesse < 512 || !int.IsPow2(seitengroesse))
        {
            throw Dateifehler.KeineDatenbank(
                FormattableString.Invariant($"ungültige Seitengrösse {seitengroesse}."));
        }

        // A write version is never rejected here. Above 2, it only makes NurLesbar true.
        byte schreib = kopf[18];
        byte lese = kopf[19];
        // A read version above 2 makes the file unreadable, so it is rejected as not being a
        // database.
        if (lese > 2)
        {
            throw Dateifehler.KeineDatenbank(FormattableString.Invariant(
                $"Lesefassung {lese} ist unbekannt (fileformat2.html 1.3.3)."));
        }

        // The usable length must stay at least 480. With a 512-byte page, at most 32 bytes may be
        // reserved.
        int reserviert = kopf[20];
        if (seitengroesse - reserviert < 480)
        {
            throw Dateifehler.KeineDatenbank(FormattableString.Invariant(
                $"nutzbare Seitengrösse {seitengroesse - reserviert} unter 480."));
        }

        // Bytes 21 to 23 must hold exactly 64, 32 and 32. Any other value rejects the file.
        if (kopf[21] != 64 || kopf[22] != 32 ||
            kopf[23] != 32)
        {
            throw Dateifehler.KeineDatenbank("die Nutzlastanteile sind nicht 64/32/32.");
        }

        // Schema format 0 passes. Only values above 4 are rejected, and those get ERROR rather
        // than the not-a-database error.
        uint schemaformat = BinaryPrimitives.ReadUInt32BigEndian(kopf[44..]);
        if (schemaformat > 4)
        {
            // fileformat2.html §1.3.8 nennt 4 als Höchstes.
            throw new SqliteException(
                FormattableString.Invariant($"Nicht unterstütztes Dateiformat (Schemaformat {schemaformat})."),
                Sqlitecode.Error);
        }

        // Values 0 to 3 are accepted. 0 is kept in KodierungImKopf and becomes UTF-8 in Kodierung.
        // Above 3 is reported as corruption on page 1.
        uint kodierungImKopf = BinaryPrimitives.ReadUInt32BigEndian(kopf[56..]);
        if (kodierungImKopf > 3)
        {
            // Ein fremder Wert: die Datei ist korrupt.
            throw Dateifehler.Korrupt(1, FormattableString.Invariant(
                $"unbekannte Text-Kodierung {kodierungImKopf}."));
        }

        uint aenderungszaehler = BinaryPrimitives.ReadUInt32BigEndian(kopf[24..]);
        uint seitenImKopf = BinaryPrimitives.ReadUInt32BigEndian(kopf[28..]);
        // The page count at offset 28 counts only when the change counter matches this value at
        // offset 92 and the count is not 0.
        uint gueltigFuer = BinaryPrimitives.ReadUInt32BigEndian(kopf[92..]);

        // Rounds up. 4097 bytes at 4096 per page gives 2 pages, and 0 bytes gives 0.
        long ausVerlaengerung = (dateilaenge + seitengroesse - 1) / seitengroesse;
        long seitenzahl;
        // In this branch, neither the header count nor the WAL count is checked against the file
        // length.
        if (walSeitenzahl is uint wal)
        {
            // Mit WAL gilt die Zahl des Kopfs, wenn er gültig ist, sonst die des WAL.
            seitenzahl = seitenImKopf != 0 && aenderungszaehler == gueltigFuer ? seitenImKopf : wal;
        }
        else if (seitenImKopf != 0 && aenderungszaehler == gueltigFuer)
        {
            // A header count below the file length is accepted. Only one above it is rejected.
            seitenzahl = seitenImKopf;
            // Eine Zahl, zu der hinter dem Kopf nichts folgt, ist korrupt.
            if (seitenzahl > ausVerlaengerung)
            {
                throw Dateifehler.Korrupt(FormattableString.Invariant(
                    $"der Kopf nennt {seitenzahl} Seiten, die Datei hat nur {dateilaenge} Byte ({ausVerlaengerung} Seiten zu {seitengroesse} Byte)."));
            }
        }
        else
        {
            // Ein Kopf, dessen Seitenzahl nicht gilt: die Grösse der Datei zählt.
            seitenzahl = ausVerlaengerung;
        }

        // Seitennummern sind 32 Bit breit: die Seitenzahl wird auf uint.MaxValue - 1 begrenzt.
        seitenzahl = Math.Min(seitenzahl, uint.MaxValue - 1L);

        // The cast of seitenzahl cannot overflow after the clamp. Leer stays false for every
        // parsed header.
        return new Dateikopf
        {
            Seitengroesse = seitengroesse,
            Reserviert = reserviert,
            Schreibfassung = schreib,
            Lesefassung = lese,
            Aenderungszaehler = aenderungszaehler,
            SeitenzahlImKopf = seitenImKopf,
            Seitenzahl = (uint)seitenzahl,
            ErsteFreilistenStammseite = BinaryPrimitives.ReadUInt32BigEndian(kopf[32..]),
            Freilistenseiten = BinaryPrimitives.ReadUInt32BigEndian(kopf[36..]),
            SchemaCookie = BinaryPrimitives.ReadUInt32BigEndian(kopf[40..]),
            Schemaformat = schemaformat,
            Cachegroesse = BinaryPrimitives.ReadInt32BigEndian(kopf[48..]),
            GroessteWurzelseite = BinaryPrimitives.ReadUInt32BigEndian(kopf[52..]),
            KodierungImKopf = kodierungImKopf,
            Kodierung = kodierungImKopf == 0 ? (int)Kodierungen.Utf8 : (int)kodierungImKopf,
            UserVersion = BinaryPrimitives.ReadUInt32BigEndian(kopf[60..]),
            Inkrementell = BinaryPrimitives.ReadUInt32BigEndian(kopf[64..]),
            ApplicationId = BinaryPrimitives.ReadUInt32BigEndian(kopf[68..]),
            GueltigFuer = gueltigFuer,
            SqliteFassung = BinaryPrimitives.ReadUInt32BigEndian(kopf[96..])
        };
    }
}
