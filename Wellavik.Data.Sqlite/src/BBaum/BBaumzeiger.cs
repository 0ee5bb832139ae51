using System;
using System.Globalization;
using Wellavik.Data.Sqlite.Datei;

namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>
/// Geht einen B-Baum der Reihe nach durch, fileformat2.html 1.5.
/// </summary>
/// <remarks>
/// In einem B-Baum der Tabelle wird geprüft, dass die Rowids streng steigen und in den
/// Grenzen liegen, die ihnen die Zellen der Elternseiten setzen; was nicht so ist, ist
/// Korruption.
/// </remarks>
internal sealed partial class BBaumzeiger : IDisposable
{
    /// <summary>
    /// Die größte Tiefe des Pfades von der Wurzel zum Blatt.
    /// </summary>
    internal const int HoechstTiefe = 20;

    private readonly Seitenleser _leser;
    private readonly uint _wurzel;

    // Je Ebene ein Rahmen mit Seite und Zellindex und ein Seitenpuffer, der beim Laden
    // wiederverwendet wird (Seitenleser.SeiteFuerZeiger).
    private readonly Rahmen[] _stapel = new Rahmen[HoechstTiefe];
    private readonly byte[][] _puffer = new byte[HoechstTiefe][];

    // Nutzlast und Datensatz des Eintrags unter dem Zeiger.
    private readonly Nutzlast _nutzlast = new();
    private readonly Datensatz _datensatz = new();

    // Die Tiefe des Pfades, die Zahl der besuchten Seiten gegen Kreise und der letzte Rowid.
    private int _tiefe;
    private int _blatttiefe;
    private long _besucht;

    private bool _geladen;
    private bool _hatLetzte;
    private long _letzteRowid;

    internal BBaumzeiger(Seitenleser leser, uint wurzel, uint von = 1)
    {
        _leser = leser;
        _wurzel = wurzel;
        // The root is read here only to learn the tree kind, and every walk loads it again.
        BBaumseite wurzelseite = BBaumseite.Lies(leser, wurzel, von);
        IstTabelle = wurzelseite.IstTabelle;
    }

    /// <summary>Liegt der B-Baum in einer Tabelle, fileformat2.html 1.3?</summary>
    internal bool IstTabelle { get; }

    /// <summary>Steht der Zeiger auf einem Eintrag?</summary>
    internal bool Gueltig { get; private set; }

    /// <summary>Der Rowid des Eintrags unter dem Zeiger; fileformat2.html 1.5.</summary>
    internal long Rowid { get; private set; }

    /// <summary>
    /// Die Tiefe des Pfades vom Wurzelknoten bis zu der Seite, auf der der Zeiger steht.
    /// Vor <see cref="Erster" />, <see cref="Suche(long)" /> oder hinter dem Ende ist der Pfad
    /// leer.
    /// </summary>
    internal int Tiefe => _tiefe;

    /// <summary>Der Index in der Seite, auf der der Zeiger steht.</summary>
    internal int Zellindex => _stapel[_tiefe - 1].Index;

    /// <summary>Die Seitennummer, auf der der Zeiger steht.</summary>
    internal uint Seite => _stapel[_tiefe - 1].Seite.Nummer;

    /// <summary>Wird für jede geladene Seite mit ihrer Nummer und der Elternseite aufgerufen.</summary>
    internal Action<uint, uint>? Seitenbesuch { get; set; }

    /// <summary>Nutzlast des Eintrags unter dem Zeiger, fileformat2.html 2.1.</summary>
    internal Nutzlast Nutzlast
    {
        get
        {
            Lade();
            return _nutzlast;
        }
    }

    /// <summary>
    /// Der Datensatz des Eintrags unter dem Zeiger, fileformat2.html 2.1, 2.2.
    /// </summary>
    internal Datensatz Datensatz
    {
        get
        {
            Lade();
            return _datensatz;
        }
    }

    /// <summary>Stellt den Zeiger auf den Eintrag am linken Ende des Baums, fileformat2.html 1.5.</summary>
    internal bool Erster()
    {
        Beginne();
        Steige(_wurzel, 0, default);
        return Positioniere();
    }

