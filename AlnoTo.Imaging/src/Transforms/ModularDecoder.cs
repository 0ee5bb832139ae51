/*
 * Reads a modular group from the bit reader: a header of transforms and predictor parameters, then
 * an optional local tree and entropy code, then each decodable channel sample by sample.
 * DecodeGroup drives the flow, while ReadHeader and ReadTransform consume header fields in strict
 * stream order. DecodeChannel builds a property vector for each pixel and walks the tree with
 * FindLeaf to choose a context and predictor, then adds the decoded residual. Channels are decoded
 * in index order, so FillPreviousChannelProperties reads earlier channels that are already
 * complete.
 */
using App.Vp8Codec;
using AlnoTo.Imaging;
using System.IO;

namespace Transforms;

internal static class ModularDecoder
{
    /// <summary>
    /// These match the literal 16 and 4 used in GetPropertyCount, DecodeChannel and
    /// FillPreviousChannelProperties.
    /// </summary>
    public const int BasePropertyCount = 16;
    public const int PropertyGroupSize = 4;
    private const int RevisionNumber = 2;
    private const int MaxPropertyLimit = 15;

    /// <summary>
    /// Transforms go to Renderer.Apply in header order before the channel list is inspected, so the
    /// counts and sizes below reflect the list after those calls. The method returns early without
    /// reading a tree when there are no channels or none with nonzero area.
    /// </summary>
    public static DecoderState DecodeGroup(JpegXlBitReader reader, ModularFrame frame, int groupIndex, MaxSampleValueHolder maxSize, System.Collections.Generic.List<BlockNode> globalerBaum, DecodingContext globalerCode)
    {
        DecoderState state = ReadHeader(reader);
        frame.Transforms = state.Items;
        foreach (ModularTransform transform in state.Items)
        {
            Renderer.Apply(frame, transform);
        }

        if (frame.Channels.Count == 0)
        {
            return state;
        }

        int channelCount = 0;
        int maxWidth = 0;
        for (int i = 0; i < frame.Channels.Count; i++)
        {
            ChannelBuffer channel = frame.Channels[i];
            // Breaking here also drops every later channel. The same condition appears in the two
            // loops below, so all three loops see the same set of channels.
            if (i >= frame.Pass && (channel.Width > maxSize.Limit || channel.Height > maxSize.Limit))
            {
                break;
            }

            if (channel.Width != 0 && channel.Height != 0)
            {
                // maxWidth sizes the SymbolReader; zero-area channels are neither counted nor
                // decoded.
                maxWidth = System.Math.Max(maxWidth, channel.Width);
                channelCount++;
            }
        }

        if (channelCount == 0)
        {
            return state;
        }

        System.Collections.Generic.List<BlockNode> tree;
        DecodingContext code;
        // When the header flag is false, the group carries its own tree and code; otherwise it
        // must reuse the global ones, which must be present and non-empty.
        if (!state.IsEnabled)
        {
            long treeLimit = 1024L;
            for (int i = 0; i < frame.Channels.Count; i++)
            {
                ChannelBuffer channel = frame.Channels[i];
                if (i >= frame.Pass && (channel.Width > maxSize.Limit || channel.Height > maxSize.Limit))
                {
                    break;
                }

                // The tree size limit is 1024 plus the total area of the channels before the
                // cutoff, capped at 1048576. For example, two 256x256 channels give 1024 + 131072
                // = 132096, and zero-area channels add nothing.
                treeLimit += (long)channel.Width * (long)channel.Height;
            }

            treeLimit = System.Math.Min(1048576L, treeLimit);
            tree = TreeReader.ReadTree(reader, treeLimit);
            // The code asks for (tree.Count + 1) / 2 contexts, for example 4 for 7 nodes, which is
            // the leaf count of a tree whose inner nodes all have two children.
            code = EntropyCodeReader.Read(reader, (tree.Count + 1) / 2, false);
        }
        else
        {
            if (globalerBaum == null || globalerCode == null || globalerBaum.Count == 0)
            {
                throw new InvalidDataException(Resources.Messages.MissingGlobalTree());
            }

            tree = globalerBaum;
            code = globalerCode;
        }

        // One SymbolReader is shared by all channels of the group, so its state carries across
        // channels and is checked once after the last one.
        SymbolReader symbols = new SymbolReader(code, reader, maxWidth);
        for (int i = 0; i < frame.Channels.Count; i++)
        {
            ChannelBuffer channel = frame.Channels[i];
            if (i >= frame.Pass && (channel.Width > maxSize.Limit || channel.Height > maxSize.Limit))
            {
                break;
            }

            if (channel.Width != 0 && channel.Height != 0)
            {
                DecodeChannel(reader, symbols, code, tree, state.Config, frame, i, groupIndex);
                // This check runs after each channel, so reading past the end of the data fails at
                // the channel that caused it.
                if (!reader.IsInBounds())
                {
                    throw new InvalidDataException(Resources.Messages.ReaderOverrun());
                }
            }
        }

        if (!symbols.CheckFinalState())
        {
            throw new InvalidDataException(Resources.Messages.InvalidFinalState());
        }

        return state;
    }

