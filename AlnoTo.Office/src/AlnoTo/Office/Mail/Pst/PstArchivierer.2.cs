/*
 * Moves messages out of a source store into one or more archive store files on disk, choosing them
 * by a cutoff that a rule gives for each folder. The first call for a rule and source walks the
 * source's folder tree once and collects every item whose age, judged by its kind, lies before its
 * folder's cutoff. Later calls with the same delegate and source resume at a saved index. Each
 * batch copies candidates into the current archive, rebuilding their folder path there, and then
 * deletes them from the source. When a candidate no longer fits, the archive is closed and a
 * numbered successor is created.
 */
using System.IO;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Räumt in der Quelle alles, was ein Stichtag einholt, in ein oder in eine Reihe von
/// Archiven um. Was nicht einmal in ein leeres Archiv passt, bleibt in der Quelle.
/// </summary>
public sealed class PstArchivierer : IDisposable
{
    /// <summary>
    /// 2_147_483_648 is 2^31 bytes. It is the default size ceiling for each archive file.
    /// </summary>
    public const long StandardGrenze = 2_147_483_648;

    private readonly string _ordner;
    private readonly string _grundname;
    private readonly long _grenze;
    /// <summary>
    /// Maps folder path keys to folder ids in the archive that is open now. It is cleared whenever
    /// an archive is opened, because those ids only belong to that file.
    /// </summary>
    private readonly Dictionary<string, uint> _zielordner = [];
    private readonly List<uint> _zuletzt = [];

    private PstBearbeiter? _archiv;
    private int _nummer;
    /// <summary>
    /// Resume state: the candidate list, the next index into it, and the rule and source it was
    /// built from. A call with a different rule or source rebuilds the list.
    /// </summary>
    private List<Kandidat>? _kandidaten;
    private int _naechster;
    private Func<PstArchivOrdner, DateTime?>? _regel;
    /// <summary>
    /// Holds the cutoff and the delegate made for it, so repeated calls with the same date pass the
    /// same delegate instance and keep their resume position.
    /// </summary>
    private DateTime _fest;
    private Func<PstArchivOrdner, DateTime?>? _festeRegel;
    private PstBearbeiter? _quelle;

    public PstArchivierer(string ordner, string grundname, long grenze = StandardGrenze)
    {
        ArgumentException.ThrowIfNullOrEmpty(ordner);
        ArgumentException.ThrowIfNullOrEmpty(grundname);
        // The limit must exceed the size of an empty archive. Otherwise nothing could ever be
        // placed in one.
        ArgumentOutOfRangeException.ThrowIfLessThan(grenze, LeereLaenge + 1, nameof(grenze));

        _ordner = ordner;
        _grundname = grundname;
        _grenze = grenze;
    }

    /// <summary>Die Archive auf dem Datenträger, die ersten beim Grundnamen, die folgenden nummeriert.</summary>
    public IReadOnlyList<string> Dateien
    {
        get
        {
            var liste = new List<string>();
            // HoechsteNummer counts files from 1 until the first gap. With files 1, 2 and 4 on
            // disk, only 1 and 2 are listed.
            for (var n = 1; n <= HoechsteNummer(); ++n)
            {
                if (File.Exists(Pfad(n)))
                    liste.Add(Pfad(n));
            }
            return liste;
        }
    }

    /// <summary>Die Kennungen der Nachrichten, die der letzte Aufruf bewegt hat.</summary>
    public IReadOnlyList<uint> Zuletzt => _zuletzt;

    /// <summary>
    /// Bewegt, was vor dem Stichtag liegt, in die Archive; ein voll gewordenes Archiv
    /// wird durch das nächste abgelöst.
    /// </summary>
    /// <param name="hoechstens">
    /// Wie viele Nachrichten ein Aufruf höchstens bewegt; der nächste Aufruf mit derselben
    /// Regel und Quelle fährt dort fort.
    /// </param>
    public PstArchivErgebnis Archiviere(PstBearbeiter quelle, DateTime stichtag, int hoechstens = int.MaxValue, CancellationToken abbruch = default)
    {
        // A new lambda per call would never equal the stored _regel, which is compared by delegate
        // equality. Every call would then rescan the source from the start.
        if (_festeRegel is null || _fest != stichtag)
        {
            _fest = stichtag;
            _festeRegel = _ => stichtag;
        }
        return Archiviere(quelle, _festeRegel, hoechstens, abbruch);
    }

