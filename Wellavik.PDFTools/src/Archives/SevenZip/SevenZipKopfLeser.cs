/*
 * Parses the binary header of a 7z archive into SevenZipKopf and SevenZipStroemeInfo objects, the
 * counterpart of the layout SevenZipKopfSchreiber produces. Lies expects the plain header marker
 * and loops over its sections, dispatching on each property ID until kEnd; LiesKodiertenKopf reads
 * only the streams section of an encoded header. A single SevenZipStroemeInfo is filled in stages:
 * pack sizes, then folders with their coder chains and output sizes, then substream counts, sizes
 * and checksums. The file list is read last and checked against the substream total. Malformed or
 * oversized values raise InvalidDataException, and external-stream layouts raise
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
///     Liest den <b>Kopf</b> eines 7z-Archivs — die Datenstellen und die
///     Dateiverzeichnis-Angaben.
/// </summary>
internal static class SevenZipKopfLeser
{
    /// <summary>
    ///     Liefert den Kopf eines Archivs, der mit kHeader beginnt.
    /// </summary>
    /// <param name="bytes">Der vollständige Archivinhalt.</param>
    /// <returns>Der zusammengeführte Kopf.</returns>
    public static SevenZipKopf Lies(ReadOnlyMemory<byte> bytes)
    {
        SevenZipByteLeser leser = new(bytes);
        // The first number must be the plain-header ID; anything else, including an encoded-header
        // marker, is rejected here rather than routed elsewhere.
        ulong kennung = leser.Zahl();
        if (kennung != SevenZipKennungen.Kopf) {
            throw new InvalidDataException($"7z: der Kopf beginnt mit 0x{kennung:X2} statt mit kHeader (0x01).");
        }
        return LiesKopfInhalt(leser);
    }

    /// <summary>
    ///     Liefert den Strom- und Ordner-Abschnitt eines <b>eingebetteten</b>
    ///     Archivkopfs (kEncodedHeader), <see langword="null" /> wenn die Folge
    ///     nicht mit kEncodedHeader beginnt.
    /// </summary>
    /// <param name="bytes">Die Bytes des eingebetteten Kopfs.</param>
    /// <returns>Die Strom- und Ordner-Informationen des eingebetteten Kopfs.</returns>
    public static SevenZipStroemeInfo? LiesKodiertenKopf(ReadOnlyMemory<byte> bytes)
    {
        SevenZipByteLeser leser = new(bytes);
        // Returns null instead of throwing, so a caller can try this reader first and fall back to
        // Lies for a plain header.
        if (leser.Zahl() != SevenZipKennungen.KodierterKopf) {
            return null;
        }
        // A header produced by SevenZipKopfSchreiber.SchreibeKodiertenKopf has no substream
        // section, so LiesStroemeInfo applies the one-substream-per-folder default on kEnd.
        return LiesStroemeInfo(leser);
    }

    /// <summary>Liest den Kopf eines Archivs oder eines eingebetteten Kopfs bis zu dessen Ende.</summary>
    private static SevenZipKopf LiesKopfInhalt(SevenZipByteLeser leser)
    {
        SevenZipKopf kopf = new();
        // Sections are read in whatever order they appear until kEnd; an unknown section ID
        // aborts, because its length is not encoded and it cannot be skipped.
        for (;;) {
            ulong bereich = leser.Zahl();
            switch (bereich) {
                case SevenZipKennungen.Ende:
                    return kopf;
                case SevenZipKennungen.ArchivEigenschaften:
                    UeberspringeEigenschaften(leser);
                    break;
                case SevenZipKennungen.ZusatzStroeme:
                    throw new NotSupportedException("7z: zusaetzliche Stroeme (kAdditionalStreamsInfo) sind nicht umgesetzt — sie kommen nur in sehr alten Archiven vor.");
                case SevenZipKennungen.HauptStroeme:
                    kopf.Stroeme = LiesStroemeInfo(leser);
                    break;
                case SevenZipKennungen.Dateien:
                    // Passes the streams section read so far, so a files section that comes before
                    // the main streams section is checked against zero available streams.
                    kopf.Dateien = LiesDateien(leser, kopf.Stroeme);
                    break;
                default:
                    throw new InvalidDataException($"7z: unerwartete Kopf-Kennung 0x{bereich:X2}.");
            }
        }
    }

    /// <summary>Überspringt die Archiv-Eigenschaften.</summary>
    private static void UeberspringeEigenschaften(SevenZipByteLeser leser)
    {
        // Each archive property is an ID followed by a length and that many bytes, which are
        // consumed and discarded; kEnd closes the list.
        for (;;) {
            ulong eigenschaft = leser.Zahl();
            if (eigenschaft == SevenZipKennungen.Ende) {
                return;
            }
            int laenge = leser.Anzahl(leser.Rest, "die Laenge einer Archiv-Eigenschaft");
            leser.Bytes(laenge);
        }
    }

    /// <summary>
    ///     Liest den Strom- und Ordner-Abschnitt: Datenstellen, Ordner und die
    ///     Teilströme.
    /// </summary>
    private static SevenZipStroemeInfo LiesStroemeInfo(SevenZipByteLeser leser)
    {
        SevenZipStroemeInfo info = new();
        // Tracks whether a substream section was seen, because its absence changes how the
        // per-folder substream arrays are built.
        bool hatTeilstrominformation = false;
        for (;;) {
            ulong kennung = leser.Zahl();
            switch (kennung) {
                case SevenZipKennungen.Ende:
                    // Ohne Teilstrom-Abschnitt: je Ordner genau ein Teilstrom.
                    if (!hatTeilstrominformation) {
                        // Requires the folders to be known already; with no UnpackInfo the folder
                        // list is empty and the arrays come out empty.
                        SetzeTeilstroemeAufVorgabe(info);
                    }
                    return info;
                case SevenZipKennungen.PackInfo:
                    LiesPackInfo(leser, info);
                    break;
                case SevenZipKennungen.EntpackInfo:
                    LiesEntpackInfo(leser, info);
                    break;
                case SevenZipKennungen.TeilstromInfo:
                    LiesTeilstromInfo(leser, info);
                    hatTeilstrominformation = true;
                    break;
                default:
                    throw new InvalidDataException($"7z: unerwartete Streams-Kennung 0x{kennung:X2}.");
            }
        }
    }

    /// <summary>Legt bei fehlendem Teilstrom-Abschnitt <c>Teilstrome = Ordner</c> fest.</summary>
    /// <param name="info">Zu ergänzende Ström-Informationen.</param>
    private static void SetzeTeilstroemeAufVorgabe(SevenZipStroemeInfo info)
    {
        int ordnerAnzahl = info.Ordner.Count;
        info.TeilstromAnzahl = new int[ordnerAnzahl];
        info.TeilstromGroessen = new long[ordnerAnzahl];
        info.TeilstromPruefsummen = new uint?[ordnerAnzahl];
        for (int o = 0; o < ordnerAnzahl; o++) {
            info.TeilstromAnzahl[o] = 1;
            // Example: a folder whose final unpacked size is 500 gets one substream of 500 bytes.
            info.TeilstromGroessen[o] = info.Ordner[o].EndGroesse();
            // Der einzige Teilstrom übernimmt die Prüfsumme des Ordners.
            info.TeilstromPruefsummen[o] = info.Ordner[o].Pruefsumme;
        }
    }

    /// <summary>Liest Lage und Größen der Packströme; deren Prüfsummen werden überlesen.</summary>
    private static void LiesPackInfo(SevenZipByteLeser leser, SevenZipStroemeInfo info)
    {
        // Sicher guarantees the cast to long cannot turn negative.
        info.PackStelle = (long)Sicher(leser.Zahl(), "die Lage der Packstroeme");
        int anzahl = leser.Anzahl(leser.Rest + 1, "die Zahl der Packstroeme");
        // Sized before the Size field is read; if no Size field follows, every pack size stays 0.
        info.PackGroessen = new long[anzahl];
        for (;;) {
            ulong feld = leser.Zahl();
            switch (feld) {
                case SevenZipKennungen.Ende:
                    return;
                case SevenZipKennungen.Groesse:
                    for (int p = 0; p < anzahl; p++) {
                        info.PackGroessen[p] = (long)Sicher(leser.Zahl(), "eine Packstrom-Groesse");
                    }
                    break;
                case SevenZipKennungen.Pruefsumme:
                    // Pack stream checksums are read only to advance the position past them; their
                    // values are not kept.
                    bool[] hat = leser.BitsMitAlleGesetzt(anzahl);
                    for (int p = 0; p < anzahl; p++) {
                        if (hat[p]) {
                            leser.Fest32();
                        }
                    }
                    break;
                default:
                    throw new InvalidDataException($"7z: unerwartete PackInfo-Kennung 0x{feld:X2}.");
            }
        }
    }

    /// <summary>Liest die Ordner: Verfahrensketten, Bindungen, Packstrom-Zuordnung und Prüfsummen.</summary>
    private static void LiesEntpackInfo(SevenZipByteLeser leser, SevenZipStroemeInfo info)
    {
        // Folders are collected across the section and only published at kEnd, where pack streams
        // are also assigned.
        List<SevenZipOrdner> ordner = [];
        for (;;) {
            ulong feld = leser.Zahl();
            switch (feld) {
                case SevenZipKennungen.Ende:
                    info.Ordner = ordner;
                    VerteilePackStroeme(info);
                    return;
                case SevenZipKennungen.Ordner:
                    int anzahl = leser.Anzahl(leser.Rest + 1, "die Zahl der Ordner");
                    // The byte after the folder count is the External flag; only inline folder
                    // definitions (0) are handled.
                    if (leser.Byte() != 0) {
                        throw new NotSupportedException("7z: Ordner in einem zusaetzlichen Strom (External) sind nicht umgesetzt.");
                    }
                    for (int o = 0; o < anzahl; o++) {
                        ordner.Add(LiesOrdner(leser));
                    }
                    break;
                case SevenZipKennungen.OrdnerAusgangsGroessen:
                    // Needs the folder list from the preceding Folder field; each folder receives
                    // one size per output of all its coders combined.
                    foreach (SevenZipOrdner oeffentlich in ordner) {
                        oeffentlich.AusgangsGroessen = new long[oeffentlich.AusgaengeGesamt];
                        for (int a = 0; a < oeffentlich.AusgangsGroessen.Length; a++) {
                            oeffentlich.AusgangsGroessen[a] = (long)Sicher(leser.Zahl(),
                                "eine Ordner-Ausgabegroesse");
                        }
                    }
                    break;
                case SevenZipKennungen.Pruefsumme:
                    // A folder whose bit is clear keeps a null checksum, which later decides
                    // whether its substream needs its own checksum field.
                    bool[] hat = leser.BitsMitAlleGesetzt(ordner.Count);
                    for (int o = 0; o < ordner.Count; o++) {
                        if (hat[o]) {
                            ordner[o].Pruefsumme = leser.Fest32();
                        }
                    }
                    break;
                default:
                    throw new InvalidDataException($"7z: unerwartete UnpackInfo-Kennung 0x{feld:X2}.");
            }
        }
    }

    /// <summary>Verteilt die Packströme in der Ordnerfolge auf die Ordner.</summary>
    private static void VerteilePackStroeme(SevenZipStroemeInfo info)
    {
        // Pack streams are laid out consecutively in folder order. Example: folders with 1 and 4
        // packed inputs start at pack streams 0 and 1 and need 5 pack sizes in total.
        int erster = 0;
        foreach (SevenZipOrdner o in info.Ordner) {
            o.ErsterPackStrom = erster;
            erster += o.GepackteEingaenge.Count;
        }
        if (erster > info.PackGroessen.Length) {
            throw new InvalidDataException($"7z: die Ordner verlangen {erster} Packstroeme, der Kopf nennt nur {info.PackGroessen.Length}.");
        }
    }

    /// <summary>
    ///     Liest einen Ordner: die Verfahrensketten, Ein- und Ausgänge der Verfahren,
    ///     die Bindungen und die dem Ordner vorgeschalteten Packströme.
    /// </summary>
    private static SevenZipOrdner LiesOrdner(SevenZipByteLeser leser)
    {
        // The coder count is limited to at most 64; zero coders is rejected just below.
        int verfahrensanzahl = leser.Anzahl(Math.Min(leser.Rest + 1, 64), "die Zahl der Verfahren eines Ordners");
        if (verfahrensanzahl == 0) {
            throw new InvalidDataException("7z: ein Ordner ohne Verfahren ist nicht auswertbar.");
        }
        List<SevenZipKodierer> verfahren = new(verfahrensanzahl);
        int eingaengeGesamt = 0;
        int ausgaengeGesamt = 0;
        for (int v = 0; v < verfahrensanzahl; v++) {
            // Flag byte layout: the low four bits give the codec ID length, 0x10 marks explicit
            // input/output counts, 0x20 marks a properties block and 0x80 is rejected. Without
            // 0x10 a coder has one input and one output.
            byte stellen = leser.Byte();
            int kennungsLaenge = stellen & 0x0F;
            byte[] kennung = leser.Bytes(kennungsLaenge).ToArray();
            int eingaenge = 1;
            int ausgaenge = 1;
            if ((stellen & 0x10) != 0) {
                eingaenge = leser.Anzahl(Math.Min(leser.Rest + 1, 64), "die Zahl der Eingaenge eines Verfahrens");
                ausgaenge = leser.Anzahl(Math.Min(leser.Rest + 1, 64), "die Zahl der Ausgaenge eines Verfahrens");
            }
            byte[] eigenschaften = [];
            if ((stellen & 0x20) != 0) {
                int eigenschaftLaenge = leser.Anzahl(leser.Rest, "die Laenge der Verfahrens-Eigenschaften");
                eigenschaften = leser.Bytes(eigenschaftLaenge).ToArray();
            }
            if ((stellen & 0x80) != 0) {
                throw new InvalidDataException("7z: das Kennzeichen fuer weitere Verfahren ist in keiner gueltigen Datei gesetzt.");
            }
            verfahren.Add(new SevenZipKodierer {
                Kennung = kennung,
                EingangsStroeme = eingaenge,
                AusgangsStroeme = ausgaenge,
                Eigenschaften = eigenschaften
            });
            eingaengeGesamt += eingaenge;
            ausgaengeGesamt += ausgaenge;
        }
        // Every output except the single final one must feed some input through a bind pair.
        // Example: four coders with 4, 1, 1 and 1 inputs and one output each give 7 inputs, 4
        // outputs, 3 bind pairs and 4 packed streams.
        int bindepaare = ausgaengeGesamt - 1;
        if (bindepaare < 0 || bindepaare > eingaengeGesamt) {
            throw new InvalidDataException("7z: die Verfahrenskette des Ordners ist widerspruechlich.");
        }
        List<SevenZipBindepaar> paare = new(bindepaare);
        for (int b = 0; b < bindepaare; b++) {
            // Each pair is read as input index then output index, each within the folder's total
            // inputs or outputs.
            int eingang = leser.Anzahl(eingaengeGesamt - 1, "ein Bindepaar-Eingang");
            int ausgang = leser.Anzahl(ausgaengeGesamt - 1, "ein Bindepaar-Ausgang");
            paare.Add(new SevenZipBindepaar(eingang, ausgang));
        }
        int gepackteStroeme = eingaengeGesamt - bindepaare;
        if (gepackteStroeme <= 0) {
            throw new InvalidDataException("7z: der Ordner hat keinen gepackten Eingang.");
        }
        List<int> eingangsStroeme = new(gepackteStroeme);
        // With one packed stream the archive stores no index; the packed stream goes to the first
        // input not bound to an output. For a single simple coder that is input 0.
        if (gepackteStroeme == 1) {
            // Ist nur ein Packstrom vorhanden, wird er dem Eingang zugeordnet, der kein Bindeende ist.
            int freierEingang = -1;
            for (int e = 0; e < eingaengeGesamt; e++) {
                bool imBindepaar = false;
                foreach (SevenZipBindepaar p in paare) {
                    if (p.EingangsIndex == e) {
                        imBindepaar = true;
                        break;
                    }
                }
                if (!imBindepaar) {
                    freierEingang = e;
                    break;
                }
            }
            if (freierEingang < 0) {
                throw new InvalidDataException("7z: der Ordner hat keinen freien Eingang fuer den Packstrom.");
            }
            eingangsStroeme.Add(freierEingang);
        } else {
            // With several packed streams their input indices are stored explicitly, one per
            // stream.
            for (int p = 0; p < gepackteStroeme; p++) {
                eingangsStroeme.Add(leser.Anzahl(eingaengeGesamt - 1, "ein Packstrom-Index"));
            }
        }

        return new SevenZipOrdner {
            Kodierer = verfahren,
            Bindepaare = paare,
            GepackteEingaenge = eingangsStroeme
        };
    }

    /// <summary>
    ///     Liest die Teilstrom-Informationen: Teilstrom-Anzahl je Ordner,
    ///     Teilstrom-Größen und die Prüfsummen der einzeln vorliegenden Teilströme.
    /// </summary>
    private static void LiesTeilstromInfo(SevenZipByteLeser leser, SevenZipStroemeInfo info)
    {
        int ordnerAnzahl = info.Ordner.Count;
        int[] anzahl = new int[ordnerAnzahl];
        // Defaults to one substream per folder, which stays in effect when the NumUnpackStream
        // field is absent.
        Array.Fill(anzahl, 1);
        bool angegeben = false;
        long?[]? groessenFeld = null;
        uint?[]? pruefsummenFeld = null;
        ulong feld;
        while ((feld = leser.Zahl()) != SevenZipKennungen.Ende) {
            switch (feld) {
                case SevenZipKennungen.TeilstromAnzahl:
                    for (int o = 0; o < ordnerAnzahl; o++) {
                        // One count per folder; a count of 0 means the folder yields no substream.
                        anzahl[o] = leser.Anzahl(leser.Rest + 1, "die Zahl der Teilstroeme eines Ordners");
                    }
                    angegeben = true;
                    break;
                case SevenZipKennungen.Groesse:
                    // The array has one slot per substream, but only the first count−1 sizes of
                    // each folder are stored. Example: counts {3,1} read two sizes into slots 0
                    // and 1; slots 2 and 3 stay null and are derived later.
                    int ohneDeckel = SummeMitDeckel(anzahl);
                    // Die Größe des letzten Teilstroms eines Ordners steht nicht im
                    // Archiv; sie ergibt sich durch Abzug von der Ordner-Ausgabegröße.
                    groessenFeld = new long?[ohneDeckel];
                    int t = 0;
                    for (int o = 0; o < ordnerAnzahl; o++) {
                        for (int i = 0; i + 1 < anzahl[o]; i++) {
                            groessenFeld[t + i] = (long)Sicher(leser.Zahl(), "eine Teilstrom-Groesse");
                        }
                        t += anzahl[o];
                    }
                    break;
                case SevenZipKennungen.Pruefsumme:
                    // Folders with exactly one substream and a known folder checksum reuse it, so
                    // they take no bit and no field. Example: counts {1,2} with a checksum on
                    // folder 0 read a 2-bit vector; slot 0 gets the folder checksum and slots 1
                    // and 2 come from the stream.
                    int alle = SummeMitDeckel(anzahl);
                    int vorhanden = 0;
                    for (int o = 0; o < ordnerAnzahl; o++) {
                        // Ein Teilstrom mit bekannter Ordner-Prüfsumme braucht kein eigenes Feld.
                        if (anzahl[o] == 1 && info.Ordner[o].Pruefsumme is not null) {
                            continue;
                        }
                        vorhanden += anzahl[o];
                    }
                    bool[] hat = leser.BitsMitAlleGesetzt(vorhanden);
                    pruefsummenFeld = new uint?[alle];
                    // aufWeg indexes all substreams in order; mitFeld indexes only the substreams
                    // covered by the bit vector.
                    int aufWeg = 0;
                    int mitFeld = 0;
                    for (int o = 0; o < ordnerAnzahl; o++) {
                        if (anzahl[o] == 1 && info.Ordner[o].Pruefsumme is uint uebernommen) {
                            pruefsummenFeld[aufWeg] = uebernommen;
                            aufWeg++;
                            continue;
                        }
                        for (int i = 0; i < anzahl[o]; i++) {
                            if (hat[mitFeld]) {
                                pruefsummenFeld[aufWeg] = leser.Fest32();
                            }
                            mitFeld++;
                            aufWeg++;
                        }
                    }
                    break;
                default:
                    throw new InvalidDataException($"7z: unerwartete SubStreams-Kennung 0x{feld:X2}.");
            }
        }

        if (!angegeben) {
            // Ohne den Zähl-Abschnitt ist jede Ordner-Ausgabe ein Teilstrom.
            Array.Fill(anzahl, 1);
        }
        // Caps the total so that allocating the arrays cannot overflow or explode.
        int gesamt = SummeMitDeckel(anzahl);
        info.TeilstromAnzahl = anzahl;
        info.TeilstromGroessen = new long[gesamt];
        info.TeilstromPruefsummen = new uint?[gesamt];
        int merker = 0;
        for (int o = 0; o < ordnerAnzahl; o++) {
            // rest starts at the folder's final size and shrinks by each stored size. Example:
            // final size 100 with stored sizes 30 and 50 leaves 20 for the third substream.
            long rest = info.Ordner[o].EndGroesse();
            for (int i = 0; i + 1 < anzahl[o]; i++) {
                long? gesetzt = groessenFeld?[merker + i];
                if (gesetzt is null) {
                    throw new InvalidDataException("7z: der Kopf nennt die Teilstrom-Groessen nicht.");
                }
                long groesse = gesetzt.Value;
                // A stored size larger than what remains would make the last derived size
                // negative, so it is rejected.
                if (groesse < 0 || groesse > rest) {
                    throw new InvalidDataException("7z: die Teilstrom-Groessen eines Ordners uebersteigen seine Gesamtgroesse.");
                }
                info.TeilstromGroessen[merker + i] = groesse;
                rest -= groesse;
            }
            // A folder with zero substreams takes no slot, so nothing is written for it.
            if (anzahl[o] > 0) {
                info.TeilstromGroessen[merker + anzahl[o] - 1] = rest;
            }
            merker += anzahl[o];
        }
        // An explicit checksum field overrides everything, including the folder-checksum fallback
        // below.
        if (pruefsummenFeld is not null) {
            info.TeilstromPruefsummen = pruefsummenFeld;
            return;
        }
        int zaehler = 0;
        for (int o = 0; o < ordnerAnzahl; o++) {
            // Without a checksum field, only single-substream folders can inherit a checksum;
            // substreams of split folders stay null.
            if (anzahl[o] == 1) {
                info.TeilstromPruefsummen[zaehler] = info.Ordner[o].Pruefsumme;
            }
            zaehler += anzahl[o];
        }
    }

    /// <summary>Liest das Dateiverzeichnis: Entscheid über Ströme, Namen, Zeiten und Attribute.</summary>
    private static IReadOnlyList<SevenZipKopfDatei> LiesDateien(SevenZipByteLeser leser, SevenZipStroemeInfo stroeme)
    {
        // Every entry object is created first, because the properties below each fill one aspect
        // across all entries.
        int anzahl = leser.Anzahl(leser.Rest + 1, "die Zahl der Eintraege");
        SevenZipKopfDatei[] dateien = new SevenZipKopfDatei[anzahl];
        for (int d = 0; d < anzahl; d++) {
            dateien[d] = new SevenZipKopfDatei();
        }
        bool[]? leereStroeme = null;
        bool[]? leereDateien = null;
        bool[]? loeschmarken = null;
        for (;;) {
            ulong art = leser.Zahl();
            if (art == SevenZipKennungen.Ende) {
                break;
            }
            int laenge = leser.Anzahl(leser.Rest, "die Laenge eines Datei-Merkmals");
            // The end position is fixed from the declared length before the property is parsed, so
            // a partly read or unknown property is still skipped exactly.
            int ende = leser.Stelle + laenge;
            switch (art) {
                case SevenZipKennungen.LeererStrom:
                    leereStroeme = leser.Bits(anzahl);
                    break;
                case SevenZipKennungen.LeereDatei:
                    // The EmptyFile and Anti vectors have one bit per empty-stream entry, so
                    // kEmptyStream must come first; without it, ZaehleWahr gives 0 and an empty
                    // vector is read.
                    leereDateien = leser.Bits(ZaehleWahr(leereStroeme));
                    break;
                case SevenZipKennungen.Loeschmarke:
                    loeschmarken = leser.Bits(ZaehleWahr(leereStroeme));
                    break;
                case SevenZipKennungen.Name:
                    LiesNamen(leser, dateien, laenge);
                    break;
                case SevenZipKennungen.ErzeugtAm:
                case SevenZipKennungen.ZugegriffenAm:
                case SevenZipKennungen.GeaendertAm:
                    LiesZeiten(leser, dateien, (int)art);
                    break;
                case SevenZipKennungen.Attribute:
                    LiesAttribute(leser, dateien);
                    break;
                default:
                    // Unbekannte Merkmale werden übersprungen.
                    break;
            }
            if (ende > leser.Stelle + leser.Rest) {
                throw new InvalidDataException("7z: ein Datei-Merkmal reicht ueber das Kopfende hinaus.");
            }
            // Skips any bytes of the property the parser did not consume, including all bytes of
            // unrecognised properties.
            leser.Bytes(ende - leser.Stelle);
        }
        // Welche Datei einen Datenstrom trägt, steht erst nach dem Lesen aller
        // Merkmale fest.
        int auf = 0;
        for (int d = 0; d < anzahl; d++) {
            // Without an EmptyStream property every entry is treated as carrying data.
            bool hat = leereStroeme is not null && leereStroeme[d];
            dateien[d].HatStrom = !hat;
            if (hat) {
                dateien[d].IstLeereDatei = leereDateien is not null && auf < leereDateien.Length && leereDateien[auf];
                dateien[d].IstLoeschmarke = loeschmarken is not null && auf < loeschmarken.Length && loeschmarken[auf];
                auf++;
            }
        }
        PruefeStromzahl(dateien, stroeme);
        return dateien;
    }

    /// <summary>Prüft, dass die Einträge nicht mehr Datenströme verlangen, als der Strom-Abschnitt nennt.</summary>
    /// <param name="dateien">Die Dateien des Archivs.</param>
    /// <param name="stroeme">Der Strom- und Ordner-Abschnitt des Hauptkopfs.</param>
    private static void PruefeStromzahl(SevenZipKopfDatei[] dateien, SevenZipStroemeInfo? stroeme)
    {
        int zaehler = 0;
        foreach (SevenZipKopfDatei datei in dateien) {
            if (datei.HatStrom) {
                zaehler++;
            }
        }
        // A missing streams section counts as zero substreams, so any entry with data then fails
        // the check.
        int vorhandene = stroeme?.TeilstromGroessen.Length ?? 0;
        if (zaehler > vorhandene) {
            throw new InvalidDataException($"7z: {zaehler} Eintraege verlangen einen Datenstrom, das Archiv fuehrt aber nur {vorhandene}.");
        }
    }

    /// <summary>
    ///     Liest die Dateinamen: je Name ein UTF-16 auf Null endendes Wort;
    ///     Rückstriche werden zu Schrägstrichen.
    /// </summary>
    private static void LiesNamen(SevenZipByteLeser leser, SevenZipKopfDatei[] dateien, int laenge)
    {
        // The leading byte is the External flag; the declared length includes it, hence laenge − 1
        // name bytes below.
        if (leser.Byte() != 0) {
            // Namen in einem zusätzlichen Strom (External).
            throw new NotSupportedException("7z: Dateinamen in einem zusaetzlichen Strom (External) sind nicht umgesetzt.");
        }
        ReadOnlySpan<byte> namensfolge = leser.Bytes(laenge - 1).Span;
        int entnommen = 0;
        int anfang = 0;
        // Scans in steps of two bytes so a terminator is only found at a UTF-16 code unit
        // boundary. Example: bytes 61 00 00 00 yield the name "a" and the next name starts at
        // offset 4; bytes after the last terminator are ignored.
        for (int e = 0; e + 1 < namensfolge.Length; e += 2) {
            if (namensfolge[e] == 0 && namensfolge[e + 1] == 0) {
                if (entnommen >= dateien.Length) {
                    throw new InvalidDataException("7z: der Kopf nennt mehr Namen als Eintraege.");
                }
                dateien[entnommen].Name = Encoding.Unicode
                    .GetString(namensfolge.Slice(anfang, e - anfang))
                    .Replace('\\', '/');
                entnommen++;
                anfang = e + 2;
            }
        }
        if (entnommen < dateien.Length) {
            throw new InvalidDataException($"7z: der Kopf nennt nur {entnommen} Namen, es gibt aber {dateien.Length} Eintraege.");
        }
    }

    /// <summary>Liest die Zeitstempel einer Art — einer je Datei, die ihn trägt.</summary>
    private static void LiesZeiten(SevenZipByteLeser leser, SevenZipKopfDatei[] dateien, int art)
    {
        // The defined-bit vector comes before the External byte, and one 8-byte value follows for
        // each entry whose bit is set.
        bool[] hat = leser.BitsMitAlleGesetzt(dateien.Length);
        if (leser.Byte() != 0) {
            // Zeiten in einem zusätzlichen Strom (External).
            throw new NotSupportedException("7z: Zeitstempel in einem zusaetzlichen Strom (External) sind nicht umgesetzt.");
        }
        for (int d = 0; d < dateien.Length; d++) {
            if (hat[d]) {
                long zeit = (long)leser.Fest64();
                switch (art) {
                    case SevenZipKennungen.ErzeugtAm:
                        dateien[d].ErzeugtAm = zeit;
                        break;
                    case SevenZipKennungen.GeaendertAm:
                        dateien[d].GeaendertAm = zeit;
                        break;
                    // Only the three time IDs reach this method from LiesDateien, so the default
                    // case handles the last-access time.
                    default:
                        dateien[d].ZugegriffenAm = zeit;
                        break;
                }
            }
        }
    }

    /// <summary>Liest die Dateiattribute der Dateien, die eines tragen.</summary>
    private static void LiesAttribute(SevenZipByteLeser leser, SevenZipKopfDatei[] dateien)
    {
        // Same layout as the time properties, but with one 4-byte value per entry that has the
        // attribute.
        bool[] hat = leser.BitsMitAlleGesetzt(dateien.Length);
        if (leser.Byte() != 0) {
            // Attribute in einem zusätzlichen Strom (External).
            throw new NotSupportedException("7z: Attribute in einem zusaetzlichen Strom (External) sind nicht umgesetzt.");
        }
        for (int d = 0; d < dateien.Length; d++) {
            if (hat[d]) {
                dateien[d].Attribute = leser.Fest32();
            }
        }
    }

    /// <summary>Zählt die Wahr-Einträge in einer Wahrheitszeile.</summary>
    private static int ZaehleWahr(bool[]? bits)
    {
        // Returns 0 for a missing vector, which makes dependent vectors read with zero length.
        if (bits is null) {
            return 0;
        }
        int wahr = 0;
        foreach (bool b in bits) {
            if (b) {
                wahr++;
            }
        }
        return wahr;
    }

    /// <summary>
    ///     Berechnet die Summe der Teilstrom-Anzahlen und weist eine unsinnig
    ///     grosse Summe ab.
    /// </summary>
    /// <param name="werte">Die Teilstrom-Anzahlen.</param>
    /// <returns>Die Summe.</returns>
    private static int SummeMitDeckel(int[] werte)
    {
        // Adds in a long and checks after each step so an int sum cannot wrap before the limit of
        // 100,000,000 is hit.
        long summe = 0;
        foreach (int w in werte) {
            summe += w;
            if (summe > 100000000L) {
                throw new InvalidDataException("7z: die Zahl der Teilstroeme ist unsinnig gross.");
            }
        }
        return (int)summe;
    }

    /// <summary>Weist eine im Archiv genannte Größe ab, die keine Bytezahl mehr ist.</summary>
    /// <param name="wert">Die gelesene Zahl.</param>
    /// <param name="was">Wofür sie steht — für die Meldung.</param>
    /// <returns>Die gelesene Zahl, wenn sie sich als Bytezahl führen lässt.</returns>
    private static ulong Sicher(ulong wert, string was)
    {
        // Values above long.MaxValue, such as 2^63, would become negative when cast to long, so
        // they are rejected before the callers cast.
        if (wert > long.MaxValue) {
            throw new InvalidDataException($"7z: {was} ist mit {wert} unsinnig gross.");
        }
        return wert;
    }
}
