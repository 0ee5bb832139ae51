namespace AlnoTo.Layout;

/// <summary>
/// Pure-math polygon boolean operations over 2-D coordinate-space points.
/// Inputs and outputs are plain <c>(double X, double Y)</c> tuples.
///
/// <para>
/// Concave polygons on either side are supported. Crossings are computed
/// against the original edges first. The crossing nodes are then linked into
/// both point loops, and the result faces are walked by switching between the
/// two loops at each crossing.
/// </para>
/// </summary>
public static class Pathfinder
{
	/// <summary>
	/// Tolerance for the parallel-edge test, for rejecting crossings at or next to an edge end, and
	/// for merging repeated result points.
	/// </summary>
	private const double Epsilon = 1e-9;
	/// <summary>
	/// One point on a loop. Crossing nodes come in pairs at the same spot, one per loop, tied by
	/// Partner. Forward tells the walk which way to leave a crossing.
	/// </summary>
	private sealed class Node
	{
		public double X, Y;
		public bool IsCrossing, Forward, Visited;
		public Node? Partner;
		public Node? Next;
		public Node? Previous;
	}

	/// <summary>
	/// Compute a boolean combination of two coordinate-space polygons.
	///
	/// <para>
	/// Subtract computes S minus C, Intersect computes S ∩ C, Union computes
	/// S ∪ C, and Exclude computes S ∆ C by combining the contours of the two
	/// one-sided subtractions.
	/// </para>
	/// </summary>
	/// <exception cref="ArgumentNullException">Thrown if either polygon is null.</exception>
	/// <exception cref="ArgumentException">Thrown if either polygon has fewer than 3 points.</exception>
	public static IReadOnlyList<IReadOnlyList<(double X, double Y)>> Combine(IReadOnlyList<(double X, double Y)> subject, IReadOnlyList<(double X, double Y)> clip, PathfinderOperation operation)
	{
		ArgumentNullException.ThrowIfNull(subject);
		ArgumentNullException.ThrowIfNull(clip);
		if (subject.Count < 3) throw new ArgumentException(LayoutStringTable.Hz(), nameof(subject));
		if (clip.Count < 3) throw new ArgumentException(LayoutStringTable.Hz(), nameof(clip));

		// Each subtraction checks its inputs again. The two results are listed side by side and
		// are not merged.
		if (operation == PathfinderOperation.Exclude)
		{
			var s_minus_c = Combine(subject, clip, PathfinderOperation.Subtract);
			var c_minus_s = Combine(clip, subject, PathfinderOperation.Subtract);
			var combined = new List<IReadOnlyList<(double X, double Y)>>(s_minus_c.Count + c_minus_s.Count);
			combined.AddRange(s_minus_c);
			combined.AddRange(c_minus_s);
			return combined;
		}

		var arenaA = BuildFromTuples(subject);
		var arenaB = BuildFromTuples(clip);
		if (ExtractIntersections(arenaA, arenaB) == 0)
			return NoCrossing(subject, clip, operation);

		// Label each crossing node on either loop against the opposite polygon.
		LabelOppTogOnArena(arenaA[0], clip);
		LabelOppTogOnArena(arenaB[0], subject);
		// After labelling, Forward is true where the stretch leaving a crossing lies inside the
		// other polygon. Intersect keeps those stretches on both loops. Union flips both loops to
		// keep the outside stretches. Subtract flips only the subject, keeping subject outside
		// clip and clip inside subject.
		switch (operation)
		{
			case PathfinderOperation.Union:
				ToggleMySide(arenaA[0]);
				ToggleMySide(arenaB[0]);
				break;
			case PathfinderOperation.Subtract:
				ToggleMySide(arenaA[0]);
				break;
			case PathfinderOperation.Intersect:
				break;
		}

		return WalkArena(arenaA);
	}

	/// <summary>
	/// Fast-path used when the two boundaries never cross. Empty results and
	/// the input polygons are handed back directly, with no allocation beyond
	/// the wrapping list.
	/// </summary>
	private static IReadOnlyList<IReadOnlyList<(double X, double Y)>> NoCrossing(IReadOnlyList<(double X, double Y)> subject, IReadOnlyList<(double X, double Y)> clip, PathfinderOperation operation)
	{
		// With no edges crossing, one vertex decides whether the whole polygon lies inside the
		// other.
		var subjectInClip = PointInPolygon(subject[0], clip);
		var clipInSubject = PointInPolygon(clip[0], subject);

		if (subjectInClip)
		{
			return operation switch
			{
				PathfinderOperation.Intersect => new IReadOnlyList<(double X, double Y)>[] { subject },
				PathfinderOperation.Union => new IReadOnlyList<(double X, double Y)>[] { clip },
				PathfinderOperation.Subtract => [],
				_ => [],
			};
		}
		if (clipInSubject)
		{
			return operation switch
			{
				PathfinderOperation.Intersect => new IReadOnlyList<(double X, double Y)>[] { clip },
				PathfinderOperation.Union => new IReadOnlyList<(double X, double Y)>[] { subject },
				PathfinderOperation.Subtract => [subject, clip],
				_ => [],
			};
		}
		// Fully disjoint.
		return operation switch
		{
			PathfinderOperation.Intersect => [],
			PathfinderOperation.Union => [subject, clip],
			PathfinderOperation.Subtract => new IReadOnlyList<(double X, double Y)>[] { subject },
			_ => [],
		};
	}

