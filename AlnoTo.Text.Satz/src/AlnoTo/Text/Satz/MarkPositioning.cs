/*
 * Reads the mark-to-base anchors from the GPOS lookups that the chosen feature tags point to, and
 * tells how far a mark must move so that its anchor lands on a base's anchor. Build follows
 * feature records to lookup indices and then to each lookup's subtables, unwrapping type 9
 * extension subtables that hold type 4. ReadMarkToBase fills two tables: one maps marks to a class
 * and an anchor, the other maps bases to anchors indexed by class. Each subtable's classes are
 * renumbered after all classes already read, so they never overlap, and TryOffset only looks up
 * and subtracts.
 */
using System.Buffers.Binary;
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Text.Satz;

/// <summary>
/// Liest die Mark-to-Base-Anker (GPOS-Lookup-Typ 4) einer Schrift und liefert
/// die Verschiebung einer Marke gegen ihre Basis. Fehlende oder ungültige
/// Fontdaten liefern null.
/// </summary>
internal sealed class MarkPositioning {

    /// <summary>
    /// Maps a mark glyph to its renumbered class and its anchor in font units; if several subtables
    /// cover the glyph, the one read last wins.
    /// </summary>
    private readonly Dictionary<int, (int Class, int X, int Y)> _marks;

    /// <summary>
    /// Maps a base glyph to anchors indexed by renumbered class. Has is false for classes with no
    /// anchor, and an array built by an earlier subtable can be shorter than a later class number.
    /// </summary>
    private readonly Dictionary<int, (bool Has, int X, int Y)[]> _bases;

    private MarkPositioning(Dictionary<int, (int Class, int X, int Y)> marks,
        Dictionary<int, (bool Has, int X, int Y)[]> bases) {
        _marks = marks;
        _bases = bases;
    }

    public bool IsMark(int gid) => _marks.ContainsKey(gid);

    public bool IsBase(int gid) => _bases.ContainsKey(gid);

    /// <summary>
    /// Verschiebung der Marke gegen ihre Basis. Positive Werte heben die Marke.
    /// Liefert false, wenn für die gewählte Marken-Klasse kein Anker an der
    /// Basis steht.
    /// </summary>
    public bool TryOffset(int baseGid, int markGid, out int dx, out int dy) {
        dx = 0;
        dy = 0;
        if (!_marks.TryGetValue(markGid, out var mark) ||
            !_bases.TryGetValue(baseGid, out var anchors))
            return false;
        // The length check covers a mark whose class comes from a subtable read after this base's
        // array was built.
        if (mark.Class < 0 || mark.Class >= anchors.Length || !anchors[mark.Class].Has)
            return false;
        // Base anchor (500, 700) and mark anchor (250, 0) give dx 250 and dy 700.
        dx = anchors[mark.Class].X - mark.X;
        dy = anchors[mark.Class].Y - mark.Y;
        return true;
    }

    /// <summary>
    /// Statische Positionierung nach <paramref name="featureTags"/>. Die
    /// Vorgabe ist <c>mark</c>.
    /// </summary>
    public static MarkPositioning Build(TrueTypeFont font, params string[] featureTags) {
        // A null or empty tag list falls back to the single tag mark.
        var tags = featureTags is { Length: > 0 }
            ? new HashSet<string>(featureTags)
            : new HashSet<string> { "mark" };

        var marks = new Dictionary<int, (int Class, int X, int Y)>();
        var bases = new Dictionary<int, (bool Has, int X, int Y)[]>();
        try {
            ReadOnlySpan<byte> d = font.Bytes.Span;
            if (font.TryGetTable("GPOS", out int gpos, out _) && gpos >= 0)
                ReadGpos(d, gpos, marks, bases, tags);
        } catch (Exception ex) when (ex is IndexOutOfRangeException
                or ArgumentException or InvalidOperationException) {
            // unbrauchbare Schriften liefern keine Marken.
        }
        // Entries read before a caught exception are kept; null is returned whenever either table
        // stayed empty, which includes a font with no GPOS table.
        return marks.Count > 0 && bases.Count > 0
            ? new MarkPositioning(marks, bases)
            : null;
    }

    private static void ReadGpos(ReadOnlySpan<byte> d, int gpos,
        Dictionary<int, (int, int, int)> marks,
        Dictionary<int, (bool, int, int)[]> bases, HashSet<string> featureTags) {
        // GPOS header offsets: FeatureList at 6 and LookupList at 8. The ScriptList is not
        // consulted, so matching features count for every script and language system.
        int features = gpos + U16(d, gpos + 6);
        int lookupList = gpos + U16(d, gpos + 8);

        // A set, so a lookup named by several matching features is read once.
        var lookups = new HashSet<int>();
        int fc = U16(d, features);
        for (int i = 0; i < fc; i++) {
            // Each FeatureRecord is 6 bytes: a 4-byte tag, then the offset of its Feature table
            // from the FeatureList.
            int rec = features + 2 + i * 6;
            if (featureTags.Contains(Encoding.ASCII.GetString(d.Slice(rec, 4)))) {
                int feature = features + U16(d, rec + 4);
                // In a Feature table the lookup index count sits at 2, and the 2-byte indices
                // follow from 4.
                int n = U16(d, feature + 2);
                for (int k = 0; k < n; k++)
                    lookups.Add(U16(d, feature + 4 + k * 2));
            }
        }

        int lc = U16(d, lookupList);
        foreach (int l in lookups) {
            // Indices past the lookup count are skipped.
            if (l >= lc)
                continue;
            int lk = lookupList + U16(d, lookupList + 2 + l * 2);
            // Lookup table layout: type at 0, flags at 2 (not used here), subtable count at 4,
            // subtable offsets from 6.
            int type = U16(d, lk);
            int count = U16(d, lk + 4);
            for (int s = 0; s < count; s++) {
                int sub = lk + U16(d, lk + 6 + s * 2);
                // Typ 9 ist die Erweiterung, Typ 4 Mark-to-Base.
                if (type == 9) {
                    // An extension subtable names the wrapped type at 2 and holds a 32-bit offset
                    // at 4, counted from the extension subtable itself.
                    if (U16(d, sub + 2) == 4)
                        ReadMarkToBase(d, sub + (int)U32(d, sub + 4), marks, bases);
                } else if (type == 4) {
                    ReadMarkToBase(d, sub, marks, bases);
                }
            }
        }
    }

