namespace AlnoTo.Text.Satz;

using AlnoTo.Fonts;

/// <summary>
/// Thai shaping: the Sara Am decomposition into nikhahit and sara aa,
/// and placement of the nonspacing vowels and tone marks. Marks carry
/// zero advance; their offset comes from GPOS mark positioning via the
/// shared <see cref="MarkPositioning"/>, with the baseline-clearance
/// arithmetic over the base's bounds as the last tier.
/// </summary>
internal sealed class ThaiShaper
{
private readonly TrueTypeFont _font;
private readonly MarkPositioning? _marks;
private readonly GlyphBoundsReader _bounds;

private const int SaraAm = 0x0E33;  // sara am: decomposes
private const int Nikhahit = 0x0E4D;
private const int SaraAa = 0x0E32;

private ThaiShaper(TrueTypeFont font, MarkPositioning? marks)
{
_font = font;
_marks = marks;
_bounds = GlyphBoundsReader.Create(font);
}

public static ThaiShaper For(TrueTypeFont font)
=> new(font, MarkPositioning.Build(font));

/// <summary>Shape a codepoint run into glyphs with mark offsets.</summary>
public ShapedGlyph[] ShapePositioned(System.Collections.Generic.IReadOnlyList<int> codepoints)
=> ShapePositionedTracked(codepoints, null);

/// <summary>
/// <see cref="ShapePositioned"/> that also fills
/// <paramref name="cluster"/> (when given) with each glyph's source
/// codepoint index: the Sara Am split maps both glyphs to the one
/// source position.
/// </summary>
internal ShapedGlyph[] ShapePositionedTracked(
System.Collections.Generic.IReadOnlyList<int> codepoints,
System.Collections.Generic.List<int>? cluster)
{
ArgumentNullException.ThrowIfNull(codepoints);
// Each Sara Am adds one extra codepoint, so two is only a starting reserve and the list grows past
// it.
var cps = new System.Collections.Generic.List<int>(codepoints.Count + 2);
for (int i = 0; i < codepoints.Count; i++)
{
int c = codepoints[i];
if (c == SaraAm)
{
// Nikhahit goes first so it is placed over the preceding base, while sara aa follows as a spacing
// glyph.
cps.Add(Nikhahit);
cps.Add(SaraAa);
// Both halves record the same source index so the cluster list stays one entry per glyph.
cluster?.Add(i);
cluster?.Add(i);
}
else
{
cps.Add(c);
cluster?.Add(i);
}
}
var glyphs = new ShapedGlyph[cps.Count];
for (int i = 0; i < cps.Count; i++)
{
int gid = _font.GidForCodepoint(cps[i]);
// Marks take no advance, so the pen stays at the end of the base.
int adv = IsMark(cps[i]) ? 0 : _font.AdvanceWidth(gid);
glyphs[i] = new ShapedGlyph(gid, adv, 0, 0, 0);
}
for (int i = 0; i < cps.Count; i++)
{
int cp = cps[i];
bool above = IsAboveMark(cp);
bool below = IsBelowMark(cp);
if (!above && !below) continue;
int bi = -1;
// Earlier marks are skipped, so stacked vowel and tone marks share one base; a mark with no base
// keeps zero offset.
for (int k = i - 1; k >= 0; k--)
if (!IsMark(cps[k])) { bi = k; break; }
if (bi < 0) continue;
int baseGid = glyphs[bi].Glyph, markGid = glyphs[i].Glyph;
// Tier 1: GPOS mark positioning.
if (_marks is not null
&& _marks.TryOffset(baseGid, markGid, out int gx, out int gy))
{
glyphs[i] = glyphs[i] with { XOffset = gx, YOffset = gy };
continue;
}
// Tier 2: baseline clearance.
int baseW = _font.AdvanceWidth(baseGid);
int markW = _font.AdvanceWidth(markGid);
// Centred on the base.
int xOff = -(baseW / 2) - (markW / 2);
int yOff = above ? AboveOffset(baseGid) : BelowOffset(baseGid);
// An above mark is shifted by its own bottom so that the bottom lands on the clearance line.
if (above && _bounds.TryGetBounds(markGid, out var mb) && mb.YMax > mb.YMin)
yOff -= mb.YMin;
glyphs[i] = glyphs[i] with { XOffset = xOff, YOffset = yOff };
}
return glyphs;
}

private int AboveOffset(int baseGid)
{
// Missing or empty bounds fall back to the font ascent.
int top = _bounds.TryGetBounds(baseGid, out var b) && b.YMax > b.YMin
? b.YMax : _font.Ascent;
// One twentieth of an em, e.g. 50 at 1000 units, and at least 1.
int margin = System.Math.Max(1, _font.UnitsPerEm / 20);
return top + margin;
}

private int BelowOffset(int baseGid)
{
int bottom = _bounds.TryGetBounds(baseGid, out var b) && b.YMax > b.YMin
? b.YMin : 0;
int margin = System.Math.Max(1, _font.UnitsPerEm / 20);
int y = bottom - margin;
// A below mark is never placed lower than the font's descent.
return y < _font.Descent ? _font.Descent : y;
}

private static bool IsMark(int cp) => IsAboveMark(cp) || IsBelowMark(cp);

// Above-base marks: mai han akat, sara i..sara uee, nikhahit,
// maitaikhu, mai ek..mai chattawa, thanthakhat, yamakkan.
private static bool IsAboveMark(int cp)
=> cp == 0x0E31 || (cp >= 0x0E34 && cp <= 0x0E37) || cp == 0x0E4D
|| cp == 0x0E47 || (cp >= 0x0E48 && cp <= 0x0E4B) || cp == 0x0E4C
|| cp == 0x0E4E;

// Below-base marks: sara u, sara uu, phinthu.
private static bool IsBelowMark(int cp) => cp >= 0x0E38 && cp <= 0x0E3A;
}
