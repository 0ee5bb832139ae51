/*
 * Encodes an RGBA image as a VP8 key frame. The image is first converted into YUV 4:2:0 planes
 * padded to whole 16×16 macroblocks, and the frame header is coded into the first bool-coded
 * partition. Macroblocks are then processed row by row. For each one, the neighbour borders are
 * loaded into a small working buffer. The 4×4 and 16×16 luma predictions are both tried, and the
 * cheaper one is kept by SAD with a 7/8 margin. A chroma mode is picked, and every residual is
 * transformed, quantized and reconstructed in place so later predictions see decoded pixels. Modes
 * go to the header partition and coefficient tokens to a second partition. Row memories (_top*,
 * _intraT/_intraL, _nz/_nzDc) carry context from one macroblock to the next, and Assemble joins
 * the frame tag, start code, dimensions and both partitions.
 */
namespace AlnoTo.Imaging;

using System;

/// <summary>
/// Minimal VP8 (WebP lossy) intra-frame key-frame encoder: 4:2:0 chroma, the 16×16
/// luma modes and the 4×4 sub-block luma modes, a single segment, default
/// probability tables, no in-loop filtering.
/// </summary>
internal sealed class Vp8Encoder
{
    /// <summary>
    /// Each 32-byte row holds a left border column plus the pixels, so offsets such as YOff - 1 or
    /// YOff - Bps reach the neighbours.
    /// </summary>
    private const int Bps = 32; // YUV working-buffer stride
    /// <summary>
    /// Rows 0–16 hold the luma top border (row 0) and luma data (rows 1–16). Row 17 is the chroma
    /// top border and rows 18–25 hold chroma, giving 26 × 32 = 832 bytes.
    /// </summary>
    private const int YuvSize = (17 * Bps) + (9 * Bps); // 832 bytes: Y + two chroma planes

    // Offsets inside the working buffer.
    private const int YOff = Bps + 8; // luma origin
    /// <summary>
    /// U starts at row 18, column 8 and V sits beside it at column 24, both with column -1 as their
    /// left border and row 17 as their top border.
    /// </summary>
    private const int UOff = (18 * Bps) + 8;
    private const int VOff = UOff + 16;

    /// <summary>
    /// Mode ids that CheckMode passes to Vp8Prediction in place of DC (mode 0) when the top, the
    /// left, or both neighbours are missing.
    /// </summary>
    private const int BDcPred = 0;
    private const int BDcPredNoTop = 4;
    private const int BDcPredNoLeft = 5;
    private const int BDcPredNoTopLeft = 6;

    /// <summary>
    /// Working-buffer offsets, relative to YOff, of the sixteen 4×4 luma sub-blocks in raster
    /// order; for example block 5 is at 4 + 4 × 32 = 132.
    /// </summary>
    private static readonly int[] KScan =
    [
        0 + 0 * Bps, 4 + 0 * Bps, 8 + 0 * Bps, 12 + 0 * Bps,
        0 + 4 * Bps, 4 + 4 * Bps, 8 + 4 * Bps, 12 + 4 * Bps,
        0 + 8 * Bps, 4 + 8 * Bps, 8 + 8 * Bps, 12 + 8 * Bps,
        0 + 12 * Bps, 4 + 12 * Bps, 8 + 12 * Bps, 12 + 12 * Bps,
    ];

    /// <summary>
    /// Offsets of the four 4×4 blocks inside an 8×8 chroma plane of the working buffer.
    /// </summary>
    private static readonly int[] UvScan = [0, 4, 4 * Bps, (4 * Bps) + 4];

    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Macroblock counts are rounded up, so a width of 33 gives _mbW = 3 and _strideY = 48.
    /// </summary>
    private readonly int _mbW;
    private readonly int _mbH;
    /// <summary>
    /// Single quantizer index in 0..127 shared by all six step sizes below and written into the
    /// frame header.
    /// </summary>
    private readonly int _qIndex;
    private readonly int _strideY;
    private readonly int _strideUv;

    /// <summary>
    /// Source planes padded to whole macroblocks; the padding repeats the last image row and column
    /// (see ConvertToYuv).
    /// </summary>
    private readonly byte[] _srcY;
    private readonly byte[] _srcU;
    private readonly byte[] _srcV;

    /// <summary>
    /// Working buffer holding the prediction and then the reconstruction of the current macroblock
    /// plus its borders, laid out as described at Bps.
    /// </summary>
    private readonly byte[] _yuv = new byte[YuvSize];

    // Intra 16×16 row memory: the reconstruction bottom rows of the macroblock row
    // above, loaded into the top border of the working buffer.
    private readonly byte[] _topY;
    private readonly byte[] _topU;
    private readonly byte[] _topV;

    // Per-4×4-block modes of the row above and of the left column (I4x4 mode
    // coding context).
    private readonly byte[] _intraT;
    /// <summary>
    /// One context per 4×4 row of the current macroblock; Run clears it at the start of each
    /// macroblock row.
    /// </summary>
    private readonly byte[] _intraL = new byte[4];

    /// <summary>
    /// _hdr receives the frame header and then every macroblock's modes. _tok receives only the
    /// coefficient tokens. Run finishes them as the first and second partitions.
    /// </summary>
    private readonly Vp8BoolEncoder _hdr = new();
    private readonly Vp8BoolEncoder _tok = new();

    // Non-zero flags per block: index 0 holds the left context, index mbX + 1 the
    // top context of each macroblock column.
    private readonly int[] _nz; // bit i: block i has non-zero coefficients
    private readonly int[] _nzDc; // bit 0: the Y2 block has non-zero coefficients

    /// <summary>
    /// Quantized levels for 25 blocks of 16: slots 0–15 luma, 16–19 U, 20–23 V, and 24 the Y2
    /// block.
    /// </summary>
    private readonly short[] _levels = new short[16 * 25];
    /// <summary>
    /// PutCoeffs treats each entry as one past the last coded position of its block, so 0 means an
    /// empty block.
    /// </summary>
    private readonly int[] _nzCount = new int[25];
    /// <summary>
    /// DCT coefficients for the 24 luma and chroma blocks; the Y2 input lives separately in _dc.
    /// </summary>
    private readonly short[] _coeffs = new short[16 * 24];
    /// <summary>
    /// The sixteen luma DCs of a 16×16 macroblock; ForwardWht transforms them in place into the Y2
    /// coefficients.
    /// </summary>
    private readonly short[] _dc = new short[16];
    /// <summary>
    /// Chosen 4×4 mode of each luma sub-block; WriteModes reads them in raster order.
    /// </summary>
    private readonly byte[] _modes4 = new byte[16];

