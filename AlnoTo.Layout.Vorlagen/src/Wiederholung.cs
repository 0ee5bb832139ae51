using System.Globalization;
using DataOverlay;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Eine datengetriebene Wiederholung: für jeden Knoten, den der Datenpfad erreicht,
/// wird die Vorlage instanziiert und gemessen, danach wird sie — ungeteilt — in den
/// verfügbaren Platz gelegt.
/// </summary>
/// <remarks><para>
///   Reihenfolge: erst Knoten finden (Pfad), dann Filter, dann Sortierung, dann Messen,
///   Platzieren.
/// </para><para>
///   Ungeteilt statt geteilt: ein Datensatz wird nicht über eine Spalten- oder Seitengrenze
///   geschnitten. Passt er noch auf den Rest, wird er dort platziert; sonst gelten die
///   Überlaufregeln. Passt er auch am Anfang einer leeren Spalte nicht, wird er dort trotzdem
///   platziert und gilt als überlaufen, damit der Bericht das zählt.
/// </para></remarks>
public sealed class Wiederholung
{
    private readonly DatenPfad datenPfad;
    private readonly Template vorlage;
    private readonly double abstand;
    private readonly IReadOnlyList<UeberlaufRegel> ueberlaufRegeln;
    private readonly Filter? filterBedingung;
    private readonly Sortierung? sortierBedingung;
    private readonly Gruppierung? gruppierungsRegel;
    private readonly Seitenwert? seitenwertFeld;
    private readonly IReadOnlyList<Summe> summenListe;
    private readonly Template? kopfVorlage;
    private readonly Template? fussVorlage;
    private readonly TemplateCatalog? vorlagenKatalog;

    /// <param name="Pfad">Der Datenpfad — wo die Wiederholung lebt.</param>
    /// <param name="Element">Die Vorlage, die pro gefundenem Knoten instanziiert wird.</param>
    public Wiederholung(DatenPfad Pfad, Template Element)
    {
        datenPfad = Pfad ?? throw new ArgumentNullException(nameof(Pfad));
        vorlage = Element ?? throw new ArgumentNullException(nameof(Element));
        // Vorgabe: nächste Spalte, dann Umbruch auf eine Folgeseite.
        ueberlaufRegeln = new ArrayReadOnlyList<UeberlaufRegel>(
            new UeberlaufRegel[] { UeberlaufRegel.NaechsterRahmen, UeberlaufRegel.Folgeseite(null) });
        // By default there are no sums, so no overlay data is built.
        summenListe = Array.Empty<Summe>();
    }

    /// <summary>Der Datenpfad — wo die Wiederholung lebt.</summary>
    public DatenPfad Pfad => datenPfad;

    /// <summary>Die Vorlage, die pro gefundenem Knoten instanziiert wird.</summary>
    public Template Element => vorlage;

    /// <summary>Der vertikale Abstand zwischen den Vorlagen in PostScript-Punkten. Vorgabe 0.</summary>
    public double Abstand
    {
        get => abstand;
        init => abstand = value;
    }

    /// <summary>
    /// Die Überlaufregeln — geprüft wird von oben nach unten; die erste passende gilt.
    /// Vorgabe <see cref="UeberlaufRegel.NaechsterRahmen"/> und eine Folgeseite.
    /// </summary>
    public IReadOnlyList<UeberlaufRegel> Ueberlauf
    {
        get => ueberlaufRegeln;
        init => ueberlaufRegeln = value;
    }

    /// <summary>Nur jene Knoten, die die Bedingung erfüllen.</summary>
    public Filter? Filter
    {
        get => filterBedingung;
        init => filterBedingung = value;
    }

    /// <summary>Die Sortierung; wirkt vor dem Messen und Platzieren.</summary>
    public Sortierung? Sortierung
    {
        get => sortierBedingung;
        init => sortierBedingung = value;
    }

    /// <summary>
    /// Die Gruppierung; wirkt nach <see cref="Sortierung"/>. Der Kopf sitzt vor dem ersten
    /// Datensatz eines Blocks, der Fuss unmittelbar nach dem letzten, vor dem nächsten Kopf
    /// (bzw. am Ende der Wiederholung).
    /// </summary>
    public Gruppierung? Gruppierung
    {
        get => gruppierungsRegel;
        init => gruppierungsRegel = value;
    }

