using System.Collections;
using System.Runtime.CompilerServices;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die gelesenen Quellen und der Ablauf aus der Plantabelle zusammen.</summary>
internal sealed class Abfrage
{
    /// <summary>
    /// HoechstZeilen caps the rows in a sort buffer, the keys in a DISTINCT set and the number of
    /// groups; HoechstBytes caps the estimated memory from Groesse; HoechstSichten caps the views
    /// counted across one statement in Umgebung.Sichtzahl.
    /// </summary>
    internal const int HoechstZeilen = 1000000;
    internal const long HoechstBytes = 256 * 1024 * 1024L;
    internal const int HoechstSichten = 100000;

    private readonly List<Quelle> _quellen = [];
    private readonly List<Ausdruck> _spalten = [];
    private readonly List<string> _namen = [];
    private readonly List<Sortschluessel> _ordnung = [];
    /// <summary>
    /// GROUP BY terms with the collation used to turn each evaluated value into a grouping key.
    /// </summary>
    private readonly List<(Ausdruck Ausdruck, Kollation Kollation)> _gruppe = [];
    private readonly Auswahl _auswahl;
    /// <summary>
    /// The arrays from here on are indexed by source position and filled at the end of Binde.
    /// </summary>
    private Zugriff[] _zugriffe = [];
    private string[] _plantexte = [];
    /// <summary>
    /// A condition in _filter[i] is checked once source i has a row, at the deepest source it
    /// references; _bedingung[i] holds the ON and USING parts of a LEFT JOIN, which decide whether
    /// source i matched at all.
    /// </summary>
    private List<Ausdruck>[] _filter = [];
    private List<Ausdruck>[] _bedingung = [];
    private Kollation[] _distinctKollationen = [];
    private Ausdruck? _habend;
    private Ausdruck? _limit;
    private Ausdruck? _versatz;
    private List<Aggregataufruf> _aggregate = [];
    /// <summary>
    /// Bare columns of an aggregate query, each listed once; _ersteZeile runs parallel and is true
    /// where the column is also a GROUP BY term, so it keeps the value from the group's first row.
    /// </summary>
    private List<Spaltenausdruck> _nackte = [];
    private readonly List<bool> _ersteZeile = [];
    private bool _aggregiert;
    /// <summary>
    /// Only used as a flag: non-null when some aggregate is a one-argument min or max, whose new
    /// extreme moves the bare columns to that row.
    /// </summary>
    private List<Extrem>? _extreme;
    private Kontext? _kontext;
    private Umgebung? _umgebung;
    private bool _begonnen;
    private bool _fertig;
    /// <summary>
    /// _ebene is the current depth of the nested-loop join; _schritte counts source rows between
    /// cancellation checks.
    /// </summary>
    private int _ebene;
    private int _schritte;
    /// <summary>
    /// Per source, whether the current opening of that source has produced a row that passes its
    /// LEFT JOIN conditions; without it, the NULL-extended row could not be emitted exactly once.
    /// </summary>
    private bool[] _getroffen = [];
    private Wert[] _zeile = [];
    /// <summary>
    /// _puffer holds fully computed result rows for aggregated or ordered queries, and
    /// _pufferstelle is the index of the next one to return.
    /// </summary>
    private List<Wert[]>? _puffer;
    private int _pufferstelle;
    /// <summary>
    /// Rows still allowed by LIMIT, with long.MaxValue meaning unlimited; _ueberspringen is the
    /// OFFSET still to skip, but only in streaming mode.
    /// </summary>
    private long _uebrig;
    private long _ueberspringen;
    /// <summary>
    /// Keys of the DISTINCT rows already emitted in streaming mode.
    /// </summary>
    private HashSet<Schluessel[]>? _gesehen;

    private Abfrage(Auswahl a) => _auswahl = a;

    /// <summary>
    /// Builds a new array on each call.
    /// </summary>
    internal string[] Spaltennamen => _namen.ToArray();

    internal int Spaltenzahl => _spalten.Count;

    internal Wert[] Zeile => _zeile;

    /// <summary>
    /// Affinitaet, Kollation and Herkunft let an enclosing query describe the columns when this
    /// query is the body of a view.
    /// </summary>
    internal Affinitaetsart? Affinitaet(int i) => _spalten[i].Affinitaet;

    internal string Kollation(int i) => _spalten[i].EigeneKollation();

    // Nur eine Quellspalte hat einen Ursprung; er nennt den Objektnamen,
    // auch bei einem eigenen Alias.
    internal Spaltenherkunft? Herkunft(int i)
    {
        if (_spalten[i] is not Spaltenausdruck s) return null;
        // A negative column index stands for the rowid, whose origin is built here with type
        // INTEGER and column index -1.
        return s.Spalte < 0
            ? new Spaltenherkunft("INTEGER", s.Quelle.Schema, s.Quelle.Objektname, "rowid", s.Quelle.Tabelle!, -1)
            : s.Quelle.Spalten[s.Spalte].Herkunft;
    }

    /// <summary>
    /// Walks the select list in order and answers false once a star appears, because positions
    /// after an expanded star no longer match list items. For example, in SELECT a AS x, b the
    /// result is true for 0 and false for 1; in SELECT *, a AS x it is false for every position.
    /// </summary>
    internal bool HatAlias(int i)
    {
        var j = 0;
        foreach (var e in _auswahl.Spalten)
        {
            if (e.Stern) return false;
            if (j++ == i) return e.Alias is not null;
        }
        return false;
    }

    /// <summary>
    /// Factory: binding happens in full before the query can be started.
    /// </summary>
    internal static Abfrage Binde(Auswahl a, Umgebung u)
    {
        var q = new Abfrage(a);
        q.Binde(u);
        return q;
    }

    /// <summary>
    /// Resets all per-run state, so one bound query can be started again. Cursors are created only
    /// when missing and are otherwise reused.
    /// </summary>
    internal void Starte(Kontext k, Umgebung u)
    {
        _kontext = k;
        _umgebung = u;
        _begonnen = false;
        _fertig = false;
        _puffer = null;
        _gesehen = null;
        for (var i = 0; i < _quellen.Count; i++)
            _quellen[i].Zeiger ??= ErzeugeZeiger(_quellen[i], _zugriffe[i], u);
        _uebrig = long.MaxValue;
        _ueberspringen = 0;
        if (_limit is not null)
        {
            // A negative LIMIT means no limit: LIMIT -1 gives _uebrig = long.MaxValue.
            var l = Ganz(_limit.Werte(k), _auswahl.Limit!.Start);
            _uebrig = l < 0 ? long.MaxValue : l;
        }
        if (_versatz is not null)
            _ueberspringen = Math.Max(0, Ganz(_versatz.Werte(k), _auswahl.Versatz!.Start));
        // The buffered paths handle DISTINCT and OFFSET themselves. OFFSET becomes the start index
        // in the buffer: OFFSET 3 over 10 buffered rows starts at index 3, and OFFSET 20 starts at
        // 10, so Naechste returns false at once.
        if (_aggregiert || _ordnung.Count > 0)
        {
            // Sortiert: so viele Zeilen aufbewahren, wie am Ende gebraucht werden.
            _puffer = _aggregiert ? Gruppiere() : Sammle();
            _pufferstelle = (int)Math.Min(_ueberspringen, _puffer.Count);
            _ueberspringen = 0;
        }
        else if (_auswahl.Distinct)
            _gesehen = new(Schluesselvergleich.Instanz);
    }