    private static void ReadMarkToBase(ReadOnlySpan<byte> d, int sub,
        Dictionary<int, (int, int, int)> marks,
        Dictionary<int, (bool, int, int)[]> bases) {
        // Only MarkBasePos format 1 is read; any other format adds nothing.
        if (U16(d, sub) != 1)
            return;
        // Format 1 offsets, all counted from the subtable start: mark coverage at 2, base coverage
        // at 4, class count at 6, MarkArray at 8, BaseArray at 10.
        int markCov = sub + U16(d, sub + 2);
        int baseCov = sub + U16(d, sub + 4);
        int classCount = U16(d, sub + 6);
        int markArray = sub + U16(d, sub + 8);
        int baseArray = sub + U16(d, sub + 10);

        // Mark classes are local to a subtable, so this subtable's classes start after all classes
        // already read.
        int first = 0;
        // first is one past the highest class used so far. If an earlier subtable had 2 classes,
        // first is 2 and this subtable's class 0 is stored as 2.
        foreach (var a in bases.Values)
            first = Math.Max(first, a.Length);
        foreach (var (c, _, _) in marks.Values)
            first = Math.Max(first, c + 1);

        var markGlyphs = ReadCoverageList(d, markCov);
        int mc = U16(d, markArray);
        // The i-th MarkRecord belongs to the i-th coverage glyph; the shorter of the two counts
        // bounds the loop.
        for (int i = 0; i < mc && i < markGlyphs.Count; i++) {
            // Each MarkRecord is 4 bytes: the class, then an anchor offset from the MarkArray
            // start.
            int rec = markArray + 2 + i * 4;
            int cls = U16(d, rec);
            int anchor = U16(d, rec + 2);
            // A zero offset means no anchor, so this subtable does not record the glyph as a mark.
            if (anchor == 0)
                continue;
            var (x, y) = ReadAnchor(d, markArray + anchor);
            marks[markGlyphs[i]] = (first + cls, x, y);
        }

        var baseGlyphs = ReadCoverageList(d, baseCov);
        int bc = U16(d, baseArray);
        for (int i = 0; i < bc && i < baseGlyphs.Count; i++) {
            // The new array covers every class up to this subtable; copying the old array keeps
            // the anchors the base got from earlier subtables.
            var anchors = new (bool Has, int X, int Y)[first + classCount];
            if (bases.TryGetValue(baseGlyphs[i], out var old))
                Array.Copy(old, anchors, old.Length);
            // A BaseRecord holds classCount 2-byte anchor offsets, counted from the BaseArray
            // start.
            int rec = baseArray + 2 + i * classCount * 2;
            for (int c = 0; c < classCount; c++) {
                int anchor = U16(d, rec + c * 2);
                if (anchor == 0)
                    continue;
                var (x, y) = ReadAnchor(d, baseArray + anchor);
                anchors[first + c] = (true, x, y);
            }
            bases[baseGlyphs[i]] = anchors;
        }
    }

    /// <summary>
    /// Anchor x and y are signed 16-bit values at 2 and 4; the format word at 0 and any format 2 or
    /// 3 extras are not read.
    /// </summary>
    private static (int X, int Y) ReadAnchor(ReadOnlySpan<byte> d, int at) =>
        ((short)U16(d, at + 2), (short)U16(d, at + 4));

    /// <summary>
    /// Returns the covered glyphs in coverage-index order. An unknown format gives an empty list,
    /// so no records get paired.
    /// </summary>
    private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at) {
        var list = new List<int>();
        int fmt = U16(d, at);
        if (fmt == 1) {
            int n = U16(d, at + 2);
            for (int i = 0; i < n; i++)
                list.Add(U16(d, at + 4 + i * 2));
        } else if (fmt == 2) {
            int r = U16(d, at + 2);
            for (int i = 0; i < r; i++) {
                // A RangeRecord holds start, end and start coverage index. The third field is not
                // read; the index follows from the glyph's position in the list.
                int rec = at + 4 + i * 6;
                int start = U16(d, rec);
                int end = U16(d, rec + 2);
                for (int g = start; g <= end; g++)
                    list.Add(g);
            }
        }
        return list;
    }

    /// <summary>
    /// Reads big-endian. Reading past the end throws ArgumentOutOfRangeException, which is an
    /// ArgumentException and is caught by Build.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) =>
        BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    private static uint U32(ReadOnlySpan<byte> s, int at) =>
        BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
