using System.Buffers.Binary;
using System.Globalization;

namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Ein Datensatz, wie SQLite ihn in einer Zelle ablegt: ein Varint mit der Länge des Kopfes, je ein Varint mit dem Serial Type aller Spalten, und danach die Werte, hintereinander, ohne weiteren Abstand.</summary>
internal sealed class Datensatz
{
    /// <summary>Wie viele Spalten ein Datensatz haben darf.</summary>
    internal const int HoechstSpalten = 32767;

    /// <summary>Die größte Länge einer Zeichenkette oder eines Blobs, wie <c>SQLITE_MAX_LENGTH</c>.</summary>
    internal const long HoechstLaenge = 1_000_000_000;

    /// <summary>
    /// Nine bytes is the longest varint, one per column type plus one for the header length: 9 ×
    /// 32768 = 294912 bytes.
    /// </summary>
    private const int HoechstKopf = 9 * (HoechstSpalten + 1);
    /// <summary>
    /// Both arrays grow together by doubling from 16 and are reused across calls to Lies. Index i
    /// holds column i's serial type and the offset of its value.
    /// </summary>
    private long[] _typen = new long[16];
    private long[] _beginn = new long[16];
    private Nutzlast? _nutzlast;
    private uint _seite;

    /// <summary>Wie viele Spalten der Datensatz enthält.</summary>
    internal int Spaltenzahl { get; private set; }

    /// <summary>Die Größe des Kopfes in Byte; die Werte beginnen direkt dahinter.</summary>
    internal long Kopfgroesse { get; private set; }

    /// <summary>Macht aus einer Nutzlast die Spalten. <paramref name="seite"/> ist die Seite, auf der die Zelle steht, und geht nur in Fehlermeldungen ein.</summary>
    /// <exception cref="Dateifehler">Die Kopfgröße, ein Serial Type, die Spaltenzahl oder die Gesamtgröße der Werte stimmen nicht.</exception>
    /// <exception cref="SqliteException">Ein Wert ist länger als <see cref="HoechstLaenge"/>.</exception>
    internal void Lies(Nutzlast nutzlast, uint seite)
    {
        _nutzlast = nutzlast;
        _seite = seite;
        Spaltenzahl = 0;
        var rest = nutzlast.Laenge;
        // An empty payload yields zero columns, so Klasse reports every column as Null.
        if (rest == 0)
        {
            Kopfgroesse = 0;
            return;
        }

        // At most nine bytes are taken, so a short payload is never read past its end just to find
        // the header length.
        var ziel = nutzlast.Bereich(0, Math.Min(rest, Varint.Hoechstlaenge));
        var schluss = Varint.Lies(ziel, out var kopf);
        // The header must hold at least its own length varint and must fit inside the payload.
        // schluss 0 means the varint had no end.
        if (schluss == 0 || kopf < schluss || kopf > rest || kopf > HoechstKopf)
            throw Dateifehler.Korrupt(seite, string.Create(CultureInfo.InvariantCulture, $"Kopfgrösse {kopf} des Datensatzes passt nicht zur Nutzlast von {rest} Byte."));
        Kopfgroesse = kopf;
        // This span may lie in the payload's shared assembly buffer. It stays valid because
        // nothing in the loop touches the payload again.
        var kopfbereich = nutzlast.Bereich(0, kopf);
        var lage = schluss;
        // Values start right after the header, so the first value offset is the header size.
        var wert = kopf;
        while (lage < kopf)
        {
            // Returns 0 when a varint would cross the end of the header, because the slice ends
            // there.
            var anzahl = Varint.Lies(kopfbereich.Slice(lage), out var typ);
            if (anzahl == 0)
                throw Dateifehler.Korrupt(seite, "ein Serial Type reicht über den Kopf des Datensatzes hinaus.");
            lage += anzahl;
            // A nine-byte varint can come out negative.
            if (typ is 10 or 11 || typ < 0)
                throw Dateifehler.Korrupt(seite, string.Create(CultureInfo.InvariantCulture, $"Serial Type {typ} kommt in einer gültigen Datei nicht vor."));
            // This is checked before adding, so exactly 32767 columns are still accepted.
            if (Spaltenzahl == HoechstSpalten)
                throw Dateifehler.Korrupt(seite, "der Datensatz hat mehr als 32767 Spalten.");
            var groesse = Groesse(typ);
            // This runs before the length limit, so a value running past the payload is reported
            // as corrupt rather than as too big. groesse stays below 2^62, so the sum cannot
            // overflow.
            if (wert + groesse > rest)
                throw Dateifehler.Korrupt(seite, string.Create(CultureInfo.InvariantCulture, $"die Werte des Datensatzes reichen über die Nutzlast von {rest} Byte hinaus."));
            if (groesse > HoechstLaenge)
                // SQLITE_TOOBIG: eine Zeichenkette oder ein Blob hat zu viele Byte.
                throw new SqliteException(string.Create(CultureInfo.InvariantCulture, $"Ein Wert auf Seite {seite} ist {groesse} Byte lang, mehr als SQLITE_MAX_LENGTH (1000000000)."), Sqlitecode.Toobig);
            if (Spaltenzahl == _typen.Length)
            {
                Array.Resize(ref _typen, _typen.Length * 2);
                Array.Resize(ref _beginn, _beginn.Length * 2);
            }
            _typen[Spaltenzahl] = typ;
            _beginn[Spaltenzahl] = wert;
            Spaltenzahl++;
            wert += groesse;
        }
    }

