using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Die gemeinsame Auswertung der mehrstufigen Tabellentypen eines A2B-Tags.
///
/// <para>Die Typen <c>lut8</c> (<c>mft1</c>), <c>lut16</c> (<c>mft2</c>) und <c>lutAtoB</c>
/// (<c>mAB </c>) werden auf eine gemeinsame Kette abgebildet: Eingangsmatrix, Eingangskurven,
/// Gitter, Ausgangskurven, 3×3-Matrix mit Offset und B-Kurven. Fehlende Teile entfallen.</para>
/// </summary>
public sealed class IccMultiLut
{
    /// Die Kanalzahlen und je Eingangskanal die Zahl der Gitterpunkte.
    private readonly int _inputChannels;
    private readonly int _outputChannels;
    private readonly int[] _gridPoints;

    /// Das Gitter als flaches Feld: je Gitterpunkt die Ausgabekanäle, die letzte Dimension am schnellsten.
    private readonly double[] _clut;

    /// Die Eingangskurven vor dem Gitter - bei lutAtoB die A-Kurven, bei lut8/lut16 die Eingangstabellen.
    private readonly IccToneCurve[]? _inputCurves;

    /// Die Ausgangskurven nach dem Gitter - bei lutAtoB die M-Kurven, bei lut8/lut16 die Ausgangstabellen.
    private readonly IccToneCurve[]? _outputCurves;

    /// Die B-Kurven am Ende der lutAtoB-Kette.
    private readonly IccToneCurve[]? _bCurves;

    /// Die 3 x 3-Matrix der lutAtoB-Kette einschließlich des Offsets; fehlt sie, entfällt der Schritt.
    private readonly double[]? _matrix;

    /// Die 3 x 3-Matrix der lut8/lut16-Typen vor den Eingangskurven; fehlt sie, ist sie die Einheit.
    private readonly double[]? _inputMatrix;

    /// Die größte zulässige Zahl an Gitterpunkten.
    private const long MaxGridProduct = 16_777_216;

    private IccMultiLut(int inputChannels, int outputChannels, int[] gridPoints, double[] clut, IccToneCurve[]? inputCurves, IccToneCurve[]? outputCurves,
        IccToneCurve[]? bCurves, double[]? matrix, double[]? inputMatrix)
    {
        _inputChannels = inputChannels;
        _outputChannels = outputChannels;
        _gridPoints = gridPoints;
        _clut = clut;
        _inputCurves = inputCurves;
        _outputCurves = outputCurves;
        _bCurves = bCurves;
        _matrix = matrix;
        _inputMatrix = inputMatrix;
    }

    /// <summary>Die Zahl der Kanäle des Geräteraums.</summary>
    public int InputChannels => _inputChannels;

    /// <summary>Die Zahl der Kanäle des PCS.</summary>
    public int OutputChannels => _outputChannels;

    /// <summary>Je Gerätekanal die Zahl der Gitterpunkte.</summary>
    public IReadOnlyList<int> GridPoints => _gridPoints;

    /// <summary>Das Gitter: je Gitterpunkt die Ausgabekanäle, normiert auf 0 bis 1.</summary>
    public IReadOnlyList<double> Clut => _clut;

    /// <summary>Die 3 x 3-Matrix der lut8/lut16-Typen - 9 Zahlen - oder null ohne sie.</summary>
    public IReadOnlyList<double>? InputMatrix => _inputMatrix;

    /// <summary>Die Eingangskurven vor dem Gitter - bei lutAtoB die A-Kurven.</summary>
    public IReadOnlyList<IccToneCurve>? InputCurves => _inputCurves;

    /// <summary>Die Ausgangskurven nach dem Gitter - bei lutAtoB die M-Kurven, oder null ohne sie.</summary>
    public IReadOnlyList<IccToneCurve>? OutputCurves => _outputCurves;

    /// <summary>Die B-Kurven der lutAtoB-Kette, oder null ohne sie.</summary>
    public IReadOnlyList<IccToneCurve>? BCurves => _bCurves;

