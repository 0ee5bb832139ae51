/*
 * Turns JPEG XL input into an interleaved integer image and decodes only modular frames. Decode
 * extracts the codestream, reads the image and frame headers, and rejects every unsupported
 * feature before any pixel data is touched. The table of contents is then split into one bit
 * reader per section. ReadGlobal builds the full-size channel set along with the tree, entropy
 * code and transform parameters that DecodeGroup reuses for each LF group and group, and each
 * decoded tile is written back into the shared frame. When all groups are done, the inverse
 * transforms run on the whole frame, and MakeDecodedImage clamps and interleaves the result.
 */
using App.Vp8Codec;
using Transforms;

namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert JPEG-XL-Daten (nacktes <c>FF 0A</c>-Codestream oder ISOBMFF-Container)
/// in eine rohe Bildmatrix. Beschränkungen: 1–24 Bit pro Kanal, nur Modular-Kodierung,
/// kein Upsampling, keine Vorschau, keine skalierten Extra-Kanäle.
/// </summary>
public static class JpegXlDecoder {
    /// <summary>
    /// Added to every group's stream index in Decode.
    /// </summary>
    private const int HfStreamOffset = 13 + 3 + 1;

    /// <summary>
    /// Dekodiert JPEG-XL-Eingabedaten.
    /// </summary>
    public static JpegXlDecodedImage Decode(ReadOnlySpan<byte> daten) {
        byte[] codestream = JpegXlContainer.ExtractCodestream(daten);
        (JpegXlImageInfo info, JpegXlBitReader leser) = JpegXlImageHeader.ParseHeader(codestream);

        if (info.ExponentBitsPerSample != 0)
            throw new NotSupportedException(Resources.Messages.FloatSamplesNotSupported());
        if (info.BitsPerSample is < 1 or > 24)
            throw new NotSupportedException($"Bit pro Sample {info.BitsPerSample} nicht unterstützt (1–24).");
        FrameHeader frame = FrameReader.ReadHeader(leser, info);
        if (frame.FrameType != FrameKind.Regular)
            throw new NotSupportedException(Resources.Messages.FrameTypeNotSupported());
        if (frame.Flags != 0ul)
            throw new NotSupportedException(Resources.Messages.FrameFlagsNotSupported());
        if (frame.Upsampling != 1u)
            throw new NotSupportedException(Resources.Messages.UpsamplingNotSupported());
        if (frame.Encoding == FrameEncoding.VarDct)
            throw new NotSupportedException(Resources.Messages.VarDctNotSupported());
        if (frame.UsesLfFrame)
            throw new NotSupportedException(Resources.Messages.LfFrameNotSupported());

        if (info.HasPreview)
            throw new NotSupportedException(Resources.Messages.PreviewNotSupported());

        if (info.ExtraChannelList.Any(static kanal => kanal.DimensionShift != 0))
            throw new NotSupportedException(Resources.Messages.ChannelShiftNotSupported());

        // TOC: Anzahl Abschnitte = 1 (LF-Global) + N_lf + 1 (HF-Global) + Gruppen.
        GroupLayout layout = GroupLayout.Create(info.Width, info.Height, frame);
        // The section count follows from the group counts and the pass count; the TOC gives each
        // section's offset and length.
        int abschnittsAnzahl = FrameReader.SectionCount(layout.GroupCount, layout.LfGroupCount, (int)frame.PassCount);
        (long[] offsets, uint[] längen) = FrameReader.ReadToc(leser, abschnittsAnzahl);
        // Section offsets are counted from the byte that holds the reader position just after the
        // TOC.
        int daten0Start = (int)(leser.BitPosition / 8);
        JpegXlBitReader[] gruppenLeser = new JpegXlBitReader[abschnittsAnzahl];
        for (int i = 0; i < abschnittsAnzahl; i++) {
            long start = daten0Start + offsets[i];
            long ende = start + längen[i];
            // The ende < start test catches a wrapped sum; any section outside the codestream
            // aborts decoding before it starts.
            if (start < 0 || ende > codestream.Length || ende < start)
                throw new InvalidDataException(Resources.Messages.TocOutOfRange());
            gruppenLeser[i] = new JpegXlBitReader(codestream.AsSpan((int)start, (int)(ende - start)));
        }
        // With a single TOC entry, every section is read in turn from the same reader, so the call
        // order below must match the stream order.
        bool inSingleTok = abschnittsAnzahl == 1;

        // ==================== LF-Global (TOC-Abschnitt 0) ====================
        ModularFrame allm = ReadGlobal(gruppenLeser[0], info, layout,
            out List<TreeNode> baum, out DecodingContext code, out PredictorParameters parameter);

        // ==================== LF-Gruppen (TOC-Abschnitt 1+) ====================
        for (int g = 0; g < layout.LfGroupCount; g++) {
            // LF groups take channels with a shift of 3 or more and use stream index 1 +
            // LfGroupCount + g.
            DecodeGroup(inSingleTok ? gruppenLeser[0] : gruppenLeser[1 + g], allm, layout,
                g, 3, 1000, 1 + layout.LfGroupCount + g, true,
                baum, code, parameter);
        }

        // ==================== Gruppen (TOC-Abschnitt 2 + N_lf) ====================
        for (int y = 0; y < layout.GroupCount; y++) {
            JpegXlBitReader br = inSingleTok
                ? gruppenLeser[0]
                : gruppenLeser[2 + layout.LfGroupCount + y];
            // This local value is the stream index passed to DecodeGroup; the tile position comes
            // from y.
            int gruppenindex = 1 + 3 * layout.LfGroupCount + HfStreamOffset + y;
            DecodeGroup(br, allm, layout, y, 0, 2, gruppenindex, false,
                baum, code, parameter);
        }
        // Transforms recorded in the global section are undone last, once every group has been
        // written into allm.
        InverseTransforms.Apply(allm, parameter);
        return MakeDecodedImage(allm, info);
    }

