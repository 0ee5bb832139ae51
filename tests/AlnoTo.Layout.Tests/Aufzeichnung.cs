using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Tests;

/// <summary>
/// Host output for the tests: records each page on the part's recording canvas and runs the
/// per-page pass on it, as a PDF output does.
/// </summary>
internal sealed class Aufzeichnung(FontLibrary schriften) : IDokumentAusgabe
{
    private readonly List<AufzeichnendeZeichenflaeche> _seiten = [];

    public IReadOnlyList<Seitenszene> Szenen => [.. _seiten.Select(s => s.Szene)];
    public PageBleed StandardAnschnitt => PageBleed.None;
    public PageBleed StandardMontage => PageBleed.None;
    public StructureElement Strukturwurzel => null!;

    public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
    {
        var seite = new AufzeichnendeZeichenflaeche(groesse, schriften);
        _seiten.Add(seite);
        return seite;
    }

    public void Seitenfolge(int[] folge) { }

    public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[]? folge, bool getaggt)
    {
        for (int i = 0; i < _seiten.Count; i++) rueckruf(_seiten[i], i, _seiten.Count);
    }

    public void Lesezeichen(OutlineItem wurzel) { }
    public void Abschliessen() { }
    public void BenanntesZiel(string name, int seite, double x, double oben) { }

    /// <summary>The texts of each played page.</summary>
    public static List<List<string>> Texte(IEnumerable<Seitenszene> szenen) =>
        [.. szenen.Select(s => SzenenAbspieler.Spiele(s).Elemente.OfType<AnzeigeText>().Select(t => t.Text).ToList())];
}