    /// <summary>Die 3 x 3-Matrix der lutAtoB-Kette einschließlich des Offsets - 12 Zahlen - oder null ohne sie.</summary>
    public IReadOnlyList<double>? MabMatrix => _matrix;

    /// <summary>Durchgabe an die Tests der ganzen Kette.</summary>
    internal double[] EvaluateChainInternal(ReadOnlySpan<double> input) => Evaluate(input);

    /// <summary>Durchgabe an die Tests des Gitterteils.</summary>
    internal double[] InterpolateInternal(ReadOnlySpan<double> coords) => InterpolateClut(coords);

    /// <summary>
    /// Die Tabelle aus der Bytefolge parsen — die ersten vier Bytes benennen den Typ:
    /// <c>mft1</c> (lut8), <c>mft2</c> (lut16) oder <c>mAB </c> (lutAtoB).
    /// </summary>
    public static IccMultiLut Parse(ReadOnlySpan<byte> tag)
    {
        // Twelve bytes cover the type signature and the channel bytes at 8 and 9; each parser then
        // checks its own longer header.
        if (tag.Length < 12) throw new InvalidDataException("A2B: der Tag ist zu kurz fuer eine Typ-Signatur.");
        var signature = Encoding.ASCII.GetString(tag[..4]);
        return signature switch
        {
            "mft1" => ParseLut(tag, false),
            "mft2" => ParseLut(tag, true),
            "mAB " => ParseLutAtoB(tag),
            _ => throw new InvalidDataException($"A2B: unbekannter Tabellentyp '{signature}'."),
        };
    }

    /// <summary>
    /// Den Geräteraum auf den PCS abbilden. Die Eingabe wird vorher auf 0 bis 1 geklammert.
    /// </summary>
    public double[] Evaluate(ReadOnlySpan<double> input)
    {
        if (input.Length != _inputChannels)
            throw new ArgumentException($"Der Geraetewert braucht {_inputChannels} Kanaele, geliefert wurden {input.Length}.", nameof(input));

        // The parsers limit inputs to 15, so this stack buffer stays small.
        Span<double> c = stackalloc double[_inputChannels];
        for (var i = 0; i < _inputChannels; i++)
        {
            // Clamping first keeps the curves and the grid inside their 0..1 domain.
            c[i] = Math.Clamp(input[i], 0.0, 1.0);
        }

        // Die Eingangsmatrix der lut8/lut16-Typen - nur bei drei Eingängen.
        var matrix = _inputMatrix;
        // The parser only keeps this matrix for three inputs and only when it is not the identity.
        if (matrix is not null && _inputChannels == 3)
        {
            var v = IccColor.ApplyMatrix(matrix, new IccXyz(c[0], c[1], c[2]));
            // The result is clamped again because a non-identity matrix can leave 0..1 before the
            // curves and the grid.
            c[0] = Math.Clamp(v.X, 0.0, 1.0);
            c[1] = Math.Clamp(v.Y, 0.0, 1.0);
            c[2] = Math.Clamp(v.Z, 0.0, 1.0);
        }

        // Die Eingangskurven.
        if (_inputCurves is not null)
        {
            for (var i = 0; i < _inputChannels; i++) c[i] = _inputCurves[i].Evaluate(c[i]);
        }

        var output = InterpolateClut(c);
        if (_outputCurves is not null)
        {
            for (var i = 0; i < _outputChannels; i++) output[i] = _outputCurves[i].Evaluate(output[i]);
        }

        // Die 3 x 3-Matrix mit Offset.
        var mathMatrix = _matrix;
        // Elements 0 to 8 are the rows of the matrix and 9 to 11 the offsets. An identity matrix
        // with offset 0.5 turns 0.2 into 0.7, then the result is clamped to 0..1.
        if (mathMatrix is not null)
        {
            var pre = new IccXyz(output[0], output[1], output[2]);
            output[0] = Math.Clamp(mathMatrix[0] * pre.X + mathMatrix[1] * pre.Y + mathMatrix[2] * pre.Z + mathMatrix[9], 0.0, 1.0);
            output[1] = Math.Clamp(mathMatrix[3] * pre.X + mathMatrix[4] * pre.Y + mathMatrix[5] * pre.Z + mathMatrix[10], 0.0, 1.0);
            output[2] = Math.Clamp(mathMatrix[6] * pre.X + mathMatrix[7] * pre.Y + mathMatrix[8] * pre.Z + mathMatrix[11], 0.0, 1.0);
        }

        // Die B-Kurven am Ende der Kette.
        if (_bCurves is not null)
        {
            for (var i = 0; i < _outputChannels; i++) output[i] = _bCurves[i].Evaluate(output[i]);
        }

        return output;
    }

