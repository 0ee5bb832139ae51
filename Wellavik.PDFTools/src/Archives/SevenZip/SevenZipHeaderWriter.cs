using System;
using System.Collections.Generic;
using System.Text;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
///     Ein Ordner des geschriebenen 7z-Archivs.
/// </summary>
internal sealed class SevenZipSchreibOrdner
{
    /// <summary>Die Verfahren des Ordners.</summary>
    public required IReadOnlyList<SevenZipKodierer> Kodierer { get; init; }

    /// <summary>Die Ausgabegröße jeder Verfahrensausgabe in der Ordnerfolge.</summary>
    public required long[] AusgangsGroessen { get; init; }

    /// <summary>Die Größe des am Archiv liegenden Packstroms.</summary>
    public required long PackGroesse { get; init; }

    /// <summary>Die Prüfsumme der entpackten Daten des Ordners.</summary>
    public required uint Pruefsumme { get; init; }

    /// <summary>Die Größe jedes Rohteilstroms — miteinander verkettet die Rohdaten des Ordners.</summary>
    public required long[] TeilstromGroessen { get; init; }

    /// <summary>Die Prüfsumme jedes Rohteilstroms, in derselben Reihenfolge.</summary>
    public required uint[] TeilstromPruefsummen { get; init; }
}

/// <summary>Ein Eintrag des geschriebenen 7z-Archivs.</summary>
internal sealed class SevenZipSchreibDatei
{
    /// <summary>Der Vielteilpfad, mit Schrägstrich getrennt.</summary>
    public required string Name { get; init; }

    /// <summary>Ob die Datei einen Datenstrom und damit einen Prüfsummen-Eintrag bekommt.</summary>
    public required bool HatStrom { get; init; }

    /// <summary>Ob eine Datei ohne Datenstrom eine leere Datei ist und keine Verzeichnismarke.</summary>
    public required bool IstLeereDatei { get; init; }

    /// <summary>Die letzte Änderung, FILETIME-Einheiten.</summary>
    public long? GeaendertAm { get; init; }

    /// <summary>Die Dateiattribute.</summary>
    public uint? Attribute { get; init; }
}

/// <summary>
///     Schreibt den Kopf eines 7z-Archivs und den eingebetteten Kopf
///     (<see cref="SevenZipKopfSchreiber.SchreibeKodiertenKopf" />).
/// </summary>
internal static class SevenZipKopfSchreiber
{
    /// <summary>
    ///     Schreibt den Kopf eines Archivs: kHeader, den Strom- und
    ///     Ordner-Abschnitt und das Dateiverzeichnis.
    /// </summary>
    /// <param name="ordner">Die Ordner der Packströme.</param>
    /// <param name="dateien">Die Einträge.</param>
    /// <returns>Der Kopf als Bytes.</returns>
    public static byte[] SchreibeKopf(IReadOnlyList<SevenZipSchreibOrdner> ordner, IReadOnlyList<SevenZipSchreibDatei> dateien)
    {
        SevenZipByteSchreiber s = new();
        // The streams section is written before the file list, because the reader checks the
        // entries against the streams it already has.
        s.Zahl(SevenZipKennungen.Kopf);
        // Without folders the streams section is omitted, and then no entry may have a data
        // stream.
        if (ordner.Count > 0) {
            s.Zahl(SevenZipKennungen.HauptStroeme);
            // The main header always gives 0 as the pack position.
            SchreibeStroemeInfo(s, ordner, 0);
        }
        if (dateien.Count > 0) {
            s.Zahl(SevenZipKennungen.Dateien);
            SchreibeDateien(s, dateien);
        }
        s.Zahl(SevenZipKennungen.Ende);
        return s.Bytes();
    }

    /// <summary>
    ///     Schreibt einen <b>eingebetteten</b> Archivkopf (kEncodedHeader): einen
    ///     Ordner mit seiner Packgröße und seiner Prüfsumme, ohne
    ///     Teilstrom-Abschnitt.
    /// </summary>
    /// <param name="ordner">Der eine Ordner des eingebetteten Kopfs.</param>
    /// <param name="packStelle">Der relative Versatz des Packstroms.</param>
    /// <returns>Der eingebettete Kopf als Bytes.</returns>
    public static byte[] SchreibeKodiertenKopf(SevenZipSchreibOrdner ordner, long packStelle)
    {
        SevenZipByteSchreiber s = new();
        s.Zahl(SevenZipKennungen.KodierterKopf);
        // With no substream section, the reader treats the folder as one substream whose checksum
        // is the one written in CodersUnpackCrCs.
        SchreibeStroemeInfo(s, new[] { ordner }, packStelle, true);
        return s.Bytes();
    }

