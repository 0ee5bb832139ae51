namespace AlnoTo.Layout;

/// <summary>
/// Umbruch-Steuerung eines Layout-Objekts im Textfluss: zusammenhalten, mit dem naechsten Objekt
/// zusammenhalten, Umbruch davor/danach und Mindestzahl zusammengehaltener Zeilen.
/// </summary>
public sealed record FlowBreakControl(
	bool KeepTogether = false,
	bool KeepWithNext = false,
	bool BreakBefore = false,
	bool BreakAfter = false,
	int MinLinesTogether = 0)
{
	/// <summary>
	/// True only when every setting has its default. Any non-zero MinLinesTogether, even a negative
	/// one, counts as set.
	/// </summary>
	public bool IsEmpty => !KeepTogether && !KeepWithNext && !BreakBefore && !BreakAfter && MinLinesTogether == 0;
}
