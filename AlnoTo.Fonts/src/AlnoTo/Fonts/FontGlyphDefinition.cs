namespace AlnoTo.Fonts;


/// <summary>
/// Describes a single glyph that will be embedded into a font by <see cref="FontBuilder"/>.
/// </summary>
/// <remarks>
/// <para>
/// All coordinates use <b>font design units</b> per the TrueType/OpenType convention,
/// with the x-axis pointing right and the y-axis pointing <b>up</b> from the glyph baseline.
/// </para>
/// <para>
/// If the first glyph definition that <see cref="FontBuilder"/> encounters is named
/// <c>.notdef</c>, it is used as the fallback glyph; otherwise an empty <c>.notdef</c>
/// glyph is inserted in front of it.
/// </para>
/// </remarks>
/// <param name="Name">
/// The glyph's name. Also used as the CFF glyph name.
/// <para><b>Format:</b> A printable ASCII string, typically matching the character
/// it represents (e.g. <c>"A"</c>, <c>"space"</c>, <c>".notdef"</c>).</para>
/// <para><b>Default:</b> No default — must be supplied.</para>
/// </param>
/// <param name="Unicode">
/// The Unicode codepoint this glyph maps to in the font's <c>cmap</c> table.
/// Pass <c>null</c> for unmapped glyphs (the <c>.notdef</c> fallback typically has no
/// codepoint).
/// <para><b>Format:</b> A valid Unicode scalar value, e.g. <c>65</c> for U+0041 'A'.</para>
/// <para><b>Default:</b> <c>null</c>.</para>
/// </param>
/// <param name="Path">
/// The glyph's vector outline path.
/// Pass an empty <see cref="GlyphPath"/> for glyphs with no visible mark (e.g. <c>space</c>,
/// <c>.notdef</c>).
/// <para><b>Default:</b> No default — must be supplied.</para>
/// </param>
/// <param name="AdvanceWidth">
/// The horizontal distance in font design units that the cursor should move after
/// rendering this glyph.
/// <para><b>Format:</b> Non-negative integer in font design units. Should be &gt; 0 for
/// printable glyphs; zero-width glyphs (e.g. combining marks) may use <c>0</c>.</para>
/// <para><b>Default:</b> No default — must be supplied.</para>
/// </param>
public sealed record FontGlyphDefinition(string Name, int? Unicode, GlyphPath Path, int AdvanceWidth);
