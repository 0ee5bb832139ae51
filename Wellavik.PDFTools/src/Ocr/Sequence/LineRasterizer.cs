namespace Wellavik.PDFTools.Ocr.Sequence
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlnoTo.Fonts;
    using AlnoTo.Text.Satz;

    /// <summary>
    /// Rastert einen Text &#252;ber
    /// <see cref="GlyphRasterizer"/> in ein weisses Bitmap.
    /// </summary>
    public static class LineRasterizer
    {
        /// <summary>
        /// Randbreite um den Text herum in Pixeln.
        /// </summary>
        public const int Margin = 14;

        /// <summary>
        /// Rastert <paramref name="text"/> mit <paramref name="font"/> bei
        /// H&#246;he <paramref name="pixelSize"/>: Pen-Schritt = reine
        /// Glyphenvorschubweite, kein <c>TextShaper</c>, kein Kerning.
        /// Bitmap = Breite der Textvorschubweiten + 2 * 14, H&#246;he =
        /// 14 + (int)(1.4 * p) + 14.
        /// </summary>
        /// <param name="font">TrueType-Schrift.</param>
        /// <param name="text">Zu rasternder Text.</param>
        /// <param name="pixelSize">Pixelcap-H&#246;he in Pixeln.</param>
        /// <returns>Graustufenbitmap mit weissem Hintergrund.</returns>
        public static OcrImage Render(TrueTypeFont font, string text, double pixelSize)
        {
            ArgumentNullException.ThrowIfNull(font);
            ArgumentNullException.ThrowIfNull(text);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelSize);

            // This converts font units to pixels. UnitsPerEm 2048 at pixelSize 32 gives 0.015625
            // px per unit.
            double Scale = pixelSize / font.UnitsPerEm;
            // Starting at Margin counts the left margin. The right margin is added after
            // truncation.
            double TotalAdvance = Margin;
            foreach (char C in text)
            {
                int Gid = font.GidForCodepoint(C);
                TotalAdvance += font.AdvanceWidth(Gid) * Scale;
            }
            // Example: advances of 100.7 px give (int)114.7+14 = 128.
            int Width = (int)TotalAdvance + Margin;
            // Example: pixelSize 32 gives 14+44+14 = 72.
            int Height = Margin + (int)(pixelSize * 1.4) + Margin;
            if (Width < 1)
            { Width = 1; }
            byte[] Pixels = new byte[Width * Height];
            // Example: pixelSize 32 puts the baseline at 14+25 = 39.
            int Baseline = Margin + (int)(pixelSize * 0.8);
            double Pen = Margin;
            foreach (char C in text)
            {
                int Gid = font.GidForCodepoint(C);
                GlyphBitmap Glyph = GlyphRasterizer.Rasterize(font, Gid, pixelSize, false);
                if (!Glyph.IsEmpty)
                {
                    int Left = (int)Pen + Glyph.Left;
                    // Glyph.Top is subtracted, so it counts upward from the baseline.
                    int Top = Baseline - Glyph.Top;
                    for (int Row = 0; Row < Glyph.Height; Row++)
                    {
                        for (int Column = 0; Column < Glyph.Width; Column++)
                        {
                            int X = Left + Column, Y = Top + Row;
                            // Glyph pixels outside the bitmap are dropped silently.
                            if (X < 0 || Y < 0 || X >= Width || Y >= Height)
                            { continue; }
                            // Keeping the maximum stops a later overlapping glyph from erasing an
                            // earlier one's coverage.
                            if (Glyph.At(Column, Row) > Pixels[(Y * Width) + X])
                            { Pixels[(Y * Width) + X] = Glyph.At(Column, Row); }
                        }
                    }
                }
                // The pen stays fractional; it is truncated only when a glyph is placed.
                Pen += font.AdvanceWidth(Gid) * Scale;
            }
            return new OcrImage(Width, Height, Pixels);
        }

        /// <summary>
        /// Wie <see cref="Render(TrueTypeFont, string, double)"/> mit einer
        /// Type-1-Schrift (etwa einer der Standard-14-Schriften): die Glyphen
        /// kommen &#252;ber ihr Encoding und <see cref="Type1Font.DrawGlyph"/>,
        /// gef&#252;llt mit <see cref="GlyphRasterizer.Fill"/>; gleiche Ma&#223;e.
        /// </summary>
        /// <param name="font">Type-1-Schrift.</param>
        /// <param name="text">Zu rasternder Text.</param>
        /// <param name="pixelSize">Pixelcap-H&#246;he in Pixeln.</param>
        /// <returns>Graustufenbitmap mit weissem Hintergrund.</returns>
        public static OcrImage Render(Type1Font font, string text, double pixelSize)
        {
            ArgumentNullException.ThrowIfNull(font);
            ArgumentNullException.ThrowIfNull(text);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelSize);

            // The font matrix maps charstring units to the em (0.001 for the usual 1000-unit fonts).
            double Scale = pixelSize * font.FontMatrix[0];
            int Baseline = Margin + (int)(pixelSize * 0.8);
            var Contours = new List<(double X, double Y)[]>();
            double Pen = Margin;
            foreach (char C in text)
            {
                // A character outside the encoding draws nothing and advances nothing, like a
                // missing glyph.
                string Name = C < font.Encoding.Length ? font.Encoding[C] : ".notdef";
                var Sink = new KonturSammler();
                double Advance = font.DrawGlyph(Name, Sink);
                foreach (var Contour in Sink.Fertig())
                {
                    Contours.Add(Contour.Select(P => (Pen + (P.X * Scale), Baseline - (P.Y * Scale))).ToArray());
                }
                Pen += Advance * Scale;
            }
            int Width = Math.Max(1, (int)Pen + Margin);
            int Height = Margin + (int)(pixelSize * 1.4) + Margin;
            return new OcrImage(Width, Height, GlyphRasterizer.Fill(Contours, Width, Height, 0, 0));
        }

        // Collects a glyph outline as polygons (the next MoveTo or Fertig closes one); each curve becomes eight line pieces.
        private sealed class KonturSammler : IGlyphOutlineSink
        {
            private List<(double X, double Y)>? _aktuell;
            private (double X, double Y) _letzter;

            private readonly List<(double X, double Y)[]> _konturen = new();

            public void MoveTo(double x, double y)
            {
                Schliessen();
                _aktuell = new List<(double X, double Y)> { (x, y) };
                _letzter = (x, y);
            }

            public void LineTo(double x, double y)
            {
                _aktuell ??= new List<(double X, double Y)> { _letzter };
                _aktuell.Add((x, y));
                _letzter = (x, y);
            }

            public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
            {
                var (x0, y0) = _letzter;
                for (int i = 1; i <= 8; i++)
                {
                    double t = i / 8.0, u = 1 - t;
                    LineTo((u * u * u * x0) + (3 * u * u * t * x1) + (3 * u * t * t * x2) + (t * t * t * x3),
                        (u * u * u * y0) + (3 * u * u * t * y1) + (3 * u * t * t * y2) + (t * t * t * y3));
                }
            }

            private void Schliessen()
            {
                if (_aktuell is { Count: > 2 })
                { _konturen.Add(_aktuell.ToArray()); }
                _aktuell = null;
            }

            public List<(double X, double Y)[]> Fertig()
            {
                Schliessen();
                return _konturen;
            }
        }

        /// <summary>
        /// Rastert <paramref name="text"/> per <see cref="TextShaper"/> (Arabisch,
        /// Ligaturen, GPOS) in ein weisses Bitmap.
        /// </summary>
        /// <param name="font">TrueType-Schrift.</param>
        /// <param name="text">Zu rasternder Text.</param>
        /// <param name="pixelSize">Pixelcap-H&#246;he in Pixeln.</param>
        /// <returns>Graustufenbitmap mit weissem Hintergrund.</returns>
        public static OcrImage RenderShaped(TrueTypeFont font, string text, double pixelSize)
        {
            ArgumentNullException.ThrowIfNull(font);
            ArgumentNullException.ThrowIfNull(text);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixelSize);
            double Scale = pixelSize / font.UnitsPerEm;
            ShapedGlyph[] Shaped = TextShaper.ShapeVisual(
                [.. text.EnumerateRunes().Select(r => r.Value)], font);
            double TotalWidth = Shaped.Sum(static g => g.XAdvance) * Scale;
            // Margin is added on both sides here, since TotalWidth starts at 0. Max keeps the
            // width at least 1 even if the advances sum to a negative value.
            int Width = Math.Max(1, (int)TotalWidth + (Margin * 2));
            int Height = Margin + (int)(pixelSize * 1.4) + Margin;
            byte[] Pixels = new byte[Width * Height];
            int Baseline = Margin + (int)(pixelSize * 0.8);
            double Pen = Margin;
            foreach (ShapedGlyph ShapedGlyph in Shaped)
            {
                GlyphBitmap Glyph = GlyphRasterizer.Rasterize(font, ShapedGlyph.Glyph, pixelSize, false);
                if (!Glyph.IsEmpty)
                {
                    // Offsets are in font units and are scaled and rounded. A positive YOffset
                    // raises the glyph.
                    int Left = (int)Math.Round(Pen + (ShapedGlyph.XOffset * Scale)) + Glyph.Left;
                    int Top = Baseline - (int)Math.Round(ShapedGlyph.YOffset * Scale) - Glyph.Top;
                    for (int Row = 0; Row < Glyph.Height; Row++)
                    {
                        for (int Column = 0; Column < Glyph.Width; Column++)
                        {
                            int X = Left + Column, Y = Top + Row;
                            if (X < 0 || Y < 0 || X >= Width || Y >= Height)
                            { continue; }
                            if (Glyph.At(Column, Row) > Pixels[(Y * Width) + X])
                            { Pixels[(Y * Width) + X] = Glyph.At(Column, Row); }
                        }
                    }
                }
                Pen += ShapedGlyph.XAdvance * Scale;
            }
            return new OcrImage(Width, Height, Pixels);
        }

        /// <summary>
        /// Zerlegt einen (logisch geordneten) Text in L&#228;ufe aus
        /// links-nach-rechts-Zeichen und &#252;brigen Zeichen; &#252;brige L&#228;ufe
        /// werden umgekehrt und ihre Klammern gespiegelt, die Reihenfolge der
        /// L&#228;ufe wird umgekehrt.
        /// </summary>
        /// <param name="text">Logisch geordneter Text.</param>
        /// <returns>Visuell geordneter Text.</returns>
        public static string RightToLeftVisual(string text)
        {
            // ASCII letters and digits, U+00C0..U+024F and Arabic-Indic digits keep their order.
            // Spaces and punctuation count as right-to-left, so they join the neighbouring
            // right-to-left run and are reversed with it.
            static bool Ltr(char c) =>
                char.IsAsciiLetterOrDigit(c)
                || (c >= 0xC0 && c <= 0x24F)
                || (c >= 0x0660 && c <= 0x0669);
            ArgumentNullException.ThrowIfNull(text);
            List<string> Runs = [];
            int Position = 0;
            while (Position < text.Length)
            {
                bool Left = Ltr(text[Position]);
                int End = Position;
                while (End < text.Length && Ltr(text[End]) == Left)
                { End++; }
                string Segment = text[Position..End];
                // Example: logical "R1R2 ab", where R are right-to-left letters, gives runs "
                // R2R1" and "ab", then "ab R2R1" after the run order is reversed.
                Runs.Add(Left ? Segment : MirrorBrackets(new string([.. Segment.Reverse()])));
                Position = End;
            }
            Runs.Reverse();
            return string.Concat(Runs);
        }

        /// <summary>
        /// Spiegelt Klammern und Guillemets (&#171; und &#187;).
        /// </summary>
        /// <param name="text">Zu ersetzender Text.</param>
        /// <returns>Text mit gespiegelten Klammern und Guillemets.</returns>
        public static string MirrorBrackets(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // Each char is mapped once, so swapped pairs do not swap back. Mapping works per
            // UTF-16 char.
            return string.Concat(text.Select(static c => c switch
            {
                '(' => ')',
                ')' => '(',
                '[' => ']',
                ']' => '[',
                '{' => '}',
                '}' => '{',
                '<' => '>',
                '>' => '<',
                '«' => '»',
                '»' => '«',
                _ => c,
            }));
        }
    }
}
