/*
 * Converts an RGBA image into a single VP8 key frame. The work is split between a boolean
 * arithmetic coder and a per-macroblock encoder. The encoder first builds padded Y, U and V
 * planes. It then walks 16x16 macroblocks in raster order. For each one it predicts, transforms,
 * quantizes and reconstructs the pixels in a small work buffer, and keeps the reconstruction so
 * later neighbours predict from it. Header fields and modes go to one coder and coefficient tokens
 * to a second. The two byte streams are joined behind a ten-byte frame header.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Imaging;

namespace App.Vp8Codec
{
    /// <summary>
    /// Binary arithmetic coder. Each PutBit narrows an interval by a probability out of 256, and
    /// whole bytes move to the output once enough precision has built up.
    /// </summary>
    internal sealed class BoolEncoder
    {
        /// <summary>
        /// Bytes that are already emitted. The last byte can still be raised by one when a later
        /// carry arrives.
        /// </summary>
        private readonly List<byte> output = new List<byte>(1024);
        /// <summary>
        /// Holds the interval width minus one, so it stays between 127 and 254 after normalization.
        /// </summary>
        private int range = 254;
        /// <summary>
        /// Low end of the interval. Bits above the current byte position are taken off by Flush.
        /// </summary>
        private int low;
        /// <summary>
        /// Count of 255 bytes held back because a carry could still turn them into zeros.
        /// </summary>
        private int pendingBytes;
        /// <summary>
        /// Bits collected in low beyond the next output byte. It starts at -8 so the first byte is
        /// flushed only after eight shifts.
        /// </summary>
        private int bitCount = -8;

        /// <summary>
        /// probability is the chance of a zero bit, scaled to 256. Example: range 254 with
        /// probability 128 gives split 127. A zero leaves range 127, which needs no shift. A one
        /// adds 128 to low and leaves range 126, which is then renormalized.
        /// </summary>
        public void PutBit(int bit, int probability)
        {
            int split = ((range * probability) >> 8);
            if (bit != 0)
            {
                low += split + 1;
                range -= split + 1;
            }
            else
            {
                range = split;
            }

            // Renormalizes when the width drops under 128. Width and low are doubled together, so
            // the interval keeps its relative position.
            if (range < 127)
            {
                int shift = NormalizeShift(range);
                range = ((range + 1) << shift) - 1;
                low <<= shift;
                bitCount += shift;
                // A positive bitCount means at least one full byte sits above the working bits.
                if (bitCount > 0)
                {
                    Flush();
                }
            }
        }

        /// <summary>
        /// Writes the low `bits` bits of value, most significant first, each at an even
        /// probability.
        /// </summary>
        public void PutLiteral(int value, int bits)
        {
            for (int mask = 1 << (bits - 1); mask != 0; mask >>= 1)
            {
                PutBit((((value & mask) != 0 ? 1 : 0)), 128);
            }
        }

        public void PutFlag(bool flag)
        {
            PutBit((((flag) != false ? 1 : 0)), 128);
        }

        /// <summary>
        /// Pads with zero bits so every bit that still matters reaches a byte, then writes any
        /// held-back 255 bytes. Call it once, after all other bits.
        /// </summary>
        public byte[] Finish()
        {
            // bitCount is at most zero here, so at least nine padding bits are written. That
            // pushes the last interval bits past the byte boundary.
            PutLiteral(0, 9 - bitCount);
            bitCount = 0;
            Flush();

            while (pendingBytes > 0)
            {
                output.Add(unchecked((byte)255));
                pendingBytes--;
            }

            return output.ToArray();
        }

        /// <summary>
        /// Counts the doublings that bring value+1 to at least 128. Example: range 40 gives 41 → 82
        /// → 164, so shift is 2 and the new range is (41 &lt;&lt; 2) - 1 = 163.
        /// </summary>
        private static int NormalizeShift(int value)
        {
            int shift = 0;
            int scaled = value + 1;
            while (scaled < 128)
            {
                scaled <<= 1;
                shift++;
            }

            return shift;
        }

        /// <summary>
        /// Takes the byte above the working bits out of low. Bit 8 of that value is a carry into
        /// bytes already written.
        /// </summary>
        private void Flush()
        {
            int shift = 8 + bitCount;
            int emitted = low >> shift;
            low -= emitted << shift;
            bitCount -= 8;

            // A 255 byte cannot be written yet. A carry from later bits would overflow it into
            // zero and carry further back, so it is only counted.
            if ((emitted & 255) == 255)
            {
                pendingBytes++;
                return;
            }

            // A carry adds one to the last written byte. Any held-back 255 bytes become zeros
            // below.
            if ((emitted & 256) != 0 && output.Count > 0)
            {
                List<byte> bytes = output;
                int last = bytes.Count - 1;
                byte previous = bytes[last];
                bytes[last] = unchecked((byte)(previous + 1));
            }

            // Example: the output ends 0x12, two 255 bytes are held back, and 0x105 arrives. The
            // output becomes 0x13, 0x00, 0x00, 0x05.
            if (pendingBytes > 0)
            {
                byte fill = unchecked((byte)(((emitted & 256) != 0) ? 0 : 255));
                while (pendingBytes > 0)
                {
                    output.Add(fill);
                    pendingBytes--;
                }
            }

            output.Add(unchecked((byte)(emitted & 255)));
        }
    }
    
    internal sealed partial class WebpEncoder
    {
        /// <summary>
        /// The work buffer is 26 rows of 32 bytes. Row 0 holds the luma top neighbours (top-left at
        /// 7, top at 8..23, top-right at 24..27). Luma rows start at 40. Row 17 holds chroma top
        /// neighbours, and chroma rows start at 584 for U and 600 for V. The byte just left of each
        /// row holds the left neighbour column.
        /// </summary>
        private const int BufferStride = 32;
        private const int BufferSize = 832;
        private const int YOffset = 40;
        private const int UOffset = 584;
        private const int VOffset = 600;

        /// <summary>
        /// Mode numbers used in place of DC prediction when the top row, left column or both lie
        /// outside the image.
        /// </summary>
        private const int DcPred = 0;
        private const int DcNoTop = 4;
        private const int DcNoLeft = 5;
        private const int DcNoTopLeft = 6;

        /// <summary>
        /// Start of each 4x4 luma block inside the work buffer, in raster order. A step of 128 is
        /// four rows of stride 32.
        /// </summary>
        private static readonly int[] sub4Offsets = new int[]
        {
            0, 4, 8, 12, 128, 132, 136, 140, 256, 260, 264, 268, 384, 388, 392, 396
        };

        /// <summary>
        /// Start of each 4x4 block within an 8x8 chroma block, using stride 32.
        /// </summary>
        private static readonly int[] chromaOffsets = new int[]
        {
            0, 4, 128, 132
        };

        /// <summary>
        /// Source planes padded to whole macroblocks. Chroma has half the width and height of luma.
        /// </summary>
        private readonly byte[] yPlane;
        private readonly byte[] uPlane;
        private readonly byte[] vPlane;
        private readonly byte[] work = new byte[832];
        /// <summary>
        /// Bottom reconstructed row of each macroblock in the previous macroblock row. These give
        /// the top neighbours for the current row.
        /// </summary>
        private readonly byte[] topY;
        private readonly byte[] topU;
        private readonly byte[] topV;
        /// <summary>
        /// modeEncoder receives the frame header and all modes (the first partition). tokenEncoder
        /// receives only coefficient tokens.
        /// </summary>
        private readonly BoolEncoder modeEncoder = new BoolEncoder();
        private readonly BoolEncoder tokenEncoder = new BoolEncoder();
        /// <summary>
        /// Per-4x4 mode context. topModes keeps four entries per macroblock column, and leftModes
        /// keeps the four rows of the macroblock just to the left.
        /// </summary>
        private readonly byte[] topModes;
        private readonly byte[] leftModes = new byte[4];
        /// <summary>
        /// Slot 0 is the left context of the current macroblock and slot column+1 is the top
        /// context of each column. Bits 0-3 are luma, 4-5 are U and 6-7 are V. Each bit says
        /// whether a bordering block had non-zero coefficients.
        /// </summary>
        private readonly int[] nonZeroContext;
        private readonly int[] dcNonZeroContext;
        /// <summary>
        /// Sixteen quantized levels per block. Blocks 0-15 are luma, 16-19 are U, 20-23 are V and
        /// 24 is the luma DC block.
        /// </summary>
        private readonly short[] coefficients = new short[400];
        /// <summary>
        /// One past the last non-zero position of each block. WriteCoefficients ends a block there.
        /// </summary>
        private readonly int[] coefficientCounts = new int[25];
        private readonly short[] residual = new short[384];
        private readonly short[] dcValues = new short[16];
        private readonly byte[] sub4Modes = new byte[16];
        private readonly int width;
        private readonly int height;
        private readonly int mbWidth;
        private readonly int mbHeight;
        private readonly int quantIndex;
        private readonly int yStride;
        private readonly int uvStride;

        /// <summary>
        /// Quantizer step sizes for DC and AC, for luma, the luma DC block and chroma.
        /// </summary>
        private readonly int y1Dc;
        private readonly int y1Ac;
        private readonly int y2Dc;
        private readonly int y2Ac;
        private readonly int uvDc;
        private readonly int uvAc;

        /// <summary>
        /// Sizes every plane and context array from the macroblock grid, derives the quantizer
        /// steps, then fills the planes. The constructor does all the setup, so only Encode creates
        /// instances.
        /// </summary>
        private WebpEncoder(RgbaImage image, int quality)
        {
            width = image.Width;
            height = image.Height;
            // Rounds up to whole macroblocks, because + binds tighter than >>. Example: width 100
            // gives 115 >> 4 = 7.
            mbWidth = width + 15 >> 4;
            mbHeight = height + 15 >> 4;
            yStride = mbWidth * 16;
            uvStride = mbWidth * 8;
            // Quality 100 maps to index 0 and quality 0 maps to 127. Example: quality 75 gives 25
            // * 127 / 100 = 31.
            quantIndex = (100 - quality) * 127 / 100;
            y1Dc = EncoderTables.DcTable()[quantIndex];
            y1Ac = EncoderTables.AcTable()[quantIndex];
            y2Dc = EncoderTables.DcTable()[quantIndex] * 2;
            {
                // The AC step is scaled by about 1.55 (101581 / 65536) and kept at 8 or more.
                int scaled = ((EncoderTables.AcTable()[quantIndex] * 101581) >> 16);
                y2Ac = (scaled < 8 ? 8 : scaled);
                // The chroma DC table index is capped at 117.
                uvDc = EncoderTables.DcTable()[(quantIndex <= 117 ? quantIndex : 117)];
                uvAc = EncoderTables.AcTable()[quantIndex];
                yPlane = new byte[yStride * mbHeight * 16];
                uPlane = new byte[uvStride * mbHeight * 8];
                vPlane = new byte[uvStride * mbHeight * 8];
                topY = new byte[mbWidth * 16];
                topU = new byte[mbWidth * 8];
                topV = new byte[mbWidth * 8];
                topModes = new byte[4 * mbWidth];
                nonZeroContext = new int[mbWidth + 1];
                dcNonZeroContext = new int[mbWidth + 1];
                ConvertToYuv(image);
            }
        }

        public static byte[] Encode(RgbaImage image, int quality)
        {
            WebpEncoder encoder = new WebpEncoder(image, quality);
            return encoder.EncodeFrame();
        }

        /// <summary>
        /// Fills the padded planes. Pixels past the right or bottom edge repeat the last column or
        /// row. The fourth byte of each pixel is never read.
        /// </summary>
        private void ConvertToYuv(RgbaImage image)
        {
            ReadOnlySpan<byte> pixels = image.Pixels;

            for (int y = 0; y < (mbHeight << 4); y++)
            {
                int sourceY = y < height ? y : (height - 1);
                for (int x = 0; x < yStride; x++)
                {
                    int sourceX = x < width ? x : (width - 1);
                    int index = (((sourceY * width + sourceX)) << 2);
                    yPlane[y * yStride + x] = unchecked((byte)RgbToY(pixels[index], pixels[index + 1], pixels[index + 2]));
                }
            }

            // Each chroma sample sums a 2x2 group of source pixels. The sums range up to 1020, and
            // ClipChroma's larger shift absorbs the factor of four.
            for (int y = 0; y < (mbHeight << 3); y++)
            {
                for (int x = 0; x < uvStride; x++)
                {
                    int red = 0;
                    int green = 0;
                    int blue = 0;

                    for (int dy = 0; dy < 2; dy++)
                    {
                        int sourceY = (y << 1) + dy;
                        sourceY = sourceY < height ? sourceY : (height - 1);
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int sourceX = (x << 1) + dx;
                            sourceX = sourceX < width ? sourceX : (width - 1);
                            int index = (((sourceY * width + sourceX)) << 2);
                            red += pixels[index];
                            green += pixels[index + 1];
                            blue += pixels[index + 2];
                        }
                    }

                    uPlane[y * uvStride + x] = unchecked((byte)RgbToU(red, green, blue));
                    vPlane[y * uvStride + x] = unchecked((byte)RgbToV(red, green, blue));
                }
            }
        }

        /// <summary>
        /// Fixed-point weights about 0.257, 0.504 and 0.098, plus rounding and an offset of 16
        /// &lt;&lt; 16. Black gives 16 and white gives 235.
        /// </summary>
        private static int RgbToY(int red, int green, int blue)
        {
            return (((((((16839 * red + 33059 * green) + 6420 * blue + 32768)) + 1048576)) >> 16));
        }

        /// <summary>
        /// Takes the 2x2 sums. Equal red, green and blue cancel to zero, so gray maps to 128.
        /// </summary>
        private static int RgbToU(int red, int green, int blue)
        {
            return ClipChroma((((-9719 * red - 19081 * green) + 28800 * blue)));
        }

        private static int RgbToV(int red, int green, int blue)
        {
            return ClipChroma((((28800 * red - 24116 * green) - 4684 * blue)));
        }

        /// <summary>
        /// Adds rounding (1 &lt;&lt; 17) and an offset of 128 &lt;&lt; 18, shifts by 18, then
        /// clamps to 0..255. Example: 0 becomes 128.
        /// </summary>
        private static int ClipChroma(int value)
        {
            value = (((value + 131072 + 33554432)) >> 18);
            if (value >= 0)
            {
                if (value <= 255)
                {
                    return value;
                }
                return 255;
            }

            return 0;
        }

        /// <summary>
        /// Writes the header before any macroblock, so the header bits lead the first partition.
        /// Both coders are finished only after the last macroblock.
        /// </summary>
        private byte[] EncodeFrame()
        {
            WriteHeader();

            for (int row = 0; row < mbHeight; row++)
            {
                // Left contexts start empty at each macroblock row. Top contexts carry over from
                // the row above.
                Array.Clear(leftModes, 0, 4);
                nonZeroContext[0] = 0;
                dcNonZeroContext[0] = 0;
                StartRow(row);

                for (int column = 0; column < mbWidth; column++)
                {
                    EncodeMacroblock(column, row);
                }
            }

            byte[] firstPartition = modeEncoder.Finish();
            byte[] tokens = tokenEncoder.Finish();
            return BuildFrame(firstPartition, tokens);
        }

        /// <summary>
        /// Lays out a ten-byte header, then the first partition, then the tokens. The header's size
        /// field is what lets a reader find where the token data begins.
        /// </summary>
        private byte[] BuildFrame(byte[] firstPartition, byte[] tokens)
        {
            byte[] frame = new byte[(10) + (firstPartition.Length) + (tokens.Length)];
            // Bit 0 is zero for a key frame, the version bits are zero, bit 4 marks the frame as
            // shown, and the first partition's length sits from bit 5.
            uint tag = unchecked((uint)(16 | (firstPartition.Length << 5)));
            
            frame[0] = unchecked((byte)tag);
            frame[1] = unchecked((byte)((tag >> 8)));
            frame[2] = unchecked((byte)((tag >> 16)));

            // Fixed three-byte start code that follows the frame tag.
            frame[3] = unchecked((byte)157);
            frame[4] = unchecked((byte)1);
            frame[5] = unchecked((byte)42);

            // Width and height as 16-bit little-endian values. Their top two scaling bits are zero
            // for sizes under 16384.
            frame[6] = unchecked((byte)width);
            frame[7] = unchecked((byte)((width >> 8)));
            frame[8] = unchecked((byte)height);
            frame[9] = unchecked((byte)((height >> 8)));

            firstPartition.CopyTo(frame, (10));
            tokens.CopyTo(frame, (10) + (firstPartition.Length));
            return frame;
        }

        /// <summary>
        /// Key frame header fields in bitstream order. These are the colour-space and clamping
        /// flags, no segmentation, filter type, loop filter level and sharpness of zero, no filter
        /// deltas, one token partition, and the 7-bit base quantizer index.
        /// </summary>
        private void WriteHeader()
        {
            modeEncoder.PutFlag(false);
            modeEncoder.PutFlag(false);
            modeEncoder.PutFlag(false);
            modeEncoder.PutFlag(false);
            modeEncoder.PutLiteral(0, 6);
            modeEncoder.PutLiteral(0, 3);
            modeEncoder.PutFlag(false);
            modeEncoder.PutLiteral(0, 2);
            modeEncoder.PutLiteral(quantIndex, 7);

            // No per-component quantizer deltas.
            for (int i = 0; i < 5; i++)
            {
                modeEncoder.PutFlag(false);
            }

            modeEncoder.PutFlag(true);

            // A zero for every entry keeps each default coefficient probability, so no update
            // values follow.
            ReadOnlySpan<byte> updates = EncoderTables.CoefficientUpdateProbabilities();
            for (int i = 0; i < updates.Length; i++)
            {
                modeEncoder.PutBit(0, updates[i]);
            }

            // Turns off the per-macroblock skip flag. WriteModes therefore writes none.
            modeEncoder.PutFlag(false);
        }

        /// <summary>
        /// Resets the neighbour bytes at the start of a macroblock row. Left columns become 129,
        /// and on the first row the whole top row (with top-left and top-right) becomes 127.
        /// </summary>
        private void StartRow(int row)
        {
            byte[] buffer = work;

            for (int y = 0; y < 16; y++)
            {
                buffer[(40) + y * 32 - 1] = unchecked((byte)129);
            }

            for (int y = 0; y < 8; y++)
            {
                buffer[(584) + y * 32 - 1] = unchecked((byte)129);
                buffer[(600) + y * 32 - 1] = unchecked((byte)129);
            }

            // On later rows only the top-left bytes are reset. EncodeMacroblock copies the top row
            // itself from topY, topU and topV.
            if (row > 0)
            {
                buffer[7] = unchecked((byte)129);
                buffer[551] = unchecked((byte)129);
                buffer[567] = unchecked((byte)129);
            }
            else
            {
                Fill(buffer, 7, unchecked((byte)127), 21);
                Fill(buffer, 551, unchecked((byte)127), 9);
                Fill(buffer, 567, unchecked((byte)127), 9);
            }
        }

        /// <summary>
        /// Encodes one macroblock. Both luma choices run on the work buffer. The 4x4 choice's
        /// pixels, levels and modes are saved, because the 16x16 pass overwrites them. The chosen
        /// result is then written and its bottom rows are kept for the next row.
        /// </summary>
        private void EncodeMacroblock(int column, int row)
        {
            byte[] buffer = work;

            // Copies the last four reconstructed columns of the previous macroblock into the left
            // neighbour bytes. The y = -1 row sets top-left to the previous top row's last byte.
            // It must run before the new top row is loaded below.
            if (column > 0)
            {
                for (int y = -1; y < 16; y++)
                {
                    Copy4(buffer, (40) + y * 32 - 4, buffer, (40) + y * 32 + 12);
                }

                for (int y = -1; y < 8; y++)
                {
                    Copy4(buffer, (584) + y * 32 - 4, buffer, (584) + y * 32 + 4);
                    Copy4(buffer, (600) + y * 32 - 4, buffer, (600) + y * 32 + 4);
                }
            }

            // On the first row the top bytes keep the 127 fill from StartRow.
            if (row > 0)
            {
                Array.Copy(topY, column * 16, buffer, 8, 16);
                Array.Copy(topU, column * 8, buffer, 552, 8);
                Array.Copy(topV, column * 8, buffer, 568, 8);
            }

            int offset = row * 16 * yStride + column * 16;

            // PrepareTopRight must run after the top row is loaded and before the 4x4 search reads
            // top-right pixels.
            PrepareTopRight(column, row);
            int sub4Cost = EncodeSub4Blocks(offset);

            // Only blocks 0-15 and their modes are saved. Chroma is encoded after the choice is
            // made.
            byte[] savedPixels = new byte[256];
            SaveLuma(savedPixels);

            short[] savedCoefficients = new short[256];
            Array.Copy(coefficients, 0, savedCoefficients, 0, 256);

            int[] savedCounts = new int[16];
            Array.Copy(coefficientCounts, 0, savedCounts, 0, 16);

            byte[] savedModes = (byte[])sub4Modes.Clone();

            (int mb16Mode, int mb16Cost) = EncodeMb16(offset, column, row);

            // 4x4 mode is kept only when its cost is below seven eighths of the 16x16 cost.
            // Example: 800 * 8 = 6400 < 920 * 7 = 6440, so 4x4 wins. The long products keep the
            // comparison free of int overflow.
            bool useSub4 = sub4Cost * 8L < mb16Cost * 7L;
            if (useSub4)
            {
                RestoreLuma(savedPixels);
                Array.Copy(savedCoefficients, 0, coefficients, 0, 256);
                Array.Copy(savedCounts, 0, coefficientCounts, 0, 16);
                Array.Copy(savedModes, sub4Modes, 16);
            }

            // Chroma is coded after the luma choice. The bytes saved to topY below must be the
            // chosen luma reconstruction.
            int chromaMode = EncodeChroma(column, row);
            WriteModes(column, useSub4, mb16Mode, chromaMode);
            WriteResiduals(column, useSub4);
            // Saves the bottom reconstructed rows (luma row 15 and chroma row 7) as top neighbours
            // for the macroblock below.
            Array.Copy(buffer, 520, topY, column * 16, 16);
            Array.Copy(buffer, 808, topU, column * 8, 8);
            Array.Copy(buffer, 824, topV, column * 8, 8);
        }

        /// <summary>
        /// Sets the four pixels above and to the right of the macroblock. They are copied beside
        /// luma rows 3, 7 and 11, so the right-most 4x4 blocks of lower rows use the same top-right
        /// pixels.
        /// </summary>
        private void PrepareTopRight(int column, int row)
        {
            byte[] buffer = work;
            const int topRight = (24);

            if (row > 0)
            {
                // The last column has no macroblock to its right, so its own top row's last pixel
                // is repeated.
                if (column >= mbWidth - 1)
                {
                    byte last = topY[(column * 16) + 15];
                    buffer[topRight + 0] = last;
                    buffer[topRight + 1] = last;
                    buffer[topRight + 2] = last;
                    buffer[topRight + 3] = last;
                }
                else
                {
                    Array.Copy(topY, (column + 1) * 16, buffer, topRight, 4);
                }
            }

            // Offsets 152, 280 and 408 are column 24 of the buffer rows holding luma rows 3, 7 and
            // 11.
            Copy4(buffer, (topRight + 128), buffer, topRight);
            Copy4(buffer, (topRight + 256), buffer, topRight);
            Copy4(buffer, (topRight + 384), buffer, topRight);
        }

        /// <summary>
        /// Copies the 16x16 luma area out of the stride-32 work buffer. RestoreLuma reverses it.
        /// </summary>
        private void SaveLuma(byte[] target)
        {
            for (int y = 0; y < 16; y++)
            {
                Array.Copy(work, (40 + y * 32), target, y * 16, 16);
            }
        }

        private void RestoreLuma(byte[] source)
        {
            for (int y = 0; y < 16; y++)
            {
                Array.Copy(source, y * 16, work, (40 + y * 32), 16);
            }
        }

        /// <summary>
        /// Codes the 16 luma blocks in raster order. Each block is predicted from neighbours
        /// already rebuilt in the work buffer, so the order matters. Returns the summed prediction
        /// error of the chosen modes.
        /// </summary>
        private int EncodeSub4Blocks(int offset)
        {
            byte[] buffer = work;
            int total = 0;

            for (int block = 0; block < 16; block++)
            {
                int target = (40) + sub4Offsets[block];
                // Same block position in the padded luma plane, which uses yStride instead of 32.
                int source = (offset) + ((block & 3) << 2) + ((block >> 2) << 2) * yStride;

                int bestMode = 0;
                int bestCost = int.MaxValue;

                // Tries all ten 4x4 modes by sum of absolute differences. On a tie the lower mode
                // number is kept.
                for (int mode = 0; mode < 10; mode++)
                {
                    IntraPredictor.PredictSub4(mode, buffer, target);
                    int cost = SumAbsDiff(yPlane, source, yStride, buffer, target, BufferStride, 4);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestMode = mode;
                    }
                }

                // The search leaves mode 9's prediction in the buffer, so the best mode is
                // predicted again before the residual is taken.
                IntraPredictor.PredictSub4(bestMode, buffer, target);
                sub4Modes[block] = unchecked((byte)bestMode);
                total += bestCost;

                // The residual is taken against the prediction, and its level count is stored for
                // WriteCoefficients. AddResidual then rebuilds the block in place, so the next
                // block predicts from reconstructed pixels rather than source pixels.
                ResidualTransform.ForwardDct4(yPlane, source, yStride, buffer, target, BufferStride, residual, (block * 16));
                coefficientCounts[block] = ResidualTransform.Quantize(residual, (block * 16), coefficients.AsSpan((block * 16), 16), y1Dc, y1Ac, 0);

                AddResidual(residual, (block * 16), buffer, target);
            }

            return total;
        }

        /// <summary>
        /// Picks one prediction mode shared by U and V, using the sum of both planes' absolute
        /// differences. It then codes the four 4x4 blocks of each plane. Returns the mode before DC
        /// edge mapping, because that is the value WriteModes codes.
        /// </summary>
        private int EncodeChroma(int column, int row)
        {
            byte[] buffer = work;
            int offset = row * 8 * uvStride + column * 8;
            int bestMode = 0;
            int bestCost = int.MaxValue;

            for (int mode = 0; mode < 4; mode++)
            {
                // Mode 0 (DC) is replaced by an edge variant at the image's top or left border.
                int candidate = SelectDcMode(column, row, mode);
                IntraPredictor.PredictMb8(candidate, buffer, (584));
                IntraPredictor.PredictMb8(candidate, buffer, (600));
                int cost = SumAbsDiff(uPlane, offset, uvStride, buffer, (584), BufferStride, 8) + SumAbsDiff(vPlane, offset, uvStride, buffer, (600), BufferStride, 8);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestMode = mode;
                }
            }

            int chosen = SelectDcMode(column, row, bestMode);
            IntraPredictor.PredictMb8(chosen, buffer, (584));
            IntraPredictor.PredictMb8(chosen, buffer, (600));

            // blockOffset addresses the chroma plane, while chromaOffsets addresses the work
            // buffer. Levels go to blocks 16-19 for U and 20-23 for V.
            for (int block = 0; block < 4; block++)
            {
                int blockOffset = ((block & 1) << 2) + (((block >> 1) << 2) * uvStride);

                ResidualTransform.ForwardDct4(uPlane, offset + blockOffset, uvStride, buffer, (584) + chromaOffsets[block], BufferStride, residual, (16 + block) * 16);
                coefficientCounts[16 + block] = ResidualTransform.Quantize(residual, (16 + block) * 16, coefficients.AsSpan((16 + block) * 16, 16), uvDc, uvAc, 0);
                AddResidual(residual, (16 + block) * 16, buffer, (584) + chromaOffsets[block]);

                ResidualTransform.ForwardDct4(vPlane, offset + blockOffset, uvStride, buffer, (600) + chromaOffsets[block], BufferStride, residual, (20 + block) * 16);
                coefficientCounts[20 + block] = ResidualTransform.Quantize(residual, (20 + block) * 16, coefficients.AsSpan((20 + block) * 16, 16), uvDc, uvAc, 0);
                AddResidual(residual, (20 + block) * 16, buffer, (600) + chromaOffsets[block]);
            }

            return bestMode;
        }

        /// <summary>
        /// Writes one macroblock's modes to the first partition. It also updates the per-4x4 mode
        /// contexts that later macroblocks read.
        /// </summary>
        private void WriteModes(int column, bool useSub4, int lumaMode, int chromaMode)
        {
            int modeOffset = 4 * column;
            // A zero at probability 145 marks a 4x4-mode macroblock.
            modeEncoder.PutBit(!useSub4 ? 1 : 0, 145);

            if (useSub4)
            {
                for (int row = 0; row < 4; row++)
                {
                    int leftMode = leftModes[row];

                    for (int col = 0; col < 4; col++)
                    {
                        // Each (top, left) pair of modes selects nine tree probabilities. Example:
                        // top 2 and left 1 give (20 + 1) * 9 = 189.
                        int context = (topModes[modeOffset + col] * 10 + leftMode) * 9;
                        byte mode = sub4Modes[row * 4 + col];

                        WriteSub4Mode(context, (int)(mode));
                        topModes[modeOffset + col] = mode;
                        leftMode = mode;
                    }

                    leftModes[row] = unchecked((byte)leftMode);
                }
            }
            else
            {
                // Two-bit tree: mode 0 → 00, 2 → 01, 3 → 10, any other → 11.
                switch (lumaMode)
                {
                    case 0:
                        modeEncoder.PutBit(0, 156);
                        modeEncoder.PutBit(0, 163);
                        break;
                    case 2:
                        modeEncoder.PutBit(0, 156);
                        modeEncoder.PutBit(1, 163);
                        break;
                    case 3:
                        modeEncoder.PutBit(1, 156);
                        modeEncoder.PutBit(0, 128);
                        break;
                    default:
                        modeEncoder.PutBit(1, 156);
                        modeEncoder.PutBit(1, 128);
                        break;
                }

                // After a 16x16 macroblock, every 4x4 context position holds the luma mode number
                // itself.
                for (int i = 0; i < 4; i++)
                {
                    topModes[modeOffset + i] = unchecked((byte)lumaMode);
                    leftModes[i] = unchecked((byte)lumaMode);
                }
            }

            // Tree: mode 0 → 0, 2 → 10, 1 → 111, any other → 110.
            switch (chromaMode)
            {
                case 0:
                    modeEncoder.PutBit(0, 142);
                    break;
                case 2:
                    modeEncoder.PutBit(1, 142);
                    modeEncoder.PutBit(0, 114);
                    break;
                case 1:
                    modeEncoder.PutBit(1, 142);
                    modeEncoder.PutBit(1, 114);
                    modeEncoder.PutBit(1, 183);
                    break;
                default:
                    modeEncoder.PutBit(1, 142);
                    modeEncoder.PutBit(1, 114);
                    modeEncoder.PutBit(0, 183);
                    break;
            }
        }

        /// <summary>
        /// Walks a nine-node binary tree, one probability per node, from the context's nine
        /// entries. Example: mode 4 writes 1, 1, 1 at nodes 0-2, then 0 at node 3, 1 at node 4 and
        /// 0 at node 5.
        /// </summary>
        private void WriteSub4Mode(int context, int mode)
        {
            ReadOnlySpan<byte> probabilities = EncoderTables.Sub4ModeProbabilities();

            if (mode == 0)
            {
                modeEncoder.PutBit(0, probabilities[context]);
                return;
            }

            modeEncoder.PutBit(1, probabilities[context]);
            if (mode == 1)
            {
                modeEncoder.PutBit(0, probabilities[context + 1]);
                return;
            }

            modeEncoder.PutBit(1, probabilities[context + 1]);
            if (mode == 2)
            {
                modeEncoder.PutBit(0, probabilities[context + 2]);
                return;
            }

            modeEncoder.PutBit(1, probabilities[context + 2]);
            if (mode >= 3 && mode <= 5)
            {
                modeEncoder.PutBit(0, probabilities[context + 3]);
                if (mode == 3)
                {
                    modeEncoder.PutBit(0, probabilities[context + 4]);
                    return;
                }

                modeEncoder.PutBit(1, probabilities[context + 4]);
                modeEncoder.PutBit((mode != 4) ? 1 : 0, probabilities[context + 5]);
                return;
            }

            modeEncoder.PutBit(1, probabilities[context + 3]);
            if (mode == 6)
            {
                modeEncoder.PutBit(0, probabilities[context + 6]);
                return;
            }

            modeEncoder.PutBit(1, probabilities[context + 6]);
            if (mode == 7)
            {
                modeEncoder.PutBit(0, probabilities[context + 7]);
                return;
            }

            modeEncoder.PutBit(1, probabilities[context + 7]);
            modeEncoder.PutBit((mode != 8) ? 1 : 0, probabilities[context + 8]);
        }

        /// <summary>
        /// Writes every block's tokens and passes the non-zero flags between neighbours. Each
        /// block's context counts how many of its top and left neighbours had coefficients, from 0
        /// to 2.
        /// </summary>
        private void WriteResiduals(int column, bool useSub4)
        {
            int left = nonZeroContext[0];
            int top = nonZeroContext[column + 1];
            int type;
            int first;
            int topBits;
            int leftBits;
            int block;
            uint newTop;
            uint newLeft;

            // For a 16x16 macroblock, the DC block 24 goes first with its own context. Luma blocks
            // then start at position 1, and they use type 0 instead of type 3.
            if (!useSub4)
            {
                int dcContext = ((dcNonZeroContext[column + 1] != 0 ? 1 : 0) + ((dcNonZeroContext[0] != 0 ? 1 : 0)));
                int hasDc = WriteCoefficients(1, dcContext, 24, 0) > 0 ? 1 : 0;
                dcNonZeroContext[0] = unchecked((int)hasDc);
                dcNonZeroContext[column + 1] = unchecked((int)hasDc);
                first = 1;
                type = 0;
            }
            else
            {
                first = 0;
                type = 3;
            }

            topBits = top & 15;
            leftBits = left & 15;
            block = 0;

            // topBits works as a shift register. Each block reads bit 0 and pushes its own flag in
            // at bit 7. After four columns the row's flags sit at bits 4-7, and >> 4 makes them
            // the top context of the next row.
            for (int row = 0; row < 4; row++)
            {
                int nonZero = leftBits & 1;

                for (int col = 0; col < 4; col++)
                {
                    int context = nonZero + (topBits & 1);
                    // A luma block counts as non-zero only if a level was coded past its first
                    // position.
                    nonZero = (WriteCoefficients(type, context, block, first) > first) ? 1 : 0;
                    topBits = (topBits >> 1) | (nonZero << 7);
                    block++;
                }

                topBits >>= 4;
                // The row's last flag (its right-most block) is pushed in at bit 7. After four
                // rows, >> 4 leaves the right column's flags in bits 0-3.
                leftBits = ((leftBits >> 1) | (nonZero << 7));
            }

            newTop = unchecked((uint)topBits);
            newLeft = unchecked((uint)(leftBits >> 4));

            // Same register scheme on 2x2 blocks: plane 0 is U (context bits 4-5) and plane 2 is V
            // (bits 6-7).
            for (int plane = 0; plane < 4; plane += 2)
            {
                topBits = top >> (4 + plane);
                leftBits = left >> (4 + plane);

                for (int row = 0; row < 2; row++)
                {
                    int nonZero = leftBits & 1;

                    for (int col = 0; col < 2; col++)
                    {
                        int context = nonZero + (topBits & 1);
                        nonZero = (WriteCoefficients(2, context, (16 + (plane << 1) + (row << 1) + col), 0) > 0) ? 1 : 0;
                        topBits = (topBits >> 1) | (nonZero << 3);
                    }

                    topBits >>= 2;
                    leftBits = ((leftBits >> 1) | (nonZero << 5));
                }

                // Puts the bottom flags back at bits 4-5 or 6-7. leftBits & 240 keeps the two
                // right-column flags at bits 4-5 before the shift.
                newTop |= unchecked((uint)((topBits << 4) << plane));
                newLeft |= unchecked((uint)((leftBits & 240) << plane));
            }

            nonZeroContext[column + 1] = unchecked((int)newTop);
            nonZeroContext[0] = unchecked((int)newLeft);
        }

        /// <summary>
        /// Codes levels from `first` with a token tree. After each token the probability set
        /// changes with the position and the size of the previous level. Returns the position where
        /// end-of-block was coded, or 16 if none was coded.
        /// </summary>
        private int WriteCoefficients(int type, int context, int block, int first)
        {
            Span<short> levels = coefficients.AsSpan((block * 16), 16);
            int last = coefficientCounts[block] - 1;
            ReadOnlySpan<byte> probabilities = EncoderTables.CoefficientProbabilities();
            int index = EncoderTables.ProbabilityIndex(type, first, context);

            for (int position = first; position < 16; position++)
            {
                // End-of-block is coded only at a new token or after a non-zero level. Example:
                // count 0 with first 1 returns 1 at once.
                if (position > last)
                {
                    tokenEncoder.PutBit(0, probabilities[index]);
                    return position;
                }

                tokenEncoder.PutBit(1, probabilities[index]);
                // After a zero no end-of-block bit is written. Each zero moves to the next
                // position with context 0.
                while (levels[position] == 0)
                {
                    tokenEncoder.PutBit(0, probabilities[index + 1]);
                    position++;
                    index = EncoderTables.ProbabilityIndex(type, position, 0);
                }

                tokenEncoder.PutBit(1, probabilities[index + 1]);
                short level = levels[position];
                int magnitude = (level < 0) ? -level : level;

                // Magnitude 1 takes one bit, then a sign at an even probability. The next context
                // is 1 after a one and 2 after larger levels.
                if (magnitude == 1)
                {
                    tokenEncoder.PutBit(0, probabilities[index + 2]);
                    tokenEncoder.PutBit(((level < 0) ? 1 : 0), 128);
                    index = EncoderTables.ProbabilityIndex(type, position + 1, 1);
                }
                else
                {
                    tokenEncoder.PutBit(1, probabilities[index + 2]);
                    WriteLargeLevel(magnitude, index);
                    tokenEncoder.PutBit(((level < 0) ? 1 : 0), 128);
                    index = EncoderTables.ProbabilityIndex(type, position + 1, 2);
                }
            }

            return 16;
        }

        /// <summary>
        /// Codes magnitudes from 2 up. They are 2 alone, 3-4 and 5-6 with one extra bit, 7-10 with
        /// two, or one of four categories with table-driven extra bits.
        /// </summary>
        private void WriteLargeLevel(int magnitude, int index)
        {
            ReadOnlySpan<byte> probabilities = EncoderTables.CoefficientProbabilities();
            if (magnitude <= 4)
            {
                tokenEncoder.PutBit(0, probabilities[index + 3]);
                if (magnitude == 2)
                {
                    tokenEncoder.PutBit(0, probabilities[index + 4]);
                }
                else
                {
                    tokenEncoder.PutBit(1, probabilities[index + 4]);
                    tokenEncoder.PutBit((magnitude - 3), probabilities[index + 5]);
                }

                return;
            }

            tokenEncoder.PutBit(1, probabilities[index + 3]);
            // For 5-6 the extra bit is magnitude - 5. For 7-10 the value magnitude - 7 is split
            // into two bits.
            if (magnitude <= 10)
            {
                tokenEncoder.PutBit(0, probabilities[index + 6]);
                if (magnitude <= 6)
                {
                    tokenEncoder.PutBit(0, probabilities[index + 7]);
                    tokenEncoder.PutBit((magnitude - 5), 159);
                }
                else
                {
                    tokenEncoder.PutBit(1, probabilities[index + 7]);
                    tokenEncoder.PutBit((magnitude - 7) >> 1, 165);
                    tokenEncoder.PutBit((magnitude - 7) & 1, 145);
                }

                return;
            }

            tokenEncoder.PutBit(1, probabilities[index + 6]);
            int category = 0;
            // Category bases are 3 + (8 << category), which gives 11, 19, 35 and 67. Example: 40
            // passes 19 and 35 but not 67, so category 2 is coded as bits 1, 0 with extra 40 - 35
            // = 5.
            for (; category < 3 && magnitude >= (3 + (8 << (category + 1))); category++) { }

            int highBit = (category >> 1) & 1;
            int lowBit = category & 1;
            tokenEncoder.PutBit(highBit, probabilities[index + 8]);
            tokenEncoder.PutBit(lowBit, probabilities[(index + 9) + highBit]);

            byte[] extraProbabilities = EncoderTables.CategoryProbabilities[category];
            int extra = magnitude - (3 + (8 << category));
            // Extra bits go most significant first, each with its own probability.
            for (int bit = 0; bit < extraProbabilities.Length; bit++)
            {
                tokenEncoder.PutBit((extra >> (extraProbabilities.Length - 1 - bit)) & 1, extraProbabilities[bit]);
            }
        }

        /// <summary>
        /// Two-pass inverse Walsh-Hadamard transform with rounding (+3, &gt;&gt; 3). Its sixteen
        /// outputs land every 16 entries, at the DC slot of each 4x4 block's group of sixteen
        /// values.
        /// </summary>
        private static void InverseWalsh(short[] input, short[] output)
        {
            Span<int> temp = stackalloc int[16];

            for (int i = 0; i < 4; i++)
            {
                int sum0 = input[0 + i] + input[12 + i];
                int sum1 = input[4 + i] + input[8 + i];
                int diff1 = input[4 + i] - input[8 + i];
                int diff0 = input[0 + i] - input[12 + i];

                temp[i + 0] = sum0 + sum1;
                temp[i + 8] = sum0 - sum1;
                temp[i + 4] = diff0 + diff1;
                temp[i + 12] = diff0 - diff1;
            }

            int target = 0;
            for (int i = 0; i < 4; i++)
            {
                int rounded = temp[i * 4 + 0] + 3;
                int sum0 = rounded + temp[i * 4 + 3];
                int sum1 = temp[i * 4 + 1] + temp[i * 4 + 2];
                int diff1 = temp[i * 4 + 1] - temp[i * 4 + 2];
                int diff0 = rounded - temp[i * 4 + 3];

                output[target + 0] = unchecked((short)((sum0 + sum1) >> 3));
                output[target + 16] = unchecked((short)((diff0 + diff1) >> 3));
                output[target + 32] = unchecked((short)((sum0 - sum1) >> 3));
                output[target + 48] = unchecked((short)((diff0 - diff1) >> 3));

                target += 64;
            }
        }

        /// <summary>
        /// When all sixteen values are zero the prediction stays as it is, so the transform is
        /// skipped.
        /// </summary>
        private static void AddResidual(short[] levels, int start, byte[] buffer, int offset)
        {
            for (int i = 0; i < 16; i++)
            {
                if (levels[start + i] != 0)
                {
                    InverseDct(levels, start, buffer, offset);
                    return;
                }
            }
        }

        /// <summary>
        /// Fixed-point multiplies by about 1.3066 (1 + 20091 / 65536) and about 0.5412 (35468 /
        /// 65536).
        /// </summary>
        private static int MulK1(int value)
        {
            return (((value * 20091) >> 16)) + value;
        }

        private static int MulK2(int value)
        {
            return (value * 35468) >> 16;
        }

        /// <summary>
        /// Inverse 4x4 DCT. The first pass goes down each column of levels and stores them as rows
        /// of temp. The second pass reads across those and adds the result, rounded with +4 and
        /// &gt;&gt; 3, onto the prediction in the buffer.
        /// </summary>
        private static void InverseDct(short[] levels, int start, byte[] buffer, int offset)
        {
            Span<int> temp = stackalloc int[16];

            int index = 0;
            for (int i = 0; i < 4; i++)
            {
                int even0 = levels[start + 0] + levels[start + 8];
                int even1 = levels[start + 0] - levels[start + 8];
                int odd1 = MulK2(levels[start + 4]) - MulK1(levels[start + 12]);
                int odd0 = MulK1(levels[start + 4]) + MulK2(levels[start + 12]);

                temp[index + 0] = even0 + odd0;
                temp[index + 1] = even1 + odd1;
                temp[index + 2] = even1 - odd1;
                temp[index + 3] = even0 - odd0;

                index += 4;
                start++;
            }

            index = 0;
            for (int i = 0; i < 4; i++)
            {
                // Each output row moves offset down one buffer row (stride 32), so StorePixel is
                // always called with y = 0.
                int rounded = temp[index + 0] + 4;
                int even0 = rounded + temp[index + 8];
                int even1 = rounded - temp[index + 8];
                int odd1 = MulK2(temp[index + 4]) - MulK1(temp[index + 12]);
                int odd0 = MulK1(temp[index + 4]) + MulK2(temp[index + 12]);

                StorePixel(buffer, offset, 0, 0, even0 + odd0);
                StorePixel(buffer, offset, 1, 0, even1 + odd1);
                StorePixel(buffer, offset, 2, 0, even1 - odd1);
                StorePixel(buffer, offset, 3, 0, even0 - odd0);

                index++;
                offset += 32;
            }
        }

        /// <summary>
        /// Adds the scaled value to the predicted pixel and clamps the sum with
        /// IntraPredictor.Clamp.
        /// </summary>
        private static void StorePixel(byte[] buffer, int offset, int x, int y, int value)
        {
            int index = offset + (x + y * 32);
            buffer[index] = unchecked((byte)IntraPredictor.Clamp(buffer[index] + (value >> 3)));
        }

        /// <summary>
        /// Only mode 0 is remapped: no left column and no top row gives DcNoTopLeft, a missing left
        /// column alone gives DcNoLeft, and a missing top row alone gives DcNoTop.
        /// </summary>
        private static int SelectDcMode(int column, int row, int mode)
        {
            if (mode == 0)
            {
                if (column == 0)
                {
                    if (row != 0)
                    {
                        return DcNoLeft;
                    }

                    return DcNoTopLeft;
                }

                if (row != 0)
                {
                    return DcPred;
                }

                return DcNoTop;
            }

            return mode;
        }

        /// <summary>
        /// Sum of absolute differences over a size x size square, where each side has its own
        /// stride.
        /// </summary>
        private static int SumAbsDiff(byte[] source, int sourceOffset, int sourceStride, byte[] predicted, int predictedOffset, int predictedStride, int size)
        {
            int sum = 0;

            for (int y = 0; y < size; y++)
            {
                int sourceRow = (sourceOffset) + y * sourceStride;
                int predictedRow = (predictedOffset) + y * predictedStride;
                for (int x = 0; x < size; x++)
                {
                    int difference = source[sourceRow + x] - predicted[predictedRow + x];
                    sum += (difference < 0) ? -difference : difference;
                }
            }

            return sum;
        }

        private static void Fill(byte[] buffer, int offset, byte value, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] = value;
            }
        }

        private static void Copy4(byte[] target, int targetOffset, byte[] source, int sourceOffset)
        {
            target[targetOffset + 0] = source[sourceOffset + 0];
            target[targetOffset + 1] = source[sourceOffset + 1];
            target[targetOffset + 2] = source[sourceOffset + 2];
            target[targetOffset + 3] = source[sourceOffset + 3];
        }
    }
}
