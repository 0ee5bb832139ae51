using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>
/// Direktbearbeitung des von <see cref="TrueTypeSubsetter"/> erzeugten <b>Subsets</b>
/// (Glyphenauswahl, Glyphnamen, Cmap) sowie Zusammenführen mehrerer TrueType-Schriften.
///
/// <para>Umrisse und Hinting-Programme bleiben unangetastet — nur die neu zusammengestellten
/// Tabellen glyf/loca/hmtx/post/cmap werden rein-managed neu gebaut.</para>
/// </summary>
public static class FontGlyphSetEditor {
	/// <summary>
	/// Erzeugt einen <b>Subset</b> wie <see cref="TrueTypeSubsetter"/> — und wendet danach
	/// die optionalen Edits an, gerechnet auf die <b>Original-GID</b>-Referenzen:
	/// <paramref name="renameByOriginalGid"/> benennt den Glyphen der Original-GID in der
	/// post-Tabelle um, <paramref name="remapCodepointToOriginalGid"/> legt die Cmap (Format 4)
	/// so an, dass der jeweilige Codepoint auf den Glyphen dieser Original-GID zeigt.
	/// Original-GIDs, die nicht im Subset stecken, werden übergangen.
	/// </summary>
	public static byte[] ExtractSubset(TrueTypeFont font,
		IEnumerable<int> glyphIds, IReadOnlyDictionary<int, string>? renameByOriginalGid = null,
		IReadOnlyDictionary<int, int>? remapCodepointToOriginalGid = null) {
		ArgumentNullException.ThrowIfNull(font);
		ArgumentNullException.ThrowIfNull(glyphIds);
		// SubsetWithMap returns the subset bytes plus GlyphMap, which maps each original GID kept
		// in the subset to its new local GID. Both edits below look up that map.
		TrueTypeSubsetter.SubsetResult basis = TrueTypeSubsetter.SubsetWithMap(font, glyphIds);
		byte[] bytes = basis.Bytes;
		// Post-Renames nur auf Original-GIDs, die im Subset stecken
		if (renameByOriginalGid is { Count: > 0 }) {
			Dictionary<int, string> names = [];
			foreach (var (originalGid, name) in renameByOriginalGid) {
				// Original GIDs missing from the subset are skipped without an error.
				if (basis.GlyphMap.TryGetValue(originalGid, out int local)) {
					names[local] = name;
				}
			}
			if (names.Count > 0) {
				// Each edit returns new font bytes, so the bytes are parsed again before the next
				// edit. The rename is applied first, and the cmap edit then runs on the renamed
				// font.
				bytes = FontPostNames.SetNames(TrueTypeFont.Parse(bytes), names);
			}
		}
		if (remapCodepointToOriginalGid is { Count: > 0 }) {
			Dictionary<int, int> local = [];
			foreach (var (codepoint, originalGid) in remapCodepointToOriginalGid) {
				if (basis.GlyphMap.TryGetValue(originalGid, out int localGid)) {
					local[codepoint] = localGid;
				}
			}
			if (local.Count > 0) {
				// The map is keyed by local GID. The cmap is replaced only when at least one
				// codepoint hits a glyph that is in the subset.
				bytes = FontCmapEditor.SetCmap(TrueTypeFont.Parse(bytes), local, CmapEditFormat.Format4);
			}
		}
		return bytes;
	}

	/// <summary>Eine <b>Merge</b>-Quelle: Schrift und ihre Seed-Glyphen-IDs.</summary>
	public readonly record struct MergeSource(TrueTypeFont Font, IReadOnlyList<int> GlyphIds);

