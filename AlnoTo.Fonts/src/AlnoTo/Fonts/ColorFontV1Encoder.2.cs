/*
 * Builds a COLR version 1 table and a matching CPAL palette from per-glyph layer descriptions,
 * then hands both to ColorFontEncoder.ReplaceTables to get the new font bytes. Encode sorts the
 * bindings and computes fixed offsets for the header, the BaseGlyphList and the LayerList. A
 * PaintBuilder then appends every paint to one byte arena that starts right after the LayerList.
 * The builder returns positions measured from the start of the COLR table, which Encode turns into
 * list-relative offsets. Palette colors are collected during that same pass, so CPAL can only be
 * built after every layer has been written.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

/// <summary>
/// Schreibt COLRv1-Ebenenbindungen in eine bestehende Schrift. ColorLine wird je Fuellung
/// geschrieben statt geteilt.
/// </summary>
public static class ColorFontV1Encoder
{
    /// <summary>
    /// Schreibt COLRv1- und CPAL-Ebenen in eine <see cref="TrueTypeFont"/> und liefert die neue
    /// Schrift als Bytes. Die Tabellen COLR und CPAL werden ueber
    /// <see cref="ColorFontEncoder.ReplaceTables"/> eingesetzt.
    /// </summary>
    public static byte[] Encode(TrueTypeFont font, IReadOnlyDictionary<int, IReadOnlyList<ColorV1LayerSpec>> layersByBaseGlyph)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layersByBaseGlyph);

        // Glyphs with an empty layer list are dropped. Ordering by key keeps the BaseGlyphList
        // sorted by glyph id, as COLRv1 requires.
        List<KeyValuePair<int, IReadOnlyList<ColorV1LayerSpec>>> bindings = [.. from kv in layersByBaseGlyph where kv.Value.Count > 0 orderby kv.Key select kv];
        if (bindings.Count == 0)
        {
            throw new ArgumentException("Mindestens ein Basis-Glyph mit Ebenen wird gebraucht.", nameof(layersByBaseGlyph));
        }
        foreach (KeyValuePair<int, IReadOnlyList<ColorV1LayerSpec>> kv in bindings)
        {
            // The limit matches the single byte that WriteColrLayersPaint stores as the layer
            // count, so a larger count cannot wrap silently.
            if (kv.Value.Count > 255)
            {
                throw new ArgumentException("Ein Basis-Glyph darf hoechstens 255 Ebenen tragen (PaintColrLayers.numLayers ist uint8).", nameof(layersByBaseGlyph));
            }
        }

        int numBaseGlyphs = bindings.Count;
        int totalLayers = bindings.Sum(kv => kv.Value.Count);

        // COLR-Layout: Header 34 Byte, BaseGlyphList ab 34, LayerList ab 34 + 4 + numBaseGlyphs*6,
        // Ablagefeld ab Ende der LayerList. Die Verweise der BaseGlyphList und der LayerList sind
        // relativ zum Anfang ihrer jeweiligen Liste.
        const int COLR_HEADER_LENGTH = 34;
        int baseGlyphListOffset = COLR_HEADER_LENGTH;
        // Each BaseGlyphPaintRecord takes 6 bytes (uint16 glyph id plus Offset32). For example, 2
        // base glyphs give a length of 16, so the LayerList starts at 50; 3 layers give a
        // LayerList length of 16, so the arena starts at 66.
        int baseGlyphListLength = 4 + (numBaseGlyphs * 6);
        int layerListOffset = baseGlyphListOffset + baseGlyphListLength;
        int layerListLength = 4 + (totalLayers * 4);
        int rebaseArenaOffset = layerListOffset + layerListLength;

        // The builder is seeded with the arena's table offset, so every position it returns is
        // already absolute within the COLR blob.
        PaintBuilder arena = new(rebaseArenaOffset);
        List<int> paintByLayer = new(totalLayers);
        List<int> paintByBase = new(numBaseGlyphs);
        foreach (KeyValuePair<int, IReadOnlyList<ColorV1LayerSpec>> binding in bindings)
        {
            (_, IReadOnlyList<ColorV1LayerSpec> layers) = binding;
            // A glyph's layer paints are added consecutively to paintByLayer, so its
            // PaintColrLayers can address them by first index and count.
            int firstLayer = paintByLayer.Count;
            foreach (ColorV1LayerSpec layer in layers)
            {
                paintByLayer.Add(arena.WriteLayer(layer));
            }
            // The PaintColrLayers paint is appended after its layers, so it sits behind them in
            // the arena.
            paintByBase.Add(arena.WriteColrLayersPaint(layers.Count, firstLayer));
        }

        byte[] colr = new byte[COLR_HEADER_LENGTH];
        // Version 1. Bytes 2 to 13 are the version 0 record counts and offsets, left at zero.
        // Bytes 22 to 33 are the ClipList, DeltaSetIndexMap and ItemVariationStore offsets, where
        // zero means absent.
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(0), 1);
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(2), 0);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(8), 0);
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(12), 0);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(14), (uint)baseGlyphListOffset);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(18), (uint)layerListOffset);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(22), 0);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(26), 0);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(30), 0);

        byte[] baseGlyphList = new byte[baseGlyphListLength];
        BinaryPrimitives.WriteUInt32BigEndian(baseGlyphList.AsSpan(0), (uint)numBaseGlyphs);
        for (int n = 0; n < numBaseGlyphs; n++)
        {
            int entry = 4 + (n * 6);
            BinaryPrimitives.WriteUInt16BigEndian(baseGlyphList.AsSpan(entry), (ushort)bindings[n].Key);
            // The offset is relative to the BaseGlyphList start. A paint at table position 70 with
            // the list at 34 is stored as 36.
            BinaryPrimitives.WriteUInt32BigEndian(baseGlyphList.AsSpan(entry + 2), (uint)(paintByBase[n] - baseGlyphListOffset));
        }

        byte[] layerList = new byte[layerListLength];
        BinaryPrimitives.WriteUInt32BigEndian(layerList.AsSpan(0), (uint)totalLayers);
        for (int i = 0; i < totalLayers; i++)
        {
            // LayerList entries are relative to the LayerList start, not to the table start.
            BinaryPrimitives.WriteUInt32BigEndian(layerList.AsSpan(4 + (i * 4)), (uint)(paintByLayer[i] - layerListOffset));
        }

        // The blob length is the fixed lists plus everything the builder appended. Each part is
        // copied to the offset computed above.
        byte[] colrBlob = new byte[rebaseArenaOffset + arena.Arena.Count];
        colr.CopyTo(colrBlob, 0);
        baseGlyphList.CopyTo(colrBlob, baseGlyphListOffset);
        layerList.CopyTo(colrBlob, layerListOffset);
        arena.Arena.CopyTo(colrBlob, rebaseArenaOffset);

        // This must follow the paint pass, because PaletteFor fills arena.Palette while the paints
        // are written.
        byte[] cpal = ColorFontEncoder.BuildCpal(arena.Palette);
        return ColorFontEncoder.ReplaceTables(font, [("COLR", colrBlob), ("CPAL", cpal)]);
    }

    /// <summary>
    /// Appends Paint tables to a growing byte list. Each writer records its own start position,
    /// writes its header with zeroed 24-bit offset slots, lets its child paints append themselves,
    /// and then patches each slot with the child's position minus its own start.
    /// </summary>
    private sealed class PaintBuilder
    {
        /// <summary>
        /// Table offset of the arena's first byte; Pos adds it to the current arena length.
        /// </summary>
        private int _base;
        public readonly List<byte> Arena;
        /// <summary>
        /// Keyed by the byte-rounded color, so inputs that round to the same bytes share one
        /// palette entry.
        /// </summary>
        private readonly Dictionary<(byte r, byte g, byte b), int> _paletteIndex;
        public readonly List<(double R, double G, double B, double A)> Palette;

        public PaintBuilder(int arenaBase)
        {
            _base = arenaBase;
            Arena = [];
            _paletteIndex = [];
            Palette = [];
        }

        private int Pos => _base + Arena.Count;

        /// <summary>
        /// The resulting nesting is Composite around Transform around Glyph around Fill, with each
        /// optional level skipped. The writers are deferred as delegates so that each outer header
        /// is written first and its children land after it, which keeps every offset positive.
        /// </summary>
        public int WriteLayer(ColorV1LayerSpec spec)
        {
            // Paint-Formate: Composite 32 mit Source-Feld, Modus und Backdrop-Feld, Transform 12 als
            // Verpackung der Paintsubtabelle, Glyph 10, Solid 2, LinearGradient 4, RadialGradient 6,
            // SweepGradient 8. Die Verweise sind relativ zum Anfang des jeweiligen Paints.
            Func<int> writeSolid = () => this.WriteGlyph(spec.GlyphId, () => this.WriteFill(spec.Fill));
            Func<int> writeEnter = spec.Transform is { } t ? () => this.WriteTransform(t, writeSolid) : writeSolid;
            // SrcOver is handled without a PaintComposite. The layer then starts directly with the
            // transform or glyph paint.
            if (spec.BlendMode != ColorV1CompositeMode.SrcOver)
            {
                return this.WriteComposite(writeEnter, spec.BlendMode);
            }
            return writeEnter();
        }

        /// <summary>
        /// Format 1 is 6 bytes: format, uint8 layer count and uint32 index of the first entry in
        /// the LayerList.
        /// </summary>
        public int WriteColrLayersPaint(int layerCount, int firstLayerIndex)
        {
            int at = this.Pos;
            this.Arena.Add(1);
            this.Arena.Add((byte)layerCount);
            AppendU32(this.Arena, (uint)firstLayerIndex);
            return at;
        }

        private int WriteGlyph(int glyphId, Func<int> writeFill)
        {
            // The header is 6 bytes, so a fill written straight after it gets the offset 6.
            int at = this.Pos;
            this.Arena.Add(10);
            int slot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            AppendU16(this.Arena, glyphId);
            int childAt = writeFill();
            PatchU24(this.Arena, slot, childAt - at);
            return at;
        }

        /// <summary>
        /// Format 12 holds two Offset24 slots: one for the child paint and one for the Affine2x3.
        /// The child subtree is written first and the six 16.16 values come after it, so the affine
        /// offset depends on the child's size.
        /// </summary>
        private int WriteTransform(ColorV1Affine affine, Func<int> writeChild)
        {
            int at = this.Pos;
            this.Arena.Add(12);
            int slot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            int affineSlot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            int childAt = writeChild();
            PatchU24(this.Arena, slot, childAt - at);
            int affineAt = this.Pos;
            AppendFixed(this.Arena, affine.XX);
            AppendFixed(this.Arena, affine.YX);
            AppendFixed(this.Arena, affine.XY);
            AppendFixed(this.Arena, affine.YY);
            AppendFixed(this.Arena, affine.Dx);
            AppendFixed(this.Arena, affine.Dy);
            PatchU24(this.Arena, affineSlot, affineAt - at);
            return at;
        }

        /// <summary>
        /// Format 32 lays out the source offset, then the mode byte and then the backdrop offset.
        /// The enum value is stored directly as the mode byte.
        /// </summary>
        private int WriteComposite(Func<int> writeSource, ColorV1CompositeMode mode)
        {
            int at = this.Pos;
            this.Arena.Add(32);
            int sourceSlot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            this.Arena.Add((byte)mode);
            int backdropSlot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            int sourceAt = writeSource();
            PatchU24(this.Arena, sourceSlot, sourceAt - at);
            // Als Backdrop steht ein leeres PaintColrLayers.
            int backdropAt = this.WriteColrLayersPaint(0, 0);
            PatchU24(this.Arena, backdropSlot, backdropAt - at);
            return at;
        }

        private int WriteFill(ColorV1Fill fill)
        {
            // Any kind not listed here throws instead of writing a partial paint.
            return fill.Kind switch
            {
                ColorV1FillKind.Solid => this.WriteSolid(fill),
                ColorV1FillKind.LinearGradient => this.WriteLinear(fill),
                ColorV1FillKind.RadialGradient => this.WriteRadial(fill),
                ColorV1FillKind.SweepGradient => this.WriteSweep(fill),
                _ => throw new ArgumentOutOfRangeException(nameof(fill), "Unbekannte Fuellungsart."),
            };
        }

        private int WriteSolid(ColorV1Fill fill)
        {
            int at = this.Pos;
            this.Arena.Add(2);
            // Color is stored as a palette index. Alpha is stored per use as F2Dot14, since
            // palette entries always carry alpha 1.0.
            AppendU16(this.Arena, this.PaletteFor(fill.R, fill.G, fill.B));
            AppendU16(this.Arena, ToF2Dot14(fill.A));
            return at;
        }

        private int WriteLinear(ColorV1Fill fill)
        {
            // Format 4 has a 4-byte head plus six FWord coordinates. The ColorLine follows
            // immediately, so its offset is 16.
            int at = this.Pos;
            this.Arena.Add(4);
            int slot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            AppendI16(this.Arena, ToFWord(fill.X0));
            AppendI16(this.Arena, ToFWord(fill.Y0));
            AppendI16(this.Arena, ToFWord(fill.X1));
            AppendI16(this.Arena, ToFWord(fill.Y1));
            AppendI16(this.Arena, ToFWord(fill.X2));
            AppendI16(this.Arena, ToFWord(fill.Y2));
            int childAt = this.WriteColorLine(fill.Extend, fill.Stops);
            PatchU24(this.Arena, slot, childAt - at);
            return at;
        }

        private int WriteRadial(ColorV1Fill fill)
        {
            // Format 6 stores two centers as FWord and two radii as uint16. Negative radii become
            // 0. The ColorLine lands at offset 16.
            int at = this.Pos;
            this.Arena.Add(6);
            int slot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            AppendI16(this.Arena, ToFWord(fill.X0));
            AppendI16(this.Arena, ToFWord(fill.Y0));
            AppendU16(this.Arena, ToU16(fill.R0));
            AppendI16(this.Arena, ToFWord(fill.X1));
            AppendI16(this.Arena, ToFWord(fill.Y1));
            AppendU16(this.Arena, ToU16(fill.R1));
            int childAt = this.WriteColorLine(fill.Extend, fill.Stops);
            PatchU24(this.Arena, slot, childAt - at);
            return at;
        }

        private int WriteSweep(ColorV1Fill fill)
        {
            int at = this.Pos;
            this.Arena.Add(8);
            int slot = this.Arena.Count;
            AppendU24(this.Arena, 0);
            AppendI16(this.Arena, ToFWord(fill.X0));
            AppendI16(this.Arena, ToFWord(fill.Y0));
            // X1 and Y1 are read as start and end angles in degrees and biased so that 180 degrees
            // maps to 0. For example, 90 gives 90/180 - 1 = -0.5, which is stored as 0xE000.
            AppendU16(this.Arena, ToF2Dot14((fill.X1 / 180.0) - 1.0));
            AppendU16(this.Arena, ToF2Dot14((fill.Y1 / 180.0) - 1.0));
            int childAt = this.WriteColorLine(fill.Extend, fill.Stops);
            PatchU24(this.Arena, slot, childAt - at);
            return at;
        }

        private int WriteColorLine(ColorV1Extend extend, IReadOnlyList<ColorV1Stop> stops)
        {
            int at = this.Pos;
            // Any extend value other than Repeat or Reflect is written as 0 (pad).
            this.Arena.Add(extend switch
            {
                ColorV1Extend.Repeat => 1,
                ColorV1Extend.Reflect => 2,
                _ => 0,
            });
            // Each stop is 6 bytes: F2Dot14 offset, palette index and F2Dot14 alpha. A ColorLine
            // is written fresh for every fill, even when stops repeat.
            AppendU16(this.Arena, stops.Count);
            foreach (ColorV1Stop stop in stops)
            {
                AppendU16(this.Arena, ToF2Dot14(stop.Offset));
                AppendU16(this.Arena, this.PaletteFor(stop.R, stop.G, stop.B));
                AppendU16(this.Arena, ToF2Dot14(stop.A));
            }
            return at;
        }

        private int PaletteFor(double r, double g, double b)
        {
            (byte, byte, byte) key = (ToByte(r), ToByte(g), ToByte(b));
            // Reuses the existing index when the rounded color was already seen.
            if (this._paletteIndex.TryGetValue(key, out int hit))
            {
                return hit;
            }
            int id = this.Palette.Count;
            this._paletteIndex[key] = id;
            // The first unrounded color seen for a key is kept; later near-equal colors map to it.
            this.Palette.Add((r, g, b, 1.0));
            return id;
        }

        private static byte ToByte(double v)
        {
            // Example: 0.5 gives 127.5, which Math.Round takes to 128 (to even). Out-of-range
            // inputs clamp to 0 or 255.
            return (byte)Math.Clamp((int)Math.Round(v * 255.0), 0, 255);
        }

        private static short ToFWord(double v)
        {
            // Clamping comes before rounding so that the short cast cannot overflow. For example,
            // 40000 becomes 32767.
            return (short)Math.Round(Math.Clamp(v, short.MinValue, short.MaxValue));
        }

        private static ushort ToU16(double v)
        {
            return (ushort)Math.Round(Math.Clamp(v, 0, ushort.MaxValue));
        }

        private static ushort ToF2Dot14(double v)
        {
            // Scaled by 16384 after clamping to the F2Dot14 range. For example, 1.0 gives 0x4000,
            // and -0.5 gives -8192, which is reinterpreted unchecked as 0xE000.
            return unchecked((ushort)(short)Math.Round(Math.Clamp(v, -2.0, 2.0 - (1.0 / 16384.0)) * 16384.0));
        }

        private static void AppendU16(List<byte> b, int v)
        {
            b.Add((byte)(v >> 8));
            b.Add((byte)v);
        }

        private static void AppendI16(List<byte> b, int v)
        {
            // Masking keeps the low 16 bits of the two's complement, so -1 is written as 0xFFFF.
            AppendU16(b, v & ushort.MaxValue);
        }

        private static void AppendU24(List<byte> b, int v)
        {
            // Writes the low 24 bits big-endian; higher bits are dropped.
            b.Add((byte)(v >> 16));
            b.Add((byte)(v >> 8));
            b.Add((byte)v);
        }

        private static void AppendU32(List<byte> b, uint v)
        {
            b.Add((byte)(v >> 24));
            b.Add((byte)(v >> 16));
            b.Add((byte)(v >> 8));
            b.Add((byte)v);
        }

        private static void AppendFixed(List<byte> b, double v)
        {
            // 16.16 fixed point: 1.5 becomes 98304 (0x00018000). The upper clamp keeps the product
            // below int.MaxValue, and -32768 maps exactly to int.MinValue.
            int f = (int)Math.Round(Math.Clamp(v, short.MinValue, 32767.999) * 65536.0);
            AppendU32(b, unchecked((uint)f));
        }

        private static void PatchU24(List<byte> b, int at, int v)
        {
            // Overwrites the three placeholder bytes reserved by AppendU24 at the given arena
            // index, which is a list index rather than a table position.
            b[at] = (byte)(v >> 16);
            b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)v;
        }
    }
}