    /// <summary>Liest den globalen Abschnitt: Baum, Entropie-Codes und die globalen Kanäle.</summary>
    private static ModularFrame ReadGlobal(
        JpegXlBitReader r0, JpegXlImageInfo info, GroupLayout layout,
        out List<TreeNode> baum, out DecodingContext code, out PredictorParameters parameter) {
        // A false flag is followed by three F16 values, which are read and discarded to move past
        // them.
        if (!r0.ReadBool()) {
            // LfChannelDequantization: 3 × F16
            for (int i = 0; i < 3; i++) r0.ReadF16();
        }
        // Without the tree flag, baum and code stay null and are passed on as null to every group.
        baum = null;
        code = null;
        if (r0.Read(1) == 1) {
            // Caps the tree tokens: a 256×256 image with 3 channels allows 1024 + 65536·3/16 =
            // 13312, and no image is allowed more than 1 << 22.
            long maxTokens = Math.Min(1L << 22,
                1024L + (long)layout.Width * layout.Height * info.TotalChannels / 16);
            baum = TreeReader.ReadTree(r0, maxTokens);
            // The entropy code gets (nodes + 1) / 2 contexts; a 7-node tree gives 4.
            code = EntropyCodeReader.Read(r0, (baum.Count + 1) / 2, false);
        }
        int kanalAnzahl = info.ColourChannels;
        ModularFrame allm = new ModularFrame {
            Width = layout.Width,
            Height = layout.Height,
            GroupSize = info.BitsPerSample,
        };
        for (int i = 0; i < kanalAnzahl + info.ExtraChannels; i++) {
            allm.Channels.Add(new ChannelBuffer(layout.Width, layout.Height, 0, 0));
        }
        MaxSampleValueHolder grenze = new MaxSampleValueHolder { Limit = layout.GroupDim };
        // Decodes the global part on stream index 0; its Config becomes the transform parameters
        // used by groups whose own state reports IsEnabled.
        DecoderState zustand = ModularDecoder.DecodeGroup(r0, allm, 0, grenze, baum, code);
        parameter = zustand.Config;
        return allm;
    }

    /// <summary>Dekodiert eine Gruppe bzw. LF-Gruppe und schreibt ihre Kanäle ins Gesamtbild zurück.</summary>
    private static void DecodeGroup(
        JpegXlBitReader br, ModularFrame allm, GroupLayout layout,
        int gruppenindex, int minShift, int maxShift, int streamIndex, bool imKleinen,
        List<TreeNode> baum, DecodingContext code, PredictorParameters parameter) {
        // An LF group covers 8 times the group edge; with GroupDim 256 it spans 2048 samples.
        int gruppenDim = imKleinen ? layout.GroupDim * 8 : layout.GroupDim;
        int gruppenProZeile = imKleinen ? layout.LfGroupsPerRow : layout.GroupsPerRow;
        // Turns a tile index into a position: with 5 groups per row, index 7 is column 2 and row
        // 1, so the base is (512, 256) at an edge of 256.
        int indexH = gruppenindex % gruppenProZeile;
        int indexV = gruppenindex / gruppenProZeile;
        int baseX = indexH * gruppenDim;
        int baseY = indexV * gruppenDim;

        // The tile is clipped at the image edge: width 1000, base 768 and edge 256 give 232.
        var sub = new ModularFrame {
            Width = Math.Min(gruppenDim, layout.Width - baseX),
            Height = Math.Min(gruppenDim, layout.Height - baseY),
            GroupSize = allm.GroupSize,
        };
        // Kanäle, die bereits im globalen Abschnitt dekodiert wurden, überspringen
        int ersterKanal = allm.Pass;
        // The scan stops at the first channel wider or taller than GroupDim; all later channels
        // are candidates for this group.
        for (; ersterKanal < allm.Channels.Count; ersterKanal++) {
            var ch = allm.Channels[ersterKanal];
            if (ch.Width > layout.GroupDim || ch.Height > layout.GroupDim) break;
        }
        // Stufe 1: Kanäle, die in dieser Gruppe dekodiert werden
        var eingebrachteIndizes = new List<int>();
        for (int c = ersterKanal; c < allm.Channels.Count; c++) {
            var ch = allm.Channels[c];
            // The smaller shift picks the section kind: LF groups take 3 and above, groups take 0
            // to 2, so no channel is decoded by both.
            int shift = Math.Min(ch.HShift, ch.VShift);
            if (shift > maxShift) continue;
            if (shift < minShift) continue;
            var (_, _, rw, rh) = ScaledRegion(ch, baseX, baseY, gruppenDim);
            // Channels with no samples in this tile are left out, and eingebrachteIndizes keeps
            // their order so the results can be mapped back.
            if (rw == 0 || rh == 0) continue;
            sub.Channels.Add(new ChannelBuffer(rw, rh, ch.HShift, ch.VShift));
            eingebrachteIndizes.Add(c);
        }
        // A tile with no channels reads nothing from its reader.
        if (sub.Channels.Count == 0) return;

        var grenze = new MaxSampleValueHolder();
        DecoderState zustand = ModularDecoder.DecodeGroup(br, sub, streamIndex, grenze, baum, code);
        // Transform parameters come from the global section when the group state reports
        // IsEnabled, and from the group's own Config otherwise.
        InverseTransforms.Apply(sub, zustand.IsEnabled ? parameter : zustand.Config);

        // Stufe 2: zurückspeichern
        for (int i = 0; i < eingebrachteIndizes.Count && i < sub.Channels.Count; i++) {
            int target = eingebrachteIndizes[i];
            var srcCh = allm.Channels[target];
            var dstCh = sub.Channels[i];
            var (rx, ry, rw, rh) = ScaledRegion(srcCh, baseX, baseY, gruppenDim);
            if (rw == 0 || rh == 0) continue;
            for (int yy = 0; yy < rh && yy < dstCh.Height; yy++) {
                int srcOff = yy * dstCh.Width;
                int dstOff = (ry + yy) * srcCh.Width + rx;
                Array.Copy(dstCh.Samples, srcOff, srcCh.Samples, dstOff,
                    Math.Min(rw, dstCh.Width));
            }
        }
    }

