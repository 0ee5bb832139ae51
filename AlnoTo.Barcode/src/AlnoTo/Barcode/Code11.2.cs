using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>Kodierungsoptionen für <see cref="Code11"/>.</summary>
public sealed class Code11Options
{
    /// <summary>Wie viele Pruefzeichen am Ende angehaengt werden. Standard: zwei.</summary>
    public int CheckDigits { get; set; } = 2;
}

/// <summary>Kodiert Nutzdaten als Code 11.</summary>
public static class Code11
{
    /// <summary>Ruhezone in Modulen links und rechts des Symbols.</summary>
    public const int QuietZoneModules = 10;

    /// <summary>
    /// A character's index here selects its pattern, so index 10, the minus sign, also stands for a
    /// check value of 10.
    /// </summary>
    private const string Alphabet = "0123456789-";

    // Je fünf Elemente pro Zeichen, für die zehn Ziffern und das Minus.
    private static readonly string[] Patterns =
    {
        "11112", "21112", "12112", "22111", "11212", "21211", "12211",
        "11122", "21121", "21111", "11211",
    };

    // Muster des Start- und Stoppzeichens.
    private const string StartStop = "11221";

    /// <summary>Kodiert in einen Wert.</summary>
    public static LinearBarcodeSymbol Encode(string data, Code11Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new Code11Options();
        if (options.CheckDigits is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.CheckDigits, "Code 11 kennt 0, 1 oder 2 Pruefziffern.");
        }
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Die Nutzdaten sind leer.");
        }

        // Die Pruefzeichen sind selbst Ziffern und bestimmen das Symbol deshalb mit.
        var values = new List<int>(data.Length + 2);
        foreach (char c in data)
        {
            int index = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (index < 0)
            {
                throw new BarcodeEncodingException($"Das Zeichen '{c}' gehoert nicht zum Zeichensatz von Code 11 (0–9 und '-').");
            }
            values.Add(index);
        }
        if (options.CheckDigits >= 1)
        {
            // The first check value uses weights 1 to 10 counted from the right, since
            // QuietZoneModules is 10. The second uses weights 1 to 9 and already includes the
            // first, so the order of these two steps matters. For "123" the first is 10, written
            // as the minus sign, and the second is (10·1 + 3·2 + 2·3 + 1·4) % 11 = 4.
            values.Add(WeightedCheck(values, maxWeight: QuietZoneModules));
        }
        if (options.CheckDigits >= 2)
        {
            values.Add(WeightedCheck(values, maxWeight: 9));
        }

        var modules = new List<bool>();
        AppendCharacter(modules, StartStop);
        foreach (int value in values)
        {
            // Every pattern starts and ends dark, so one light module has to separate each
            // character from the one before it.
            modules.Add(false);
            AppendCharacter(modules, Patterns[value]);
        }
        modules.Add(false);
        AppendCharacter(modules, StartStop);
        bool[] modules_ = modules.ToArray();
        return new LinearBarcodeSymbol(modules_, new bool[modules_.Length],
            quietZoneLeftModules: QuietZoneModules, quietZoneRightModules: QuietZoneModules,
            data, data, new[] { new BarcodeTextSegment(data, modules_.Length / 2.0) });
    }

    /// <summary>Erzeugt einen Wert.</summary>
    public static int WeightedCheck(IReadOnlyList<int> values, int maxWeight)
    {
        ArgumentNullException.ThrowIfNull(values);
        int sum = 0;
        int weight = 1;
        for (int i = values.Count - 1; i >= 0; i--)
        {
            sum += values[i] * weight;
            weight++;
            if (weight > maxWeight)
            {
                weight = 1;
            }
        }
        // The result lies in the range 0–10.
        return sum % 11;
    }

    // Abwechselnd dunkel und hell beginnend, die Ziffer legt die Zahl der Module fest.
    private static void AppendCharacter(List<bool> modules, string pattern)
    {
        for (int i = 0; i < pattern.Length; i++)
        {
            bool dark = i % 2 == 0;
            // Digit 1 gives a one-module element and digit 2 a two-module element.
            int run = pattern[i] - '0';
            for (int k = 0; k < run; k++)
            {
                modules.Add(dark);
            }
        }
    }
}
