/*
 * Moves items dated before a cutoff from a source file into a numbered series of output files,
 * each with a size limit. On the first call, Auswaehlen walks the source folder tree and lists
 * every item whose date, as worked out by PropertyResolver, falls before its folder's cutoff. That
 * list and a position are kept between calls, so a run stopped by the count limit or by
 * cancellation carries on from where it left off. Each item is written into the open output file
 * under a copy of its folder path, and it is deleted from the source only after that file's work
 * scope has closed. When the next item would push the file past its budget, a new numbered file is
 * started.
 */
using Localization;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Verschiebt Elemente, die älter als ein Stichtag sind, aus einer Quelldatei in eine Reihe von Archivdateien begrenzter Größe.</summary>
public sealed class PstArchivierer : IDisposable
{
    /// <summary>Standardlast je Datei: zwei Gibibyte.</summary>
    public const long StandardGrenze = 2_147_483_648L;

    /// <summary>Größe einer gerade angelegten, leeren Ausgabedatei. Einmal ausgemessen.</summary>
    public static long LeereLaenge => _leereLaenge;

    /// <summary>
    /// Worked out once, when the type is first used, by writing an empty file into memory.
    /// </summary>
    private static readonly long _leereLaenge = MissLeereLaenge();

    private readonly string _ordner;
    private readonly string _grundname;
    private readonly long _grenze;
    /// <summary>
    /// Maps a folder-path key to a folder node id in the output file that is open now; the ids
    /// belong to that one file, so OeffneZiel clears the map whenever it opens a file.
    /// </summary>
    private readonly Dictionary<string, uint> _zielOrdner = new();
    /// <summary>
    /// Holds the message ids moved by the latest Archiviere call and is cleared at the start of
    /// every call.
    /// </summary>
    private readonly List<uint> _zuletzt = new();
    private PstBearbeiter? _ziel;
    private int _laufnummer;
    /// <summary>
    /// This is the candidate list of an unfinished run, with _position as the index of the next
    /// entry to check; the list is set to null once every entry has been passed, so the next call
    /// selects afresh.
    /// </summary>
    private List<MessageEntry>? _auswahl;
    private int _position;
    /// <summary>
    /// The cutoff delegate and the source that the pending list was built from; both are compared
    /// by reference, so another delegate instance or another source discards the list.
    /// </summary>
    private Func<PstArchivOrdner, DateTime?>? _auswahlStichtag;
    private DateTime _fixerStichtag;
    /// <summary>
    /// The fixed-date overload passes this cached delegate, so repeated calls with the same date
    /// hand over the same instance and resume the pending list.
    /// </summary>
    private Func<PstArchivOrdner, DateTime?>? _fixeAuswahl;
    private PstBearbeiter? _auswahlQuelle;

    /// <summary>Legt an, was der Lauf schreibt.</summary>
    /// <param name="ordner">Wo die Ausgabedateien stehen; wird beim ersten Schreiben angelegt.</param>
    /// <param name="grundname">Grundname der Ausgabedateien; ab der zweiten Datei wird die laufende Nummer angehängt.</param>
    /// <param name="grenze">Dateigröße, ab der eine neue Ausgabedatei begonnen wird; muss über <see cref="LeereLaenge"/> liegen.</param>
    /// <exception cref="ArgumentException"/>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public PstArchivierer(string ordner, string grundname, long grenze = StandardGrenze)
    {
        ArgumentException.ThrowIfNullOrEmpty(ordner);
        ArgumentException.ThrowIfNullOrEmpty(grundname);
        // The limit must be larger than an empty file; if an empty file is L bytes long, grenze =
        // L is rejected and L + 1 is accepted.
        ArgumentOutOfRangeException.ThrowIfLessThan(grenze, LeereLaenge + 1);
        _ordner = ordner;
        _grundname = grundname;
        _grenze = grenze;
    }

    /// <summary>Die Dateien, die bisher geschrieben wurden, in der Reihenfolge der Läufe.</summary>
    public IReadOnlyList<string> Dateien
    {
        get
        {
            var liste = new List<string>();
            // ZaehleDateien counts consecutive files from number 1 and is evaluated again on each
            // pass; it stops at the first gap, so every file it counts already exists.
            for (var i = 1; i <= ZaehleDateien(); i++)
            {
                if (File.Exists(Dateiname(i))) liste.Add(Dateiname(i));
            }
            return liste;
        }
    }

