using System.Collections.Concurrent;
using System.Globalization;
using AlnoTo.Formeln;
using AlnoTo.Formeln.Ast;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>Eine Wiederholung stellt jedes Element eines Datenpfads mit einer Vorlage dar und legt die Folge auf den Spalten ab, bis sie zu Ende ist oder der Platz ausgeht.</summary>
public sealed class Wiederholung
{
    public DatenPfad Pfad { get; }
    public Template Element { get; }
    /// <summary>Der Abstand zwischen zwei Elementen in einer Spalte.</summary>
    public double Abstand { get; init; }
    /// <summary>Was geschieht, wenn der Platz ausgeht. Die Regeln werden der Reihe nach geprüft; die erste, die greift, entscheidet.</summary>
    public IReadOnlyList<UeberlaufRegel> Ueberlauf { get; init; } = Array.Empty<UeberlaufRegel>();
    /// <summary>Nur die Elemente, deren Wert nicht leer ist und, falls angegeben, dem Wert gleicht.</summary>
    public Filter? Filter { get; init; }
    public Sortierung? Sortierung { get; init; }
    public Gruppierung? Gruppierung { get; init; }
    public Seitenwert? Seitenwert { get; init; }
    public IReadOnlyList<Summe> Summen { get; init; } = Array.Empty<Summe>();
    /// <summary>Die Vorlage des Berichtskopfs. Er steht einmal vor allen Elementen.</summary>
    public Template? Berichtskopf { get; init; }
    /// <summary>Die Vorlage des Berichtsfußes. Er steht einmal nach allen Elementen.</summary>
    public Template? Berichtsfuss { get; init; }
    /// <summary>Die Vorlagen der Wiederholung selbst, auf die ihre Vorlagen verweisen.</summary>
    public TemplateCatalog? Katalog { get; init; }

    /// <summary>Die Elemente in der Reihenfolge, in der sie gesetzt werden: wählen, dann sortieren.</summary>
    public IReadOnlyList<IDatenKnoten> Knoten(IDatenKnoten daten)
    {
        ArgumentNullException.ThrowIfNull(daten);

        IEnumerable<IDatenKnoten> ergebnis = Pfad.Knoten(daten);

        if (Filter is not null)
            ergebnis = ergebnis.Where(k =>
            {
                // Elements with an empty value are always dropped, even without Gleich. The
                // comparison with Gleich is ordinal on the text.
                DatenWert wert = Filter.Pfad.Wert(k);
                return !wert.IstLeer && (Filter.Gleich is null
                    || string.Equals(wert.AlsText(), Filter.Gleich, StringComparison.Ordinal));
            });

        if (Sortierung is not null)
        {
            IComparer<DatenWert> je = Comparer<DatenWert>.Create(Vergleiche);
            // OrderBy and OrderByDescending are stable, so equal keys keep the path order. In
            // descending order, empty values come first.
            ergebnis = Sortierung.Absteigend
                ? ergebnis.OrderByDescending(k => Sortierung.Schluessel.Wert(k), je)
                : ergebnis.OrderBy(k => Sortierung.Schluessel.Wert(k), je);
        }

        // The sequence is materialized so that filter and sort run only once.
        return [.. ergebnis];
    }

    /// <summary>Setzt die Folge auf die Spalten und die Seiten, die sie fordert.</summary>
    public WiederholungsErgebnis Platziere(IDatenKnoten daten, LayoutDocument dokument, LayoutPage seite,
        IReadOnlyList<Spalte> spalten, Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        ArgumentNullException.ThrowIfNull(seite);
        ArgumentNullException.ThrowIfNull(spalten);

        if (spalten.Count == 0)
            throw new ArgumentException("Eine Wiederholung braucht mindestens eine Spalte.", nameof(spalten));
        // New pages are added to this document, and page indices are taken from its page list.
        if (!dokument.Pages.Contains(seite))
            throw new ArgumentException("Die Startseite gehört nicht zum Dokument.", nameof(seite));

        Lauf lauf = new(this, dokument, seite, spalten, kultur);
        lauf.Setze(Knoten(daten), daten);
        return lauf.Ergebnis();
    }