    /// <summary>Der Strom- und Ordner-Abschnitt — PackInfo, UnpackInfo und bei Bedarf der Teilstrom-Abschnitt.</summary>
    private static void SchreibeStroemeInfo(SevenZipByteSchreiber s, IReadOnlyList<SevenZipSchreibOrdner> ordner, long packStelle, bool ohneTeilstroeme = false)
    {
        s.Zahl(SevenZipKennungen.PackInfo);
        s.Zahl((ulong)packStelle);
        // Each folder gets exactly one pack stream, and the pack sizes follow folder order. No
        // pack checksums are written.
        s.Zahl((ulong)ordner.Count);
        s.Zahl(SevenZipKennungen.Groesse);
        foreach (SevenZipSchreibOrdner o in ordner) {
            s.Zahl((ulong)o.PackGroesse);
        }
        s.Zahl(SevenZipKennungen.Ende);
        s.Zahl(SevenZipKennungen.EntpackInfo);
        s.Zahl(SevenZipKennungen.Ordner);
        s.Zahl((ulong)ordner.Count);
        // 0 marks the folder list as inline, and the reader rejects anything else.
        s.Byte(0);
        foreach (SevenZipSchreibOrdner o in ordner) {
            SchreibeOrdner(s, o);
        }
        s.Zahl(SevenZipKennungen.OrdnerAusgangsGroessen);
        foreach (SevenZipSchreibOrdner o in ordner) {
            // One size is written per coder output, which with these simple coders means one per
            // coder.
            foreach (long groesse in o.AusgangsGroessen) {
                s.Zahl((ulong)groesse);
            }
        }
        if (ohneTeilstroeme) {
            s.Zahl(SevenZipKennungen.Pruefsumme);
            // 1 marks every folder as defined, so a checksum follows for each folder with no bit
            // vector.
            s.Byte(1);
            foreach (SevenZipSchreibOrdner o in ordner) {
                s.Fest32(o.Pruefsumme);
            }
        }
        s.Zahl(SevenZipKennungen.Ende);
        // The main header leaves folder checksums out, so the reader expects a checksum for every
        // substream.
        if (!ohneTeilstroeme) {
            SchreibeTeilstroeme(s, ordner);
        }
        s.Zahl(SevenZipKennungen.Ende);
    }

    /// <summary>Schreibt den Teilstrom-Abschnitt: Anzahl, Größen und Prüfsummen der Teilströme.</summary>
    private static void SchreibeTeilstroeme(SevenZipByteSchreiber s, IReadOnlyList<SevenZipSchreibOrdner> ordner)
    {
        bool jederVorgabe = true;
        foreach (SevenZipSchreibOrdner o in ordner) {
            // When each folder has exactly one substream, counts and sizes are omitted. The reader
            // then uses the folder output size for it.
            if (o.TeilstromGroessen.Length != 1) {
                jederVorgabe = false;
                break;
            }
        }
        s.Zahl(SevenZipKennungen.TeilstromInfo);
        if (!jederVorgabe) {
            s.Zahl(SevenZipKennungen.TeilstromAnzahl);
            foreach (SevenZipSchreibOrdner o in ordner) {
                s.Zahl((ulong)o.TeilstromGroessen.Length);
            }
            s.Zahl(SevenZipKennungen.Groesse);
            foreach (SevenZipSchreibOrdner o in ordner) {
                // Each folder's last size is omitted because the reader derives it. The sizes must
                // add up to the folder's final output size for that derived value to match.
                for (int i = 0; i + 1 < o.TeilstromGroessen.Length; i++) {
                    s.Zahl((ulong)o.TeilstromGroessen[i]);
                }
            }
        }
        // Checksums go in folder order, one per substream, and need the same length as
        // TeilstromGroessen in each folder.
        List<uint> pruefsummen = [];
        foreach (SevenZipSchreibOrdner o in ordner) {
            pruefsummen.AddRange(o.TeilstromPruefsummen);
        }
        if (pruefsummen.Count > 0) {
            s.Zahl(SevenZipKennungen.Pruefsumme);
            s.Byte(1);
            foreach (uint feld in pruefsummen) {
                s.Fest32(feld);
            }
        }
        s.Zahl(SevenZipKennungen.Ende);
    }

    private static void SchreibeOrdner(SevenZipByteSchreiber s, SevenZipSchreibOrdner ordner)
    {
        s.Zahl((ulong)ordner.Kodierer.Count);
        foreach (SevenZipKodierer kodierer in ordner.Kodierer) {
            // Only the id length and the property flag are set. 0x10 is never written, so every
            // coder reads back with one input and one output. The id length must fit in four bits.
            byte stellen = (byte)(kodierer.Kennung.Length & 0x0F);
            if (kodierer.Eigenschaften.Length != 0) {
                stellen |= 0x20;
            }
            s.Byte(stellen);
            s.Bytes(kodierer.Kennung);
            if (kodierer.Eigenschaften.Length != 0) {
                s.Zahl((ulong)kodierer.Eigenschaften.Length);
                s.Bytes(kodierer.Eigenschaften);
            }
        }
        // The input of coder k+1 is bound to the output of coder k. Input 0 stays unbound, and the
        // reader assigns the single pack stream to it without a stored index.
        for (int k = 0; k + 1 < ordner.Kodierer.Count; k++) {
            s.Zahl((ulong)(k + 1));
            s.Zahl((ulong)k);
        }
    }

