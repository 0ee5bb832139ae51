using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Wellavik.PDFTools.Archives.Iso
{
    /// <summary>
    /// Liest das Universal Disk Format (ECMA-167 / UDF 2.01) in der reinen Lesart.
    /// Die DVD- und die Blu-ray-Scheibe legen ihre Videodateien in udf-Images ab,
    /// so dass dieser Leser neben der ISO-9660-Variante den zweiten Weg zu diesen
    /// Dateien bietet.
    /// 
    /// UDF hat gegenueber dem Record-ISO-9660-Layout drei Eigenheiten, die den
    /// Ablauf hier bestimmen: Inhalt ist anders als Metadaten nicht an feste
    /// Sektoren gebunden, ein Verweis zielt auf eine Sektornummer innerhalb einer
    /// von mehreren «Partitionszuordnungen», und eine Datei besteht nicht aus
    /// einem zusammenhaengenden Extent, sondern aus einem Baum von Deskriptoren,
    /// deren Adressen wiederum Partitionsnummer-plus-Sektor sind. Ein Verweis
    /// muss also zweimal aufgeloest werden: erst ueber die
    /// Partitionszuordnung des Verweises auf den konkreten Block der Partition,
    /// dann ueber die Zuordnung dieser Partition auf den Block im Abbild.
    /// 
    /// Was nicht unterstuetzt wird, erscheint als klare Ausnahme statt als
    /// stillschweigend falsche Datei: unbekannte Typ-2-Partitionszuordnungen,
    /// logische Blockgroessen ungleich der Sektorgroesse und Zuordnungsdeskriptoren
    /// unbekannter Art.
    /// </summary>
    public static partial class UdfReader
    {
        // Schutzgrenzen gegen Zeitfallen aus einem bewusst zusammengesetzten Image:
        // Tiefe des Verzeichnisbaums, Gesamtzahl der Eintraege, Spruenge zwischen
        // Allocation Extent Descriptors und die Groesse eines einzelnen Verzeichnisses.
        private const int MaxDepth = 256;
        private const int MaxEntries = 1_000_000;
        private const int MaxAdHops = 4096;
        private const int MaxDirectoryBytes = 256 * 1024 * 1024;

        /// <summary>Listet alle Eintraege des in <paramref name="daten"/> liegenden udf-Abbilds auf.</summary>
        public static IReadOnlyList<ArchiveEntry> List(ReadOnlyMemory<byte> daten)
            => Geschuetzt(() =>
            {
                var vol = new Volumen(daten);
                var liste = new List<ArchiveEntry>();
                var zaehler = 0;
                var besucht = new HashSet<(int, uint)>();
                Sammle(vol, vol.Wurzel, "", 0, liste, ref zaehler, besucht);
                return liste;
            });

        /// <summary>
        /// Liest eine einzelne Datei ihrem logischen Inhalt nach. Fehlt der Pfad
        /// oder zeigt er nicht auf eine Datei, liefert der Leser null.
        /// </summary>
        public static byte[]? Extract(ReadOnlyMemory<byte> daten, string name)
        {
            ArgumentNullException.ThrowIfNull(name);
            return Geschuetzt<byte[]?>(() =>
            {
                var vol = new Volumen(daten);
                var start = Iso9660Reader.NormalisierePfad(name);
                var komponenten = start.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // An empty path or one of only slashes returns null, so the root itself is never
                // returned.
                if (komponenten.Length == 0) return null;
                var eintrag = vol.LiesEintrag(vol.Wurzel);
                for (var index = 0; index < komponenten.Length; index++)
                {
                    // Only directories are descended; a file in the middle of the path gives null.
                    if (eintrag.Dateityp != 4) return null;
                    Verweis? naechst = null;
                    foreach (var vr in vol.LiesVerzeichnis(eintrag))
                        if (string.Equals(vr.Name, komponenten[index], StringComparison.Ordinal)) { naechst = vr.Ziel; break; }
                    if (naechst is not { } ziel) return null;
                    eintrag = vol.LiesEintrag(ziel);
                }
                // Only types 0 and 5 are returned as file content; directories and symlinks give
                // null.
                return eintrag.Dateityp is 0 or 5 ? vol.LiesDaten(eintrag, Array.MaxLength) : null;
            });
        }

        /// <summary>Liefert die angezeigten Kopfdaten des UDF-Vollabbilds.</summary>
        public static UdfVolumeInfo Describe(ReadOnlyMemory<byte> daten)
            => Geschuetzt(() =>
            {
                var vol = new Volumen(daten);
                return new UdfVolumeInfo(vol.Label, vol.Revision, vol.BlockSize,
                    vol.Zuordnungen.Select(z => z.Art).ToList());
            });

        /// <summary>
        /// Fuehrt die Arbeit am Abbild aus und meldet die typischen Folgefehler
        /// eines beschaedigten Abbilds an einer Stelle, damit die Arbeitsschritte
        /// unten sie nicht jeder einzeln absichern muessen.
        /// </summary>
        private static T Geschuetzt<T>(Func<T> arbeit)
        {
            // ArgumentNullException from a null name is thrown before this point and is not
            // wrapped.
            try { return arbeit(); }
            // Bereits erkannte Fehler des Abbilds werden unveraendert weitergereicht.
            catch (InvalidDataException) { throw; }
            catch (NotSupportedException) { throw; }
            // Folgefehler eines beschaedigten Abbilds werden als unlesbares Abbild
            // gemeldet statt als Absturz des Programms.
            catch (Exception ex) when (ex is ArgumentException or OverflowException
                or IndexOutOfRangeException or InvalidOperationException or KeyNotFoundException)
            { throw new InvalidDataException("Das UDF-Abbild ist unlesbar: " + ex.Message, ex); }
        }

        // ------------------------------------------------------------------
        // Eintraege
        // ------------------------------------------------------------------

        private static void Sammle(Volumen vol, Verweis ort, string praefix, int tiefe,
            List<ArchiveEntry> liste, ref int zaehler, HashSet<(int, uint)> besucht)
        {
            // The depth check runs before the visited set is updated.
            if (tiefe > MaxDepth) throw new InvalidDataException("UDF: der Verzeichnisbaum ist zu tief verschachtelt.");
            // Keyed by partition and block, so a directory reached a second time by any path is
            // rejected too.
            if (!besucht.Add((ort.Partition, ort.Block)))
                throw new InvalidDataException("UDF: ein Verzeichnis verweist im Kreis auf sich selbst.");
            var eintrag = vol.LiesEintrag(ort);
            if (eintrag.Dateityp != 4)
                throw new InvalidDataException("UDF: der Verweis auf ein Verzeichnis zeigt auf etwas anderes.");

            foreach (var vr in vol.LiesVerzeichnis(eintrag))
            {
                // Every entry counts, files as well as directories, across the whole tree.
                if (++zaehler > MaxEntries) throw new InvalidDataException("UDF: das Abbild traegt unplausibel viele Eintraege.");
                var kind = vol.LiesEintrag(vr.Ziel);
                var pfad = praefix + vr.Name;
                if (kind.Dateityp == 4)
                {
                    // A directory is listed with a trailing slash before its contents.
                    liste.Add(new ArchiveEntry(pfad + "/", 0, kind.Geaendert, true, -1, null, false, null, null, null, kind.Modus, null, null, kind.Uid, kind.Gid, null, false));
                    Sammle(vol, vr.Ziel, pfad + "/", tiefe + 1, liste, ref zaehler, besucht);
                }
                else if (kind.Dateityp == 12)
                {
                    // Dateityp 12 ist eine symbolische Verknuepfung.
                    var ziel = Verknuepfungsziel(vol.LiesDaten(kind, 64 * 1024));
                    liste.Add(new ArchiveEntry(pfad, 0, kind.Geaendert, false, -1, null, false, null, null, null, kind.Modus, null, null, kind.Uid, kind.Gid, ziel, true));
                }
                else liste.Add(new ArchiveEntry(pfad, kind.Laenge, kind.Geaendert, false, kind.Laenge, null, false, null, null, null, kind.Modus, null, null, kind.Uid, kind.Gid, null, false));
            }
        }

        /// <summary>
        /// Baut aus einer path-component-Liste einen Pfad: eine Wurzelkomponente
        /// setzt den bis dahin aufgebauten Anteil zurueck und beginnt mit „/“,
        /// Rueckstieg und aktuelles Verzeichnis werden zu „..“ und „.“.
        /// </summary>
        private static string Verknuepfungsziel(byte[] daten)
        {
            var sb = new StringBuilder();
            var pos = 0;
            var erste = true;

            void Trenner()
            {
                // No slash at the start or after a trailing slash, so "/" plus "a" gives "/a", not
                // "//a".
                if (!erste && !(sb.Length > 0 && sb[sb.Length - 1] == '/')) sb.Append('/');
            }

            // Each component has a 4-byte header: type, length and two more bytes, followed by
            // length bytes of name.
            while (pos + 4 <= daten.Length)
            {
                var art = daten[pos];
                var len = daten[pos + 1];
                if (pos + 4 + len > daten.Length)
                    throw new InvalidDataException("UDF: das Ziel einer Verknuepfung ist beschaedigt.");
                var raw = daten.AsSpan(pos + 4, len);
                pos += 4 + len;
                switch (art)
                {
                    case 1: // Wurzel: der Anteil bis hierhin faellt weg
                    case 2:
                        sb.Clear();
                        sb.Append('/');
                        erste = true;
                        // Continue skips setting erste to false, so the component after a root
                        // gets no extra slash.
                        continue;
                    case 3: Trenner(); sb.Append(".."); break;
                    case 4: Trenner(); sb.Append("."); break;
                    case 5: Trenner(); sb.Append(Dekodiere(raw)); break;
                    default: throw new InvalidDataException($"UDF: eine Pfadkomponente hat eine unbekannte Art {art}.");
                }
                erste = false;
            }
            return sb.ToString();
        }

        private static string DString(ReadOnlySpan<byte> feld)
        {
            // The last byte of a dstring is its used length; zero, or a value reaching the length
            // byte itself, gives an empty string.
            var nutz = feld[^1];
            return nutz > 0 && nutz < feld.Length ? Dekodiere(feld.Slice(0, nutz)) : "";
        }

        /// <summary>
        /// Reduziert einen von der Scheibe gelieferten Namen auf eine einzelne,
        /// sichere Pfadkomponente: ein leerer Name, „.” und „..” werden zu „_”,
        /// eingebettete „/” und Nullzeichen ebenso.
        /// </summary>
        private static string Bereinige(string name)
        {
            if (name.Length == 0 || name == "." || name == "..") return "_";
            return name.Replace('/', '_').Replace('\0', '_');
        }

        /// <summary>
        /// Liest aus einem long_ad Blocknummer und Partitionsnummer; Laenge und
        /// Implementierungsfeld bleiben unbeachtet.
        /// </summary>
        private static Verweis LeseLongAd(ReadOnlySpan<byte> b, int pos)
            => new(Le16(b, pos + 8), BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(pos + 4, 4)));

        /// <summary>
        /// Prueft Kennung, Versionsfeld und Pruefsumme eines Deskriptor-Kopfteils,
        /// weil die udf-Sektoren einer Scheibe oft mit wiederverwendetem Inhalt
        /// kreuz und quer liegen und die Kennung allein noch kein Deskriptor ist.
        /// </summary>
        internal static bool TagOk(ReadOnlySpan<byte> d, long start, int kennung)
        {
            // Out-of-range offsets return false instead of throwing, so callers can probe
            // candidate locations.
            if (start < 0 || start + 16 > d.Length) return false;
            var tag = d.Slice((int)start, 16);
            if (BinaryPrimitives.ReadUInt16LittleEndian(tag) != kennung) return false;
            // Only descriptor versions 2 and 3 are accepted.
            if (BinaryPrimitives.ReadUInt16LittleEndian(tag.Slice(2)) is not (2 or 3)) return false;
            byte summe = 0;
            // The checksum is the byte sum of the 16 tag bytes except byte 4, wrapping at 256.
            for (var i = 0; i < 16; i++) if (i != 4) summe += tag[i];
            return summe == tag[4];
        }

        /// <summary>
        /// Uebersetzt den Teil des udf-Rechtefelds, der den Besitzer, die Gruppe und
        /// die anderen betrifft, in die fuer Dateien geltende Linux-Schreibweise.
        /// Die Bits 0x40, 0x80 und 0x100 der ICB-Flags ergeben SetUser, SetGroup
        /// und StickyBit.
        /// </summary>
        private static System.IO.UnixFileMode Rechte(uint p, int icbFlags)
        {
            var m = System.IO.UnixFileMode.None;
            // Other uses bits 0 to 2, group 5 to 7, owner 10 to 12; the other bits are dropped.
            // 0x14A5 gives r-x for all three, 0555.
            void Setze(int bit, System.IO.UnixFileMode wert) { if (((int)p & (1 << bit)) != 0) m |= wert; }
            Setze(0, System.IO.UnixFileMode.OtherExecute); Setze(1, System.IO.UnixFileMode.OtherWrite); Setze(2, System.IO.UnixFileMode.OtherRead);
            Setze(5, System.IO.UnixFileMode.GroupExecute); Setze(6, System.IO.UnixFileMode.GroupWrite); Setze(7, System.IO.UnixFileMode.GroupRead);
            Setze(10, System.IO.UnixFileMode.UserExecute); Setze(11, System.IO.UnixFileMode.UserWrite); Setze(12, System.IO.UnixFileMode.UserRead);
            if ((icbFlags & 0x40) != 0) m |= System.IO.UnixFileMode.SetUser;
            if ((icbFlags & 0x80) != 0) m |= System.IO.UnixFileMode.SetGroup;
            if ((icbFlags & 0x100) != 0) m |= System.IO.UnixFileMode.StickyBit;
            return m;
        }

        /// <summary>
        /// Uebersetzt eine ECMA-167-Zeit. Zeitzonenwerte ausserhalb ±24 Stunden
        /// bedeuten «unbekannt» und werden als UTC behandelt; ungueltige Datumswerte
        /// ergeben den Vorgabewert.
        /// </summary>
        private static DateTimeOffset LiesZeit(ReadOnlySpan<byte> b)
        {
            // The time zone is a 12-bit two's complement value in minutes; 0xF88 is 3976 - 4096 =
            // -120, that is UTC-2.
            var tz = BinaryPrimitives.ReadUInt16LittleEndian(b) & 0xFFF;
            if ((tz & 0x800) != 0) tz -= 0x1000;
            var jahr = BinaryPrimitives.ReadInt16LittleEndian(b.Slice(2));
            var monat = b[4];
            var tag = b[5];
            var stunde = b[6];
            var minute = b[7];
            var sekunde = b[8];
            // The month is range-checked before DaysInMonth, which would throw on month 0 or 13.
            if (jahr < 1 || jahr > 9999 || monat is < 1 or > 12 || tag < 1 || tag > DateTime.DaysInMonth(jahr, monat)
                || stunde > 23 || minute > 59 || sekunde > 59)
                return default;
            // Values beyond ±1440 minutes, including the unspecified marker, become an offset of
            // zero.
            var versatz = tz is < -1440 or > 1440 ? TimeSpan.Zero : TimeSpan.FromMinutes(tz);
            // DateTimeOffset carries at most ±14 hours; larger offsets are given as the same instant in UTC.
            if (versatz.Duration() > TimeSpan.FromHours(14))
            {
                var utcTicks = new DateTime(jahr, monat, tag, stunde, minute, sekunde).Ticks - versatz.Ticks;
                return utcTicks < DateTime.MinValue.Ticks || utcTicks > DateTime.MaxValue.Ticks ? default : new DateTimeOffset(utcTicks, TimeSpan.Zero);
            }
            return new DateTimeOffset(jahr, monat, tag, stunde, minute, sekunde, versatz);
        }

        private static uint Le32(ReadOnlySpan<byte> b, long pos) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice((int)pos, 4));
        private static ushort Le16(ReadOnlySpan<byte> b, long pos) => BinaryPrimitives.ReadUInt16LittleEndian(b.Slice((int)pos, 2));

        /// <summary>Ein (Partition, Block)-Verweis. long_ad-Blockanfang ist immer innerhalb der genannten Partition.</summary>
        private readonly record struct Verweis(int Partition, uint Block);

        /// <summary>Ein File Identifier Descriptor in einem Verzeichnis nach Name und Ziel-ICB.</summary>
        private sealed record VerzeichnisEintrag(string Name, Verweis Ziel);

        /// <summary>Der Inhalt eines File Entry oder Extended File Entry.</summary>
        private sealed class Eintrag
        {
            public int Dateityp;
            public long Laenge;
            public DateTimeOffset Geaendert;
            public System.IO.UnixFileMode Modus;
            public int? Uid, Gid;
            /// <summary>
            /// The low three bits of the ICB flags: 0 short, 1 long, 2 extended, 3 embedded.
            /// </summary>
            public int AdArt;
            /// <summary>
            /// Used as the partition of every short_ad extent of this entry.
            /// </summary>
            public int Partition;
            public byte[] AdBereich = Array.Empty<byte>();
        }

        /// <summary>Ein aufgeloester Extent: seine Art, seine Laenge in Byte und sein Ort als Verweis in eine Partition.</summary>
        private sealed record Extent(int Art, long Laenge, Verweis Ort);

        /// <summary>Eine gelesene Partitionszuordnung mit Art, Lage und den Daten fuer Sparing, VAT und Metadaten.</summary>
        private sealed class Zuordnung
        {
            public string Art = "Physisch";
            public int PartitionsNummer;
            public long Start, Laenge;
            public int PaketLaenge;
            public Dictionary<uint, uint>? Sparing;
            public uint[]? Vat;
            // die zum Metadaten-Datensatz gehoerenden Extents, einmal aufgehoben fuer alle Verweise ins Volumen
            public List<(long Begin, long Laenge, Verweis Ort, int Art)>? Metadaten;
            // Blocknummern der Metadaten-Datei und ihres Spiegels
            public uint MetadatenDatei, MetadatenSpiegel;
        }

        /// <summary>Die geladenen Strukturen eines UDF-Abbilds.</summary>
        private sealed class Volumen
        {
            private readonly ReadOnlyMemory<byte> _daten;
            public int BlockSize { get; private set; }
            public int Revision { get; private set; }
            public Verweis Wurzel { get; private set; }
            public string Label { get; private set; } = "";
            public List<Zuordnung> Zuordnungen { get; } = new();
            private readonly Dictionary<int, (long Start, long Laenge)> _partitionen = new();

            public Volumen(ReadOnlyMemory<byte> daten)
            {
                _daten = daten;
                var anker = FindeAnker() ?? throw new InvalidDataException("UDF: kein Anchor Volume Descriptor Pointer gefunden.");
                var s = _daten.Span;
                // Der AVDP nennt die Haupt- und die Reserve-Deskriptorfolge; die
                // Reserve wird nur gelesen, wenn die Hauptfolge scheitert.
                var p1 = (laenge: Le32(s, anker + 16), ort: Le32(s, anker + 20));
                var p2 = (laenge: Le32(s, anker + 24), ort: Le32(s, anker + 28));
                // The reserve sequence is tried only when the main one returns false; an exception
                // thrown while evaluating the main sequence's LVD propagates without trying the
                // reserve.
                if (!LiesFolge(p1.ort, p1.laenge) && !LiesFolge(p2.ort, p2.laenge))
                    throw new InvalidDataException("UDF: weder die Haupt- noch die Reserve-Deskriptorfolge ist vollstaendig.");
            }

            private ReadOnlySpan<byte> Span => _daten.Span;

            // Anker: in Sektor 256, im letzten oder im 256. Sektor vor dem letzten,
            // je Sektorgroesse geprueft.
            private long? FindeAnker()
            {
                // 2048 is tried first; the first size with a matching anchor fixes BlockSize for
                // all later offsets.
                foreach (var groesse in new[] { 2048, 512, 1024, 4096 })
                {
                    var gesamt = _daten.Length / groesse;
                    foreach (var block in new long[] { 256, gesamt - 1, gesamt - 257 })
                    {
                        // Skips the negative candidates of small images and any candidate below
                        // sector 256.
                        if (block < 256) continue;
                        var start = block * groesse;
                        if (start + 512 > _daten.Length) continue;
                        // The tag location at offset 12 must match the block number, so a
                        // valid-looking tag copied to another sector is not accepted as the
                        // anchor.
                        if (TagOk(Span, start, 2) && Le32(Span, start + 12) == block)
                        {
                            BlockSize = groesse;
                            return start;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Laedt die Deskriptorfolge ab <paramref name="ort"/> bis zum
            /// Terminating Descriptor. Verweise auf eine Fortsetzung an anderer
            /// Stelle werden bis zu 64-mal verfolgt.
            /// </summary>
            private bool LiesFolge(uint ort, uint laenge)
            {
                // Reset so that a failed main sequence leaves no partitions or LVD behind for the
                // reserve attempt.
                _partitionen.Clear();
                _lvd = null;
                // The AVDP gives the extent length in bytes; 32768 bytes at 2048 per block is 16
                // descriptors to read.
                long block = ort, uebrig = laenge / (uint)BlockSize;
                var fluegel = 0;
                var besterIdent = -1L;
                while (uebrig-- > 0)
                {
                    var pos = block * BlockSize;
                    if (pos + BlockSize > _daten.Length) return false;
                    var tag = Le16(Span, pos);
                    if (!TagOk(Span, pos, tag)) return false;
                    if (tag == 8) break; // Terminating Descriptor
                    if (tag == 3) // Volume Descriptor Pointer: die Folge setzt an anderer Stelle fort
                    {
                        if (++fluegel > 64) return false;
                        // The Volume Descriptor Pointer names the continuing extent with its
                        // length at offset 20 and its block at offset 24; the remaining count
                        // restarts from that length.
                        var neuLaenge = Le32(Span, pos + 24);
                        uebrig = Le32(Span, pos + 20) / (uint)BlockSize;
                        block = neuLaenge;
                        continue;
                    }
                    if (tag == 5)
                    {
                        var nummer = Le16(Span, pos + 22);
                        // The partition number is at offset 22, its start block at 188 and its
                        // length in blocks at 192.
                        _partitionen[nummer] = (Le32(Span, pos + 188), Le32(Span, pos + 192));
                    }
                    // Von mehreren Logical Volume Descriptors gilt der mit der
                    // hoechsten Folgenummer.
                    else if (tag == 6)
                    {
                        var jounal = Le32(Span, pos + 16);
                        // With >=, a later descriptor with the same number replaces an earlier
                        // one.
                        if (jounal >= besterIdent) { besterIdent = jounal; _lvd = Span.Slice((int)pos, BlockSize).ToArray(); }
                    }
                    block++;
                }
                if (_lvd == null || _partitionen.Count == 0) return false;
                WerteLogischenDatentraegerAus(_lvd);
                return true;
            }

            private byte[]? _lvd;

            private void WerteLogischenDatentraegerAus(byte[] lvd)
            {
                var blockGroesse = (int)Le32(lvd, 212);
                if (blockGroesse != BlockSize)
                    throw new NotSupportedException($"UDF: eine logische Blockgroesse ({blockGroesse}) ungleich der Sektorgroesse ({BlockSize}) wird nicht gelesen.");
                // The 128-byte dstring at offset 84 holds the volume name.
                Label = DString(lvd.AsSpan(84, 128));
                // Der Domain Identifier bestimmt die anzuzeigende Revision.
                if (lvd.AsSpan(217, 23).StartsWith("*OSTA UDF Compliant"u8))
                    Revision = Le16(lvd, 240);
                var mapTabLaenge = (int)Le32(lvd, 264);
                var mapAnzahl = (int)Le32(lvd, 268);
                // The cast from uint can go negative for huge values, hence the check; maps start
                // at byte 440 and must end inside the LVD.
                if (mapTabLaenge < 0 || 440 + mapTabLaenge > lvd.Length || mapAnzahl is < 1 or > 64)
                    throw new InvalidDataException("UDF: die Partitionszuordnungen im Logical Volume Descriptor sind unplausibel.");
                var pos = 440;
                for (var i = 0; i < mapAnzahl; i++)
                {
                    if (pos + 2 > 440 + mapTabLaenge) throw new InvalidDataException("UDF: eine Partitionszuordnung ist abgeschnitten.");
                    var typ = lvd[pos];
                    var laenge = lvd[pos + 1];
                    // Six bytes is the smallest type 1 map; type 2 maps need 64 bytes to reach
                    // every field read.
                    if (laenge < 6 || pos + laenge > 440 + mapTabLaenge)
                        throw new InvalidDataException("UDF: eine Partitionszuordnung ist beschaedigt.");
                    var karte = lvd.AsSpan(pos, laenge);
                    // A map's position in Zuordnungen is its partition reference number, so every
                    // Verweis.Partition indexes this list; maps must be added in table order and
                    // none may be skipped.
                    if (typ == 1)
                        Zuordnungen.Add(Physisch(Le16(karte, 4)));
                    else if (typ == 2 && laenge >= 64)
                        Zuordnungen.Add(Typ2(karte));
                    else
                        throw new InvalidDataException($"UDF: unbekannte Partitionszuordnung vom Typ {typ}.");
                    pos += laenge;
                }
                // Eine virtuelle Partition haengt an einer physischen; deren VAT wird
                // hier einmalig aufgehoben, statt je Verweis erneut gesucht zu werden.
                foreach (var z in Zuordnungen) if (z.Art == "Virtuell (VAT)") LadeVat(z);
                // Fuer Metadatenpartitionen wird die Extent-Liste der Metadaten-Datei
                // aufgehoben, ueber die ihre Bloecke aufgeloest werden.
                foreach (var z in Zuordnungen) if (z.Art == "Metadaten") LadeMetadaten(z);

                // Der long_ad im Logical Volume Contents Use zeigt auf den File Set
                // Descriptor, dieser auf das Wurzelverzeichnis.
                var ort = LeseLongAd(lvd, 248);
                var start = Aufloesen(ort, 0);
                if (!TagOk(Span, start, 256))
                    throw new InvalidDataException("UDF: kein File Set Descriptor an der erwarteten Stelle.");
                // The root ICB is the long_ad at offset 400 of the File Set Descriptor.
                Wurzel = LeseLongAd(Span.Slice((int)start, 416).ToArray(), 400);
            }

            private Zuordnung Physisch(int nummer)
            {
                if (!_partitionen.TryGetValue(nummer, out var p))
                    throw new InvalidDataException($"UDF: eine Partitionszuordnung nennt die unbekannte Partition {nummer}.");
                return new Zuordnung { PartitionsNummer = nummer, Start = p.Start, Laenge = p.Laenge };
            }

            private Zuordnung Typ2(ReadOnlySpan<byte> karte)
            {
                var id = karte.Slice(5, 23);
                var z = Physisch(Le16(karte, 38));
                if (id.StartsWith("*UDF Sparable Partition"u8))
                {
                    z.Art = "Sparable";
                    z.PaketLaenge = Le16(karte, 40);
                    var tabAnzahl = karte[42];
                    var tabLaenge = Le32(karte, 44);
                    // PaketLaenge must be a power of two for the mask in Aufloesen to work, e.g.
                    // 32 & 31 == 0, while 48 & 47 != 0 is rejected.
                    if (z.PaketLaenge is < 1 or > 65536 || (z.PaketLaenge & (z.PaketLaenge - 1)) != 0 || tabAnzahl is < 1 or > 4 || karte.Length < 48 + tabAnzahl * 4)
                        throw new InvalidDataException("UDF: die Sparable-Partitionszuordnung ist unplausibel.");
                    // The first readable table wins; the others are not read.
                    for (var i = 0; i < tabAnzahl && z.Sparing == null; i++) z.Sparing = LiesSparingTabelle(Le32(karte, 48 + i * 4), tabLaenge);
                    if (z.Sparing == null)
                        throw new InvalidDataException("UDF: keine der Sparing-Tabellen ist lesbar.");
                }
                else if (id.StartsWith("*UDF Virtual Partition"u8)) z.Art = "Virtuell (VAT)";
                else if (id.StartsWith("*UDF Metadata Partition"u8))
                {
                    z.Art = "Metadaten";
                    // Blocknummern der Metadaten-Datei und ihres Spiegels.
                    z.MetadatenDatei = Le32(karte, 40);
                    z.MetadatenSpiegel = Le32(karte, 44);
                }
                else throw new NotSupportedException("UDF: unbekannte Partitionszuordnung „" + Encoding.ASCII.GetString(id).TrimEnd('\0') + "“.");
                return z;
            }

            private Dictionary<uint, uint>? LiesSparingTabelle(uint sektor, uint groesse)
            {
                var pos = (long)sektor * BlockSize;
                if (pos + 56 > _daten.Length || !Span.Slice((int)pos + 17, 18).SequenceEqual("*UDF Sparing Table"u8))
                    return null;
                var lenEintraege = Le16(Span, pos + 48);
                // The entry count must fit the declared table size; a size of 2048 allows at most
                // (2048 - 56) / 8 = 249 entries.
                if (56L + lenEintraege * 8 > Math.Max(groesse, 56) || pos + 56 + lenEintraege * 8 > _daten.Length)
                    return null;
                var sparing = new Dictionary<uint, uint>();
                for (var i = 0; i < lenEintraege; i++)
                {
                    var first = Le32(Span, pos + 56 + i * 8);
                    // Original locations of 0xFFFFFFF0 and above are not stored as mappings, so
                    // they never remap a packet.
                    if (first < 0xFFFFFFF0u) sparing[first] = Le32(Span, pos + 60 + i * 8);
                }
                return sparing;
            }

            /// <summary>
            /// Sucht vom letzten nicht leeren Sektor an hoechstens 64 Sektoren
            /// rueckwaerts nach dem File Entry der Virtual Allocation Table.
            /// </summary>
            private void LadeVat(Zuordnung z)
            {
                // A virtual map relies on a physical map with the same partition number.
                var phys = Zuordnungen.FirstOrDefault(p => p.Art == "Physisch" && p.PartitionsNummer == z.PartitionsNummer)
                    ?? throw new InvalidDataException("UDF: zur virtuellen Partition fehlt die physische.");
                var physIndex = Zuordnungen.IndexOf(phys);
                var sektoren = _daten.Length / BlockSize;
                var kandidat = sektoren - 1;
                while (kandidat > 256 && Span.Slice(kandidat * BlockSize, BlockSize).IndexOfAnyExcept((byte)0) < 0) kandidat--;
                // At most 64 sectors are searched, and never sector 256 or below.
                for (var s = kandidat; s > Math.Max(256, kandidat - 64); s--)
                {
                    var pos = (long)s * BlockSize;
                    var tag = Le16(Span, pos);
                    if (tag is not (261 or 266) || !TagOk(Span, pos, tag)) continue;
                    var e = LiesEintragAn(pos, physIndex);
                    var daten = LiesDaten(e, 64 * 1024 * 1024);
                    // File type 248 is the newer VAT form: the first two bytes give the header
                    // length, and the 4-byte entries follow the header.
                    if (e.Dateityp == 248 && daten.Length >= 152)
                    {
                        var laenge = Le16(daten, 0);
                        if (laenge < 152 || laenge > daten.Length) throw new InvalidDataException("UDF: der Kopf der Virtual Allocation Table ist unplausibel.");
                        z.Vat = LiesVatEintraege(daten.AsSpan(laenge));
                        return;
                    }
                    // In der aelteren Form ist die VAT eine gewoehnliche Datei, an
                    // deren Ende eine Kennung steht; die Eintraege liegen davor.
                    if (e.Dateityp == 0 && daten.Length >= 36
                        && daten.AsSpan(daten.Length - 35, 22).SequenceEqual("*UDF Virtual Alloc Tbl"u8))
                    {
                        z.Vat = LiesVatEintraege(daten.AsSpan(0, daten.Length - 36));
                        return;
                    }
                }
                throw new InvalidDataException("UDF: die Virtual Allocation Table am Ende des Abbilds fehlt.");
            }

            /// <summary>
            /// Trailing bytes short of a full entry are ignored.
            /// </summary>
            private static uint[] LiesVatEintraege(ReadOnlySpan<byte> bytes)
            {
                // Je Eintrag 4 Byte.
                var eintraege = new uint[bytes.Length / 4];
                for (var i = 0; i < eintraege.Length; i++) eintraege[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(i * 4, 4));
                return eintraege;
            }

            /// <summary>
            /// Sammelt die Extents der Metadaten-Datei, gelesen ueber die zugehoerige
            /// physische Partition; ist die Datei unlesbar, die ihres Spiegels.
            /// </summary>
            private void LadeMetadaten(Zuordnung z)
            {
                var phys = Zuordnungen.FirstOrDefault(p => p.Art == "Physisch" && p.PartitionsNummer == z.PartitionsNummer)
                    ?? throw new InvalidDataException("UDF: zur Metadaten-Partition fehlt die physische.");
                var physIndex = Zuordnungen.IndexOf(phys);
                // Die Spiegeldatei ist die Ersatzquelle, wenn etwa die Hauptdatei
                // einen defekten Block enthaelt; ihr Inhalt ist inhaltlich identisch
                // gehalten und nur an anderer Stelle aufgezeichnet.
                InvalidDataException? zuletzt = null;
                foreach (var nummer in new[] { z.MetadatenDatei, z.MetadatenSpiegel })
                {
                    try
                    {
                        // The metadata file's own ICB is addressed through the physical partition,
                        // since the metadata partition cannot be resolved before its extent list
                        // exists.
                        var ort = new Verweis(physIndex, nummer);
                        var e = LiesEintrag(ort);
                        // 250 is the metadata file and 251 its mirror; any other type falls
                        // through to the mirror.
                        if (e.Dateityp is not (250 or 251))
                            throw new InvalidDataException("UDF: die Metadaten-Datei hat die falsche Dateiart " + e.Dateityp + ".");
                        var bloecke = new List<(long Begin, long Laenge, Verweis Ort, int Art)>();
                        long begin = 0;
                        foreach (var ext in Extents(e))
                        {
                            // Begin is the extent's byte offset in the metadata file; extents of
                            // 4096 and 8192 bytes start at 0 and 4096.
                            bloecke.Add((begin, ext.Laenge, ext.Ort, ext.Art));
                            begin += ext.Laenge;
                        }
                        z.Metadaten = bloecke;
                    }
                    catch (InvalidDataException ex)
                    {
                        zuletzt = ex;
                        continue;
                    }
                    // After a successful main file the mirror is not read.
                    return;
                }
                throw new InvalidDataException("UDF: weder die Metadaten-Datei noch ihr Spiegel ist lesbar.", zuletzt);
            }

            // ------------------------------------------------------------------
            // Aufloesung und Inhalte
            // ------------------------------------------------------------------

            /// <summary>
            /// Bildet einen logischen Sektor ueber die Partitionszuordnung seiner
            /// Partitionsnummer auf einen Byte-Offset im Abbild ab: ueber die VAT
            /// einer virtuellen Partition, die Extents der Metadaten-Datei, die
            /// Sparing-Tabelle oder den einfachen Partitionsbeginn. Ein Kreis in
            /// diesen Zuordnungen wird nach vier Stufen abgebrochen.
            /// </summary>
            public long Aufloesen(Verweis ort, int tiefe)
            {
                // Each VAT or metadata step adds one level; more than four means the maps lead
                // back into each other.
                if (tiefe > 4) throw new InvalidDataException("UDF: die Partitionszuordnungen verweisen im Kreis.");
                // The unsigned cast makes a negative reference fail the same check.
                if ((uint)ort.Partition >= (uint)Zuordnungen.Count)
                    throw new InvalidDataException($"UDF: ein Verweis nennt die unbekannte Partitionszuordnung {ort.Partition}.");
                var z = Zuordnungen[ort.Partition];
                long block;
                switch (z.Art)
                {
                    case "Virtuell (VAT)":
                    {
                        var vat = z.Vat!;
                        // An entry of 0xFFFFFFFF marks a virtual block with no recorded location.
                        if (ort.Block >= vat.Length || vat[ort.Block] == uint.MaxValue)
                            throw new InvalidDataException("UDF: ein virtueller Block ist in der VAT nicht belegt.");
                        var phys = Zuordnungen.FindIndex(p => p.Art == "Physisch" && p.PartitionsNummer == z.PartitionsNummer);
                        // The VAT value is a block in the physical partition with the same
                        // partition number.
                        return Aufloesen(new Verweis(phys, vat[ort.Block]), tiefe + 1);
                    }
                    case "Metadaten":
                        // Die Block-Tabelle der zur Metadaten-Datei gehoerenden
                        // Extents ist massgeblich; die fortlaufende Blocknummer
                        // versagt, sobald die Metadaten-Datei mehr als einen Extent
                        // hat oder ihr Spiegel nachgeordnet aufgezeichnet ist.
                        var meta = z.Metadaten!;
                        // Metadata blocks are found by byte offset within the metadata file; block
                        // 10 at 2048 bytes is offset 20480, which in an extent starting at 16384
                        // is datenOrt.Block + 2.
                        var position = ort.Block * (long)BlockSize;
                        foreach (var (begin, laenge, datenOrt, art) in meta)
                        {
                            if (position < begin || position >= begin + laenge) continue;
                            if (art != 0) throw new InvalidDataException("UDF: ein Metadaten-Block liegt in einem nicht aufgezeichneten Extent.");
                            var block_ = datenOrt.Block + (uint)((position - begin) / BlockSize);
                            return Aufloesen(new Verweis(datenOrt.Partition, block_), tiefe + 1);
                        }
                        throw new InvalidDataException("UDF: ein Metadaten-Block liegt ausserhalb der Metadaten-Datei.");
                    case "Sparable":
                    {
                        // Masks the block down to the start of its packet; with PaketLaenge 32,
                        // block 70 gives 64, and if 64 is spared to 5000 the result is 5000 + 6 =
                        // 5006. Spared locations are used directly, not added to the partition
                        // start.
                        var antwurf = ort.Block & ~((uint)z.PaketLaenge - 1);
                        if (z.Sparing!.TryGetValue(antwurf, out var sparingBlock))
                        {
                            block = (long)sparingBlock + (ort.Block - antwurf);
                            break;
                        }
                        block = z.Start + ort.Block;
                        break;
                    }
                    default:
                        // Plain physical references are checked against the partition length; the
                        // final check below only guards the image bounds.
                        if (ort.Block >= z.Laenge) throw new InvalidDataException("UDF: ein Verweis zeigt hinter das Ende seiner Partition.");
                        block = z.Start + ort.Block;
                        break;
                }
                var pos = block * (long)BlockSize;
                // The check covers the whole block, so the caller can read BlockSize bytes from
                // pos.
                if (pos < 0 || pos + BlockSize > _daten.Length) throw new InvalidDataException("UDF: ein Verweis zeigt hinter das Ende des Abbilds.");
                return pos;
            }

            /// <summary>
            /// The reference's partition is kept for short_ad extents, which carry no partition of
            /// their own.
            /// </summary>
            public Eintrag LiesEintrag(Verweis ort) => LiesEintragAn(Aufloesen(ort, 0), ort.Partition);

            private Eintrag LiesEintragAn(long start, int partition)
            {
                var d = Span;
                var tag = Le16(d, start);
                if (tag is not (261 or 266) || !TagOk(d, start, tag))
                    throw new InvalidDataException("UDF: an einer erwarteten Stelle steht kein File Entry.");
                var erweitert = tag == 266;
                var kopf = erweitert ? 216 : 176;
                // The first length field is skipped after the header and the second gives the size
                // of the allocation descriptor area; each is capped at BlockSize first, so the
                // long sum below cannot wrap.
                var alloc = Le32(d, start + (erweitert ? 208 : 168));
                var eaLaenge = Le32(d, start + (erweitert ? 212 : 172));
                if (alloc > BlockSize || eaLaenge > BlockSize || kopf + alloc + (long)eaLaenge > BlockSize)
                    throw new InvalidDataException("UDF: die Laengenangaben eines File Entry sind unplausibel.");
                var strategie = Le16(d, start + 34);
                // The information length sits at the same offset in both descriptor forms.
                var informationLaenge = BinaryPrimitives.ReadInt64LittleEndian(d.Slice((int)start + 56, 8));
                if (informationLaenge < 0) throw new InvalidDataException("UDF: eine negative Dateilaenge.");
                var rechte = Le32(d, start + 44);
                // Im erweiterten Deskriptor steht vor den Zeitstempeln noch die
                // Objektgroesse, daher die spaetere Aenderungszeit.
                return new Eintrag
                {
                    Dateityp = d[(int)start + 27],
                    Laenge = informationLaenge,
                    Geaendert = LiesZeit(d.Slice((int)start + (erweitert ? 92 : 84), 12)),
                    Modus = Rechte(rechte, strategie),
                    Uid = Kennung(Le32(d, start + 36)),
                    Gid = Kennung(Le32(d, start + 40)),
                    AdArt = strategie & 0x7,
                    Partition = partition,
                    AdBereich = d.Slice((int)(start + kopf + alloc), (int)eaLaenge).ToArray(),
                };
            }

            /// <summary>
            /// Der Wert 4294967295 heisst «nicht angegeben». Jeder andere Wert wird
            /// durchgereicht, denn diese Archivschichten sollen vorliegende Metadaten
            /// unverbogen weiterleiten.
            /// </summary>
            private static int? Kennung(uint wert) => wert == uint.MaxValue ? null : (int)wert;

            /// <summary>Laeuft die Allocation Descriptors einer Datei ab und liefert alle Extents in Datei-Reihenfolge.</summary>
            private IEnumerable<Extent> Extents(Eintrag e)
            {
                var bereich = e.AdBereich;
                var hops = 0;
                while (true)
                {
                    Verweis? weiter = null;
                    // Short, long and extended descriptors are 8, 16 and 20 bytes; type 3 is
                    // embedded data and has no descriptors.
                    int groesse = e.AdArt switch { 0 => 8, 1 => 16, 2 => 20, _ => throw new InvalidDataException($"UDF: unbekannte Art von Zuordnungsdeskriptoren {e.AdArt}.") };
                    for (var pos = 0; pos + groesse <= bereich.Length; pos += groesse)
                    {
                        var laenge = Le32(bereich, pos);
                        // The top two bits are the extent type and the low 30 bits the byte
                        // length; 0xC0000800 is type 3 (continuation) with 2048 bytes.
                        var art = (int)(laenge >> 30);
                        var stueck = laenge & 0x3FFFFFFFu;
                        var ziel = e.AdArt switch
                        {
                            0 => new Verweis(e.Partition, Le32(bereich, pos + 4)),
                            1 => new Verweis(Le16(bereich, pos + 8), Le32(bereich, pos + 4)),
                            _ => new Verweis(Le16(bereich, pos + 16), Le32(bereich, pos + 12)),
                        };
                        // A zero length ends the list even if the area has room for more
                        // descriptors.
                        if (stueck == 0) break; // Ende der Zuordnungsdeskriptoren
                        // Type 3 points to the next Allocation Extent Descriptor instead of data,
                        // so the rest of this area is not read.
                        if (art == 3) { weiter = ziel; break; }
                        yield return new Extent(art, stueck, ziel);
                    }
                    if (weiter is not { } naechst) yield break;
                    // Counts continuation jumps per file, so a chain of descriptors pointing at
                    // each other ends with an error.
                    if (++hops > MaxAdHops) throw new InvalidDataException("UDF: zu viele verkettete Zuordnungsdeskriptoren.");
                    var pos2 = Aufloesen(naechst, 0);
                    if (!TagOk(Span, pos2, 258))
                        throw new InvalidDataException("UDF: an einer erwarteten Stelle steht kein Allocation Extent Descriptor.");
                    var eaLaenge = Le32(Span, pos2 + 20);
                    if (eaLaenge > BlockSize - 24) throw new InvalidDataException("UDF: ein Allocation Extent Descriptor ist unplausibel lang.");
                    // Copied so the next area is independent of the previous one.
                    bereich = Span.Slice((int)pos2 + 24, (int)eaLaenge).ToArray();
                }
            }

            /// <summary>
            /// Liest den logischen Inhalt eines Eintrags, begrenzt auf
            /// <paramref name="hoechstens"/> Byte. Bei eingebetteten Daten (Art 3)
            /// ist der Zuordnungsbereich selbst der Inhalt; nicht aufgezeichnete
            /// Extents bleiben Nullen.
            /// </summary>
            public byte[] LiesDaten(Eintrag e, long hoechstens)
            {
                // Both the caller's limit and Array.MaxLength bound the allocation below.
                if (e.Laenge > hoechstens || e.Laenge > Array.MaxLength)
                    throw new InvalidDataException("UDF: ein Eintrag ist unplausibel gross (" + e.Laenge + " Bytes).");
                if (e.AdArt == 3)
                {
                    // Embedded content must fit in the descriptor area; bytes after the length are
                    // dropped.
                    if (e.Laenge > e.AdBereich.Length) throw new InvalidDataException("UDF: eingebettete Daten sind kuerzer als die angegebene Laenge.");
                    return e.AdBereich.AsSpan(0, (int)e.Laenge).ToArray();
                }
                long unaufgezeichnet = 0;
                // Sparse content may exceed the image size, but never more than the larger of 64
                // MiB and the image length.
                var grenze = Math.Max(64L * 1024 * 1024, _daten.Length);
                var inhalt = new byte[e.Laenge];
                long schreibort = 0;
                foreach (var ext in Extents(e))
                {
                    // Extents beyond the declared length are ignored and the last one is cut to
                    // fit.
                    if (schreibort >= e.Laenge) break;
                    var noch = Math.Min(ext.Laenge, e.Laenge - schreibort);
                    if (ext.Art != 0)
                    {
                        // Luecken und zugewiesene, noch nicht beschriebene Extents
                        // bleiben Nullen.
                        unaufgezeichnet += noch;
                        if (unaufgezeichnet > grenze) throw new InvalidDataException("UDF: eine Datei besteht unplausibel weit aus Luecken.");
                        schreibort += noch;
                        continue;
                    }
                    // Inhalt Block fuer Block ueber die Partitionszuordnung des
                    // Extents, denn bei Sparing-, virtuellen und Metadaten-Partitionen
                    // liegen die Bloecke verstreut.
                    var rest = noch;
                    long inDatei = 0;
                    while (rest > 0)
                    {
                        // Each block is resolved on its own, because consecutive partition blocks
                        // need not be consecutive in the image.
                        var blockInPartition = ext.Ort.Block + (uint)(inDatei / BlockSize);
                        var pos = Aufloesen(new Verweis(ext.Ort.Partition, blockInPartition), 0);
                        // The last block of an extent may be partial.
                        var stueck = (int)Math.Min(BlockSize, rest);
                        Span.Slice((int)pos, stueck).CopyTo(inhalt.AsSpan((int)(schreibort + inDatei)));
                        inDatei += stueck;
                        rest -= stueck;
                    }
                    schreibort += noch;
                }
                // Decken die Extents die Laenge nicht ab, gilt das Abbild als
                // beschaedigt, statt den Rest still mit Nullen zu fuellen.
                if (schreibort < e.Laenge)
                    throw new InvalidDataException("UDF: die Extents einer Datei sind kuerzer als ihre Laenge.");
                return inhalt;
            }

            public IEnumerable<VerzeichnisEintrag> LiesVerzeichnis(Eintrag ordner)
            {
                var daten = LiesDaten(ordner, MaxDirectoryBytes);
                var pos = 0;
                // 38 bytes is the fixed part of a File Identifier Descriptor; a shorter tail ends
                // the directory.
                while (pos + 38 <= daten.Length)
                {
                    if (!TagOk(daten, pos, 257)) throw new InvalidDataException("UDF: ein File Identifier Descriptor ist beschaedigt.");
                    var merkmal = daten[pos + 18];
                    var nameLaenge = daten[pos + 19];
                    var ziel = LeseLongAd(daten, pos + 20);
                    var ibLaenge = Le16(daten, pos + 36);
                    var fidLaenge = 38 + ibLaenge + nameLaenge;
                    if (pos + fidLaenge > daten.Length) throw new InvalidDataException("UDF: ein File Identifier Descriptor reicht ueber das Verzeichnisende.");
                    var name = daten.AsSpan(pos + 38 + ibLaenge, nameLaenge);
                    // Descriptors are padded to four bytes; 38 + 0 + 9 = 47 bytes advances by 48.
                    pos += (fidLaenge + 3) & ~3; // auf vier Byte ausrichten
                    // Geloeschte (0x04) und der Eintrag des Elternverzeichnisses (0x08) bleiben unbeachtet.
                    if ((merkmal & 0x0C) == 0 && nameLaenge != 0)
                        yield return new VerzeichnisEintrag(Bereinige(Dekodiere(name)), ziel);
                }
            }
        }
    }
}