    /// <summary>
    /// LIMIT is checked before anything else. In streaming mode, DISTINCT is tested before the
    /// OFFSET skip, so duplicates do not use up the offset. The streamed Zeile is the same reused
    /// array on each call, so its contents change with the next call.
    /// </summary>
    internal bool Naechste()
    {
        if (_uebrig <= 0) return false;
        if (_puffer is not null)
        {
            if (_pufferstelle >= _puffer.Count) return false;
            _zeile = _puffer[_pufferstelle++];
            _uebrig--;
            return true;
        }
        while (NaechsteQuellzeile())
        {
            var w = ProjiziereInPuffer();
            if (_gesehen is not null)
            {
                // Caps the DISTINCT set; Schluesselzeile builds fresh keys, so the set does not
                // share the reused row array.
                if (_gesehen.Count >= HoechstZeilen) throw ZuGross();
                if (!_gesehen.Add(Schluesselzeile(w))) continue;
            }
            if (_ueberspringen > 0) { _ueberspringen--; continue; }
            _zeile = w;
            _uebrig--;
            return true;
        }
        return false;
    }

    /// <summary>Gibt die Kursoren der Quellen frei. Zweimaliges Aufrufen schadet nicht.</summary>
    internal void Schliesse()
    {
        // Setting Zeiger to null makes the next Starte create a new cursor; view sources also
        // close their inner query, so calling this on the outermost query closes nested views as
        // well.
        foreach (var q in _quellen)
        {
            q.Zeiger?.Dispose();
            q.Zeiger = null;
            q.Sicht?.Schliesse();
        }
    }

    /// <summary>
    /// Ids start at 1 and each row pre-increments, so the first plan row gets id 2. Each row has
    /// the form [id, parent id, 0, text], and top-level rows have parent 0.
    /// </summary>
    internal List<Wert[]> Plan()
    {
        var zeilen = new List<Wert[]>();
        var id = 1;
        Plane(zeilen, 0, ref id);
        return zeilen;
    }

    private void Plane(List<Wert[]> zeilen, int eltern, ref int id)
    {
        void Planzeile(int eigene, int von, string text) => zeilen.Add(
            [Wert.Ganzzahl(eigene), Wert.Ganzzahl(von), Wert.Ganzzahl(0), Wert.Text(text)]);
        if (_quellen.Count == 0) Planzeile(++id, eltern, "SCAN CONSTANT ROW");
        for (var i = 0; i < _quellen.Count; i++)
        {
            var q = _quellen[i];
            // A view gets a CO-ROUTINE row, then the inner query's plan nested under that row, and
            // then its own scan row at the current level.
            if (q.Sicht is not null)
            {
                var hilfe = ++id;
                Planzeile(hilfe, eltern, "CO-ROUTINE " + q.Objektname);
                q.Sicht.Plane(zeilen, hilfe, ref id);
            }
            Planzeile(++id, eltern, _plantexte[i] + (q.Verknuepfung == Verknuepfungsart.Links ? " LEFT-JOIN" : string.Empty));
        }
        // The temp B-tree rows appear in the order GROUP BY, DISTINCT, ORDER BY, and only when
        // that clause is present.
        if (_aggregiert && _gruppe.Count > 0) Planzeile(++id, eltern, "USE TEMP B-TREE FOR GROUP BY");
        if (_auswahl.Distinct) Planzeile(++id, eltern, "USE TEMP B-TREE FOR DISTINCT");
        if (_ordnung.Count > 0) Planzeile(++id, eltern, "USE TEMP B-TREE FOR ORDER BY");
    }

