using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Represents an interpolating color conversion read from an ICC <c>mft1</c> (8-bit),
/// <c>mft2</c> (16-bit) or <c>mAB </c> lookup element. A source color is interpolated
/// multilinearly through an n-dimensional lookup grid. The element's curves and matrices are
/// retained verbatim.
/// </summary>
/// <remarks>
/// <para>
/// The lookup table is stored as <c>double</c> values in <c>[0,1]</c>, packed so that output channel
/// <c>o</c> at grid point <c>p</c> is at index <c>p * OutputChannels + o</c>; <c>p</c> is formed by
/// linearizing the grid coordinates with the first input channel most significant.
/// </para>
/// </remarks>
public sealed partial class IccMultiLut
{
    /// <summary>The number of input channels.</summary>
    private readonly Int32 inputChannels;
    /// <summary>The number of output channels.</summary>
    private readonly Int32 outputChannels;

    /// <summary>The number of grid points along each input channel, most significant first.</summary>
    private readonly Int32[] gridPoints;

    /// <summary>The lookup table, output channel fastest in each grid point, in <c>[0,1]</c>.</summary>
    private readonly Double[] clut;

    // The input curves, the output curves, the optional B curves and matrix (mAB only) and the
    // input matrix (mft1 and mft2 only).
    private readonly IccToneCurve[] inputCurves;
    /// <summary>
    /// outputCurves is null for an mAB element without M curves. bCurves and matrix are null unless
    /// an mAB element supplies them.
    /// </summary>
    private readonly IccToneCurve[] outputCurves;
    private readonly IccToneCurve[] bCurves;
    private readonly Double[] matrix;
    /// <summary>
    /// inputMatrix is null for mAB elements, for mft elements without exactly three inputs, and
    /// when the stored matrix is the identity.
    /// </summary>
    private readonly Double[] inputMatrix;

    // The largest number of grid points a lookup table may have.
    private const Int64 MaxGridPoints = 0x1000000L;

    /// <summary>Initializes a new instance.</summary>
    private IccMultiLut(Int32 inputChannels,
                        Int32 outputChannels,
                        Int32[] gridPoints,
                        Double[] clut,
                        IccToneCurve[] inputCurves,
                        IccToneCurve[] outputCurves,
                        IccToneCurve[] bCurves,
                        Double[] matrix,
                        Double[] inputMatrix)
    {
        // The arrays are kept as given, and the properties return these same instances.
        this.inputChannels = inputChannels;
        this.outputChannels = outputChannels;
        this.gridPoints = gridPoints;
        this.clut = clut;
        this.inputCurves = inputCurves;
        this.outputCurves = outputCurves;
        this.bCurves = bCurves;
        this.matrix = matrix;
        this.inputMatrix = inputMatrix;
    }

    /// <summary>Gets the number of input channels.</summary>
    public Int32 InputChannels => inputChannels;

    /// <summary>Gets the number of output channels.</summary>
    public Int32 OutputChannels => outputChannels;

    /// <summary>Gets the number of grid points along each input channel.</summary>
    public IReadOnlyList<Int32> GridPoints => gridPoints;

    /// <summary>
    /// Gets the lookup table, output channel fastest in each grid point.
    /// </summary>
    public IReadOnlyList<Double> Clut => clut;

    /// <summary>
    /// Gets the input matrix of an <c>mft1</c> or <c>mft2</c> element with three inputs, or
    /// <see langword="null"/> when it is absent or the identity.
    /// </summary>
    public IReadOnlyList<Double> InputMatrix => inputMatrix;

    /// <summary>Gets the input tone curves, one per input channel.</summary>
    public IReadOnlyList<IccToneCurve> InputCurves => inputCurves;

    /// <summary>Gets the output tone curves, one per output channel.</summary>
    public IReadOnlyList<IccToneCurve> OutputCurves => outputCurves;

    /// <summary>
    /// Gets the optional <c>mAB </c> B curves.
    /// </summary>
    public IReadOnlyList<IccToneCurve> BCurves => bCurves;

    /// <summary>
    /// Gets the optional <c>mAB </c> matrix.
    /// </summary>
    public IReadOnlyList<Double> MabMatrix => matrix;

    /// <summary>
    /// Converts a source color.
    /// </summary>
    /// <param name="input">
    /// The source color with <see cref="InputChannels"/> components in <c>[0,1]</c>.
    /// </param>
    /// <returns>The color with <see cref="OutputChannels"/> components.</returns>
    internal Double[] Convert(ReadOnlySpan<Double> input) => Evaluate(input);