	/// <summary>
	/// Builds a circular doubly linked loop. The modulo wraps the ends, so with 4 points node 0 has
	/// node 3 as Previous.
	/// </summary>
	private static Node[] BuildFromTuples(IReadOnlyList<(double X, double Y)> points)
	{
		var arr = new Node[points.Count];
		for (var i = 0; i < points.Count; i++)
			arr[i] = new Node { X = points[i].X, Y = points[i].Y };
		for (var i = 0; i < points.Count; i++)
		{
			arr[i].Next = arr[(i + 1) % points.Count];
			arr[i].Previous = arr[((i - 1) + points.Count) % points.Count];
		}
		return arr;
	}

	/// <summary>
	/// Tests every edge of one loop against every edge of the other. Hits are only collected here
	/// and inserted afterwards, so each test runs on the original vertex-to-vertex edge.
	/// </summary>
	private static int ExtractIntersections(Node[] a, Node[] b)
	{
		var edgeHitsOnA = new List<(double t, Node node)>[a.Length];
		var edgeHitsOnB = new List<(double t, Node node)>[b.Length];
		for (var i = 0; i < a.Length; i++) edgeHitsOnA[i] = new List<(double, Node)>();
		for (var i = 0; i < b.Length; i++) edgeHitsOnB[i] = new List<(double, Node)>();

		var crossings = 0;
		for (var ia = 0; ia < a.Length; ia++)
		{
			var aA = a[ia]; var aB = a[ia].Next!;
			for (var ib = 0; ib < b.Length; ib++)
			{
				var bA = b[ib]; var bB = b[ib].Next!;
				if (!SegIntersect(aA.X, aA.Y, aB.X, aB.Y, bA.X, bA.Y, bB.X, bB.Y,
					out var tA, out var tB, out var mx, out var my))
					continue;

				var nodeA = new Node { X = mx, Y = my, IsCrossing = true };
				var nodeB = new Node { X = mx, Y = my, IsCrossing = true };
				nodeA.Partner = nodeB; nodeB.Partner = nodeA;
				edgeHitsOnA[ia].Add((tA, nodeA));
				edgeHitsOnB[ib].Add((tB, nodeB));
				crossings++;
			}
		}

		InsertNodesIntoLoop(a, edgeHitsOnA);
		InsertNodesIntoLoop(b, edgeHitsOnB);
		return crossings;
	}

	private static void InsertNodesIntoLoop(Node[] arena, List<(double t, Node node)>[] edgeHits)
	{
		for (var ia = 0; ia < arena.Length; ia++)
		{
			var hits = edgeHits[ia];
			if (hits.Count == 0) continue;
			// Sorting by edge parameter puts several crossings on one edge in travel order.
			hits.Sort((x, y) => x.t.CompareTo(y.t));
			var edgeStart = arena[ia];
			var originalEnd = edgeStart.Next!;

			var current = edgeStart;
			foreach (var (_, node) in hits)
			{
				current.Next = node;
				node.Previous = current;
				current = node;
			}
			current.Next = originalEnd;
			originalEnd.Previous = current;
		}
	}

	/// <summary>
	/// Solves a + tA·r = c + tB·s. For example, (0,0)-(2,0) against (1,-1)-(1,1) gives denom 4, tA
	/// = tB = 0.5 and the point (1,0).
	/// </summary>
	private static bool SegIntersect(double ax, double ay, double bx, double by,
		double cx, double cy, double dx, double dy,
		out double tA, out double tB, out double mx, out double my)
	{
		tA = tB = mx = my = 0;
		var rX = bx - ax; var rY = by - ay;
		var sX = dx - cx; var sY = dy - cy;
		var denom = rX * sY - rY * sX;
		if (Math.Abs(denom) < Epsilon) return false;
		var qpx = cx - ax; var qpY = cy - ay;
		tA = (qpx * sY - qpY * sX) / denom;
		tB = (qpx * rY - qpY * rX) / denom;
		// Only strict interior hits count, so touching at or within Epsilon of an edge end gives
		// no crossing. Parallel edges were already rejected above.
		if (tA <= Epsilon || tA >= 1 - Epsilon || tB <= Epsilon || tB >= 1 - Epsilon)
			return false;
		mx = ax + tA * rX; my = ay + tA * rY;
		return true;
	}