    /// <summary>
    /// The order matters. Sources come first, so every clause can resolve names; then join
    /// conditions. Result columns come next, with aggregates allowed, so ORDER BY can refer to them
    /// by number or alias. HAVING follows; then WHERE and GROUP BY without aggregates; and last the
    /// access paths, which need the final filter lists.
    /// </summary>
    private void Binde(Umgebung u)
    {
        var a = _auswahl;
        BindeQuellen(u);
        var n = Math.Max(1, _quellen.Count);
        // Sized to at least one, so a query without FROM still has slot 0 for its WHERE
        // conditions.
        _filter = new List<Ausdruck>[n];
        _bedingung = new List<Ausdruck>[n];
        for (var i = 0; i < n; i++) { _filter[i] = []; _bedingung[i] = []; }
        var quellenBinder = new Binder { Quellen = _quellen };
        for (var i = 0; i < a.Quellen.Count; i++)
        {
            var e = a.Quellen[i];
            var q = _quellen[i];
            var prüfe = new List<Ausdruck>();
            if (e.Using is { } using_)
            {
                if (i == 0) throw new SqliteException("USING braucht eine Tabelle links davon.", Sqlitecode.Error, null, e.Start + 1);
                foreach (var name in using_) prüfe.Add(UsingBedingung(name, i, e.Start));
            }
            if (e.Bedingung is { } bd)
            {
                if (i == 0) throw new SqliteException("ON braucht eine Tabelle links davon.", Sqlitecode.Error, null, bd.Start + 1);
                // Reset to -1 so that after binding it holds the highest source index the
                // condition uses. A LEFT JOIN ON that names a later source is rejected, as in a
                // LEFT JOIN b ON b.x = c.y JOIN c.
                quellenBinder.HoechsteQuelle = -1;
                var gebunden = bd.Binde(quellenBinder);
                if (q.Verknuepfung == Verknuepfungsart.Links && quellenBinder.HoechsteQuelle > i)
                    throw new SqliteException("Die ON-Bedingung bezieht sich auf Tabellen rechts davon.", Sqlitecode.Error, null, bd.Start + 1);
                prüfe.Add(gebunden);
            }
            // Each AND part of a LEFT JOIN condition stays with its own source as a match
            // condition. An inner join part goes to the deepest source it references, and a
            // constant part goes to slot 0. For example, ON a.x = 5 on the third source lands in
            // _filter[0].
            foreach (var teil in prüfe.SelectMany(Teile))
            {
                if (q.Verknuepfung == Verknuepfungsart.Links) _bedingung[i].Add(teil);
                else _filter[Math.Max(0, Ebene(teil))].Add(teil);
            }
        }
        var b = new Binder { Quellen = _quellen, AggregateErlaubt = true };
        foreach (var s in a.Spalten)
        {
            if (s.Stern) { Stern(s); continue; }
            var ausdruck = s.Ausdruck!.Binde(b);
            _spalten.Add(ausdruck);
            // The output name is the alias if there is one, then the bare source column name, then
            // the name recorded for the item.
            _namen.Add(s.Alias ?? (ausdruck is Spaltenausdruck c ? c.Spaltenname : s.Name));
        }
        if (_spalten.Count > 2000)
            throw new SqliteException("Zu viele Spalten in der Ergebnisliste.", Sqlitecode.Error, null, a.Start + 1);
        // Aliase vor dem ORDER BY: Sonst versteckt sich vor einer Tabellenspalte ein Alias.
        var aliase = new List<(string Name, Ausdruck Ausdruck)>();
        // Aliases are collected only up to the first star, because only there does the item
        // position equal the index in _spalten.
        var j = 0;
        foreach (var s in a.Spalten)
        {
            if (s.Stern) { j = -1; break; }
            if (s.Alias is { } alias) aliase.Add((alias, _spalten[j]));
            j++;
        }
        // From here on, the aliases stay assigned to every expression bound with b, including
        // HAVING, WHERE and GROUP BY.
        b.Aliase = aliase;
        for (var i = 0; i < a.Ordnung.Count; i++)
            _ordnung.Add(Sortiere(a.Ordnung[i], i, b, "ORDER BY", aliasZuerst: true));
        // HAVING is bound while aggregates are still allowed, and its aggregates are collected in
        // b.Aggregate along with those of the result list.
        _habend = a.Habend?.Binde(b);
        // WHERE, GROUP BY, Grenzen: Keine Aggregate.
        b.AggregateErlaubt = false;
        if (a.Wo is { } wo)
        {
            // WHERE parts are placed by Ebene like inner join conditions. On a LEFT JOIN source
            // they land in _filter, so they are also tested against the NULL-extended row, as in
            // WHERE b.x IS NULL.
            foreach (var teil in Teile(wo.Binde(b)))
                _filter[Math.Max(0, Ebene(teil))].Add(teil);
        }
        for (var i = 0; i < a.Gruppe.Count; i++)
        {
            // GROUP BY accepts column numbers but does not look up aliases first. A numbered term
            // reuses the bound result expression, so GROUP BY 1 over count(*) is rejected by the
            // aggregate check below.
            var ord = Sortiere(new Sortierung { Ausdruck = a.Gruppe[i] }, i, b, "GROUP BY", aliasZuerst: false);
            var ausdruck = ord.Spalte is { } s ? _spalten[s] : ord.Ausdruck!;
            if (EnthaeltAggregat(ausdruck) is not null)
                throw new SqliteException("Aggregatfunktionen sind in GROUP BY nicht erlaubt.", Sqlitecode.Error, null, a.Gruppe[i].Start + 1);
            _gruppe.Add((ausdruck, ord.Kollation));
        }
        var ganz = new Binder();
        // The empty binder has no sources, so LIMIT and OFFSET cannot name columns.
        _limit = a.Limit?.Binde(ganz);
        _versatz = a.Versatz?.Binde(ganz);
        _aggregate = b.Aggregate;
        _aggregiert = b.Aggregate.Count > 0 || _gruppe.Count > 0;
        if (_habend is not null && !_aggregiert)
            throw new SqliteException("HAVING in einer Abfrage ohne Aggregat.", Sqlitecode.Error, null, a.Habend!.Start + 1);
        // Always sized to the result width, but filled only for DISTINCT; each entry is the result
        // column's own collation or BINARY.
        _distinctKollationen = new Kollation[_spalten.Count];
        if (a.Distinct)
            for (var i = 0; i < _spalten.Count; i++)
                _distinctKollationen[i] = Kollationsname(_spalten[i]);
        if (_aggregiert)
        // Spalten der ersten Zeile einer Gruppe, kein MAX.
            {
            _nackte = [];
            // Identity-based, so the same bound node is listed once. Schnappstelle records its
            // slot in the group snapshot that the projection reads later.
            var j2 = new HashSet<Spaltenausdruck>(ReferenceEqualityComparer.Instance);
            foreach (var s in b.Nackte)
            {
                if (!j2.Add(s)) continue;
                s.Schnappstelle = _nackte.Count;
                _nackte.Add(s);
                _ersteZeile.Add(IstGruppenspalte(s));
            }
            foreach (var g in _aggregate)
                if (g.Argumente.Count == 1 && (Namen.Gleich(g.Definition.Name, "min") || Namen.Gleich(g.Definition.Name, "max")))
                    _extreme ??= [];
        }
        _getroffen = new bool[_quellen.Count];
        _zugriffe = new Zugriff[_quellen.Count];
        _plantexte = new string[_quellen.Count];
        // A LEFT JOIN source is planned from its match conditions, and any other source from its
        // filters.
        for (var i = 0; i < _quellen.Count; i++)
            (_zugriffe[i], _plantexte[i]) = Planer.Waehle(_quellen[i],
                _quellen[i].Verknuepfung == Verknuepfungsart.Links ? _bedingung[i] : _filter[i], u);
    }

    /// <summary>
    /// Sources are added in FROM order, so when the arguments of a table function are bound, only
    /// the earlier sources are in _quellen.
    /// </summary>
    private void BindeQuellen(Umgebung u)
    {
        for (var i = 0; i < _auswahl.Quellen.Count; i++)
        {
            var element = _auswahl.Quellen[i];
            var q = Finde(element, i, u);
            if (element.Argumente is { } args)
            {
                if (q.Art != Quellart.Pragma)
                    throw new SqliteException("„" + element.Name + "“ ist keine Tabellenfunktion.", Sqlitecode.Error, null, element.Start + 1);
                var b = new Binder { Quellen = _quellen };
                foreach (var arg in args)
                {
                    // Argumente einer Tabellenfunktion: Nur die davor genannten
                    // Tabellen zählen.
                    b.HoechsteQuelle = -1;
                    q.Argumente!.Add(arg.Binde(b));
                    if (b.HoechsteQuelle >= i)
                        throw new SqliteException("Die Argumente von " + element.Name + " beziehen sich auf Tabellen rechts davon.", Sqlitecode.Error, null, arg.Start + 1);
                }
                if (q.Argumente.Count > 2) throw new SqliteException("Zu viele Argumente für " + element.Name + ".", Sqlitecode.Error, null, element.Start + 1);
            }
            _quellen.Add(q);
        }
    }

    private static Quelle Finde(Quellelement element, int index, Umgebung u)
    {
        // An explicit schema must be temp or one of the open databases. Without a schema, temp is
        // searched first and then Suchfolge. In that search, temp is skipped for every name except
        // sqlite_temp_schema and sqlite_temp_master.
        if (element.Schema is { } herkunft && !Namen.Gleich(herkunft, "temp") && !u.Offen.ContainsKey(herkunft))
            throw new SqliteException($"Keine solche Tabelle: {herkunft}.{element.Name}.", Sqlitecode.Error, null, element.Start + 1);
        // Temp zuerst, sonst die Suchfolge.
        var folge = new List<string>();
        if (element.Schema is not null) folge.Add(element.Schema);
        else
        {
            folge.Add("temp");
            folge.AddRange(u.Suchfolge);
        }
        foreach (var schema in folge)
        {
            if (element.Schema is null && Namen.Gleich(schema, "temp")
                && !Namen.Gleich(element.Name, "sqlite_temp_schema")
                && !Namen.Gleich(element.Name, "sqlite_temp_master")) continue;
            var katalog = Namen.Gleich(schema, "temp") ? Datenbankverbund.Tempkatalog : u.Offen[schema].Katalog;
            var tabellenname = Namen.Gleich(schema, "temp") ? "temp" : schema;
            if (element.Argumente is null && katalog.Tabelle(element.Name) is { } t)
            {
                // INDEXED BY must name an index of the table found; the index itself is used later
                // by the planner through Quelle.Indiziert.
                if (element.Indiziert is { Length: > 0 } idx && !HatIndex(t, idx))
                    throw new SqliteException($"Kein solcher Index: {idx}.", Sqlitecode.Error, null, element.Start + 1);
                return Tabellenquelle(element, index, tabellenname, t);
            }
            if (element.Argumente is null && katalog.Sicht(element.Name) is { } sv)
                return Sichtquelle(element, index, tabellenname, sv, u);
        }
        if (element.Name.StartsWith("pragma_", StringComparison.OrdinalIgnoreCase)
            && Pragmaquelle(element, index, u) is { } p) return p;
        var angezeigt = element.Schema is null ? element.Name : element.Schema + "." + element.Name;
        throw new SqliteException("Keine solche Tabelle: " + angezeigt + ".", Sqlitecode.Error, null, element.Start + 1);
    }

