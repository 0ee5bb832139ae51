namespace AlnoTo.Layout;

/// <summary>Ein Tabulator-Stopp.</summary>
/// <param name="Position">x in Punkten (relativ zum linken Textrand).</param>
/// <param name="Alignment">Siehe <see cref="TabStopAlignment"/>.</param>
/// <param name="AlignmentCharacter">Nur für <see cref="TabStopAlignment.Decimal"/>.</param>
/// <param name="Leader">Optionales Füllzeichen (z.&#160;B. <c>'.'</c> für ein
/// Inhaltsverzeichnis).</param>
public sealed record TabStop(
	double Position,
	TabStopAlignment Alignment = TabStopAlignment.Left,
	char AlignmentCharacter = '.',
	char? Leader = null);

/// <summary>Tabulator-Konfiguration gesamt: explizite Tab-Stops und ein automatischer,
/// regelmäßiger Abstand in Punkten.</summary>
public sealed record TabStopSettings(
	IReadOnlyList<TabStop>? Stops = null,
	double DefaultInterval = 36.0)
{
	/// <summary><c>1,27&#160;cm</c> ≈ die gewohnte Word-Vorgabe von <c>720&#160;twips</c>.</summary>
	public const double DefaultIntervalPoints = 36.0;

	public static TabStopSettings Default { get; } = new();

	/// <summary>
	/// Computed on each access. Null stops and stops with non-finite or negative positions
	/// are dropped.
	/// </summary>
	public IReadOnlyList<TabStop> SortedStops =>
		(Stops ?? Array.Empty<TabStop>())
			.Where(s => s is not null && double.IsFinite(s.Position) && s.Position >= 0)
			.OrderBy(s => s.Position)
			.ToArray();

	/// <summary>
	/// A zero, negative, NaN or infinite interval falls back to 36 points.
	/// </summary>
	public double EffectiveInterval =>
		double.IsFinite(DefaultInterval) && DefaultInterval > 0 ? DefaultInterval : DefaultIntervalPoints;

	/// <summary>Erster <see cref="TabStop"/> rechts der aktuellen
	/// <paramref name="position"/>; gibt es keinen, das nächste Vielfache von
	/// <see cref="EffectiveInterval"/>.</summary>
	public TabStop NextStopAfter(double position)
	{
		foreach (var stop in SortedStops)
		{
			// Strictly greater, so a stop exactly at the current position is skipped.
			if (stop.Position > position)
			{
				return stop;
			}
		}

		double interval = EffectiveInterval;
		// Negative positions count as 0. With interval 36, position 40 gives 72, position 72 gives
		// 108, and position -5 gives 36.
		double nextAutomatic = (Math.Floor(Math.Max(0, position) / interval) + 1) * interval;
		return new TabStop(nextAutomatic);
	}
}
