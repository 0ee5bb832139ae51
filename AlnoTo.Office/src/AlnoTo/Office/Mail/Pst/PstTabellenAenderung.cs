/*
 * Edits one stored table node without rewriting it whole. Lies loads the table heap, its column
 * descriptors, the key index, the row matrix and any per-column heaps, and returns null as soon as
 * a part is shared or malformed. FuegeAn, Entferne and SetzeZelle then change the Matrix and Index
 * objects, which copy only the blocks and heap items they touch. Schreibe swaps in just the
 * changed blocks and rebuilds the subnode list only when subnodes are affected. Every null result
 * comes before any block is replaced through a, so the caller keeps the old entry; otherwise the
 * returned entry takes the place of alt.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Fügt einer Tabelle eine Zeile hinzu, entfernt eine oder setzt eine Zelle, ohne die Zeilenmatrix
/// und den Kennungsindex ganz neu zu schreiben: die Matrix wird Block für Block geändert, der Index nur
/// für die eine berührte Kennung.</summary>
internal static class PstTabellenAenderung
{
    /// <summary>Fügt eine Zeile dieser Tabelle hinzu; sie tritt ans Ende der Matrix.</summary>
    public static NbtEintrag? FuegeAn(PstAenderung a, NbtEintrag alt, uint kennung,
        IReadOnlyDictionary<uint, object?> werte)
    {
        // Lies returns null when the table or its subnodes can't be changed on their own. The key
        // must not already have a row, and Suche checks this against both the index and the
        // matrix.
        var t = Lies(a, alt);
        if (t is null || t.Matrix.Suche(kennung) >= 0) return null;
        var zeile = new byte[t.Breite];
        var neueUnter = new List<(uint Nid, byte[] Daten)>();
        var geht = true;
        foreach (var (tag, ort, breite, bit) in t.Spalten)
        {
            // The key column always takes the key itself. Column 0x67F30003 falls back to the row
            // count after the append when the caller gives no value: Anzahl + 1, so 6 for a table
            // holding 5 rows. Other columns take only what the caller supplies.
            object? wert = tag switch
            {
                0x67F20003 => (int)kennung,
                0x67F30003 => werte.GetValueOrDefault(tag) ?? t.Matrix.Anzahl + 1,
                _ => werte.GetValueOrDefault(tag),
            };
            // A missing value leaves the cell zero and its existence bit unset.
            if (wert is null) continue;
            var p = new MapiProperty((ushort)(tag >> 16), (ushort)tag, wert);
            // The callback places variable-size data and returns the reference stored in the cell.
            // That is 0 for empty data, or a heap id from the column's own heap or the main heap
            // when the data fits in 3580 bytes. Larger data gets a freshly numbered subnode, whose
            // bytes Schreibe writes later.
            PstLtpSchreiber.Zelle(zeile.AsSpan(ort, breite), p, daten =>
            {
                if (daten.Length == 0) return 0;
                // A column with its own heap can't take subnode data, so oversize data there
                // clears geht and the whole insert fails after the loop.
                if (t.SpaltenHeaps.TryGetValue(tag, out var s))
                {
                    geht &= daten.Length <= 3580;
                    return geht ? s.Heap.Neu(daten) : 0;
                }
                if (daten.Length <= 3580) return t.Heap.Neu(daten);
                var eigen = t.NaechsterUnterknoten();
                neueUnter.Add((eigen, daten));
                return eigen;
            });
            // Existence bits count from the most significant bit of each byte after offset Ceb:
            // bit 10 sets mask 0x20 in byte Ceb + 1.
            zeile[t.Ceb + bit / 8] |= (byte)(0x80 >> bit % 8);
        }

        // The new row lands at the old count, so a table of 5 rows gets position 5, which the
        // index then stores for the key.
        var platz = t.Matrix.Anzahl;
        // Haenge fails when an in-heap matrix would pass 3580 bytes, and Fuege fails when the
        // index has no room; in either case nothing is written.
        if (!geht || !t.Matrix.Haenge(zeile) || !t.Index.Fuege(kennung, platz)) return null;
        return Schreibe(a, alt, t, neueUnter, []);
    }

    /// <summary>Entfernt die Zeile der Kennung <paramref name="kennung"/> aus der Tabelle.</summary>
    public static NbtEintrag? Entferne(PstAenderung a, NbtEintrag alt, uint kennung)
    {
        var t = Lies(a, alt);
        if (t is null) return null;
        var platz = t.Matrix.Suche(kennung);
        // A key missing from the matrix but present in the index means the two disagree, which
        // gives null. A key in neither has nothing to remove, so the old entry comes back
        // unchanged.
        if (platz < 0) return t.Index.Hat(kennung) ? null : alt;
        // The last remaining row is never removed, so the table keeps at least one row.
        if (t.Matrix.Anzahl < 2) return null;

        // Subnode ids referenced by the removed row are gathered so that Schreibe drops those
        // subnodes.
        var weg = new HashSet<uint>();
        // The row is copied out before the swap below overwrites its slot with the last row.
        var zeile = t.Matrix.Zeile(platz).ToArray();
        foreach (var (tag, ort, _, bit) in t.Spalten)
        {
            var typ = (ushort)tag;
            // Inline and eight-byte types keep their value in the cell itself and own no storage
            // elsewhere.
            if (PstLtpSchreiber.Inline(typ) || PstLtpSchreiber.Acht(typ)) continue;
            if ((zeile[t.Ceb + bit / 8] & 0x80 >> bit % 8) == 0) continue;
            var h = BinaryPrimitives.ReadUInt32LittleEndian(zeile.AsSpan(ort));
            if (h == 0) continue;
            // A reference whose low five bits are zero is a heap id. It is freed in the column's
            // own heap if there is one, else in the main heap. Any other nonzero reference names a
            // subnode.
            if ((h & 0x1F) == 0) (t.SpaltenHeaps.TryGetValue(tag, out var s) ? s.Heap : t.Heap).Gib(h);
            else weg.Add(h);
        }

        // The last key is read before anything moves, because the copy below puts that row into
        // the removed slot.
        var letzter = t.Matrix.Anzahl - 1;
        var letzteKennung = t.Matrix.Kennung(letzter);
        // Index.Entferne refuses to leave an empty leaf, and then the whole removal fails.
        if (!t.Index.Entferne(kennung)) return null;
        // The hole is filled by moving the last row into it and pointing that row's key at the new
        // position. Removing position 2 of 6 copies row 5 to position 2, then cuts row 5.
        if (platz != letzter)
        {
            t.Matrix.Zeile(letzter).CopyTo(t.Matrix.Zeile(platz));
            t.Index.Setze(letzteKennung, platz);
        }

        t.Matrix.EntferneLetzte();
        return Schreibe(a, alt, t, [], weg);
    }

    /// <summary>Setzt den Wert einer Fest-Zelle (Typ 2, 3 oder 11) einer Zeile; die Kennung bleibt wie sie ist.</summary>
    public static NbtEintrag? SetzeZelle(PstAenderung a, NbtEintrag alt, uint kennung, uint tag, object? wert)
    {
        var typ = (ushort)tag;
        // Only types 2, 3 and 11 are fixed-width cells without heap storage, which is why the
        // callback below can return 0.
        if (typ is not (2 or 3 or 11) || Lies(a, alt) is not { } t) return null;
        // When no column matches, the default tuple carries tag 0, which the check below rejects.
        var (spalte, ort, breite, bit) = t.Spalten.FirstOrDefault(s => s.Tag == tag);
        var platz = t.Matrix.Suche(kennung);
        // The stored width must equal the width the type needs, so a column whose descriptor
        // disagrees is not written.
        if (spalte != tag || breite != PstLtpSchreiber.Breite(typ) || platz < 0) return null;
        var zeile = t.Matrix.Zeile(platz);
        var feld = zeile.Slice(ort, breite);
        var maske = (byte)(0x80 >> bit % 8);
        feld.Clear();
        // A null value clears both the cell bytes and the existence bit, leaving the cell absent.
        if (wert is null) zeile[t.Ceb + bit / 8] &= (byte)~maske;
        else
        {
            PstLtpSchreiber.Zelle(feld, new((ushort)(tag >> 16), typ, wert), _ => 0);
            zeile[t.Ceb + bit / 8] |= maske;
        }

        // Passing false keeps every existing subnode, since no reference changed.
        return Schreibe(a, alt, t, [], [], zeitindexWeg: false);
    }

    private sealed record Tabelle(PstKnoten Knoten, PstHeapAenderung Heap,
        List<(uint Tag, int Ort, int Breite, int Bit)> Spalten, int Ceb, int Breite,
        PstTabellenAenderung.Index Index, PstTabellenAenderung.Matrix Matrix,
        Dictionary<uint, (PstHeapAenderung Heap, NbtEintrag Eintrag)> SpaltenHeaps)
    {
        /// <summary>
        /// New subnode numbers start above every existing id of subtype 0x1F and never below 1024.
        /// With none present, the first id is 1024 &lt;&lt; 5 | 0x1F, that is 0x801F.
        /// </summary>
        private uint _naechster = Math.Max(Knoten.Unter.Keys.Where(n => (n & 0x1F) == 0x1F)
            .Select(n => (n >> 5) + 1).DefaultIfEmpty(1024u).Max(), 1024);

        public uint NaechsterUnterknoten() => _naechster++ << 5 | 0x1F;
    }

    // ---- Lesen: die Infrastruktur der Tabelle mit ihrem ganzen Unterbau, oder nichts ---

    private static Tabelle? Lies(PstAenderung a, NbtEintrag alt)
    {
        // A subnode tree shared with other entries can't be edited for this table alone.
        if (a.Geteilt(alt.BidUnter)) return null;
        var knoten = new PstKnoten(a.Lesen, alt);
        var heap = new PstHeapAenderung(a.Lesen.Kette(alt.BidDaten), a.Geometrie);
        // Only heaps whose kind byte is 0x7C are accepted.
        if (heap.Art != 0x7C) return null;
        var kopf = heap.Hole(heap.Wurzel);
        // The header is 22 fixed bytes followed by eight bytes per column, with the column count
        // in byte 1. Four columns need 22 + 32 = 54 bytes.
        if (kopf.Length < 22 || kopf[0] != 0x7C || kopf.Length < 22 + 8 * kopf[1]) return null;
        var spalten = new List<(uint Tag, int Ort, int Breite, int Bit)>();
        for (var i = 0; i < kopf[1]; i++)
        {
            // Each descriptor holds the tag (4 bytes), the cell offset (2), the cell width (1) and
            // the existence-bit number (1).
            var s = kopf.AsSpan(22 + 8 * i, 8);
            spalten.Add((BinaryPrimitives.ReadUInt32LittleEndian(s), BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
                s[6], s[7]));   // (Tag, Ort, Breite, gültig-Bit)
        }

        // The header fields used are the existence-bitmap offset at 6, the row width at 8, the
        // index heap id at 10 and the matrix reference at 14.
        var ceb = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(6));
        var breite = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(8));
        var kennungKopf = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(10));
        var zeitKopf = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(14));
        // This is the key column's cell offset, or -1 when no column has that tag, which makes
        // reading fail.
        var mid = spalten.Where(s => s.Tag == 0x67F20003u).Select(s => s.Item2).DefaultIfEmpty(-1).First();
        if (breite == 0 || zeitKopf == 0 || mid < 0) return null;
        var index = Index.Lies(heap, kennungKopf);
        if (index is null) return null;
        Matrix matrix;
        // Low five bits of zero mean the matrix is a single heap item. Otherwise the reference
        // names a subnode whose block chain holds the rows.
        if ((zeitKopf & 0x1F) == 0)
            matrix = new Matrix(a.Geometrie, breite, mid,
                [heap.Hole(zeitKopf)], imHeap: true, zeitKopf, null, index);
        else if (knoten.Unter.TryGetValue(zeitKopf, out var unter) && a.Ersetzbar(unter.BidDaten, 1))
            matrix = new Matrix(a.Geometrie, breite, mid, a.Lesen.Kette(unter.BidDaten),
                imHeap: false, zeitKopf, unter, index);
        else return null;

        // Die Spaltenbäume einbeziehen, nur ohne Fremdverweise.
        var spaltenHeaps = new Dictionary<uint, (PstHeapAenderung, NbtEintrag)>();
        // Column heaps with subnodes of their own or with shared blocks are refused, since only
        // their data blocks get replaced.
        foreach (var (nid, eintrag) in PstSpaltenHeaps.Von(knoten, spalten.Select(s => s.Tag)))
        {
            if (a.Geteilt(eintrag.BidDaten) || eintrag.BidUnter != 0) return null;
            spaltenHeaps[nid] = (new PstHeapAenderung(a.Lesen.Kette(eintrag.BidDaten), a.Geometrie), eintrag);
        }

        // The main heap's data must also be replaceable, or nothing is edited.
        return a.Ersetzbar(alt.BidDaten, 1)
            ? new Tabelle(knoten, heap, spalten, ceb, breite, index, matrix, spaltenHeaps)
            : null;
    }

    // ---- Schreiben ---------------------------------------------------------------------

    private static NbtEintrag? Schreibe(PstAenderung a, NbtEintrag alt, Tabelle t,
        List<(uint Nid, byte[] Daten)> neueUnter, HashSet<uint> weg, bool zeitindexWeg = true)
    {
        // Passt die geänderte Zeilenmatrix nicht an ihren Platz, kommt sie neu in den Heap;
        // der Tabellenkopf zeigt dann auf sie.
        if (t.Matrix.ImHeap && t.Matrix.Geaendert && !t.Heap.Ersetze(t.Matrix.Hnid, t.Matrix.ImHeapDaten))
        {
            // The grown matrix moves to a new heap item, the old item is freed, and header offset
            // 14 is repointed at the new one.
            var neu = t.Heap.Neu(t.Matrix.ImHeapDaten);
            t.Heap.Gib(t.Matrix.Hnid);
            var kopf = t.Heap.Hole(t.Heap.Wurzel).ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(14), neu);
            t.Heap.Ersetze(t.Heap.Wurzel, kopf);
        }

        // Bloecke yields one slot per block, null where the block is unchanged. Column heaps
        // without a changed block are left out of the list.
        var neueBlockeHauptheap = t.Heap.Bloecke();
        var spaltenHeaps = t.SpaltenHeaps.Values.Select(s => (s.Eintrag, Bloecke: s.Heap.Bloecke()))
            .Where(s => s.Bloecke.Any(b => b is not null)).ToList();   // nur geänderte Spaltenbäume
        // All replaceability checks run before any block is written, so a null here leaves storage
        // untouched.
        if (!a.Ersetzbar(alt.BidDaten, neueBlockeHauptheap.Count)
            || (!t.Matrix.ImHeap && !a.Ersetzbar(t.Matrix.Unter!.Value.BidDaten, t.Matrix.BlockAnzahl))
            || spaltenHeaps.Any(s => !a.Ersetzbar(s.Eintrag.BidDaten, s.Bloecke.Count))) return null;

        // An unchanged main heap keeps its old block reference.
        var hauptheap = neueBlockeHauptheap.All(s => s is null) ? alt.BidDaten
            : a.ErsetzeBloecke(alt.BidDaten, neueBlockeHauptheap.Cast<byte[]>().ToList());

        // Unterknoten, die weder Spaltenbäume noch eigene Unterknoten (Nid-Unterart 0x1F) sind, fallen weg.
        if (zeitindexWeg)
        {
            // Column-heap subnodes and this table's own 0x1F subnodes stay. Every other subnode is
            // dropped, along with those Entferne listed.
            var bleiben = t.SpaltenHeaps.Values.Select(s => s.Eintrag.Nid).ToHashSet();
            foreach (var nid in t.Knoten.Unter.Keys.Where(nid => (nid & 0x1F) != 0x1F && !bleiben.Contains(nid)))
                weg.Add(nid);
        }

        // When no subnode is affected, only the entry's data reference changes and the subnode
        // tree stays as it is.
        if (weg.Count == 0 && neueUnter.Count == 0 && spaltenHeaps.Count == 0
            && (t.Matrix.ImHeap || !t.Matrix.Geaendert))
            return alt with { BidDaten = hauptheap };

        // Die Unterknoten der geänderten Spaltenbäume zeigen auf ihre neuen Blöcke.
        var ersetzt = spaltenHeaps.ToDictionary(s => s.Eintrag.Nid,
            s => a.ErsetzeBloecke(s.Eintrag.BidDaten, s.Bloecke));
        // The new subnode list keeps every surviving subnode, with changed column heaps pointing
        // at their new blocks.
        var unter = t.Knoten.Unter.Values.Where(u => !weg.Contains(u.Nid)).Select(u =>
            ersetzt.TryGetValue(u.Nid, out var zeilen) ? u with { BidDaten = zeilen } : u)
            .ToList();
        if (!t.Matrix.ImHeap)
        {
            var m = t.Matrix.Unter!.Value;
            // Geaenderte passes null for untouched blocks, so only changed or added rows are
            // rewritten.
            var zeilen = a.ErsetzeBloecke(m.BidDaten, t.Matrix.Geaenderte());
            unter = unter.Select(u => u.Nid == m.Nid ? u with { BidDaten = zeilen } : u).ToList();
        }

        // Oversize cell data from FuegeAn becomes new subnodes that have no subnodes of their own.
        unter.AddRange(neueUnter.Select(n => new NbtEintrag(n.Nid,
            a.Daten(n.Daten), 0, 0)));
        // The predicate marks which old subnodes survive into the tree built on the next line.
        a.GibUnterknoten(alt.BidUnter, nid => !weg.Contains(nid));
        return alt with { BidDaten = hauptheap, BidUnter = a.Unterknoten(unter) };
    }

    /// <summary>Die Zeilenmatrix der Tabelle, im Heap oder in einem Unterknoten; nur berührte Blöcke
    /// werden kopiert, alle anderen bleiben unverändert.</summary>
    private sealed class Matrix
    {
        private readonly int _nutzlast;
        private readonly IReadOnlyList<byte[]> _quelle;   // alte Blöcke, nur lesend
        private readonly List<byte[]?> _bloecke;          // geänderte oder hinzugekommene Blöcke
        private readonly int _breite;
        private readonly int _ortKennung;
        /// <summary>
        /// Rows per block. A subnode block holds as many whole rows as fit in the payload, while
        /// the in-heap matrix is one unbounded block.
        /// </summary>
        private readonly int _jeBlock;
        private readonly HashSet<int> _geaendert = [];
        private readonly PstTabellenAenderung.Index _index;
        private readonly int _alteAnzahl;

        public Matrix(PstGeometrie g, int breite, int ortKennung, IReadOnlyList<byte[]> quelle,
            bool imHeap, uint hnid, NbtEintrag? unter, PstTabellenAenderung.Index index)
        {
            _nutzlast = g.BlockNutzlast;
            _quelle = quelle;
            // Every slot starts null and is filled from _quelle only when B first touches it.
            _bloecke = [.. Enumerable.Repeat<byte[]?>(null, quelle.Count)];
            _breite = breite;
            _ortKennung = ortKennung;
            ImHeap = imHeap;
            Hnid = hnid;
            Unter = unter;
            _index = index;
            _jeBlock = imHeap ? int.MaxValue : _nutzlast / breite;
            _alteAnzahl = quelle.Count;
            // In a subnode every block but the last is full. A payload of 8000 and width 40 give
            // 200 rows per block, so three blocks with a last one of 400 bytes hold 2 * 200 + 10 =
            // 410 rows.
            Anzahl = imHeap ? B(0).Length / breite : (quelle.Count - 1) * _jeBlock + B(quelle.Count - 1).Length / breite;
        }

        public bool ImHeap { get; }
        public uint Hnid { get; }
        public NbtEintrag? Unter { get; }
        public int Anzahl { get; private set; }
        public int BlockAnzahl => _bloecke.Count;
        public byte[] ImHeapDaten => B(0);
        /// <summary>Haben das Hinzufügen oder das Kürzen die Matrix erreicht?</summary>
        public bool Geaendert => _geaendert.Count > 0 || _bloecke.Count != _alteAnzahl;

        /// <summary>
        /// Hands out a writable span and marks its block changed even when the caller only reads,
        /// so Schreibe rewrites that block.
        /// </summary>
        public Span<byte> Zeile(int platz)
        {
            var i = ImHeap ? 0 : platz / _jeBlock;
            _geaendert.Add(i);
            return B(i).AsSpan((ImHeap ? platz : platz % _jeBlock) * _breite, _breite);
        }

        /// <summary>
        /// Reads the key without marking the block changed.
        /// </summary>
        public uint Kennung(int platz)
        {
            var i = ImHeap ? 0 : platz / _jeBlock;
            return BinaryPrimitives.ReadUInt32LittleEndian(
                B(i).AsSpan((ImHeap ? platz : platz % _jeBlock) * _breite + _ortKennung));
        }

        public int Suche(uint kennung)
        {
            // The index answer counts only if the position is in range and the row there holds the
            // same key.
            var platz = _index.Platz(kennung);
            return platz >= 0 && platz < Anzahl && Kennung(platz) == kennung ? platz : -1;
        }

        public bool Haenge(byte[] zeile)
        {
            var i = _bloecke.Count - 1;
            if (ImHeap)
            {
                // An in-heap matrix grows as one item and stops at 3580 bytes.
                if (B(0).Length + _breite > 3580) return false;
                _bloecke[0] = [.. B(0), .. zeile];
            }
            else if (B(i).Length / _breite < _jeBlock)
                _bloecke[i] = [.. B(i), .. zeile];
            else
            {
                // A full last block is padded to the whole payload, and the row starts a new
                // block. EntferneLetzte trims the padding again if that block becomes last.
                var voll = new byte[_nutzlast];
                B(i).CopyTo(voll, 0);
                _bloecke[i] = voll;
                _bloecke.Add(zeile);
            }
            // i is the previous last block. A block added after it counts as changed because its
            // position lies beyond _alteAnzahl.
            _geaendert.Add(i);
            Anzahl++;
            return true;
        }

        public void EntferneLetzte()
        {
            Anzahl--;
            if (ImHeap)
            {
                _bloecke[0] = B(0)[..(Anzahl * _breite)];
                _geaendert.Add(0);
                return;
            }
            // Rows left in the last block after the decrement; zero means that block is now empty.
            // With 200 per block and 400 rows in three blocks, the third block goes and the second
            // is cut to 200 rows, dropping its padding.
            var letzter = Anzahl - (_bloecke.Count - 1) * _jeBlock;
            if (letzter == 0)
            {
                _bloecke.RemoveAt(_bloecke.Count - 1);
                letzter = _jeBlock;
            }
            var ei = _bloecke.Count - 1;
            _bloecke[ei] = B(ei)[..(letzter * _breite)];
            _geaendert.Add(ei);
        }

        /// <summary>Die geänderten oder hinzugekommenen Blöcke, sonst <c>null</c> (unverändert).</summary>
        public List<byte[]?> Geaenderte() => _bloecke.Select((_, i) => _geaendert.Contains(i) || i >= _alteAnzahl ? B(i) : null).ToList();

        /// <summary>
        /// Copies a source block on first access, so the read-only sources are never written.
        /// </summary>
        private byte[] B(int i) => _bloecke[i] ??= [.. _quelle[i]];
    }

    private sealed class Index
    {
        /// <summary>
        /// Leaf entries are a key plus a 2- or 4-byte value. Intermediate entries are a key plus a
        /// 4-byte heap id, 8 bytes each.
        /// </summary>
        private const int Schluessel = 4;   // Bytes je Schlüssel im Index

        /// <summary>Der Heap, in dem der Index liegt.</summary>
        private readonly PstHeapAenderung _heap;
        /// <summary>Der Index-Knoten (<c>TC.hidRowIndex</c>).</summary>
        private readonly uint _kopf;
        /// <summary>Bytes je Datenwert eines Eintrags: 2 oder 4.</summary>
        private readonly int _daten;
        /// <summary>Die Ebenen des Index-Baumes.</summary>
        private int _stufen;
        /// <summary>Der Wurzelknoten des Index-Baumes.</summary>
        private uint _wurzel;

        private Index(PstHeapAenderung heap, uint kopf, int daten, int stufen, uint wurzel)
        {
            _heap = heap;
            _kopf = kopf;
            _daten = daten;
            _stufen = stufen;
            _wurzel = wurzel;
        }

        /// <summary>Den Kennungsindex lesen; <c>null</c>, wenn sein Kopf nicht passt.</summary>
        public static PstTabellenAenderung.Index? Lies(PstHeapAenderung heap, uint kopf)
        {
            var k = heap.Hole(kopf);
            // The header needs tag 0xB5, 4-byte keys and 2- or 4-byte values. Byte 3 gives the
            // level count and bytes 4 to 8 the root.
            if (k.Length < 8 || k[0] != 0xB5 || k[1] != Schluessel || k[2] is not (2 or 4)) return null;
            var wurzel = BinaryPrimitives.ReadUInt32LittleEndian(k.AsSpan(4));
            return wurzel == 0 ? null : new(heap, kopf, k[2], k[3], wurzel);
        }

        public bool Hat(uint kennung) => Platz(kennung) >= 0;

        public int Platz(uint kennung)
        {
            // Weg descends to the leaf that would hold the key and keeps the path for later
            // updates.
            var (letztes, weg) = Weg(kennung);
            var blatt = _heap.Hole(letztes);
            var i = Stelle(blatt, kennung, out var da);
            return da ? Lese(blatt, i) : -1;
        }

        public void Setze(uint kennung, int platz)
        {
            var (letztes, weg) = Weg(kennung);
            var blatt = _heap.Hole(letztes).ToArray();
            var i = Stelle(blatt, kennung, out var da);
            // Setze only retargets an existing key, so a miss means the index and the matrix
            // disagree.
            if (!da) throw new InvalidDataException($"Kennung {kennung:X} fehlt im Index.");
            Schreibe(blatt, i, platz);
            _heap.Ersetze(letztes, blatt);
        }

        public bool Fuege(uint kennung, int platz)
        {
            var (letztes, weg) = Weg(kennung);
            var blatt = _heap.Hole(letztes);
            var i = Stelle(blatt, kennung, out var da);
            // Leaf entries take 6 or 8 bytes, depending on the value width.
            var schritt = 4 + _daten;
            if (da) return false;   // deklariert max. eine Zeile je Kennung

            // The new leaf is the old one with an entry spliced in at i, so the keys stay
            // ascending.
            var neu = new byte[blatt.Length + schritt];
            blatt.AsSpan(0, i * schritt).CopyTo(neu);
            BinaryPrimitives.WriteUInt32LittleEndian(neu.AsSpan(i * schritt), kennung);
            Schreibe(neu, i, platz);
            blatt.AsSpan(i * schritt).CopyTo(neu.AsSpan((i + 1) * schritt));

            if (neu.Length <= 3580)
            {
                Ersetze(letztes, neu, weg);
                // A new smallest key of the leaf must also become the separator in its parents.
                if (i == 0) Erster(weg, kennung);
                return true;
            }

            // Das Blatt überschreitet die Heaps-Grenze → in zwei Blätter teilen; der Zwischenknoten
            // erweitert sich um ein Glied.
            if (weg.Count > 0 && _heap.Hole(weg[^1].Blatt).Length + 4 + Schluessel > 3580)
                return false;   // kein Platz für ein zusätzliches
            // The split point is half the entries, rounded down: 449 entries of 8 bytes split
            // after 224, at byte 1792.
            var teilung = neu.Length / schritt / 2 * schritt;
            var rechts = _heap.Neu(neu[teilung..]);
            Ersetze(letztes, neu[..teilung], weg);
            if (i == 0) Erster(weg, kennung);

            // The right half is linked by its first key and its new heap id.
            var glied = new byte[8];
            neu.AsSpan(teilung, 4).CopyTo(glied);
            BinaryPrimitives.WriteUInt32LittleEndian(glied.AsSpan(4), rechts);
            // A split root gets a new root with two entries. The left entry is keyed by its first
            // key and points at the current root id, which Ersetze above may have moved. The level
            // count and the root are then written into the header.
            if (weg.Count == 0)
            {
                var links = new byte[8];
                neu.AsSpan(0, 4).CopyTo(links);
                BinaryPrimitives.WriteUInt32LittleEndian(links.AsSpan(4), _wurzel);
                _wurzel = _heap.Neu([.. links, .. glied]);
                _stufen++;
                var kopf = _heap.Hole(_kopf).ToArray();
                kopf[3] = (byte)_stufen;
                BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4), _wurzel);
                _heap.Ersetze(_kopf, kopf);
                return true;
            }

            var (knoten, glieder) = weg[^1];
            var zwischen = _heap.Hole(knoten);
            // The new entry goes right after the one that led down to the split leaf.
            var ende = (glieder + 1) * (4 + Schluessel);
            Ersetze(knoten, [.. zwischen.AsSpan(0, ende), .. glied, .. zwischen.AsSpan(ende)], weg[..^1]);
            return true;
        }

        public bool Entferne(uint kennung)
        {
            var (letztes, weg) = Weg(kennung);
            var blatt = _heap.Hole(letztes);
            var i = Stelle(blatt, kennung, out var da);
            var schritt = 4 + _daten;
            // An absent key or a one-entry leaf fails, so the tree never holds an empty leaf.
            if (!da || blatt.Length == schritt) return false;   // nie ein leeres Blatt hinterlassen

            var neu = new byte[blatt.Length - schritt];
            blatt.AsSpan(0, i * schritt).CopyTo(neu);
            blatt.AsSpan((i + 1) * schritt).CopyTo(neu.AsSpan(i * schritt));
            _heap.Ersetze(letztes, neu);
            // Removing the first entry makes the next key the separator above.
            if (i == 0) Erster(weg, BinaryPrimitives.ReadUInt32LittleEndian(neu));
            return true;
        }

        private void Ersetze(uint blatt, byte[] neu, List<(uint Blatt, int Glieder)> weg)
        {
            // Replacing in place is tried first. Otherwise the data moves to a new heap item, and
            // the reference is rewritten in the parent entry on the path, or in the header at
            // offset 4 when the node is the root.
            if (_heap.Ersetze(blatt, neu)) return;
            var n = _heap.Neu(neu);
            _heap.Gib(blatt);
            if (weg.Count == 0)
            {
                var kopf = _heap.Hole(_kopf).ToArray();
                BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4), n);
                _heap.Ersetze(_kopf, kopf);
                _wurzel = n;
                return;
            }
            var (vk, vi) = weg[^1];
            var v = _heap.Hole(vk).ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(v.AsSpan(vi * (4 + Schluessel) + 4), n);
            _heap.Ersetze(vk, v);
        }

        private (uint Letztes, List<(uint Blatt, int Glieder)> Weg) Weg(uint kennung)
        {
            var knoten = _wurzel;
            var weg = new List<(uint, int)>();
            // Each level picks the last entry whose key is at most the searched key, falling back
            // to entry 0 for keys below every separator.
            for (var s = _stufen; s > 0; s--)
            {
                var d = _heap.Hole(knoten);
                var glied = 0;
                for (var i = 1; (i + 1) * (4 + Schluessel) <= d.Length; i++)
                    if (BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(i * (4 + Schluessel))) <= kennung) glied = i;
                weg.Add((knoten, glied));
                knoten = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(glied * (4 + Schluessel) + 4));
            }
            return (knoten, weg);
        }

        /// <summary>Die kleinste Kennung jedes Zwischenknotens ist der Trennschlüssel.</summary>
        private void Erster(List<(uint Blatt, int Glieder)> weg, uint kennung)
        {
            // Walks up from the deepest parent. A higher level needs the new key only while each
            // entry used is the first of its node, which is why the loop breaks at a nonzero
            // entry.
            for (var i = weg.Count - 1; i >= 0; i--)
            {
                var blatt = _heap.Hole(weg[i].Blatt).ToArray();
                BinaryPrimitives.WriteUInt32LittleEndian(blatt.AsSpan(weg[i].Glieder * (4 + Schluessel)), kennung);
                _heap.Ersetze(weg[i].Blatt, blatt);
                if (weg[i].Glieder != 0) break;
            }
        }

        /// <summary>Die Stelle: Index des ersten Schlüssels ≥ <paramref name="kennung"/>; da?.</summary>
        private int Stelle(byte[] blatt, uint kennung, out bool da)
        {
            // Linear scan; the result may equal the entry count, meaning past the end.
            var schritt = 4 + _daten;
            var i = 0;
            while ((i + 1) * schritt <= blatt.Length
                && BinaryPrimitives.ReadUInt32LittleEndian(blatt.AsSpan(i * schritt)) < kennung) i++;
            // da is true only when position i is within the leaf and holds exactly the searched
            // key.
            da = (i + 1) * schritt <= blatt.Length
                && BinaryPrimitives.ReadUInt32LittleEndian(blatt.AsSpan(i * schritt)) == kennung;
            return i;
        }

        private int Lese(byte[] blatt, int i)
        {
            var s = blatt.AsSpan(i * (4 + _daten) + 4);
            return _daten == 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(s) : BinaryPrimitives.ReadUInt16LittleEndian(s);
        }

        private void Schreibe(byte[] blatt, int i, int platz)
        {
            // With 2-byte values, the position is stored as a 16-bit number.
            var s = blatt.AsSpan(i * (4 + _daten) + 4);
            if (_daten == 4) BinaryPrimitives.WriteUInt32LittleEndian(s, (uint)platz);
            else BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)platz);
        }
    }
}