    /// <summary>
    /// Quantizer steps per block kind, all derived from _qIndex in the constructor.
    /// </summary>
    private readonly int _y1Dc, _y1Ac, _y2Dc, _y2Ac, _uvDc, _uvAc;

    /// <summary>
    /// ConvertToYuv runs last because it needs the strides and source arrays set up above.
    /// </summary>
    private Vp8Encoder(RgbaImage image, int quality)
    {
        _width = image.Width;
        _height = image.Height;
        _mbW = (_width + 15) >> 4;
        _mbH = (_height + 15) >> 4;
        _strideY = _mbW * 16;
        _strideUv = _mbW * 8;

        // Quality 100 maps to index 0 and quality 0 to 127; quality 50 gives 50 × 127 / 100 = 63.
        // Quality within 0..100 keeps the index in 0..127.
        _qIndex = (100 - quality) * 127 / 100;
        _y1Dc = Vp8TokenTables.DcQuant[_qIndex];
        _y1Ac = Vp8TokenTables.AcQuant[_qIndex];
        // The Y2 DC step is twice the luma DC step.
        _y2Dc = Vp8TokenTables.DcQuant[_qIndex] * 2;
        // The Y2 AC step is the AC step × 101581 / 65536, never below 8; for example an AC step of
        // 4 gives 406324 >> 16 = 6, raised to 8.
        _y2Ac = Math.Max((Vp8TokenTables.AcQuant[_qIndex] * 101581) >> 16, 8);
        // The chroma DC table index is capped at 117.
        _uvDc = Vp8TokenTables.DcQuant[_qIndex > 117 ? 117 : _qIndex];
        _uvAc = Vp8TokenTables.AcQuant[_qIndex];

        _srcY = new byte[_strideY * _mbH * 16];
        _srcU = new byte[_strideUv * _mbH * 8];
        _srcV = new byte[_strideUv * _mbH * 8];

        _topY = new byte[_mbW * 16];
        _topU = new byte[_mbW * 8];
        _topV = new byte[_mbW * 8];
        // Four 4×4 mode contexts per macroblock column, holding the bottom row of modes from the
        // macroblock above.
        _intraT = new byte[4 * _mbW];
        // One extra slot because index 0 holds the left context and index mbX + 1 the top context.
        _nz = new int[_mbW + 1];
        _nzDc = new int[_mbW + 1];

        ConvertToYuv(image);
    }

    /// <summary>Encodes <paramref name="image"/> as a complete VP8 elementary stream payload.</summary>
    public static byte[] Encode(RgbaImage image, int quality)
    {
        // A new instance per call, since all row memories and both bool encoders are single-use.
        var encoder = new Vp8Encoder(image, quality);
        return encoder.Run();
    }

    // --- RGB → YUV (BT.601 limited range, the VP8 convention) ---

    private void ConvertToYuv(RgbaImage image)
    {
        // Pixels are RGBA8888, four bytes each.
        ReadOnlySpan<byte> img = image.Pixels;

        // Luma at full resolution; chroma from the 2×2 sum.
        for (int y = 0; y < _mbH * 16; y++)
        {
            // Rows beyond the image repeat its last row; with a height of 20, padded rows 20–31
            // copy row 19.
            int ySrc = y < _height ? y : _height - 1;
            for (int x = 0; x < _strideY; x++)
            {
                int xSrc = x < _width ? x : _width - 1;
                // Byte index of the RGBA pixel; only R, G and B are read, alpha at p + 3 is
                // ignored.
                int p = ((ySrc * _width) + xSrc) * 4;
                _srcY[(y * _strideY) + x] = (byte)RgbToY(img[p], img[p + 1], img[p + 2]);
            }
        }

        // Each chroma sample uses the sum of a 2×2 luma-resolution block, so its inputs range up
        // to 4 × 255 and ClipUv shifts by 18 instead of 16.
        for (int y = 0; y < _mbH * 8; y++)
        {
            for (int x = 0; x < _strideUv; x++)
            {
                int r = 0, g = 0, b = 0;
                for (int j = 0; j < 2; j++)
                {
                    // Coordinates are clamped exactly as for luma, so the padding and odd edges
                    // reuse the last row or column.
                    int ySrc = Math.Min((y * 2) + j, _height - 1);
                    for (int i = 0; i < 2; i++)
                    {
                        int xSrc = Math.Min((x * 2) + i, _width - 1);
                        int p = ((ySrc * _width) + xSrc) * 4;
                        r += img[p];
                        g += img[p + 1];
                        b += img[p + 2];
                    }
                }

                _srcU[(y * _strideUv) + x] = (byte)RgbToU(r, g, b);
                _srcV[(y * _strideUv) + x] = (byte)RgbToV(r, g, b);
            }
        }
    }

    /// <summary>
    /// Fixed-point weights over 65536, with +32768 for rounding and 16 &lt;&lt; 16 for the offset.
    /// Black gives 16; white gives (14361090 + 32768 + 1048576) &gt;&gt; 16 = 235.
    /// </summary>
    private static int RgbToY(int r, int g, int b) => (((16839 * r) + (33059 * g) + (6420 * b) + 32768) + (16 << 16)) >> 16;

    /// <summary>
    /// The three weights sum to zero, so any gray gives 0 here and ClipUv maps it to 128; the same
    /// holds for RgbToV.
    /// </summary>
    private static int RgbToU(int r, int g, int b) => ClipUv((-9719 * r) - (19081 * g) + (28800 * b));

    private static int RgbToV(int r, int g, int b) => ClipUv((28800 * r) - (24116 * g) - (4684 * b));

    private static int ClipUv(int uv)
    {
        // Adds 1 << 17 to round and 128 << 18 to offset before the 18-bit shift, then clamps to
        // 0..255; an input of 0 yields 128.
        uv = ((uv + (1 << 17) + (128 << 18)) >> 18) < 0 ? 0 : (uv + (1 << 17) + (128 << 18)) >> 18;
        return uv > 255 ? 255 : uv;
    }

    // --- main encode loop ---