    /// <summary>
    /// Der Seitenwert: je Seite der Wert des ersten dort platzierten Datensatzes, abgelegt
    /// in den Masterdaten der Seite.
    /// </summary>
    public Seitenwert? Seitenwert
    {
        get => seitenwertFeld;
        init => seitenwertFeld = value;
    }

    /// <summary>
    /// Die Summen: sie arbeiten auf dem sortierten wie gefilterten Bestand. Bei der
    /// Gruppierung entsteht je Block eine eigene Wertung für Kopf und Fuss der Gruppe;
    /// die Wertung über den ganzen Bestand liegt Berichtskopf und Berichtsfuss vor.
    /// </summary>
    public IReadOnlyList<Summe> Summen
    {
        get => summenListe;
        init => summenListe = value;
    }

    /// <summary>Einmalig vor der ersten Zeile der Wiederholung, auf der ersten Seite.</summary>
    public Template? Berichtskopf
    {
        get => kopfVorlage;
        init => kopfVorlage = value;
    }

    /// <summary>Einmalig nach der letzten Zeile der Wiederholung, auf der letzten Seite.</summary>
    public Template? Berichtsfuss
    {
        get => fussVorlage;
        init => fussVorlage = value;
    }

    /// <summary>
    /// Der Katalog — seine Vorlagen stehen, zusammen mit <see cref="Element"/>, der
    /// Instanziierung zur Auflösung bereit.
    /// </summary>
    public TemplateCatalog? Katalog
    {
        get => vorlagenKatalog;
        init => vorlagenKatalog = value;
    }

    /// <summary>
    /// Die ausgewählten Knoten — Pfad, dann Filter, dann Sortierung.
    /// Nach jedem Schritt gilt nur noch, was kam.
    /// </summary>
    /// <remarks>
    ///   Ohne <see cref="Sortierung"/>-Bedingung bleibt die Reihenfolge, wie sie der Pfad liefert.
    ///   Gleiche Schlüssel bleiben beieinander wie sie kamen.
    /// </remarks>
    public IReadOnlyList<IDatenKnoten> Knoten(IDatenKnoten daten)
    {
        ArgumentNullException.ThrowIfNull(daten);
        IEnumerable<IDatenKnoten> knoten = Pfad.Knoten(daten);
        if (Filter is { } filter)
        {
            knoten = knoten.Where(b =>
            {
                DatenWert wert = filter.Pfad.Wert(b);
                // Empty values are always excluded, even without Gleich. Gleich must match the
                // text exactly and ordinally.
                return !wert.IstLeer && (filter.Gleich is null ||
                    string.Equals(wert.AlsText(), filter.Gleich, StringComparison.Ordinal));
            });
        }

        if (Sortierung is { } sortierung)
        {
            Comparer<DatenWert> vergleich =
                Comparer<DatenWert>.Create(VergleicheDatenWerte);
            knoten = sortierung.Absteigend
                ? knoten.OrderByDescending(b => sortierung.Schluessel.Wert(b), vergleich)
                : knoten.OrderBy(b => sortierung.Schluessel.Wert(b), vergleich);
        }

        // Materialising once means the path, filter and sort keys are evaluated only once.
        List<IDatenKnoten> liste = [.. knoten];
        return new ListReadOnlyList<IDatenKnoten>(liste);
    }

    /// <summary>
    /// Vergleich: zwei Zahlen vergleichen sich als Zahlen; leere Werte kommen nach nicht
    /// leeren; sonst wird der Text ordinal verglichen.
    /// </summary>
    private static int VergleicheDatenWerte(DatenWert links, DatenWert rechts)
    {
        // Two numbers compare as decimals, so 9 sorts before 10. If one side is not a number, the
        // texts compare ordinally, so "10" sorts before "9a".
        if (links.TryAlsZahl(out decimal a) && rechts.TryAlsZahl(out decimal b))
        {
            return a.CompareTo(b);
        }
        if (links.IstLeer != rechts.IstLeer)
        {
            // Empty values sort after non-empty ones. With descending order this is reversed.
            return links.IstLeer ? 1 : -1;
        }
        return string.CompareOrdinal(links.AlsText(), rechts.AlsText());
    }

