/*
 * Converts RGB samples to YCbCr, either from 8-bit input with integer arithmetic or from 16-bit
 * input scaled to a chosen bit depth, and averages a plane down to a subsampled grid.
 */
using System;
using AlnoTo.Imaging;

namespace App.Vp8Codec;

/// <summary>
/// Colour-space conversion and chroma subsampling helpers.
/// </summary>
internal static class ColorMath
{
    /// <summary>Converts 8-bit RGB to 8-bit YCbCr using 16-bit fixed-point coefficients.</summary>
    internal static (int Y, int Cb, int Cr) RgbToYCbCr(int r, int g, int b)
    {
        // The weights are scaled by 65536: the Y weights sum to 65536 and each chroma row sums to
        // zero, so white gives Y 255 and grey gives Cb = Cr = 128. Pure red gives Y 76 and Cr 256,
        // which is clamped to 255.
        int y = Math.Clamp((19595 * r + 38470 * g + 7471 * b + 32768) >> 16, 0, 255);
        int cb = Math.Clamp(128 + ((-11056 * r - 21712 * g + 32768 * b + 32768) >> 16), 0, 255);
        int cr = Math.Clamp(128 + ((32768 * r - 27440 * g - 5328 * b + 32768) >> 16), 0, 255);
        return (y, cb, cr);
    }

    /// <summary>Converts 16-bit RGB to YCbCr at the given bit depth.</summary>
    internal static (int Y, int Cb, int Cr) RgbToScaledYCbCr(int r, int g, int b, int bitDepth)
    {
        // For 10 bits, max is 1023 and mid is 512, and scale maps the 0..65535 input onto 0..1023.
        int max = (1 << bitDepth) - 1;
        double scale = max / 65535d;
        int mid = 1 << (bitDepth - 1);

        // Grey input skips the floating-point path, so chroma is exactly mid.
        if (r == g && g == b)
            return (Rgba64Image.ToDepth(r, bitDepth), mid, mid);

        double luma = 0.299 * r + 0.587 * g + 0.114 * b;
        double blueDiff = (b - luma) / 1.772;
        double redDiff = (r - luma) / 1.402;

        int y = Math.Clamp((int)Math.Round(luma * scale, MidpointRounding.AwayFromZero), 0, max);
        int cb = Math.Clamp(mid + (int)Math.Round(blueDiff * scale, MidpointRounding.AwayFromZero), 0, max);
        int cr = Math.Clamp(mid + (int)Math.Round(redDiff * scale, MidpointRounding.AwayFromZero), 0, max);
        return (y, cb, cr);
    }

    /// <summary>Averages a plane over boxes of (1 + hShift) x (1 + vShift) samples.</summary>
    internal static int[] BoxDownsample(int[] plane, int width, int height, int hShift, int vShift)
    {
        // The output size rounds up, so a width of 5 with hShift 1 gives 3 columns.
        int outWidth = (width + hShift) >> hShift;
        int outHeight = (height + vShift) >> vShift;
        int count = (1 + hShift) * (1 + vShift);
        int[] result = new int[outWidth * outHeight];

        for (int outY = 0; outY < outHeight; outY++)
        {
            for (int outX = 0; outX < outWidth; outX++)
            {
                int sum = 0;
                for (int dy = 0; dy <= vShift; dy++)
                {
                    // Positions past the last row or column are clamped to it, so the last box of
                    // an odd-sized plane repeats its edge samples.
                    int y = Math.Min((outY << vShift) + dy, height - 1);
                    for (int dx = 0; dx <= hShift; dx++)
                    {
                        int x = Math.Min((outX << hShift) + dx, width - 1);
                        sum += plane[y * width + x];
                    }
                }
                // Adding half the count rounds to nearest: a 2x2 box of 10, 11, 11, 11 sums to 43,
                // and (43 + 2) / 4 = 11.
                result[outY * outWidth + outX] = (sum + count / 2) / count;
            }
        }

        return result;
    }
}