    /// <summary>
    /// Mehrlinear über das Gitter interpolieren — Ecken mit dem Gewicht null werden
    /// übersprungen, die übrigen tragen zu allen Ausgabekanälen bei.
    /// </summary>
    private double[] InterpolateClut(ReadOnlySpan<double> coords)
    {
        // Innerhalb der Grenzen des Gitters - der letzte Gitterpunkt gehört noch in die letzte Zelle.
        var dims = _inputChannels;
        Span<int> lo = stackalloc int[dims];
        Span<double> f = stackalloc double[dims];
        for (var d = 0; d < dims; d++)
        {
            var last = _gridPoints[d] - 1;
            // Example with 17 points: last is 16 and coordinate 1.0 gives t 16, which falls to
            // cell 15 with f 1.0, so the top point still carries the full weight instead of
            // indexing past the grid.
            var t = Math.Clamp(coords[d], 0.0, 1.0) * last;
            var i = (int)Math.Floor(t);
            if (i >= last) i = last > 0 ? last - 1 : 0;
            lo[d] = i;
            f[d] = last > 0 ? t - i : 0.0;
        }

        var result = new double[_outputChannels];
        // There are 2^inputs corners, up to 32768 per evaluation at 15 inputs.
        var corners = 1 << dims;
        for (var corner = 0; corner < corners; corner++)
        {
            var w = 1.0;
            var cell = 0;
            for (var d = 0; d < dims; d++)
            {
                var high = (corner >> d) & 1;
                var index = lo[d] + high;
                w *= high == 1 ? f[d] : 1.0 - f[d];
                // The cell index is built with the first dimension slowest, matching the clut
                // layout. Example on a 17×17×17 grid with lo (1,2,3) and corner 0: ((1·17)+2)·17+3
                // = 326, so the outputs start at 326·outputs.
                cell = (cell * _gridPoints[d]) + index;
            }
            // On an exact grid point all but one corner weigh zero. In a one-point dimension f is
            // 0, so every corner using index 1 there is skipped before its out-of-range cell is
            // read.
            if (w == 0.0) continue;
            var baseIndex = cell * _outputChannels;
            for (var o = 0; o < _outputChannels; o++) result[o] += w * _clut[baseIndex + o];
        }
        return result;
    }

