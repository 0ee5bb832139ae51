using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Eine Dokumentausgabe, die jede neue Seite auf einer aufzeichnenden
/// Zeichenflaeche festhaelt, statt eine Datei zu schreiben.
/// </summary>
public sealed class SzenenAusgabe : IDokumentAusgabe, ISprungziele
{
    private readonly FontLibrary _schriften;
    private readonly PageBleed _anschnitt;
    private readonly PageBleed _montage;
    /// <summary>
    /// Pages are kept in creation order, and the index is the logical page number used by jump
    /// targets and bookmarks.
    /// </summary>
    private readonly List<AufzeichnendeZeichenflaeche> _seiten;
    private readonly List<OutlineItem> _lesezeichen;
    /// <summary>
    /// Stays null until Seitenfolge is called. Maps each display position to a logical page index.
    /// </summary>
    private int[]? _folge;

    /// <param name="schriften">Schriften der aufgezeichneten Seiten.</param>
    /// <param name="anschnitt">Standardanschnitt.</param>
    /// <param name="montage">Standardmontage.</param>
    public SzenenAusgabe(FontLibrary schriften, PageBleed anschnitt, PageBleed montage)
    {
        _schriften = schriften;
        _anschnitt = anschnitt;
        _montage = montage;
        _seiten = [];
        _lesezeichen = [];
    }

    /// <summary>Die aufgezeichneten Seiten, in der gesetzten Seitenfolge oder sonst in Erzeugungsreihenfolge.</summary>
    public IReadOnlyList<Seitenszene> Szenen =>
        [.. (_folge is null ? _seiten : _folge.Select(i => _seiten[i]))
            .Select(seite => seite.Szene)];

    /// <summary>Die Szenen mit den auf die angezeigten Seitennummern umgerechneten Lesezeichen.</summary>
    public SzenenFolge Folge => new(Szenen, Umrechnen(_lesezeichen));

    /// <inheritdoc/>
    public PageBleed StandardAnschnitt => _anschnitt;

    /// <inheritdoc/>
    public PageBleed StandardMontage => _montage;

    /// <summary>Eine Aufzeichnung traegt keine Struktur.</summary>
    public StructureElement? Strukturwurzel => null;

    /// <inheritdoc/>
    public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
    {
        var seite = new AufzeichnendeZeichenflaeche(groesse, _schriften);
        // The page's index equals its creation order.
        _seiten.Add(seite);
        return seite;
    }

    /// <summary>Merkt die Seitenfolge fuer <see cref="Szenen"/> und die Lesezeichen.</summary>
    public void Seitenfolge(int[] folge) => _folge = folge;

    /// <summary>Tut nichts; aufgezeichnete Seiten werden nicht nachtraeglich bearbeitet.</summary>
    public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[]? folge, bool getaggt)
    {
    }

    /// <summary>Sammelt die Lesezeichenwurzel fuer <see cref="Folge"/>.</summary>
    public void Lesezeichen(OutlineItem wurzel) => _lesezeichen.Add(wurzel);

    /// <summary>Keine Datei zu schliessen.</summary>
    public void Abschliessen()
    {
    }

    /// <summary>Notiert das Sprungziel an der logischen Seitennummer.</summary>
    public void BenanntesZiel(string name, int seite, double x, double oben)
    {
        // Targets for pages not yet created are ignored.
        if (seite >= 0 && seite < _seiten.Count)
            _seiten[seite].NotiereSprungziel(name, x, oben);
    }

    private List<SzenenLesezeichen> Umrechnen(IEnumerable<OutlineItem> eintraege)
    {
        var ergebnis = new List<SzenenLesezeichen>();
        foreach (var eintrag in eintraege)
        {
            // With an order set, the logical page is mapped to its display position. For example,
            // order [2,0,1] puts logical page 0 at position 1. A page absent from the order gives
            // -1, which drops the bookmark and all its children.
            int seite = _folge is null ? eintrag.PageIndex : Array.IndexOf(_folge, eintrag.PageIndex);
            if (seite >= 0 && seite < _seiten.Count)
                ergebnis.Add(new SzenenLesezeichen(eintrag.Title, seite, eintrag.X, eintrag.Y, Umrechnen(eintrag.Children)));
        }

        return ergebnis;
    }
}
