using System;
using System.Linq;
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Druckausgabe, die jede Seite als <see cref="Seitenszene"/> festhält - der Baustein der
/// dauerhaften <see cref="SzenenFolge"/>: <see cref="NeueSeite"/> legt eine frische Seite an und
/// liefert sie als <see cref="AufzeichnendeZeichenflaeche"/>, Sprungziele gehen an die genannte
/// Seite, Lesezeichen und <see cref="Seitenfolge"/> werden dokumentweit notiert, und
/// <see cref="Abschliessen"/> hat nichts zu schreiben. Keine Bytes werden erzeugt: die
/// Szenenfolge ist das alleinige Ergebnis.
/// </summary>
public sealed class SzenenAusgabe : IDokumentAusgabe, ISprungziele
{
    private FontLibrary schriften;
    private PageBleed anschnitt, montage;
    /// <summary>
    /// Pages in creation order; the page numbers passed in for jump targets and bookmarks refer to
    /// this order.
    /// </summary>
    private readonly List<AufzeichnendeZeichenflaeche> seiten;
    private readonly List<OutlineItem> lesezeichen;
    /// <summary>
    /// Null until Seitenfolge is called; then it lists creation indices in output order.
    /// </summary>
    private int[]? folge;

    /// <summary>Erstellt einen Seitenszenen-Ausgabekanal mit den voreingestellten Maßen.</summary>
    public SzenenAusgabe(FontLibrary schriften, PageBleed anschnitt, PageBleed montage)
    {
        this.schriften = schriften;
        this.anschnitt = anschnitt;
        this.montage = montage;
        seiten = [];
        lesezeichen = [];
    }

    /// <summary>Die aufgezeichneten Seitenszenen in Seitenreihenfolge (nach <see cref="IDokumentAusgabe.Seitenfolge"/> umgeordnet).</summary>
    public IReadOnlyList<Seitenszene> Szenen => (folge is not null ? folge.Select(Seite) : seiten).Select(b => b.Szene).ToList();

    /// <summary>Die dauerhafte Szenenfolge: die aufgezeichneten Seitenszenen, Lesezeichen mit ihrem Seitenindex.</summary>
    public SzenenFolge Folge => new(Szenen, Lesezeichenbaum(lesezeichen));

    /// <summary>Die voreingestellten Anschnittmaße.</summary>
    public PageBleed StandardAnschnitt => anschnitt;

    /// <summary>Die voreingestellten Montagemaße.</summary>
    public PageBleed StandardMontage => montage;

    /// <summary>Keine Szenen-Strukturwurzel.</summary>
    public StructureElement? Strukturwurzel => null;

    /// <inheritdoc/>
    public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
    {
        AufzeichnendeZeichenflaeche flaeche = new(groesse, schriften);
        // The page's creation index is its position in this list.
        seiten.Add(flaeche);
        return flaeche;
    }

    /// <inheritdoc/>
    public void Seitenfolge(int[] folge) => this.folge = folge;

    /// <inheritdoc/>
    public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[] folge, bool getaggt)
    {
        // Die Seitenszenen-Ausgabe hat kein seitenweises Nachspiel.
    }

    /// <inheritdoc/>
    public void Lesezeichen(OutlineItem wurzel) => lesezeichen.Add(wurzel);

    /// <inheritdoc/>
    public void Abschliessen()
    {
        // Die Seitenszenen-Ausgabe hat nichts abzuschließen.
    }

    /// <inheritdoc/>
    public void BenanntesZiel(string name, int seite, double x, double oben)
    {
        // Targets for pages that were never created are dropped without an error.
        if (seite >= 0 && seite < seiten.Count)
            seiten[seite].NotiereSprungziel(name, x, oben);
    }

    /// <summary>
    /// Maps each bookmark's creation page index to its position in the output order, recursing into
    /// the children.
    /// </summary>
    private List<SzenenLesezeichen> Lesezeichenbaum(IEnumerable<OutlineItem> eintraege)
    {
        List<SzenenLesezeichen> ergebnis = [];
        foreach(var eintrag in eintraege)
        {
            // IndexOf gives -1 for a page left out of the order, and such a bookmark is dropped
            // along with its children.
            int seite = folge == null ? eintrag.PageIndex : Array.IndexOf(folge, eintrag.PageIndex);
            if(seite >= 0 && seite < seiten.Count)
                ergebnis.Add(new SzenenLesezeichen(eintrag.Title, seite, eintrag.X, eintrag.Y, Lesezeichenbaum(eintrag.Children)));
        }

        return ergebnis;
    }

    private AufzeichnendeZeichenflaeche Seite(int index) => seiten[index];
}

/// <summary>
/// Die dauerhafte Folge aufgezeichneter Seitenszenen: aufzählbare <see cref="Seitenszene"/>-Folge
/// in Seitenreihenfolge, dazu die dokumentweiten Lesezeichen mit ihren Seitenindizes.
/// </summary>
public sealed class SzenenFolge : IReadOnlyList<Seitenszene>
{
    private readonly IReadOnlyList<Seitenszene> szenen;
    private readonly IReadOnlyList<SzenenLesezeichen> lesezeichen;

    /// <summary>Erstellt eine Seitenszenen-Folge aus ihren Seitenszenen und optionalen Lesezeichen.</summary>
    public SzenenFolge(IReadOnlyList<Seitenszene> szenen, IReadOnlyList<SzenenLesezeichen>? lesezeichen = null)
    {
        ArgumentNullException.ThrowIfNull(szenen);
        this.szenen = szenen;
        // A null bookmark list is stored as empty, so Lesezeichen is never null.
        this.lesezeichen = lesezeichen ?? [];
    }

    /// <summary>Die dokumentweiten Lesezeichen mit ihren Seitenindizes (leer ohne Gliederung).</summary>
    public IReadOnlyList<SzenenLesezeichen> Lesezeichen => lesezeichen;

    /// <inheritdoc/>
    public int Count => szenen.Count;

    /// <inheritdoc/>
    public Seitenszene this[int index] => szenen[index];

    /// <inheritdoc/>
    public IEnumerator<Seitenszene> GetEnumerator() => szenen.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
