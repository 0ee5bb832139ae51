namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Shape effect graph (<c>effectLst</c>): optional
/// outer/inner shadow, glow, soft edge, reflection and 3-D shape settings.  Any
/// reference member may be null; <see cref="DrawingMlEffects.None"/> indicates absence.
/// </summary>
public sealed record DrawingMlEffects(
	DrawingMlShadow? OuterShadow = null, DrawingMlShadow? InnerShadow = null,
	DrawingMlGlow? Glow = null, double SoftEdgePt = 0,
	DrawingMlReflection? Reflection = null, DrawingMlShape3D? Shape3D = null)
{
	/// <summary>Canonical empty effect list.</summary>
	public static DrawingMlEffects None { get; } = new();
}