    /// <summary>
    /// Die Typen <c>lut8</c> und <c>lut16</c>: Kanalzahlen und Gitterpunkte ab Byte 8,
    /// die 3 x 3-Matrix ab Byte 12 (nur bei drei Eingängen beachtet), bei lut16 die
    /// Tabellenlängen ab Byte 48; danach Eingangstabellen, Gitter und Ausgangstabellen.
    /// </summary>
    private static IccMultiLut ParseLut(ReadOnlySpan<byte> tag, bool sixteenBit)
    {
        // 52 bytes cover the lut16 table lengths at 48 and 50; a lut8 tag needs far more for its
        // 256-entry tables anyway.
        if (tag.Length < 52) throw new InvalidDataException("lut: der Tag ist zu kurz fuer den Kopf.");
        var inputChannels = tag[8];
        var outputChannels = tag[9];
        var gridPoints = tag[10];
        // At least two grid points keep the last cell index at 1 or more during interpolation.
        if (inputChannels is < 1 or > 15 || outputChannels is < 1 or > 15 || gridPoints < 2)
            throw new InvalidDataException($"lut: unbrauchbare Kanal-/Gitterangaben ({inputChannels}→{outputChannels}, Gitter {gridPoints}).");

        double[]? matrix = null;
        if (inputChannels == 3)
        {
            var m = new double[9];
            for (var i = 0; i < 9; i++) m[i] = ReadS15Fixed16(tag, 12 + (i * 4));
            // Dropping the identity spares Evaluate the multiply.
            if (!IsIdentity(m)) matrix = m;
        }

        // lut8 always has 256-entry tables starting at 48; lut16 reads its entry counts and its
        // tables start at 52.
        var (inputEntries, outputEntries, position) = sixteenBit
            ? (ReadUInt16(tag, 48), ReadUInt16(tag, 50), 52)
            : (256, 256, 48);
        var entrySize = sixteenBit ? 2 : 1;
        var scale = sixteenBit ? 65535.0 : 255.0;

        long clutEntries = 1;
        for (var i = 0; i < inputChannels; i++)
        {
            clutEntries *= gridPoints;
            // Checking after each multiply keeps the long product from overflowing with 15 large
            // dimensions and caps the allocation.
            if (clutEntries > MaxGridProduct) throw new InvalidDataException("lut: das Gitter ist unbrauchbar gross.");
        }
        // This is summed in long so large table counts cannot wrap. Example lut8 3→3 with 17
        // points: 48 + 768 + 14739 + 768 = 16323 bytes.
        var needed = position
            + ((long)inputChannels * inputEntries * entrySize)
            + (clutEntries * outputChannels * entrySize)
            + ((long)outputChannels * outputEntries * entrySize);
        // Alle Tabellen müssen im Tag liegen.
        if (needed > tag.Length) throw new InvalidDataException("lut: die Tabellen reichen ueber den Tag hinaus.");

        var cursor = position;
        var inputCurves = new IccToneCurve[inputChannels];
        for (var ch = 0; ch < inputChannels; ch++)
        {
            inputCurves[ch] = SampledCurve(tag, cursor, inputEntries, entrySize, scale);
            cursor += inputEntries * entrySize;
        }

        // The int cast cannot overflow because entries are capped at 16,777,216 and outputs at 15,
        // at most 251,658,240 values.
        var clut = new double[(int)clutEntries * outputChannels];
        for (var i = 0; i < clut.Length; i++)
        {
            // Values are normalised, so 8-bit 255 and 16-bit 65535 both give 1.0.
            clut[i] = ReadSample(tag, cursor, entrySize) / scale;
            cursor += entrySize;
        }

        var outputCurves = new IccToneCurve[outputChannels];
        for (var ch = 0; ch < outputChannels; ch++)
        {
            outputCurves[ch] = SampledCurve(tag, cursor, outputEntries, entrySize, scale);
            cursor += outputEntries * entrySize;
        }

        var grid = new int[inputChannels];
        // lut8 and lut16 use the same number of points in every dimension.
        Array.Fill(grid, gridPoints);
        return new IccMultiLut(inputChannels, outputChannels, grid, clut, inputCurves, outputCurves, null, null, matrix);
    }

    /// <summary>
    /// Eine Stichprobentabelle von 1 oder 2 Byte je Wert auf 16 Bit umrechnen und als Kurve liefern.
    /// </summary>
    private static IccToneCurve SampledCurve(ReadOnlySpan<byte> tag, int offset, int entries, int entrySize, double scale)
    {
        var table = new ushort[entries];
        for (var i = 0; i < entries; i++)
        {
            var raw = ReadSample(tag, offset + (i * entrySize), entrySize);
            // An 8-bit sample is stretched to 16 bit, so 128 becomes 128·257 = 32896.
            table[i] = (ushort)Math.Round((raw / scale) * 65535.0);
        }
        return IccToneCurve.FromTable(table);
    }

