/*
 * Wraps either a standard PDF font or a parsed embedded font program, measures text with it, and
 * tracks which glyphs and ligature texts a document uses so the font can later be written out.
 * FontRegistry hands out one PdfFont per standard font and per distinct font-byte hash and
 * embedding mode, so repeated requests share the same usage state. A PdfFont converts implicitly
 * to a PhysicalFont through Neutral, and a static weak table maps that PhysicalFont back to its
 * PdfFont, which HandleForStyle uses to recover the same instance with its settings. Shaping goes
 * through GSUB features when extra feature tags are set, otherwise through the font's own ligature
 * substitution.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Pdf;

public sealed class PdfFont
{
	readonly StandardFont standardFontValue;

	readonly TrueTypeFont fontProgram;

	readonly bool embedFull;

	readonly string fontKey;

	readonly HashSet<int> usedGlyphIds = new HashSet<int>();

	/// <summary>
	/// Static and shared by all instances: maps each PhysicalFont published by Neutral back to its
	/// PdfFont; keys are held weakly, so an entry disappears once its PhysicalFont is collected.
	/// </summary>
	static readonly ConditionalWeakTable<PhysicalFont, PdfFont> origins = new ConditionalWeakTable<PhysicalFont, PdfFont>();

	/// <summary>
	/// Maps the glyph id of a ligature or substituted glyph to the source text it stands for; a
	/// later recording for the same glyph overwrites the earlier one.
	/// </summary>
	readonly Dictionary<int, string> ligatureText = new Dictionary<int, string>();

	private bool discretionaryLigatures;

	private bool standardLigatures = true;

	private string[] openTypeFeatures = System.Array.Empty<string>();

	private PhysicalFont neutral;

	public bool IsEmbedded => fontProgram != null;

	public bool EmbedFullFont => embedFull;

	public StandardFont StandardFontValue => standardFontValue;

	/// <summary>
	/// Throws for standard fonts, which have no font program.
	/// </summary>
	public TrueTypeFont Program => fontProgram ?? throw new System.InvalidOperationException(Strings.StringTable.ea());

	public string EmbeddedFontKey => fontKey;

	public HashSet<int> UsedGlyphIds => usedGlyphIds;

	/// <summary>
	/// Created lazily; CompareExchange lets only the first of concurrent callers publish its
	/// instance, and only that winner is entered in origins, so every caller gets the same object
	/// back.
	/// </summary>
	public PhysicalFont Neutral
	{
		get
		{
			PhysicalFont physicalFont = neutral;
			if (physicalFont != null)
			{
				return physicalFont;
			}
			PhysicalFont physicalFont2 = (IsEmbedded ? PhysicalFont.Embedded(fontProgram, EmbedFullFont) : PhysicalFont.Standard(standardFontValue));
			PhysicalFont physicalFont3 = System.Threading.Interlocked.CompareExchange(ref neutral, physicalFont2, null);
			if (physicalFont3 != null)
			{
				return physicalFont3;
			}
			origins.AddOrUpdate(physicalFont2, this);
			return physicalFont2;
		}
	}

	public PdfFont(StandardFont standardFont)
	{
		standardFontValue = standardFont;
		fontProgram = null;
		fontKey = null;
	}

	public PdfFont(TrueTypeFont program, string embeddedFontKey, bool embedFullFont = false)
	{
		standardFontValue = (StandardFont)0;
		fontProgram = program;
		fontKey = embeddedFontKey;
		embedFull = embedFullFont;
	}

	public static implicit operator PhysicalFont(PdfFont font)
	{
		System.ArgumentNullException.ThrowIfNull(font, Strings.StringTable.eB());
		return font.Neutral;
	}

	/// <summary>
	/// Returns null for any PhysicalFont that was not published through some PdfFont's Neutral
	/// property.
	/// </summary>
	public static PdfFont HerkunftVon(PhysicalFont schrift)
	{
		if (!origins.TryGetValue(schrift, out var value))
		{
			return null;
		}
		return value;
	}

	public double Measure(string text, double size)
	{
		return IsEmbedded ? fontProgram.MeasureText(text, size) : Standard14Fonts.Measure(standardFontValue, text, size);
	}

	/// <summary>
	/// Requires an embedded font, since the font program is dereferenced; glyphs already in the set
	/// are simply kept once.
	/// </summary>
	public void RecordCodepointUsage(string text)
	{
		IEnumerable<int> enumerable = fontProgram.GlyphIdsForText(text);
		foreach (int item in enumerable)
		{
			UsedGlyphIds.Add(item);
		}
	}

	public void RecordGlyphUsage(IEnumerable<int> glyphIds)
	{
		foreach (int glyphId in glyphIds)
		{
			UsedGlyphIds.Add(glyphId);
		}
	}

	public Dictionary<int, string> LigatureText => ligatureText;

	public bool UseDiscretionaryLigatures
	{
		get
		{
			return discretionaryLigatures;
		}
		set
		{
			discretionaryLigatures = value;
		}
	}

	public bool UseStandardLigatures
	{
		get
		{
			return standardLigatures;
		}
		set
		{
			standardLigatures = value;
		}
	}

	public IReadOnlyCollection<string> OpenTypeFeatures
	{
		get
		{
			return openTypeFeatures;
		}
		set
		{
			openTypeFeatures = NormalizeFeatureTags(value);
		}
	}

	/// <summary>
	/// Drops null and blank tags, trims the rest and removes exact duplicates while keeping
	/// first-seen order; for example [" liga", "liga", "", "kern"] becomes ["liga", "kern"].
	/// </summary>
	private static string[] NormalizeFeatureTags(IReadOnlyCollection<string> tags)
	{
		if (tags == null || tags.Count == 0)
		{
			return System.Array.Empty<string>();
		}
		HashSet<string> hashSet = new HashSet<string>(System.StringComparer.Ordinal);
		List<string> list = new List<string>(tags.Count);
		foreach (string tag in tags)
		{
			if (!string.IsNullOrWhiteSpace(tag))
			{
				string text = tag.Trim();
				if (hashSet.Add(text))
				{
					list.Add(text);
				}
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Builds the tag list handed to GSUB: the standard-ligature tag first if enabled, then the
	/// discretionary one, then configured tags not already included; the capacity allows for the
	/// two flag tags.
	/// </summary>
	private string[] ActiveFeatureTags()
	{
		List<string> list = new List<string>(openTypeFeatures.Length + 2);
		if (UseStandardLigatures)
		{
			list.Add(Strings.StringTable.eb());
		}
		if (UseDiscretionaryLigatures)
		{
			list.Add(Strings.StringTable.eC());
		}
		string[] array = openTypeFeatures;
		foreach (string item in array)
		{
			if (!list.Contains(item))
			{
				list.Add(item);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// True only for an embedded font with at least one configured feature tag whose program has
	/// GSUB; the ligature flags alone never make this true.
	/// </summary>
	public bool HasGsubFeatures
	{
		get
		{
			if (IsEmbedded && openTypeFeatures.Length != 0)
			{
				return AlnoTo.Text.Satz.GsubFunktionen.HasGsub(fontProgram);
			}
			return false;
		}
	}

	public bool AppliesGsub => HasLigatures || HasGsubFeatures;

	/// <summary>
	/// Standard ligatures count when enabled and present in the font; failing that, discretionary
	/// ligatures count when enabled and present. Standard fonts never report ligatures.
	/// </summary>
	public bool HasLigatures
	{
		get
		{
			if (IsEmbedded)
			{
				if (!UseStandardLigatures || !fontProgram.HasLigatures)
				{
					if (UseDiscretionaryLigatures)
					{
						return fontProgram.HasDiscretionaryLigatures;
					}
					return false;
				}
				return true;
			}
			return false;
		}
	}

	/// <summary>Wendet die aktiven GSUB-Merkmale auf die Zeichenfolge an und liefert
	/// die daraus entstehenden auszugebenden Glyphen-Kennungen. Sind keine Merkmale aktiv,
	/// entspricht das einfachen Codepunkt-Glyphen.</summary>
	public IReadOnlyList<int> LigatedGlyphIds(string text)
	{
		// One glyph per Unicode scalar value, so a surrogate pair maps to a single glyph.
		List<int> list = new List<int>();
		foreach (System.Text.Rune item in text.EnumerateRunes())
		{
			list.Add(fontProgram.GidForCodepoint(item.Value));
		}
		// The GSUB path takes precedence over the plain ligature path, which in turn is used only
		// when HasLigatures holds.
		if (HasGsubFeatures)
		{
			return AlnoTo.Text.Satz.GsubFunktionen.ApplyGsubFeatures(fontProgram, list, ActiveFeatureTags());
		}
		if (!HasLigatures)
		{
			return list;
		}
		// Each run carries its output glyph; only the glyphs are kept here, the run spans are
		// dropped.
		IReadOnlyList<GlyphSubstitution.Run> readOnlyList = fontProgram.ApplyLigatures(list, UseDiscretionaryLigatures);
		List<int> list2 = new List<int>(readOnlyList.Count);
		foreach (GlyphSubstitution.Run item2 in readOnlyList)
		{
			list2.Add(item2.Glyph);
		}
		return list2;
	}

	/// <summary>Trägt in <see cref="UsedGlyphIds" /> die tatsächlich verwendeten Glyphen
	/// ein und merkt die auflösbare Ligatur-Textdarstellung, damit die Textgewinnung die
	/// zugehörigen Zeichenfolgen liefern kann.</summary>
	public void RecordLigatureUsage(string text)
	{
		// Mirrors the shaping choice in LigatedGlyphIds so the recorded glyphs match what is
		// emitted.
		if (HasGsubFeatures)
		{
			List<int> list = new List<int>();
			foreach (System.Text.Rune item in text.EnumerateRunes())
			{
				list.Add(fontProgram.GidForCodepoint(item.Value));
			}
			int[] array = text.EnumerateRunes().Select(rune => rune.Value).ToArray();
			IReadOnlyList<int> readOnlyList = AlnoTo.Text.Satz.GsubFunktionen.ApplyGsubFeatures(fontProgram, list, ActiveFeatureTags());
			foreach (int item2 in readOnlyList)
			{
				UsedGlyphIds.Add(item2);
			}
			// Text is recorded only for one-to-one substitutions, where output position i still
			// corresponds to code point i; with three inputs giving three outputs and only index 1
			// changed, the new glyph maps to the character at input index 1. When lengths differ,
			// glyphs are recorded but no text.
			if (readOnlyList.Count == list.Count)
			{
				for (int i = 0; i < readOnlyList.Count && i < array.Length; i++)
				{
					if (readOnlyList[i] != list[i])
					{
						LigatureText[readOnlyList[i]] = char.ConvertFromUtf32(array[i]);
					}
				}
			}
		}
		else
		{
			// Without GSUB features or ligatures nothing is recorded, not even plain glyphs.
			if (!HasLigatures)
			{
				return;
			}
			List<int> list2 = new List<int>();
			foreach (System.Text.Rune item3 in text.EnumerateRunes())
			{
				list2.Add(fontProgram.GidForCodepoint(item3.Value));
			}
			int[] array2 = text.EnumerateRunes().Select(rune => rune.Value).ToArray();
			IReadOnlyList<GlyphSubstitution.Run> readOnlyList2 = fontProgram.ApplyLigatures(list2, UseDiscretionaryLigatures);
			foreach (GlyphSubstitution.Run item4 in readOnlyList2)
			{
				UsedGlyphIds.Add(item4.Glyph);
				// Single-glyph runs are not ligatures and need no text.
				if (item4.Length <= 1)
				{
					continue;
				}
				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
				// A run with FirstIndex 0 and Length 3 over "ffi" yields that three-character
				// string for the ligature glyph; the bound check stops at the end of the input.
				for (int j = 0; j < item4.Length && item4.FirstIndex + j < array2.Length; j++)
				{
					stringBuilder.Append(char.ConvertFromUtf32(array2[item4.FirstIndex + j]));
				}
				LigatureText[item4.Glyph] = stringBuilder.ToString();
			}
		}
	}
}

public sealed class FontRegistry
{
	/// <summary>
	/// One PdfFont per standard font, created on first request and reused afterwards.
	/// </summary>
	private readonly Dictionary<StandardFont, PdfFont> standardFonts = new Dictionary<StandardFont, PdfFont>();

	private readonly Dictionary<string, PdfFont> embeddedFonts = new Dictionary<string, PdfFont>();

	public PdfFont Standard(StandardFont font)
	{
		if (standardFonts.TryGetValue(font, out var value))
		{
			return value;
		}
		PdfFont pdfFont = new PdfFont(font);
		standardFonts[font] = pdfFont;
		return pdfFont;
	}

	public PdfFont Embed(System.ReadOnlyMemory<byte> fontBytes, bool full = false)
	{
		if (fontBytes.IsEmpty)
		{
			throw new System.ArgumentException(Strings.StringTable.ec(), Strings.StringTable.eD());
		}
		// The key is the hex SHA-256 of the bytes plus a suffix chosen by the full flag, so
		// identical bytes requested as full and as subset get separate PdfFonts with separate
		// usage state. Lookup precedes parsing, so repeated bytes are parsed only once.
		string key = System.Convert.ToHexString(SHA256.HashData(fontBytes.Span)) + (full ? Strings.StringTable.eE() : Strings.StringTable.ed());
		if (embeddedFonts.TryGetValue(key, out var value))
		{
			return value;
		}
		TrueTypeFont program;
		// Only the two format exceptions are wrapped as argument errors; other exceptions pass
		// through, and nothing is cached when parsing or validation fails.
		try
		{
			program = TrueTypeFont.Parse(fontBytes);
		}
		catch (System.Exception innerException) when (innerException is InvalidDataException || innerException is System.NotSupportedException)
		{
			throw new System.ArgumentException(Strings.StringTable.ee(), Strings.StringTable.eD(), innerException);
		}
		// A CID-keyed CFF font is accepted only with both a GID-to-CID mapping and CID system
		// info; CFF2 outlines are rejected outright.
		if (program.IsCidKeyedCff && (program.CidKeyedGidToCid() == null || !program.CidSystemInfo().HasValue))
		{
			throw new System.ArgumentException(Strings.StringTable.eF(), Strings.StringTable.eD());
		}
		if (program.HasCff2Outlines)
		{
			throw new System.ArgumentException(Strings.StringTable.ef(), Strings.StringTable.eD());
		}
		PdfFont pdfFont = new PdfFont(program, key, full);
		embeddedFonts[key] = pdfFont;
		return pdfFont;
	}

	public PdfFont HandleFor(PhysicalFont physical)
	{
		System.ArgumentNullException.ThrowIfNull(physical, Strings.StringTable.eG());
		if (physical.Kind == PhysicalFontKind.Standard14)
		{
			return Standard(physical.StandardFont);
		}
		// Uses the default embedding mode, so the result is the subset-keyed entry for these
		// bytes.
		return Embed(physical.Program.Bytes);
	}

	public PdfFont HandleForStyle(PhysicalFont schrift)
	{
		System.ArgumentNullException.ThrowIfNull(schrift, Strings.StringTable.eg());
		// Prefers the PdfFont that created this PhysicalFont, keeping its ligature and feature
		// settings and usage sets; otherwise resolves by kind and honours EmbedFull.
		PdfFont pdfFont = PdfFont.HerkunftVon(schrift);
		if (pdfFont == null)
		{
			pdfFont = ((schrift.Kind == PhysicalFontKind.Standard14) ? Standard(schrift.StandardFont) : Embed(schrift.Program.Bytes, schrift.EmbedFull));
		}
		return pdfFont;
	}
}
