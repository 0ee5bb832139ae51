using System;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Colors;

/// <summary>
/// Transformation von einem oder mehreren Tint-Werten auf den Alternativ-Farbraum eines Separations- oder DeviceN-Farbraums (PDF 32000-1:2008, 8.6.6).
/// </summary>
public abstract class TintTransform
{
    /// <summary>Anzahl der Eingabewerte. Beim Exponential-Typ ist es immer 1, beim PostScript-Typ entspricht sie den Farbmitteln.</summary>
    public abstract int InputCount { get; }

    /// <summary>Anzahl der Ausgabewerte, die Komponenten des Alternativ-Farbraums.</summary>
    public abstract int OutputCount { get; }

    /// <summary>Schluessel fuer das Zusammenfassen in der Ressourcenzuteilung.</summary>
    public abstract string Key { get; }

    /// <summary>Erzeugt das PDF-Objekt der Transformation; ein Stream wird ueber <paramref name="addIndirect"/> indirekt abgelegt.</summary>
    public abstract PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect);

    /// <summary>Typ 2, Exponentielle Interpolation zwischen zwei Farben, etwa 0 % und 100 %.</summary>
    public static TintTransform Exponential(System.Collections.Generic.IReadOnlyList<double> zeroColor, System.Collections.Generic.IReadOnlyList<double> solidColor)
    {
        ArgumentNullException.ThrowIfNull(zeroColor);
        ArgumentNullException.ThrowIfNull(solidColor);
        if (solidColor.Count == 0)
        {
            throw new ArgumentException("Der Vollton braucht mindestens eine Komponente.", nameof(solidColor));
        }

        // C0 and C1 together fix the output size, so a count mismatch is rejected before anything
        // is built.
        if (zeroColor.Count != solidColor.Count)
        {
            throw new ArgumentException(
                $"0-%-Farbe ({zeroColor.Count} Komponenten) und Vollton ({solidColor.Count} Komponenten) muessen gleich lang sein.",
                nameof(zeroColor));
        }

        // Values are sanitized before they reach both Key and the PDF arrays, so the key and the
        // written function see the same numbers.
        return new ExponentialTintTransform(ColorMath.Sanitize(zeroColor), ColorMath.Sanitize(solidColor));
    }

    /// <summary>
    /// Typ 4, PostScript-Rechenfunktion, nimmt das Maximum je Farbmittel ueber alle aktiven Volltoene.
    /// Damit ueberlagern sich Volltoene nicht additiv, sondern decken sich wie auf einer Druckmaschine.
    /// </summary>
    public static TintTransform PostScriptMaximum(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<double>> solidColors)
    {
        ArgumentNullException.ThrowIfNull(solidColors);
        if (solidColors.Count == 0)
        {
            throw new ArgumentException("Mindestens ein Farbmittel wird benoetigt.", nameof(solidColors));
        }

        var components = new double[solidColors.Count][];
        for (var i = 0; i < solidColors.Count; i++)
        {
            var solid = solidColors[i];
            ArgumentNullException.ThrowIfNull(solid, nameof(solidColors));
            if (solid.Count == 0)
            {
                throw new ArgumentException("Ein Vollton braucht mindestens eine Komponente.", nameof(solidColors));
            }

            // Every ink is compared with the first one, so all inks agree with the OutputCount
            // taken from index 0.
            if (solid.Count != solidColors[0].Count)
            {
                throw new ArgumentException("Alle Volltoene muessen gleich viele Komponenten haben.", nameof(solidColors));
            }

            components[i] = ColorMath.Sanitize(solid);
        }

        return new PostScriptTintTransform(components);
    }

    /// <summary>
    /// Typ 2, exponentielle Interpolation. Ergebnis ist <c>C0 + t^N * (C1 - C0)</c> mit N = 1, also eine Gerade.
    /// </summary>
    private sealed class ExponentialTintTransform : TintTransform
    {
        private readonly double[] zeroColor;
        private readonly double[] solidColor;

        public ExponentialTintTransform(double[] zeroColor, double[] solidColor)
        {
            this.zeroColor = zeroColor;
            this.solidColor = solidColor;
        }

        /// <inheritdoc />
        public override int InputCount => 1;

        /// <inheritdoc />
        public override int OutputCount => this.solidColor.Length;

        /// <inheritdoc />
        public override string Key => "T2:" + ColorMath.Join(this.zeroColor) + ">" + ColorMath.Join(this.solidColor);

        /// <inheritdoc />
        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            var dictionary = new PdfDictionary();
            dictionary["FunctionType"] = new PdfInteger(2);
            dictionary["Domain"] = new PdfArray([new PdfInteger(0), new PdfInteger(1)]);
            dictionary["C0"] = ColorMath.ToArray(this.zeroColor);
            dictionary["C1"] = ColorMath.ToArray(this.solidColor);
            // N = 1 makes the output linear in the tint. Example: C0 [0 0 0 0], C1 [0 1 0 0] and
            // tint 0.25 give [0 0.25 0 0].
            dictionary["N"] = new PdfInteger(1);
            return dictionary;
        }
    }

    /// <summary>
    /// Typ 4, PostScript-Rechenfunktion.
    /// Stapel von unten: die Tint-Werte, darueber je Kanal das Maximum; am Ende bleiben nur die Kanaele.
    /// </summary>
    private sealed class PostScriptTintTransform : TintTransform
    {
        private readonly double[][] solidColors;

        public PostScriptTintTransform(double[][] solidColors)
        {
            this.solidColors = solidColors;
        }

        /// <inheritdoc />
        public override int InputCount => this.solidColors.Length;

        /// <inheritdoc />
        public override int OutputCount => this.solidColors[0].Length;

        /// <inheritdoc />
        public override string Key => "T4:" + string.Join("|", this.solidColors.Select(ColorMath.Join));

        /// <inheritdoc />
        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);
            // Type 4 needs both Domain and Range, with one 0 1 pair per input and one per output.
            var domain = new PdfArray();
            for (var i = 0; i < this.InputCount; i++)
            {
                domain.Add(new PdfInteger(0));
                domain.Add(new PdfInteger(1));
            }

            var range = new PdfArray();
            for (var i = 0; i < this.OutputCount; i++)
            {
                range.Add(new PdfInteger(0));
                range.Add(new PdfInteger(1));
            }

            var stream = new PdfStream(
                new PdfDictionary
                {
                    ["FunctionType"] = new PdfInteger(4),
                    ["Domain"] = domain,
                    ["Range"] = range,
                },
                Encoding.Latin1.GetBytes(this.BuildProgram()));

            // Ein Stream ist in PDF stets ein indirektes Objekt.
            return addIndirect(stream);
        }

        /// <summary>Erzeugt den PostScript-Text der Funktion.</summary>
        private string BuildProgram()
        {
            var inputCount = this.InputCount;
            var outputCount = this.OutputCount;

            var builder = new StringBuilder();
            builder.Append('{');
            // depth is the number of operands on the stack; it starts with the tint inputs only.
            var depth = inputCount;
            for (var channel = 0; channel < outputCount; channel++)
            {
                // Der Index zaehlt von oben und waechst mit jedem Wert, der schon ueber den Tint-Werten liegt.
                for (var tint = 0; tint < inputCount; tint++)
                {
                    // With two tints, the first channel uses "1 index" for tint 0 and again "1
                    // index" for tint 1, because the product for tint 0 is already on top.
                    builder.Append(' ').Append((depth - 1 - tint).ToString(CultureInfo.InvariantCulture)).Append(" index ");
                    builder.Append(ColorMath.Num(this.solidColors[tint][channel])).Append(" mul");
                    depth++;
                    if (tint > 0)
                    {
                        // This keeps the larger of the top two values. Example: products 0.4 and
                        // 0.3 leave 0.4. Each channel therefore leaves exactly one value behind.
                        builder.Append(" 2 copy lt { exch } if pop");
                        depth--;
                    }
                }
            }

            if (inputCount > 0 && outputCount > 0)
            {
                // The stack now holds the tints followed by one value per channel. Rolling the top
                // n + m items by m moves the channel values below the tints, and the pops then
                // drop the tints. Example: two tints and four channels give "6 4 roll pop pop".
                builder.Append(' ').Append((inputCount + outputCount).ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(outputCount.ToString(CultureInfo.InvariantCulture)).Append(" roll");
                for (var i = 0; i < inputCount; i++)
                {
                    builder.Append(" pop");
                }
            }

            return builder.Append(" }").ToString();
        }
    }
}
