/*
 * Keeps one B-tree of a PST file, either the block tree or the node tree, as pages in memory that
 * are read from the stream only when a lookup, change or walk first reaches them. Lookups, inserts
 * and removals descend by binary search over each page's sorted keys. Inserts split overfull pages
 * upward, up to a split of the root itself. Each change flags the pages on its path, and Schreibe
 * writes only flagged pages, children before parents, each to a newly allocated place with a new
 * Bid. Old places go back to PstPlatz when a page is rewritten or dropped.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Office.Mail.Pst
{
    /// <summary>
    /// Ein B-Baum der PST-Datei, Knoten- oder Blockbaum. Seiten werden erst bei Bedarf gelesen, und
    /// nur geänderte Seiten werden neu geschrieben.
    /// </summary>
    internal sealed class PstBaum
    {
        /// <summary>Grösse eines inneren bzw. BBT-Blatt-Eintrags.</summary>
        private const int ZwischenGroesse = 24;

        private readonly PstGeometrie _g;
        private readonly Stream _datei;
        private readonly PstPlatz _platz;
        /// <summary>
        /// Selects the block tree, with 24-byte leaf entries and type byte 0x80; otherwise 32-byte
        /// entries and 0x81.
        /// </summary>
        private readonly bool _bbt;
        /// <summary>
        /// Called once for every page that Schreibe writes, to give that page its Bid.
        /// </summary>
        private readonly Func<ulong> _naechsteSeite;
        /// <summary>
        /// Replaced when the root splits, or in Setze when an emptied inner root gives way to a
        /// leaf.
        /// </summary>
        private Seite _wurzel;

        public PstBaum(PstGeometrie g, Stream datei, PstPlatz platz,
            bool bbt, ulong wurzelOrt, Func<ulong> naechsteSeite)
        {
            _g = g;
            _datei = datei;
            _platz = platz;
            _bbt = bbt;
            _naechsteSeite = naechsteSeite;
            // Only the root is read eagerly; every page below it is loaded on first access through
            // KindSeite.
            _wurzel = Lies((long)wurzelOrt);
        }

        private int BlattGroesse => _bbt ? 24 : 32;

        /// <summary>
        /// Setze splits a leaf only once it holds more than this, so a leaf briefly holds one entry
        /// over the limit before Teile runs.
        /// </summary>
        private int BlattMax => _g.SeiteDaten / BlattGroesse;

        private int ZwischenMax => _g.SeiteDaten / ZwischenGroesse;

        /// <summary>
        /// Lies checks this type byte, and BaueSeite writes it.
        /// </summary>
        private byte Art => _bbt ? (byte)0x80 : (byte)0x81;

        public byte[] Hole(ulong schluessel)
        {
            Seite s = _wurzel;
            while (s.Ebene > 0)
            {
                int i = Kind(s, schluessel);
                // A key smaller than every separator on the page cannot be in the tree.
                if (i < 0) return null;
                s = KindSeite(s, i);
            }

            int j = s.Schluessel.BinarySearch(schluessel);
            // Returns the array held by the page itself, key bytes included, so changing it
            // changes the cached entry.
            return j < 0 ? null : s.Eintraege[j];
        }

        /// <summary>Setzt oder ersetzt den Eintrag zum Schlüssel; eine übervolle Wurzel wird geteilt.</summary>
        public void Setze(ulong schluessel, byte[] eintrag)
        {
            // Entries are stored and written as given, so their length must match the leaf entry
            // size.
            if (eintrag.Length != BlattGroesse)
                throw new ArgumentException(
                    $"Ein Eintrag hat {BlattGroesse} Bytes.", nameof(eintrag));
            // An inner root emptied by Entferne is replaced by a new empty leaf.
            if (_wurzel.Ebene > 0 && _wurzel.Schluessel.Count == 0)
            {
                // The emptied root's place is freed only if it was ever written; a page never
                // written has Ort -1.
                if (_wurzel.Ort >= 0) _platz.Gib(_wurzel.Ort, _g.Seite);
                _wurzel = new Seite(0, -1);
            }
            // A non-null result is the new right half of a split root.
            Seite über = Setze(_wurzel, schluessel, eintrag);
            if (über != null)
            {
                // Ort -1 flags the new root, so Schreibe will write it.
                var neu = new Seite((byte)(_wurzel.Ebene + 1), -1);
                neu.Schluessel.Add(_wurzel.Schluessel[0]);
                // Both children are in memory, so Schreibe fills these empty separator entries
                // with the children's Bid and place.
                neu.Eintraege.Add(Array.Empty<byte>());
                neu.Kinder.Add(_wurzel);
                neu.Schluessel.Add(über.Schluessel[0]);
                neu.Eintraege.Add(Array.Empty<byte>());
                neu.Kinder.Add(über);
                _wurzel = neu;
            }
        }

        /// <summary>
        /// No pages are merged or rebalanced; only pages left with no entries are dropped, and the
        /// root itself stays.
        /// </summary>
        public bool Entferne(ulong schluessel) => Entferne(_wurzel, schluessel);

        public IEnumerable<byte[]> Alle() => Alle(_wurzel);

        /// <summary>
        /// Visits every child, so the whole tree is loaded from the file.
        /// </summary>
        public void MarkiereIn(long von, long bis) => MarkiereIn(_wurzel, von, bis);

        /// <summary>(Bid der Wurzel, ihr ORT).</summary>
        public (ulong Bid, ulong RootOrt) Schreibe()
        {
            Schreibe(_wurzel);
            return (_wurzel.Bid, (ulong)_wurzel.Ort);
        }

        // --------------------------------------------------------------------

        private Seite Lies(long ort)
        {
            var seite = new byte[_g.Seite];
            _datei.Position = ort;
            _datei.ReadExactly(seite);
            // The type byte guards against reading a page of the other tree or a place that holds
            // no page.
            if (seite[_g.SeiteAnhang] != Art)
                throw new InvalidDataException(
                    $"Bei {ort:X} steht keine Seite des "
                    + $"{(_bbt ? "Block" : "Knoten")}baums.");
            (int anzahl, int eintrag, int ebene) = _g.Aufbau(seite);
            var s = new Seite((byte)ebene, ort)
            {
                Bid = BinaryPrimitives.ReadUInt64LittleEndian(seite.AsSpan(_g.SeiteAnhang + 8))
            };
            for (int i = 0; i < anzahl; i++)
            {
                Span<byte> e = seite.AsSpan(i * eintrag, eintrag);
                // For both leaves and inner pages the key is the first 8 bytes of the entry.
                s.Schluessel.Add(BinaryPrimitives.ReadUInt64LittleEndian(e));
                s.Eintraege.Add(e.ToArray());
                // A null placeholder keeps Kinder aligned with Schluessel and Eintraege by index.
                s.Kinder.Add(null);
            }
            return s;
        }

        /// <summary>Das i-te Kind einer inneren Seite, erst jetzt von der Datei gelesen.</summary>
        private Seite KindSeite(Seite s, int i)
        {
            Seite k = s.Kinder[i];
            if (k != null) return k;
            // An inner entry holds the key in bytes 0–8, the child's Bid in bytes 8–16 and its
            // place in bytes 16–24, as Schreibe builds it.
            k = Lies((long)BinaryPrimitives.ReadUInt64LittleEndian(s.Eintraege[i].AsSpan(16)));
            s.Kinder[i] = k;
            return k;
        }

        /// <summary>
        /// Der Index des Eintrags, unter dem der Schlüssel liegen kann; -1, wenn der Schlüssel kleiner
        /// als alle Schlüssel der Seite ist.
        /// </summary>
        private static int Kind(Seite s, ulong schluessel)
        {
            int i = s.Schluessel.BinarySearch(schluessel);
            // With keys [10, 20, 30], key 25 gives BinarySearch ~2, so the result is 1, the child
            // under 20; key 5 gives ~0, so the result is -1.
            return i < 0 ? ~i - 1 : i;
        }

        // --- Ändern ---------------------------------------------------------

        private Seite Setze(Seite s, ulong schluessel, byte[] eintrag)
        {
            // Flagging every page on the way down keeps the rule that each flagged page has
            // flagged ancestors, which Schreibe depends on.
            s.Geaendert = true;
            if (s.Ebene == 0)
            {
                int i = s.Schluessel.BinarySearch(schluessel);
                if (i >= 0)
                {
                    s.Eintraege[i] = eintrag;
                    return null;
                }
                // ~i is the insertion point, which keeps the keys sorted.
                s.Schluessel.Insert(~i, schluessel);
                s.Eintraege.Insert(~i, eintrag);
                s.Kinder.Insert(~i, null);
                return s.Schluessel.Count > BlattMax ? Teile(s) : null;
            }

            // A key below every separator goes into the first child, and the line after then
            // lowers that child's separator to the new key.
            int k = Math.Max(0, Kind(s, schluessel));
            Seite kind = KindSeite(s, k);
            Seite über = Setze(kind, schluessel, eintrag);
            // The separator always tracks the child's smallest key after the insert.
            s.Schluessel[k] = kind.Schluessel[0];
            if (über != null)
            {
                s.Schluessel.Insert(k + 1, über.Schluessel[0]);
                s.Eintraege.Insert(k + 1, Array.Empty<byte>());
                s.Kinder.Insert(k + 1, über);
            }
            return s.Schluessel.Count > ZwischenMax ? Teile(s) : null;
        }

        /// <summary>Trennt die zweite Hälfte der Seite als neue Seite ab.</summary>
        private static Seite Teile(Seite s)
        {
            // With 5 entries, mitte is 2: the old page keeps 2 entries and the new page takes 3.
            int mitte = s.Schluessel.Count / 2;
            var neu = new Seite(s.Ebene, -1) { Geaendert = true };
            neu.Schluessel.AddRange(s.Schluessel.Skip(mitte));
            neu.Eintraege.AddRange(s.Eintraege.Skip(mitte));
            neu.Kinder.AddRange(s.Kinder.Skip(mitte));
            int n = s.Schluessel.Count - mitte;
            s.Schluessel.RemoveRange(mitte, n);
            s.Eintraege.RemoveRange(mitte, n);
            s.Kinder.RemoveRange(mitte, n);
            return neu;
        }

        private bool Entferne(Seite s, ulong schluessel)
        {
            if (s.Ebene == 0)
            {
                int i = s.Schluessel.BinarySearch(schluessel);
                if (i < 0) return false;
                s.Schluessel.RemoveAt(i);
                s.Eintraege.RemoveAt(i);
                s.Kinder.RemoveAt(i);
                s.Geaendert = true;
                return true;
            }

            int k = Kind(s, schluessel);
            if (k < 0) return false;
            Seite kind = KindSeite(s, k);
            if (!Entferne(kind, schluessel)) return false;
            s.Geaendert = true;
            // An emptied child is unlinked and its place freed, while a partly filled child is
            // left as it is.
            if (kind.Schluessel.Count == 0)
            {
                if (kind.Ort >= 0) _platz.Gib(kind.Ort, _g.Seite);
                s.Schluessel.RemoveAt(k);
                s.Eintraege.RemoveAt(k);
                s.Kinder.RemoveAt(k);
            }
            else
            {
                // The child's smallest key may have been the one removed, so the separator is
                // refreshed.
                s.Schluessel[k] = kind.Schluessel[0];
            }
            return true;
        }

        /// <summary>
        /// Markiert jede Seite, deren ORT im Bereich [von, bis) liegt, samt ihrem Pfad zur Wurzel als
        /// geändert, damit sie neu geschrieben wird.
        /// </summary>
        private bool MarkiereIn(Seite s, long von, long bis)
        {
            bool trifft = s.Ort >= von && s.Ort < bis;
            if (s.Ebene > 0)
                for (int i = 0; i < s.Schluessel.Count; i++)
                    trifft |= MarkiereIn(KindSeite(s, i), von, bis);
            s.Geaendert |= trifft;
            return trifft;
        }

        private IEnumerable<byte[]> Alle(Seite s)
        {
            // Yields leaf entries in ascending key order, loading pages lazily as the walk reaches
            // them.
            for (int i = 0; i < s.Schluessel.Count; i++)
                if (s.Ebene == 0)
                    yield return s.Eintraege[i];
                else
                    foreach (byte[] eintrag in Alle(KindSeite(s, i)))
                        yield return eintrag;
        }

        private void Schreibe(Seite s)
        {
            // An unflagged page is skipped together with its subtree, which is sound only because
            // every change also flags the ancestors.
            if (!s.Geaendert) return;
            int groesse = s.Ebene == 0 ? BlattGroesse : ZwischenGroesse;
            int max = s.Ebene == 0 ? BlattMax : ZwischenMax;
            var eintraege = new List<byte[]>();
            for (int i = 0; i < s.Schluessel.Count; i++)
            {
                if (s.Ebene == 0)
                {
                    eintraege.Add(s.Eintraege[i]);
                    continue;
                }
                // Das Kind schreibt zuerst seine eigenen Kinder und seine Nummer.
                Seite kind = s.Kinder[i];
                // The child is written first so that its new Bid and place exist before this entry
                // is built.
                if (kind != null) Schreibe(kind);
                var e = new byte[ZwischenGroesse];
                BinaryPrimitives.WriteUInt64LittleEndian(e, s.Schluessel[i]);
                // An unloaded child is unchanged, so its Bid and place bytes are copied from the
                // old entry.
                if (kind == null)
                    s.Eintraege[i].AsSpan(8, 16).CopyTo(e.AsSpan(8));
                else
                {
                    BinaryPrimitives.WriteUInt64LittleEndian(e.AsSpan(8), kind.Bid);
                    BinaryPrimitives.WriteUInt64LittleEndian(e.AsSpan(16), (ulong)kind.Ort);
                }
                s.Eintraege[i] = e;
                eintraege.Add(e);
            }
            // A changed page is never written in place: its old place is freed and a new one is
            // allocated.
            if (s.Ort >= 0) _platz.Gib(s.Ort, _g.Seite);
            s.Ort = _platz.Belege(_g.Seite, _g.Seite);
            s.Bid = _naechsteSeite();
            _datei.Position = s.Ort;
            _datei.Write(_g.BaueSeite(Art, s.Ebene, groesse, max, eintraege, (ulong)s.Ort, s.Bid));
            s.Geaendert = false;
        }

        /// <summary>Eine Seite des Baums im Speicher; Ort -1 ist eine neue.</summary>
        private sealed class Seite
        {
            public Seite(byte ebene, long ort)
            {
                Ebene = ebene;
                Ort = ort;
                // A page with no place yet starts flagged, so it is always written.
                Geaendert = ort < 0;
                Schluessel = new();
                Eintraege = new();
                Kinder = new();
            }

            public byte Ebene { get; }

            public long Ort { get; set; }

            public ulong Bid { get; set; }

            public bool Geaendert { get; set; }

            public List<ulong> Schluessel { get; }

            public List<byte[]> Eintraege { get; }

            /// <summary>
            /// Filled only for inner pages; an entry stays null until KindSeite loads that child.
            /// </summary>
            public List<Seite> Kinder { get; }
        }
    }
}