    /// <summary>
    /// Reads, in this order: the flag that selects the global tree, the predictor parameters, the
    /// transform count, and then each transform.
    /// </summary>
    private static DecoderState ReadHeader(JpegXlBitReader reader)
    {
        DecoderState created = new DecoderState
        {
            IsEnabled = reader.ReadBool()
        };
        DecoderState state = created;
        state.Config = PredictorParameters.ReadParameters(reader);
        uint count = reader.ReadU32(JpegXlU32Distribution.Value(0u), JpegXlU32Distribution.Value(1u), JpegXlU32Distribution.BitsWithOffset(4, 2u), JpegXlU32Distribution.BitsWithOffset(8, 18u));
        if (count > 273u)
        {
            throw new InvalidDataException(Resources.Messages.TooManyTransformsPrefix() + count + Resources.Messages.TooManyTransformsSuffix());
        }

        for (uint i = 0u; i < count; i++)
        {
            state.Items.Add(ReadTransform(reader));
        }

        return state;
    }

    private static ModularTransform ReadTransform(JpegXlBitReader reader)
    {
        uint id = reader.ReadU32(JpegXlU32Distribution.Value(0u), JpegXlU32Distribution.Value(1u), JpegXlU32Distribution.Value(2u), JpegXlU32Distribution.Value(3u));
        // The id can only be one of the four listed values, and 3 is rejected here, so Kind is
        // built from 0, 1 or 2 only.
        if (id == 3u)
        {
            throw new InvalidDataException(Resources.Messages.InvalidTransformId());
        }

        ModularTransform created = new ModularTransform();
        created.Kind = (TransformKind)(int)id;
        ModularTransform transform = created;
        // Rct and Palette both start with a first-channel value. The reads that follow depend on
        // the kind and must stay in this order to match the stream.
        if (transform.Kind == TransformKind.Rct || transform.Kind == TransformKind.Palette)
        {
            transform.FirstChannel = (int)ReadBeginChannel(reader);
        }

        if (transform.Kind == TransformKind.Rct)
        {
            transform.ShiftCount = (int)reader.ReadU32(JpegXlU32Distribution.Value(6u), JpegXlU32Distribution.Bits(2), JpegXlU32Distribution.BitsWithOffset(4, 2u), JpegXlU32Distribution.BitsWithOffset(6, 10u));
            // Values from 42 upward are rejected.
            if (transform.ShiftCount >= 42)
            {
                throw new InvalidDataException(Resources.Messages.InvalidRctType());
            }
        }

        if (transform.Kind == TransformKind.Palette)
        {
            transform.ResidualMode = (int)reader.ReadU32(JpegXlU32Distribution.Value(1u), JpegXlU32Distribution.Value(3u), JpegXlU32Distribution.Value(4u), JpegXlU32Distribution.BitsWithOffset(13, 1u));
            transform.PaletteColors = (int)reader.ReadU32(JpegXlU32Distribution.BitsWithOffset(8, 0u), JpegXlU32Distribution.BitsWithOffset(10, 256u), JpegXlU32Distribution.BitsWithOffset(12, 1280u), JpegXlU32Distribution.BitsWithOffset(16, 5376u));
            transform.RctType = (int)reader.ReadU32(JpegXlU32Distribution.Value(0u), JpegXlU32Distribution.BitsWithOffset(8, 1u), JpegXlU32Distribution.BitsWithOffset(10, 257u), JpegXlU32Distribution.BitsWithOffset(16, 1281u));
            // This is a raw 4-bit field; 14 and 15 are rejected, so PredictorKind stays within
            // 0..13.
            uint predictor = reader.Read(4);
            if (predictor > 13u)
            {
                throw new InvalidDataException(Resources.Messages.InvalidPredictor());
            }

            transform.PredictorKind = (PredictorId)(int)predictor;
        }

        if (transform.Kind == TransformKind.Squeeze)
        {
            uint steps = reader.ReadU32(JpegXlU32Distribution.Value(0u), JpegXlU32Distribution.BitsWithOffset(4, 1u), JpegXlU32Distribution.BitsWithOffset(6, 9u), JpegXlU32Distribution.BitsWithOffset(8, 41u));
            // A count above 296 is rejected before any rule is read.
            if (steps > 296u)
            {
                throw new InvalidDataException(Resources.Messages.TooManySqueezeSteps());
            }

            for (uint i = 0u; i < steps; i++)
            {
                System.Collections.Generic.List<TreeRule> rules = transform.Rules;
                // An object initializer evaluates in written order, so UsePredictor takes the
                // first bit and UseOffset the second.
                TreeRule rule = new TreeRule
                {
                    UsePredictor = reader.ReadBool(),
                    UseOffset = reader.ReadBool()
                };
                rule.Predictor = (int)ReadBeginChannel(reader);
                rule.Multiplier = (int)reader.ReadU32(JpegXlU32Distribution.Value(1u), JpegXlU32Distribution.Value(2u), JpegXlU32Distribution.Value(3u), JpegXlU32Distribution.BitsWithOffset(4, 4u));
                rules.Add(rule);
            }
        }

        return transform;
    }