    private byte[] Run()
    {
        // The header must precede the macroblock loop because WriteModes appends every
        // macroblock's modes to the same _hdr partition afterwards.
        WriteFrameHeader();
        for (int mbY = 0; mbY < _mbH; mbY++)
        {
            // At the start of each row, the left contexts (4×4 modes and non-zero flags) restart
            // at zero.
            Array.Clear(_intraL);
            _nz[0] = 0;
            _nzDc[0] = 0;
            // PrepareRow resets the working-buffer borders for the new row.
            PrepareRow(_yuv, mbY);
            for (int mbX = 0; mbX < _mbW; mbX++)
            {
                EncodeMacroblock(mbX, mbY);
            }
        }

        // Both coders are flushed only after every macroblock, since each partition is one
        // continuous bool-coded stream.
        byte[] part0 = _hdr.Finish();
        byte[] tokens = _tok.Finish();
        return Assemble(part0, tokens);
    }

    private byte[] Assemble(byte[] part0, byte[] tokens)
    {
        // §9.1: 3-byte frame tag, 7-byte start code + dimensions, then the two data partitions.
        var result = new byte[10 + part0.Length + tokens.Length];
        // Bit 0 = 0 marks a key frame, bits 1–3 hold version 0, bit 4 is show_frame, and bits 5
        // and up hold the first partition size. A 100-byte part0 gives 16 | 3200 = 0xC90, written
        // little-endian as 0x90 0x0C 0x00.
        uint tag = (1 << 4) | ((uint)part0.Length << 5); // show_frame = 1, key frame
        result[0] = (byte)tag;
        result[1] = (byte)(tag >> 8);
        result[2] = (byte)(tag >> 16);
        // Fixed key-frame start code, followed by width and height as little-endian 16-bit fields.
        result[3] = 0x9d;
        result[4] = 0x01;
        result[5] = 0x2a;
        result[6] = (byte)_width;
        result[7] = (byte)(_width >> 8);
        result[8] = (byte)_height;
        result[9] = (byte)(_height >> 8);
        // The first partition follows the 10 header bytes; the token partition follows it
        // directly, with no size field of its own.
        part0.CopyTo(result, 10);
        tokens.CopyTo(result, 10 + part0.Length);
        return result;
    }

    /// <summary>Writes the RFC 6386 §9 key-frame header into the first partition.</summary>
    private void WriteFrameHeader()
    {
        _hdr.PutFlag(false); // color space
        _hdr.PutFlag(false); // clamping type
        _hdr.PutFlag(false); // no segmentation
        _hdr.PutFlag(false); // normal loop filter
        _hdr.PutValue(0, 6); // filter level
        _hdr.PutValue(0, 3); // sharpness
        _hdr.PutFlag(false); // no loop filter adjustments
        _hdr.PutValue(0, 2); // one MB token partition
        // Only the base quantizer index is coded; the five zero flags below keep every other
        // quantizer at that index.
        _hdr.PutValue(_qIndex, 7); // y_ac_qi
        for (int i = 0; i < 5; i++)
        {
            _hdr.PutFlag(false); // no quant deltas
        }

        _hdr.PutFlag(true); // refresh entropy probs
        // Each coefficient-probability update flag is coded with its own probability; coding 0 for
        // all of them keeps the defaults that PutCoeffs uses.
        ReadOnlySpan<byte> updateProbabilities = Vp8TokenTables.CoeffUpdateProbabilities;
        for (int i = 0; i < updateProbabilities.Length; i++)
        {
            _hdr.PutBit(0, updateProbabilities[i]); // no updates
        }

        // With no skip flag coded, every macroblock writes its full set of residual tokens.
        _hdr.PutFlag(false); // no mb_skip_coeff
    }

    /// <summary>
    /// Resets the borders of the working buffer for a macroblock row: the left
    /// border column is set to 129; on the first row the top border is filled with
    /// 127, otherwise only the top-left corner is set to 129.
    /// </summary>
    internal static void PrepareRow(byte[] yuv, int mbY)
    {
        // Left luma border column (buffer column 7) for rows 0–15 of the block.
        for (int i = 0; i < 16; i++)
        {
            yuv[YOff + (i * Bps) - 1] = 129;
        }

        for (int i = 0; i < 8; i++)
        {
            yuv[UOff + (i * Bps) - 1] = 129;
            yuv[VOff + (i * Bps) - 1] = 129;
        }

        // Past the first row, EncodeMacroblock reloads the top border from _topY, so only the
        // top-left corner is reset here.
        if (mbY > 0)
        {
            yuv[YOff - 1 - Bps] = 129;
            yuv[UOff - 1 - Bps] = 129;
            yuv[VOff - 1 - Bps] = 129;
        }
        else
        {
            // 21 bytes: the top-left corner, 16 pixels above, and the 4 above-right pixels that
            // SetupTopRight leaves alone on the first row.
            Fill(yuv, YOff - Bps - 1, 127, 16 + 4 + 1);
            Fill(yuv, UOff - Bps - 1, 127, 8 + 1);
            Fill(yuv, VOff - Bps - 1, 127, 8 + 1);
        }
    }