    /// <summary>Stellt den Zeiger auf den Eintrag hinter dem unter ihm, fileformat2.html 1.5.</summary>
    internal bool Naechster()
    {
        if (!Gueltig)
            return false;

        // A ref to the stack element is required, because Index++ on a copy of the struct would be
        // lost.
        ref Rahmen rahmen = ref _stapel[_tiefe - 1];
        if (rahmen.Seite.IstBlatt)
        {
            rahmen.Index++;
        }
        else
        {
            // Only an index tree stops on an interior cell. After interior cell i, the next
            // entries are the leftmost ones of child i + 1, which is the right pointer when i + 1
            // equals Zellenzahl.
            rahmen.Index++;
            Steige(KindVon(rahmen.Seite, rahmen.Index), rahmen.Seite.Nummer, Grenzen(rahmen));
        }
        return Positioniere();
    }

    /// <summary>
    /// Sucht den Eintrag mit dem Rowid; <c>true</c>, wenn es ihn gibt.
    /// </summary>
    internal bool Suche(long rowid)
    {
        if (!IstTabelle)
            throw new InvalidOperationException("Suche nach rowid nur in einem Tabellen-B-Baum.");

        Beginne();
        uint nummer = _wurzel;
        uint eltern = 0;
        Schranken schranken = default;

        while (true)
        {
            BBaumseite seite = Lade(nummer, eltern);
            if (seite.IstBlatt)
            {
                // In the leaf, lo may equal Zellenzahl. Positioniere then moves on to the next
                // larger entry, and the final comparison decides the result.
                int lo = 0;
                int hi = seite.Zellenzahl;
                while (lo < hi)
                {
                    int mitte = (lo + hi) / 2;
                    if (seite.Zelle(mitte).Rowid < rowid) lo = mitte + 1; else hi = mitte;
                }
                Lege(seite, lo, schranken);
                break;
            }

            // This finds the first cell whose rowid is not below the target. An interior cell's
            // rowid bounds its left child from above, so the target lies in child lo, or under the
            // right pointer when lo equals Zellenzahl.
            int lo2 = 0;
            int hi2 = seite.Zellenzahl;
            while (lo2 < hi2)
            {
                int mitte = (lo2 + hi2) / 2;
                if (seite.Zelle(mitte).Rowid < rowid) lo2 = mitte + 1; else hi2 = mitte;
            }

            ref Rahmen rahmen = ref Lege(seite, lo2, schranken);
            schranken = Grenzen(rahmen);
            eltern = nummer;
            nummer = KindVon(seite, lo2);
        }

        return Positioniere() && Rowid == rowid;
    }

    /// <summary>
    /// Sucht im Index den ersten Eintrag, der nach <paramref name="vergleich" /> nicht kleiner
    /// als der Schlüssel ist; <c>true</c>, wenn er ihm gleicht.
    /// </summary>
    internal bool Suche(ISchluesselvergleich vergleich)
    {
        if (IstTabelle)
            throw new InvalidOperationException("Suche mit Schlüssel nur in einem Index-B-Baum.");

        Beginne();
        uint nummer = _wurzel;
        uint eltern = 0;

        while (true)
        {
            BBaumseite seite = Lade(nummer, eltern);
            int lo = 0;
            int hi = seite.Zellenzahl;
            while (lo < hi)
            {
                int mitte = (lo + hi) / 2;
                // Each comparison reads the cell's payload into _nutzlast, overwriting whatever
                // the entry under the pointer had loaded.
                if (VergleicheZelle(seite, mitte, vergleich) < 0) lo = mitte + 1; else hi = mitte;
            }

            // A frame is placed on every level. If the leaf has no cell at or above the key,
            // Positioniere returns to the interior cell at lo, which is then the first entry that
            // is not smaller.
            Lege(seite, lo, default);
            if (seite.IstBlatt)
                break;

            eltern = nummer;
            nummer = KindVon(seite, lo);
        }

        return Positioniere() && vergleich.Vergleiche(Datensatz) == 0;
    }

    public void Dispose()
    {
        _nutzlast.Dispose();
    }

    /// <remarks>
    /// Der Index mit dem rechten Zeiger als letztem Kind: die Zelle mit Index
    /// <c>Zellenzahl</c> gibt es nicht (fileformat2.html 1.5). Der linke Zeiger der Zelle <c>i</c>
    /// trägt die Seite für den dazugehörigen Schlüssel.
    /// </remarks>
    private static uint KindVon(in BBaumseite seite, int index) =>
        index >= seite.Zellenzahl ? seite.RechterZeiger : seite.Zelle(index).LinkesKind;

