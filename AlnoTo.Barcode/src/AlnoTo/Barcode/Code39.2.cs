namespace AlnoTo.Barcode
{
    /// <summary>
    /// Erzeugt Code-39-Strichcodes. Jedes Zeichen besteht aus genau neun Elementen,
    /// abwechselnd Striche und Luecken, von denen drei breit sind. Zwischen zwei
    /// Zeichen steht eine schmale Luecke; das Symbol beginnt und endet mit dem
    /// Start-/Stopp-Zeichen.
    /// </summary>
    public static class Code39
    {
        /// <summary>Ruhige Zone in Modulbreiten je Seite.</summary>
        public const int QuietZoneModules = 10;

        /// <summary>Der Grundzeichensatz. Die Stelle eines Zeichens ist sein Wert; die
        /// Laenge (43) ist der Modul der Pruefziffer.</summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        /// <summary>Strichmuster (w = breites, n = schmales Element) zu den Zeichen in
        /// <see cref="Alphabet"/>; das letzte Muster ist das Start-/Stopp-Zeichen.</summary>
        private static readonly string[] Patterns =
        {
            "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn",
            "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn", "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw",
            "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn", "wnnnnnnww",
            "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn",
            "nnwnnnwwn", "nnnnwnwwn", "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn",
            "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn", "nwnwnnnwn", "nwnnnwnwn",
            "nnnwnwnwn", "nwnnwnwnn",
        };

        /// <summary>
        /// The table has 44 entries against 43 alphabet characters, so the last pattern is reached
        /// only through '*' and never through an alphabet index.
        /// </summary>
        private static readonly string StartStopPattern = Patterns[^1];

        /// <summary>Full-ASCII-Erweiterung: je ASCII-Wert 0 bis 127 das Zeichen oder
        /// Zeichenpaar aus dem Grundzeichensatz, das ihn darstellt.</summary>
        private static readonly string[] FullAsciiMap = BuildFullAsciiMap();

        /// <summary>Kodiert <paramref name="data"/> als Code 39.</summary>
        /// <param name="data">Die Nutzdaten. Ohne <see cref="Code39Options.FullAscii"/>
        /// muss jedes Zeichen aus dem Grundzeichensatz stammen.</param>
        /// <param name="options">Pruefziffer, Erweiterung, Verhaeltnis und Beschriftung.</param>
        /// <returns>Die Module mit ruhiger Zone auf beiden Seiten und der Beschriftung.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="data"/> ist <c>null</c>.</exception>
        /// <exception cref="BarcodeEncodingException">Leere Daten, ein nicht darstellbares
        /// Zeichen oder eine Pruefziffer, die nicht zu den Daten passt.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Das Verhaeltnis breit zu schmal
        /// ist weder 2 noch 3.</exception>
        public static LinearBarcodeSymbol Encode(string data, Code39Options options = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            options ??= new Code39Options();
            if (options.WideToNarrowRatio is not (2 or 3))
            {
                throw new ArgumentOutOfRangeException(nameof(options), options.WideToNarrowRatio,
                    "Das Verhaeltnis breit zu schmal muss 2 oder 3 sein. Zwischenwerte sind in einem " +
                    "Modulraster nicht darstellbar; sie stillschweigend zu runden erzeugte einen Code mit " +
                    "anderen Proportionen als angegeben.");
            }
            if (data.Length == 0)
            {
                throw new BarcodeEncodingException(
                    "Die Nutzdaten sind leer. Ein Code 39 ohne Zeichen enthielte nur Start und Stopp " +
                    "und traegt keine Information.");
            }

            // Expansion runs before validation so the loop below checks the expanded text. Every
            // pair in the map is built from base characters, so in full-ASCII mode only characters
            // above 127 can fail, and those already fail inside the expansion.
            var payload = options.FullAscii ? ExpandFullAscii(data) : data;
            foreach (var ch in payload)
            {
                // This also rejects '*' in the data, which keeps '*' at the two ends of the
                // encoded text only.
                if (Alphabet.IndexOf(ch, StringComparison.Ordinal) < 0)
                {
                    throw new BarcodeEncodingException(
                        $"Das Zeichen '{ch}' gehoert nicht zum Zeichensatz von Code 39 " +
                        $"({Alphabet}). Mit der Full-ASCII-Erweiterung ({nameof(Code39Options.FullAscii)}) " +
                        "laesst es sich ueber ein Zeichenpaar darstellen.");
                }
            }

            // The check digit covers the expanded payload, not the input. Example: "a" expands to
            // "+A", the values add up to 41 + 10 = 51, 51 mod 43 = 8, so the digit is '8' and the
            // encoded text is "*+A8*".
            var checkedPayload = ApplyCheckDigit(payload, options.CheckDigitMode);
            // In full-ASCII mode the caption keeps the input as typed and appends only what the
            // check step added. That is the calculated digit, or nothing for None and Verify; for
            // "a" the caption reads "a8".
            var shownData = options.FullAscii
                ? data + checkedPayload[payload.Length..]
                : checkedPayload;
            var encoded = "*" + checkedPayload + "*";
            var modules = BuildModules(encoded, options.WideToNarrowRatio);
            var caption = options.ShowStartStopInCaption ? encoded : shownData;
            return new LinearBarcodeSymbol(
                modules,
                new bool[modules.Length],
                QuietZoneModules,
                QuietZoneModules,
                shownData,
                encoded,
                [new BarcodeTextSegment(caption, modules.Length / 2.0)]);
        }

        /// <summary>Berechnet die Modulo-43-Pruefziffer zu <paramref name="data"/>.</summary>
        /// <param name="data">Die Nutzdaten ohne Start, Stopp und Pruefziffer.</param>
        /// <exception cref="ArgumentNullException"><paramref name="data"/> ist <c>null</c>.</exception>
        /// <exception cref="BarcodeEncodingException">Ein Zeichen gehoert nicht zum
        /// Grundzeichensatz. Die Full-ASCII-Erweiterung wird hier nicht angewandt.</exception>
        public static char CalculateCheckDigit(string data)
        {
            ArgumentNullException.ThrowIfNull(data);
            var sum = 0;
            foreach (var ch in data)
            {
                var value = Alphabet.IndexOf(ch, StringComparison.Ordinal);
                if (value < 0)
                {
                    throw new BarcodeEncodingException(
                        $"Das Zeichen '{ch}' gehoert nicht zum Zeichensatz von Code 39.");
                }
                sum += value;
            }
            // Example: "CODE39" gives 12 + 24 + 13 + 14 + 3 + 9 = 75, 75 mod 43 = 32, and position
            // 32 is 'W'.
            return Alphabet[sum % Alphabet.Length];
        }

        /// <summary>Haengt die verlangte Pruefziffer an oder prueft die mitgelieferte.</summary>
        /// <param name="data">Die bereits erweiterten Nutzdaten.</param>
        /// <param name="mode">Die gewaehlte Betriebsart.</param>
        /// <exception cref="BarcodeEncodingException">Die mitgelieferte Pruefziffer
        /// stimmt nicht.</exception>
        private static string ApplyCheckDigit(string data, CheckDigitMode mode)
        {
            switch (mode)
            {
                case CheckDigitMode.None:
                    return data;
                case CheckDigitMode.Calculate:
                    return data + CalculateCheckDigit(data);
                case CheckDigitMode.Verify:
                    if (data.Length < 2)
                    {
                        throw new BarcodeEncodingException(
                            "Zum Pruefen der Pruefziffer braucht es mindestens ein Nutzzeichen und die " +
                            "Pruefziffer selbst.");
                    }

                    // The last character is the supplied digit. The data are returned unchanged,
                    // so the digit is encoded once and not appended again.
                    var payload = data[..^1];
                    var expected = CalculateCheckDigit(payload);
                    if (expected != data[^1])
                    {
                        throw new BarcodeEncodingException(
                            $"Die mitgelieferte Pruefziffer '{data[^1]}' stimmt nicht; richtig waere " +
                            $"'{expected}'. Die Daten werden nicht codiert — ein Etikett mit falscher " +
                            "Pruefziffer wird vom Scanner der Gegenstelle abgewiesen.");
                    }
                    return data;
                default:
                    throw new BarcodeEncodingException(
                        $"Unbekannter Pruefziffernmodus '{mode}'.");
            }
        }

        /// <summary>Ersetzt jedes Full-ASCII-Zeichen durch sein Zeichenpaar.</summary>
        /// <exception cref="BarcodeEncodingException">Ein Zeichen liegt ausserhalb von
        /// ASCII.</exception>
        private static string ExpandFullAscii(string data)
        {
            // Each character expands to at most two, so this capacity is never exceeded.
            var sb = new System.Text.StringBuilder(data.Length * 2);
            foreach (var ch in data)
            {
                if (ch > 127)
                {
                    throw new BarcodeEncodingException(
                        $"Das Zeichen '{ch}' (U+{(int)ch:X4}) liegt ausserhalb von ASCII. " +
                        "Die Full-ASCII-Erweiterung von Code 39 deckt genau die Werte 0 bis 127 ab; " +
                        "fuer beliebigen Unicode braucht es Code 128 oder einen 2D-Code.");
                }
                // Here ch is at most 127, so it always indexes inside the 128-entry table.
                sb.Append(FullAsciiMap[ch]);
            }
            return sb.ToString();
        }

        /// <summary>Wandelt die Zeichenfolge in abwechselnde Strich- und
        /// Lueckenmodule um.</summary>
        private static bool[] BuildModules(string encoded, int ratio)
        {
            // Each character has six narrow elements of one module and three wide ones of ratio
            // modules. That is 12 modules at ratio 2 and 15 at ratio 3; the gaps are not counted.
            var modules = new List<bool>(encoded.Length * (6 + 3 * ratio));
            for (var i = 0; i < encoded.Length; i++)
            {
                // A gap goes before every character except the first, so no gap follows the stop
                // character.
                if (i > 0)
                {
                    modules.Add(false); // schmale Luecke zwischen den Zeichen
                }
                var pattern = encoded[i] == '*'
                    ? StartStopPattern
                    : Patterns[Alphabet.IndexOf(encoded[i], StringComparison.Ordinal)];
                for (var e = 0; e < pattern.Length; e++)
                {
                    // Every pattern starts and ends with a bar, so even elements are bars and the
                    // gap always lies between two bars.
                    var isBar = e % 2 == 0;
                    var count = pattern[e] == 'w' ? ratio : 1;
                    for (var k = 0; k < count; k++)
                    {
                        modules.Add(isBar);
                    }
                }
            }
            return [.. modules];
        }

        /// <summary>Baut die Full-ASCII-Tabelle fuer die Werte 0 bis 127.</summary>
        private static string[] BuildFullAsciiMap()
        {
            var map = new string[128];
            map[0]   = "%U";
            for (var c = 1;  c <= 26; c++) 
            { 
                map[c]     =  $"$"  +   (char)('A' + c - 1);      
            }
            for (var c = 27; c <= 31; c++) 
            { 
                map[c]     =  $"%"  +   (char)('A' + c - 27);       
            }
            map[32] = " ";
            // This loop covers 33 to 47 as "/A" to "/O". The next two lines overwrite '-' and '.'
            // with themselves because both are base characters. '$', '%', '+' and '/' keep their
            // pairs because they serve as shift characters.
            for (var c = '!';  c <= '/'; c++) 
            { 
                map[c]     =  $"/"  +   (char)('A' + c - 33);   
            }
            map[45] = "-";
            map[46] = ".";
            for (var c = '0';  c <= '9'; c++) 
            { 
                map[c]     =  c.ToString();                         
            }
            map[58] = "/Z";            
            map[59] = "%F";            
            map[60] = "%G";            
            map[61] = "%H";            
            map[62] = "%I";            
            map[63] = "%J"; 
            map[64] = "%V";          
            for (var c = 'A';  c <= 'Z'; c++) 
            { 
                map[c]     =  c.ToString();                         
            }
            map[91] = "%K";            
            map[92] = "%L";            
            map[93] = "%M";            
            map[94] = "%N";            
            map[95] = "%O";            
            map[96] = "%W";
            for (var c = 'a';  c <= 'z'; c++) 
            { 
                // A lowercase letter becomes '+' followed by its uppercase form, e.g. 'a' becomes
                // "+A".
                map[c]     =  $"+"  +  char.ToUpperInvariant(c);     
            }
            map[123] = "%P";   
            map[124] = "%Q";   
            map[125] = "%R";   
            map[126] = "%S";   
            map[127] = "%T";

            return map;
        }
    }
}
