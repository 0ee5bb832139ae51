/*
 * Combines two closed polygons with a boolean operation. Each input becomes a circular doubly
 * linked ring of nodes, and every proper edge crossing is inserted into both rings as a pair of
 * twin nodes. Each crossing is then marked as entering or leaving the other polygon, and those
 * marks are flipped to suit the operation. Contours are traced from each unvisited crossing,
 * switching rings at every crossing. The node flags are shared mutable state, so the order is
 * fixed: InsertIntersections, then AssignEntryExit, then InvertEntry, then TraceContours.
 */
namespace AlnoTo.Layout;

/// <summary>
/// Verknüpft zwei geschlossene Ringe — die Algorithmen der Formenoperationen „Zusammenfügen",
/// „Subtrahieren", „Verschneiden" und „Ausschneiden". Grundlage für die freien Formen
/// (a:custGeom), die aus Formen zusammengefügt oder daraus ausgeschnitten werden können.
/// Die Eingabe ist eine PolyLine-Folge eines geschlossenen Pfades, die Ausgabe ebenso —
/// pfadbasiert, unabhängig von der Vektorgrafik-Engine.
/// </summary>
public static class Pathfinder
{
    /// <summary>
    /// Ring node used for both original vertices and inserted crossings. Neighbor links a crossing
    /// to its twin at the same point in the other ring, and Visited keeps a crossing from starting
    /// a second contour.
    /// </summary>
    private sealed class PfNode
    {
        public double X, Y;
        public bool IsIntersection;
        /// <summary>Einsprung in den geschnittenen Ring (true) oder Ausgang daraus (false) — an jedem Schnittpunkt.</summary>
        public bool Entry;
        public bool Visited;
        public PfNode? Neighbor, Next, Prev;
    }

    /// <summary>
    /// Tolerance for the parallel test, for rejecting hits at edge endpoints, and for merging
    /// nearly equal consecutive output points.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>Verknüpft zwei geschlossene Ringe. Ergebnis: die Ringe der verknüpften Form (0..n, bei Verschneiden auch 0).</summary>
    public static IReadOnlyList<IReadOnlyList<(double X, double Y)>> Combine(
        IReadOnlyList<(double X, double Y)> subject, IReadOnlyList<(double X, double Y)> clip, PathfinderOperation operation)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(clip);
        if (subject.Count < 3) throw new ArgumentException("Ein Vieleck braucht mindestens drei Punkte.", nameof(subject));
        if (clip.Count < 3) throw new ArgumentException("Ein Vieleck braucht mindestens drei Punkte.", nameof(clip));

        // Ausschneiden = (Subjekt ohne Schnitt) + (Schnitt ohne Subjekt)
        if (operation == PathfinderOperation.Exclude)
        {
            // Exclude is assembled from two subtractions with the arguments swapped, and the two
            // ring lists are concatenated without being merged.
            var sOnly = Combine(subject, clip, PathfinderOperation.Subtract);
            var cOnly = Combine(clip, subject, PathfinderOperation.Subtract);
            var all = new List<IReadOnlyList<(double, double)>>(sOnly.Count + cOnly.Count);
            all.AddRange(sOnly); all.AddRange(cOnly);
            return all;
        }

        var sOriginal = BuildRing(subject);
        var cOriginal = BuildRing(clip);
        // The rings are rewired in place, but the arrays still hold only the original vertices, so
        // index 0 is still the first original vertex.
        var count = InsertIntersections(sOriginal, cOriginal);
        // Only crossings strictly inside both edges are counted, so polygons that touch only at
        // vertices or along collinear edges also take the containment path.
        if (count == 0)
            return CombineWithoutIntersections(subject, clip, operation);

        // The subject ring is classified against the clip's raw points, and the clip ring against
        // the subject's raw points.
        AssignEntryExit(sOriginal[0], clip);
        AssignEntryExit(cOriginal[0], subject);

