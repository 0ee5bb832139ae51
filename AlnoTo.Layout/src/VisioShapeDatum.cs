using System;

namespace AlnoTo.Layout;

/// <summary>Represents a user-defined Visio shape datum row (Shape Data panel).</summary>
public sealed record VisioShapeDatum
	(
	String Name,
	String Label,
	String Value
)
	{
	public String? Prompt { get; init; }
	/// <summary>
	/// Type is 0 unless set. Prompt, Format and SortKey stay null.
	/// </summary>
	public Int32 Type     { get; init; }
	public String? Format { get; init; }
	public String? SortKey { get; init; }
	}
