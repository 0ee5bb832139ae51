/*
 * Reads the rows of one stored table along the access path the planner chose, and exposes the
 * current row's columns to the query. Oeffne evaluates the path's expressions against the context
 * and resets the position. Naechster then steps the table cursor. For an index on a rowid table,
 * it also steps a second cursor over the index tree, whose entries lead to table rows by rowid.
 * Column values always come from the table cursor's current row. The object owns both cursors and
 * releases them in Dispose.
 */
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Zeiger über einer gespeicherten Tabelle, der dem vom <see cref="Planer"/> gewählten
/// <see cref="Zugriff"/> folgt: voller Durchlauf, rowid-Gleichheit, rowid-Liste, rowid-Bereich oder
/// die Gleichheit auf einem Präfix der Schlüsselspalten eines Index. Die Bedingungen prüft die
/// Abfrage danach ohnehin; der Weg muss nur alle passenden Zeilen liefern.
/// </summary>
internal sealed class Tabellenquellzeiger : Quellzeiger
{
    private readonly Tabellenzeiger _zeiger;
    private readonly Zugriff _zugriff;
    private readonly Tabellendefinition _tabelle;
    private readonly BBaumzeiger? _index;
    private readonly int _kodierung;
    private Indexschluessel? _schluessel;
    private List<long> _rowids = [];
    private int _stelle;
    private bool _begonnen;
    private long? _oben;
    private long? _unten;
    private bool _leer;

