namespace AlnoTo.Layout;

/// <summary>Ein Verlaufsstopp für Transparenzverläufe: Position (0–1) und
/// Deckkraft (0–1).</summary>
public sealed record OpacityStop(double Position, double Opacity);
