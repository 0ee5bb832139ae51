/*
 * Immutable record for one hyperlink on a Visio shape: Name and Address come from the constructor,
 * and the other fields are optional init-only values.
 */
using System;

namespace AlnoTo.Layout;

/// <summary>Represents a Visio shape hyperlink.</summary>
public sealed record VisioHyperlink
	(
	String Name,
	String Address
)
	{
	public String? Description { get; init; }
	public String? SubAddress  { get; init; }
	public String? Frame       { get; init; }
	public Boolean NewWindow   { get; init; }
	public Boolean IsDefault   { get; init; }
	}