        switch (operation)
        {
            // With Entry true the trace walks forward and with it false backward. Inverting a
            // ring's flags makes the trace follow that ring's part outside the other polygon: both
            // rings for Union, and only the subject for Subtract.
            case PathfinderOperation.Union:
                InvertEntry(sOriginal[0]); InvertEntry(cOriginal[0]); break;
            case PathfinderOperation.Subtract:
                InvertEntry(sOriginal[0]); break;
            case PathfinderOperation.Intersect:
                break; // beide im Einsprung — die gemeinsame Fläche
        }
        return TraceContours(sOriginal);
    }

    /// <summary>Kein einziger Schnittpunkt: Teilmenge, gleich oder getrennt — aus den Punkt-im-Vieleck-Tests abzulesen.</summary>
    private static IReadOnlyList<IReadOnlyList<(double X, double Y)>> CombineWithoutIntersections(
        IReadOnlyList<(double X, double Y)> subject, IReadOnlyList<(double X, double Y)> clip, PathfinderOperation operation)
    {
        // With no edge crossing, testing one vertex per polygon decides containment.
        // Subject-in-clip is checked first and wins if both tests are true.
        bool subjectInClip = PointInPolygon(subject[0], clip);
        bool clipInSubject = PointInPolygon(clip[0], subject);
        if (subjectInClip) return operation switch
        {
            PathfinderOperation.Intersect => [subject],        // Subjekt ganz in der Schnittmenge
            PathfinderOperation.Union => [clip],
            _ => [],                                           // Differenz: nichts Übrig
        };
        if (clipInSubject) return operation switch
        {
            PathfinderOperation.Intersect => [clip],
            PathfinderOperation.Union => [subject],
            PathfinderOperation.Subtract => [subject, clip],  // Subjekt mit ausgeschnittenem Loch
            _ => [],
        };
        return operation switch
        {
            PathfinderOperation.Intersect => [],               // getrennt: leere Schnittmenge
            PathfinderOperation.Union => [subject, clip],
            PathfinderOperation.Subtract => [subject],        // Differenz: unverändert
            _ => [],
        };
    }

    /// <summary>
    /// The array keeps the vertices in input order, so edge i always runs from ring[i] to
    /// ring[i+1].
    /// </summary>
    private static PfNode[] BuildRing(IReadOnlyList<(double X, double Y)> points)
    {
        var ring = new PfNode[points.Count];
        for (var i = 0; i < points.Count; i++)
            ring[i] = new PfNode { X = points[i].X, Y = points[i].Y };
        for (var i = 0; i < points.Count; i++)
        {
            ring[i].Next = ring[(i + 1) % points.Count];
            ring[i].Prev = ring[(i - 1 + points.Count) % points.Count];
        }
        return ring;
    }

    /// <summary>Fügt jeden Kantenschnittpunkt in beide Ringe ein, die beiden Knoten als Nachbarn verknüpft. Ergebnis: Anzahl der Schnittpunkte.</summary>
    private static int InsertIntersections(PfNode[] sOriginal, PfNode[] cOriginal)
    {
        // Hits are collected per original edge and spliced in only after all pairs are tested.
        // Splicing earlier would change Next, so later tests would use split edges.
        var sEdges = new List<(double, PfNode)>[sOriginal.Length];
        var cEdges = new List<(double, PfNode)>[cOriginal.Length];
        for (var i = 0; i < sOriginal.Length; i++) sEdges[i] = new List<(double, PfNode)>();
        for (var i = 0; i < cOriginal.Length; i++) cEdges[i] = new List<(double, PfNode)>();
        var count = 0;
        for (var i = 0; i < sOriginal.Length; i++)
        {
            var si = sOriginal[i]; var sNext = sOriginal[i].Next!;
            for (var j = 0; j < cOriginal.Length; j++)
            {
                var cj = cOriginal[j]; var cNext = cOriginal[j].Next!;
                if (!TrySegmentIntersect(si.X, si.Y, sNext.X, sNext.Y, cj.X, cj.Y, cNext.X, cNext.Y, out var ps, out var pc, out var x, out var y))
                    continue;
                // Two nodes are needed because each ring needs its own Next and Prev links at the
                // crossing.
                var sInter = new PfNode { X = x, Y = y, IsIntersection = true };
                var cInter = new PfNode { X = x, Y = y, IsIntersection = true };
                sInter.Neighbor = cInter; cInter.Neighbor = sInter;
                sEdges[i].Add((ps, sInter));
                cEdges[j].Add((pc, cInter));
                count++;
            }
        }
        SpliceEdgeHits(sOriginal, sEdges);
        SpliceEdgeHits(cOriginal, cEdges);
        return count;
    }

    private static void SpliceEdgeHits(PfNode[] original, List<(double, PfNode)>[] edgeHits)
    {
        for (var i = 0; i < original.Length; i++)
        {
            var hits = edgeHits[i];
            if (hits.Count == 0) continue;
            // Sorting by the edge parameter puts crossings in travel order. For example, hits at
            // 0.7 and 0.2 become from, 0.2, 0.7, to.
            hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var from = original[i];
            var to = from.Next!;
            var last = from;
            foreach (var (_, hit) in hits)
            {
                last.Next = hit; hit.Prev = last; last = hit; // dazwischenschieben
            }
            last.Next = to; to.Prev = last;
        }
    }

    /// <summary>Parameter t des Schnitts für die Kante s, u für die andere; t und u echt innerhalb (0,1) — Endpunkte zählen nicht.</summary>
    private static bool TrySegmentIntersect(double a1x, double a1y, double a2x, double a2y, double b1x, double b1y,
        double b2x, double b2y, out double t, out double u, out double x, out double y)
    {
        t = u = x = y = default;
        var ax = a2x - a1x; var ay = a2y - a1y;
        var bx = b2x - b1x; var by = b2y - b1y;
        // denom is the cross product of the two directions. Example: a (0,0)→(2,0) and b
        // (1,−1)→(1,1) give denom 4, t 0.5, u 0.5, and the point (1,0).
        var denom = ax * by - ay * bx;
        if (Math.Abs(denom) < Epsilon) return false; // parallel
        var dx = b1x - a1x; var dy = b1y - a1y;
        t = (dx * by - dy * bx) / denom;
        u = (dx * ay - dy * ax) / denom;
        // Endpoint hits are rejected so that a crossing through a shared vertex is not inserted
        // twice, once for each adjacent edge.
        if (t <= Epsilon || t >= 1 - Epsilon || u <= Epsilon || u >= 1 - Epsilon) return false;
        x = a1x + t * ax; y = a1y + t * ay;
        return true;
    }

    /// <summary>Vom Anfangspunkt der Kette aus: innerhalb `other`? Am Ring: Wechsel an jedem Schnitt.</summary>
    private static void AssignEntryExit(PfNode first, IReadOnlyList<(double X, double Y)> other)
    {
        // The state starts at whether the first original vertex lies inside the other polygon, and
        // each crossing toggles it. Entry therefore records the state just after the crossing.
        var inside = PointInPolygon((first.X, first.Y), other);
        var node = first;
        do
        {
            if (node.IsIntersection)
            {
                inside = !inside;
                node.Entry = inside;
            }
            node = node.Next!;
        } while (!ReferenceEquals(node, first));
    }

    /// <summary>
    /// Flips every crossing flag on the ring, so a crossing marked as entering becomes one marked
    /// as leaving.
    /// </summary>
    private static void InvertEntry(PfNode first)
    {
        var node = first;
        do
        {
            if (node.IsIntersection) node.Entry = !node.Entry;
            node = node.Next!;
        } while (!ReferenceEquals(node, first));
    }

    private static List<IReadOnlyList<(double X, double Y)>> TraceContours(PfNode[] sOriginal)
    {
        var contours = new List<IReadOnlyList<(double, double)>>();
        // Only subject-ring crossings serve as start points, in ring order.
        var starts = new List<PfNode>();
        var node = sOriginal[0];
        do
        {
            if (node.IsIntersection) starts.Add(node);
            node = node.Next!;
        } while (!ReferenceEquals(node, sOriginal[0]));

        var clipNodes = 0;
        // Counts all nodes of the clip ring by walking it once from the first start's twin.
        var clipNode = starts.Count > 0 ? starts[0].Neighbor! : null;
        if (clipNode != null)
            do { clipNodes++; clipNode = clipNode.Next!; } while (!ReferenceEquals(clipNode, starts[0].Neighbor));

        // This is a step limit per contour. Exceeding it throws rather than looping when the links
        // never lead back to s0. Example: 4 subject vertices, 2 crossings and 6 clip ring nodes give 64.
        var guard = 4 * (sOriginal.Length + starts.Count + clipNodes + 4);
        foreach (var s0 in starts)
        {
            if (s0.Visited) continue;
            var pts = new List<(double, double)>();
            var current = s0;
            var steps = 0;
            do
            {
                pts.Add((current.X, current.Y));
                current.Visited = true;
                // The current node may belong to the clip ring, so marking its twin is what stops
                // the matching subject crossing from starting a duplicate contour.
                current.Neighbor!.Visited = true;
                var forward = current.Entry;
                do
                {
                    current = forward ? current.Next! : current.Prev!;
                    // Each crossing is added once as the end of one run and again as the start of
                    // the next; DedupeConsecutive removes the repeat.
                    pts.Add((current.X, current.Y));
                    if (++steps > guard)
                        throw new InvalidOperationException("Pathfinder: entartete Eingabegeometrie (Ringschluss nicht gefunden).");
                } while (!current.IsIntersection);
                current = current.Neighbor!; // wechselt den Ring
            } while (!ReferenceEquals(current, s0));
            contours.Add(DedupeConsecutive(pts));
        }
        return contours;
    }

    /// <summary>
    /// Drops points within Epsilon of their predecessor, then drops a last point that repeats the
    /// first, leaving an implicitly closed ring.
    /// </summary>
    private static List<(double, double)> DedupeConsecutive(List<(double X, double Y)> points)
    {
        var result = new List<(double, double)>(points.Count);
        foreach (var p in points)
        {
            if (result.Count > 0)
            {
                var last = result[^1];
                if (Math.Abs(last.Item1 - p.X) < Epsilon && Math.Abs(last.Item2 - p.Y) < Epsilon)
                    continue;
            }
            result.Add(p);
        }
        if (result.Count > 1)
        {
            var first = result[0]; var last = result[^1];
            if (Math.Abs(first.Item1 - last.Item1) < Epsilon && Math.Abs(first.Item2 - last.Item2) < Epsilon)
                result.RemoveAt(result.Count - 1);
        }
        return result;
    }

    /// <summary>
    /// Even-odd ray cast toward +X. The half-open y comparison counts each vertex on only one of
    /// its edges and excludes horizontal edges, so the division never has yj equal to yi.
    /// </summary>
    private static bool PointInPolygon((double X, double Y) point, IReadOnlyList<(double X, double Y)> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var (xi, yi) = polygon[i];
            var (xj, yj) = polygon[j];
            if (((yi > point.Y) != (yj > point.Y)) &&
                (point.X < xi + (point.Y - yi) / (yj - yi) * (xj - xi)))
                inside = !inside;
        }
        return inside;
    }
}
