using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Decodiert Interleaved 2 of 5 (ITF). Geprueft werden das Startmuster, die Anzahl der Elemente
    /// und verbotene Muster; breit und schmal werden ueber die kleinste Elementbreite unterschieden.
    /// </summary>
    public static class ItfReader
    {
        private static readonly bool[][] Patterns = InterleavedTwoOfFive.Patterns;

        /// <summary>Decodiert ITF aus dem Pixelprofil; <c>false</c>, wenn es kein ITF ist.</summary>
        public static bool TryDecode(IReadOnlyList<bool> modules, out string? digits)
        {
            digits = null;
            // The profile must start on a dark module, so a leading light quiet zone makes the
            // decode fail.
            if (modules is null || modules.Count == 0 || !modules[0]) return false; // Start ist ein Balken

            var widths = Barcode1DUtil.RunLengths(modules);
            // Start (4 Elemente) plus je 10 Elemente pro Ziffernpaar plus Stopp (3 Elemente).
            if ((widths.Count - 7) % 10 != 0 || widths.Count < 17) return false;

            // Breit ist, was das Anderthalbfache der schmalsten Elementbreite uebersteigt.
            var unit = widths.Min();
            // This uses integer arithmetic. With unit 1 the threshold is 1, so width 2 already
            // counts as wide; with unit 2 the threshold is 3.
            bool Wide(int n) => widths[n] > unit * 3 / 2;

            // Startmuster vorhanden: vier schmale Elemente am Anfang.
            for (var i = 0; i < 4; i++) if (Wide(i)) return false;

            var pairCount = (widths.Count - 7) / 10;
            var sb = new StringBuilder();
            for (var k = 0; k < pairCount; k++)
            {
                // Pairs start after the four start elements. Even offsets are bars (first digit)
                // and odd offsets are spaces (second digit).
                var baseIdx = 4 + k * 10;
                var bars = new bool[5];
                var spaces = new bool[5];
                for (var i = 0; i < 5; i++)
                {
                    bars[i] = Wide(baseIdx + i * 2);
                    spaces[i] = Wide(baseIdx + i * 2 + 1);
                }
                var d1 = MatchDigit(bars);
                var d2 = MatchDigit(spaces);
                // A pattern without exactly two wide elements matches no digit.
                if (d1 < 0 || d2 < 0) return false; // verbotener Balken/Luecken-Wert
                sb.Append((char)('0' + d1));
                sb.Append((char)('0' + d2));
            }

            digits = sb.ToString();
            return true;
        }

        private static int MatchDigit(bool[] widths)
        {
            for (var d = 0; d < 10; d++)
            {
                var same = true;
                for (var i = 0; i < 5; i++) if (Patterns[d][i] != widths[i]) { same = false; break; }
                if (same) return d;
            }
            return -1;
        }
    }
}
