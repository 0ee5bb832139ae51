/*
 * Plane stored as a unit normal and an offset D, so SignedDistance gives a point's distance,
 * positive on the side the normal points to.
 */
namespace AlnoTo.Layout;

public readonly struct ScenePlane {
	private const double ZeroLength = 1e-12;

	private readonly double _nx;
	private readonly double _ny;
	private readonly double _nz;
	private readonly double _d;

	public ScenePlane(double nx, double ny, double nz, ScenePoint3 pointOnPlane) {
		var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
		// A near-zero normal falls back to a z-up plane through the given point.
		if (len < ZeroLength) {
			_nx = 0;
			_ny = 0;
			_nz = 1;
			_d = -pointOnPlane.Z;
		} else {
			_nx = nx / len;
			_ny = ny / len;
			_nz = nz / len;
			// D is chosen so that SignedDistance is zero at pointOnPlane.
			_d = -(Nx * pointOnPlane.X + Ny * pointOnPlane.Y + Nz * pointOnPlane.Z);
		}
	}

	private ScenePlane(double nx, double ny, double nz, double d) {
		_nx = nx;
		_ny = ny;
		_nz = nz;
		_d = d;
	}

	public double Nx => _nx;

	public double Ny => _ny;

	public double Nz => _nz;

	public double D => _d;

	public double SignedDistance(ScenePoint3 p) => Nx * p.X + Ny * p.Y + Nz * p.Z + D;

	public ScenePlane Flipped() => new(-Nx, -Ny, -Nz, -D);
}