    /// <summary>
    /// Der Typ <c>lutAtoB</c>: Kanalzahlen ab Byte 8, ab Byte 12 fünf u32-Zeiger auf
    /// B-Kurven, Matrix, M-Kurven, CLUT und A-Kurven.
    /// </summary>
    private static IccMultiLut ParseLutAtoB(ReadOnlySpan<byte> tag)
    {
        if (tag.Length < 32) throw new InvalidDataException("mAB: der Tag ist zu kurz fuer den Kopf.");
        var inputChannels = tag[8];
        var outputChannels = tag[9];
        if (inputChannels is < 1 or > 15 || outputChannels is < 1 or > 15)
            throw new InvalidDataException($"mAB: unbrauchbare Kanalangaben ({inputChannels}→{outputChannels}).");

        var offsetB = ReadUInt32(tag, 12);
        var offsetMatrix = (int)ReadUInt32(tag, 16);
        var offsetM = ReadUInt32(tag, 20);
        var offsetClut = (int)ReadUInt32(tag, 24);
        var offsetA = (int)ReadUInt32(tag, 28);
        if (offsetA < 0 || offsetA > tag.Length || offsetClut < 0 || offsetClut > tag.Length || offsetMatrix < 0 || offsetMatrix > tag.Length || offsetM > tag.Length || offsetB > tag.Length) throw new InvalidDataException("mAB: ein Zeiger liegt ausserhalb des Tags.");

        // The A curves and the CLUT are mandatory. A zero pointer for M curves, matrix or B curves
        // leaves that step out of Evaluate.
        if (offsetA == 0 || offsetClut == 0) throw new InvalidDataException("mAB: ohne A-Kurven und CLUT ist der Geraeteweg nicht abbildbar.");
        var inputCurves = ReadCurves(tag, offsetA, inputChannels);
        var (grid, clut) = ReadClutElement(tag, offsetClut, inputChannels, outputChannels);
        var outputCurves = offsetM != 0 ? ReadCurves(tag, (int)offsetM, outputChannels) : null;
        var matrix = offsetMatrix != 0 ? ReadMatrix(tag, offsetMatrix) : null;
        var bCurves = offsetB != 0 ? ReadCurves(tag, (int)offsetB, outputChannels) : null;
        return new IccMultiLut(inputChannels, outputChannels, grid, clut, inputCurves, outputCurves, bCurves, matrix, null);
    }

    /// <summary>
    /// <paramref name="count"/> Kurven hintereinander ab dem Zeiger lesen — jede
    /// <c>curv</c>- oder <c>para</c>-Kurve beginnt auf einer Vier-Byte-Grenze.
    /// </summary>
    private static IccToneCurve[] ReadCurves(ReadOnlySpan<byte> tag, int offset, int count)
    {
        var curves = new IccToneCurve[count];
        var cursor = offset;
        for (var i = 0; i < count; i++)
        {
            // Each curve must start with at least its type signature and the four bytes after it
            // inside the tag.
            if (cursor + 8 > tag.Length) throw new InvalidDataException("mAB: eine Kurve reicht ueber den Tag hinaus.");
            var type = Encoding.ASCII.GetString(tag.Slice(cursor, 4));
            var length = CurveLength(tag, cursor, type);
            if (length < 12 || length > tag.Length - cursor) throw new InvalidDataException("mAB: eine Kurve reicht ueber den Tag hinaus.");
            curves[i] = IccToneCurve.Parse(tag.Slice(cursor, length));
            cursor += length;
            // The next curve starts on a four-byte boundary, so a 14-byte curv with one entry
            // advances the cursor by 16.
            cursor = (cursor + 3) & ~3;
        }
        return curves;
    }