    /// <summary>
    /// Converts a source color by sampling the lookup table.
    /// </summary>
    /// <param name="input">
    /// The source color with <see cref="InputChannels"/> components in <c>[0,1]</c>.
    /// </param>
    /// <returns>The color with <see cref="OutputChannels"/> components in <c>[0,1]</c>.</returns>
    internal Double[] Interpolate(ReadOnlySpan<Double> input) => Sample(input);

    /// <summary>
    /// Parses a lookup processing element from the raw bytes of an ICC tag, dispatching on its
    /// type signature.
    /// </summary>
    /// <param name="tag">The tag's encoded element.</param>
    /// <returns>The parsed lookup.</returns>
    /// <exception cref="InvalidDataException">The bytes do not encode a lookup.</exception>
    public static IccMultiLut Parse(ReadOnlySpan<Byte> tag) =>
        tag.Length < 12
        ? throw new InvalidDataException("A lookup element requires at least 12 bytes.")
        : Encoding.ASCII.GetString(tag[..4]) switch
        {
            "mft1" => ParseMft(tag, false),
            "mft2" => ParseMft(tag, true),
            "mAB " => ParseMab(tag),
            var signature => throw new InvalidDataException(
                $"The type signature '{signature}' does not carry a lookup processing element."),
        };

    /// <summary>
    /// Interpolates a source color through the lookup table.
    /// </summary>
    /// <param name="input">The source color in <c>[0,1]</c>.</param>
    /// <returns>The interpolated color in <c>[0,1]</c>.</returns>
    private Double[] Sample(ReadOnlySpan<Double> input)
    {
        // The input span must hold at least inputChannels values, or indexing throws. Every grid
        // dimension is at least two, so last is at least one below.
        var dimensions = inputChannels;

        Span<Int32> interval = stackalloc Int32[dimensions];
        Span<Double> fraction = stackalloc Double[dimensions];

        for (var channel = 0; channel < dimensions; channel++)
        {
            var last = gridPoints[channel] - 1;
            // Inputs outside [0,1] are clamped to the nearest edge. With 17 grid points an input
            // of 0.5 gives position 8.0, index 8 and fraction 0.
            var position = (Double)Math.Clamp(input[channel], 0, 1) * last;
            var index = (Int32)Math.Floor(position);

            // An input of 1 falls into the last grid interval with a fraction of one.
            if (index >= last)
            {
                // With 17 points an input of 1 gives position 16. The index becomes 15 with
                // fraction 1, so the upper corner at 16 is still inside the table.
                index = last > 0 ? last - 1 : 0;
            }

            interval[channel] = index;
            fraction[channel] = last > 0 ? position - index : 0;
        }

        var result = new Double[outputChannels];
        // With at most 15 inputs this is at most 32768 corners per conversion.
        var cornerCount = 1 << dimensions;

        // Every corner of the enclosing grid cell contributes with the product of its
        // per-channel weights; bit r of the corner number selects the upper grid point along
        // channel r.
        for (var corner = 0; corner < cornerCount; corner++)
        {
            var weight = 1.0;
            var point = 0;

            for (var channel = 0; channel < dimensions; channel++)
            {
                var upper = (corner >> channel) & 1;
                var coordinate = interval[channel] + upper;

                weight *= upper == 1
                    ? fraction[channel]
                    : 1 - fraction[channel];

                // The first channel is most significant: on a 3 × 5 grid the coordinates (1, 2)
                // give point 1 × 5 + 2 = 7.
                point = (point * gridPoints[channel]) + coordinate;
            }

            // Corners with zero weight add nothing. With every fraction 0 only corner 0 remains,
            // and this skip saves reading its neighbours.
            if (weight == 0)
            {
                continue;
            }

            var start = point * outputChannels;

            for (var channel = 0; channel < outputChannels; channel++)
            {
                // The weights of all corners sum to one, so each output is a convex combination of
                // table values and stays within [0,1] without clamping.
                result[channel] += weight * clut[start + channel];
            }
        }

        return result;
    }