    /// <summary>Die zuletzt geholten, in der Reihenfolge des Laufs.</summary>
    public IReadOnlyList<uint> Zuletzt => _zuletzt;

    /// <summary>
    /// Verschiebt alle Elemente, die vor dem Stichtag liegen. Ein unterbrochener Lauf setzt beim nächsten Aufruf mit derselben Quelle
    /// und demselben Stichtag fort.
    /// </summary>
    /// <param name="quelle">Die Datei, aus der verschoben wird.</param>
    public PstArchivErgebnis Archiviere(
        PstBearbeiter quelle,
        DateTime stichtag,
        int hoechstens = int.MaxValue,
        CancellationToken abbruch = default)
    {
        if (_fixeAuswahl is null || _fixerStichtag != stichtag)
        {
            _fixerStichtag = stichtag;
            // A new instance is made only when the date changes, and the reference test in the
            // other overload then drops the pending list.
            _fixeAuswahl = _ => stichtag;
        }

        return Archiviere(quelle, _fixeAuswahl, hoechstens, abbruch);
    }

    /// <summary>
    /// Wie die feste Fassung, aber der Stichtag gilt je Ordner: null schließt den Ordner aus. Passt ein Element nicht mehr in die
    /// aktuelle Ausgabedatei, wird die nächste angelegt.
    /// </summary>
    public PstArchivErgebnis Archiviere(
        PstBearbeiter quelle,
        Func<PstArchivOrdner, DateTime?> stichtag,
        int hoechstens = int.MaxValue,
        CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(stichtag);
        ArgumentOutOfRangeException.ThrowIfLessThan(hoechstens, 1);

        // A new selection starts at position zero; otherwise the stored position continues the
        // earlier list.
        if (_auswahl is null || !ReferenceEquals(_auswahlStichtag, stichtag) || !ReferenceEquals(_auswahlQuelle, quelle))
        {
            (_auswahl, _position, _auswahlStichtag, _auswahlQuelle) = (Auswaehlen(quelle.Datei, stichtag), 0, stichtag, quelle);
        }
        var rest = _auswahl;
        _zuletzt.Clear();

        // gang walks the list, eingetragen counts moved items, zuklein counts items too big for
        // even an empty file, and wohin names the last output file used, staying null if nothing
        // was tried.
        var gang = _position;
        long eingetragen = 0;
        long zuklein = 0;
        string? wohin = null;

        // Cancellation is checked only here, between output files; the inner loop runs on until
        // the file is full, the count limit is reached or the list ends.
        while (gang < rest.Count && eingetragen < hoechstens && !abbruch.IsCancellationRequested)
        {
            var ziel = OeffneZiel();
            wohin = Dateiname(_laufnummer);
            var gegangen = new List<uint>();
            var grenzeErreicht = false;

            // All additions for this file happen inside the target's work scope, and deletion from
            // the source waits until that scope has closed.
            using (ziel.Arbeitsgang())
            {
                while (gang < rest.Count && eingetragen + gegangen.Count < hoechstens)
                {
                    var eintrag = rest[gang];
                    // Skips an entry whose message now has a different parent in the source than
                    // the folder recorded when the list was built.
                    if (quelle.Datei.FindNodeId(eintrag.MessageId) != eintrag.FolderId)
                    {
                        ++gang;
                        continue;
                    }

                    // An item that does not fit even into an empty file can never be placed, so it
                    // is counted and passed over instead of starting a new file.
                    if (!Passt(LeereLaenge, eintrag.Size))
                    {
                        ++zuklein;
                        ++gang;
                        continue;
                    }

                    // The position is left unchanged, so the same item is tried again in the next
                    // file.
                    if (!Passt(ziel.Laenge, eintrag.Size))
                    {
                        grenzeErreicht = true;
                        break;
                    }

                    ziel.Hinzufuegen(ZielOrdner(ziel, eintrag), quelle.Datei.Nachricht(eintrag.MessageId));
                    gegangen.Add(eintrag.MessageId);
                    ++gang;
                }
            }

            // Erst nach dem Schreiben wird aus der Quelle gelöscht.
            if (gegangen.Count > 0)
            {
                // The moved ids are deleted inside a work scope on the source.
                using var quellLock = quelle.Arbeitsgang();
                foreach (var nid in gegangen) quelle.Loesche(nid);
            }

            eingetragen += gegangen.Count;
            _zuletzt.AddRange(gegangen);

            // Only a full file starts a new one; otherwise the outer loop ends because the list or
            // the count limit is used up.
            if (grenzeErreicht) NaechsteDatei();
        }

        _position = gang;
        // A finished list is dropped, so the next call selects again.
        if (gang >= rest.Count) _auswahl = null;

        // The remaining count covers only unchecked entries. For example, with 10 candidates, 4
        // moved, 1 too large, 1 skipped and a stop at index 6, the result is (4, 4, 1, file).
        return new PstArchivErgebnis((int)eingetragen, rest.Count - gang, (int)zuklein, wohin);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the output file is disposed; the source belongs to the caller.
        _ziel?.Dispose();
        _ziel = null;
    }

