/*
 * Builds WebP files as byte arrays in three ways: a VP8L lossless stream written here bit by bit,
 * a VP8 lossy payload from Vp8Encoder wrapped in a RIFF header, and an animation whose frames are
 * each encoded losslessly and then repacked into ANMF chunks. The lossless path counts a histogram
 * for each channel, turns the histograms into length-limited Huffman code lengths, writes those
 * lengths through a code-length code, and then emits every pixel as four literals. BitWriter packs
 * bits least significant first, and CanonicalCode feeds it each code most significant bit first.
 * All methods are static, and each call builds its own writer.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Kodiert WebP-Dateien: verlustfrei (VP8L), verlustbehaftet (VP8) und animiert.
/// </summary>
public static class WebPEncoder
{
    /// <summary>
    /// This is the upper bound for code lengths: BuildLengths retries with flattened counts above
    /// it, and CanonicalCode computes first codes only up to this length.
    /// </summary>
    const int MaxCodeLength = 15;

    /// <summary>
    /// This is the order in which the 19 code-length-code lengths are sent, 3 bits each.
    /// </summary>
    static readonly int[] CodeLengthOrder =
        [17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    public static byte[] EncodeLossless(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The header stores width-1 and height-1 in 14 bits, so 0x4000 (16384) is the largest side
        // that fits.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(image.Width, 0x4000);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(image.Height, 0x4000);

        var bits = new BitWriter();
        // 0x2F is the VP8L signature byte that opens the stream.
        bits.Write(0x2F, 8);
        bits.Write(image.Width - 1, 14);
        bits.Write(image.Height - 1, 14);
        bits.Write(1, 1);              // Alpha ist belegt
        // This is the version field: three zero bits.
        bits.Write(0, 3);
        bits.Write(0, 1);              // keine Transformation
        bits.Write(0, 1);              // kein Farb-Cache
        bits.Write(0, 1);              // kein Meta-Praefixcode

        // Pixels are read as four bytes per pixel in R, G, B, A order, so index i*4 is the red
        // byte of pixel i.
        var pixels = image.Pixels;
        var total = image.Width * image.Height;

        // Each pixel adds one count to each histogram, so every array sums to total.
        var histR = new int[256];
        var histG = new int[256];
        var histB = new int[256];
        var histA = new int[256];
        for (var i = 0; i < total; i++)
        {
            histR[pixels[i * 4]]++;
            histG[pixels[i * 4 + 1]]++;
            histB[pixels[i * 4 + 2]]++;
            histA[pixels[i * 4 + 3]]++;
        }

        // Das Gruen-Alphabet umfasst 256 Literale und 24 Laengen-Codes.
        var lengthsG = new int[256 + 24];
        // Only the 256 literal slots get lengths. The 24 length-code slots stay 0 because the
        // pixel loop writes only literals.
        Array.Copy(BuildLengths(histG), lengthsG, 256);
        // The codes are written in the order green, red, blue, alpha, distance, which is the order
        // of a prefix-code group.
        var codeG = WriteHuffman(bits, lengthsG);
        var codeR = WriteHuffman(bits, BuildLengths(histR));
        var codeB = WriteHuffman(bits, BuildLengths(histB));
        var codeA = WriteHuffman(bits, BuildLengths(histA));

        bits.Write(1, 1);               // Abstands-Alphabet als einfacher Code:
        bits.Write(0, 1);               // ein Symbol,
        bits.Write(0, 1);               // ein Bit lang,
        bits.Write(0, 1);               // Symbol 0

        // Every pixel is a plain literal, with no backward references or cache lookups.
        for (var i = 0; i < total; i++)
        {
            // Die Spec faengt mit Gruen an — zu lesen war das Alphabet in der
            // Reihenfolge Gruen, Rot, Blau, Alpha.
            codeG.Write(bits, pixels[i * 4 + 1]);
            codeR.Write(bits, pixels[i * 4]);
            codeB.Write(bits, pixels[i * 4 + 2]);
            codeA.Write(bits, pixels[i * 4 + 3]);
        }

        return Riff(bits.ToArray());
    }

    public static byte[] EncodeLossy(RgbaImage image, int quality = 75)
    {
        ArgumentNullException.ThrowIfNull(image);
        // quality must lie between 0 and 100. The lossy size limit 0x3FFF is one less than the
        // lossless one.
        ArgumentOutOfRangeException.ThrowIfNegative(quality);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 100);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(image.Width, 0x3FFF);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(image.Height, 0x3FFF);
        return RiffChunk("VP8 ", Vp8Encoder.Encode(image, quality));
    }

    /// <summary>
    /// Ein animiertes WebP aus verlustfrei kodierten Einzelbildern.
    /// </summary>
    public static byte[] EncodeAnimation(
        System.Collections.Generic.IReadOnlyList<AnimationFrame> frames, int loopCount = 0)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // An empty list is rejected here so that frames[0] can supply the canvas size.
        if (frames.Count == 0)
            throw new ArgumentException("Eine Animation braucht mindestens ein Einzelbild.", nameof(frames));

        var width = frames[0].Image.Width;
        var height = frames[0].Image.Height;
        // Every frame must match the first frame's size, because each frame is placed at 0,0 and
        // covers the whole canvas.
        foreach (var f in frames)
        {
            ArgumentNullException.ThrowIfNull(f);
            if (f.Image.Width != width || f.Image.Height != height)
                throw new ArgumentException(
                    "Alle Einzelbilder einer Animation muessen dieselben Masse haben.", nameof(frames));
        }

        using var body = new MemoryStream();

        // The VP8X payload holds flags in byte 0, then three zero bytes, then the canvas width-1
        // and height-1 as 24-bit little-endian values at offsets 4 and 7.
        var vp8x = new byte[10];
        vp8x[0] = 0x02 | 0x10;                       // Animation, Alpha belegt
        Schreibe24(vp8x, 4, width - 1);
        Schreibe24(vp8x, 7, height - 1);
        SchreibeChunk(body, "VP8X", vp8x);

        var anim = new byte[6];
        // Bytes 0 to 3 of the ANIM payload stay zero. loopCount is stored as 16 bits
        // little-endian, so only its low 16 bits survive; for example, 300 becomes 0x2C, 0x01.
        anim[4] = (byte)(loopCount & 0xFF);
        anim[5] = (byte)((loopCount >> 8) & 0xFF);
        SchreibeChunk(body, "ANIM", anim);

        foreach (var frame in frames)
        {
            // Each frame goes through the full lossless encoder, which returns a complete RIFF
            // file.
            var image = EncodeLossless(frame.Image);

            // Die VP8L-Nutzdaten ohne die eigene RIFF-Kopfzeile des Bildes.
            var length = image[16] | image[17] << 8 | image[18] << 16 | image[19] << 24;
            var vp8l = image.AsSpan(20, length);

            using var inner = new MemoryStream();
            // The 16-byte frame header holds the x and y offsets, width-1, height-1 and the
            // duration, each in 24 bits, followed by one flag byte.
            var fhdr = new byte[16];
            Schreibe24(fhdr, 0, 0);                  // x = 0
            Schreibe24(fhdr, 3, 0);                  // y = 0
            Schreibe24(fhdr, 6, width - 1);
            Schreibe24(fhdr, 9, height - 1);
            // The delay is clamped to the 24-bit field, so negative delays become 0 and large ones
            // become 16777215 ms.
            Schreibe24(fhdr, 12, Math.Clamp(frame.DelayMilliseconds, 0, 0xFFFFFF));
            fhdr[15] = 0x02;                         // ersetzen, nicht mischen (Bit 0 = 0)
            inner.Write(fhdr);

            // The size field holds the unpadded length, and one extra zero byte follows when that
            // length is odd.
            var sub = new byte[8 + vp8l.Length + (vp8l.Length & 1)];
            "VP8L"u8.CopyTo(sub);
            WriteU32(sub, 4, (uint)vp8l.Length);
            vp8l.CopyTo(sub.AsSpan(8));
            inner.Write(sub);

            SchreibeChunk(body, "ANMF", inner.ToArray());
        }

        var payload = body.ToArray();
        var file = new byte[12 + payload.Length];
        "RIFF"u8.CopyTo(file);
        WriteU32(file, 4, (uint)(4 + payload.Length));
        "WEBP"u8.CopyTo(file.AsSpan(8));
        payload.CopyTo(file, 12);
        return file;
    }

    /// <summary>
    /// Writes a chunk as four name characters, a little-endian length, the content and a zero pad
    /// byte for odd lengths, so the next chunk starts on an even offset.
    /// </summary>
    static void SchreibeChunk(System.IO.Stream aus, string name, byte[] inhalt)
    {
        var kopf = new byte[8];
        for (var i = 0; i < 4; i++)
            kopf[i] = (byte)name[i];
        WriteU32(kopf, 4, (uint)inhalt.Length);
        aus.Write(kopf);
        aus.Write(inhalt);
        if ((inhalt.Length & 1) != 0)
            aus.WriteByte(0);
    }

    /// <summary>
    /// Stores the low 24 bits of wert in little-endian order; any higher bits are dropped.
    /// </summary>
    static void Schreibe24(byte[] ziel, int at, int wert)
    {
        ziel[at] = (byte)wert;
        ziel[at + 1] = (byte)(wert >> 8);
        ziel[at + 2] = (byte)(wert >> 16);
    }

    static void WriteU32(byte[] buffer, int at, uint value)
    {
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
        buffer[at + 2] = (byte)(value >> 16);
        buffer[at + 3] = (byte)(value >> 24);
    }

    static byte[] Riff(byte[] vp8l) => RiffChunk("VP8L", vp8l);

    /// <summary>Setzt einen Nutzdaten-Block in eine WebP-Kopfzeile —
    /// fuer verlustfreie wie verlustbehaftete Bilder gleichermassen.</summary>
    static byte[] RiffChunk(string name, byte[] content)
    {
        // For example, 5 content bytes give padded 6, a 26-byte result and a RIFF size of 18: the
        // WEBP tag (4), the chunk header (8) and the padded content (6).
        var padded = content.Length + (content.Length & 1);
        var data = new byte[20 + padded];
        "RIFF"u8.CopyTo(data);
        WriteU32(data, 4, (uint)(12 + padded));
        "WEBP"u8.CopyTo(data.AsSpan(8));
        for (var i = 0; i < 4; i++)
            data[12 + i] = (byte)name[i];
        WriteU32(data, 16, (uint)content.Length);
        content.CopyTo(data, 20);
        return data;
    }

    // ---------------------------------------------------------------- Huffman

    /// <remarks>Codelaengen ueber 15 Bits werden durch angehobene kleine Haeufigkeiten vermieden.</remarks>
    static int[] BuildLengths(int[] frequencies)
    {
        // Returns one length per symbol, with 0 for symbols that never occur. With no used symbol,
        // symbol 0 gets length 1; with exactly one, that symbol gets length 1, and WriteHuffman
        // writes either case as a simple code.
        var used = frequencies.Count(f => f > 0);
        var lengths = new int[frequencies.Length];

        if (used == 0)
        {
            lengths[0] = 1;
            return lengths;
        }

        if (used == 1)
        {
            lengths[Array.FindIndex(frequencies, f => f > 0)] = 1;
            return lengths;
        }

        // Der Baum wird als Knotenliste gebaut und danach zu Zweigen aufgeloest.
        var nodes = new List<(long Weight, int Symbol, int Left, int Right)>();
        for (var i = 0; i < frequencies.Length; i++)
            if (frequencies[i] > 0)
                nodes.Add((frequencies[i], i, -1, -1));

        var active = Enumerable.Range(0, nodes.Count).ToList();
        while (active.Count > 1)
        {
            // Ties in weight are broken by node index. For example, counts {1,1,2,4} merge 1+1,
            // then 2+2, then 4+4, giving lengths {3,3,2,1}.
            active.Sort((a, b) => nodes[a].Weight == nodes[b].Weight
                ? a.CompareTo(b)
                : nodes[a].Weight.CompareTo(nodes[b].Weight));
            var first = active[0];
            var second = active[1];
            active.RemoveRange(0, 2);
            nodes.Add((nodes[first].Weight + nodes[second].Weight, -1, first, second));
            active.Add(nodes.Count - 1);
        }

        Depth(nodes, active[0], 0, lengths);
        // If the tree is too deep, the counts are flattened and the build starts over; this
        // repeats while any length exceeds 15.
        if (lengths.Max() > MaxCodeLength)
            return BuildLengths(Flatten(frequencies));

        return lengths;
    }

    /// <summary>Hebt kleine Haeufigkeiten an, damit der Baum flacher wird.</summary>
    static int[] Flatten(int[] frequencies)
    {
        // Every used count is raised to twice the smallest used count, so {1,3,0,50} becomes
        // {2,3,0,50}. Zero counts stay zero, so the set of used symbols does not change.
        var floor = 2 * frequencies.Where(f => f > 0).Min();
        return frequencies.Select(f => f > 0 ? Math.Max(f, floor) : 0).ToArray();
    }

    static void Depth(List<(long Weight, int Symbol, int Left, int Right)> nodes, int at,
                      int depth, int[] lengths)
    {
        var node = nodes[at];
        if (node.Symbol >= 0)
        {
            // The minimum of 1 gives even a leaf at the root a one-bit code.
            lengths[node.Symbol] = Math.Max(1, depth);
            return;
        }
        Depth(nodes, node.Left, depth + 1, lengths);
        Depth(nodes, node.Right, depth + 1, lengths);
    }

    /// <summary>Schreibt einen Praefixcode — als einfachen Code bei hoechstens einem Symbol,
    /// sonst ueber Code-Laengen-Codes.</summary>
    static CanonicalCode WriteHuffman(BitWriter bits, int[] lengths)
    {
        var used = 0;
        var only = -1;
        for (var i = 0; i < lengths.Length; i++)
            if (lengths[i] > 0)
            {
                only = i;
                used++;
            }

        if (used <= 1)
        {
            // Ein einziges Symbol wird als einfacher Code geschrieben; die Bildpunkte
            // selbst belegen dann keine Bits.
            bits.Write(1, 1);
            bits.Write(0, 1);              // ein Symbol
            bits.Write(1, 1);              // es ist acht Bits lang
            // With no used symbol, only is -1, so symbol 0 is written.
            bits.Write(Math.Max(only, 0), 8);
            return CanonicalCode.Silent(lengths.Length);
        }

        // This histogram counts the code lengths 0 to 15 themselves, including the zeros of unused
        // symbols. It feeds the second Huffman code over the 19-symbol code-length alphabet.
        var histogram = new int[19];
        foreach (var l in lengths)
            histogram[l]++;
        var clLengths = BuildLengths(histogram);
        // Code-length-code lengths are sent in 3 bits, so any length above 7 forces another
        // flattening round.
        while (clLengths.Max() > 7)
        {
            histogram = Flatten(histogram);
            clLengths = BuildLengths(histogram);
        }
        for (var i = 16; i < 19; i++)
            clLengths[i] = 0;              // 16, 17 und 18 bleiben ungenutzt

        bits.Write(0, 1);                  // kein einfacher Code
        // The value 15 announces 4+15 = 19 entries, so every symbol in CodeLengthOrder is sent.
        bits.Write(15, 4);
        foreach (var symbol in CodeLengthOrder)
            bits.Write(clLengths[symbol], 3);

        // If only one length value occurs, its code is silent, and the lengths below cost no bits.
        var code = clLengths.Count(l => l > 0) == 1
            ? CanonicalCode.Silent(clLengths.Length)
            : new CanonicalCode(clLengths);
        bits.Write(0, 1);                  // keine Angabe eines hoechsten Symbols —
        // jede Codelaenge wird geschrieben, auch die leeren.
        foreach (var l in lengths)
            code.Write(bits, l);
        // The returned code is built from the full lengths array and is used for the pixel data.
        return new CanonicalCode(lengths);
    }

    /// <summary>
    /// Kanonischer Huffman-Code: gleiche Laenge bedeutet <b>aufsteigende Zahl</b>, und die
    /// Zahlen werden <b>umgedreht</b> gesendet.
    /// </summary>
    sealed class CanonicalCode
    {
        readonly int[] _codes;
        readonly int[] _lengths;
        readonly bool _silent;

        public static CanonicalCode Silent(int size) =>
            new(new int[size], silent: true);

        CanonicalCode(int[] lengths, bool silent) : this(lengths) => _silent = silent;

        public CanonicalCode(int[] lengths)
        {
            _lengths = lengths;
            _codes = new int[lengths.Length];
            // counts[0] stays 0 because zero lengths are skipped.
            var counts = new int[16];
            foreach (var length in lengths)
                if (length > 0)
                    counts[length]++;
            var next = new int[17];
            var code = 0;
            for (var length = 1; length <= MaxCodeLength; length++)
            {
                // The first code of each length is the previous length's first code plus that
                // length's count, shifted left. For lengths {3,3,2,1} this gives next = 0, 2, 6,
                // so the symbols get 110, 111, 10 and 0.
                code = (code + counts[length - 1]) << 1;
                next[length] = code;
            }
            // Symbols of the same length take consecutive values in symbol order.
            for (var symbol = 0; symbol < lengths.Length; symbol++)
                if (lengths[symbol] > 0)
                    _codes[symbol] = next[lengths[symbol]]++;
        }

        public void Write(BitWriter bits, int symbol)
        {
            if (_silent)
                return;
            var length = _lengths[symbol];
            var value = _codes[symbol];
            // The code is sent most significant bit first, one bit per call.
            for (var i = length - 1; i >= 0; i--)
                bits.Write((value >> i) & 1, 1);
        }
    }

    sealed class BitWriter
    {
        readonly List<byte> _bytes = [];
        int _current, _count;

        public void Write(int value, int bits)
        {
            for (var i = 0; i < bits; i++)
            {
                // Bit i of value goes to the next free position counting up from bit 0, so the
                // first bit written becomes the lowest bit of the byte.
                _current |= ((value >> i) & 1) << _count;
                _count++;
                if (_count == 8)
                {
                    _bytes.Add((byte)_current);
                    _current = 0;
                    _count = 0;
                }
            }
        }

        public byte[] ToArray()
        {
            // The finished bytes are copied and the partial byte is appended with its unused high
            // bits set to zero, which leaves the writer's state unchanged.
            var out_ = new List<byte>(_bytes);
            if (_count > 0)
                out_.Add((byte)_current);
            return out_.ToArray();
        }
    }
}