    public PstArchivErgebnis Archiviere(PstBearbeiter quelle, Func<PstArchivOrdner, DateTime?> stichtag, int hoechstens = int.MaxValue, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(stichtag);
        ArgumentOutOfRangeException.ThrowIfLessThan(hoechstens, 1);

        // Delegate and source are compared as instances. Passing a freshly built lambda therefore
        // always restarts the scan.
        if (_kandidaten is null || _regel != stichtag || _quelle != quelle)
        {
            _kandidaten = Kandidaten(quelle.Datei, stichtag);
            _naechster = 0;
            _regel = stichtag;
            _quelle = quelle;
        }
        var liste = _kandidaten;
        _zuletzt.Clear();
        var b = _naechster;
        var bewegt = 0;
        var uebersprungen = 0;
        string? wechsel = null;

        // Cancellation is checked only here. A batch already running finishes before the loop
        // stops.
        while (b < liste.Count && bewegt < hoechstens && !abbruch.IsCancellationRequested)
        {
            // Each pass fills one archive. It ends either at the move limit, at the end of the
            // list, or at the first candidate that no longer fits.
            var archiv = Archiv();
            wechsel = Pfad(_nummer);
            var nids = new List<uint>();
            var voll = false;

            using (archiv.Arbeitsgang())
            {
                for (; b < liste.Count && bewegt + nids.Count < hoechstens; ++b)
                {
                    var k = liste[b];
                    // Was seit der Suche verschoben oder gelöscht wurde, bleibt unberührt.
                    if (quelle.Datei.Eltern(k.Nid) != k.Ordner)
                        continue;
                    // Checked against an empty archive first. A message too big for any archive is
                    // counted and skipped, rather than forcing an endless chain of new files.
                    if (!Passt(LeereLaenge, k.Groesse))
                    {
                        // Was nicht einmal in ein leeres Archiv passt, wird übersprungen.
                        ++uebersprungen;
                        continue;
                    }
                    if (!Passt(archiv.Laenge, k.Groesse))
                    {
                        // b stays on this candidate, so the next pass retries it in the successor
                        // archive.
                        voll = true;
                        break;
                    }

                    archiv.Hinzufuegen(Zielordner(archiv, k), quelle.Datei.Nachricht(k.Nid));
                    nids.Add(k.Nid);
                }
            }

            // Source deletions run in their own session, after the archive session has ended. They
            // cover only the messages added in this pass.
            if (nids.Count > 0)
            {
                using (quelle.Arbeitsgang())
                {
                    foreach (var nid in nids)
                        quelle.Loesche(nid);
                }
            }

            bewegt += nids.Count;
            _zuletzt.AddRange(nids);

            // wechsel keeps the path of the archive this pass used, even when that archive is now
            // being replaced.
            if (voll)
                Wechsle();
        }

        _naechster = b;
        // A finished list is dropped, so the next call rescans the source.
        if (b >= liste.Count)
            _kandidaten = null;

        // The second value is how many candidates remain unprocessed.
        return new(bewegt, liste.Count - b, uebersprungen, wechsel);
    }

    public void Dispose()
    {
        // Only the archive is owned here. The source store stays open for its caller.
        _archiv?.Dispose();
        _archiv = null;
    }

    private static List<Kandidat> Kandidaten(PstDatei datei, Func<PstArchivOrdner, DateTime?> regel)
    {
        // 0 stands for "no deleted-items folder". Then no subfolder is treated as being inside
        // one.
        var geloescht = datei.GeloeschteElemente?.Nid ?? 0u;
        var alter = new Alter(datei);
        var liste = new List<Kandidat>();
        Durchsuche(datei.Postfach, false, [], [], regel, geloescht, alter, liste);
        return liste;
    }

    private static void Durchsuche(PstOrdner ordner, bool inGeloeschten, (string Name, string Klasse)[] pfad, string[] namen,
        Func<PstArchivOrdner, DateTime?> regel, uint geloescht, Alter alter, List<Kandidat> liste)
    {
        foreach (var unter in ordner.Unterordner)
        {
            var drin = inGeloeschten || unter.Nid == geloescht;
            // Unter den gelöschten Elementen beginnt der Pfad neu, am Ziel liegt er dort ebenso.
            (string Name, string Klasse)[] unterPfad = unter.Nid != geloescht ? [.. pfad, (unter.Name, unter.Klasse)] : [];
            string[] unterNamen = [.. namen, unter.Name];
            var art = drin ? Art.Mail : ArtVon(unter.Klasse);
            // A null cutoff, or a folder class of kind Nie, skips this folder's items. Its
            // subfolders are still searched.
            if (art != Art.Nie && regel(new PstArchivOrdner(unterNamen, unter.Klasse, drin)) is { } grenze)
            {
                // A local cutoff is turned into UTC. Unspecified or UTC values are compared as
                // they are.
                var stichtag = grenze.Kind == DateTimeKind.Local ? grenze.ToUniversalTime() : grenze;
                foreach (var zeile in unter.Inhalt)
                {
                    // Von returns null when no age can be found. A lifted comparison with null is
                    // false, so such items never become candidates.
                    if (alter.Von(art, zeile) < stichtag)
                        liste.Add(new Kandidat(zeile.Kennung, unter.Nid, (uint)PstWert.Zahl(zeile.Zellen, 0x0E08), drin, unterPfad));
                }
            }
            Durchsuche(unter, drin, unterPfad, unterNamen, regel, geloescht, alter, liste);
        }
    }