    /// <summary>Wie viele Byte ein Wert in einem Serial Type tatsächlich belegt — die Typen 0, 8 und 9 eben gar keine.</summary>
    internal static long Groesse(long typ) => typ switch
    {
        0 or 8 or 9 => 0,
        1 => 1,
        2 => 2,
        3 => 3,
        4 => 4,
        5 => 6,
        6 or 7 => 8,
        _ => (typ - 12) / 2,
    };

    /// <summary>Der Serial Type der Spalte, so wie er in der Datei steht.</summary>
    internal long SerialType(int spalte) => _typen[PruefeSpalte(spalte)];

    /// <summary>Die Speicherklasse der Spalte. Eine Spalte jenseits des Kopfes hat <see cref="Speicherklasse.Null"/>: SQLite liest sie, als stünde NULL darin — das ist der Weg, auf dem nach einem ALTER TABLE ... ADD COLUMN die fehlenden Spalten kommen.</summary>
    internal Speicherklasse Klasse(int spalte) =>
        spalte >= Spaltenzahl ? Speicherklasse.Null : _typen[PruefeSpalte(spalte)] switch
        {
            0 => Speicherklasse.Null,
            7 => Speicherklasse.Real,
            > 9 and var typ when (typ & 1) == 0 => Speicherklasse.Blob,
            > 9 => Speicherklasse.Text,
            _ => Speicherklasse.Ganzzahl,
        };

    /// <summary>Der ganzzahlige Wert einer Spalte mit der Speicherklasse Ganzzahl; die Serial Types 8 und 9 stehen für 0 und 1.</summary>
    internal long Ganzzahl(int spalte)
    {
        var typ = _typen[PruefeSpalte(spalte)];
        // Only types 1 to 6, 8 and 9 are accepted. Null, Real, text and blob are refused.
        if (typ is < 1 or > 9 or 7)
            throw new InvalidOperationException("Die Spalte ist keine ganze Zahl.");
        // Types 1 to 6 hold 1, 2, 3, 4, 6 or 8 bytes, read as signed big-endian.
        return typ switch
        {
            8 => 0,
            9 => 1,
            _ => LiesMitVorzeichen(_nutzlast!.Bereich(_beginn[spalte], Groesse(typ))),
        };
    }

    /// <summary>Die Gleitkommazahl einer Spalte mit der Speicherklasse Real: acht Byte, big-endian.</summary>
    internal double Real(int spalte)
    {
        if (_typen[PruefeSpalte(spalte)] != 7)
            throw new InvalidOperationException("Die Spalte ist keine Gleitkommazahl.");
        // Bereich may assemble the eight bytes when the value crosses into overflow pages.
        return BinaryPrimitives.ReadDoubleBigEndian(_nutzlast!.Bereich(_beginn[spalte], 8));
    }

    /// <summary>Die Länge des Textes oder Blobs in Byte — nicht in Zeichen.</summary>
    internal long Laenge(int spalte) => Groesse(_typen[PruefeSpalte(spalte)]);

    /// <summary>Text oder Blob einer Spalte. Der Bereich gilt nur bis zum nächsten Zugriff auf die Nutzlast.</summary>
    internal ReadOnlySpan<byte> Bytes(int spalte)
    {
        var typ = _typen[PruefeSpalte(spalte)];
        // Lies never stores types 10 and 11, so 12 and above is always text or blob.
        if (typ < 12)
            throw new InvalidOperationException("Die Spalte ist weder TEXT noch BLOB.");
        return _nutzlast!.Bereich(_beginn[spalte], Groesse(typ));
    }

    /// <summary>Kopiert höchstens <paramref name="ziel"/>.Length Byte des Textes oder Blobs ab <paramref name="versatz"/> — für die BLOB-E/A, ohne den ganzen Wert in den Speicher zu holen. Der Rest jenseits der gelesenen Bytes bleibt unberührt.</summary>
    internal int LiesTeil(int spalte, long versatz, Span<byte> ziel)
    {
        var laenge = Laenge(spalte);
        // An offset at or past the end copies nothing and returns 0. That includes any offset into
        // an empty value.
        if (versatz < 0 || versatz >= laenge)
            return 0;
        // The result is at most ziel.Length, so the cast to int cannot overflow.
        var anzahl = (int)Math.Min(ziel.Length, laenge - versatz);
        // This reads straight into ziel rather than through the payload's shared buffer.
        _nutzlast!.Lies(_beginn[spalte] + versatz, ziel[..anzahl]);
        return anzahl;
    }

    private int PruefeSpalte(int spalte)
    {
        // The unsigned cast turns a negative column into a large number, so one comparison rejects
        // both ends.
        if ((uint)spalte >= (uint)Spaltenzahl)
            throw new ArgumentOutOfRangeException(nameof(spalte), string.Create(CultureInfo.InvariantCulture, $"Spalte {spalte} gibt es im Datensatz auf Seite {_seite} nicht."));
        return spalte;
    }

    // Eine big-endian Ganzzahl mit Vorzeichen aus ein bis acht Byte.
    private static long LiesMitVorzeichen(ReadOnlySpan<byte> zahl)
    {
        // Casting the first byte to sbyte carries its sign into the upper bits. For example, FF FE
        // gives -1, then (-1 << 8) | 0xFE = -2.
        long wert = (sbyte)zahl[0];
        for (var i = 1; i < zahl.Length; i++)
            wert = (wert << 8) | zahl[i];
        return wert;
    }
}
