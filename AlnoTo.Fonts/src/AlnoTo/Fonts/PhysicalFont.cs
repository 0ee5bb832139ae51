using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>
/// A measurable, encodable physical font: either one of the standard-14 fonts
/// (WinAnsiEncoding subset, metrics from <see cref="Standard14Fonts"/>), or
/// an embeddable <see cref="TrueTypeFont"/>. Callers never name a concrete font type.
/// </summary>
public sealed partial class PhysicalFont
{
    /// <summary>
    /// Only the member matching _kind is meaningful. Standard fonts store a null program.
    /// </summary>
    private readonly PhysicalFontKind _kind;
    private readonly StandardFont _standardFont;
    private readonly TrueTypeFont _program;
    private readonly bool _isEmbeddable;
    private readonly bool _embedFull;
    private readonly double _ascentFraction;
    private readonly double _descentFraction;
    private readonly double _extentTopFraction;
    private readonly double _extentBottomFraction;

    /// <summary>
    /// The shared body of both kinds. <see cref="PhysicalFontKind.Standard"/>
    /// uses <paramref name="standardFont"/>; <see cref="PhysicalFontKind.Embedded"/>
    /// uses <paramref name="program"/> and the <paramref name="embedFull"/> flag.
    /// </summary>
    private PhysicalFont(
        PhysicalFontKind kind,
        StandardFont standardFont,
        TrueTypeFont program,
        bool isEmbeddable,
        double ascentFraction,
        double descentFraction,
        double extentTopFraction,
        double extentBottomFraction,
        bool embedFull = false)
    {
        _kind = kind;
        _standardFont = standardFont;
        _program = program;
        _isEmbeddable = isEmbeddable;
        _embedFull = embedFull;
        _ascentFraction = ascentFraction;
        _descentFraction = descentFraction;
        _extentTopFraction = extentTopFraction;
        _extentBottomFraction = extentBottomFraction;
    }

    #region Properties

    /// <summary>
    /// The discriminant for <see cref="StandardFont"/> vs <see cref="Program"/> —
    /// consumers dispatch on this instead of type-checking the union.
    /// </summary>
    public PhysicalFontKind Kind => this._kind;

    /// <summary>
    /// The standard-14 member when <see cref="Kind"/> is
    /// <see cref="PhysicalFontKind.Standard"/>.
    /// </summary>
    public StandardFont StandardFont => this._standardFont;

    /// <summary>
    /// The parsed program when <see cref="Kind"/> is
    /// <see cref="PhysicalFontKind.Embedded"/>.
    /// </summary>
    public TrueTypeFont Program => this._program;

    /// <summary>
    /// Whether the whole source program is embedded.
    /// </summary>
    public bool EmbedFull => this._embedFull;

    /// <summary>
    /// Whether the font may be embedded; always <c>true</c> for standard-14 fonts.
    /// </summary>
    public bool IsEmbeddable => this._isEmbeddable;

    /// <summary>
    /// Ascent as a fraction of the font size.
    /// </summary>
    public double AscentFraction => this._ascentFraction;

    /// <summary>
    /// Descent as a positive fraction of the font size (distance below the baseline).
    /// </summary>
    public double DescentFraction => this._descentFraction;

    /// <summary>
    /// Maximum extent above the baseline, as a fraction of the font size.
    /// </summary>
    public double ExtentTopFraction => this._extentTopFraction;

    /// <summary>
    /// Maximum extent below the baseline, as a positive fraction of the font size.
    /// </summary>
    public double ExtentBottomFraction => this._extentBottomFraction;

    #endregion

    #region Methods

    /// <summary>
    /// A physical font backed by a PDF standard-14 font.
    /// </summary>
    public static PhysicalFont Standard(StandardFont font)
    {
        // Standard fonts have no program, always report IsEmbeddable, and never EmbedFull. Their
        // metric fractions are fixed here from Standard14Fonts.
        return new PhysicalFont(
            PhysicalFontKind.Standard,
            font,
            null!,
            true,
            Standard14Fonts.Ascent(font),
            Standard14Fonts.Descent(font),
            Standard14Fonts.ExtentTop(font),
            Standard14Fonts.ExtentBottom(font),
            false);
    }

