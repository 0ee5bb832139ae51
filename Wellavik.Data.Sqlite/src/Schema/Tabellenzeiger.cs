using System.Globalization;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Datei;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Lässt den B-Baum einer Tabelle datensatzweise mit den Spalten einer
/// <see cref="Tabellendefinition"/> lesen.
/// </summary>
internal sealed class Tabellenzeiger : IDisposable
{
    private readonly Tabellendefinition _tabelle;
    private readonly BBaumzeiger _zeiger;
    private readonly int _kodierung;

    /// <summary>
    /// Rejects virtual tables and roots whose tree kind does not match the definition, so every
    /// later read can assume a row layout that fits the schema.
    /// </summary>
    internal Tabellenzeiger(Seitenleser seiten, Tabellendefinition tabelle)
    {
        tabelle.PruefeLesbar();
        if (tabelle.Virtuell)
            throw new SqliteException($"Die virtuelle Tabelle „{tabelle.Name}“ (Modul {tabelle.Modul}) wird in Stufe 1 nicht gelesen.");

        _tabelle = tabelle;
        // Read once. Text in encodings other than 2 or 3 is handed out as its stored bytes, while
        // 2 and 3 go through Textkodierung.Dekodiere.
        _kodierung = seiten.Kopf.Kodierung;
        _zeiger = new BBaumzeiger(seiten, (uint)tabelle.Wurzel);
        // A rowid table needs a table B-tree and a WITHOUT ROWID table an index B-tree, so equal
        // flags mean the two disagree. The cursor is disposed here because a throwing constructor
        // leaves no object for the caller to dispose.
        if (_zeiger.IstTabelle == tabelle.OhneRowid)
        {
            _zeiger.Dispose();
            throw Dateifehler.Korrupt((uint)tabelle.Wurzel,
                $"die Wurzelseite von „{tabelle.Name}“ hat die falsche B-Baum-Art.");
        }
    }

    internal long Rowid
    {
        get
        {
            if (_tabelle.OhneRowid)
                throw new InvalidOperationException("Eine WITHOUT-ROWID-Tabelle hat keine rowid.");
            return _zeiger.Rowid;
        }
    }

    internal bool Erster() => _zeiger.Erster();

    internal bool Naechster() => _zeiger.Naechster();

    internal bool Gueltig => _zeiger.Gueltig;

    internal Datensatz Datensatz => _zeiger.Datensatz;

    /// <summary>Sucht die Zeile mit <paramref name="rowid"/> (nur Tabellen).</summary>
    internal bool Suche(long rowid) => _zeiger.Suche(rowid);

    /// <summary>
    /// Sucht die Zeile, deren Schlüssel zu <paramref name="vergleich"/> passt (nur
    /// WITHOUT-ROWID-Tabellen).
    /// </summary>
    internal bool Suche(BBaum.ISchluesselvergleich vergleich) => _zeiger.Suche(vergleich);

    /// <summary>
    /// Die Speicherklasse der Spalte <paramref name="cid"/> in der aktuellen Zeile: Ganzzahl für
    /// den Rowid-Alias, die Klasse der Vorgabe für eine im Datensatz fehlende Spalte. Eine
    /// Ganzzahl in einer Spalte mit REAL-Affinität gilt als Real.
    /// </summary>
    internal Speicherklasse Klasse(int cid)
    {
        Spalte spalte = Spalte(cid, out int stelle);
        // A negative position means either the rowid alias, whose value sits in the cell key, or a
        // column the record does not hold, which takes its default.
        if (stelle < 0)
            return cid == _tabelle.RowidAlias ? Speicherklasse.Ganzzahl : spalte.Vorgabe?.Klasse ?? Speicherklasse.Null;

        Speicherklasse klasse = _zeiger.Datensatz.Klasse(stelle);
        // Keeps the reported class in step with Wert, which turns such integers into Real.
        return klasse == Speicherklasse.Ganzzahl && spalte.Affinitaet == Affinitaetsart.Real
            ? Speicherklasse.Real : klasse;
    }

    /// <summary>
    /// Geschriebene Länge der Instanz einer BLOB-Spalte oder einer ohne Umkodierung lesbaren
    /// Textspalte in Bytes, ohne sie zu lesen; sonst <c>-1</c> (auch bei der <c>rowid</c>).
    /// </summary>
    internal long Laenge(int cid)
    {
        Spalte spalte = Spalte(cid, out int stelle);
        if (stelle < 0 || spalte.Berechnung == Berechnung.Virtuell)
            return -1;
        Speicherklasse klasse = _zeiger.Datensatz.Klasse(stelle);
        // Text in encoding 2 or 3 is re-encoded when read, so its stored length would not match
        // the delivered bytes.
        if (klasse != Speicherklasse.Blob
            && !(klasse == Speicherklasse.Text && _kodierung is not (2 or 3)))
            return -1;
        return _zeiger.Datensatz.Laenge(stelle);
    }