    /// <summary>
    /// Die Länge einer <c>curv</c>- oder <c>para</c>-Kurve in Bytes einschließlich des Kopfes.
    /// </summary>
    private static int CurveLength(ReadOnlySpan<byte> tag, int offset, string type) => type switch
    {
        "curv" => 12 + ((int)ReadUInt32(tag, offset + 8) * 2),
        "para" => 12 + (ReadUInt16(tag, offset + 8) switch
        {
            0 => 1,
            1 => 3,
            2 => 4,
            3 => 5,
            4 => 7,
            var f => throw new InvalidDataException($"mAB: unbekannter para-Funktionstyp {f}."),
        } * 4),
        _ => throw new InvalidDataException($"mAB: unbekannter Kurventyp '{type}'."),
    };

    /// <summary>
    /// Den zwanzigbytigen CLUT-Kopf und die dahinter liegende Tabelle lesen - die
    /// Werte von 1 oder 2 Byte werden auf 0 bis 1 normiert.
    /// </summary>
    private static (int[] Grid, double[] Clut) ReadClutElement(ReadOnlySpan<byte> tag, int offset, int inputChannels, int outputChannels)
    {
        if (offset + 20 > tag.Length) throw new InvalidDataException("mAB: der CLUT-Kopf reicht ueber den Tag hinaus.");
        var grid = new int[inputChannels];
        long clutEntries = 1;
        for (var i = 0; i < inputChannels; i++)
        {
            // Only the first input-count bytes of the grid field are used. The precision byte at
            // 16 follows, and the data starts at 20.
            grid[i] = tag[offset + i];
            if (grid[i] < 2) throw new InvalidDataException("mAB: eine Gitterdimension ist kleiner als 2.");
            clutEntries *= grid[i];
            if (clutEntries > MaxGridProduct) throw new InvalidDataException("mAB: das Gitter ist unbrauchbar gross.");
        }

        var entrySize = tag[offset + 16];
        var maxValue = entrySize == 2 ? 65535.0 : 255.0;
        if (entrySize is not (1 or 2)) throw new InvalidDataException($"mAB: unbrauchbare CLUT-Praezision {entrySize}.");

        var cursor = offset + 20;
        var total = clutEntries * outputChannels;
        // Here total is long, so the bound check cannot wrap for large grids.
        if (cursor + (total * entrySize) > tag.Length) throw new InvalidDataException("mAB: die CLUT-Daten reichen ueber den Tag hinaus.");

        var clut = new double[total];
        for (var i = 0; i < total; i++)
        {
            clut[i] = ReadSample(tag, cursor + (i * entrySize), entrySize) / maxValue;
        }
        return (grid, clut);
    }

    /// <summary>
    /// Die 3 x 3-Matrix mit den drei Offsets lesen - zwölf S15.16-Werte.
    /// </summary>
    private static double[] ReadMatrix(ReadOnlySpan<byte> tag, int offset)
    {
        if (offset + 48 > tag.Length) throw new InvalidDataException("mAB: die Matrix reicht ueber den Tag hinaus.");
        var m = new double[12];
        for (var i = 0; i < m.Length; i++) m[i] = ReadS15Fixed16(tag, offset + (i * 4));
        return m;
    }

    /// <summary>
    /// Exact comparison works because 1.0 and 0.0 are exact in S15.16 and in double.
    /// </summary>
    private static bool IsIdentity(double[] m) =>
        m[0] == 1.0 && m[1] == 0.0 && m[2] == 0.0 &&
        m[3] == 0.0 && m[4] == 1.0 && m[5] == 0.0 &&
        m[6] == 0.0 && m[7] == 0.0 && m[8] == 1.0;

    private static int ReadSample(ReadOnlySpan<byte> data, int offset, int entrySize)
        => entrySize == 2 ? ReadUInt16(data, offset) : data[offset];

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
        => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
        => (ushort)((data[offset] << 8) | data[offset + 1]);

    /// <summary>
    /// Eine vorzeichenbehaftete S15.16-Festkommazahl lesen.
    /// </summary>
    private static double ReadS15Fixed16(ReadOnlySpan<byte> data, int offset)
    {
        // The int shift carries the sign from the top byte: FF FF 00 00 gives -1.0, and 00 01 80
        // 00 gives 1.5.
        var raw = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        return raw / 65536.0;
    }
}