    private static void SchreibeDateien(SevenZipByteSchreiber s, IReadOnlyList<SevenZipSchreibDatei> dateien)
    {
        s.Zahl((ulong)dateien.Count);
        // There is one bit per entry, set when the entry has no data stream.
        bool[] leereStroeme = new bool[dateien.Count];
        int leere = 0;
        for (int d = 0; d < dateien.Count; d++) {
            leereStroeme[d] = !dateien[d].HatStrom;
            if (leereStroeme[d]) {
                leere++;
            }
        }
        if (leere > 0) {
            SchreibeMerkmal(s, SevenZipKennungen.LeererStrom, inhalt => inhalt.Bits(leereStroeme));
            List<bool> leereDateien = new(leere);
            bool nichtNurDirs = false;
            foreach (SevenZipSchreibDatei datei in dateien) {
                if (!datei.HatStrom) {
                    leereDateien.Add(datei.IstLeereDatei);
                    nichtNurDirs |= datei.IstLeereDatei;
                }
            }
            // EmptyFile is written only when some stream-less entry is an empty file. Without it
            // the reader marks no stream-less entry as an empty file.
            if (nichtNurDirs) {
                SchreibeMerkmal(s, SevenZipKennungen.LeereDatei, inhalt => inhalt.Bits(leereDateien));
            }
        }
        SchreibeMerkmal(s, SevenZipKennungen.Name, inhalt => {
            // After external flag 0, each name is written as UTF-16 little-endian followed by a
            // two-byte zero terminator.
            inhalt.Byte(0);
            foreach (SevenZipSchreibDatei datei in dateien) {
                inhalt.Bytes(Encoding.Unicode.GetBytes(datei.Name));
                inhalt.Byte(0);
                inhalt.Byte(0);
            }
        });
        int mitZeit = 0;
        foreach (SevenZipSchreibDatei datei in dateien) {
            if (datei.GeaendertAm is not null) {
                mitZeit++;
            }
        }
        // Only the last write time is written: the defined vector, external flag 0, then eight
        // bytes per entry that has a time.
        if (mitZeit > 0) {
            SchreibeMerkmal(s, SevenZipKennungen.GeaendertAm, inhalt => {
                SchreibeGesetzt(inhalt, dateien, d => d.GeaendertAm is not null);
                inhalt.Byte(0);
                foreach (SevenZipSchreibDatei datei in dateien) {
                    if (datei.GeaendertAm is long zeit) {
                        inhalt.Fest64((ulong)zeit);
                    }
                }
            });
        }
        int attribute = 0;
        foreach (SevenZipSchreibDatei datei in dateien) {
            if (datei.Attribute is not null) {
                attribute++;
            }
        }
        if (attribute > 0) {
            SchreibeMerkmal(s, SevenZipKennungen.Attribute, inhalt => {
                SchreibeGesetzt(inhalt, dateien, d => d.Attribute is not null);
                inhalt.Byte(0);
                foreach (SevenZipSchreibDatei datei in dateien) {
                    if (datei.Attribute is uint wert) {
                        inhalt.Fest32(wert);
                    }
                }
            });
        }
        s.Zahl(SevenZipKennungen.Ende);
    }

    /// <summary>
    ///     Schreibt eine Wahrheitszeile über alle Dateien.
    /// </summary>
    private static void SchreibeGesetzt(SevenZipByteSchreiber s, IReadOnlyList<SevenZipSchreibDatei> dateien, Func<SevenZipSchreibDatei, bool> hat)
    {
        bool[] bits = new bool[dateien.Count];
        for (int d = 0; d < dateien.Count; d++) {
            bits[d] = hat(dateien[d]);
        }
        s.BitsMitAlleGesetzt(bits);
    }

    /// <summary>Schreibt ein Datei-Merkmal mit seiner Länge vor dem Inhalt.</summary>
    private static void SchreibeMerkmal(SevenZipByteSchreiber s, int art, Action<SevenZipByteSchreiber> inhalt)
    {
        // The content is built first so its length can be written ahead of it. The reader uses
        // that length to find the next property.
        SevenZipByteSchreiber puffer = new();
        inhalt(puffer);
        byte[] angabe = puffer.Bytes();
        s.Zahl((ulong)art);
        s.Zahl((ulong)angabe.Length);
        s.Bytes(angabe);
    }
}