    private void EncodeMacroblock(int mbX, int mbY)
    {
        byte[] yuv = _yuv;

        // The previous macroblock's rightmost four columns, including border row -1, become this
        // macroblock's left border and top-left corner. This copy must come before the top row is
        // reloaded below, or the corner would take this macroblock's own top row.
        if (mbX > 0)
        {
            for (int i = -1; i < 16; i++)
            {
                Copy4(yuv, YOff + (i * Bps) - 4, yuv, YOff + (i * Bps) + 12);
            }

            for (int i = -1; i < 8; i++)
            {
                Copy4(yuv, UOff + (i * Bps) - 4, yuv, UOff + (i * Bps) + 4);
                Copy4(yuv, VOff + (i * Bps) - 4, yuv, VOff + (i * Bps) + 4);
            }
        }

        // Top borders come from the bottom rows the macroblock row above saved into _topY, _topU
        // and _topV; on the first row, the 127 fill from PrepareRow stays.
        if (mbY > 0)
        {
            Array.Copy(_topY, mbX * 16, yuv, YOff - Bps, 16);
            Array.Copy(_topU, mbX * 8, yuv, UOff - Bps, 8);
            Array.Copy(_topV, mbX * 8, yuv, VOff - Bps, 8);
        }

        // Offset of this macroblock's top-left pixel in _srcY.
        int yOff = (mbY * 16 * _strideY) + (mbX * 16);

        // Must run before EncodeLuma4, which reads the above-right pixels of each sub-block.
        SetupTopRight(mbX, mbY);

        // Try the 4×4 luma modes first, then the 16×16 ones; the 4×4 modes are
        // kept only when their cost is clearly below the 16×16 cost.
        int cost4 = EncodeLuma4(yOff);
        // EncodeLuma16 overwrites the luma area of the working buffer and slots 0–15 of _levels
        // and _nzCount, so the 4×4 result is saved to be restored if it wins.
        var savedYuv = new byte[16 * 16];
        SaveLuma(savedYuv);
        var savedLevels = new short[16 * 16];

        Array.Copy(_levels, savedLevels, 16 * 16);
        var savedNz = new int[16];
        Array.Copy(_nzCount, savedNz, 16);
        byte[] savedModes = (byte[])_modes4.Clone();

        (int modeY, int costY) = EncodeLuma16(yOff, mbX, mbY);
        // 4×4 wins only when cost4 < 7/8 × costY; for costY = 800, cost4 must be below 700. The
        // long product avoids overflow. Slot 24 keeps the 16×16 Y2 data either way, but
        // WriteResiduals reads it only for 16×16 macroblocks.
        bool isI4x4 = ((long)cost4 * 8) < ((long)costY * 7);
        if (isI4x4)
        {
            RestoreLuma(savedYuv);
            Array.Copy(savedLevels, _levels, 16 * 16);
            Array.Copy(savedNz, _nzCount, 16);
            Array.Copy(savedModes, _modes4, 16);
        }

        // Chroma is predicted and coded after the luma decision; its borders are independent of
        // the luma choice.
        int modeUv = EncodeChroma(mbX, mbY);

        // Modes go to _hdr and tokens to _tok in the same macroblock order, which the decoder
        // relies on when reading the two partitions side by side.
        WriteModes(mbX, isI4x4, modeY, modeUv);
        WriteResiduals(mbX, isI4x4);

        // Save the bottom rows for the next macroblock row.
        Array.Copy(yuv, YOff + (15 * Bps), _topY, mbX * 16, 16);
        // Only slot mbX is overwritten, so the next macroblock's SetupTopRight still finds slot
        // mbX + 1 holding the row above.
        Array.Copy(yuv, UOff + (7 * Bps), _topU, mbX * 8, 8);
        Array.Copy(yuv, VOff + (7 * Bps), _topV, mbX * 8, 8);
    }

    /// <summary>
    /// Fills the four above-right pixels the 4×4 sub-block predictions need from
    /// the row above (repeating its last pixel at the right frame edge) and
    /// replicates them down the column right of the luma block.
    /// </summary>
    private void SetupTopRight(int mbX, int mbY)
    {
        byte[] yuv = _yuv;
        // Row 0, columns 24–27: just right of the luma top border.
        int outOff = YOff + 16 - Bps;
        if (mbY > 0)
        {
            // The last macroblock column has no neighbour to the right, so the last pixel of the
            // row above is repeated.
            if (mbX >= _mbW - 1)
            {
                byte last = _topY[(mbX * 16) + 15];
                (yuv[outOff + 0], yuv[outOff + 1], yuv[outOff + 2], yuv[outOff + 3]) = (last, last, last, last);
            }
            else
            {
                // First four pixels of the next macroblock's saved bottom row from the row above.
                Array.Copy(_topY, (mbX + 1) * 16, yuv, outOff, 4);
            }
        }

        // Buffer rows 4, 8 and 12 lie just above sub-block rows 1–3, so the right-column
        // sub-blocks 7, 11 and 15 reuse the macroblock's above-right pixels.
        Copy4(yuv, outOff + (4 * Bps), yuv, outOff);
        Copy4(yuv, outOff + (8 * Bps), yuv, outOff);
        Copy4(yuv, outOff + (12 * Bps), yuv, outOff);
    }

    /// <summary>
    /// Copies the 16×16 luma area out of the strided working buffer into a compact 256-byte array.
    /// </summary>
    private void SaveLuma(byte[] target)
    {
        for (int y = 0; y < 16; y++)
        {
            Array.Copy(_yuv, YOff + (y * Bps), target, y * 16, 16);
        }
    }

    /// <summary>
    /// Inverse of SaveLuma: writes the compact 16×16 block back at YOff.
    /// </summary>
    private void RestoreLuma(byte[] source)
    {
        for (int y = 0; y < 16; y++)
        {
            Array.Copy(source, y * 16, _yuv, YOff + (y * Bps), 16);
        }
    }

    // --- mode selection and coefficient transform ---

    /// <summary>
    /// Selects and codes the sixteen independent 4×4 luma modes (VP8_MBPRED_B_PRED).
    /// The selection must be followed by the residuals written by
    /// <see cref="WriteResiduals"/> — the working buffer is transformed in place
    /// while deciding.
    /// </summary>
    private int EncodeLuma4(int srcYOff)
    {
        // Sub-blocks are processed in raster order, so each one predicts from the already
        // reconstructed pixels of earlier ones, as the decoder will.
        byte[] yuv = _yuv;
        int sum = 0;
        for (int i = 0; i < 16; i++)
        {
            int yOff = YOff + KScan[i];
            // Source position of sub-block i: column (i & 3) × 4, row (i >> 2) × 4; for example i
            // = 6 gives x = 8, y = 4.
            int srcOff = srcYOff + ((i & 3) * 4) + ((i >> 2) * 4 * _strideY);

            // Pick the mode with the least prediction error, then keep the
            // winner's prediction active in the working buffer.
            int bestMode = 0;
            int bestSad = int.MaxValue;
            // Each Luma4 call overwrites the sub-block in the working buffer, which is why the
            // winner is predicted again after the loop.
            for (int mode = 0; mode < 10; mode++)
            {
                Vp8Prediction.Luma4(mode, yuv, yOff);
                int sad = Sad(_srcY, srcOff, _strideY, yuv, yOff, Bps, 4);
                if (sad < bestSad)
                {
                    bestSad = sad;
                    bestMode = mode;
                }
            }

            Vp8Prediction.Luma4(bestMode, yuv, yOff);
            _modes4[i] = (byte)bestMode;
            // The returned cost is the sum of the per-block prediction SADs, not of the coded
            // residual.
            sum += bestSad;

            // Forward DCT, quantization (the reconstruction uses the same levels the
            // token writer will serialize) and inverse transform onto the prediction.
            Vp8Fdct.Forward(_srcY, srcOff, _strideY, yuv, yOff, Bps, _coeffs, i * 16);
            _nzCount[i] = Vp8Fdct.Quantize(_coeffs, i * 16, _levels.AsSpan(i * 16, 16), _y1Dc, _y1Ac, 0);
            // Reconstruction must finish before the next sub-block is predicted, since its left
            // and top pixels come from this block.
            TransformBlock(_coeffs, i * 16, yuv, yOff);
        }

        return sum;
    }