	private static void LabelOppTogOnArena(Node start, IReadOnlyList<(double X, double Y)> other)
	{
		// The start vertex itself is never a crossing node. Initialise by
		// testing its containment in the other polygon; each crossing then
		// flips the answer.
		var tog0 = PointInPolygon((start.X, start.Y), other);
		var n = start;
		do
		{
			// After the flip, tog0 tells whether the stretch leaving this crossing lies inside the
			// other polygon.
			if (n.IsCrossing) { tog0 = !tog0; n.Forward = tog0; }
			n = n.Next!;
		} while (!ReferenceEquals(n, start));
	}

	private static void ToggleMySide(Node start)
	{
		var n = start;
		do
		{
			if (n.IsCrossing) n.Forward = !n.Forward;
			n = n.Next!;
		} while (!ReferenceEquals(n, start));
	}

	private static List<IReadOnlyList<(double X, double Y)>> WalkArena(Node[] arena)
	{
		var results = new List<IReadOnlyList<(double X, double Y)>>();
		var crossingEntries = new List<Node>();
		var n = arena[0];
		do
		{
			if (n.IsCrossing) crossingEntries.Add(n);
			n = n.Next!;
		} while (!ReferenceEquals(n, arena[0]));

		// The clip loop is reached through the crossing partners, so its nodes count toward the
		// budget as well.
		var clipNodeCount = 0;
		if (crossingEntries.Count > 0)
		{
			var clipStart = crossingEntries[0].Partner!;
			var c = clipStart;
			do
			{
				clipNodeCount++;
				c = c.Next!;
			} while (!ReferenceEquals(c, clipStart));
		}

		// Guards against an endless walk. With 4 subject vertices, 2 crossings and a 4-vertex clip
		// (6 clip nodes) the limit is 4 × (4 + 2 + 6 + 4) = 64 steps per face.
		var stepBudgetPerFace = 4 * (arena.Length + crossingEntries.Count + clipNodeCount + 4);
		foreach (var entry in crossingEntries)
		{
			if (entry.Visited) continue;
			var contour = new List<(double X, double Y)>();
			var cur = entry;
			var steps = 0;
			do
			{
				contour.Add((cur.X, cur.Y));
				cur.Visited = true;
				// Marking both twins keeps a face from being walked again.
				cur.Partner!.Visited = true;

				var goForward = cur.Forward;
				do
				{
					cur = goForward ? cur.Next! : cur.Previous!;
					// The crossing reached here is added, and its partner adds the same point
					// again on the next pass; CollapseDegenerate drops the repeat.
					contour.Add((cur.X, cur.Y));
					if (++steps > stepBudgetPerFace)
						throw new InvalidOperationException(LayoutStringTable.hA());
				} while (!cur.IsCrossing);

				cur = cur.Partner!;
			} while (!ReferenceEquals(cur, entry));
			results.Add(CollapseDegenerate(contour));
		}
		return results;
	}

	/// <summary>
	/// Drops points within Epsilon of the previous one, and a last point that repeats the first.
	/// </summary>
	private static List<(double X, double Y)> CollapseDegenerate(List<(double X, double Y)> points)
	{
		var collapsed = new List<(double X, double Y)>(points.Count);
		foreach (var p in points)
		{
			if (collapsed.Count > 0)
			{
				var prev = collapsed[^1];
				if (Math.Abs(prev.X - p.X) < Epsilon && Math.Abs(prev.Y - p.Y) < Epsilon)
					continue;
			}
			collapsed.Add(p);
		}
		if (collapsed.Count > 1)
		{
			var first = collapsed[0];
			var last = collapsed[^1];
			if (Math.Abs(first.X - last.X) < Epsilon && Math.Abs(first.Y - last.Y) < Epsilon)
				collapsed.RemoveAt(collapsed.Count - 1);
		}
		return collapsed;
	}

	private static bool PointInPolygon((double X, double Y) point, IReadOnlyList<(double X, double Y)> polygon)
	{
		var inside = false;
		var polygonPointCount = polygon.Count;
		for (int i = 0, j = polygonPointCount - 1; i < polygonPointCount; j = i++)
		{
			var xi = polygon[i]; var xj = polygon[j];
			// Skips edges that don't span the horizontal through the point, which also keeps
			// horizontal edges out of the division.
			if ((xi.Y > point.Y) == (xj.Y > point.Y)) continue;
			var atX = (point.Y - xi.Y) / (xj.Y - xi.Y) * (xj.X - xi.X) + xi.X;
			// Even-odd rule: each edge crossed to the right of the point flips the answer.
			if (point.X < atX) inside = !inside;
		}
		return inside;
	}
}
