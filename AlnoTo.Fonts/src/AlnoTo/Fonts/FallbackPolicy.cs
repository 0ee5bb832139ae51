using System;

namespace AlnoTo.Fonts;

/// <summary>
/// Legt fest, wie mit fehlenden Glyphen umgegangen wird: ersetzen (<b>Substitute</b>),
/// streng (<b>Strict</b>) oder ersetzen mit einer benannten Last-Resort-Schrift am Ende
/// der Ersatz-Kette per <see cref="LastResort(string)"/>.
/// </summary>
public sealed class FallbackPolicy {
	/// <summary>
	/// Instances only come from the three factories, so Mode is always Substitute or Strict.
	/// </summary>
	private FallbackPolicy(FallbackMode mode, string? lastResortName) { Mode = mode; LastResortName = lastResortName; }

	/// <summary>Modus <b>Substitute</b> ohne Last-Resort-Schrift. Vorgabe von <see cref="FontLibrary.Fallback"/>.</summary>
	public static FallbackPolicy SubstituteAndReport { get; } = new(FallbackMode.Substitute, null);
	/// <summary>Modus <b>Strict</b> ohne Last-Resort-Schrift.</summary>
	public static FallbackPolicy Strict { get; } = new(FallbackMode.Strict, null);
	/// <summary>Modus <b>Substitute</b>; <paramref name="fontName"/> wird bei <see cref="FontLibrary.Resolve"/>
	/// ans Ende der Ersatz-Kette gehängt. Ist der Name dort nicht als nutzbare Schrift registriert,
	/// wird er übergangen.</summary>
	public static FallbackPolicy LastResort(string fontName) {
		ArgumentNullException.ThrowIfNull(fontName);
		// A last-resort policy always substitutes. Only the font name is stored; it is looked up
		// at resolve time.
		return new FallbackPolicy(FallbackMode.Substitute, fontName);
	}

	internal FallbackMode Mode { get; }
	internal string? LastResortName { get; }
}