    private static bool HatIndex(Tabellendefinition t, string name)
    {
        foreach (var i in t.Indizes) if (Namen.Gleich(i.Name, name)) return true;
        return false;
    }

    private static Quelle Tabellenquelle(Quellelement element, int index, string schema, Tabellendefinition t)
    {
        t.PruefeLesbar();
        // Virtual tables are rejected here, so every table source is read through a B-tree or the
        // empty temp list.
        if (t.Virtuell) throw new SqliteException($"Die virtuelle Tabelle „{t.Name}“ (Modul {t.Modul}) wird in Stufe 1 nicht gelesen.", Sqlitecode.Error, null, element.Start + 1);
        var q = new Quelle
        {
            Art = Quellart.Tabelle,
            Name = element.Alias ?? t.Name,
            Schema = schema,
            Objektname = t.Name,
            Alias = element.Alias,
            Tabelle = t,
            Verknuepfung = element.Art,
            Index = index,
            Indiziert = element.Indiziert,
            Start = element.Start,
        };
        // Stelle is the index in the table definition; a stored Versteckt of 1 hides the column
        // from star expansion.
        for (var i = 0; i < t.Spalten.Count; i++)
        {
            var s = t.Spalten[i];
            q.Spalten.Add(new Quellspalte
            {
                Name = s.Name,
                Affinitaet = s.Affinitaet,
                Kollation = s.Kollation,
                Stelle = i,
                Versteckt = s.Versteckt == 1,
                Herkunft = new Spaltenherkunft(s.Typ, schema, t.Name, s.Name, t, i),
            });
        }
        return q;
    }

    private static Quelle Sichtquelle(Quellelement element, int index, string schema, Sichtdefinition v, Umgebung u)
    {
        v.PruefeLesbar();
        // InArbeit holds the views being expanded on the current path, so a view that reaches
        // itself is rejected. Tiefe caps nesting at 64, and Sichtzahl counts every view in the
        // statement and is never decremented here.
        if (u.InArbeit.Contains(v))
            throw new SqliteException("Die Sicht „" + v.Name + "“ ist zirkulär definiert.", Sqlitecode.Error, null, element.Start + 1);
        if (u.Tiefe >= 64) throw new SqliteException("Sichten sind zu tief geschachtelt.", Sqlitecode.Error, null, element.Start + 1);
        if (++u.Sichtzahl > HoechstSichten) throw new SqliteException("Die Anweisung nennt zu viele Sichten.", Sqlitecode.Error, null, element.Start + 1);
        u.InArbeit.Add(v);
        u.Tiefe++;
        Abfrage inneres;
        try
        {
            var p = new Parser(v.Auswahl);
            // The stored text must hold exactly one SELECT and nothing after it; parameters are
            // refused because a view has nowhere to take their values from.
            if (p.NaechsteAnweisung() is not Auswahl a || !p.Ende)
                throw new SqliteException("Die Sicht „" + v.Name + "“ enthält etwas anderes als ein einfaches SELECT.", Sqlitecode.Error, null, element.Start + 1);
            if (p.HoechsterParameter > 0)
                throw new SqliteException("Die Sicht „" + v.Name + "“ enthält Parameter.", Sqlitecode.Error, null, element.Start + 1);
            inneres = Abfrage.Binde(a, u);
        }
        catch (SqliteException ex) when (!ex.Message.StartsWith("In der Sicht", StringComparison.Ordinal))
        {
            throw new SqliteException("In der Sicht „" + v.Name + "“: " + ex.Message, ex.SqliteErrorCode, ex, element.Start + 1);
        }
        finally { u.Tiefe--; u.InArbeit.Remove(v); }
        var spalten = inneres.Spaltennamen;
        // An explicit column list must match the SELECT width exactly; otherwise duplicate names
        // are made unique.
        if (v.Spaltennamen is { } benannt)
        {
            if (benannt.Count != spalten.Length)
                throw new SqliteException("Die Sicht „" + v.Name + "“ nennt " + benannt.Count + " Spalten, ihr SELECT liefert " + spalten.Length + ".", Sqlitecode.Error, null, element.Start + 1);
            spalten = [.. benannt];
        }
        else spalten = Entdopple(spalten);
        var q = new Quelle
        {
            Art = Quellart.Sicht,
            Name = element.Alias ?? v.Name,
            Schema = schema,
            Objektname = v.Name,
            Alias = element.Alias,
            Sicht = inneres,
            Verknuepfung = element.Art,
            Index = index,
            Start = element.Start,
        };
        for (var i = 0; i < spalten.Length; i++)
            q.Spalten.Add(new Quellspalte
            {
                Name = spalten[i],
                Affinitaet = inneres.Affinitaet(i),
                Kollation = inneres.Kollation(i),
                Stelle = i,
                Herkunft = inneres.Herkunft(i),
            });
        return q;
    }

