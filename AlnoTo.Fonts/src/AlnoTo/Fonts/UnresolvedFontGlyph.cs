/*
 * A codepoint, and how many resolution entries listed it as unresolved.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

public readonly record struct UnresolvedFontGlyph(int Codepoint, int Count);
