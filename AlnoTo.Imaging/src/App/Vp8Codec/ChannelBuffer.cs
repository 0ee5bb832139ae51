/*
 * Holds one channel of integer samples as a flat row-major array, with a width, a height and two
 * shift values carried alongside. Both the constructor and Resize reject negative sizes and areas
 * above 2^30 samples before allocating, so width * height always fits in an int. Resize replaces
 * the array with a new zero-filled one and does not keep the old samples.
 */
using System.IO;

namespace App.Vp8Codec;

internal sealed class ChannelBuffer
{
    public ChannelBuffer(int width, int height, int hShift = 0, int vShift = 0)
    {
        // The area is multiplied in long so that, for example, 40000 by 30000 (1.2 billion) is
        // caught here instead of wrapping in int arithmetic.
        if (width < 0 || height < 0 || (long)width * (long)height > 1073741824L)
        {
            throw new InvalidDataException(Resources.Messages.InvalidChannelSize());
        }

        Width = width;
        Height = height;
        HShift = hShift;
        VShift = vShift;
        Samples = new int[width * height];
    }

    public int Width
    {
        get
        {
            return width;
        }
        private set
        {
            width = value;
        }
    }

    public int Height
    {
        get
        {
            return height;
        }
        private set
        {
            height = value;
        }
    }

    public int HShift
    {
        get
        {
            return hShift;
        }
        set
        {
            hShift = value;
        }
    }

    public int VShift
    {
        get
        {
            return vShift;
        }
        set
        {
            vShift = value;
        }
    }

    public int[] Samples
    {
        get
        {
            return samples;
        }
        private set
        {
            samples = value;
        }
    }

    public void Resize(int newWidth, int newHeight)
    {
        if (newWidth < 0 || newHeight < 0 || (long)newWidth * (long)newHeight > 1073741824L)
        {
            throw new InvalidDataException(Resources.Messages.InvalidChannelSize());
        }

        Width = newWidth;
        Height = newHeight;
        Samples = new int[newWidth * newHeight];
    }

    /// <summary>
    /// The sample at (x, y) sits at RowOffset(y) + x; row is not range-checked.
    /// </summary>
    public int RowOffset(int row)
    {
        return row * Width;
    }

    private int width;

    private int height;

    private int hShift;

    private int vShift;

    private int[] samples;
}
