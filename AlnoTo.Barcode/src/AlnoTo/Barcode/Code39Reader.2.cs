using System.Text;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Liest Code 39 aus einer Modulfolge zurueck.
    /// </summary>
    public static class Code39Reader
    {
        /// <summary>Zeichentabelle, dieselben Muster wie im Encoder, ohne das
        /// Start-/Stopp-Zeichen.</summary>
        private static readonly string[] Patterns =
        {
            "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn",
            "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn", "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw",
            "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn", "wnnnnnnww",
            "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn",
            "nnwnnnwwn", "nnnnwnwwn", "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn",
            "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn", "nwnwnnnwn", "nwnnnwnwn",
            "nnnwnwnwn",
        };

        /// <summary>Derselbe Zeichensatz wie im Encoder.</summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        /// <summary>Das Muster des Start-/Stopp-Zeichens '*'.</summary>
        private const string StartStopPattern = "nwnnwnwnn";

        /// <summary>
        /// Versucht, die Module eines Code-39-Symbols in den Text zurueckzuverwandeln.
        /// Das Ergebnis ist der Text zwischen Start und Stopp; eine Pruefziffer und die
        /// Full-ASCII-Erweiterung werden nicht rueckgaengig gemacht.
        /// </summary>
        /// <param name="modules">Die Module in Zeilenreihenfolge, <c>true</c> je Strich.</param>
        /// <param name="text">Der dekodierte Text bei Erfolg, sonst <c>null</c>.</param>
        public static bool TryDecode(IReadOnlyList<bool> modules, out string? text)
        {
            text = null;
            // The first module must be a bar, so quiet zones must be removed before decoding. A
            // leading space fails here, and a trailing one adds a run that fails the count below.
            if (modules is null || modules.Count == 0 || !modules[0])
            {
                return false;
            }

            var widths = RunLengths(modules);
            // n characters give nine runs each plus n − 1 gaps, 10n − 1 runs in all; "*A*" gives
            // 29.
            if ((widths.Count + 1) % 10 != 0)
            {
                return false;
            }
            
            var count = (widths.Count + 1) / 10;
            // At least the start and the stop character are needed.
            if (count < (1 + 1))  
            {                
                return false;
            }

            var sb = new StringBuilder();
            for (var i = 0; i < count; i++)
            {
                // Each character starts ten runs after the previous one; run start + 9 is the gap,
                // and its width is never checked.
                var start = i * 10;
                if (!DecodeChar(widths, start, out var ch))
                {
                    return false;
                }
                sb.Append(ch);
            }
            var decoded = sb.ToString();
            if (decoded.Length < 2 || decoded[0] != '*' || decoded[^1] != '*')
            {
                return false;
            }
            text = decoded[1..^1];
            return true;
        }

        /// <summary>Bestimmt das Zeichen der neun Elemente ab <paramref name="start"/>
        /// ueber die <see cref="Patterns"/>-Tabelle.</summary>
        private static bool DecodeChar(List<int> widths, int start, out char ch)
        {
            ch = '\0';
            var min = int.MaxValue;
            for (var i = 0; i < 9; i++)
            {
                // Each character has three wide elements, so the minimum is a narrow width.
                min = Math.Min(min, widths[start + i]);
            }

            var sb = new StringBuilder(9);
            for (var i = 0; i < 9; i++)
            {
                // The threshold is 1.5 times the narrowest element, rounded down, so scaled
                // modules still decode. Narrow 2 and wide 4 give a threshold of 3, and 4 counts as
                // wide.
                var isWide = widths[start + i] > (min * 3) / 2;
                sb.Append(isWide ? 'w' : 'n');
            }

            var pattern = sb.ToString();
            if (pattern == StartStopPattern)
            {
                ch = '*';
                return true;
            }
            var idx = Array.IndexOf(Patterns, pattern);
            if (idx < 0)
            {
                return false;
            }
            ch = Alphabet[idx];
            return true;
        }

        /// <summary>
        /// The caller ensures modules is not empty. Runs alternate, starting with the value of the
        /// first module.
        /// </summary>
        static List<int> RunLengths(IReadOnlyList<bool> modules)
        {
            var result = new List<int>();
            var current = modules[0];
            var run = 0;
            foreach (var b in modules)
            {
                if (b == current)
                {
                    run++;
                }
                else
                {
                    result.Add(run);
                    current = b;
                    run = 1;
                }
            }
            result.Add(run);
            return result;
        }
    }
}