    // Stapel und Zähler am Anfang eines Suchwegs zurücksetzen.
    private void Beginne()
    {
        _tiefe = 0;
        _blatttiefe = 0;
        // Because _besucht is reset for each walk, the page limit applies per search, not over the
        // cursor's whole lifetime.
        _besucht = 0;
        _hatLetzte = false;
        Gueltig = false;
        _geladen = false;
    }

    /// <summary>
    /// Vergleicht eine Zelle eines Indexes mit dem Schlüssel; dazu wird ihre Nutzlast samt
    /// Überlauf gelesen.
    /// </summary>
    private int VergleicheZelle(in BBaumseite seite, int index, ISchluesselvergleich vergleich)
    {
        Zelle zelle = seite.Zelle(index);
        _nutzlast.Setze(_leser, seite.Daten, seite.Nummer, in zelle);
        _datensatz.Lies(_nutzlast, seite.Nummer);
        _geladen = false;   // die Nutzlast gehört nicht zum Eintrag unter dem Zeiger
        return vergleich.Vergleiche(_datensatz);
    }

    /// <summary>Legt einen Rahmen für die Seite mit dem Zellindex und den Schranken auf den Stapel.</summary>
    private ref Rahmen Lege(in BBaumseite seite, int index, Schranken schranken)
    {
        ref Rahmen rahmen = ref _stapel[_tiefe++];
        rahmen.Seite = seite;
        rahmen.Index = index;
        rahmen.Schranken = schranken;
        if (seite.IstBlatt)
            _blatttiefe = _tiefe;
        return ref rahmen;
    }