    /// <summary>
    /// Platziert die ausgewählten Knoten als Vorlagen-Kopien in die Rahmen der Spalte.
    /// </summary>
    public WiederholungsErgebnis Platziere(
        IDatenKnoten daten,
        LayoutDocument dokument,
        LayoutPage seite,
        IReadOnlyList<Spalte> spalten,
        Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        ArgumentNullException.ThrowIfNull(seite);
        ArgumentNullException.ThrowIfNull(spalten);
        if (spalten.Count == 0)
        {
            throw new ArgumentException("Es muss mindestens eine Spalte geben.", nameof(spalten));
        }
        // Overflow entries take their page index from dokument.Pages, so the start page must be in
        // that list.
        if (!dokument.Pages.Contains(seite))
        {
            throw new ArgumentException("Die Seite gehört nicht zum Dokument.", nameof(seite));
        }
        RepetitionLayout lauf = new(this, dokument, seite, spalten, kultur);
        lauf.LayoutRows(Knoten(daten), daten);
        return lauf.BuildResult();
    }

    /// <summary>
    /// Die mutable Platzierungsrunde: Cursor, Spalte, Seite, die angelegten Seiten,
    /// die Überläufe und die Funde.
    /// </summary>
    private sealed class RepetitionLayout
    {
        /// <summary>Die Höhe, in der ein Rahmen ohne feste Höhe gemessen wird.</summary>
        private const double MessHoehe = 1_000_000;

        private readonly Wiederholung wiederholung;

        private readonly LayoutDocument dokument;

        /// <summary>
        /// Die Seite des Beginns — auch die Quelle von Grösse und Musterseite für die neu
        /// angelegten Seiten.
        /// </summary>
        private readonly LayoutPage startSeite;

        private readonly IReadOnlyList<Spalte> spalten;

        /// <summary>Die Kultur für den Seitenwert und die Instanziierung.</summary>
        private readonly Formatangaben? kultur;

        /// <summary>Ob ein letzter Textrahmen über Spalten und Seiten weiterlaufen darf.</summary>
        private readonly bool textUmbruchErlaubt;

        /// <summary>Der Katalog der Laufzeit.</summary>
        private readonly TemplateCatalog katalog = new TemplateCatalog();

        /// <summary>Die Seiten der Runde, die Startseite eingeschlossen.</summary>
        private readonly List<LayoutPage> seiten = new List<LayoutPage>();

        /// <summary>Die Überläufe der Runde; sie sind nicht Bestandteil des Dokuments.</summary>
        private readonly List<OverflowEntry> ueberlaeufe = new List<OverflowEntry>();

        /// <summary>Die Funde der Runde; sie sind nicht Bestandteil der Seiten.</summary>
        private readonly List<VorlagenFund> funde = new List<VorlagenFund>();

        private bool spaltenAnfang = true;

        /// <summary>Die Seite, auf die gerade platziert wird.</summary>
        private LayoutPage aktuelleSeite;

        /// <summary>Der Index der aktuellen Spalte.</summary>
        private int spaltenIndex;

        /// <summary>Die Oberkante des freien Bereichs der aktuellen Spalte.</summary>
        private double freiOben;

        /// <summary>Die Zahl der platzierten Datensätze.</summary>
        private int platziert;

        /// <summary>Die Zahl der Datensätze, die nach einem Abbruch nicht mehr platziert wurden.</summary>
        private int abgeschnitten;

        private bool abgebrochen;

        /// <summary>Seite und Spalte der zuletzt platzierten Vorlagen.</summary>
        private (LayoutPage Seite, int Spalte)? letztePlatzierung;