    /// <summary>
    /// Liest ab Byte <paramref name="versatz"/> der im Datensatz gespeicherten Instanz der
    /// Spalte in <paramref name="ziel"/>; <c>0</c>, wenn die Spalte keine gespeicherte Instanz hat.
    /// </summary>
    internal int LiesTeil(int cid, long versatz, Span<byte> ziel)
    {
        Spalte spalte = Spalte(cid, out int stelle);
        return stelle >= 0 ? _zeiger.Datensatz.LiesTeil(stelle, versatz, ziel) : 0;
    }

    /// <summary>
    /// Der Wert der Spalte <paramref name="cid"/> in der aktuellen Zeile: die <c>rowid</c> für den
    /// Rowid-Alias, die Vorgabe für eine im Datensatz fehlende Spalte, sonst der Datensatzwert.
    /// Eine Ganzzahl in einer Spalte mit REAL-Affinität wird als Real geliefert.
    /// </summary>
    internal Wert Wert(int cid)
    {
        Spalte spalte = Spalte(cid, out int stelle);
        if (stelle < 0)
            return cid == _tabelle.RowidAlias
                ? Wellavik.Data.Sqlite.Schema.Wert.Ganzzahl(_zeiger.Rowid) : spalte.Vorgabe ?? Wellavik.Data.Sqlite.Schema.Wert.Null;

        Datensatz datensatz = _zeiger.Datensatz;
        return datensatz.Klasse(stelle) switch
        {
            Speicherklasse.Ganzzahl => spalte.Affinitaet == Affinitaetsart.Real
                ? Wellavik.Data.Sqlite.Schema.Wert.Real(datensatz.Ganzzahl(stelle))
                : Wellavik.Data.Sqlite.Schema.Wert.Ganzzahl(datensatz.Ganzzahl(stelle)),
            Speicherklasse.Real => Wellavik.Data.Sqlite.Schema.Wert.Real(datensatz.Real(stelle)),
            Speicherklasse.Text when _kodierung is not (2 or 3)
                => Wellavik.Data.Sqlite.Schema.Wert.TextUtf8(datensatz.Bytes(stelle).ToArray()),
            Speicherklasse.Text => Wellavik.Data.Sqlite.Schema.Wert.Text(Textkodierung.Dekodiere(datensatz.Bytes(stelle), _kodierung)),
            Speicherklasse.Blob => Wellavik.Data.Sqlite.Schema.Wert.Blob(datensatz.Bytes(stelle).ToArray()),
            _ => Wellavik.Data.Sqlite.Schema.Wert.Null,
        };
    }

    public void Dispose() => _zeiger.Dispose();

    private Spalte Spalte(int cid, out int stelle)
    {
        // The unsigned compare rejects negative and too large indexes in one test.
        if ((uint)cid >= (uint)_tabelle.Spalten.Count)
            throw new ArgumentOutOfRangeException(nameof(cid),
                string.Create(CultureInfo.InvariantCulture, $"Die Tabelle „{_tabelle.Name}“ hat keine Spalte {cid}."));

        Spalte spalte = _tabelle.Spalten[cid];
        // Checked before the virtual and record-length tests, so the alias is always answered from
        // the cell key.
        if (cid == _tabelle.RowidAlias)
        {
            stelle = -1;
            return spalte;
        }

        if (spalte.Berechnung == Berechnung.Virtuell)
            throw new SqliteException($"Die berechnete Spalte „{spalte.Name}“ (VIRTUAL) von „{_tabelle.Name}“ wird in Stufe 1 noch nicht berechnet.");

        stelle = spalte.Datensatzstelle;
        // A record may hold fewer columns than the schema, and the missing ones take their
        // default. A default that could not be read throws here rather than being handed out.
        if (stelle >= _zeiger.Datensatz.Spaltenzahl)
        {
            if (spalte.Vorgabefehler is not null)
                throw new SqliteException($"Die Vorgabe der Spalte „{spalte.Name}“ von „{_tabelle.Name}“ lässt sich nicht lesen: {spalte.Vorgabefehler}.");

            stelle = -1;
        }
        return spalte;
    }
}