	/// <summary>
	/// Baut aus mehreren TrueType-Schriften (gleiches UnitsPerEm — kein Skalieren in v1) eine
	/// <b>Merge</b>: jede Quelle liefert die Closure ihrer Glyphen-IDs (inkl. Composites);
	/// glyf/loca/hmtx/cmap werden rein-managed neu geschrieben, der Rest aus der
	/// <b>ersten</b> Quelle übernommen (z. B. OS/2, head, hhea, name, post). Spätere Quellen
	/// überschreiben die Cmap — „letzte gewinnt" als einfache, dokumentierte Kollisions­regel;
	/// Layout-Tabellen (GSUB/GPOS/GDEF) entfallen (v1).
	/// </summary>
	public static byte[] Merge(IReadOnlyList<MergeSource> sources) {
		ArgumentNullException.ThrowIfNull(sources);
		if (sources.Count == 0) {
			throw new ArgumentException("Mindestens eine Quelle ist erforderlich.", nameof(sources));
		}

		// All sizes are checked against the first source, and its non-rebuilt tables go into the
		// result.
		TrueTypeFont primaryFont = sources[0].Font;
		int upem = primaryFont.UnitsPerEm;
		foreach (MergeSource source in sources) {
			if (source.Font.UnitsPerEm != upem) {
				throw new ArgumentException("Alle Quellschriften muessen dasselbe UnitsPerEm haben (kein Skalieren in v1).", nameof(sources));
			}
			// CFF-outline fonts, and fonts without both glyf and loca, are rejected before any
			// output is built.
			if (source.Font.HasCffOutlines || !source.Font.TryGetTable("glyf", out _, out _) || !source.Font.TryGetTable("loca", out _, out _)) {
				throw new ArgumentException("Nur TrueType-Schriften mit glyf/loca-Umrissen werden zusammengefuehrt (v1).", nameof(sources));
			}
		}

		using var glyfStream = new MemoryStream();
		// loca holds one more offset than there are glyphs. Each glyph appends its end offset, so
		// offsets ends up with newCount + 1 entries.
		List<int> offsets = [0];
		List<(int Advance, int Lsb)> metrics = [];
		SortedDictionary<int, int> cmap = [];
		int nextGid = 0;
		foreach (MergeSource source in sources) {
			TrueTypeFont font = source.Font;
			// The closure adds composite components, so the mapping covers them. New GIDs for this
			// source run from nextGid in closure order. With 3 earlier glyphs, order[0] becomes
			// GID 3.
			var order = TrueTypeSubsetter.ComputeClosure(font, source.GlyphIds).ToArray();
			Dictionary<int, int> mapping = new(order.Length);
			for (int i = 0; i < order.Length; i++) {
				mapping[order[i]] = nextGid + i;
			}
			ReadOnlySpan<byte> fontBytes = font.Bytes.Span;
			foreach (int old in order) {
				// A glyph with zero length writes no data. Its loca entry then equals the one
				// before it, which marks the glyph as empty.
				if (font.TryGlyphLocation(old, out int start, out int length) && length > 0) {
					ReadOnlySpan<byte> glyph = fontBytes.Slice(start, length);
					byte[] payload = glyph.ToArray();
					RewriteCompositeComponents(payload, mapping);
					glyfStream.Write(payload);
					// Padding to an even length keeps every glyph start on a 2-byte boundary.
					if (payload.Length % 2 != 0) {
						glyfStream.WriteByte(0);
					}
				}
				offsets.Add((int)glyfStream.Length);
				metrics.Add((font.AdvanceWidth(old), font.LeftSideBearing(old)));
			}
			foreach (var (codepoint, oldGid) in font.CmapEntries) {
				// A codepoint that would land on merged GID 0 is never mapped. Later sources
				// overwrite earlier entries for the same codepoint.
				if (mapping.TryGetValue(oldGid, out int newGid) && newGid != 0) {
					cmap[codepoint] = newGid;
				}
			}
			nextGid += order.Length;
		}
		byte[] glyf = glyfStream.ToArray();
		int newCount = nextGid;

		// This is the long loca format, 4 bytes per offset. For 3 glyphs that is 16 bytes. It has
		// to match the indexToLocFormat = 1 written to head below.
		byte[] loca = new byte[(newCount + 1) * 4];
		for (int i = 0; i <= newCount; i++) {
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(i * 4), (uint)offsets[i]);
		}
		// Every glyph gets a full advance/lsb pair, so numberOfHMetrics equals the glyph count.
		// The values are clamped to the field ranges.
		byte[] hmtx = new byte[newCount * 4];
		for (int i = 0; i < newCount; i++) {
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(i * 4), (ushort)Math.Clamp(metrics[i].Advance, 0, 0xFFFF));
			System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(i * 4 + 2), (short)Math.Clamp(metrics[i].Lsb, short.MinValue, short.MaxValue));
		}

		Dictionary<int, int> selectable = [];
		foreach (var (cp, gid) in cmap) {
			// Format 4 only covers 0–0xFFFF, so supplementary codepoints are dropped.
			if (cp is >= 0 and <= 0xFFFF) {
				selectable[cp] = gid;
			}
		}
		// With no selectable codepoint, no cmap is built. The primary's cmap is also skipped
		// below, so the result then has no cmap table.
		byte[]? cmapTable = selectable.Count == 0 ? null : FontCmapEditor.BuildFormat4(selectable);

		// Tabellenmenge: Quell-Tabellen übernehmen, geänderte durch neue ersetzen; Layout entfällt
		TrueTypeFont primary = sources[0].Font;
		var dictionary = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		foreach (string tag in primary.TableTags) {
			if (TrueTypeSubsetter.DroppedLayoutTables.Contains(tag) ||
				tag is "glyf" or "loca" or "hmtx" or "cmap") {
				continue;
			}
			if (primary.TryGetTable(tag, out int offset, out int length) && offset >= 0) {
				byte[] data = primary.Bytes.Span.Slice(offset, length).ToArray();
				if (tag == "head" && data.Length >= 52) {
					// indexToLocFormat sits at byte 50 of head.
					System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(50), 1); // indexToLocFormat long
				} else if (tag == "maxp" && data.Length >= 6) {
					// numGlyphs sits at byte 4 of maxp.
					System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4), (ushort)newCount);
				} else if (tag == "hhea" && data.Length >= 36) {
					// numberOfHMetrics sits at byte 34 of hhea.
					System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(34), (ushort)newCount);
				}
				dictionary[tag] = data;
			}
		}
		dictionary["glyf"] = glyf;
		dictionary["loca"] = loca;
		dictionary["hmtx"] = hmtx;
		if (cmapTable is not null) {
			// The 12-byte header is a 4-byte table header (version 0, one subtable) plus one
			// 8-byte record: platform 3, encoding 1, subtable offset 12.
			byte[] cmapFull = new byte[12 + cmapTable.Length];
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(cmapFull.AsSpan(0), 0);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(cmapFull.AsSpan(2), 1);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(cmapFull.AsSpan(4), 3);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(cmapFull.AsSpan(6), 1);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(cmapFull.AsSpan(8), 12);
			cmapTable.CopyTo(cmapFull.AsSpan(12));
			dictionary["cmap"] = cmapFull;
		}
		// 0x00010000 is the sfnt version for TrueType outlines.
		return SfntWriter.Write(0x00010000, [.. dictionary.Select(kv => (Tag: kv.Key, Data: kv.Value))]);
	}

	private const ushort ArgsAreWords = 1, WeHaveAScale = 1 << 3, MoreComponents = 1 << 5, WeHaveXY = 1 << 6, WeHaveTwoByTwo = 1 << 7;

	private const int MaxCompositeComponents = 64;

	private static void RewriteCompositeComponents(byte[] glyphBytes, Dictionary<int, int> oldToNew) {
		// A non-negative contour count means a simple glyph, so it is left untouched. Composite
		// data starts after the 10-byte glyph header.
		if (glyphBytes.Length < 10 || System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(glyphBytes) >= 0) {
			return;
		}

		Span<byte> glyph = glyphBytes.AsSpan();
		int position = 10;
		int guard = 0;
		// The guard stops after 64 components, so a corrupt MORE_COMPONENTS chain cannot loop over
		// the whole buffer.
		while (position + 4 <= glyph.Length && ++guard <= MaxCompositeComponents) {
			ushort flags = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(glyph[position..]);
			ushort glyphIndex = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(glyph[(position + 2)..]);
			// Component indices missing from the mapping keep their old value.
			if (oldToNew.TryGetValue(glyphIndex, out int newIndex)) {
				System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(glyph[(position + 2)..], (ushort)newIndex);
			}
			position += 4;
			// Arguments take 4 bytes as words and 2 bytes as bytes. Only one transform variant is
			// skipped, checked in the order scale, xy scale, 2×2.
			position += (flags & ArgsAreWords) != 0 ? 4 : 2;
			if ((flags & WeHaveAScale) != 0) {
				position += 2;
			} else if ((flags & WeHaveXY) != 0) {
				position += 4;
			} else if ((flags & WeHaveTwoByTwo) != 0) {
				position += 8;
			}
			if ((flags & MoreComponents) == 0) {
				break;
			}
		}
	}
}