    /// <summary>Zahlen nach dem Zahlenwert, sonst ordinal nach dem Text. Ein leerer Wert ist der größte, damit er beim
    /// aufsteigenden Sortieren zuletzt steht.</summary>
    private static int Vergleiche(DatenWert a, DatenWert b)
    {
        // Numbers compare by value only when both sides parse as numbers. Otherwise the text order
        // applies, so "10" and "x" compare ordinally.
        if (a.TryAlsZahl(out decimal x) && b.TryAlsZahl(out decimal y))
            return x.CompareTo(y);
        if (a.IstLeer != b.IstLeer)
            return a.IstLeer ? 1 : -1;
        return string.CompareOrdinal(a.AlsText(), b.AlsText());
    }

    /// <summary>
    /// This holds the state of one placement run; each Platziere call creates its own.
    /// </summary>
    private sealed class Lauf
    {
        /// <summary>
        /// This height is used to measure auto-height content and is large enough to count as
        /// unlimited.
        /// </summary>
        private const double Unbegrenzt = 1_000_000d;
        private const double Toleranz = 0.001;

        private readonly Wiederholung _w;
        private readonly LayoutDocument _dokument;
        private readonly LayoutPage _startseite;
        private readonly IReadOnlyList<Spalte> _spalten;
        private readonly Formatangaben? _kultur;
        private readonly TemplateCatalog _katalog = new();
        private readonly bool _teilen;

        private readonly List<LayoutPage> _seiten = [];
        private readonly List<OverflowEntry> _ueberlauf = [];
        private readonly List<VorlagenFund> _funde = [];

        private LayoutPage _seite;
        private int _spalte;
        /// <summary>Die Stelle, an der der nächste Rahmen steht: unter dem letzten Element.</summary>
        private double _stelle;
        private bool _spalteLeer = true;
        /// <summary>
        /// This counts only elements, not headers or footers.
        /// </summary>
        private int _gesetzt;
        private int _ausgelassen;
        private bool _ende;
        /// <summary>Seite und Spalte des zuletzt gesetzten Blocks; leer, solange nichts gesetzt wurde.</summary>
        private (LayoutPage Seite, int Spalte)? _letzterBlockStelle;

        public Lauf(Wiederholung w, LayoutDocument dokument, LayoutPage seite,
            IReadOnlyList<Spalte> spalten, Formatangaben? kultur)
        {
            _w = w;
            _dokument = dokument;
            _startseite = seite;
            _seite = seite;
            _spalten = spalten;
            _kultur = kultur;
            // Splitting is enabled only by a TeilenRegel, and Weiter passes over that rule.
            _teilen = w.Ueberlauf.Any(r => r is UeberlaufRegel.TeilenRegel);

            _seiten.Add(seite);
            _stelle = spalten[0].Oben;

            // Die Vorlagen der Wiederholung kommen mit, damit die Vorlagen der Elemente sie holen können.
            if (w.Katalog is { } katalog)
                foreach (string name in katalog.Names.OrderBy(n => n, StringComparer.Ordinal))
                    _katalog.Define(katalog.Get(name));
            _katalog.Define(w.Element);

            // Kopf und Fuß der Gruppen kommen ebenfalls in den Katalog, damit sie instanziiert werden können.
            if (w.Gruppierung?.Kopf is { } kopf)
                _katalog.Define(kopf);
            if (w.Gruppierung?.Fuss is { } fuss)
                _katalog.Define(fuss);

            // Ebenso Berichtskopf und Berichtsfuß.
            foreach (Template vorlage in new[] { w.Berichtskopf, w.Berichtsfuss })
                if (vorlage is not null)
                    _katalog.Define(vorlage);
        }

        private Spalte Spalte => _spalten[_spalte];

