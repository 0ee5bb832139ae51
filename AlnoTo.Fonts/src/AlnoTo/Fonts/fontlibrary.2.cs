using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Register der Schriften der Anwendung: Name → <see cref="PhysicalFont"/>, dazu logische
/// Namen per <see cref="Define"/> mit Primärschrift, Ersatz-Kette und
/// <see cref="FallbackPolicy"/>. Die Standard-14-Schriften sind als
/// <see cref="Standard14Fonts"/>-Bytes vorgeladen; ein <see cref="IFontProvider"/> ist optional.
/// </summary>
public sealed class FontLibrary {
	/// <summary>
	/// A null value means the name is known but unusable. Lookups here and in _logical ignore case.
	/// </summary>
	private readonly Dictionary<string, PhysicalFont?> _physical = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, LogicalDefinition> _logical = new(StringComparer.OrdinalIgnoreCase);
	private IFontProvider? _provider;

	/// <summary>Vorgabe für alle Auflösungen, deren Definition keine eigene Policy setzt; Standard ist <see cref="FallbackPolicy.SubstituteAndReport"/>.</summary>
	public FallbackPolicy Fallback { get; set; } = FallbackPolicy.SubstituteAndReport;

	/// <summary>Legt die Registry mit den eingebetteten Standard-14-Schriften unter ihren Basisnamen an; weitere Schriften kommen per <see cref="Add(string, ReadOnlyMemory{byte})"/> oder über <see cref="UseProvider"/>.</summary>
	public FontLibrary() {
		foreach (StandardFont standardFont in Enum.GetValues<StandardFont>()) {
			// Standard fonts are plain entries, so Remove and Add can replace them too.
			_physical[Standard14Fonts.BaseFontName(standardFont)] = PhysicalFont.Standard(standardFont);
		}
	}

	/// <summary>Setzt den <see cref="IFontProvider"/>; er wird bei <see cref="Resolve"/> nur für Namen gefragt, die weder per <see cref="Add(string, ReadOnlyMemory{byte})"/>
	/// registriert noch per <see cref="Define"/> definiert sind.</summary>
	public void UseProvider(IFontProvider provider) { ArgumentNullException.ThrowIfNull(provider); _provider = provider; }

	/// <summary>Prüft, ob der Name als Schrift registriert oder per <see cref="Define"/> definiert ist —
	/// fragt keinen <see cref="IFontProvider"/>.</summary>
	public bool Knows(string name) { ArgumentNullException.ThrowIfNull(name); return _physical.ContainsKey(name) || _logical.ContainsKey(name); }

	/// <summary>
	/// Registriert eine <b>eingebettete</b> Schrift unter dem Namen. Nicht einbettbare oder kaputte
	/// Daten (<see cref="InvalidDataException"/>) bleiben als bekannt, aber nicht nutzbar registriert.
	/// </summary>
	/// <param name="name">Schriftname.</param>
	/// <param name="fontBytes">TrueType-/OpenType-Rohdaten.</param>
	public void Add(string name, ReadOnlyMemory<byte> fontBytes) {
		ArgumentNullException.ThrowIfNull(name);
		try {
			var font = PhysicalFont.Embedded(fontBytes);
			// A font that parses but is not embeddable is stored as null, the same as broken data.
			_physical[name] = font.IsEmbeddable ? font : null;
		} catch (InvalidDataException) { _physical[name] = null; } // kaputter Inhalt = bekannt, aber nicht nutzbar
	}

	/// <summary>Registriert eine der Standard-14-Schriften unter dem angegebenen Namen
	/// — zusätzlich zu ihrem Basisnamen.</summary>
	public void Add(string name, StandardFont font) { ArgumentNullException.ThrowIfNull(name); _physical[name] = PhysicalFont.Standard(font); }

	/// <summary>Entfernt Schrift und Definition des Namens; liefert true, wenn eines davon bestand.</summary>
	public bool Remove(string name) {
		ArgumentNullException.ThrowIfNull(name);
		var had = _physical.Remove(name);
		// The bitwise OR ensures both maps are cleared even when the first removal succeeds.
		had |= _logical.Remove(name);
		return had;
	}