    private static uint ReadBeginChannel(JpegXlBitReader reader)
    {
        return reader.ReadU32(JpegXlU32Distribution.Bits(3), JpegXlU32Distribution.BitsWithOffset(6, 8u), JpegXlU32Distribution.BitsWithOffset(10, 72u), JpegXlU32Distribution.BitsWithOffset(13, 1096u));
    }

    /// <summary>
    /// Decodes one channel in raster order. For each pixel it fills properties 0..14 from position
    /// and neighbours, lets the weighted predictor work at index 15, appends values from earlier
    /// channels, and then picks a leaf. The sample is residual * leaf.Multiplier + leaf.Offset +
    /// the leaf predictor's output, truncated to int. For example, residual 3, multiplier 2, offset
    /// 0 and prediction 10 give 16.
    /// </summary>
    private static void DecodeChannel(JpegXlBitReader reader, SymbolReader symbols, DecodingContext code, System.Collections.Generic.List<BlockNode> tree, PredictorParameters parameters, ModularFrame frame, int channelIndex, int groupIndex)
    {
        ChannelBuffer channel = frame.Channels[channelIndex];
        if (tree.Count == 0)
        {
            throw new InvalidDataException(Resources.Messages.EmptyTree());
        }

        int propertyCount = GetPropertyCount(tree);
        int[] properties = new int[propertyCount];
        int extraCount = propertyCount - 16;
        // The buffer holds width * extraCount values. It is empty when there are no extra
        // properties, and width 0 is treated as 1.
        int[] previous = new int[System.Math.Max(1, channel.Width) * System.Math.Max(0, extraCount)];
        // A new weighted predictor is made for each channel, so its error state never spans
        // channels.
        WeightedPredictor weighted = new WeightedPredictor(parameters, channel.Width);
        for (int y = 0; y < channel.Height; y++)
        {
            FillPreviousChannelProperties(frame, channelIndex, y, extraCount, previous);
            properties[0] = channelIndex;
            properties[1] = groupIndex;
            properties[2] = y;
            // Property 9 is reset at each row start because property 8 below reads that slot
            // before it is rewritten. At x = 0 it sees 0; after that it sees the previous pixel's
            // left + top - topLeft.
            properties[9] = 0;
            int rowStart = y * channel.Width;
            for (int x = 0; x < channel.Width; x++)
            {
                (long, long, long, long, long, long, long) neighbors = PredictionHelper.GetNeighbors(channel, x, y);
                long left = neighbors.Item1;
                long top = neighbors.Item2;
                long topTop = neighbors.Item3;
                long topLeft = neighbors.Item4;
                long topRight = neighbors.Item5;
                long leftLeft = neighbors.Item6;
                long topRightRight = neighbors.Item7;
                int index = 3;
                properties[index++] = x;
                // Properties 3..7 hold x, |top|, |left|, top and left.
                properties[index++] = (int)(top > 0 ? top : (0 - top));
                properties[index++] = (int)(left > 0 ? left : (0 - left));
                properties[index++] = (int)top;
                properties[index++] = (int)left;
                properties[index] = (int)left - properties[index + 1];
                index++;
                properties[index++] = (int)(left + top - topLeft);
                properties[index++] = (int)(left - topLeft);
                properties[index++] = (int)(topLeft - top);
                properties[index++] = (int)(top - topRight);
                properties[index++] = (int)(top - topTop);
                properties[index++] = (int)(left - leftLeft);
                // Index 15 is passed along with the array, and the index then moves past it, so
                // the extra properties begin at 16.
                long weightedPrediction = weighted.Predict(x, y, channel.Width, top, left, topRight, topLeft, topTop, properties, index);
                index++;
                for (int k = 0; k < extraCount; k++)
                {
                    properties[index++] = previous[x * extraCount + k];
                }

                BlockNode leaf = FindLeaf(tree, properties);
                // The leaf's context index selects a byte from the code, and that byte is the
                // context passed to the symbol read.
                byte context = code.Bytes[leaf.LeftOrContext];
                long residual = TreeReader.UnpackSigned(symbols.ReadSymbol(context, reader));
                long prediction = leaf.Offset + PredictionHelper.Predict(leaf.Predictor, left, top, topTop, topLeft, topRight, leftLeft, topRightRight, weightedPrediction);
                int value = (int)(residual * leaf.Multiplier + prediction);
                channel.Samples[rowStart + x] = value;
                // This runs with the final stored value after each sample and before the next
                // pixel's Predict call.
                weighted.UpdateErrors(value, x, y);
            }
        }
    }

