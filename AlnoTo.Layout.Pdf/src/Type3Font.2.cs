namespace AlnoTo.Layout.Pdf;

using AlnoTo.Pdf.Objects;

/// <summary>
/// Eine *Type-3*-Schrift (PDF): ihre Glyphen sind keine Schrift­dateien, sondern
/// je ein kleiner Seiten­inhalt - im einfachsten Fall ein Strich oder ein Pfad.
///
/// Typischer Einsatz ist ein eigenes Glyphen­alphabet, etwa Symbole, die wie Text
/// gesetzt werden.
/// </summary>
public sealed class Type3Font
{
    private Type3Font(
        double[] fontMatrix, double[] fontBBox,
        SortedDictionary<byte, (double Width, byte[] Content)> glyphs)
    {
        _fontMatrix = fontMatrix;
        _fontBBox   = fontBBox;
        _glyphs     = glyphs;
    }

    /// <summary>
    /// Beginnt den Aufbau. <paramref name="fontMatrix"/> wandelt Glyphen­einheiten in Text­einheiten
    /// (Vorgabe 0.001, die PDF-Norm); <paramref name="fontBBox"/> umschliesst alle Glyphen.
    /// </summary>
    public static Builder Create(IReadOnlyList<double> fontBBox, IReadOnlyList<double>? fontMatrix = null)
    {
        // Check copies the values into a new array, so later changes to the caller's list do not
        // reach the font.
        var bb = Check(fontBBox, 4, nameof(fontBBox));
        // The default matrix scales both axes by 0.001, so a glyph 1000 units wide is 1 text unit
        // wide.
        var fm = fontMatrix is null
            ? new[] { 0.001, 0d, 0d, 0.001, 0d, 0d }
            : Check(fontMatrix, 6, nameof(fontMatrix));

        return new Builder(fm, bb);
    }

    /// <summary>
    /// The list must have exactly count entries, all finite. NaN or infinity throws
    /// ArgumentException.
    /// </summary>
    private static double[] Check(IReadOnlyList<double> values, int count, string name)
    {
        if (values.Count != count)
        {
            throw new ArgumentException($"»{name}« muss {count} Zahlen enthalten.", name);
        }

        var result = new double[count];

        for (var i = 0; i < count; i++)
        {
            if (!double.IsFinite(values[i]))
            {
                throw new ArgumentException($"»{name}« enthaelt einen nicht-endlichen Wert.", name);
            }

            result[i] = values[i];
        }

        return result;
    }

    /// <summary>Baut das Schriftart-Wörterbuch; <paramref name="addIndirect"/> ist die übliche
    /// Objekt-Ablage des Dokuments.
    ///
    /// Type-3-Schriften haben kein `/FontFile*`; ihre Glyphen stehen als Inhaltsströme
    /// in `/CharProcs`.</summary>
    public PdfDictionary BuildFontDict(Func<PdfObject, PdfReference> addIndirect)
    {
        // First and Last cannot fail because Build rejects an empty font. The sorted dictionary
        // makes first the lowest code and last the highest.
        var first = _glyphs.Keys.First();
        var last  = _glyphs.Keys.Last();

        var charProcs  = new PdfDictionary();
        var differences = new PdfArray();
        // Starting at -2 means the first code, which is at least 0, never equals expected + 1.
        // Differences therefore always opens with a code number.
        var expected   = -2;

        foreach (var (code, (_, content)) in _glyphs)
        {
            var name = "g" + code;
            charProcs[name] = addIndirect(new PdfStream(new PdfDictionary(), content));

            // A code number is written only where a run of consecutive codes breaks. Codes 65, 66,
            // 70 give [65 /g65 /g66 70 /g70].
            if (code != expected + 1)
            {
                differences.Add(new PdfInteger(code));
            }

            differences.Add(new PdfName(name));
            expected = code;
        }

        var widths = new PdfArray();

        // The loop variable is int because a byte counter would wrap after 255 and never end when
        // last is 255. Widths has last - first + 1 entries, and unused codes get 0, so codes
        // 65..70 give 6 widths.
        for (int code = first; code <= last; code++)
        {
            widths.Add(new PdfReal(_glyphs.TryGetValue((byte)code, out var g) ? g.Width : 0d));
        }

        return new PdfDictionary
        {
            ["Type"]     = new PdfName("Font"),
            ["Subtype"]  = new PdfName("Type3"),
            ["FontBBox"] = new PdfArray(_fontBBox.Select(v => (PdfObject)new PdfReal(v))),
            ["FontMatrix"] = new PdfArray(_fontMatrix.Select(v => (PdfObject)new PdfReal(v))),
            ["CharProcs"] = charProcs,
            ["Encoding"] = new PdfDictionary
            {
                ["Type"]        = new PdfName("Encoding"),
                ["Differences"] = differences,
            },
            ["FirstChar"] = new PdfInteger(first),
            ["LastChar"]  = new PdfInteger(last),
            ["Widths"]    = widths,
            ["Resources"] = new PdfDictionary(),
        };
    }

    /// <summary>Die belegten Zeichen-Codes, aufsteigend.</summary>
    public IReadOnlyCollection<byte> Codes => _glyphs.Keys;

    /// <summary>Baut unveränderlich auf; Codes dürfen nicht doppelt sein.</summary>
    public sealed class Builder
    {
        /// <summary>Übernimmt Schriftmatrix und Begrenzungsrahmen.</summary>
        public Builder(double[] fontMatrix, double[] fontBBox)
        {
            _fontMatrix = fontMatrix;
            _fontBBox   = fontBBox;
        }

        /// <summary>Belegt den Code; ein bereits vorhandener ist ein Fehler.</summary>
        public Builder AddGlyph(byte code, double width, byte[] procContent)
        {
            ArgumentNullException.ThrowIfNull(procContent);

            if (!double.IsFinite(width))
            {
                throw new ArgumentException("Die Breite muss endlich sein.", nameof(width));
            }

            // TryAdd leaves an existing glyph in place and reports the duplicate as an error
            // instead of overwriting it.
            if (!_glyphs.TryAdd(code, (width, procContent)))
            {
                throw new ArgumentException(
                    $"Der Zeichen-Code {code} ist bereits definiert.", nameof(code));
            }

            return this;
        }

        public Type3Font Build()
        {
            // At least one glyph is required because BuildFontDict reads the first and last code.
            if (_glyphs.Count == 0)
            {
                throw new InvalidOperationException(
                    "Eine Type-3-Schrift braucht mindestens eine Glyphe.");
            }

            return new Type3Font(_fontMatrix, _fontBBox,
                new SortedDictionary<byte, (double Width, byte[] Content)>(_glyphs));
        }

        private readonly double[] _fontMatrix;
        private readonly double[] _fontBBox;
        private readonly SortedDictionary<byte, (double Width, byte[] Content)> _glyphs = new();
    }

    private readonly double[] _fontMatrix;
    private readonly double[] _fontBBox;
    private readonly SortedDictionary<byte, (double Width, byte[] Content)> _glyphs;
}