    /// <summary>
    /// Parses an <c>mft1</c> or <c>mft2</c> element. With <paramref name="sixteenBit"/> set the
    /// entries are 16-bit and the curve entry counts are read from the header; otherwise the
    /// entries are 8-bit and every curve has 256 entries.
    /// </summary>
    private static IccMultiLut ParseMft(ReadOnlySpan<Byte> data, Boolean sixteenBit)
    {
        // The 52-byte minimum covers the mft2 header, including the entry counts at 48 and 50, and
        // it applies to mft1 as well.
        if (data.Length < 52)
        {
            throw new InvalidDataException(
                "An mft1 or mft2 element requires at least 52 bytes.");
        }

        var inputCount = (Int32)data[8];
        var outputCount = (Int32)data[9];
        var gridSize = (Int32)data[10];

        // A grid size of at least two keeps a grid interval for Sample along every channel. The
        // limit of 15 inputs keeps the corner count of 1 << inputs bounded.
        if (inputCount is < 1 or > 15 || outputCount is < 1 or > 15 || gridSize < 2)
        {
            throw new InvalidDataException(
                $"The lookup has unsupported dimensions ({inputCount} → {outputCount}, grid {gridSize}).");
        }

        // The matrix of the input stage; absent when it is the identity.
        Double[] inputMatrix = null;

        // The nine 15.16 values at offsets 12 to 47 are read only for three inputs. A matrix that
        // is exactly the identity is dropped and leaves inputMatrix null.
        if (inputCount == 3)
        {
            var candidate = new Double[9];

            for (var index = 0; index < 9; index++)
            {
                candidate[index] = ReadS15Fixed16(data, 12 + (index * 4));
            }

            if (!IsIdentity(candidate))
            {
                inputMatrix = candidate;
            }
        }

        var inputEntries = sixteenBit ? ReadUInt16(data, 48) : 256;
        var outputEntries = sixteenBit ? ReadUInt16(data, 50) : 256;
        var headerLength = sixteenBit ? 52 : 48;
        var width = sixteenBit ? 2 : 1;
        var maximum = sixteenBit ? 65535.0 : 255;

        long pointCount = 1;

        for (var channel = 0; channel < inputCount; channel++)
        {
            // Bounded this way so the size cannot overflow before the check fails.
            pointCount *= gridSize;

            if (pointCount > MaxGridPoints)
            {
                throw new InvalidDataException(
                    "The lookup table implied by its grid is unreasonably large.");
            }
        }

        var clutLength = (Int64)outputCount * pointCount * width;

        // Every size is summed in Int64. With 65535-entry curves on 15 channels and a grid of 2^24
        // points, the total still cannot wrap.
        if (headerLength + ((Int64)inputCount * inputEntries * width) + (Int64)outputCount * outputEntries * width + clutLength > data.Length)
        {
            throw new InvalidDataException(
                "The lookup element is shorter than its header claims.");
        }

        // The element stores the input curves, then the table, then the output curves, and the
        // reads below must follow that order.
        var position = headerLength;

        var inputCurves = new IccToneCurve[inputCount];

        for (var channel = 0; channel < inputCount; channel++)
        {
            inputCurves[channel] = ReadTableCurve(data, position, inputEntries, width, maximum);
            position += inputEntries * width;
        }

        var clut = new Double[pointCount * outputCount];

        for (var index = 0; index < clut.Length; index++)
        {
            // Entries are divided by the encoded maximum, so 8-bit 255 and 16-bit 65535 both give
            // 1.0.
            clut[index] = ReadEntry(data, position, width) / maximum;
            position += width;
        }

        var outputCurves = new IccToneCurve[outputCount];

        for (var channel = 0; channel < outputCount; channel++)
        {
            outputCurves[channel] = ReadTableCurve(data, position, outputEntries, width, maximum);
            position += outputEntries * width;
        }

        var gridPoints = new Int32[inputCount];
        // An mft element uses one grid size for every input channel.
        Array.Fill(gridPoints, gridSize);

        return new IccMultiLut(inputCount, outputCount, gridPoints, clut, inputCurves, outputCurves, null, null, inputMatrix);
    }

    /// <summary>
    /// Reads a tabulated curve of <paramref name="count"/> entries of <paramref name="width"/>
    /// bytes each, rescaled from the encoded maximum <paramref name="maximum"/> to 16 bits.
    /// </summary>
    private static IccToneCurve ReadTableCurve(ReadOnlySpan<Byte> data,
                                               Int32 offset,
                                               Int32 count,
                                               Int32 width,
                                               Double maximum)
    {
        var table = new UInt16[count];

        for (var i = 0; i < count; i++)
        {
            var entry = ReadEntry(data, offset + (i * width), width);
            // An 8-bit entry of 128 becomes 128 / 255 × 65535 = 32896. A 16-bit entry keeps its
            // value.
            table[i] = (UInt16)Math.Round(entry / maximum * 65535.0);
        }

        return IccToneCurve.FromTable(table);
    }