    private BBaumseite Lade(uint nummer, uint eltern)
    {
        // _besucht counts every page loaded since Beginne. A cycle in child pointers therefore
        // stops once the count exceeds Deckel instead of looping forever.
        if (++_besucht > _leser.Deckel)
            throw Dateifehler.Korrupt(
                nummer,
                "der B-Baum besucht mehr Seiten, als die Datei hat (Kreis oder mehrfach verwendete Seite).");

        // _tiefe indexes both _puffer and the stack, each HoechstTiefe long, so it must stay below
        // that limit.
        if (_tiefe >= HoechstTiefe)
        {
            throw Dateifehler.Korrupt(
                nummer,
                string.Create(CultureInfo.InvariantCulture, $"der B-Baum ist tiefer als {HoechstTiefe} Ebenen."));
        }

        // The root has no parent, so page 1 is passed in its place.
        byte[] daten = _leser.SeiteFuerZeiger(nummer, eltern == 0 ? 1u : eltern, ref _puffer[_tiefe]);
        BBaumseite seite = BBaumseite.Aus(_leser, nummer, daten);
        // Every page must be of the same kind as the root, so a table page below an index root is
        // reported as damage.
        if (seite.IstTabelle != IstTabelle)
            throw Dateifehler.Korrupt(
                nummer,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Seitenart {(byte)seite.Art} passt nicht zum {(IstTabelle ? "Tabellen" : "Index")}-B-Baum mit Wurzel {_wurzel}."));
        // The callback runs only for pages that passed these checks.
        Seitenbesuch?.Invoke(nummer, eltern);
        return seite;
    }

    // Von der Seite nummer bis zum linken Blatt, je Ebene auf die erste Zelle.
    private void Steige(uint nummer, uint eltern, Schranken schranken)
    {
        while (true)
        {
            BBaumseite seite = Lade(nummer, eltern);
            ref Rahmen rahmen = ref Lege(seite, 0, schranken);
            if (seite.IstBlatt)
                break;

            schranken = Grenzen(rahmen);
            eltern = nummer;
            nummer = KindVon(seite, 0);
        }
    }

    /// <summary>
    /// Der Rowid-Raum des Kindes am Index des Rahmens: die Schranken seiner Seite, in einer
    /// Innenseite der Tabelle eingeengt durch die benachbarten Zellen.
    /// </summary>
    private static Schranken Grenzen(in Rahmen rahmen)
    {
        var schranken = rahmen.Schranken;
        // Index trees and leaves hand their own bounds on unchanged.
        if (!rahmen.Seite.IstTabelle || rahmen.Seite.IstBlatt)
            return schranken;

        // Example: interior cells with rowids 10 and 20. Child 1 gets the range (10, 20], and
        // child 2, the right pointer, gets the range from 20 up to the page's own upper bound.
        if (rahmen.Index > 0)
        {
            schranken.Unten = rahmen.Seite.Zelle(rahmen.Index - 1).Rowid;
            schranken.HatUnten = true;
        }
        if (rahmen.Index < rahmen.Seite.Zellenzahl)
        {
            schranken.Oben = rahmen.Seite.Zelle(rahmen.Index).Rowid;
            schranken.HatOben = true;
        }
        return schranken;
    }

    // Vom Rahmen unter dem Zeiger zur nächsten Stelle, an der ein Eintrag bereitsteht;
    // ist der Stapel leer, steht der Zeiger hinter dem Ende.
    private bool Positioniere()
    {
        _geladen = false;
        while (_tiefe > 0)
        {
            ref Rahmen rahmen = ref _stapel[_tiefe - 1];
            if (rahmen.Seite.IstBlatt)
            {
                if (rahmen.Index < rahmen.Seite.Zellenzahl)
                {
                    Gueltig = true;
                    if (IstTabelle)
                        PruefeRowid(rahmen);
                    return true;
                }
                _tiefe--;
                continue;
            }

            // This is the return from child Index. In a table tree the next child is visited next.
            // Once Index reaches Zellenzahl, the right child has been done and the frame is
            // dropped.
            if (rahmen.Index < rahmen.Seite.Zellenzahl)
            {
                // Im Index ist die Innenzelle selbst ein Eintrag; in der Tabelle geht es zum
                // nächsten Kind.
                if (!IstTabelle)
                {
                    Gueltig = true;
                    return true;
                }

                rahmen.Index++;
                Steige(KindVon(rahmen.Seite, rahmen.Index), rahmen.Seite.Nummer, Grenzen(rahmen));
            }
            else
            {
                _tiefe--;
            }
        }

        Gueltig = false;
        return false;
    }

    /// <summary>
    /// Prüft den Rowid einer Zelle: er muss über allen vorigen liegen und in den Schranken
    /// seiner Seite.
    /// </summary>
    private void PruefeRowid(in Rahmen rahmen)
    {
        long rowid = rahmen.Seite.Zelle(rahmen.Index).Rowid;
        Schranken schranken = rahmen.Schranken;
        // The lower bound is exclusive and the upper bound inclusive, and the rowid must be
        // strictly above the previous entry of this walk. Beginne clears the previous entry, so
        // after a search only the bounds apply to the first entry.
        if ((schranken.HatUnten && rowid <= schranken.Unten)
            || (schranken.HatOben && rowid > schranken.Oben)
            || (_hatLetzte && rowid <= _letzteRowid))
            throw Dateifehler.Korrupt(
                rahmen.Seite.Nummer,
                string.Create(CultureInfo.InvariantCulture, $"rowid {rowid} liegt nicht in der Reihenfolge des B-Baums."));

        _hatLetzte = true;
        _letzteRowid = rowid;
        // Rowid is set only here, so in an index tree it is never updated.
        Rowid = rowid;
    }

    private void Lade()
    {
        if (!Gueltig)
            throw new InvalidOperationException("Der Zeiger steht auf keinem Eintrag.");
        if (_geladen)
            return;
        // In a table tree only leaf cells are entries with a payload.
        if (IstTabelle && _stapel[_tiefe - 1].Seite.Art != Seitenart.TabelleBlatt)
            throw new InvalidOperationException("Tabellen-Innenseiten haben keine Nutzlast.");
        ref Rahmen rahmen = ref _stapel[_tiefe - 1];
        Zelle zelle = rahmen.Seite.Zelle(rahmen.Index);
        _nutzlast.Setze(_leser, rahmen.Seite.Daten, rahmen.Seite.Nummer, in zelle);
        _datensatz.Lies(_nutzlast, rahmen.Seite.Nummer);
        _geladen = true;
    }

    private struct Rahmen
    {
        internal BBaumseite Seite;
        internal int Index;

        /// <summary>
        /// Die Rowid-Grenzen der Seite, aus ihren Vorfahren.
        /// </summary>
        internal Schranken Schranken;
    }

    /// <summary>
    /// Die offene untere und die geschlossene obere Rowid-Grenze einer Seite.
    /// </summary>
    private struct Schranken
    {
        internal long Unten;
        internal long Oben;
        internal bool HatUnten;
        internal bool HatOben;
    }
}
