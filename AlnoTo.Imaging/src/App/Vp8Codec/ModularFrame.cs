/*
 * Groups the channels, the transform list and the size settings that the modular decoder fills and
 * reads for one group. Width, Height and GroupSize can be set only at creation, and GroupSize
 * falls back to 8 when it is not set. The Channels list object never changes, but its contents
 * can.
 */
using System.Collections.Generic;

namespace App.Vp8Codec;

internal sealed class ModularFrame
{
    public int Width
    {
        get
        {
            return width;
        }
        init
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
        init
        {
            height = value;
        }
    }

    public int GroupSize
    {
        get
        {
            return groupSize;
        }
        init
        {
            groupSize = value;
        }
    }

    public List<ChannelBuffer> Channels
    {
        get
        {
            return channels;
        }
    }

    /// <summary>
    /// Channels at an index at or above Pass stop decoding when they exceed the size limit;
    /// channels below it are decoded regardless of size.
    /// </summary>
    public int Pass
    {
        get
        {
            return pass;
        }
        set
        {
            pass = value;
        }
    }

    public List<ModularTransform> Transforms
    {
        get
        {
            return transforms;
        }
        set
        {
            transforms = value;
        }
    }

    private readonly int width;

    private readonly int height;

    private readonly int groupSize = 8;

    private readonly List<ChannelBuffer> channels = new List<ChannelBuffer>();

    private int pass;

    private List<ModularTransform> transforms = new List<ModularTransform>();
}