    // --- Auswahl —

    private static List<MessageEntry> Auswaehlen(PstDatei datei, Func<PstArchivOrdner, DateTime?> stichtag)
    {
        var ergebnis = new List<MessageEntry>();
        // The node id of the deleted-items folder, or 0 if the file has none.
        var papierkorb = datei.GeloeschteElemente?.Nid ?? 0u;
        var aufloeser = new PropertyResolver(datei);

        Durchlaufe(datei.Postfach, false, Array.Empty<(string, string)>(), Array.Empty<string>());
        return ergebnis;

        void Durchlaufe(PstOrdner ordner, bool geloescht, (string Name, string Klasse)[] pfad, string[] namen)
        {
            foreach (var unter in ordner.Unterordner)
            {
                // The deleted-items flag is passed down to every descendant folder.
                var imPapierkorb = geloescht || unter.Nid == papierkorb;
                (string Name, string Klasse)[] unterPfad = unter.Nid != papierkorb ? [.. pfad, (unter.Name, unter.Klasse)] : [];
                string[] unterNamen = [.. namen, unter.Name];
                // Folders inside deleted items count as mail whatever their class; elsewhere the
                // class decides, and folders of kind Other are never offered to the delegate.
                var art = imPapierkorb ? ItemKind.Mail : ArtVon(unter.Klasse);
                if (art != ItemKind.Other && stichtag(new PstArchivOrdner(unterNamen, unter.Klasse, imPapierkorb)) is { } tag)
                {
                    // A local cutoff is converted to UTC, while UTC and unspecified values are
                    // used as they are.
                    var grenze = tag.Kind == DateTimeKind.Local ? tag.ToUniversalTime() : tag;
                    foreach (var zeile in unter.Inhalt)
                    {
                        // A null date compares as false, so an item without a date is never
                        // selected.
                        if (aufloeser.ResolveDate(art, zeile) < grenze)
                        {
                            ergebnis.Add(new MessageEntry(zeile.Kennung, unter.Nid, (uint)PstWert.Zahl(zeile.Zellen, 3_592), imPapierkorb, unterPfad));
                        }
                    }
                }
                // Recursion also runs under excluded folders, so their subfolders are still
                // considered.
                Durchlaufe(unter, imPapierkorb, unterPfad, unterNamen);
            }
        }
    }

    /// <summary>
    /// The first matching case wins: an exact match first, then case-insensitive prefixes in the
    /// order listed.
    /// </summary>
    private static ItemKind ArtVon(string klasse) =>
        klasse switch
        {
            _ when klasse == StringTable.GetString59() => ItemKind.Mail,
            _ when BeginntMit(klasse, StringTable.GetString491()) => ItemKind.Mail,
            _ when BeginntMit(klasse, StringTable.GetString492()) => ItemKind.Appointment,
            _ when BeginntMit(klasse, StringTable.GetString493()) => ItemKind.Task,
            _ when BeginntMit(klasse, StringTable.GetString494()) || BeginntMit(klasse, StringTable.GetString495()) => ItemKind.Note,
            _ => ItemKind.Other,
        };