        public RepetitionLayout(
            Wiederholung wiederholung,
            LayoutDocument dokument,
            LayoutPage beginn,
            IReadOnlyList<Spalte> spalten,
            Formatangaben? kultur)
        {
            this.wiederholung = wiederholung;
            this.dokument = dokument;
            startSeite = beginn;
            aktuelleSeite = beginn;
            this.spalten = spalten;
            this.kultur = kultur;
            // Any rule of this kind lets a trailing text frame run on across columns and pages.
            textUmbruchErlaubt = wiederholung.Ueberlauf.Any(B => B is UeberlaufRegel.HideOverflowRule);

            // The start page belongs to the pages of the round, so the result always names at
            // least one page.
            seiten.Add(beginn);
            // The round starts at the top of the first column, with no gap.
            freiOben = spalten[0].Oben;
            TemplateCatalog? Quell = wiederholung.Katalog;
            if (Quell is not null)
            {
                // Names are sorted ordinally so the definition order does not depend on the
                // catalog's own order.
                foreach (string Name in Quell.Names.Order(StringComparer.Ordinal))
                {
                    katalog.Define(Quell.Get(Name));
                }
            }
            // Das eigene Element zuletzt: die Einhängung überschreibt.
            katalog.Define(wiederholung.Element);
            // Group and report templates are defined after Element and the catalog entries.
            Template? gk = wiederholung.Gruppierung?.Kopf;
            if (gk is not null)
            {
                katalog.Define(gk);
            }
            Template? gf = wiederholung.Gruppierung?.Fuss;
            if (gf is not null)
            {
                katalog.Define(gf);
            }
            foreach (Template? einhaengung in new Template?[]
                { wiederholung.Berichtskopf, wiederholung.Berichtsfuss })
            {
                if (einhaengung is not null)
                {
                    katalog.Define(einhaengung);
                }
            }
        }

        private Spalte AktuelleSpalte => spalten[spaltenIndex];