    /// <summary>
    /// A physical font backed by an embeddable TrueType face parsed from
    /// <paramref name="fontBytes"/>.
    /// </summary>
    public static PhysicalFont Embedded(
        ReadOnlyMemory<byte> fontBytes,
        bool embedFull = false)
    {
        // The program is parsed once here, and every later measure or glyph lookup reuses it.
        TrueTypeFont program = TrueTypeFont.Parse(fontBytes);
        return Embedded(program, embedFull);
    }

    /// <summary>
    /// Whether the font can show <paramref name="codepoint"/>.
    /// </summary>
    public bool Covers(int codepoint)
    {
        bool result;
        switch (Kind)
        {
            case PhysicalFontKind.Standard:
            {
                // The codepoint must fit in one char, so negative values and values above 0xFFFF
                // are never covered. It must also both encode in WinAnsi and have a glyph in this
                // standard font.
                result = codepoint is >= 0 and <= ushort.MaxValue
                    && WinAnsiEncoding.TryEncode((char)codepoint, out _)
                    && Standard14Fonts.HasGlyph(StandardFont, (char)codepoint);
                break;
            }
            case PhysicalFontKind.Embedded:
            {
                // Glyph id 0 is the TrueType .notdef glyph, so a codepoint mapping to it counts as
                // not covered.
                result = Program.GidForCodepoint(codepoint) != 0;
                break;
            }
            // Every switch on Kind throws here, so a new kind needs a case in each of them.
            default:
                throw new System.Diagnostics.UnreachableException();
        }

        return result;
    }

    /// <summary>
    /// The width of <paramref name="text"/> at <paramref name="fontSize"/>.
    /// </summary>
    public double Measure(
        string text,
        double fontSize)
    {
        ArgumentNullException.ThrowIfNull(text);
        double result;
        switch (Kind)
        {
            case PhysicalFontKind.Standard:
            {
                result = Standard14Fonts.Measure(StandardFont, text, fontSize);
                break;
            }
            case PhysicalFontKind.Embedded:
            {
                result = Program.MeasureText(text, fontSize);
                break;
            }
            default:
                throw new System.Diagnostics.UnreachableException();
        }

        return result;
    }

    /// <summary>
    /// Whether text must be shown by glyph ids rather than WinAnsi bytes.
    /// </summary>
    public bool RequiresGlyphShow => Kind == PhysicalFontKind.Embedded;

    /// <summary>
    /// Encodes <paramref name="text"/> as WinAnsi bytes, substituting <c>?</c> for
    /// characters outside the encoding.
    /// </summary>
    public byte[] EncodeWinAnsi(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Embedded fonts are shown by glyph ids instead; RequiresGlyphShow tells callers which
        // path applies.
        if (Kind != PhysicalFontKind.Standard)
        {
            throw new InvalidOperationException("EncodeWinAnsi requires a standard-14 PhysicalFont.");
        }

        // The output has exactly one byte per UTF-16 char, so a surrogate pair becomes two '?'
        // bytes.
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            bytes[i] = WinAnsiEncoding.TryEncode(text[i], out var code) ? code : (byte)'?';
        }

        return bytes;
    }

    /// <summary>
    /// Glyph ids for text in an embedded font. This is the counterpart of EncodeWinAnsi, and it
    /// throws for standard-14 fonts.
    /// </summary>
    public IReadOnlyList<int> GlyphIds(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (Kind != PhysicalFontKind.Embedded)
        {
            throw new InvalidOperationException("GlyphIds requires an embedded PhysicalFont.");
        }

        return Program.GlyphIdsForText(text);
    }
    #endregion
}