    /// <summary>
    /// Matches are prefixes and ignore case, so "ipf.note.custom" counts as mail. Classes such as
    /// "IPF.Contact" fall to Nie.
    /// </summary>
    private static Art ArtVon(string klasse) => klasse switch
    {
        "" => Art.Mail, // Ein Ordner ohne Klasse gilt als Mailordner.
        _ when Ist(klasse, "IPF.Note") => Art.Mail,
        _ when Ist(klasse, "IPF.Appointment") => Art.Termin,
        _ when Ist(klasse, "IPF.Task") => Art.Aufgabe,
        _ when Ist(klasse, "IPF.StickyNote") || Ist(klasse, "IPF.Journal") => Art.Geaendert,
        _ => Art.Nie
    };

    private static bool Ist(string klasse, string art)
        => klasse.StartsWith(art, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ob eine Nachricht dieser Grösse in ein Archiv dieser Länge passt; sie zählt doppelt, dazu kommt eine Reserve.</summary>
    private bool Passt(long laenge, long groesse) =>
        laenge + 2L * groesse + Math.Min(_grenze / 32, 67_108_864) <= _grenze;

    private uint Zielordner(PstBearbeiter archiv, Kandidat k)
    {
        // Der Vorsatz trennt Pfade unter den gelöschten Elementen von gleich benannten im Postfach.
        var schluessel = (k.InGeloeschten ? "G" : "P") + string.Concat(k.Pfad.Select(p => "\0" + p.Name));
        if (_zielordner.TryGetValue(schluessel, out var nid))
            return nid;
        return _zielordner[schluessel] = Anlege(archiv, k.InGeloeschten, k.Pfad).Nid;
    }

    private static PstOrdner Anlege(PstBearbeiter archiv, bool inGeloeschten, (string Name, string Klasse)[] pfad)
    {
        var datei = archiv.Datei;
        // If the archive has no deleted-items folder, such paths start at the mailbox root
        // instead.
        var ort = inGeloeschten ? datei.GeloeschteElemente ?? datei.Postfach : datei.Postfach;
        foreach (var (name, klasse) in pfad)
            ort = ort.Unterordner.FirstOrDefault(f => f.Name == name) ?? new PstOrdner(datei, archiv.NeuerOrdner(ort.Nid, name, klasse is "" ? "IPF.Note" : klasse));
        return ort;
    }

    private PstBearbeiter Archiv()
    {
        if (_archiv is not null)
            return _archiv;
        // With no archive on disk yet, number 1 is used.
        _nummer = Math.Max(1, HoechsteNummer());
        Directory.CreateDirectory(_ordner);
        // Ein vorhandenes Archiv wird weiter gefüllt.
        var pfad = Pfad(_nummer);
        if (!File.Exists(pfad))
            PstSchreiber.Erzeuge(pfad, _grundname).Dispose();
        _zielordner.Clear();
        return _archiv = PstBearbeiter.Oeffne(pfad);
    }

    private void Wechsle()
    {
        // Disposing and clearing _archiv makes the next Archiv() call pick the new highest number
        // and reset the folder cache.
        _archiv?.Dispose();
        _archiv = null;
        // Das nächste Archiv wird gleich angelegt, damit es als höchste Nummer gefunden wird.
        PstSchreiber.Erzeuge(Pfad(_nummer + 1), _grundname).Dispose();
    }

    /// <summary>
    /// Number 1 gives "name.pst". Number 3 gives "name (3).pst".
    /// </summary>
    private string Pfad(int nummer) => Path.Combine(_ordner, nummer == 1 ? _grundname + ".pst" : $"{_grundname} ({nummer})" + ".pst");

    private int HoechsteNummer()
    {
        var n = 0;
        while (File.Exists(Pfad(n + 1)))
            ++n;
        return n;
    }

    private static long MesseLeere()
    {
        using var puffer = new MemoryStream();
        // Writes an empty store into memory and measures it once, when the type is first used.
        // Constructor validation depends on it.
        PstSchreiber.Erzeuge(puffer, "Archiv", true).Dispose();
        return puffer.Length;
    }

    public static long LeereLaenge { get; } = MesseLeere();

    private enum Art { Nie, Mail, Termin, Aufgabe, Geaendert }

    /// <summary>Eine Nachricht, die archiviert werden soll, mit ihrem Ordner und dem Pfad dorthin.</summary>
    private sealed record Kandidat(uint Nid, uint Ordner, long Groesse, bool InGeloeschten, (string Name, string Klasse)[] Pfad);

    private sealed class Alter
    {
        private static readonly Guid Termin = Guid.Parse("{00062002-0000-0000-C000-000000000046}");
        private static readonly Guid Aufgabe = Guid.Parse("{00062003-0000-0000-C000-000000000046}");

        private readonly PstDatei _datei;
        /// <summary>
        /// Ids of named properties as they are numbered in this file, or null when the file has no
        /// such name. Each id is resolved once per scan.
        /// </summary>
        private readonly ushort? _ende, _serie, _serienEnde, _erledigt, _erledigtAm;

        public Alter(PstDatei datei)
        {
            _datei = datei;
            _ende = Nummer(_datei, Termin, 0x820E);
            _serie = Nummer(_datei, Termin, 0x8223);
            _serienEnde = Nummer(_datei, Termin, 0x8236);
            _erledigt = Nummer(_datei, Aufgabe, 0x811C);
            _erledigtAm = Nummer(_datei, Aufgabe, 0x810F);
        }

        public DateTime? Von(Art art, PstZeile z)
        {
            IReadOnlyList<MapiProperty>? element = null;
            var angelegt = PstWert.Zeit(z.Zellen, 0x3008);
            switch (art)
            {
                case Art.Mail:
                    if (PstWert.Zeit(z.Zellen, 0x0E06) is { } am)
                        return am;
                    // Falls back from 0x0E06 to 0x0039 and then to the row's 0x3008 time.
                    return PstWert.Zeit(z.Zellen, 0x0039) is { } empfangen ? empfangen : angelegt;
                case Art.Termin:
                    {
                        // Eine Serie zählt nach ihrem Ende; ist keines bekannt, bleibt der Termin.
                        DateTime ende;
                        if (Wert(_serie) is true)
                        {
                            if (Wert(_serienEnde) is DateTime se)
                                ende = se;
                            else
                                return null;
                        }
                        else if (Wert(_ende) is DateTime e)
                            ende = e;
                        else
                            return null;
                        // The later of end and 0x3008 time counts. An end on the 10th with a
                        // 0x3008 time on the 20th yields the 20th.
                        return Spaeter(ende, angelegt);
                    }
                case Art.Aufgabe:
                    // Only tasks whose completion flag is true are aged.
                    if (Wert(_erledigt) is not true)
                        return null;
                    // With no date at all, MaxValue results, and that is never before any cutoff.
                    return Spaeter(Wert(_erledigtAm) as DateTime? ?? angelegt ?? DateTime.MaxValue, angelegt);
                case Art.Geaendert:
                    return angelegt;
                default:
                    return null;
            }

            // Zuerst in der Zeile, sonst in der ganzen Nachricht, die nur einmal gelesen wird.
            object? Wert(ushort? id)
            {
                if (id is not { } i)
                    return null;
                // Row cells are searched first. The whole message is loaded, once per item, only
                // when the row lacks the property.
                var zelle = z.Zellen.FirstOrDefault(c => c.PropertyId == i) ?? Element().FirstOrDefault(c => c.PropertyId == i);
                return zelle?.Value;
            }

            IReadOnlyList<MapiProperty> Element() => element ??= _datei.Nachricht(z.Kennung).Properties;
        }

        /// <summary>
        /// Returns b only when it is present and later than a.
        /// </summary>
        private static DateTime Spaeter(DateTime a, DateTime? b) => b is { } vor && vor > a ? vor : a;

        private static ushort? Nummer(PstDatei datei, Guid satz, uint id)
        {
            var namen = datei.Namen.Namen;
            for (var i = 0; i < namen.Count; ++i)
            {
                if (namen[i].PropertySet == satz && namen[i].Id == id)
                    return (ushort)(0x8000 + i);
            }
            return null;
        }
    }
}
