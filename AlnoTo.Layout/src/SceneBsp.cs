/*
 * Sorts scene polygons back to front for a viewer point using a binary space partition. Build
 * takes the first polygon of each list as the splitter, cuts the rest against its plane with
 * Split, and recurses on the front and back pieces. Collect then walks the tree, emitting the
 * subtree on the viewer's far side, then the splitter, then the near side. Pieces that come from a
 * split keep the original Tag.
 */
namespace AlnoTo.Layout;

public static class SceneBsp {
	private const double DefaultTolerance = 1e-06;

	public static (ScenePolygon? Vorn, ScenePolygon? Hinten) Split(ScenePolygon polygon, ScenePlane plane, double tolerance = DefaultTolerance) {
		ArgumentNullException.ThrowIfNull(polygon);
		var vertices = polygon.Vertices;
		var n = vertices.Count;
		var sd = new double[n];
		var pos = 0;
		var neg = 0;
		for (var i = 0; i < n; i++) {
			sd[i] = plane.SignedDistance(vertices[i]);
			if (sd[i] > tolerance) pos++;
			else if (sd[i] < -tolerance) neg++;
		}
		// Every vertex lies within tolerance of the plane. A coplanar polygon goes to the front
		// when its normal points the same way (dot product zero or more), otherwise to the back.
		if (pos == 0 && neg == 0) {
			var sameDirection = polygon.Plane.Nx * plane.Nx + polygon.Plane.Ny * plane.Ny + polygon.Plane.Nz * plane.Nz;
			return sameDirection >= 0 ? (polygon, null) : (null, polygon);
		}
		// No vertex is clearly behind the plane, so the polygon stays whole; vertices that only
		// touch the plane never force a split.
		if (neg == 0) return (polygon, null);
		if (pos == 0) return (null, polygon);

		var front = new List<ScenePoint3>(n + 1);
		var back = new List<ScenePoint3>(n + 1);
		for (var i = 0; i < n; i++) {
			var a = vertices[i];
			var da = sd[i];
			var b = vertices[(i + 1) % n];
			var db = sd[(i + 1) % n];
			// A vertex within tolerance of the plane is added to both pieces.
			if (da >= -tolerance) front.Add(a);
			if (da <= tolerance) back.Add(a);
			var aFront = da > tolerance;
			var aBack = da < -tolerance;
			var bFront = db > tolerance;
			var bBack = db < -tolerance;
			// Only an edge running from clearly one side to clearly the other is cut. t is where
			// the interpolated distance reaches zero: for example, da 2 and db -1 give t 2/3.
			if ((aFront && bBack) || (aBack && bFront)) {
				var t = da / (da - db);
				var mid = ScenePoint3.Lerp(a, b, t);
				front.Add(mid);
				back.Add(mid);
			}
		}
		// A piece with fewer than three vertices is dropped, which the ScenePolygon constructor
		// would reject anyway.
		ScenePolygon? frontPoly = front.Count >= 3 ? new ScenePolygon(front, polygon.Tag) : null;
		ScenePolygon? backPoly = back.Count >= 3 ? new ScenePolygon(back, polygon.Tag) : null;
		return (frontPoly, backPoly);
	}

	private sealed class BspNode {
		public required ScenePolygon Polygon { get; init; }
		public BspNode? Front { get; set; }
		public BspNode? Back { get; set; }
	}

	public static IReadOnlyList<ScenePolygon> BackToFront(IReadOnlyList<ScenePolygon> polygons, ScenePoint3 viewer, double tolerance = DefaultTolerance) {
		ArgumentNullException.ThrowIfNull(polygons);
		var root = Build(polygons.ToList(), tolerance);
		var result = new List<ScenePolygon>();
		Collect(root, viewer, result);
		return result;
	}

	private static BspNode? Build(List<ScenePolygon> polygons, double tolerance) {
		if (polygons.Count == 0) return null;
		var splitter = polygons[0];
		var plane = splitter.Plane;
		var front = new List<ScenePolygon>();
		var back = new List<ScenePolygon>();
		for (var i = 1; i < polygons.Count; i++) {
			var (vorn, hinten) = Split(polygons[i], plane, tolerance);
			if (vorn is not null) front.Add(vorn);
			if (hinten is not null) back.Add(hinten);
		}
		var knoten = new BspNode { Polygon = splitter };
		knoten.Front = Build(front, tolerance);
		knoten.Back = Build(back, tolerance);
		return knoten;
	}

	private static void Collect(BspNode? node, ScenePoint3 viewer, List<ScenePolygon> result) {
		if (node is null) return;
		var side = node.Polygon.Plane.SignedDistance(viewer);
		// When the viewer is on or in front of the splitter's plane, the back subtree is farther
		// away, so it is emitted first.
		if (side >= 0) {
			Collect(node.Back, viewer, result);
			result.Add(node.Polygon);
			Collect(node.Front, viewer, result);
		} else {
			Collect(node.Front, viewer, result);
			result.Add(node.Polygon);
			Collect(node.Back, viewer, result);
		}
	}
}