    /// <summary>
    /// The table cursor is opened first, so if opening the index cursor throws, the catch below
    /// must dispose the table cursor before rethrowing, or it would stay open.
    /// </summary>
    internal Tabellenquellzeiger(Seitenleser seiten, Quelle quelle, Zugriff zugriff)
    {
        _zeiger = new Tabellenzeiger(seiten, quelle.Tabelle!);
        _zugriff = zugriff;
        _tabelle = quelle.Tabelle!;
        _kodierung = seiten.Kopf.Kodierung;
        // A WITHOUT ROWID table is its own primary-key index; any other index has a tree of its own.
        if (zugriff.Art == Zugriffsart.Index && !_tabelle.OhneRowid)
        {
            try
            {
                _index = new BBaumzeiger(seiten, (uint)zugriff.Index!.Wurzel);
            }
            catch
            {
                _zeiger.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Resets all position state on every call, so the same cursor can be opened again with new
    /// values from k. Each access kind computes only the state that Naechster reads for that kind.
    /// </summary>
    internal override void Oeffne(Kontext k)
    {
        _begonnen = false;
        _stelle = -1;
        _leer = false;
        _unten = null;
        _oben = null;
        switch (_zugriff.Art)
        {
            case Zugriffsart.RowidGleich:
            case Zugriffsart.RowidListe:
                // The sorted set drops duplicates and orders the rowids ascending: IN (5, 3, 5)
                // becomes [3, 5], so each row is returned once. Values for which AlsRowid yields
                // null are left out.
                SortedSet<long> rowids = [];
                foreach (Ausdruck e in _zugriff.Gleich)
                {
                    if (AlsRowid(e.Werte(k)) is { } r)
                        rowids.Add(r);
                }
                _rowids = [.. rowids];
                break;
            case Zugriffsart.Index:
                Wert[] werte = new Wert[_zugriff.Gleich.Count];
                for (int i = 0; i < werte.Length; i++)
                {
                    // Each value gets the key column's comparison affinity before it is compared
                    // with index entries.
                    werte[i] = Vergleich.Wende(_zugriff.Gleich[i].Werte(k), _zugriff.Affinitaeten[i]);
                    // Eine Gleichheit mit NULL ist nie wahr.
                    _leer |= werte[i].IstNull;
                }
                // Holds the converted values for the prefix comparison in NaechsterImIndex. When
                // _leer is set, Naechster returns false without searching.
                _schluessel = new Indexschluessel(werte, _zugriff, _kodierung);
                break;
            case Zugriffsart.RowidBereich:
                foreach ((Ausdruck e, Binaerart art) in _zugriff.Grenzen)
                {
                    // Any bound that is neither integer nor real after numeric affinity is skipped
                    // and leaves the range open on that side. The query's own condition still
                    // filters the rows.
                    Wert w = Umwandlung.NumerischeAffinitaet(e.Werte(k));
                    if (w.IstNull)
                    {
                        // Ein Vergleich mit NULL ist nie wahr.
                        _leer = true;
                        continue;
                    }
                    if (w.Klasse is not (Speicherklasse.Ganzzahl or Speicherklasse.Real))
                        continue;
                    double d = w.Klasse == Speicherklasse.Ganzzahl ? w.AlsGanzzahl : w.AlsReal;
                    // Die Grenzen sind weit gefasst; was zu viel kommt, verwirft die Bedingung.
                    if (art is Binaerart.Groesser or Binaerart.GroesserGleich)
                    {
                        // Huge doubles are clamped before the cast. Flooring widens the lower
                        // bound: rowid > 2.5 starts at 2, and the condition then rejects 2.
                        // Math.Max keeps the tightest bound, so rowid > 5 AND rowid >= 8 gives 8.
                        long u = d <= long.MinValue ? long.MinValue : d >= long.MaxValue ? long.MaxValue : (long)Math.Floor(d);
                        _unten = _unten is { } a ? Math.Max(a, u) : u;
                    }
                    else
                    {
                        // Every comparison kind other than greater and greater-or-equal is treated
                        // as an upper bound. Ceiling widens it: rowid < 2.5 gives 3. Math.Min
                        // keeps the tightest of several.
                        long o = d <= long.MinValue ? long.MinValue : d >= long.MaxValue ? long.MaxValue : (long)Math.Ceiling(d);
                        _oben = _oben is { } b ? Math.Min(b, o) : o;
                    }
                }
                break;
        }
    }

    internal override bool Naechster()
    {
        switch (_zugriff.Art)
        {
            case Zugriffsart.RowidGleich:
            case Zugriffsart.RowidListe:
                // _stelle starts at -1, so the first step reads index 0. A rowid with no row makes
                // Suche fail and is skipped.
                while (++_stelle < _rowids.Count)
                {
                    if (_zeiger.Suche(_rowids[_stelle]))
                        return true;
                }
                return false;
            case Zugriffsart.RowidBereich:
                if (_leer)
                    return false;
                bool da;
                if (!_begonnen)
                {
                    _begonnen = true;
                    // Whether the scan starts depends on Gueltig after the search, not on the
                    // search's return value.
                    if (_unten is { } unten)
                    {
                        _zeiger.Suche(unten);
                        da = _zeiger.Gueltig;
                    }
                    else
                    {
                        da = _zeiger.Erster();
                    }
                }
                else
                {
                    da = _zeiger.Naechster();
                }
                // Returns false at the first row above the upper bound, which ends the range.
                // Without a lower or upper bound, the range runs from the first row or to the
                // last.
                return da && (_oben is not { } oben || _zeiger.Rowid <= oben);
            case Zugriffsart.Index:
                return !_leer && NaechsterImIndex();
            default:
                // A full scan: the first call starts at the first row, and later calls step
                // forward.
                if (!_begonnen)
                {
                    _begonnen = true;
                    return _zeiger.Erster();
                }
                return _zeiger.Naechster();
        }
    }

    /// <summary>
    /// Der nächste Eintrag des Index, dessen Schlüsselpräfix passt; bei einer Tabelle mit rowid
    /// dazu ihre Zeile über die rowid am Ende des Eintrags.
    /// </summary>
    private bool NaechsterImIndex()
    {
        // The loop runs at most once per call: each pass returns or throws. On a WITHOUT ROWID
        // table, _index is null and the table cursor itself is searched by the key.
        while (true)
        {
            bool da;
            if (!_begonnen)
            {
                _begonnen = true;
                if (_index is null)
                {
                    _zeiger.Suche(_schluessel!);
                    da = _zeiger.Gueltig;
                }
                else
                {
                    _index.Suche(_schluessel!);
                    da = _index.Gueltig;
                }
            }
            else
            {
                da = _index is null ? _zeiger.Naechster() : _index.Naechster();
            }
            if (!da)
                return false;
            Datensatz eintrag = _index is null ? _zeiger.Datensatz : _index.Datensatz;
            // Entries are visited in tree order after the search, so the first entry whose key
            // prefix differs ends the match.
            if (_schluessel!.Vergleiche(eintrag) != 0)
                return false;
            if (_index is null)
                return true;
            // The last field of a rowid table's index entry must be an integer rowid that finds a
            // table row. If it does not, the file is reported as corrupt, naming the index's root
            // page.
            if (eintrag.Spaltenzahl > 0 && eintrag.Klasse(eintrag.Spaltenzahl - 1) == Speicherklasse.Ganzzahl
                && _zeiger.Suche(eintrag.Ganzzahl(eintrag.Spaltenzahl - 1)))
                return true;
            throw Dateifehler.Korrupt((uint)_zugriff.Index!.Wurzel,
                $"ein Eintrag des Index „{_zugriff.Index.Name}“ zeigt auf keine Zeile von „{_tabelle.Name}“.");
        }
    }

    /// <summary>
    /// A negative column number stands for the rowid.
    /// </summary>
    protected override Wert Lies(int spalte)
        => spalte < 0 ? Schema.Wert.Ganzzahl(_zeiger.Rowid) : _zeiger.Wert(spalte);

    internal Speicherklasse Klasse(int spalte) => _zeiger.Klasse(spalte);

    internal long Laenge(int spalte) => _zeiger.Laenge(spalte);

    internal int LiesTeil(int spalte, long versatz, Span<byte> ziel) => _zeiger.LiesTeil(spalte, versatz, ziel);

    public override void Dispose()
    {
        _index?.Dispose();
        _zeiger.Dispose();
    }

    /// <summary>Vergleicht einen Indexeintrag mit den gesuchten Werten der Schlüsselspalten.</summary>
    private sealed class Indexschluessel(Wert[] werte, Zugriff zugriff, int kodierung) : ISchluesselvergleich
    {
        /// <summary>
        /// Compares only the first werte.Length fields, which is the searched prefix. A field
        /// missing from a short entry counts as NULL. For a descending column the sign is flipped,
        /// so the result follows the tree's order.
        /// </summary>
        public int Vergleiche(Datensatz eintrag)
        {
            for (int i = 0; i < werte.Length; i++)
            {
                Wert w = i < eintrag.Spaltenzahl ? Feld(eintrag, i, kodierung) : Schema.Wert.Null;
                int v = Vergleich.Vergleiche(w, werte[i], zugriff.Kollationen[i]);
                if (v != 0)
                    return zugriff.Absteigend[i] ? -v : v;
            }
            return 0;
        }

        /// <summary>
        /// For encodings 2 and 3, text is decoded with Textkodierung. Any other encoding takes the
        /// bytes as UTF-8 text directly.
        /// </summary>
        private static Wert Feld(Datensatz satz, int i, int kodierung) => satz.Klasse(i) switch
        {
            Speicherklasse.Ganzzahl => Schema.Wert.Ganzzahl(satz.Ganzzahl(i)),
            Speicherklasse.Real => Schema.Wert.Real(satz.Real(i)),
            Speicherklasse.Text when kodierung is 2 or 3 => Schema.Wert.Text(Textkodierung.Dekodiere(satz.Bytes(i), kodierung)),
            Speicherklasse.Text => Schema.Wert.TextUtf8(satz.Bytes(i).ToArray()),
            Speicherklasse.Blob => Schema.Wert.Blob(satz.Bytes(i).ToArray()),
            _ => Schema.Wert.Null,
        };
    }

    /// <summary>Der Wert als rowid nach der Ganzzahlaffinität; <c>null</c>, wenn er keine ganze Zahl ist.</summary>
    private static long? AlsRowid(Wert w)
    {
        // Numeric affinity is applied first. An integer is taken as is, and a real only when
        // AlsGanzzahlWennGenau yields a value.
        Wert n = Umwandlung.NumerischeAffinitaet(w);
        if (n.Klasse == Speicherklasse.Ganzzahl)
            return n.AlsGanzzahl;
        if (n.Klasse == Speicherklasse.Real && Vorgabewert.AlsGanzzahlWennGenau(n.AlsReal) is { } g)
            return g;
        return null;
    }
}