    /// <summary>Berechnet den Ausschnitt ab <paramref name="baseX"/>, <paramref name="baseY"/>
    /// mit Gruppen-Dimension, skaliert nach dem Kanal-Shift.</summary>
    private static (int X, int Y, int W, int H) ScaledRegion(
        ChannelBuffer ch, int baseX, int baseY, int gruppenDim) {
        // Base and extent are shifted per axis: base 512, edge 256 and HShift 1 give x 256 and
        // width 128 before clipping.
        int xScaled = baseX >> ch.HShift;
        int yScaled = baseY >> ch.VShift;
        int wUnskaliert = gruppenDim >> ch.HShift;
        int hUnskaliert = gruppenDim >> ch.VShift;
        // Near the edge the remaining width can go negative, hence Max(0); regions that lie fully
        // outside return all zeros.
        wUnskaliert = Math.Max(0, Math.Min(wUnskaliert, ch.Width - xScaled));
        hUnskaliert = Math.Max(0, Math.Min(hUnskaliert, ch.Height - yScaled));
        if (xScaled >= ch.Width || yScaled >= ch.Height) return (0, 0, 0, 0);
        return (xScaled, yScaled, wUnskaliert, hUnskaliert);
    }

    private static JpegXlDecodedImage MakeDecodedImage(ModularFrame allm, JpegXlImageInfo info) {
        int colour = info.ColourChannels;
        int extra = info.ExtraChannels;
        int total = colour + extra;
        if (allm.Channels.Count < total)
            throw new InvalidDataException("Weniger Modularkanäle als erwartet.");

        int width = info.Width;
        int height = info.Height;
        // Checked in long so that the product cannot wrap before allocation.
        if ((long)width * height * total > int.MaxValue)
            throw new InvalidDataException("Bild zu groß.");

        // Samples zeilenweise im Interleaved-Format.
        var samples = new int[width * height * total];
        // Samples are clamped to the unsigned range of the bit depth, for example 0 to 255 for 8
        // bits.
        int maxVal = (1 << info.BitsPerSample) - 1;
        for (int ch = 0; ch < total; ch++) {
            var channel = allm.Channels[ch];
            if (channel.Width < width || channel.Height < height)
                throw new InvalidDataException("Kanal kleiner als erwartet für Final-Bild.");
            for (int y = 0; y < height; y++) {
                int srcOff = y * channel.Width;
                // The interleaved index is ((y·width)+x)·total+ch; channel rows are read with
                // their own width, which may exceed the image width.
                int dstBase = (y * width) * total + ch;
                for (int x = 0; x < width; x++)
                    samples[dstBase + x * total] = Math.Clamp(channel.Samples[srcOff + x], 0, maxVal);
            }
        }

        // AlphaChannel is a position among the extra channels, not among all samples, and stays -1
        // when there is no alpha channel.
        int alpha = -1;
        for (int i = 0; i < info.ExtraChannelList.Count; i++)
            if (info.ExtraChannelList[i].Type == JpegXlChannelType.Alpha) { alpha = i; break; }

        return new JpegXlDecodedImage(width, height, colour, extra,
            info.BitsPerSample, samples, alpha);
    }
}