    private static bool BeginntMit(string text, string anfang)
    {
        return text.StartsWith(anfang, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: with a 2 GiB limit, one thirty-second is 64 MiB, so the reserve is 64 MiB, and a 10
    /// MiB item fits only if the current length plus 84 MiB stays within 2 GiB.
    /// </summary>
    private bool Passt(long laenge, long groesse) =>
        // Doppelte Elementgröße plus eine Reserve von einem Zweiunddreißigstel der Grenze, höchstens 64 MiB.
        laenge + 2 * groesse + Math.Min(_grenze / 32, 67_108_864) <= _grenze;

    // --- Zielhaltung —
    private uint ZielOrdner(PstBearbeiter ziel, MessageEntry eintrag)
    {
        // The key starts with a marker for deleted items versus the mailbox, then adds each path
        // name after a separator, so the same path under either root gets its own entry.
        var schluessel = (eintrag.InDeletedItems ? StringTable.GetString497() : StringTable.GetString496())
            + string.Concat(eintrag.FolderPath.Select(teil => StringTable.GetString793() + teil.Item1));
        if (_zielOrdner.TryGetValue(schluessel, out var vorhanden)) return vorhanden;

        // Deleted items fall back to the mailbox root when the output file has no deleted-items
        // folder.
        var ordner = eintrag.InDeletedItems ? ziel.Datei.GeloeschteElemente ?? ziel.Datei.Postfach : ziel.Datei.Postfach;
        foreach (var (name, klasse) in eintrag.FolderPath)
        {
            // At each level the first subfolder with exactly the same name is reused; if none
            // exists, one is created, with a default class when the recorded class is empty.
            var unter = ordner.Unterordner.FirstOrDefault(o => o.Name == name)
                        ?? new PstOrdner(ziel.Datei, ziel.NeuerOrdner(ordner.Nid, name, klasse.Length == 0 ? StringTable.GetString491() : klasse));
            ordner = unter;
        }
        _zielOrdner[schluessel] = ordner.Nid;
        return ordner.Nid;
    }

    // --- Dateireihe —

    /// <summary>Öffnet die letzte Ausgabedatei oder legt die erste an.</summary>
    private PstBearbeiter OeffneZiel()
    {
        if (_ziel is not null) return _ziel;
        // Takes the highest consecutive number, or 1 when no file exists yet, so after
        // NaechsteDatei it picks up the newly created file.
        _laufnummer = Math.Max(1, ZaehleDateien());
        Directory.CreateDirectory(_ordner);
        var pfad = Dateiname(_laufnummer);
        if (!File.Exists(pfad)) PstSchreiber.Erzeuge(pfad, _grundname).Dispose();
        // Cached folder ids belong to the previous file and would be wrong in this one.
        _zielOrdner.Clear();
        return _ziel = PstBearbeiter.Open(pfad);
    }

    /// <summary>Schließt die volle Datei und legt die nächste an.</summary>
    private void NaechsteDatei()
    {
        _ziel?.Dispose(); _ziel = null;
        // _laufnummer is not raised here; OeffneZiel counts the files again on the next pass and
        // lands on this new one.
        PstSchreiber.Erzeuge(Dateiname(_laufnummer + 1), _grundname).Dispose();
    }

    // --- Dateinamen —

    private string Dateiname(int nummer) => Path.Combine(_ordner, nummer == 1
        ? _grundname + StringTable.GetString500()
        : $"{_grundname}{StringTable.GetString498()}{nummer}{StringTable.GetString499()}");

    private int ZaehleDateien()
    {
        int anzahl;
        // Stops at the first missing number, so files after a gap are not counted.
        for (anzahl = 0; File.Exists(Dateiname(anzahl + 1)); ++anzahl) { }
        return anzahl;
    }

    /// <summary>Schreibt eine leere Datei in einen Speicher und misst ihre Länge.</summary>
    private static long MissLeereLaenge()
    {
        using var speicher = new MemoryStream();
        // The length is read after the writer is disposed.
        PstSchreiber.Erzeuge(speicher, StringTable.GetString501(), true).Dispose();
        return speicher.Length;
    }

    /// <summary>
    /// Size is read from the row's cells when the item is selected, and FolderPath is the path used
    /// to rebuild folders in the output file.
    /// </summary>
    private sealed record MessageEntry(uint MessageId, uint FolderId, long Size, bool InDeletedItems, (string Name, string Klasse)[] FolderPath);

    private enum ItemKind
    {
        Other = 0,
        Mail = 1,
        Appointment = 2,
        Task = 3,
        Note = 4,
    }

    /// <summary>Ermittelt das Datum, an dem ein Eintrag für den Stichtag gemessen wird.</summary>
    private sealed class PropertyResolver
    {
        private static readonly Guid TerminEigenschaften = new(StringTable.GetString791());
        private static readonly Guid AufgabenEigenschaften = new(StringTable.GetString792());

        /// <summary>
        /// Used to load a message's full property set when its row does not hold a value.
        /// </summary>
        private PstDatei _datei;
        private readonly ushort? _terminEnde;
        private readonly ushort? _serie;
        private readonly ushort? _serienEnde;
        private readonly ushort? _erledigt;
        private readonly ushort? _erledigtAm;

        public PropertyResolver(PstDatei datei)
        {
            _datei = datei;
            // Each id is looked up once per source file; null means the property is not registered
            // there, and its value then reads as absent.
            _terminEnde = FindeKennung(_datei, TerminEigenschaften, 33_294);
            _serie = FindeKennung(_datei, TerminEigenschaften, 33_315);
            _serienEnde = FindeKennung(_datei, TerminEigenschaften, 33_334);
            _erledigt = FindeKennung(_datei, AufgabenEigenschaften, 33_052);
            _erledigtAm = FindeKennung(_datei, AufgabenEigenschaften, 33_039);
        }

        /// <summary>Die Zeit zu diesem Eintrag — oder null, wenn keine hineingehört.</summary>
        public DateTime? ResolveDate(ItemKind art, PstZeile zeile)
        {
            IReadOnlyList<MapiProperty>? eigenschaften = null;
            // The modification time is the fallback and, for appointments and tasks, the lower
            // bound.
            var geaendert = PstWert.Zeit(zeile.Zellen, 12_296);
            switch (art)
            {
                // Uses the first of the two times that is present, then the modification time.
                case ItemKind.Mail: return PstWert.Zeit(zeile.Zellen, 3_590) ?? PstWert.Zeit(zeile.Zellen, 57) ?? geaendert;
                case ItemKind.Appointment:
                {
                    // If the series flag is true, the series end is used; otherwise the single end
                    // time.
                    var ende = Wert(_serie) is bool serie && serie ? Wert(_serienEnde) as DateTime? : Wert(_terminEnde) as DateTime?;
                    // Without an end time the appointment is not selected; with one, the later of
                    // end and modification time is used.
                    return ende is { } zeit ? Spaeter(zeit, geaendert) : null;
                }
                case ItemKind.Task:
                {
                    var erledigt = Wert(_erledigt);
                    // False and missing both exclude the task.
                    if (erledigt is not true) return null;
                    var erledigtAm = Wert(_erledigtAm) as DateTime?
                            ?? geaendert ?? DateTime.MaxValue;
                    return Spaeter(erledigtAm, geaendert);
                }
                case ItemKind.Note: return geaendert;
                default: return null;
            }

            object? Wert(ushort? kennung)
            {
                if (kennung is not { } id) return null;
                // The row's cells are searched first; the full property set is loaded at most once
                // per ResolveDate call and only when needed.
                var treffer = zeile.Zellen.FirstOrDefault(p => p.PropertyId == id)
                              ?? Eigenschaften().FirstOrDefault(p => p.PropertyId == id);
                return treffer?.Value;
            }

            IReadOnlyList<MapiProperty> Eigenschaften() => eigenschaften ??= _datei.Nachricht(zeile.Kennung).Properties;
        }

        /// <summary>Die spätere der beiden Zeiten.</summary>
        private static DateTime Spaeter(DateTime zeit, DateTime? andere) => andere is { } wert && wert > zeit ? wert : zeit;

        /// <summary>Die Kennung einer benannten Eigenschaft in dieser Datei — oder null, wenn sie nicht eingetragen ist.</summary>
        private static ushort? FindeKennung(PstDatei datei, Guid satz, uint id)
        {
            var namen = datei.Checksums().A();
            // Position i in the returned list maps to id 32,768 + i; for example, a match at index
            // 5 gives 32,773.
            for (var i = 0; i < namen.Count; ++i) if (namen[i].PropertySet == satz && namen[i].Id == id) return (ushort)(32_768 + i);
            return null;
        }
    }
}