    /// <summary>
    /// The walk starts at node 0, and a node with a negative Property is a leaf. Otherwise it goes
    /// to LeftOrContext when the property value is greater than SplitValue, and to RightChild if
    /// not. Each step checks the property and child index. More than tree.Count + 1 steps means the
    /// indices loop, so the method throws.
    /// </summary>
    private static BlockNode FindLeaf(System.Collections.Generic.List<BlockNode> tree, int[] properties)
    {
        int nodeIndex = 0;
        for (int step = 0; step <= tree.Count; step++)
        {
            BlockNode node = tree[nodeIndex];
            if (node.Property < 0)
            {
                return node;
            }

            if (node.Property >= properties.Length)
            {
                throw new InvalidDataException(Resources.Messages.PropertyOutOfRange());
            }

            nodeIndex = properties[node.Property] > node.SplitValue ? node.LeftOrContext : node.RightChild;
            if (nodeIndex < 0 || nodeIndex >= tree.Count)
            {
                throw new InvalidDataException(Resources.Messages.InvalidNodeIndex());
            }
        }

        throw new InvalidDataException(Resources.Messages.TreeTooDeep());
    }

    /// <summary>
    /// The result is the highest Property + 1 over all nodes, with a minimum of 16; the part above
    /// 16 rounds up to a multiple of 4. For example, a node testing property 17 gives 18, and (2 +
    /// 3) / 4 * 4 + 16 = 20. Leaves have a negative Property and add nothing.
    /// </summary>
    private static int GetPropertyCount(System.Collections.Generic.List<BlockNode> tree)
    {
        int count = 0;
        foreach (BlockNode node in tree)
        {
            count = System.Math.Max(count, node.Property + 1);
        }

        if (count <= 16)
        {
            return 16;
        }

        return (count - 16 + 4 - 1) / 4 * 4 + 16;
    }

    /// <summary>
    /// Scans backward from the nearest earlier channel with the same width, height and shifts,
    /// stopping once extraCount slots are used. For each x, each match contributes |v|, v, |v - g|
    /// and v - g, where g is the clamped gradient of that channel's left, top and top-left. Slots
    /// left over when too few channels match stay zero because of the Clear.
    /// </summary>
    private static void FillPreviousChannelProperties(ModularFrame frame, int channelIndex, int y, int extraCount, int[] previous)
    {
        if (extraCount <= 0)
        {
            return;
        }

        System.Array.Clear(previous);
        ChannelBuffer current = frame.Channels[channelIndex];
        for (int offset = 0, i = channelIndex - 1; i >= 0 && offset < extraCount; i--)
        {
            ChannelBuffer other = frame.Channels[i];
            if (other.Width == current.Width && other.Height == current.Height && other.HShift == current.HShift && other.VShift == current.VShift)
            {
                int rowStart = y * other.Width;
                int previousRowStart = (y > 0 ? y - 1 : 0) * other.Width;
                for (int x = 0; x < current.Width; x++)
                {
                    long value = other.Samples[rowStart + x];
                    long left = x > 0 ? other.Samples[rowStart + x - 1] : 0;
                    // At the edges, left is 0 when x = 0, and on row 0 both top and top-left fall
                    // back to left.
                    long top = y > 0 ? other.Samples[previousRowStart + x] : left;
                    long topLeft = x > 0 && y > 0 ? other.Samples[previousRowStart + x - 1] : left;
                    int gradient = PredictionHelper.ClampedGradient((int)left, (int)top, (int)topLeft);
                    int target = x * extraCount + offset;
                    previous[target] = (int)System.Math.Abs(value);
                    previous[target + 1] = (int)value;
                    previous[target + 2] = (int)System.Math.Abs(value - gradient);
                    previous[target + 3] = (int)(value - gradient);
                }

                // Because extraCount is a multiple of 4, each group of four fits before the loop
                // condition ends the scan.
                offset += 4;
            }
        }
    }

    /// <summary>
    /// Returns the literal 2, the same value as RevisionNumber.
    /// </summary>
    public static int Revision
    {
        get
        {
            return 2;
        }
    }

    public static int PropertyLimit
    {
        get
        {
            return MaxPropertyLimit;
        }
    }
}