        /// <summary>Setzt die Elemente in ihrer Reihenfolge, mit Berichtskopf, Kopf und Fuß der Gruppen und Berichtsfuß.
        /// Der Kopf einer Gruppe steht vor ihrem ersten Element und wird, wo die Gruppierung es verlangt, nach einem Wechsel
        /// der Spalte oder Seite wiederholt.</summary>
        public void Setze(IReadOnlyList<IDatenKnoten> knoten, IDatenKnoten daten)
        {
            Gruppierung? gruppe = _w.Gruppierung;

            string? gruppenWert = null;
            (LayoutPage Seite, int Spalte)? letzterKopf = null;

            // Die Summen stehen fest, bevor das erste Element gesetzt wird. Je Gruppe werden die ihren gerechnet,
            // dazu die Summen über die ganze Folge.
            IReadOnlyList<Summe> summen = _w.Summen;
            // There is one entry per element holding the sums of its group; the entries stay null
            // without grouping or without totals.
            IReadOnlyDictionary<string, DatenWert>?[] gruppenSummen = new IReadOnlyDictionary<string, DatenWert>?[knoten.Count];
            if (summen.Count > 0 && gruppe is not null)
            {
                // Groups are runs of consecutive elements whose key text is ordinally equal. Keys
                // A, A, B, A give three runs, each with its own sums, so a group stays together
                // only when the elements are sorted by the group key.
                for (int anfang = 0, ende; anfang < knoten.Count; anfang = ende)
                {
                    string schluessel = gruppe.Schluessel.Wert(knoten[anfang]).AlsText();
                    ende = anfang + 1;
                    while (ende < knoten.Count
                        && string.Equals(gruppe.Schluessel.Wert(knoten[ende]).AlsText(), schluessel, StringComparison.Ordinal))
                        ende++;
                    IReadOnlyDictionary<string, DatenWert> je = Summe.Rechne(summen, [.. knoten.Skip(anfang).Take(ende - anfang)]);
                    for (int i = anfang; i < ende; i++)
                        gruppenSummen[i] = je;
                }
            }
            // These are the totals over the whole filtered and sorted sequence, for the report
            // header and footer.
            IDatenKnoten wurzelSummen = summen.Count > 0 ? new SummenKnoten(daten, Summe.Rechne(summen, knoten)) : daten;

            // Der Berichtskopf steht einmal vor den Elementen und zählt nicht mit.
            if (_w.Berichtskopf is { } berichtskopf)
                SetzeBlock([Instanz(berichtskopf, wurzelSummen)], false);

            for (int i = 0; i < knoten.Count && !_ende; i++)
            {
                IDatenKnoten element = knoten[i];
                // Heads see the group sums through this node, while the element template gets the
                // plain node.
                IDatenKnoten elementSummen = gruppenSummen[i] is { } je ? new SummenKnoten(element, je) : element;

                // Beginnt eine neue Gruppe, so steht zuerst der Fuß der vorigen, mit deren Summen.
                bool neueGruppe = gruppe is not null && (i == 0
                    || !string.Equals(gruppe.Schluessel.Wert(element).AlsText(), gruppenWert, StringComparison.Ordinal));
                if (neueGruppe && i > 0 && gruppe!.Fuss is { } fuss)
                {
                    SetzeBlock([Instanz(fuss, gruppenSummen[i - 1] is { } davor
                        ? new SummenKnoten(knoten[i - 1], davor)
                        : knoten[i - 1])], false);
                    if (_ende)
                    {
                        // The element whose group footer did not fit is counted as skipped,
                        // together with all elements after it.
                        _ausgelassen += knoten.Count - i;
                        break;
                    }
                }

                List<Teil> teile = [];
                // Der Kopf steht vor dem ersten Element einer Gruppe und, wenn er wiederholt wird, auch dann, wenn der
                // letzte Kopf auf einer anderen Seite oder Spalte steht.
                bool kopfFolgt = gruppe?.Kopf is not null
                    && (neueGruppe || (gruppe!.KopfWiederholen
                        && (letzterKopf is not { } stelle || stelle.Seite != _seite || stelle.Spalte != _spalte)));
                if (kopfFolgt)
                    teile.Add(Instanz(gruppe!.Kopf!, elementSummen));
                teile.Add(Instanz(_w.Element, element));

                // Ohne eigenen Kopf erhält das Element den Kopf der Gruppe erneut, wenn es auf eine neue Spalte oder Seite wechselt.
                Func<Teil>? kopfNachWechsel = !kopfFolgt
                    && gruppe is not null && gruppe.Kopf is { } kopfVorlage && gruppe.KopfWiederholen
                    ? () => Instanz(kopfVorlage, elementSummen)
                    : null;
                bool wechsel = SetzeBlock(teile, zaehlt: true, kopfNachWechsel);
                if (_ende)
                {
                    _ausgelassen += knoten.Count - i;
                    break;
                }

                // Der erste Wert auf einer Seite belegt ihr Seitenwert-Feld.
                if (_w.Seitenwert is { } seitenwert)
                {
                    _seite.MasterData ??= new Dictionary<string, string>(StringComparer.Ordinal);
                    // TryAdd keeps the first value on each page. The page is the one on which the
                    // element's block ended.
                    _seite.MasterData.TryAdd(seitenwert.Name, seitenwert.Pfad.Wert(element).AlsText(null, _kultur));
                }

                // Die Stelle des letzten Kopfs folgt dem Block, der einen Kopf trägt.
                if (kopfFolgt || wechsel || letzterKopf is null)
                    letzterKopf = _letzterBlockStelle;

                if (gruppe is not null)
                    gruppenWert = gruppe.Schluessel.Wert(element).AlsText();
            }
            // The last group's footer follows only when at least one element exists and the run
            // has not ended.
            if (!_ende && knoten.Count > 0 && gruppe?.Fuss is { } letzterFuss)
                SetzeBlock([Instanz(letzterFuss, gruppenSummen[knoten.Count - 1] is { } letzte
                    ? new SummenKnoten(knoten[knoten.Count - 1], letzte)
                    : knoten[knoten.Count - 1])], false);

            // Der Berichtsfuß steht einmal nach allem.
            if (!_ende && _w.Berichtsfuss is { } berichtsfuss)
                SetzeBlock([Instanz(berichtsfuss, wurzelSummen)], false);

            if (_ausgelassen > 0)
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, _w.Element.Name + ": " + _w.Pfad.Text,
                    _ausgelassen.ToString(CultureInfo.InvariantCulture) + " Element(e) wurden nicht gesetzt, weil der Platz ausging."));
        }

        /// <summary>Setzt den Block in die laufende Spalte. Passt er nicht, wird er geteilt, wo das erlaubt ist, oder nach
        /// den Überlaufregeln weitergeschoben; in einer leeren Spalte wird er trotzdem gesetzt und als Überlauf vermerkt.</summary>
        private bool SetzeBlock(List<Teil> teile, bool zaehlt, Func<Teil>? kopfNachWechsel = null)
        {
            // Der Rückgabewert sagt, ob dem Block nach einem Wechsel der Kopf vorangestellt wurde.
            bool wechsel = false;

            // Gaps lie only between the parts. Parts of 20 and 30 with a gap of 5 need 55.
            double hoehe = teile.Sum(t => t.Hoehe) + (teile.Count - 1) * _w.Abstand;

            while (true)
            {
                // No gap is added above the first block of a column.
                double aufwand = _spalteLeer ? 0 : _w.Abstand;
                // Y grows upwards: the position falls from Oben towards Unten. The tolerance keeps
                // a block that fills the column exactly, up to rounding, in this column.
                if (_stelle - aufwand - hoehe >= Spalte.Unten - Toleranz)
                {
                    foreach (Teil teil in teile)
                        Lege(teil);
                    _letzterBlockStelle = (_seite, _spalte);
                    if (zaehlt)
                        _gesetzt++;
                    return wechsel;
                }

                // Ein teilbarer letzter Teil wird geteilt, wenn die Teile davor noch in die Spalte passen.
                if (_teilen && teile[^1].Teilbar)
                {
                    // Splitting needs more than one unit of space below the parts before the last
                    // one; in an empty column it always happens. Example: position 300, gap 10,
                    // preceding parts 200 and bottom 50 leave 90, which is more than 51.
                    if (_spalteLeer || _stelle - aufwand - Vorlauf(teile) > Spalte.Unten + 1d)
                    {
                        SetzeGeteilt(teile, zaehlt);
                        return wechsel;
                    }
                }

                if (_spalteLeer)
                {
                    // Auch eine leere Spalte fasst den Block nicht: er wird trotzdem gesetzt und als Überlauf vermerkt.
                    foreach (Teil teil in teile)
                        Lege(teil);
                    LayoutObject objekt = teile[^1].Objekte[0];
                    // The page index is zero-based, taken from the document's page list. The last
                    // number is how far the block exceeds the column height.
                    _ueberlauf.Add(new OverflowEntry(objekt, _dokument.Pages.ToList().IndexOf(_seite),
                        new Size(Spalte.Breite, hoehe), hoehe - Spalte.Hoehe, TrotzdemGesetzt: true));

                    _letzterBlockStelle = (_seite, _spalte);
                    if (zaehlt)
                        _gesetzt++;
                    // The column now counts as full, so any later block taller than the tolerance
                    // goes through the overflow rules.
                    _stelle = Spalte.Unten;
                    return wechsel;
                }

                // When no rule applies, the block is not placed and _ende is set.
                if (!Weiter())
                    return wechsel;
                // The group head is put in front only once, at the first move, and the height is
                // recomputed with it.
                if (kopfNachWechsel is not null)
                {
                    teile.Insert(0, kopfNachWechsel());
                    kopfNachWechsel = null;
                    wechsel = true;
                    hoehe = teile.Sum(t => t.Hoehe) + (teile.Count - 1) * _w.Abstand;
                }
            }
        }

        /// <summary>Die Höhe der Teile vor dem letzten, jeweils mit dem Abstand.</summary>
        private double Vorlauf(List<Teil> teile)
            => teile.Count == 1 ? 0d : teile.Take(teile.Count - 1).Sum(t => t.Hoehe + _w.Abstand);

        /// <summary>Setzt die Teile vor dem letzten und teilt den letzten: was in die Spalte passt, bleibt dort, der Rest
        /// läuft auf die nächste Spalte oder Seite.</summary>
        private void SetzeGeteilt(List<Teil> teile, bool zaehlt)
        {
            for (int i = 0; i < teile.Count - 1; i++)
                Lege(teile[i]);
            LayoutObject objekt = teile[^1].Objekte[0];
            int runden = 0;
            while (true)
            {
                double aufwand = _spalteLeer ? 0 : _w.Abstand;
                double hoehe = _stelle - aufwand - Spalte.Unten;
                double breite = objekt.FrameSize.Width;
                // Fixing the frame to the space left makes the layout return whatever does not fit
                // as a remainder.
                objekt.Sizing = SizingMode.Stretched;
                objekt.FrameSize = new Size(breite, hoehe);
                LayoutResult ergebnis = objekt.Layout(new Size(breite, hoehe));
                // Sicherung caps the rounds; once the cap is reached, the current piece is placed
                // as the last one.
                if (ergebnis.Remainder is null || ++runden > Sicherung)
                {
                    // Kein Rest mehr: das letzte Stück erhält nur die Höhe, die es braucht.
                    objekt.FrameSize = new Size(breite, Math.Min(hoehe, ergebnis.NeededSize.Height));
                    Lege(new Teil([objekt], objekt.FrameSize.Height, false));
                    _letzterBlockStelle = (_seite, _spalte);
                    if (zaehlt)
                        _gesetzt++;
                    return;
                }

                Lege(new Teil([objekt], hoehe, false));
                LayoutObject rest = ergebnis.Remainder;
                // Lege adds the column's X again, so only the offset inside the column is kept. Y
                // is reset to 0 because Lege adds the new base to Y. The frame height is set in
                // the next round.
                rest.X = objekt.X - Spalte.X;
                rest.Y = 0;
                rest.FrameSize = new Size(breite, 0);
                objekt = rest;

                // If no rule lets the run go on, the rest is dropped and the element is not
                // counted as placed. The caller counts it as skipped, although its earlier pieces
                // stay on the page.
                if (!Weiter())
                    return;
            }
        }

        private void Lege(Teil teil)
        {
            double aufwand = _spalteLeer ? 0 : _w.Abstand;
            // The top edge of the highest object goes to the current position minus the gap, so
            // the objects keep their offsets to each other.
            double inhalt = teil.Objekte.Count == 0 ? 0 : teil.Objekte.Max(o => o.Y + o.FrameSize.Height);
            double basis = _stelle - aufwand - inhalt;

            foreach (LayoutObject objekt in teil.Objekte)
            {
                objekt.X += Spalte.X;
                objekt.Y += basis;
                _seite.Add(objekt);
            }

            _stelle -= aufwand + teil.Hoehe;
            _spalteLeer = false;
        }

        /// <summary>Wendet die erste Überlaufregel an, die greift; greift keine, endet die Wiederholung.</summary>
        private bool Weiter()
        {
            foreach (UeberlaufRegel regel in _w.Ueberlauf)
            {
                switch (regel)
                {
                    case UeberlaufRegel.NaechsterRahmenRegel:
                        // Auf der letzten Spalte greift die Regel nicht.
                        if (_spalte + 1 >= _spalten.Count)
                            continue;
                        _spalte++;
                        Beginne();
                        return true;

                    case UeberlaufRegel.FolgeseiteRegel folgeseite:
                        // Follow pages have the start page's size. The master page comes from the
                        // rule, or else from the start page.
                        _seite = _dokument.AddPage(_startseite.Size);
                        _seite.MasterPageName = folgeseite.Musterseite ?? _startseite.MasterPageName;
                        _seiten.Add(_seite);
                        _spalte = 0;
                        Beginne();
                        return true;

                    case UeberlaufRegel.KuerzenRegel kuerzen:
                        // The mark goes into the column that ran out, before the run ends.
                        SetzeMarke(kuerzen);
                        _ende = true;
                        return false;

                    case UeberlaufRegel.MeldenRegel:
                        _ende = true;
                        return false;
                }
            }

            // If no rule applies, or none is given, the run ends as with Melden.
            _ende = true;
            return false;
        }

        private void Beginne()
        {
            _stelle = Spalte.Oben;
            _spalteLeer = true;
        }

        /// <summary>Die Marke steht auf der nächstfreien Stelle der Spalte; passt sie dort nicht mehr hin, wird ein Fund
        /// vermerkt.</summary>
        private void SetzeMarke(UeberlaufRegel.KuerzenRegel kuerzen)
        {
            // An empty mark places nothing and records no finding.
            if (kuerzen.Marke.Length == 0)
                return;

            TextFrame rahmen = new(kuerzen.Marke, kuerzen.Stil ?? new TextStyle(default, 12d))
            {
                FrameSize = new Size(Spalte.Breite, 0),
                Sizing = SizingMode.AutoHeight
            };
            Teil teil = Mess([rahmen]);

            double aufwand = _spalteLeer ? 0 : _w.Abstand;
            if (_stelle - aufwand - teil.Hoehe >= Spalte.Unten - Toleranz)
                Lege(teil);
            else
                _funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, _w.Element.Name + ": " + _w.Pfad.Text,
                    "Die Marke '" + kuerzen.Marke + "' passt nicht mehr in die Spalte."));
        }

        private Teil Instanz(Template vorlage, IDatenKnoten knoten)
            => Mess(TemplateInstantiator.Instantiate(new PartialInstance(vorlage.Name), _katalog, knoten, _kultur));

        private Teil Mess(IReadOnlyList<LayoutObject> objekte)
        {
            foreach (LayoutObject objekt in objekte)
            {
                // A width of zero or less stands for the column width.
                double breite = objekt.FrameSize.Width > 0 ? objekt.FrameSize.Width : Spalte.Breite;
                // Auto height is measured once with an unbounded height and then fixed, so later
                // layouts keep this height.
                if (objekt.Sizing == SizingMode.AutoHeight)
                {
                    Size groesse = objekt.Layout(new Size(breite, Unbegrenzt)).NeededSize;
                    objekt.FrameSize = new Size(breite, groesse.Height);
                    objekt.Sizing = SizingMode.Stretched;
                }
                else if (objekt.FrameSize.Width <= 0)
                {
                    objekt.FrameSize = new Size(breite, objekt.FrameSize.Height);
                }
            }

            if (objekte.Count == 0)
                return new Teil(objekte, 0, false);

            double oben = objekte.Min(o => o.Y);
            double unten = objekte.Max(o => o.Y + o.FrameSize.Height);
            // Only a block that consists of a single text frame can be split.
            return new Teil(objekte, unten - oben, objekte.Count == 1 && objekte[0] is TextFrame);
        }

        public WiederholungsErgebnis Ergebnis()
            => new(_gesetzt, _ausgelassen, _seiten, new LayoutReport(_ueberlauf), _funde);

        /// <summary>Ein Stück des Blocks mit der Höhe, die es beansprucht, und ob es sich teilen lässt.</summary>
        private sealed record Teil(IReadOnlyList<LayoutObject> Objekte, double Hoehe, bool Teilbar);

        /// <summary>Die höchste Zahl der Teilungen eines Elements.</summary>
        private const int Sicherung = 10000;
    }
}