        /// <summary>
        /// Platziert Berichtskopf, die Datensätze mit Gruppenkopf und -fuss und den
        /// Berichtsfuss; passt etwas in keine Spalte, gelten die Überlaufregeln.
        /// </summary>
        public void LayoutRows(IReadOnlyList<IDatenKnoten> Auswahl, IDatenKnoten Daten)
        {
            Gruppierung? Gruppe = wiederholung.Gruppierung;
            string? Letzter = null;
            (LayoutPage, int)? AuftretenLetzter = null;

            IReadOnlyList<Summe> Summen = wiederholung.Summen;

            // Die Summen der Gruppierung je Block über den sortierten wie gefilterten Bestand.
            IReadOnlyDictionary<string, DatenWert>?[] Wertungen =
                new IReadOnlyDictionary<string, DatenWert>?[Auswahl.Count];
            if (Summen.Count > 0 && Gruppe is not null)
            {
                // Blocks are runs of neighbouring records whose key text is ordinally equal, so
                // without a matching sort, equal keys can form separate blocks. Example: keys A,
                // A, B, A give three blocks: 0–1, 2 and 3. Every record of a run shares the same
                // result dictionary.
                for (int i = 0; i < Auswahl.Count;)
                {
                    DatenWert Schluessel = Gruppe.Schluessel.Wert(Auswahl[i]);
                    string S = Schluessel.AlsText();
                    int E = i + 1;
                    while (E < Auswahl.Count &&
                        string.Equals(Gruppe.Schluessel.Wert(Auswahl[E]).AlsText(), S,
                                      StringComparison.Ordinal))
                    {
                        E++;
                    }
                    List<IDatenKnoten> BlockKnoten = [.. Auswahl.Skip(i).Take(E - i)];
                    IReadOnlyDictionary<string, DatenWert> Block =
                        Summe.Rechne(Summen, new ListReadOnlyList<IDatenKnoten>(BlockKnoten));
                    for (int j = i; j < E; j++)
                    {
                        Wertungen[j] = Block;
                    }
                    i = E;
                }
            }

            // Der Datensatz mit der Wertung seines Blocks, für Kopf und Fuss der Gruppe.
            IDatenKnoten GetItem(int index)
            {
                // Without sums or grouping the entry stays null, and the plain record is used.
                IReadOnlyDictionary<string, DatenWert>? wertung = Wertungen[index];
                return wertung is null ? Auswahl[index] : new OverlayNode(Auswahl[index], wertung);
            }

            // Berichtskopf und Berichtsfuss sehen die Summen über den ganzen Bestand.
            IDatenKnoten Rahmendaten = Summen.Count <= 0
                ? Daten
                : new OverlayNode(Daten, Summe.Rechne(Summen, Auswahl));

            // Der Berichtskopf: einmalig, vor allem anderen, auf der ersten Seite.
            if (wiederholung.Berichtskopf is { } Berichtskopf)
            {
                PlaceBlock([Instantiate(Berichtskopf, Rahmendaten)], false);
            }

            Template? GruppenFuss = Gruppe?.Fuss;

            // Ein Abbruch hält die Runde an: kein weiterer Rahmen, kein Seitenwert, kein Zählen.
            for (int i = 0; i < Auswahl.Count && !abgebrochen; i++)
            {
                IDatenKnoten Knoten = Auswahl[i];
                // Changes are detected with the same ordinal text comparison as the blocks, so
                // headers and footers match the totals blocks. The first record always starts a
                // group.
                bool Wechsel = Gruppe is not null &&
                    (i == 0 || !string.Equals(
                        Gruppe.Schluessel.Wert(Knoten).AlsText(), Letzter, StringComparison.Ordinal));

                // The previous block's footer comes before the next header and takes the totals of
                // the previous record.
                if (Wechsel && i > 0 && GruppenFuss is not null)
                {
                    PlaceBlock([Instantiate(GruppenFuss, GetItem(i - 1))], false);
                    if (abgebrochen)
                    {
                        // The current record and all later ones count as cut.
                        abgeschnitten += Auswahl.Count - i;
                        break;
                    }
                }

                var Block = new List<LayoutBlock>();
                // With KopfWiederholen, the header is also repeated when the group last showed it
                // on a different page or column.
                bool MitKopf = Gruppe?.Kopf is not null &&
                    (Wechsel || (Gruppe.KopfWiederholen && AuftretenLetzter != (aktuelleSeite, spaltenIndex)));
                if (MitKopf)
                {
                    Block.Add(Instantiate(Gruppe!.Kopf!, GetItem(i)));
                }
                Block.Add(Instantiate(wiederholung.Element, Knoten));

                // This is only offered when the block has no header yet. It is called only inside
                // this PlaceBlock call, so i still refers to this record.
                Func<LayoutBlock>? kopfNachWechsel =
                    !MitKopf && Gruppe?.Kopf is { } Kopf && Gruppe.KopfWiederholen
                        ? () => Instantiate(Kopf, GetItem(i)) : null;
                // True when a header was inserted after a change of column or page.
                bool Gewechselt = PlaceBlock(Block, true, kopfNachWechsel);
                if (abgebrochen)
                {
                    // Counts the record that did not fit, plus all records after it.
                    abgeschnitten += Auswahl.Count - i;
                    break;
                }

                // Der Seitenwert: der erste Datensatz einer Seite setzt ihn.
                if (wiederholung.Seitenwert is { } Feld)
                {
                    // This runs after placement, so the value goes to the page where the record
                    // ended, which after a split is the last page it continued on.
                    LayoutPage Seite = aktuelleSeite;
                    if (Seite.MasterData is null)
                    {
                        Seite.MasterData =
                            new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    // TryAdd keeps the value of the first record on a page. Later records on that
                    // page do not overwrite it.
                    aktuelleSeite.MasterData!.TryAdd(Feld.Name, Feld.Pfad.Wert(Knoten).AlsText(null, kultur));
                }

                // Tracks where the current group's header last appeared, for the repeat check
                // above.
                if (MitKopf || Gewechselt || AuftretenLetzter is null)
                {
                    AuftretenLetzter = letztePlatzierung;
                }
                Letzter = Gruppe is null
                    ? null : Gruppe.Schluessel.Wert(Knoten).AlsText();
            }

            // Der Fuss des letzten Blocks.
            if (!abgebrochen && Auswahl.Count > 0 && GruppenFuss is not null)
            {
                PlaceBlock([Instantiate(GruppenFuss, GetItem(Auswahl.Count - 1))], false);
            }

            // Der Berichtsfuss ganz am Ende, nach dem Fuss des letzten Blocks.
            if (!abgebrochen && wiederholung.Berichtsfuss is { } Berichtsfuss)
            {
                PlaceBlock([Instantiate(Berichtsfuss, Rahmendaten)], false);
            }

            // The warning counts only cut records. Records placed as overflow are in the overflow
            // entries instead.
            if (abgeschnitten > 0)
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, wiederholung.Element.Name + " für " + wiederholung.Pfad.Text,
                    abgeschnitten.ToString(CultureInfo.InvariantCulture) + " Datensätze passten auf keiner Seite des Bereichs."));
            }
        }

        /// <summary>
        /// Platziert die Vorlagen eines Blocks ungeteilt: passt der Block nicht mehr in den Rest
        /// der Spalte, gelten die Überlaufregeln. <paramref name="erwiederholt"/> zählt den Block
        /// als Datensatz. <paramref name="kopfNachWechsel"/> liefert den Gruppenkopf, der nach
        /// einem Spalten- oder Seitenwechsel vor den Block gesetzt wird.
        /// </summary>
        /// <returns>Ob der Gruppenkopf nach einem Wechsel eingefügt wurde.</returns>
        private bool PlaceBlock(List<LayoutBlock> Block, bool erwiederholt, Func<LayoutBlock>? kopfNachWechsel = null)
        {
            bool gewechselt = false;
            // The gaps count only between templates. The gap above the block is added separately
            // as Aktuell. Example: heights 20 and 30 with Abstand 5 give 55.
            double Gesamthoehe = Block.Sum(B => B.Height) + (Block.Count - 1) * wiederholung.Abstand;
            while (true)
            {
                // The top of a fresh column takes no gap.
                double Aktuell = spaltenAnfang ? 0 : wiederholung.Abstand;
                // Floating-point heights can fall a hair short of an exact fit, so a 0.001
                // tolerance is allowed. Example: freiOben 700, gap 6, block 100 and Unten 594 give
                // 594, which is at least 593.999, so the block fits.
                if (freiOben - Aktuell - Gesamthoehe >=
                    AktuelleSpalte.Unten - 0.001)
                {
                    foreach (LayoutBlock E in Block)
                    {
                        Place(E);
                    }
                    letztePlatzierung = (aktuelleSeite, spaltenIndex);
                    if (erwiederholt)
                    {
                        platziert++;
                    }
                    return gewechselt;
                }

                // Endet der Block mit einem Textrahmen, darf dieser weiterlaufen, sofern die
                // Vorlagen davor noch in die Spalte passen.
                if (textUmbruchErlaubt && Block[^1].IsText)
                {
                    // Besides the templates before it, at least one point must remain for the text
                    // to start in. At the start of a column the text is always split.
                    if (spaltenAnfang || freiOben - Aktuell - HeightBeforeLast(Block) > AktuelleSpalte.Unten + 1)
                    {
                        PlaceSplittingLast(Block, erwiederholt);
                        return gewechselt;
                    }
                }

                // A block taller than an empty column would ask for new areas forever, so it is
                // placed anyway and recorded as overflow. The overflow amount is Gesamthoehe minus
                // the column height.
                if (spaltenAnfang)
                {
                    foreach (LayoutBlock E in Block)
                    {
                        Place(E);
                    }
                    LayoutObject Naechstes = Block[^1].Objects[0];
                    ueberlaeufe.Add(new OverflowEntry(Naechstes, dokument.Pages.ToList().IndexOf(aktuelleSeite),
                        new Size(AktuelleSpalte.Breite, Gesamthoehe),
                        Gesamthoehe - AktuelleSpalte.Hoehe, false));
                    letztePlatzierung = (aktuelleSeite, spaltenIndex);
                    if (erwiederholt)
                    {
                        platziert++;
                    }
                    // Marks the column as full, so the next block moves on through the overflow
                    // rules.
                    freiOben = AktuelleSpalte.Unten;
                    return gewechselt;
                }

                // False means the round has stopped. The block is neither placed nor counted, and
                // the caller counts it as cut.
                if (!NextArea())
                {
                    return gewechselt;
                }
                // The header goes in only once. The callback is then cleared and the height
                // recomputed, so a second change of column adds no second header.
                if (kopfNachWechsel is not null)
                {
                    // Der Gruppenkopf steht am Anfang der neuen Spalte vor dem Block.
                    Block.Insert(0, kopfNachWechsel());
                    kopfNachWechsel = null;
                    gewechselt = true;
                    Gesamthoehe = Block.Sum(B => B.Height) + (Block.Count - 1) * wiederholung.Abstand;
                }
            }
        }

        /// <summary>Die Höhe der Vorlagen vor der letzten, je zuzüglich des Abstands.</summary>
        private double HeightBeforeLast(List<LayoutBlock> Block)
        {
            // Each template before the last adds its gap, including the gap above the last one.
            return Block.Count == 1
                ? 0
                : Block.Take(Block.Count - 1).Sum(B => B.Height + wiederholung.Abstand);
        }

        /// <summary>
        /// Platziert die Vorlagen vor der letzten und lässt den letzten Textrahmen über die
        /// folgenden Spalten und Seiten weiterlaufen, bis kein Rest mehr bleibt.
        /// </summary>
        private void PlaceSplittingLast(List<LayoutBlock> Block, bool erwiederholt)
        {
            for (int i = 0; i < Block.Count - 1; i++)
            {
                Place(Block[i]);
            }
            // IsText guarantees a single text frame, so Objects[0] is that frame.
            LayoutObject Rest = Block[^1].Objects[0];
            int Runden = 0;
            do
            {
                double Luft = spaltenAnfang ? 0 : wiederholung.Abstand;
                double Verfuegbar = freiOben - Luft - AktuelleSpalte.Unten;
                double Breite = Rest.FrameSize.Width;
                // A fixed frame with the available height makes Layout cut the text at the end of
                // the area.
                Rest.Sizing = SizingMode.Fixed;
                Rest.FrameSize = new Size(Breite, Verfuegbar);
                LayoutResult Ergebnis = Rest.Layout(new Size(Breite, Verfuegbar));
                // The cap of 10000 rounds ends the loop if the remainder never finishes. The text
                // left at that point is placed as the last piece.
                if (Ergebnis.Remainder is null || ++Runden > 10000)
                {
                    // The frame is never taller than the space left in the area.
                    Rest.FrameSize = new Size(Breite, Math.Min(Verfuegbar, Ergebnis.NeededSize.Height));
                    Place(new LayoutBlock(new SingleItemList<LayoutObject>(Rest), Rest.FrameSize.Height, false));
                    letztePlatzierung = (aktuelleSeite, spaltenIndex);
                    if (erwiederholt)
                    {
                        platziert++;
                    }
                    return;
                }
                Place(new LayoutBlock(new SingleItemList<LayoutObject>(Rest), Verfuegbar, false));
                LayoutObject Folge = Ergebnis.Remainder;
                // Place adds the column X again, so X is kept relative to the column. Y 0 and
                // height 0 make the next round measure it afresh.
                Folge.X = Rest.X - AktuelleSpalte.X;
                Folge.Y = 0;
                Folge.FrameSize = new Size(Breite, 0);
                // If no further area is granted, the remainder is not placed and the record is not
                // counted.
                Rest = Folge;
            } while (NextArea());
        }

        /// <summary>
        /// Legt die gemessenen Objekte eines Blocks unter den belegten Bereich der aktuellen
        /// Spalte auf die aktuelle Seite.
        /// </summary>
        private void Place(LayoutBlock Block)
        {
            double Luft = spaltenAnfang ? 0 : wiederholung.Abstand;
            // Objects use local coordinates with Y pointing up. Offset aligns the highest top edge
            // with the free top minus the gap.
            double Mindesthoehe = Block.Objects.Count == 0 ? 0 : Block.Objects.Max(B => B.Y + B.FrameSize.Height);
            double Offset = freiOben - Luft - Mindesthoehe;
            foreach (LayoutObject Z in Block.Objects)
            {
                Z.X += AktuelleSpalte.X;
                Z.Y += Offset;
                aktuelleSeite.Add(Z);
            }
            // The free top drops by the block's full extent, from its lowest bottom to its highest
            // top.
            freiOben -= Luft + Block.Height;
            spaltenAnfang = false;
        }

        /// <summary>
        /// Wendet die Überlaufregeln an: nächste Spalte, neue Seite, Hinweistext oder Abbruch.
        /// </summary>
        /// <returns>Ob es mit einer neuen Spalte weitergeht.</returns>
        private bool NextArea()
        {
            // Column rules advance only while another column exists. Otherwise the next rule is
            // tried. A page rule always succeeds, and the notice and reporting rules stop the
            // round.
            foreach (UeberlaufRegel Regel in wiederholung.Ueberlauf)
            {
                switch (Regel)
                {
                    case UeberlaufRegel.ClipOverflowRule:
                        if (spaltenIndex + 1 < spalten.Count)
                        {
                            spaltenIndex++;
                            StartColumn();
                            return true;
                        }
                        break;

                    case UeberlaufRegel.FollowPageRule c:
                    {
                        // Every new page has the size of the start page, not of the current page.
                        aktuelleSeite = dokument.AddPage(startSeite.Size);
                        // Without a value from the rule, the new page uses the master page of the
                        // start page.
                        aktuelleSeite.MasterPageName = c.Value ?? startSeite.MasterPageName;
                        seiten.Add(aktuelleSeite);
                        spaltenIndex = 0;
                        StartColumn();
                        return true;
                    }

                    case UeberlaufRegel.StyledTextRule C:
                        PlaceNotice(C);
                        abgebrochen = true;
                        return false;

                    case UeberlaufRegel.ReportingRule:
                        abgebrochen = true;
                        return false;
                }
            }

            // With no matching rule, the round stops.
            abgebrochen = true;
            return false;
        }

        private void StartColumn()
        {
            freiOben = AktuelleSpalte.Oben;
            spaltenAnfang = true;
        }

        /// <summary>
        /// Setzt den Hinweistext der Regel unter den belegten Bereich, sofern er noch passt;
        /// sonst wird ein Fund gemeldet.
        /// </summary>
        private void PlaceNotice(UeberlaufRegel.StyledTextRule Eintrag)
        {
            // An empty notice places nothing, but the round still stops.
            if (Eintrag.Value.Length == 0)
            {
                return;
            }
            var Hinweis = new TextFrame(Eintrag.Value, Eintrag.Style ?? new TextStyle(
                default(StandardFont), 12, null, default(TextAlignment), 0, 0, null, null))
            {
                FrameSize = new Size(AktuelleSpalte.Breite, 0),
                Sizing = SizingMode.AutoSize,
            };
            LayoutBlock Platziert = Measure(new SingleItemList<LayoutObject>(Hinweis));
            double Luft = spaltenAnfang ? 0 : wiederholung.Abstand;
            // The notice never moves to another column. It goes under the used area or is reported
            // as a finding.
            if (freiOben - Luft - Platziert.Height >= AktuelleSpalte.Unten - 0.001)
            {
                Place(Platziert);
            }
            else
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, wiederholung.Element.Name + " für " + wiederholung.Pfad.Text,
                    "Der Hinweis zu " + Eintrag.Value + " passt nicht auf die Seite."));
            }
        }

        private LayoutBlock Instantiate(Template Vorlage, IDatenKnoten Knoten)
        {
            return Measure(TemplateInstantiator.Instantiate(new PartialInstance(Vorlage.Name, null), katalog, Knoten, kultur));
        }

        /// <summary>
        /// Misst die Objekte in der Spaltenbreite, sofern sie keine eigene Breite haben, und
        /// liefert ihre gemeinsame Höhe.
        /// </summary>
        private LayoutBlock Measure(IReadOnlyList<LayoutObject> Rahmen)
        {
            foreach (LayoutObject Rahmen2 in Rahmen)
            {
                // A width of zero or less means the column width.
                double Breite = Rahmen2.FrameSize.Width > 0 ? Rahmen2.FrameSize.Width : AktuelleSpalte.Breite;
                if (Rahmen2.Sizing == SizingMode.AutoSize)
                {
                    // The large height lets Auto frames report their natural height uncut. Fixed
                    // sizing then keeps that height for later layout.
                    Size Gemessen = Rahmen2.Layout(new Size(Breite, MessHoehe)).NeededSize;
                    Rahmen2.FrameSize = new Size(Breite, Gemessen.Height);
                    Rahmen2.Sizing = SizingMode.Fixed;
                }
                else if (Rahmen2.FrameSize.Width <= 0)
                {
                    Rahmen2.FrameSize = new Size(Breite, Rahmen2.FrameSize.Height);
                }
            }
            if (Rahmen.Count == 0)
            {
                return new LayoutBlock(Rahmen, 0, false);
            }
            double Oben = Rahmen.Min(R => R.Y);
            double Unten = Rahmen.Max(R => R.Y + R.FrameSize.Height);
            // Only a single text frame is marked as text, and only such a block may be split.
            return new LayoutBlock(Rahmen, Unten - Oben, Rahmen.Count == 1 && Rahmen[0] is TextFrame);
        }

        public WiederholungsErgebnis BuildResult()
        {
            return new WiederholungsErgebnis(platziert, abgeschnitten, seiten,
                new LayoutReport(ueberlaeufe),
                funde);
        }

        /// <summary>Die gemessenen Objekte einer Vorlage, ihre Höhe und ob sie ein einzelner Textrahmen ist.</summary>
        private sealed record LayoutBlock(IReadOnlyList<LayoutObject> Objects, double Height, bool IsText);
    }
}
