/*
 * Declares the contracts for decoding and measuring encoded text bytes and for receiving glyph
 * outlines as move, line and cubic commands, with quadratic segments through an optional derived
 * sink.
 */
using System;

namespace AlnoTo.Fonts;

public interface IFontDecoder
{
    string Decode(ReadOnlySpan<byte> bytes);

    double Width(ReadOnlySpan<byte> bytes);

    int CodeCount(ReadOnlySpan<byte> bytes);
}

public interface IGlyphOutlineSink
{
    void MoveTo(double x, double y);

    void LineTo(double x, double y);

    void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3);
}

public interface IQuadraticGlyphOutlineSink : IGlyphOutlineSink
{
    void QuadraticTo(double cx, double cy, double x, double y);
}
