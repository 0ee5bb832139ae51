/*
 * Polygon of at least three vertices with an optional Tag and a plane computed once, in the
 * constructor, from its vertices.
 */
namespace AlnoTo.Layout;

public sealed class ScenePolygon {
	private readonly IReadOnlyList<ScenePoint3> _vertices;
	private readonly ScenePlane _plane;
	private readonly object? _tag;

	public ScenePolygon(IReadOnlyList<ScenePoint3> vertices, object? tag = null) {
		ArgumentNullException.ThrowIfNull(vertices);
		if (vertices.Count < 3) throw new ArgumentException(null, nameof(vertices));
		_vertices = vertices;
		_tag = tag;
		_plane = ComputePlane(vertices);
	}

	public IReadOnlyList<ScenePoint3> Vertices => _vertices;

	public ScenePlane Plane => _plane;

	public object? Tag => _tag;

	/// <summary>
	/// Newell's method sums per-edge terms into a normal whose direction follows the vertex winding
	/// and which tolerates slightly non-planar input. The plane passes through the average of the
	/// vertices.
	/// </summary>
	private static ScenePlane ComputePlane(IReadOnlyList<ScenePoint3> vertices) {
		double nx = 0, ny = 0, nz = 0, sumX = 0, sumY = 0, sumZ = 0;
		var n = vertices.Count;
		for (var i = 0; i < n; i++) {
			var p = vertices[i];
			var q = vertices[(i + 1) % n];
			nx += (p.Y - q.Y) * (p.Z + q.Z);
			ny += (p.Z - q.Z) * (p.X + q.X);
			nz += (p.X - q.X) * (p.Y + q.Y);
			sumX += p.X;
			sumY += p.Y;
			sumZ += p.Z;
		}
		var centroid = new ScenePoint3(sumX / n, sumY / n, sumZ / n);
		return new ScenePlane(nx, ny, nz, centroid);
	}
}