    /// <summary>Parses an <c>mAB </c> element.</summary>
    private static IccMultiLut ParseMab(ReadOnlySpan<Byte> data)
    {
        // Twelve bytes of header followed by five 32-bit offsets.
        if (data.Length < 32)
        {
            throw new InvalidDataException(
                "An mAB element requires at least 32 bytes.");
        }

        var inputCount = (Int32)data[8];
        var outputCount = (Int32)data[9];

        if (inputCount is < 1 or > 15 || outputCount is < 1 or > 15)
        {
            throw new InvalidDataException(
                $"The lookup has unsupported dimensions ({inputCount} → {outputCount}).");
        }

        // The offsets are measured from the start of the element. Values of 2^31 or more turn
        // negative in the cast, and the readers reject negative positions.
        var bCurveOffset = (Int32)ReadUInt32(data, 12);
        var matrixOffset = (Int32)ReadUInt32(data, 16);
        var mCurveOffset = (Int32)ReadUInt32(data, 20);
        var clutOffset = (Int32)ReadUInt32(data, 24);
        var aCurveOffset = (Int32)ReadUInt32(data, 28);

        // The A curves and the lookup grid are required.
        if (aCurveOffset == 0 || clutOffset == 0)
        {
            throw new InvalidDataException(
                "An mAB element must carry both its input and B curve sets.");
        }

        // There is one A curve per input channel. The M and B curves below have one per output
        // channel.
        var inputCurves = ReadCurveSet(data, aCurveOffset, inputCount);

        var grid = ReadGrid(data, clutOffset, inputCount, outputCount);
        var gridPoints = grid.Grid;
        var clut = grid.Values;

        // A zero offset marks an optional stage as absent and leaves its field null.
        var outputCurves = mCurveOffset == 0 ? null : ReadCurveSet(data, mCurveOffset, outputCount);
        var matrix = matrixOffset == 0 ? null : ReadMatrix(data, matrixOffset);
        var bCurves = bCurveOffset == 0 ? null : ReadCurveSet(data, bCurveOffset, outputCount);

        return new IccMultiLut(inputCount, outputCount, gridPoints, clut, inputCurves, outputCurves, bCurves, matrix, null);
    }

    /// <summary>
    /// Parses the consecutive curve elements of an <c>mAB </c> set, each starting on a
    /// four-byte boundary measured from the element.
    /// </summary>
    private static IccToneCurve[] ReadCurveSet(ReadOnlySpan<Byte> data, Int32 offset, Int32 count)
    {
        var curves = new IccToneCurve[count];
        var position = offset;

        for (var channel = 0; channel < count; channel++)
        {
            // The 12-byte minimum lets GetCurveLength read the type and the field at position + 8.
            if (position < 0 || position > data.Length - 12)
            {
                throw new InvalidDataException(
                    "A curve element extends beyond the end of its lookup.");
            }

            var type = Encoding.ASCII.GetString(data.Slice(position, 4));
            var length = GetCurveLength(data, position, type);

            // This is checked again because a para length is not compared with the data inside
            // GetCurveLength.
            if (length > data.Length - position)
            {
                throw new InvalidDataException(
                    "A curve element extends beyond the end of its lookup.");
            }

            curves[channel] = IccToneCurve.Parse(data.Slice(position, length));
            // curv lengths may end off a four-byte boundary: a curv with 3 entries takes 18 bytes,
            // so the next element starts at 20.
            position += length;

            // Every element starts on a four-byte boundary.
            position = (position + 3) & ~3;
        }

        return curves;
    }

    /// <summary>
    /// Returns the number of bytes a <c>curv</c> or <c>para</c> element occupies.
    /// </summary>
    private static Int32 GetCurveLength(ReadOnlySpan<Byte> data, Int32 offset, String type)
    {
        if (type == "curv")
        {
            // Header plus a 16-bit entry each.
            var count = (Int64)ReadUInt32(data, offset + 8);
            // count is widened to Int64 so that 12 + count × 2 cannot overflow. After the bounds
            // check the result fits Int32. A count of zero gives a 12-byte element.
            var length = 12 + (count * 2);

            if (length > data.Length - offset)
            {
                throw new InvalidDataException(
                    "A curve element extends beyond the end of its lookup.");
            }

            return (Int32)length;
        }

        if (type == "para")
        {
            // The function type is a 16-bit field at offset 8. Each parameter takes four bytes
            // after the 12-byte header, so type 3 gives 12 + 5 × 4 = 32 bytes.
            var function = ReadUInt16(data, offset + 8);

            var parameterCount = function switch
            {
                0 => 1,
                1 => 3,
                2 => 4,
                3 => 5,
                4 => 7,
                _ => throw new InvalidDataException(
                    $"The parametric curve type {function} is not defined."),
            };

            return 12 + (parameterCount * 4);
        }

        throw new InvalidDataException(
            $"The type signature '{type}' does not carry a tone curve.");
    }

