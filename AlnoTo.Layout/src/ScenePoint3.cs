/*
 * Immutable 3D point; Lerp returns a at t 0 and b at t 1.
 */
namespace AlnoTo.Layout;

public readonly record struct ScenePoint3(double X, double Y, double Z) {
	public static ScenePoint3 Lerp(ScenePoint3 a, ScenePoint3 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
}
