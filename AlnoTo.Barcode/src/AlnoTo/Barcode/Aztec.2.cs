/*
 * Turns a text into an Aztec symbol held as a square grid of booleans. EncodeBits maps each
 * Latin-1 byte to a code in the active character mode. It inserts latch codes along fixed paths
 * when the mode must change, and writes raw byte runs for bytes that no mode holds. EncodeMatrix
 * cuts those bits into stuffed codewords and takes the first table configuration with room for
 * them. It then appends Reed-Solomon check words and draws finder, orientation marks, reference
 * grid, data spiral and mode message, in that order. The static tables are built once and only
 * read afterwards, and their array positions follow the Mode enum order.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Aztec-Code nach ISO/IEC 24778. Byte-Modus mit Latch-Umschaltung; compact- und full-Varianten automatisch.
/// </summary>
public static class Aztec
{
	/// <summary>
	/// Bit width per mode, indexed by Mode value: 5 bits for the first four modes and 4 bits for
	/// Digit. Every code or latch is written in the width of the mode active at that moment.
	/// </summary>
	private static readonly int[] CharSize = { 5, 5, 5, 5, 4 };

	// Für jede Aztec-Mode: Zuordnung Zeichen -> Codebuch-Index.
	private static readonly Dictionary<char, int>[] CharIndex = BuildCharIndex();

	// Direkte Latch-Codes: DirectLatch[from, to] ist der Codewert für den Wechsel vom Quell-
	// in den Ziel-Modus in EINEM Schritt, sonst -1.
	// Nach jedem Latch bleibt der Codebuch-Modus des ZIELS aktiv.
	private static readonly int[,] DirectLatch = BuildDirectLatch();

	// Pfad pro (aktivem Codebuch-Modus, gewünschtem Zielmodus-Zeichen): Liste der auszugebenden Modusumschaltungen.
	private static readonly Dictionary<(Mode From, Mode To), Mode[]> LatchPaths = BuildLatchPaths();

	// Alle verfügbaren Symbolgrößen, in der Reihenfolge der dem Spec entnommenen Tabelle.
	private static readonly AztecConfig[] Configs = BuildConfigs();

	/// <summary>
	/// The numeric order (Upper 0 to Digit 4) is the index into CharSize, CharIndex and
	/// DirectLatch, so reordering members would desync all three tables.
	/// </summary>
	private enum Mode { Upper, Lower, Mixed, Punct, Digit }

	/// <summary>
	/// Codewords is the total count that data plus check words fill; CwBits is the width of each
	/// codeword and of the Reed-Solomon field.
	/// </summary>
	internal readonly record struct AztecConfig(int Size, bool Compact, int Layers, int Codewords, int CwBits);

	/// <summary>
	/// Returns a string of '0' and '1' that is not yet cut into codewords, because EncodeMatrix
	/// splits it again for each candidate width.
	/// </summary>
	public static string EncodeBits(string data)
	{
		ArgumentNullException.ThrowIfNull(data);
		if (data.Length == 0)
			throw new BarcodeEncodingException("Die Nutzdaten sind leer.");

		var bytes = System.Text.Encoding.Latin1.GetBytes(data);
		var bits = new System.Text.StringBuilder();
		// The mode carries across iterations, so a latch stays in force until the next one.
		var mode = Mode.Upper;
		int i = 0;
		while (i < bytes.Length)
		{
			char c = (char)bytes[i];
			// Staying in the current mode wins whenever it holds the char. In Digit mode ',' goes
			// out as 12 in 4 bits without a latch, even though TargetModeFor would pick Punct for
			// it.
			if (CharIndex[(int)mode].TryGetValue(c, out int ci))
			{
				Emit(bits, ci, CharSize[(int)mode]);
				i++;
				continue;
			}

			// A null target means no mode holds this byte, so the byte and its unencodable
			// followers go out as one run, and the loop resumes at the position EmitBinaryRun
			// returns.
			Mode? target = TargetModeFor(c);
			if (target is null)
			{
				i = EmitBinaryRun(bits, bytes, i, ref mode);
				continue;
			}

			// Latch-Pfad von aktuellem Modus in den Zielmodus.
			foreach (var step in LatchPaths[(mode, target!.Value)])
			{
				// Each latch code is looked up for (mode being left, step) and written in the
				// width of the mode being left, before mode advances. Example Digit to Lower: the
				// path Upper, Lower gives 14 in 4 bits (1110), then 28 in 5 bits (11100). Every
				// pair reached through LatchPaths has a direct entry, so -1 is never emitted.
				int latch = DirectLatch[(int)mode, (int)step];
				Emit(bits, latch, CharSize[(int)mode]);
				mode = step;
			}
			// After the path, mode equals the target, whose dictionary holds c, so this indexer
			// finds it.
			Emit(bits, CharIndex[(int)mode][c], CharSize[(int)mode]);
			i++;
		}
		return bits.ToString();
	}

	/// <summary>
	/// Order matters here. '\r' is in Punct and also in Mixed (as 0x0D), and it resolves to Punct
	/// because Punct is tested first. A space is found in Mixed.
	/// </summary>
	private static Mode? TargetModeFor(char c)
	{
		if (c is >= '0' and <= '9') return Mode.Digit;
		if (c is >= 'A' and <= 'Z') return Mode.Upper;
		if (c is >= 'a' and <= 'z') return Mode.Lower;
		if (CharIndex[(int)Mode.Punct].ContainsKey(c)) return Mode.Punct;
		if (CharIndex[(int)Mode.Mixed].ContainsKey(c)) return Mode.Mixed;
		if (c == ' ') return Mode.Upper;
		return null;
	}

	/// <summary>Zieht einen Zeichenstrom im Byte-Modus plus optionalen 5/11-Längenfeldern. Gibt neue Byte-Position zurück.</summary>
	private static int EmitBinaryRun(System.Text.StringBuilder bits, byte[] bytes, int start, ref Mode mode)
	{
		// Aus PUNCT und DIGIT muss zunächst in UPPER gewechselt werden.
		if (mode is Mode.Punct or Mode.Digit)
			foreach (var s in LatchPaths[(mode, Mode.Upper!)])
			{
				// Punct and Digit are first latched to Upper so the run marker goes out in 5 bits.
				// The encoder then stays in Upper after the run.
				Emit(bits, DirectLatch[(int)mode, (int)s], CharSize[(int)mode]);
				mode = s;
			}

		// Die Länge wird im Byte-Modus gemessen.
		int end = start;
		// The run covers consecutive bytes for which TargetModeFor finds no mode. It holds at
		// least the byte at start and stops before the first encodable byte.
		while (end < bytes.Length)
		{
			char c = (char)bytes[end];
			if (TargetModeFor(c) is not null || c == ' ') break;
			end++;
		}

		int n = end - start;
		// Marker 31 in the current width, then the length. Up to 31 bytes take 5 bits; longer runs
		// take 5 zero bits plus n - 31 in 11 bits. Example: n = 40 gives 00000 then 00000001001,
		// followed by 40 bytes of 8 bits each.
		Emit(bits, 31, CharSize[(int)mode]);
		if (n <= 31) Emit(bits, n, 5); else { Emit(bits, 0, 5); Emit(bits, n - 31, 11); }
		for (int j = start; j < end; j++) Emit(bits, bytes[j], 8);
		return end;
	}

	/// <summary>
	/// Appends the low width bits of value, most significant first, e.g. value 5 at width 5 gives
	/// 00101.
	/// </summary>
	private static void Emit(System.Text.StringBuilder bits, int value, int width)
	{
		for (int b = width - 1; b >= 0; b--) bits.Append((value >> b & 1) == 1 ? '1' : '0');
	}

	/// <summary>
	/// Letters in Upper and Lower take 2..27, and Mixed takes its 26 chars at 2..27. Punct has '\r'
	/// at 1 and 25 symbols at 6..30; Digit has 0-9 at 2..11, ',' at 12 and '.' at 13. These ranges
	/// keep each mode's latch codes from DirectLatch free, and keep 31 free in Upper, Lower and
	/// Mixed, where runs start.
	/// </summary>
	private static Dictionary<char, int>[] BuildCharIndex()
	{
		var upper = new Dictionary<char, int> { [' '] = 1 };
		for (char c = 'A'; c <= 'Z'; c++) upper[c] = 2 + (c - 'A');

		var lower = new Dictionary<char, int> { [' '] = 1 };
		for (char c = 'a'; c <= 'z'; c++) lower[c] = 2 + (c - 'a');

		var digit = new Dictionary<char, int> { [' '] = 1, [','] = 12, ['.'] = 13 };
		for (char c = '0'; c <= '9'; c++) digit[c] = 2 + (c - '0');

		var mixed = new Dictionary<char, int> { [' '] = 1 };
		char[] mixedOrder = {
				'\x01', '\x02', '\x03', '\x04', '\x05', '\x06', '\x07', '\x08', '\x09', '\x0A', '\x0B', '\x0C', '\x0D', '\x1B', '\x1C', '\x1D', '\x1E', '\x1F', '@',
				'\\', '^', '_', '`', '|', '~', '\x7F'
			};
		for (int i = 0; i < mixedOrder.Length; i++) mixed[mixedOrder[i]] = 2 + i;

		var punct = new Dictionary<char, int> { ['\r'] = 1 };
		char[] punctOrder = {
				'!', '"', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-', '.', '/', ':', ';', '<', '=', '>', '?', '[', ']', '{', '}'
			};
		for (int i = 0; i < punctOrder.Length; i++) punct[punctOrder[i]] = 6 + i;

		// Array order must match the Mode enum (Upper, Lower, Mixed, Punct, Digit), not the order
		// in which the dictionaries are built above.
		return new[] { upper, lower, mixed, punct, digit };
	}

	/// <summary>
	/// Indexed [from, to] by Mode value, with -1 where no single-step latch exists. Lower has no
	/// direct way to Upper, and Punct and Digit reach only Upper directly.
	/// </summary>
	private static int[,] BuildDirectLatch()
	{
		var m = new int[5, 5];
		for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++) m[i, j] = -1;
		// UPPER (Index 0)
		m[0, 1] = 28; m[0, 2] = 29; m[0, 4] = 30;
		// LOWER (Index 1)
		m[1, 2] = 29; m[1, 4] = 30;
		// MIXED (Index 2)
		m[2, 1] = 28; m[2, 0] = 29; m[2, 3] = 30;
		// PUNCT (Index 3)
		m[3, 0] = 31;
		// DIGIT (Index 4)
		m[4, 0] = 14;
		return m;
	}

	/// <summary>
	/// For each ordered pair of different modes, gives the modes to latch through. Pairs without a
	/// direct latch pass through an intermediate: Lower to Upper via Digit, Punct reached only from
	/// Mixed, and Punct or Digit going through Upper first.
	/// </summary>
	private static Dictionary<(Mode From, Mode To), Mode[]> BuildLatchPaths()
	{
		var map = new Dictionary<(Mode From, Mode To), Mode[]>();
		// UPPER -> ...
		map[(Mode.Upper, Mode.Lower)] = new[] { Mode.Lower };
		map[(Mode.Upper, Mode.Mixed)] = new[] { Mode.Mixed };
		map[(Mode.Upper, Mode.Digit)] = new[] { Mode.Digit };
		map[(Mode.Upper, Mode.Punct)] = new[] { Mode.Mixed, Mode.Punct };
		// LOWER -> ...
		map[(Mode.Lower, Mode.Upper)] = new[] { Mode.Digit, Mode.Upper };
		map[(Mode.Lower, Mode.Mixed)] = new[] { Mode.Mixed };
		map[(Mode.Lower, Mode.Digit)] = new[] { Mode.Digit };
		map[(Mode.Lower, Mode.Punct)] = new[] { Mode.Mixed, Mode.Punct };
		// MIXED -> ...
		map[(Mode.Mixed, Mode.Upper)] = new[] { Mode.Upper };
		map[(Mode.Mixed, Mode.Lower)] = new[] { Mode.Lower };
		map[(Mode.Mixed, Mode.Punct)] = new[] { Mode.Punct };
		map[(Mode.Mixed, Mode.Digit)] = new[] { Mode.Upper, Mode.Digit };
		// PUNCT -> ...
		map[(Mode.Punct, Mode.Upper)] = new[] { Mode.Upper };
		map[(Mode.Punct, Mode.Lower)] = new[] { Mode.Upper, Mode.Lower };
		map[(Mode.Punct, Mode.Mixed)] = new[] { Mode.Upper, Mode.Mixed };
		map[(Mode.Punct, Mode.Digit)] = new[] { Mode.Upper, Mode.Digit };
		// DIGIT -> ...
		map[(Mode.Digit, Mode.Upper)] = new[] { Mode.Upper };
		map[(Mode.Digit, Mode.Lower)] = new[] { Mode.Upper, Mode.Lower };
		map[(Mode.Digit, Mode.Mixed)] = new[] { Mode.Upper, Mode.Mixed };
		map[(Mode.Digit, Mode.Punct)] = new[] { Mode.Upper, Mode.Mixed, Mode.Punct };
		return map;
	}

	/// <summary>Liefert alle passenden Konfigurationen für eine angeforderte Größe.</summary>

	internal static IEnumerable<AztecConfig> ConfigsForSize(int size)
	{
		// Lazily yields every entry of that size in table order; sizes 19, 23 and 27 each have a
		// compact and a full entry.
		foreach (var c in Configs)
			if (c.Size == size) yield return c;
	}

	internal static int PolynomialFor(int cwBits) => Polynomial(cwBits);

	public static bool[,] EncodeMatrix(string data)
	{
		string bits = EncodeBits(data);

		// kleinste Konfiguration ermitteln, die hinreicht (logische Bitlänge, da padding eingepreist wird)
		AztecConfig? cfg = null;
		// Takes the first entry where data codewords plus 3, scaled by 100/77, stay below its
		// capacity. The bits are re-split per entry because stuffing depends on CwBits. Example:
		// 10 six-bit data words give 13 * 100 / 77 ≈ 16.9 < 17, so the 15-module compact entry is
		// chosen.
		foreach (var c in Configs)
			if ((GetDataCodewords(bits, c.CwBits).Count + 3) * 100.0 / 77.0 < c.Codewords)
			{ cfg = c; break; }
		if (cfg is not { } chosen)
			throw new BarcodeEncodingException("Die Daten passen in keinen Aztec-Code (zu gross).");

		var cfgFinal = chosen;
		int size = cfgFinal.Size;
		bool compact = cfgFinal.Compact;
		int cwBits = cfgFinal.CwBits;

		var codewords = GetDataCodewords(bits, cwBits);
		int dataCwCount = codewords.Count;

		// auf usable_codewords auffüllen; Codewords in ein Array
		var wd = new int[cfgFinal.Codewords];
		// Slots past the data stay 0 until ReedSolomon writes check words there.
		for (int i = 0; i < dataCwCount; i++) wd[i] = codewords[i];

		// All remaining slots become check words over GF(2^cwBits); e.g. 10 data words in a
		// 17-word symbol get 7 check words.
		ReedSolomon(wd, dataCwCount, cfgFinal.Codewords - dataCwCount, 1 << cwBits, Polynomial(cwBits));

		var matrix = new bool[size, size];
		// Sizes in the table are odd, so size / 2 is the exact middle, e.g. 15 gives 7.
		int center = size / 2;
		int ringRadius = compact ? 5 : 7;

		// Later steps overwrite earlier ones, so the mode message written last stands over
		// anything placed before at its positions.
		AddFinder(matrix, center, ringRadius);
		AddOrientationMarks(matrix, center, ringRadius);
		AddReferenceGrid(matrix, size, center, ringRadius, compact);

		AddData(matrix, size, center, ringRadius, compact, cfgFinal.Layers, cwBits, wd);
		AddModeInfo(matrix, center, compact, cfgFinal.Layers, dataCwCount);
		return matrix;
	}

	// Reed-Solomon-Polynome (primitive Polynome der Galoisfelder)
	private static int Polynomial(int cwBits) => cwBits switch
	{
		6 => 0x43,     // x^6 + x + 1
		8 => 0x12D,    // x^8 + x^5 + x^3 + x^2 + 1
		10 => 0x409,   // x^10 + x^3 + 1
		12 => 0x1069,  // x^12 + x^6 + x^5 + x^3 + 1
		_ => throw new BarcodeEncodingException($"Kein Aztec-Polynom fuer Codewortbreite {cwBits}.")
	};

	/// <summary>Zerlegt die Bitfolge in Codewords mit Bit-Stuffing; das letzte wird mit Einsen aufgefüllt.</summary>
	private static List<int> GetDataCodewords(string bits, int codewordSize)
	{
		// When the buffer holds codewordSize - 1 equal bits, the opposite bit is appended. No full
		// codeword is then all zeros or all ones, and the next data bit moves into the following
		// word. Example width 6: data 00000 becomes 000001 = 1.
		var result = new List<int>();
		var buf = new System.Text.StringBuilder();
		foreach (char b in bits)
		{
			buf.Append(b);
			string s = buf.ToString();
			if (s.Length == codewordSize - 1 && !s.Contains('1')) buf.Append('1');
			else if (s.Length == codewordSize - 1 && !s.Contains('0')) buf.Append('0');
			if (buf.Length >= codewordSize)
			{
				result.Add(Convert.ToInt32(buf.ToString(), 2));
				buf.Clear();
			}
		}
		// A partial last word is filled with ones, and if that makes it all ones its final bit
		// becomes 0, e.g. leftover 11 becomes 111110 = 62.
		if (buf.Length > 0)
		{
			string pad = buf.ToString().PadRight(codewordSize, '1');
			if (!pad.Contains('0')) pad = pad[..^1] + "0";
			result.Add(Convert.ToInt32(pad, 2));
		}
		return result;
	}

	/// <summary>
	/// Writes nc check words for wd[0..nd-1] over GF(gf) with field polynomial pp into
	/// wd[nd..nd+nc-1], so wd needs at least nd + nc entries.
	/// </summary>
	private static void ReedSolomon(int[] wd, int nd, int nc, int gf, int pp)
	{
		// Galoisfeldtabellen
		int[] log = new int[gf];
		int[] alog = new int[gf];
		// alog[i] is 2^i in the field, doubled and reduced by pp once it leaves the range. For a
		// primitive pp, alog[gf-1] returns to 1, so log[1] ends as gf-1, which the modulo in Prod
		// folds back to 0.
		alog[0] = 1;
		for (int i = 1; i < gf; i++)
		{
			alog[i] = alog[i - 1] * 2;
			if (alog[i] >= gf) alog[i] ^= pp;
			log[alog[i]] = i;
		}
		// Multiplication via logs; zero has no log, hence the explicit check.
		int Prod(int x, int y) => x == 0 || y == 0 ? 0 : alog[(log[x] + log[y]) % (gf - 1)];

		// Generator g(X)
		int[] g = new int[nc + 1];
		// Multiplies out the product of (X + alog[i]) for i = 1..nc, storing coefficients lowest
		// degree first with g[nc] = 1.
		g[0] = 1;
		for (int i = 1; i <= nc; i++)
		{
			g[i] = g[i - 1];
			for (int j = i - 1; j > 0; j--) g[j] = g[j - 1] ^ Prod(g[j], alog[i]);
			g[0] = Prod(g[0], alog[i]);
		}

		// Datenpolynom wd[nd..nd+nc-1] = wd[0..nd-1] mod g(X)
		for (int i = nd; i < nd + nc; i++) wd[i] = 0;
		// Division as a shift register: f feeds the next data word back against the top remainder
		// word. Each remainder word becomes f times a generator coefficient plus its right
		// neighbour, which is read before the same pass updates it.
		for (int i = 0; i < nd; i++)
		{
			int f = wd[nd] ^ wd[i];
			for (int j = 0; j < nc; j++)
			{
				wd[nd + j] = Prod(f, g[nc - j - 1]);
				if (j < nc - 1) wd[nd + j] ^= wd[nd + j + 1];
			}
		}
	}

	/// <summary>
	/// Sets each module whose Chebyshev distance max(|i|, |j|) from the centre is even, giving
	/// alternating square rings around a set centre. The loops stop at ringRadius - 1, so the row
	/// and column at +ringRadius are left as they are.
	/// </summary>
	private static void AddFinder(bool[,] m, int center, int ringRadius)
	{
		for (int i = -ringRadius; i < ringRadius; i++)
			for (int j = -ringRadius; j < ringRadius; j++)
				m[center + j, center + i] = ((Math.Max(Math.Abs(i), Math.Abs(j)) + 1) % 2) == 1;
	}

	/// <summary>
	/// Sets three modules at the upper-left corner of the ring at radius r, two at its upper-right
	/// corner and one just above its lower-right corner, indexing m[row, column].
	/// </summary>
	private static void AddOrientationMarks(bool[,] m, int center, int r)
	{
		m[center - r, center - r] = true;
		m[center - r + 1, center - r] = true;
		m[center - r, center - r + 1] = true;
		m[center - r, center + r] = true;
		m[center - r + 1, center + r] = true;
		m[center + r - 1, center + r] = true;
	}

	/// <summary>
	/// Outside the core square, each row and column whose offset from the centre is a multiple of
	/// 16 alternates with the parity of a + b. Example: a = 16, b = 0 is set and a = 16, b = 1 is
	/// not.
	/// </summary>
	private static void AddReferenceGrid(bool[,] m, int size, int center, int ringRadius, bool compact)
	{
		if (compact) return;
		for (int a = -center; a <= center; a++)
			for (int b = -center; b <= center; b++)
			{
				if (-ringRadius <= a && a <= ringRadius && -ringRadius <= b && b <= ringRadius) continue;
				if (Mod(a, 16) == 0 || Mod(b, 16) == 0)
					m[center + b, center + a] = Mod(a + b + 1, 2) == 1;
			}
	}

	private static void AddModeInfo(bool[,] m, int center, bool compact, int layers, int dataCwCount)
	{
		// Compact symbols have 7 nibbles = 28 bits, placed 7 per side. Full symbols have 10
		// nibbles = 40 bits with spread 11, and index 5 of each side is skipped, so every side
		// gets 10 bits around a gap in its middle.
		int[] msg = GetModeMessage(compact, layers, dataCwCount);
		var bits = new System.Text.StringBuilder();
		foreach (int nibble in msg) AppendBits(bits, nibble, 4);

		int modeMessageRingRadius = compact ? 5 : 7;
		int spread = compact ? 7 : 11;  // Bit-Abstand im Spiralraum
		int idx = 0;
		foreach (char b in bits.ToString())
		{
			// Reservierungsspur zum Überspringen
			if (!compact && idx % spread == spread / 2) idx++;
			int x, y;
			// Each side starts two modules in from its corner, e.g. the compact top side maps idx
			// 0..6 to x = -3..3 at y = -5.
			if (idx < spread) { x = idx + 2 - modeMessageRingRadius; y = -modeMessageRingRadius; } // Oben, links->rechts
			else if (idx < spread * 2) { x = modeMessageRingRadius; y = idx % spread + 2 - modeMessageRingRadius; } // Rechts, oben->unten
			else if (idx < spread * 3) { x = modeMessageRingRadius - idx % spread - 2; y = modeMessageRingRadius; } // Unten, rechts->links
			else { x = -modeMessageRingRadius; y = modeMessageRingRadius - idx % spread - 2; } // Links, unten->oben
			m[center + y, center + x] = b == '1';
			idx++;
		}
	}

	/// <summary>Liefert die zu schreibenden 4-Bit-Nibbles inkl. der RS-Prüfnibbles.</summary>
	private static int[] GetModeMessage(bool compact, int layers, int dataCwCount)
	{
		// Packs layers - 1 and dataCwCount - 1 into 2 + 6 bits (compact) or 5 + 11 bits (full),
		// cuts them into nibbles and adds check nibbles over GF(16) up to 7 or 10. Example
		// compact, 1 layer, 10 data words: 00 001001 gives nibbles 0 and 9 plus 5 check nibbles.
		int[] msg;
		int total;
		if (compact)
		{
			string s = ToBits(layers - 1, 2) + ToBits(dataCwCount - 1, 6);
			msg = new[] { Convert.ToInt32(s[..4], 2), Convert.ToInt32(s[4..], 2) };
			total = 7;
		}
		else
		{
			string s = ToBits(layers - 1, 5) + ToBits(dataCwCount - 1, 11);
			msg = new[] { Convert.ToInt32(s[..4], 2), Convert.ToInt32(s[4..8], 2), Convert.ToInt32(s[8..12], 2), Convert.ToInt32(s[12..], 2) };
			total = 10;
		}
		var padded = new int[total];
		for (int i = 0; i < msg.Length; i++) padded[i] = msg[i];
		ReedSolomon(padded, msg.Length, total - msg.Length, 16, 0x13);  // Modusfenster nutzt immer das 16er-Polynom
		return padded;
	}

	/// <summary>Schreibt die Datenbits paarweise entlang der Spirale in die Matrix.</summary>
	private static void AddData(bool[,] m, int size, int center, int ringRadius, bool compact, int layersCount,
								int cwBits, int[] codewords)
	{
		// Data and check words are joined at cwBits each and reversed, so data[0] is the last bit
		// of the final check word. Every width in the table is even, so pairs divide evenly:
		// data[2i] goes to cell A and data[2i+1] to cell B.
		var bits = new System.Text.StringBuilder();
		foreach (int cw in codewords) AppendBits(bits, cw, cwBits);
		// Bitfolge umkehren: die letzten Bits landen im innersten Layer.
		string data = new string(bits.ToString().Reverse().ToArray());
		var cells = SpiralCells(center, ringRadius, compact, layersCount, data.Length / 2);
		for (int i = 0; i < cells.Count; i++)
		{
			m[cells[i].A.Y, cells[i].A.X] = data[i * 2] == '1';
			m[cells[i].B.Y, cells[i].B.X] = data[i * 2 + 1] == '1';
		}
	}

	/// <summary>
	/// Reihenfolge der Datenzellenpaare; das Referenzgitter wird übersprungen. Diese Funktion nutzt nur die übergebenen Parameter (keine statische Konfiguration).
	/// </summary>
	internal static List<((int Y, int X) A, (int Y, int X) B)> SpiralCells(int center, int ringRadius, bool compact,
																		   int layersCount, int stepCount)
	{
		// Walks layers outward, side by side (top, right, bottom, left), in pairs of (Y, X) cells.
		// row counts steps on a side, which ends once row passes spiralRowLimit. Example compact,
		// radius 5, layer 0: the limit is 14 and row runs 3..15, giving 13 pairs per side. It
		// throws once stepCount would need more than layersCount layers.
		var cells = new List<((int, int), (int, int))>(stepCount);
		int row = 2, side = 0, layer = 0;
		// The walk starts at column center - ringRadius, one row above the ring's top edge.
		int x = center - ringRadius, y = center - ringRadius - 1;

		for (int i = 0; i < stepCount; i++)
		{
			row++;
			// Each further layer lengthens a side by four steps.
			int spiralRowLimit = ringRadius * 2 + layer * 4 + (compact ? 4 : 3);
			if (layer >= layersCount) throw new BarcodeEncodingException("Aztec: maximale Layerzahl fuer diese Groesse ueberschritten.");

			switch (side)
			{
				case 0:
					{
						// Oben, links->rechts
						int doubleSkip = !compact && Mod(center - y, 16) == 0 ? 1 : 0;
						// In full symbols the second cell moves to y - 2 when row y - 1 is a grid
						// line, stepping over that grid row.
						int singleSkip = !compact && Mod(center - y + 1, 16) == 0 ? 2 : 1;
						cells.Add(((y - doubleSkip, x), (y - singleSkip, x)));
						x++;
						// At the corner, row resets, x steps back onto the last column and y moves
						// down to begin the right side.
						if (row > spiralRowLimit) { row = 2; side = 1; x--; y++; }
						// Referenzgitter überspringen
						if (!compact && Mod(center - x, 16) == 0) x++;
						if (!compact && Mod(center - y, 16) == 0) y++;
						break;
					}
				case 1:
					{
						int topSkip = !compact && Mod(center - x, 16) == 0 ? 1 : 0;
						int botSkip = !compact && Mod(center - x + 1, 16) == 0 ? 2 : 1;
						cells.Add(((y, x - botSkip), (y, x - topSkip)));
						y++;
						if (row > spiralRowLimit) { row = 2; side = 2; x -= 2; if (!compact && Mod(center - x - 1, 16) == 0) x--; y--; }
						if (!compact && Mod(center - y, 16) == 0) y++;
						if (!compact && Mod(center - x, 16) == 0) x--;
						break;
					}
				case 2:
					{
						int doubleSkip = !compact && Mod(center - y, 16) == 0 ? 1 : 0;
						int singleSkip = !compact && Mod(center - y + 1, 16) == 0 ? 2 : 1;
						cells.Add(((y - singleSkip, x), (y - doubleSkip, x)));
						x--;
						if (row > spiralRowLimit) { row = 2; side = 3; x++; y -= 2; if (!compact && Mod(center - y - 1, 16) == 0) y--; }
						if (!compact && Mod(center - y, 16) == 0) y--;
						if (!compact && Mod(center - x, 16) == 0) x--;
						break;
					}
				default:
					{
						int botSkip = !compact && Mod(center - x, 16) == 0 ? 1 : 0;
						int topSkip = !compact && Mod(center - x - 1, 16) == 0 ? 2 : 1;
						cells.Add(((y, x + topSkip), (y, x + botSkip)));
						y--;
						// Finishing the left side completes a layer, and the next top side
						// continues from where the walk ended.
						if (row > spiralRowLimit) { row = 2; side = 0; layer++; }
						if (!compact && Mod(center - y, 16) == 0) y--; // Referenzspur überspringen
						break;
					}
			}
		}

		return cells;
	}

	/// <summary>
	/// Offsets from the centre can be negative, so this keeps the remainder non-negative: Mod(-3,
	/// 16) is 13 where -3 % 16 is -3.
	/// </summary>
	private static int Mod(int a, int n) => ((a % n) + n) % n;
	private static string ToBits(int value, int width) { var sb = new System.Text.StringBuilder(); AppendBits(sb, value, width); return sb.ToString(); }
	private static void AppendBits(System.Text.StringBuilder sb, int value, int width) { for (int b = width - 1; b >= 0; b--) sb.Append((value >> b & 1) == 1 ? '1' : '0'); }

	/// <summary>
	/// EncodeMatrix takes the first entry that fits, so this order decides which symbol is chosen
	/// when several would fit.
	/// </summary>
	private static AztecConfig[] BuildConfigs() => new[]
		{
			new AztecConfig(15, true, 1, 17, 6), new AztecConfig(19, false, 1, 21, 6),
			new AztecConfig(19, true, 2, 40, 6), new AztecConfig(23, false, 2, 48, 6),
			new AztecConfig(23, true, 3, 51, 8), new AztecConfig(27, false, 3, 60, 8),
			new AztecConfig(27, true, 4, 76, 8), new AztecConfig(31, false, 4, 88, 8),
			new AztecConfig(37, false, 5, 120, 8), new AztecConfig(41, false, 6, 156, 8), new AztecConfig(45, false, 7, 196, 8),
			new AztecConfig(49, false, 8, 240, 8), new AztecConfig(53, false, 9, 230, 10), new AztecConfig(57, false, 10, 272, 10),
			new AztecConfig(61, false, 11, 316, 10), new AztecConfig(67, false, 12, 364, 10), new AztecConfig(71, false, 13, 416, 10),
			new AztecConfig(75, false, 14, 470, 10), new AztecConfig(79, false, 15, 528, 10), new AztecConfig(83, false, 16, 588, 10),
			new AztecConfig(87, false, 17, 652, 10), new AztecConfig(91, false, 18, 720, 10), new AztecConfig(95, false, 19, 790, 10),
			new AztecConfig(101, false, 20, 864, 10), new AztecConfig(105, false, 21, 940, 10), new AztecConfig(109, false, 22, 1020, 10),
		};
}