    /// <summary>Reads an <c>mAB </c> lookup grid, which is not padded.</summary>
    private static (Int32[] Grid, Double[] Values) ReadGrid(ReadOnlySpan<Byte> data, Int32 offset, Int32 inputCount, Int32 outputCount)
    {
        // Sixteen dimension bytes, a precision byte and three bytes of padding precede
        // the table, so the first entry starts at offset + 20.
        if (offset < 0 || offset > data.Length - 20)
        {
            throw new InvalidDataException("The lookup grid extends beyond the end of its element.");
        }

        var grid = new Int32[inputCount];
        Int64 pointCount = 1;

        for (var channel = 0; channel < inputCount; channel++)
        {
            // Only the first inputCount of the sixteen dimension bytes are used. Each must be at
            // least two so Sample has an interval along every channel.
            grid[channel] = data[offset + channel];

            if (grid[channel] < 2)
            {
                throw new InvalidDataException(
                    "A lookup grid has fewer than two levels along an input channel.");
            }

            pointCount *= grid[channel];

            if (pointCount > MaxGridPoints)
            {
                throw new InvalidDataException(
                    "The lookup table implied by its grid is unreasonably large.");
            }
        }

        // The precision byte is the entry width in bytes. maximum is only used once the check
        // below has passed.
        var precision = data[offset + 16];
        var width = (Int32)precision;
        var maximum = precision == 2 ? 65535.0 : 255;

        if (precision is not 1 and not 2)
        {
            throw new InvalidDataException($"A lookup grid uses an unsupported entry width ({precision}).");
        }

        var start = offset + 20;
        // valueCount is at most 2^24 × 15, so start + valueCount × width is formed in Int64, and
        // index × width stays within Int32.
        var valueCount = pointCount * outputCount;

        if (start + (valueCount * width) > data.Length)
        {
            throw new InvalidDataException(
                "The lookup element is shorter than its header and grid claim.");
        }

        var values = new Double[valueCount];

        for (var index = 0; index < valueCount; index++)
        {
            values[index] = ReadEntry(data, start + (index * width), width) / maximum;
        }

        return (grid, values);
    }

    /// <summary>Reads the twelve 15.16-bit values of an <c>mAB </c> matrix.</summary>
    private static Double[] ReadMatrix(ReadOnlySpan<Byte> data, Int32 offset)
    {
        // Twelve 4-byte values need 48 bytes from offset. A negative offset from a wrapped cast is
        // rejected here.
        if (offset < 0 || offset > data.Length - 48)
        {
            throw new InvalidDataException(
                "The lookup element is shorter than its offsets claim.");
        }

        var values = new Double[12];

        for (var i = 0; i < 12; i++)
        {
            values[i] = ReadS15Fixed16(data, offset + (i * 4));
        }

        return values;
    }

    /// <summary>
    /// Returns a value indicating whether the supplied <c>3 × 3</c> matrix is the identity.
    /// </summary>
    private static Boolean IsIdentity(Double[] values) =>
        values[0] == 1 && values[1] == 0 && values[2] == 0 && values[3] == 0 &&
        values[4] == 1 && values[5] == 0 && values[6] == 0 && values[7] == 0 &&
        values[8] == 1;

    /// <summary>Reads an entry of the given byte width.</summary>
    private static Int32 ReadEntry(ReadOnlySpan<Byte> data, Int32 offset, Int32 width) =>
        width == 2 ? ReadUInt16(data, offset) : data[offset];

    /// <summary>Reads a big-endian unsigned 32-bit integer.</summary>
    private static UInt32 ReadUInt32(ReadOnlySpan<Byte> data, Int32 offset) =>
        ((UInt32)data[offset] << 24) |
        ((UInt32)data[offset + 1] << 16) |
        ((UInt32)data[offset + 2] << 8) |
        data[offset + 3];

    /// <summary>Reads a big-endian unsigned 16-bit integer.</summary>
    private static UInt16 ReadUInt16(ReadOnlySpan<Byte> data, Int32 offset) =>
        (UInt16)((data[offset] << 8) | data[offset + 1]);

    /// <summary>Reads a signed 15.16 fixed-point number.</summary>
    private static Double ReadS15Fixed16(ReadOnlySpan<Byte> data, Int32 offset) =>
        (Int32)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]) / 65536.0;
}