    /// <summary>
    /// Picks the 16×16 luma mode with the least prediction error, then transforms the residual:
    /// the sixteen block DCs go through the Walsh-Hadamard transform into the Y2 block (slot 24),
    /// the blocks keep their AC coefficients, and the reconstruction lands in the working buffer.
    /// Returns the coded mode and its SAD.
    /// </summary>
    private (int Mode, int Cost) EncodeLuma16(int srcYOff, int mbX, int mbY)
    {
        byte[] yuv = _yuv;
        int bestMode = 0;
        int bestSad = int.MaxValue;
        // CheckMode swaps plain DC for the variant matching the missing edges; the other modes
        // read the 127/129 borders.
        for (int mode = 0; mode < 4; mode++)
        {
            Vp8Prediction.Luma16(CheckMode(mbX, mbY, mode), yuv, YOff);
            int sad = Sad(_srcY, srcYOff, _strideY, yuv, YOff, Bps, 16);
            if (sad < bestSad)
            {
                bestSad = sad;
                bestMode = mode;
            }
        }

        // The last mode tried was 3, so the winner's prediction is restored before computing the
        // residual.
        Vp8Prediction.Luma16(CheckMode(mbX, mbY, bestMode), yuv, YOff);

        for (int i = 0; i < 16; i++)
        {
            int srcOff = srcYOff + ((i & 3) * 4) + ((i >> 2) * 4 * _strideY);
            Vp8Fdct.Forward(_srcY, srcOff, _strideY, yuv, YOff + KScan[i], Bps, _coeffs, i * 16);
            // The DC is captured before quantization, since it is coded through Y2 rather than in
            // the block.
            _dc[i] = _coeffs[i * 16];
            // The final argument is 1 here, the same start position WriteResiduals uses for these
            // blocks.
            _nzCount[i] = Vp8Fdct.Quantize(_coeffs, i * 16, _levels.AsSpan(i * 16, 16), _y1Dc, _y1Ac, 1);
        }

        Vp8Fdct.ForwardWht(_dc, _dc);
        _nzCount[24] = Vp8Fdct.Quantize(_dc, 0, _levels.AsSpan(24 * 16, 16), _y2Dc, _y2Ac, 0);
        // InverseWht writes one value into the DC slot of each of the 16 blocks, indices 0, 16, …,
        // 240, before the blocks are reconstructed.
        InverseWht(_dc, _coeffs);

        for (int i = 0; i < 16; i++)
        {
            TransformBlock(_coeffs, i * 16, yuv, YOff + KScan[i]);
        }

        // The cost is the prediction SAD alone, so it compares directly with the summed 4×4 SADs.
        return (bestMode, bestSad);
    }

    /// <summary>Transforms and quantizes chroma and picks its 8×8 intra mode.</summary>
    private int EncodeChroma(int mbX, int mbY)
    {
        byte[] yuv = _yuv;
        // Chroma source offset: 8 rows and 8 columns per macroblock at the chroma stride.
        int srcOff = (mbY * 8 * _strideUv) + (mbX * 8);

        // Prediction mode: DC, vertical, horizontal, TM — lowest error wins.
        int bestMode = 0;
        int bestSad = int.MaxValue;
        // U and V share one mode, chosen by their combined SAD.
        for (int mode = 0; mode < 4; mode++)
        {
            int actualMode = CheckMode(mbX, mbY, mode);
            Vp8Prediction.Chroma8(actualMode, yuv, UOff);
            Vp8Prediction.Chroma8(actualMode, yuv, VOff);
            int sad = Sad(_srcU, srcOff, _strideUv, yuv, UOff, Bps, 8) + Sad(_srcV, srcOff, _strideUv, yuv, VOff, Bps, 8);
            if (sad < bestSad)
            {
                bestSad = sad;
                bestMode = mode;
            }
        }

        // Re-predicts with the winner because the loop left mode 3's prediction in the buffer.
        int mode2 = CheckMode(mbX, mbY, bestMode);
        Vp8Prediction.Chroma8(mode2, yuv, UOff);
        Vp8Prediction.Chroma8(mode2, yuv, VOff);

        for (int block = 0; block < 4; block++)
        {
            // Source offset of chroma block 0–3: column (block & 1) × 4, row (block >> 1) × 4.
            int off = ((block & 1) * 4) + ((block >> 1) * 4 * _strideUv);

            Vp8Fdct.Forward(_srcU, srcOff + off, _strideUv, yuv, UOff + UvScan[block], Bps, _coeffs, (16 + block) * 16);
            _nzCount[16 + block] = Vp8Fdct.Quantize(_coeffs, (16 + block) * 16, _levels.AsSpan((16 + block) * 16, 16), _uvDc, _uvAc, 0);
            TransformBlock(_coeffs, (16 + block) * 16, yuv, UOff + UvScan[block]);

            Vp8Fdct.Forward(_srcV, srcOff + off, _strideUv, yuv, VOff + UvScan[block], Bps, _coeffs, (20 + block) * 16);
            _nzCount[20 + block] = Vp8Fdct.Quantize(_coeffs, (20 + block) * 16, _levels.AsSpan((20 + block) * 16, 16), _uvDc, _uvAc, 0);
            TransformBlock(_coeffs, (20 + block) * 16, yuv, VOff + UvScan[block]);
        }

        return bestMode;
    }

    // --- token serialization ---

