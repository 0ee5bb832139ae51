namespace AlnoTo.Barcode;

/// <summary>Reed-Solomon-Fehlerkorrektur des PDF417 (ISO/IEC 15438 Anhang F): faktorisierender Polynomteiler über dem Restklassenkörper 929 mit der Primzahl 3 als Erzeuger.</summary>
internal static class Pdf417ErrorCorrection {

	/// <summary>Höchste Fehlerkorrekturstufe.</summary>
	internal const int MaximumLevel = 8;

	/// <summary>Fehlerkorrektur-Codewörter der Stufe (ISO/IEC 15438 Tabelle F.1).</summary>
	internal static int CodewordCount(int level) {
		EnsureValidLevel(level);

		// Level 0 gives 2 codewords and level 8 gives 512; the level is checked first, so the
		// shift stays small.
		return 1 << (level + 1);
	}

	/// <summary>Koeffizienten des Generatorpolynoms von niedrigster zu höchster Potenz, ohne führende Eins.</summary>
	internal static IReadOnlyList<int> BuildGeneratorFactors(int level) {
		var count = CodewordCount(level);
		var factors = new int[count + 1];
		factors[0] = 1;
		var activeFactors = 1;

		// Multiplies the product by (x − 3^i) once per codeword, giving roots 3^1 to 3^count.
		for (var i = 1; i <= count; i++) {
			var root = GaloisField929.Power(3, i);

			// Runs from the top so factors[index - 1] still holds its value from before this
			// multiplication.
			for (var index = activeFactors; index >= 0; index--) {
				var previous = index > 0 ? factors[index - 1] : 0;
				factors[index] = GaloisField929.Subtract(previous, GaloisField929.Multiply(factors[index], root));
			}

			activeFactors++;
		}

		// The product is monic, so the leading 1 at index count is dropped.
		return factors[..count];
	}

	/// <summary>Berechnet die zu sendenden Fehlerkorrektur-Codewörter in Sendereihenfolge: der Rest `Daten(x) · x^k mod g(x)` in absteigender Ordnung.</summary>
	internal static IReadOnlyList<int> Compute(IReadOnlyList<int> data, int level) {
		ArgumentNullException.ThrowIfNull(data);

		var count = CodewordCount(level);
		var factors = BuildGeneratorFactors(level);
		var destination = new int[count];

		foreach (var codeword in data) {
			// Feedback term of the polynomial division; empty data leaves every remainder codeword
			// at zero.
			var lead = GaloisField929.Add(codeword, destination[^1]);

			for (var index = count - 1; index >= 0; index--) {
				var previous = index > 0 ? destination[index - 1] : 0;
				destination[index] = GaloisField929.Subtract(previous, GaloisField929.Multiply(lead, factors[index]));
			}
		}

		var result = new int[count];

		for (var i = 0; i < count; i++) {
			// Negates the remainder and reverses it from lowest to highest power into sending
			// order.
			result[i] = GaloisField929.Subtract(0, destination[count - 1 - i]);
		}

		return result;
	}

	private static void EnsureValidLevel(int level) {
		if (level < 0 || level > MaximumLevel) {
			throw new ArgumentOutOfRangeException(nameof(level), level, $"Die Fehlerkorrekturstufe von PDF417 liegt zwischen 0 und {MaximumLevel}.");
		}
	}
}
