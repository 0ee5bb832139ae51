using System;
using System.Runtime.CompilerServices;
using AlnoTo.Fonts;

namespace FontShaping2;

/// <summary>
/// Threadlokaler Cache der Layout-Parser je Schriftart.
/// </summary>
/// <remarks>
/// Jede Tabelle wird pro Schriftart und Thread höchstens einmal geparst;
/// die Einträge leben nur so lange wie die <see cref="TrueTypeFont"/>-Instanz.
/// </remarks>
internal static class LayoutCache
{
	/// <summary>
	/// Each thread has its own table and parsers, so instances that hold per-call state are never
	/// shared between threads. The cost is that every thread parses again.
	/// </summary>
	[ThreadStatic]
	private static ConditionalWeakTable<TrueTypeFont, CacheEntry>? _fonts;

	/// <summary>
	/// Counted per thread, like the cache itself.
	/// </summary>
	[ThreadStatic]
	private static int _uses;

	/// <summary>Anzahl der bisher ausgeführten Ladevorgänge.</summary>
	internal static int LoadCount => _uses;

	/// <summary>
	/// Liefert den GSUB-Substituierer der angegebenen Schriftart.
	/// </summary>
	/// <returns><c>null</c>, wenn keine nutzbare GSUB-Tabelle vorhanden ist.</returns>
	internal static GsubSubstituter? GetSubstituter(TrueTypeFont font)
	{
		var state = GetState(font);
		// A separate flag, so a font without a usable table (cached as null) is not parsed again
		// on every call.
		if (!state.substituterLoaded)
		{
			state.Substituter = GsubSubstituter.Load(font);
			state.substituterLoaded = true;
			_uses++;
		}
		return state.Substituter;
	}

	/// <summary>Liefert den Positionierer der angegebenen Schriftart.</summary>
	/// <returns>Den geladenen Positionierer oder <c>null</c>.</returns>
	internal static LayoutShaper? GetPositioner(TrueTypeFont font)
	{
		var state = GetState(font);
		if (!state.positionerLoaded)
		{
			state.positioner = LayoutShaper.Load(font);
			state.positionerLoaded = true;
			_uses++;
		}
		return state.positioner;
	}

	/// <summary>Liefert den Cache-Eintrag der Schriftart.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="font"/> ist <c>null</c>.</exception>
	private static CacheEntry GetState(TrueTypeFont font)
	{
		ArgumentNullException.ThrowIfNull(font, nameof(font));
		// A ThreadStatic field gets no initializer on each new thread, so the table is created
		// lazily.
		_fonts ??= new ConditionalWeakTable<TrueTypeFont, CacheEntry>();
		// Keys are held weakly, so the entry does not keep the font alive and is collected along
		// with it.
		return _fonts.GetValue(font, static _ => new CacheEntry());
	}

	/// <summary>
	/// Geparste Layout-Tabellen einer Schriftart.
	/// </summary>
	private sealed class CacheEntry
	{
		/// <summary>Geladener GSUB-Parser, oder <c>null</c>.</summary>
		public GsubSubstituter? Substituter;
		public bool substituterLoaded;
		public LayoutShaper? positioner;
		public bool positionerLoaded;
	}
}