    private void WriteModes(int mbX, bool isI4x4, int mode16, int uvMode)
    {
        // Start of this macroblock's four entries in _intraT.
        int blk = 4 * mbX;

        // First node of the key-frame luma mode tree: 4×4 or 16×16.
        _hdr.PutBit(isI4x4 ? 0 : 1, 145);
        if (!isI4x4)
        {
            // I16x16 mode tree coded against probabilities {156, 163, 128, 128}.
            switch (mode16)
            {
                case 0: // DC
                    _hdr.PutBit(0, 156);
                    _hdr.PutBit(0, 163);
                    break;
                case 2: // horizontal
                    _hdr.PutBit(0, 156);
                    _hdr.PutBit(1, 163);
                    break;
                case 3: // TM
                    _hdr.PutBit(1, 156);
                    _hdr.PutBit(0, 128);
                    break;
                default: // vertical
                    _hdr.PutBit(1, 156);
                    _hdr.PutBit(1, 128);
                    break;
            }

            // After a 16×16 macroblock, its mode value is stored as-is in all four top and left
            // 4×4 contexts, so neighbouring 4×4 macroblocks use it as context.
            for (int i = 0; i < 4; i++)
            {
                _intraT[blk + i] = (byte)mode16;
                _intraL[i] = (byte)mode16;
            }
        }
        else
        {
            for (int y = 0; y < 4; y++)
            {
                int left = _intraL[y];
                for (int x = 0; x < 4; x++)
                {
                    // There are ten above modes × ten left modes, each context with 9 tree
                    // probabilities; for example above 2 and left 1 gives (20 + 1) × 9 = 189.
                    int probBase = ((_intraT[blk + x] * 10) + left) * 9;
                    byte mode = _modes4[(y * 4) + x];
                    WriteBMode(probBase, mode);
                    // Updated immediately, so the next sub-block uses this mode as its left
                    // context and the next row as its above context.
                    _intraT[blk + x] = mode;
                    left = mode;
                }

                // The mode of the rightmost sub-block becomes the left context of the next
                // macroblock.
                _intraL[y] = (byte)left;
            }
        }

        // Chroma 8×8 intra mode tree: DC, vertical, horizontal, TM with
        // probabilities 142 / 114 / 183.
        switch (uvMode)
        {
            case 0:
                _hdr.PutBit(0, 142);
                break;
            case 2:
                _hdr.PutBit(1, 142);
                _hdr.PutBit(0, 114);
                break;
            case 1:
                _hdr.PutBit(1, 142);
                _hdr.PutBit(1, 114);
                _hdr.PutBit(1, 183);
                break;
            default:
                _hdr.PutBit(1, 142);
                _hdr.PutBit(1, 114);
                _hdr.PutBit(0, 183);
                break;
        }
    }

    /// <summary>
    /// Walks the 10-leaf mode tree, one bit per node, with node probabilities at probBase + 0..8.
    /// Mode 5 codes 1,1,1,0,1,1 using offsets 0–5; mode 9 codes six 1s using offsets 0, 1, 2, 3, 6,
    /// 7 and 8.
    /// </summary>
    private void WriteBMode(int probBase, int mode)
    {
        ReadOnlySpan<byte> probs = Vp8TokenTables.BModeProbabilities;
        if (mode == 0)
        {
            _hdr.PutBit(0, probs[probBase]);
            return;
        }

        _hdr.PutBit(1, probs[probBase]);
        if (mode == 1)
        {
            _hdr.PutBit(0, probs[probBase + 1]);
            return;
        }

        _hdr.PutBit(1, probs[probBase + 1]);
        if (mode == 2)
        {
            _hdr.PutBit(0, probs[probBase + 2]);
            return;
        }

        _hdr.PutBit(1, probs[probBase + 2]);
        if (mode is 3 or 4 or 5)
        {
            _hdr.PutBit(0, probs[probBase + 3]);
            if (mode == 3)
            {
                _hdr.PutBit(0, probs[probBase + 4]);
            }
            else
            {
                _hdr.PutBit(1, probs[probBase + 4]);
                _hdr.PutBit(mode == 4 ? 0 : 1, probs[probBase + 5]);
            }
        }
        else
        {
            _hdr.PutBit(1, probs[probBase + 3]);
            if (mode == 6)
            {
                _hdr.PutBit(0, probs[probBase + 6]);
                return;
            }

            _hdr.PutBit(1, probs[probBase + 6]);
            if (mode == 7)
            {
                _hdr.PutBit(0, probs[probBase + 7]);
                return;
            }

            _hdr.PutBit(1, probs[probBase + 7]);
            _hdr.PutBit(mode == 8 ? 0 : 1, probs[probBase + 8]);
        }
    }

    private void WriteResiduals(int mbX, bool isI4x4)
    {
        // Despite the names, nonZeroY is the left context (_nz[0]) and nonZeroUv the top context
        // (_nz[mbX + 1]). In both, bits 0–3 are luma, 4–5 U and 6–7 V.
        int nonZeroY = _nz[0];
        int nonZeroUv = _nz[mbX + 1];

        int first;
        int ac;

        if (!isI4x4)
        {
            // The luma DC coefficients are coded as block 24, type 1 (Y2).
            int ctx = (_nzDc[mbX + 1] != 0 ? 1 : 0) + (_nzDc[0] != 0 ? 1 : 0);
            // PutCoeffs returns the position after the last coded coefficient, so any result above
            // 0 means Y2 was non-zero.
            int nonZero = PutCoeffs(1, ctx, 24, 0) > 0 ? 1 : 0;
            _nzDc[0] = nonZero;
            _nzDc[mbX + 1] = nonZero;
            // 16×16 luma blocks skip position 0, which Y2 carries, and use type 0; 4×4 blocks
            // start at 0 with type 3.
            first = 1;
            ac = 0;
        }
        else
        {
            first = 0;
            ac = 3;
        }

        int topMask = nonZeroUv & 0xF;
        int leftMask = nonZeroY & 0xF;
        int block = 0;
        for (int y = 0; y < 4; y++)
        {
            int left = leftMask & 1;
            for (int x = 0; x < 4; x++)
            {
                int ctx = left + (topMask & 1);
                // A block counts as non-zero only if something was coded past its start position.
                left = PutCoeffs(ac, ctx, block, first) > first ? 1 : 0;
                // Each new flag enters at bit 7 and shifts down four places per row, so after the
                // shift at the row's end it lands in bits 0–3 as the top context for the next row.
                topMask = (topMask >> 1) | (left << 7);
                block++;
            }

            topMask >>= 4;
            // After four rows the original left bits are gone and bits 4–7 hold the right-column
            // flags, which shift down to bits 0–3 of nleft.
            leftMask = (leftMask >> 1) | (left << 7);
        }

        uint ntop = (uint)topMask;
        uint nleft = (uint)(leftMask >> 4);

        // Chroma.
        for (int ch = 0; ch < 4; ch += 2)
        {
            // Top and left flags of the current chroma plane move to bits 0–1; the other plane's
            // bits are shifted out during the row loop.
            topMask = nonZeroUv >> (4 + ch);
            leftMask = nonZeroY >> (4 + ch);
            for (int y = 0; y < 2; y++)
            {
                int left = leftMask & 1;
                for (int x = 0; x < 2; x++)
                {
                    int ctx = left + (topMask & 1);
                    left = PutCoeffs(2, ctx, 16 + (ch * 2) + (y * 2) + x, 0) > 0 ? 1 : 0;
                    topMask = (topMask >> 1) | (left << 3);
                }

                topMask >>= 2;
                leftMask = (leftMask >> 1) | (left << 5);
            }

            // The bottom-row flags go to bits 4–5 for U (ch = 0) and 6–7 for V (ch = 2).
            ntop |= (uint)(topMask << 4 << ch);
            nleft |= (uint)((leftMask & 0xf0) << ch);
        }

        _nz[mbX + 1] = (int)ntop;
        _nz[0] = (int)nleft;
    }