	/// <summary>
	/// Bindet einen <b>logischen</b> Namen an eine Primärschrift, optionale Ersatzschriften und
	/// eine eigene <see cref="FallbackPolicy"/> (sonst gilt <see cref="Fallback"/>).
	/// Eine bestehende Definition zu <paramref name="logicalName"/> wird ersetzt.
	/// </summary>
	public void Define(string logicalName, string primary, IReadOnlyList<string>? fallbacks = null, FallbackPolicy? fallback = null) {
		ArgumentNullException.ThrowIfNull(logicalName); ArgumentNullException.ThrowIfNull(primary);
		_logical[logicalName] = new LogicalDefinition(primary, fallbacks ?? [], fallback);
	}

	/// <summary>Alle registrierten Namen (Schriften &amp; logische), ohne Duplikate und ohne feste Reihenfolge.</summary>
	public IReadOnlyCollection<string> Names => _physical.Keys.Concat(_logical.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>
	/// Löst einen Namen zu einer <see cref="ResolvedFont"/> auf: Ist er weder registriert noch
	/// definiert, wird zuerst der <see cref="IFontProvider"/> gefragt. Ein logischer Name liefert
	/// Primärschrift, die nutzbaren Ersatzschriften und die Last-Resort-Schrift seiner
	/// <see cref="FallbackPolicy"/>; ein Schriftname liefert die Schrift mit dem Modus von
	/// <see cref="Fallback"/>. Unbekannte oder unbrauchbare Namen werfen <see cref="ArgumentException"/>.
	/// </summary>
	public ResolvedFont Resolve(string name) {
		ArgumentNullException.ThrowIfNull(name);
		// The provider is asked only for names unknown to both maps. Its result goes through Add,
		// so unusable data is stored as null and the provider is not asked again for that name.
		LoadFromProvider(name);
		// A logical name takes precedence over a font registered under the same name.
		if (_logical.TryGetValue(name, out var definition)) {
			// The primary only has to be registered. If it is unusable, the first usable fallback
			// becomes the resolved primary instead.
			LoadFromProvider(definition.Primary);
			if (!_physical.ContainsKey(definition.Primary)) {
				throw new ArgumentException($"Unbekannter Font-Name '{definition.Primary}' (Primaerschrift von '{name}'). Bekannte Namen: {string.Join(", ", Names)}", nameof(name));
			}
			var policy = definition.Fallback ?? Fallback;
			var chain = new List<string> { definition.Primary };
			chain.AddRange(definition.Fallbacks);
			if (policy.LastResortName is not null) {
				// The last-resort font always goes after the explicit fallbacks.
				chain.Add(policy.LastResortName);
			}

			// nur registrierte, nutzbare Schriften der Kette übernehmen
			var materialized = new List<PhysicalFont>();
			// Unknown and unusable names in the chain are skipped silently. Duplicates are kept.
			foreach (var fontName in chain) {
				LoadFromProvider(fontName);
				if (_physical.TryGetValue(fontName, out var candidate) && candidate is not null) {
					materialized.Add(candidate);
				}
			}
			if (materialized.Count == 0) {
				throw new ArgumentException($"Font-Name '{name}' ist registriert, aber nicht nutzbar (kaputt/CID-keyed CFF oder leere Kette).", nameof(name));
			}
			return new ResolvedFont(materialized[0], [.. materialized.Skip(1)], policy.Mode);
		}
		if (_physical.TryGetValue(name, out var physical)) {
			if (physical is null) {
				throw new ArgumentException($"Font-Name '{name}' ist registriert, aber nicht nutzbar (kaputt/CID-keyed CFF oder leere Kette).", nameof(name));
			}
			// A plain font name has no fallback list and uses the library-wide mode.
			return new ResolvedFont(physical, null, Fallback.Mode);
		}
		throw new ArgumentException($"Unbekannter Font-Name '{name}'. Bekannte Namen: {string.Join(", ", Names)}", nameof(name));
	}

	private void LoadFromProvider(string name) {
		if (_provider is not null && !_physical.ContainsKey(name) && !_logical.ContainsKey(name)
			&& _provider.TryGetFont(name, out var provided)) {
			Add(name, provided); // einmal materialisiert, danach aus der Registry
		}
	}

	/// <summary>Logischer Name: Primärschrift, Ersatz-Kette und optionale eigene <see cref="FallbackPolicy"/>; null erbt die Vorgabe <see cref="Fallback"/>.</summary>
	private sealed record LogicalDefinition(string Primary, IReadOnlyList<string> Fallbacks, FallbackPolicy? Fallback);
}