    /// <summary>
    /// Duplicates under Namen.Vergleicher get a counter, and an existing :N suffix is stripped
    /// before a new one is added. Trace for a, a, a: the second a fails to add and becomes a:1. The
    /// third fails as a, then as a:1; the trailing digits and the colon are stripped back to a,
    /// giving a:2. The result is a, a:1, a:2.
    /// </summary>
    private static string[] Entdopple(string[] namen)
    {
        var benutzt = new HashSet<string>(Namen.Vergleicher);
        var ausgabe = new string[namen.Length];
        for (var i = 0; i < namen.Length; i++)
        {
            var name = namen[i];
            var nummer = 0;
            // Doppelte Namen bekommen :N angehängt.
            while (!benutzt.Add(name))
            {
                var basis = name;
                var k = basis.Length - 1;
                while (k > 0 && char.IsAsciiDigit(basis[k])) k--;
                if (k > 0 && basis[k] == ':') basis = basis[..k];
                name = basis + ":" + (++nummer).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            ausgabe[i] = name;
        }
        return ausgabe;
    }

    private static readonly HashSet<string> Pragmafunktionen = new(Namen.Vergleicher)
    {
        "table_info", "table_xinfo", "index_list", "index_info", "index_xinfo",
        "foreign_key_list", "table_list", "database_list", "collation_list",
        "function_list", "page_size", "page_count", "freelist_count", "encoding",
        "user_version", "application_id", "schema_version", "auto_vacuum", "journal_mode",
    };

    private static Quelle? Pragmaquelle(Quellelement element, int index, Umgebung u)
    {
        var befehl = element.Name["pragma_".Length..];
        if (!Pragmafunktionen.Contains(befehl)) return null;
        // Die Spaltennamen ergeben sich aus dem Befehl, unabhängig von den Argumenten.
        var namen = Ausfuehrer.Pragma(u.Verbund, befehl, null, null).Spalten;
        var q = new Quelle
        {
            Art = Quellart.Pragma,
            Name = element.Alias ?? element.Name,
            Schema = element.Schema ?? "main",
            Objektname = element.Name,
            Alias = element.Alias,
            Pragmaname = befehl.ToLowerInvariant(),
            Verknuepfung = element.Art,
            Index = index,
            Start = element.Start,
        };
        for (var i = 0; i < namen.Length; i++)
            q.Spalten.Add(new Quellspalte { Name = namen[i], Stelle = i, Kollation = "BINARY" });
        q.Spalten.Add(new Quellspalte { Name = "arg", Stelle = namen.Length, Kollation = "BINARY", Versteckt = true });
        q.Spalten.Add(new Quellspalte { Name = "schema", Stelle = namen.Length + 1, Kollation = "BINARY", Versteckt = true });
        return q;
    }

    /// <summary>
    /// The right column must exist in the right source. The left column comes from the first
    /// earlier source that has it and has not already given it up to a previous USING. The name is
    /// then recorded in UsingWeg, which hides the right copy from SELECT * and from later USING
    /// lookups. For a JOIN b USING(id) JOIN c USING(id), the second condition is a.id = c.id.
    /// </summary>
    private Binaerausdruck UsingBedingung(string name, int rechts, int stelle)
    {
        var q = _quellen[rechts];
        var rechte = q.FindeSpalte(name);
        Spaltenausdruck? links = null;
        for (var i = 0; i < rechts && links is null; i++)
        {
            var l = _quellen[i].FindeSpalte(name);
            if (l >= 0 && (_quellen[i].UsingWeg is not { } weg || !weg.Contains(name)))
                links = new Spaltenausdruck(_quellen[i], l);
        }
        if (rechte < 0 || links is null)
            throw new SqliteException($"USING mit der Spalte {name} geht nicht: die Spalte fehlt auf einer Seite.", Sqlitecode.Error, null, stelle + 1);
        (q.UsingWeg ??= new(Namen.Vergleicher)).Add(name);
        // The equality is bound with an empty binder, because both sides are already resolved
        // column nodes.
        return (Binaerausdruck)new Binaerausdruck(Binaerart.Gleich, links, new Spaltenausdruck(q, rechte)).Binde(new());
    }

    /// <summary>
    /// A qualified star matches the source name, which is the alias if one was given. Hidden
    /// columns are always skipped. USING columns on the right side are skipped for a plain star but
    /// kept for t.*.
    /// </summary>
    private void Stern(Ergebnisspalte s)
    {
        if (_quellen.Count == 0) throw new SqliteException("Keine Tabellen angegeben.", Sqlitecode.Error, null, s.Start + 1);
        var gefunden = false;
        foreach (var q in _quellen)
        {
            if (s.SternTabelle is { } name && !Namen.Gleich(q.Name, name)) continue;
            gefunden = true;
            for (var i = 0; i < q.Spalten.Count; i++)
            {
                var spalte = q.Spalten[i];
                // USING-Spalte: nur das vorderste Vorkommen außerhalb von „t.*“.
                if (spalte.Versteckt || s.SternTabelle is null && q.UsingWeg?.Contains(spalte.Name) == true) continue;
                _spalten.Add(new Spaltenausdruck(q, i));
                _namen.Add(spalte.Name);
            }
        }
        if (!gefunden) throw new SqliteException("Keine solche Tabelle: " + s.SternTabelle + ".", Sqlitecode.Error, null, s.Start + 1);
    }

    /// <summary>
    /// True when some GROUP BY term is exactly this source column, optionally wrapped in COLLATE.
    /// </summary>
    private bool IstGruppenspalte(Spaltenausdruck s)
    {
        foreach (var (a, _) in _gruppe)
        {
            var scharf = a is Kollationsausdruck k ? k.Innen : a;
            if (scharf is Spaltenausdruck c && ReferenceEquals(c.Quelle, s.Quelle) && c.Spalte == s.Spalte) return true;
        }
        return false;
    }

    // Die gebundene Bedingung an den AND-Knoten in ihre Teile aufteilen,
    // von links nach rechts.
    private static List<Ausdruck> Teile(Ausdruck e)
    {
        var liste = new List<Ausdruck>();
        var stapel = new Stack<Ausdruck>();
        stapel.Push(e);
        while (stapel.Count > 0)
        {
            var x = stapel.Pop();
            if (x is Binaerausdruck { Art: Binaerart.Und } bu) { stapel.Push(bu.Rechts); stapel.Push(bu.Links); }
            else liste.Add(x);
        }
        return liste;
    }

    /// <summary>
    /// Returns the highest source index referenced anywhere in the expression, or -1 for a
    /// constant. Callers clamp -1 to 0.
    /// </summary>
    internal static int Ebene(Ausdruck e)
    {
        var a = e is Spaltenausdruck s ? s.Quelle.Index : -1;
        foreach (var k in e.Kinder) a = Math.Max(a, Ebene(k));
        return a;
    }

    /// <summary>
    /// An integer literal is a 1-based result column number: ORDER BY 2 becomes column index 1, and
    /// 0 or a number above the width is an error. Only the integer storage class counts, so ORDER
    /// BY 2.0 is bound as an ordinary expression. For ORDER BY, a plain name is then looked up
    /// among the aliases before any star. Anything else is bound as an expression.
    /// </summary>
    private Sortschluessel Sortiere(Sortierung s, int nummer, Binder b, string klausel, bool aliasZuerst)
    {
        var ausdruck = s.Ausdruck;
        var innen = ausdruck is Kollationsausdruck k ? k.Innen : ausdruck;
        // Eine Kollation übersteuert den Vorgabewert der Spalte.
        var kollationsname = ausdruck is Kollationsausdruck ks ? ks.Name : null;
        if (innen is Literal l && l.Wert is { Klasse: Speicherklasse.Ganzzahl } gl)
        {
            var nummer2 = gl.AlsGanzzahl;
            if (nummer2 < 1 || nummer2 > _spalten.Count)
                throw new SqliteException($"Der {nummer + 1}. Term von {klausel} liegt ausserhalb des Bereichs (1 bis {_spalten.Count}).", Sqlitecode.Error, null, ausdruck.Start + 1);
            // An explicit COLLATE takes precedence over the referenced result column's collation.
            var kol2 = kollationsname is null ? Kollationsname(_spalten[(int)nummer2 - 1]) : Vergleich.Kollation(kollationsname, ausdruck.Start + 1);
            return new Sortschluessel((int)nummer2 - 1, null, s.Absteigend, s.NullZuerst, kol2);
        }
        if (aliasZuerst && innen is Namensausdruck { Schema: null, Tabelle: null } n)
        {
            var i = 0;
            foreach (var e in _auswahl.Spalten)
            {
                if (e.Stern) break;
                if (e.Alias is { } alias && Namen.Gleich(alias, n.Name))
                {
                    var kol2 = kollationsname is null ? Kollationsname(_spalten[i]) : Vergleich.Kollation(kollationsname, ausdruck.Start + 1);
                    return new Sortschluessel(i, null, s.Absteigend, s.NullZuerst, kol2);
                }
                i++;
            }
        }
        var ge = ausdruck.Binde(b);
        return new Sortschluessel(null, ge, s.Absteigend, s.NullZuerst, Kollationsname(ge));
    }

    /// <summary>
    /// Expressions without a collation of their own compare with BINARY.
    /// </summary>
    private static Kollation Kollationsname(Ausdruck e)
    {
        return e.EigeneKollation() is { } k ? Vergleich.Kollation(k, e.Start + 1) : Sql.Kollation.Binary;
    }

    /// <summary>
    /// Depth-first search that returns the first aggregate call found, or null.
    /// </summary>
    internal static Aggregataufruf? EnthaeltAggregat(Ausdruck e)
    {
        if (e is Aggregataufruf a) return a;
        foreach (var k in e.Kinder) if (EnthaeltAggregat(k) is { } n) return n;
        return null;
    }

    private static Quellzeiger ErzeugeZeiger(Quelle q, Zugriff zugriff, Umgebung u) => q.Art switch
    {
        Quellart.Tabelle => Namen.Gleich(q.Schema, "temp")
            ? new Listenzeiger(_ => new List<Wert[]>())
            : new Tabellenquellzeiger(u.Offen[q.Schema].Baum, q, zugriff),
        Quellart.Sicht => new Sichtzeiger(q.Sicht!, q.Index > 0, u),
        _ => new Listenzeiger(k =>
        {
            string? arg = null, arg2 = null;
            var a1 = Wert.Null;
            var a2 = Wert.Null;
            if (q.Argumente.Count > 0)
            {
                a1 = q.Argumente[0].Werte(k);
                arg = a1.IstNull ? null : Funktionen.Zeige(Umwandlung.AlsText(a1));
            }
            if (q.Argumente.Count > 1)
            {
                a2 = q.Argumente[1].Werte(k);
                arg2 = a2.IstNull ? null : Funktionen.Zeige(Umwandlung.AlsText(a2));
            }
            if (q.Argumente.Count > 0 && arg is null && q.Pragmaname is "table_info" or "table_xinfo" or "index_list" or "index_info" or "index_xinfo" or "foreign_key_list")
                // Ein NULL als Name liefert bei diesen wie bei der Funktion pragma() nichts.
                return new();
            var rohe = Ausfuehrer.Pragma(u.Verbund, q.Pragmaname!, arg, arg2);
            var zeilen = new List<Wert[]>(rohe.Zeilen.Count);
            // Erst die eigenen Spalten, dann arg und schema.
            foreach (var z in rohe.Zeilen)
            {
                var g = new Wert[z.Length + 2];
                z.CopyTo(g, 0);
                g[z.Length] = a1;
                g[z.Length + 1] = a2;
                zeilen.Add(g);
            }
            return zeilen;
        }),
    };

    /// <summary>
    /// Works like an odometer over the sources. The first call opens level 0; later calls resume at
    /// the innermost level. When a level advances, the row is complete if that is the last level;
    /// otherwise the next level is opened. When a level runs out, control falls back to the one
    /// before it. With a of 2 rows and b of 3, this yields a1b1, a1b2, a1b3, a2b1 and so on.
    /// </summary>
    private bool NaechsteQuellzeile()
    {
        if (_fertig) return false;
        var n = _quellen.Count;
        // Without sources there is exactly one candidate row, produced only if the constant WHERE
        // parts in slot 0 hold.
        if (n == 0) { _fertig = true; return Erfuellt(_filter[0]); }
        if (!_begonnen) { _begonnen = true; _ebene = 0; Oeffne(0); }
        else _ebene = n - 1;
        while (_ebene >= 0)
        {
            if (RueckeVor(_ebene))
            {
                if (_ebene == n - 1) return true;
                Oeffne(++_ebene);
            }
            else _ebene--;
        }
        _fertig = true;
        return false;
    }

    /// <summary>
    /// Each reopening clears the NULL-row and match state and hands over the context, so an inner
    /// cursor can read values from the outer rows.
    /// </summary>
    private void Oeffne(int i)
    {
        var z = _quellen[i].Zeiger!;
        z.Nullzeile = false;
        z.Oeffne(_kontext!);
        _getroffen[i] = false;
    }

    private bool RueckeVor(int i)
    {
        var z = _quellen[i].Zeiger!;
        // If the previous call emitted the NULL-extended row, that finishes this level for the
        // current outer row.
        if (z.Nullzeile) { z.Nullzeile = false; return false; }
        while (z.Naechster())
        {
            // Nach 256 Zeilen prüfen, ob abgebrochen werden soll.
            if ((++_schritte & 0xFF) == 0) _kontext!.Abbruch?.Pruefe();
            // A row that fails the match conditions does not count as a match. A row that matches
            // but fails the filters still counts, so it suppresses the NULL row.
            if (!Erfuellt(_bedingung[i])) continue;
            _getroffen[i] = true;
            if (Erfuellt(_filter[i])) return true;
        }
        // A LEFT JOIN with no match gets one NULL-extended row, which is still subject to the
        // filters at this level.
        if (_quellen[i].Verknuepfung == Verknuepfungsart.Links && !_getroffen[i])
        {
            _getroffen[i] = true;
            z.Nullzeile = true;
            if (Erfuellt(_filter[i])) return true;
            z.Nullzeile = false;
        }
        return false;
    }

    /// <summary>
    /// Each condition must be true; false or NULL rejects the row, and an empty list accepts it.
    /// </summary>
    private bool Erfuellt(List<Ausdruck> bedingungen)
    {
        foreach (var b in bedingungen)
            if (Ausdruck.Wahrheit(b.Werte(_kontext!)) != true) return false;
        return true;
    }

    /// <summary>
    /// When set, streamed table columns longer than Auslagerungsschwelle are returned as markers,
    /// and their content is read through LiesTeil.
    /// </summary>
    internal bool Auslagern { get; set; }

    /// <summary>
    /// Evaluates the column against the cursors' current row, so it is only meaningful while the
    /// query is positioned on that row.
    /// </summary>
    internal Wert Hole(int i) => _spalten[i].Werte(_kontext!);

    internal int LiesTeil(int i, long versatz, Span<byte> ziel)
    {
        var s = (Spaltenausdruck)_spalten[i];
        // Expects a column that ProjiziereInPuffer turned into a marker: a plain table column read
        // by a Tabellenquellzeiger.
        return ((Tabellenquellzeiger)s.Quelle.Zeiger!).LiesTeil(s.Spalte, versatz, ziel);
    }

    /// <summary>
    /// 64 KiB; only lengths strictly above this are turned into markers.
    /// </summary>
    internal const int Auslagerungsschwelle = 64 * 1024;

    private Wert[]? _puffer1;

    /// <summary>
    /// Reuses one array for every streamed row. A column becomes a marker only when all of these
    /// hold: Auslagern is set without DISTINCT; the column is a stored table column and not the
    /// rowid; it is not a bare-column snapshot; it is not a virtual generated column; and its
    /// length exceeds the threshold. A 100000-byte blob becomes a marker, while one of exactly
    /// 65536 bytes is read in full.
    /// </summary>
    private Wert[] ProjiziereInPuffer()
    {
        var ausgabe = _puffer1 ??= new Wert[_spalten.Count];
        // DISTINCT vergleicht den ganzen Wert und braucht keine Marke.
        var erlaubt = Auslagern && !_auswahl.Distinct;
        for (var i = 0; i < ausgabe.Length; i++)
        {
            if (erlaubt && _spalten[i] is Spaltenausdruck s && s.Spalte >= 0 && s.Schnappstelle < 0
                && s.Quelle.Zeiger is Tabellenquellzeiger tz
                && s.Quelle.Tabelle!.Spalten[s.Spalte].Berechnung != Berechnung.Virtuell
                && tz.Laenge(s.Spalte) is var len && len > Auslagerungsschwelle)
                ausgabe[i] = Wert.Ausgelagert(tz.Klasse(s.Spalte), len);
            else ausgabe[i] = _spalten[i].Werte(_kontext!);
        }
        return ausgabe;
    }

    /// <summary>
    /// A fresh array on each call, because these rows are kept in buffers.
    /// </summary>
    private Wert[] Projiziere()
    {
        var z = new Wert[_spalten.Count];
        for (var i = 0; i < z.Length; i++) z[i] = _spalten[i].Werte(_kontext!);
        return z;
    }

    /// <summary>
    /// Builds keys with each result column's DISTINCT collation, so values equal under that
    /// collation collide in the set.
    /// </summary>
    private Schluessel[] Schluesselzeile(Wert[] werte)
    {
        var s = new Schluessel[werte.Length];
        for (var i = 0; i < s.Length; i++) s[i] = Schluessel.Aus(werte[i], _distinctKollationen[i]);
        return s;
    }

    /// <summary>
    /// The need is LIMIT plus OFFSET, with overflow capped at long.MaxValue: LIMIT 10 OFFSET 5
    /// needs 15 rows, and no LIMIT needs all of them. Without DISTINCT, a need below HoechstZeilen
    /// goes to the bounded heap instead.
    /// </summary>
    private List<Wert[]> Sammle()
    {
        var bedarf = _uebrig == long.MaxValue || _uebrig > long.MaxValue - _ueberspringen ? long.MaxValue : _uebrig + _ueberspringen;
        if (!_auswahl.Distinct && bedarf < HoechstZeilen) return Halde((int)bedarf);
        var liste = new List<Sortzeile>();
        var gesehen = _auswahl.Distinct ? new HashSet<Schluessel[]>(Schluesselvergleich.Instanz) : null;
        // Bei kleinem Bedarf wird zwischendurch sortiert und auf den Bedarf gekürzt.
        var grenze = bedarf < 500000 ? Math.Max(1024, (int)bedarf * 2) : int.MaxValue;
        long groesse = 0, nummer = 0;
        while (NaechsteQuellzeile())
        {
            var w = Projiziere();
            if (gesehen is not null && !gesehen.Add(Schluesselzeile(w))) continue;
            var sp = SortWerte(w);
            liste.Add(new(w, sp, nummer++));
            groesse += Groesse(w) + Groesse(sp);
            if (liste.Count >= grenze)
            {
                Sortiere(liste);
                liste.RemoveRange((int)bedarf, liste.Count - (int)bedarf);
                groesse = 0;
                foreach (var z in liste) groesse += Groesse(z.Werte) + Groesse(z.Sort);
            }
            if (liste.Count > HoechstZeilen || groesse > HoechstBytes || gesehen?.Count > HoechstZeilen) throw ZuGross();
        }
        Sortiere(liste);
        var rohe = new List<Wert[]>(liste.Count);
        foreach (var z in liste) rohe.Add(z.Werte);
        return rohe;
    }

    /// <summary>
    /// A need of zero still runs the source loop to its end, then returns nothing.
    /// </summary>
    private List<Wert[]> Halde(int bedarf)
    {
        var rohe = new List<Wert[]>();
        if (bedarf <= 0) { while (NaechsteQuellzeile()) { } return rohe; }
        var vergleich = Comparer<Sortzeile>.Create(Vergleiche);
        // PriorityQueue entnimmt das Kleinste; die schlechteste Zeile bleibt also vorn.
        var halde = new PriorityQueue<Sortzeile, Sortzeile>(
            Comparer<Sortzeile>.Create((x, y) => vergleich.Compare(y, x)));
        var tmp = new Wert[_ordnung.Count];
        long groesse = 0, nummer = 0;
        while (NaechsteQuellzeile())
        {
            // Sort keys are evaluated first into a scratch array, so rejected rows are never
            // projected.
            for (var i = 0; i < tmp.Length; i++)
                tmp[i] = _ordnung[i].Spalte is { } s ? _spalten[s].Werte(_kontext!) : _ordnung[i].Ausdruck!.Werte(_kontext!);
            var z = new Sortzeile([], tmp, nummer++);
            if (halde.Count >= bedarf)
            {
                // A candidate is skipped unless it sorts strictly before the worst kept row. Its
                // later arrival number breaks ties against it, which keeps earlier rows. With a
                // need of 3 and keys 5, 1, 4, 2, the 2 replaces the 5, and the output is 1, 2, 4.
                if (vergleich.Compare(z, halde.Peek()) >= 0) continue;
                var raus = halde.Dequeue();
                groesse -= Groesse(raus.Werte) + Groesse(raus.Sort);
            }
            // The scratch array is cloned because it is overwritten for the next row.
            var zeile = new Sortzeile(Projiziere(), (Wert[])tmp.Clone(), z.Nummer);
            halde.Enqueue(zeile, zeile);
            groesse += Groesse(zeile.Werte) + Groesse(zeile.Sort);
            if (groesse > HoechstBytes) throw ZuGross();
        }
        // Zum Schluss nach dem Sortschlüssel ordnen, bei Gleichstand nach der Eingabereihenfolge.
        var liste = new List<Sortzeile>(halde.Count);
        while (halde.Count > 0) liste.Add(halde.Dequeue());
        liste.Sort(vergleich);
        foreach (var z in liste) rohe.Add(z.Werte);
        return rohe;
    }

    /// <summary>
    /// Compares the ORDER BY terms in turn, and uses arrival order when they are all equal.
    /// </summary>
    private int Vergleiche(Sortzeile x, Sortzeile y)
    {
        for (var i = 0; i < _ordnung.Count; i++)
        {
            var v = VergleicheSortwert(x.Sort[i], y.Sort[i], _ordnung[i]);
            if (v != 0) return v;
        }
        return x.Nummer.CompareTo(y.Nummer);
    }

    /// <summary>
    /// A numbered term takes the value already projected. Any other term is evaluated against the
    /// current context, so this must run while the source row or the group snapshot is current.
    /// </summary>
    private Wert[] SortWerte(Wert[] werte)
    {
        var s = new Wert[_ordnung.Count];
        for (var i = 0; i < s.Length; i++)
            s[i] = _ordnung[i].Spalte is { } n ? werte[n] : _ordnung[i].Ausdruck!.Werte(_kontext!);
        return s;
    }

    /// <summary>
    /// Without ORDER BY the list is left in arrival order.
    /// </summary>
    private void Sortiere(List<Sortzeile> zeilen)
    {
        if (_ordnung.Count == 0) return;
        // Der Zeilenindex macht den Vergleich stabil, auch bei NaN.
        zeilen.Sort((x, y) =>
        {
            for (var i = 0; i < _ordnung.Count; i++)
            {
                var v = VergleicheSortwert(x.Sort[i], y.Sort[i], _ordnung[i]);
                if (v != 0) return v;
            }
            return x.Nummer.CompareTo(y.Nummer);
        });
    }

    // Zeilen mit gleichem Gruppenschlüssel in einen Topf.
    private List<Wert[]> Gruppiere()
    {
        var siehe = new Dictionary<Schluessel[], Gruppe>(Schluesselvergleich.Instanz);
        var reihenfolge = new List<Gruppe>();
        if (_gruppe.Count == 0) reihenfolge.Add(NeueGruppe()); // eine Gruppe, auch ohne Zeilen
        while (NaechsteQuellzeile())
        {
            Gruppe grupp;
            if (_gruppe.Count == 0) grupp = reihenfolge[0];
            else
            {
                var schluessel = new Schluessel[_gruppe.Count];
                for (var i = 0; i < schluessel.Length; i++)
                    schluessel[i] = Schluessel.Aus(_gruppe[i].Ausdruck.Werte(_kontext!), _gruppe[i].Kollation);
                if (!siehe.TryGetValue(schluessel, out grupp!))
                {
                    if (siehe.Count >= HoechstZeilen) throw ZuGross();
                    grupp = NeueGruppe();
                    siehe.Add(schluessel, grupp);
                    reihenfolge.Add(grupp);
                }
            }
            var neu = false;
            for (var i = 0; i < _aggregate.Count; i++)
            {
                _aggregate[i].Schritt(grupp.Zustaende[i], _kontext!);
                // Kern looks through the Verschiedene wrapper, so a min or max declared DISTINCT
                // still reports a new extreme.
                if (_extreme is not null && Kern(grupp.Zustaende[i]) is Extrem e && e.Neu) neu = true;
            }
            // Bei einem neuen Minimum oder Maximum die Nackten von dieser Zeile
            // nehmen, sonst bleiben sie an der ersten Zeile der Gruppe.
            if (neu || !grupp.Gesetzt)
            {
                // Bare columns are read straight from the source cursors. GROUP BY columns are set
                // only from the group's first row; the other bare columns follow each new min or
                // max.
                for (var i = 0; i < _nackte.Count; i++)
                    if (!_ersteZeile[i] || !grupp.Gesetzt)
                        grupp.Nackte[i] = _nackte[i].Quelle.Zeiger!.Wert(_nackte[i].Spalte);
                grupp.Gesetzt = true;
            }
        }
        // Ausgabe mit dem Schnappschuss der Gruppe für HAVING und die Projektionen.
        var roh2 = new List<Sortzeile>(reihenfolge.Count);
        var gesehen = _auswahl.Distinct ? new HashSet<Schluessel[]>(Schluesselvergleich.Instanz) : null;
        long nummer = 0;
        try
        {
            foreach (var grupp in reihenfolge)
            {
                // Each group's aggregate states are finished, and their results and the
                // bare-column snapshot are placed in the context. HAVING and the projection read
                // them from there; a HAVING that is not true drops the group before DISTINCT and
                // sorting.
                var endwerte = new Wert[grupp.Zustaende.Length];
                for (var i = 0; i < endwerte.Length; i++) endwerte[i] = grupp.Zustaende[i].Ende();
                _kontext!.Aggregatwerte = endwerte;
                _kontext.Schnappschuss = grupp.Nackte;
                if (_habend is not null && Ausdruck.Wahrheit(_habend.Werte(_kontext)) != true) continue;
                var z = Projiziere();
                if (gesehen is not null && !gesehen.Add(Schluesselzeile(z))) continue;
                roh2.Add(new(z, SortWerte(z), nummer++));
            }
        }
        finally { _kontext!.Schnappschuss = null; }
        // Ohne ORDER BY bleibt die Reihenfolge der Gruppen: Das erste Vorkommen.
        Sortiere(roh2);
        var rohe = new List<Wert[]>(roh2.Count);
        foreach (var z in roh2) rohe.Add(z.Werte);
        return rohe;
    }

    /// <summary>
    /// Unwraps the Verschiedene wrapper to reach the inner aggregate state.
    /// </summary>
    private static Aggregatzustand Kern(Aggregatzustand z) => z is Verschiedene v ? v.Innen : z;

    /// <summary>
    /// Each group gets fresh states from every aggregate and an empty snapshot with one slot per
    /// bare column.
    /// </summary>
    private Gruppe NeueGruppe()
    {
        var z = new Aggregatzustand[_aggregate.Count];
        for (var i = 0; i < z.Length; i++) z[i] = _aggregate[i].Neu();
        return new Gruppe(z, new Wert[_nackte.Count]);
    }

    /// <summary>
    /// A rough estimate: 24 bytes plus 16 per value, plus the byte length of each text or blob.
    /// Three values with one 10-byte text count as 24 + 48 + 10 = 82.
    /// </summary>
    private static long Groesse(Wert[] werte)
    {
        long n = 24 + 16L * werte.Length;
        foreach (var w in werte)
            if (w.Klasse is (
                Speicherklasse.Text or Speicherklasse.Blob))
                n += w.Bytes.Length;
        return n;
    }

    /// <summary>
    /// Position -1 means the error is tied to no place in the SQL text.
    /// </summary>
    private static SqliteException ZuGross() => new(
        "Sortierung zu gross – LIMIT oder eine Bedingung verwenden (höchstens 1 000 000 Zeilen bzw. 256 MB im Speicher).",
        Sqlitecode.Toobig, null, -1);

    /// <summary>
    /// NULLs compare equal to each other. Their position comes from NULLS FIRST/LAST if given, and
    /// otherwise they go first for ascending and last for descending order. DESC does not invert
    /// this placement: with ASC, NULL against 5 gives -1, and with DESC it gives 1.
    /// </summary>
    private static int VergleicheSortwert(Wert x, Wert y, Sortschluessel s)
    {
        if (x.IstNull || y.IstNull)
        {
            if (x.IstNull && y.IstNull) return 0;
            var nullZuerst = s.NullZuerst ?? !s.Absteigend;
            return x.IstNull != nullZuerst ? 1 : -1;
        }
        var v = Vergleich.Vergleiche(x, y, s.Kollation);
        return s.Absteigend ? -v : v;
    }

    /// <summary>
    /// Text is first passed through Vorgabewert.Numerisch and then judged by the resulting class. A
    /// real is accepted only if it converts exactly to an integer, so 3.0 gives 3, while 2.5 and
    /// any non-number raise a mismatch error.
    /// </summary>
    private static long Ganz(Wert w, int stelle)
    {
        var v = w.Klasse == Speicherklasse.Text ? Vorgabewert.Numerisch(w) : w;
        if (v.Klasse == Speicherklasse.Real && Vorgabewert.AlsGanzzahlWennGenau(v.AlsReal) is { } n) return n;
        if (v.Klasse != Speicherklasse.Ganzzahl)
            throw new SqliteException("Datentyp passt nicht: LIMIT und OFFSET brauchen eine ganze Zahl.", Sqlitecode.Mismatch, null, stelle + 1);
        return v.AlsGanzzahl;
    }

    /// <summary>
    /// Either Spalte, a result column index, or Ausdruck, a bound expression, is set; a null
    /// NullZuerst means the default for the direction.
    /// </summary>
    private sealed record Sortschluessel(int? Spalte, Ausdruck? Ausdruck, bool Absteigend, bool? NullZuerst, Kollation Kollation);

    /// <summary>
    /// Nummer is the arrival order and is used as the final tie-breaker.
    /// </summary>
    private readonly record struct Sortzeile(Wert[] Werte, Wert[] Sort, long Nummer);

    /// <summary>
    /// Gesetzt records whether the bare-column snapshot has been filled from the group's first row.
    /// </summary>
    private sealed class Gruppe(Aggregatzustand[] zustaende, Wert[] nackte)
    {
        internal Aggregatzustand[] Zustaende { get; } = zustaende;
        internal Wert[] Nackte { get; } = nackte;
        internal bool Gesetzt { get; set; }
    }
}