    private int PutCoeffs(int type, int ctx, int block, int first)
    {
        Span<short> levels = _levels.AsSpan(block * 16, 16);
        // Assumes levels[last] is non-zero, so the run of zero tokens below always ends inside the
        // block.
        int last = _nzCount[block] - 1;
        ReadOnlySpan<byte> probs = Vp8TokenTables.CoeffProbabilities;
        // Probability index for this block type, start position and neighbour context; later
        // positions use contexts 0, 1 or 2 from the previous token.
        int p = Vp8TokenTables.ProbaIdx(type, first, ctx);
        for (int n = first; n < 16; n++)
        {
            if (n > last)
            {
                // An end-of-block token may appear only here, never right after a zero; a block
                // with no coefficients returns first at once.
                _tok.PutBit(0, probs[p]);
                return n;
            }

            _tok.PutBit(1, probs[p]);
            // Zero tokens are coded with no end-of-block check, and each moves to the next
            // position with context 0.
            while (levels[n] == 0)
            {
                _tok.PutBit(0, probs[p + 1]);
                n++;
                p = Vp8TokenTables.ProbaIdx(type, n, 0);
            }

            _tok.PutBit(1, probs[p + 1]);

            short v = levels[n];
            int a = v < 0 ? -v : v;
            if (a == 1)
            {
                _tok.PutBit(0, probs[p + 2]);
                // Signs are coded at even probability.
                _tok.PutBit(v < 0 ? 1 : 0, 0x80);
                // After a 1, the next position uses context 1; after a larger magnitude (below),
                // context 2.
                p = Vp8TokenTables.ProbaIdx(type, n + 1, 1);
            }
            else
            {
                _tok.PutBit(1, probs[p + 2]);
                PutLargeValue(a, p);
                _tok.PutBit(v < 0 ? 1 : 0, 0x80);
                p = Vp8TokenTables.ProbaIdx(type, n + 1, 2);
            }
        }

        return 16;
    }

    /// <summary>
    /// Codes a magnitude ≥ 2. Values 2–4 use their own tree leaves, 5–6 and 7–10 use categories 1
    /// and 2 with fixed extra-bit probabilities, and above 10 categories 3–6 apply.
    /// </summary>
    private void PutLargeValue(int v, int p)
    {
        ReadOnlySpan<byte> probs = Vp8TokenTables.CoeffProbabilities;
        if (v <= 4)
        {
            _tok.PutBit(0, probs[p + 3]);
            if (v == 2)
            {
                _tok.PutBit(0, probs[p + 4]);
            }
            else
            {
                _tok.PutBit(1, probs[p + 4]);
                // v - 3 is 0 for 3 and 1 for 4.
                _tok.PutBit(v - 3, probs[p + 5]);
            }

            return;
        }

        _tok.PutBit(1, probs[p + 3]);

        // The two low categories (cat1/cat2) share the branch at probs[p+6].
        if (v <= 10)
        {
            _tok.PutBit(0, probs[p + 6]);
            if (v <= 6)
            {
                _tok.PutBit(0, probs[p + 7]);
                _tok.PutBit(v - 5, 0x9f); // cat1 value {5, 6}: one extra bit
                return;
            }

            _tok.PutBit(1, probs[p + 7]);
            _tok.PutBit((v - 7) >> 1, 0xa5); // cat2 value {7..10}: bit 1 within 2 extra bits
            _tok.PutBit((v - 7) & 1, 0x91); // cat2: bit 0 within 2 extra bits
            return;
        }

        _tok.PutBit(1, probs[p + 6]);

        // Higher categories (cat3 to cat6).
        int level = 0;
        // Category bases are 3 + (8 << level) = 11, 19, 35 and 67; the loop stops at the highest
        // base ≤ v. For v = 40: 40 ≥ 19 and 40 ≥ 35 but not ≥ 67, so level = 2.
        while (level < 3 && v >= 3 + (8 << (level + 1)))
        {
            level++;
        }

        // Two tree bits select the category; for level 2 these are 1 at p + 8 and then 0 at p +
        // 10.
        _tok.PutBit(level >> 1, probs[p + 8]);
        _tok.PutBit(level & 1, probs[p + 9 + (level >> 1)]);

        byte[] probsOut = Vp8TokenTables.Categories[level];
        // Offset within the category, written MSB first with one bit per entry of the category's
        // probability list; v = 40 gives rest = 5.
        int rest = v - (3 + (8 << level));
        for (int i = 0; i < probsOut.Length; i++)
        {
            _tok.PutBit((rest >> (probsOut.Length - 1 - i)) & 1, probsOut[i]);
        }
    }

    // --- inverse transforms used during encoding ---

