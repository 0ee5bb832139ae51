namespace AlnoTo.Barcode
{
    /// <summary>Betriebsart von Code 93.</summary>
    public sealed class Code93Options
    {
        /// <summary>Erweitert den Zeichensatz ueber Zeichenpaare auf die ASCII-Werte
        /// 0 bis 127 statt der 43 Grundzeichen.</summary>
        public bool FullAscii { get; set; }
    }

    /// <summary>
    /// Erzeugt Code-93-Strichcodes. Die zwei Pruefzeichen c und k werden immer
    /// erzeugt; c gewichtet die Nutzdaten von rechts mit 1 bis 20, k die Nutzdaten
    /// samt c mit 1 bis 15.
    /// </summary>
    public static class Code93
    {
        /// <summary>Ruhige Zone in Modulbreiten je Seite.</summary>
        public const int QuietZoneModules = 10;

        /// <summary>Die 43 Grundzeichen; der Wert eines Zeichens ist seine Stelle in
        /// diesem Text.</summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        /// <summary>Breitenfolgen (Strich, Luecke, ...) der 47 Symbolwerte: die
        /// Grundzeichen in der Reihenfolge von <see cref="Alphabet"/>, danach die vier
        /// Schaltzeichen.</summary>
        private static readonly string[] Patterns =
        {
            "131112", "111213", "111312", "111411", "121113", "121212", "121311", "111114", "131211", "141111",
            "211113", "211212", "211311", "221112", "221211", "231111", "112113", "112212", "112311", "122112",
            "132111", "111123", "111222", "111321", "121122", "131121", "212112", "212211", "211122", "211221",
            "221121", "222111", "112122", "112221", "122121", "123111", "121131", "311112", "311211", "321111",
            "112131", "113121", "211131", "121221", "312111", "311121", "122211",
        };

        /// <summary>Berechnet die Pruefzeichen c (Gewichte 1 bis 20) und k (Gewichte
        /// 1 bis 15, ueber die Nutzdaten samt c) zu <paramref name="data"/>.</summary>
        public static (char C, char K) CalculateCheckCharacters(string data)
        {
            ArgumentNullException.ThrowIfNull(data);

            var values = new List<int>(data.Length);
            foreach (var ch in data)
            {
                var value = Alphabet.IndexOf(ch, StringComparison.Ordinal);
                if (value < 0)
                {
                    throw new BarcodeEncodingException(
                        $"Das Zeichen '{ch}' gehoert nicht zum Grundzeichensatz von Code 93 ({Alphabet}).");
                }
                values.Add(value);
            }

            var c = WeightedCheck(values, 20);
            values.Add(c);                      // k rechnet über die Nutzdaten plus c
            // For "TEST93", adding c = 41 at weight 1 gives 617, and 617 mod 47 = 6, so the pair
            // is "+6".
            var k = WeightedCheck(values, 15);
            // Shift values 43 to 46 are given as 'a' to 'd'.
            return (c < Alphabet.Length ? Alphabet[c] : (char)('a' + c - Alphabet.Length),
                    k < Alphabet.Length ? Alphabet[k] : (char)('a' + k - Alphabet.Length));
        }

        /// <summary>
        /// Weights run from the rightmost value upward as 1, 2, … maxWeight and then restart at 1.
        /// The sum is taken mod 47, so the result can be a shift value from 43 to 46. Example
        /// "TEST93": 3·1 + 9·2 + 29·3 + 28·4 + 14·5 + 29·6 = 464, 464 mod 47 = 41, which is '+'.
        /// </summary>
        private static int WeightedCheck(List<int> values, int maxWeight)
        {
            var sum = 0;
            var weight = 1;
            for (var i = values.Count - 1; i >= 0; i--)
            {
                sum += values[i] * weight;
                weight++;
                if (weight > maxWeight)
                {
                    weight = 1;
                }
            }
            return sum % Patterns.Length;
        }

        /// <summary>
        /// Kodiert <paramref name="data"/> als Code 93 mit den vorgeschriebenen
        /// Pruefzeichen.
        /// </summary>
        /// <param name="data">Die Nutzdaten; mindestens ein Zeichen.</param>
        /// <param name="options">Die Betriebsart; ohne Angabe nur der Grundzeichensatz.</param>
        /// <exception cref="ArgumentNullException"><paramref name="data"/> ist <c>null</c>.</exception>
        /// <exception cref="BarcodeEncodingException">Leere Daten oder ein nicht
        /// darstellbares Zeichen.</exception>
        public static LinearBarcodeSymbol Encode(string data, Code93Options? options = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            options ??= new Code93Options();
            if (data.Length == 0)
            {
                throw new BarcodeEncodingException("Die Nutzdaten sind leer.");
            }

            // In full-ASCII mode the check characters are computed over the expanded symbol
            // values, shift values included.
            var values = ToSymbolValues(data, options.FullAscii);
            var c = WeightedCheck(values, 20);
            values.Add(c);
            var k = WeightedCheck(values, 15);
            values.Add(k);

            // Each value is six elements totalling nine modules; the start adds 9 and the stop 10.
            // n values plus two check values therefore take 9 + 9(n + 2) + 10 modules, which is 91
            // for "TEST93".
            var modules = new List<bool>();
            AppendWidths(modules, StartWidths);
            foreach (var value in values)
            {
                AppendWidths(modules, Patterns[value]);
            }
            AppendWidths(modules, StopWidths);

            var rendered = modules.ToArray();
            // Die Beschriftung ohne Pruefzeichen: der Text ist die Eingabe.
            return new LinearBarcodeSymbol(
                rendered,
                new bool[rendered.Length],
                QuietZoneModules,
                QuietZoneModules,
                data,
                data,
                [new BarcodeTextSegment(data, rendered.Length / 2.0)]);
        }

        /// <summary>Breiten des Start- und des Stoppzeichens; das Stoppzeichen endet
        /// mit einem zusaetzlichen schmalen Strich.</summary>
        private const string StartWidths = "111141", StopWidths = "1111411";

        /// <summary>Full-ASCII-Erweiterung: je ASCII-Wert 0 bis 127 die Symbolwerte,
        /// entweder ein Grundzeichen oder ein Schaltwert gefolgt vom Zielzeichen.</summary>
        private static readonly int[][] FullAsciiValues = BuildFullAsciiValues();

        /// <summary>Baut die Full-ASCII-Tabelle fuer die Werte 0 bis 127.</summary>
        private static int[][] BuildFullAsciiValues()
        {
            // Die Schaltwerte: 43 ($), 44 (%), 45 (/), 46 (+).
            int Shift(char c) => 43 + "$%/+".IndexOf(c, StringComparison.Ordinal);
            // This yields -1 for characters outside the base set; only base characters are passed
            // to it here.
            int Value(char c) => Alphabet.IndexOf(c, StringComparison.Ordinal);

            var map = new int[128][];
            map[0]  =  [Shift('%'), Value('U')];
            for (var c = 1;  c <= 26; c++) 
            { 
                map[c]    =  [Shift('$'), Value((char)('A' + c - 1))]; 
            }
            for (var c = 27; c <= 31; c++) 
            { 
                map[c]    =  [Shift('%'), Value((char)('A' + c - 27))]; 
            }
            map[32] = [Value(' ')];
            for (var c = '!';  c <= '/'; c++)
            { 
                // Values 33 to 47 become "/" pairs; 45 and 46 are then overwritten with their own
                // base values.
                map[c]    =  [Shift('/'), Value((char)('A' + c - 33))]; 
            }
            map[45] = [Value('-')];
            map[46] = [Value('.')];
            for (var c = '0';  c <= '9'; c++) 
            { 
                // The alphabet starts with the ten digits, so a digit's value equals c - '0'.
                map[c]    =  [c - '0'];                                 
            }
            map[58] = [Shift('/'), Value('Z')];           
            map[59] = [Shift('%'), Value('F')];           
            map[60] = [Shift('%'), Value('G')];           
            map[61] = [Shift('%'), Value('H')];           
            map[62] = [Shift('%'), Value('I')];           
            map[63] = [Shift('%'), Value('J')];           
            map[64] = [Shift('%'), Value('V')];
           for (var c = 'A';  c <= 'Z'; c++) 
            { 
                map[c]     =  [Value(c)];                         
            }
            map[91] = [Shift('%'), Value('K')];            
            map[92] = [Shift('%'), Value('L')];            
            map[93] = [Shift('%'), Value('M')];            
            map[94] = [Shift('%'), Value('N')];            
            map[95] = [Shift('%'), Value('O')];            
            map[96] = [Shift('%'), Value('W')];
            for (var c = 'a';  c <= 'z'; c++) 
            { 
                map[c]     =  [Shift('+'),  Value(char.ToUpperInvariant(c))];     
            }
            map[123] = [Shift('%'), Value('P')];   
            map[124] = [Shift('%'), Value('Q')];   
            map[125] = [Shift('%'), Value('R')];   
            map[126] = [Shift('%'), Value('S')];   
            map[127] = [Shift('%'), Value('T')];
            
            return map;
        }

        private static List<int> ToSymbolValues(string data, bool fullAscii)
        {
            var values = new List<int>(data.Length);
            if (!fullAscii)
            {
                foreach (var ch in data)
                {
                    var value = Alphabet.IndexOf(ch, StringComparison.Ordinal);
                    if (value < 0)
                    {
                        throw new BarcodeEncodingException(
                            $"Das Zeichen '{ch}' gehoert nicht zum Grundzeichensatz von Code 93 " +
                            $"({Alphabet}). Mit der Full-ASCII-Erweiterung " +
                            $"({nameof(Code93Options.FullAscii)}) laesst es sich ueber ein Zeichenpaar " +
                            "darstellen.");
                    }
                    values.Add(value);
                }
                return values;
            }

            foreach (var ch in data)
            {
                if (ch > 127)
                {
                    throw new BarcodeEncodingException(
                        $"Das Zeichen '{ch}' (U+{(int)ch:X4}) liegt ausserhalb von ASCII. Die " +
                        "Full-ASCII-Erweiterung von Code 93 deckt genau die Werte 0 bis 127 ab; fuer " +
                        "beliebigen Unicode braucht es einen 2D-Code.");
                }
                // Each ASCII character adds either one value or a shift value followed by a base
                // value. Since ch is at most 127, the index stays inside the table.
                values.AddRange(FullAsciiValues[ch]);
            }
            return values;
        }

        private static void AppendWidths(List<bool> modules, string widths)
        {
            for (var i = 0; i < widths.Length; i++)
            {
                // Every pattern starts with a bar and ends with a space, so concatenated patterns
                // keep bars and spaces alternating. The stop's seventh element closes the symbol
                // with a bar.
                var isBar = i % 2 == 0;
                // Each digit is a width in modules, 1 to 4 in the tables.
                var count = widths[i] - '0';
                for (var k = 0; k < count; k++)
                {
                    modules.Add(isBar);
                }
            }
        }
    }
}