    internal static void InverseWht(short[] input, short[] output)
    {
        // The vertical pass combines rows 0/12 and 4/8 of each column. The horizontal pass adds 3
        // before the >> 3 for rounding and writes each result into the DC slot of its block, k +
        // 0, 16, 32, 48 per row of four blocks.
        Span<int> tmp = stackalloc int[16];
        for (int i = 0; i < 4; i++)
        {
            int a1 = input[i] + input[12 + i];
            int b1 = input[4 + i] + input[8 + i];
            int c1 = input[4 + i] - input[8 + i];
            int d1 = input[i] - input[12 + i];
            tmp[i] = a1 + b1;
            tmp[8 + i] = a1 - b1;
            tmp[4 + i] = c1 + d1;
            tmp[12 + i] = d1 - c1;
        }

        int k = 0;
        for (int i = 0; i < 4; i++)
        {
            int dc = tmp[i * 4] + 3;
            int a1 = dc + tmp[3 + (i * 4)];
            int b1 = tmp[1 + (i * 4)] + tmp[2 + (i * 4)];
            int c1 = tmp[1 + (i * 4)] - tmp[2 + (i * 4)];
            int d1 = dc - tmp[3 + (i * 4)];
            output[k + 0] = (short)((a1 + b1) >> 3);
            output[k + 16] = (short)((d1 + c1) >> 3);
            output[k + 32] = (short)((a1 - b1) >> 3);
            output[k + 48] = (short)((d1 - c1) >> 3);
            k += 64;
        }
    }

    /// <summary>
    /// Skips the transform when all 16 coefficients are zero, since the residual would add nothing
    /// to the prediction.
    /// </summary>
    internal static void TransformBlock(short[] coeffs, int baseIdx, byte[] dst, int dstOff)
    {
        // All-zero blocks leave the prediction unchanged.
        for (int n = 0; n < 16; n++)
        {
            if (coeffs[baseIdx + n] != 0)
            {
                TransformOne(coeffs, baseIdx, dst, dstOff);
                return;
            }
        }
    }

    // RFC 6386 idct4x4llm constants, in the reference's pre-scaled form:
    // kC1 = (cos(π/8) × √2 − 1) × 2¹⁶, kC2 = sin(π/8) × √2 × 2¹⁶. The encoder's
    // inverse transform must use exactly this arithmetic so prediction and the
    // decoder's reconstruction agree bit-for-bit.
    private static int Mul1(int a) => ((a * 20091) >> 16) + a;

    private static int Mul2(int a) => (a * 35468) >> 16;

    private static void TransformOne(short[] input, int inOff, byte[] dst, int dstOff)
    {
        // The first pass reads each column (inOff + 0, 4, 8, 12) into tmp. The second pass reads
        // tmp[k], k + 4, k + 8, k + 12 and writes one output row per iteration.
        Span<int> tmp = stackalloc int[16];
        int k = 0;
        for (int i = 0; i < 4; i++)
        {
            int dc = input[inOff + 0] + input[inOff + 8];
            int ce = input[inOff + 0] - input[inOff + 8];
            int bf = Mul2(input[inOff + 4]) - Mul1(input[inOff + 12]);
            int ad = Mul1(input[inOff + 4]) + Mul2(input[inOff + 12]);
            tmp[k++] = dc + ad;
            tmp[k++] = ce + bf;
            tmp[k++] = ce - bf;
            tmp[k++] = dc - ad;
            inOff++;
        }

        k = 0;
        for (int i = 0; i < 4; i++)
        {
            // The +4 rounds the final >> 3 that Store applies.
            int dc = tmp[k] + 4;
            int a = dc + tmp[k + 8];
            int b = dc - tmp[k + 8];
            int bc = Mul2(tmp[k + 4]) - Mul1(tmp[k + 12]);
            int ac = Mul1(tmp[k + 4]) + Mul2(tmp[k + 12]);
            Store(dst, dstOff, 0, 0, a + ac);
            Store(dst, dstOff, 1, 0, b + bc);
            Store(dst, dstOff, 2, 0, b - bc);
            Store(dst, dstOff, 3, 0, a - ac);
            k++;
            dstOff += Bps;
        }
    }

    private static void Store(byte[] dst, int dstOff, int x, int yRow, int v)
    {
        int i = dstOff + x + (yRow * Bps);
        // Adds the scaled residual to the predicted pixel already in the buffer and clamps via
        // Clip8; yRow is always 0 here because TransformOne advances dstOff itself.
        dst[i] = Vp8Prediction.Clip8(dst[i] + (v >> 3));
    }

    // --- helpers ---

    private static int CheckMode(int mbX, int mbY, int mode)
    {
        // Only DC has edge variants; for example mbX = 0, mbY = 3 gives BDcPredNoLeft. The other
        // modes pass through unchanged and read the fixed 127/129 borders at frame edges.
        if (mode == 0)
        {
            if (mbX == 0)
            {
                return mbY == 0 ? BDcPredNoTopLeft : BDcPredNoLeft;
            }

            return mbY == 0 ? BDcPredNoTop : BDcPred;
        }

        return mode;
    }

    /// <summary>
    /// Sum of absolute differences over a size × size square whose two planes have separate
    /// strides; a 4×4 block scores at most 16 × 255.
    /// </summary>
    private static int Sad(byte[] src, int srcOff, int srcStride, byte[] pred, int predOff, int predStride, int size)
    {
        int sad = 0;
        for (int y = 0; y < size; y++)
        {
            int srcRow = srcOff + (y * srcStride);
            int predRow = predOff + (y * predStride);
            for (int x = 0; x < size; x++)
            {
                int d = src[srcRow + x] - pred[predRow + x];
                sad += d < 0 ? -d : d;
            }
        }

        return sad;
    }

    /// <summary>
    /// Sets count bytes from off to v; PrepareRow uses it for the first row's top borders.
    /// </summary>
    private static void Fill(byte[] d, int off, byte v, int count)
    {
        for (int i = 0; i < count; i++)
        {
            d[off + i] = v;
        }
    }

    /// <summary>
    /// Copies exactly four bytes; callers use it for border columns and above-right pixels.
    /// </summary>
    private static void Copy4(byte[] dst, int dstOff, byte[] src, int srcOff)
    {
        dst[dstOff] = src[srcOff];
        dst[dstOff + 1] = src[srcOff + 1];
        dst[dstOff + 2] = src[srcOff + 2];
        dst[dstOff + 3] = src[srcOff + 3];
    }
}
