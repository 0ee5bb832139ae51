/*
 * Builds complete ICC version 2.4 profile files as new byte arrays for RGB matrix-and-curve
 * displays, a gray display and a CMYK printer. Each public entry point gathers a list of tag
 * signature and tag data pairs from the serialization helpers (XYZ, gamma curve, text description,
 * 16-bit lookup table) and passes it to ProfileFile, which lays out the header, the tag table and
 * the tag data, storing identical data only once. RGB colorants come either from the fixed D50
 * columns below or from ComputeAdaptedColorants, which derives them from chromaticities and
 * Bradford-adapts them to D50. The CMYK tables push a simple CMY-plus-K model through the same
 * fixed linear RGB to D50 matrix.
 */
using App.Resources;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Standard ICC v2.4 profiles (RGB and gray displays, CMYK print), generated procedurally.
/// </summary>
public static class IccStandardProfiles
{
    /// <summary>
    /// sRGB display profile with 2.2 tone curves and precomputed D50 colorants.
    /// </summary>
    public static byte[] SRgb() => SRgbProfile();

    /// <summary>
    /// CMYK print profile with procedural AToB/BToA lookup tables.
    /// </summary>
    public static byte[] Cmyk() => CmykProfile();

    /// <summary>
    /// Display P3. Viewer profile, 2.2 tone curves.
    /// </summary>
    public static byte[] DisplayP3() => Matrix(
        StringTable.GetString137(),
        (0.680, 0.320), (0.265, 0.690), (0.150, 0.060), (0.3127, 0.3290),
        gamma: 2.2);

    /// <summary>
    /// Adobe RGB (1998). Viewer profile.
    /// </summary>
    public static byte[] AdobeRgb1998() => Matrix(
        StringTable.GetString138(),
        (0.64, 0.33), (0.21, 0.71), (0.15, 0.06), (0.3127, 0.3290),
        gamma: 2.2);

    /// <summary>
    /// Apple RGB. Viewer profile, 1.8 tone curves.
    /// </summary>
    public static byte[] AppleRgb() => Matrix(
        StringTable.GetString139(),
        (0.625, 0.340), (0.280, 0.595), (0.155, 0.070), (0.3127, 0.3290),
        gamma: 1.8);

    /// <summary>
    /// ColorMatch RGB. Viewer profile, D50 white, 1.8 tone curves.
    /// </summary>
    public static byte[] ColorMatchRgb() => Matrix(
        StringTable.GetString140(),
        (0.630, 0.340), (0.295, 0.605), (0.150, 0.075), (0.3457, 0.3585),
        gamma: 1.8);

    /// <summary>
    /// ROMM RGB / ProPhoto RGB. Viewer profile, D50 white point,
    /// 1.8 tone curves.
    /// </summary>
    public static byte[] ProPhotoRgb() => Matrix(
        StringTable.GetString141(),
        (0.7347, 0.2653), (0.1596, 0.8404), (0.0366, 0.0001), (0.3457, 0.3585),
        gamma: 1.8);

    /// <summary>
    /// Wide Gamut RGB. Viewer profile, D50 white point,
    /// 2.2 tone curves.
    /// </summary>
    public static byte[] WideGamutRgb() => Matrix(
        StringTable.GetString142(),
        (0.7347, 0.2653), (0.1152, 0.8264), (0.1566, 0.0177), (0.3457, 0.3585),
        gamma: 2.2);

    /// <summary>
    /// Monochrome display profile: single 2.2 gamma curve on gray, D50 white.
    /// </summary>
    public static byte[] Gray() => GrayProfile(StringTable.GetString143(), gamma: 2.2);

    // Linear RGB -> XYZ (D50) colorant columns of sRGB, adapted from D65 to D50.
    private static readonly double[] RxD50 = { 0.436066, 0.222488, 0.013916 };
    private static readonly double[] GxD50 = { 0.385147, 0.716873, 0.097076 };
    private static readonly double[] BxD50 = { 0.143066, 0.060623, 0.714096 };

    /// <summary>
    /// Row-major 3x3 whose columns are the three colorants, so (r, g, b) maps to r*R + g*G + b*B;
    /// for white (1, 1, 1) the row sums give X 0.964279, Y 0.999984, Z 0.825088, close to the D50
    /// white.
    /// </summary>
    private static readonly double[] LinearRgbToD50 =
    {
        RxD50[0], GxD50[0], BxD50[0],
        RxD50[1], GxD50[1], BxD50[1],
        RxD50[2], GxD50[2], BxD50[2],
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below LinearRgbToD50, which must
    /// stay below the colorant arrays; moved above them, it would read a null array. It is computed
    /// once and used by LabToCmykTable.
    /// </summary>
    private static readonly double[] D50ToLinearRgb = IccColor.InvertMatrix(LinearRgbToD50);

    // --- Profiles ---------------------------------------------------------

    private static byte[] SRgbProfile()
    {
        // Unlike Matrix, this uses the fixed colorant columns instead of deriving them from
        // chromaticities.
        var desc = Description(StringTable.GetString144());
        var cprt = Description(StringTable.GetString145());
        var wtpt = Xyz(IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z);
        var rXyz = Xyz(RxD50[0], RxD50[1], RxD50[2]);
        var gXyz = Xyz(GxD50[0], GxD50[1], GxD50[2]);
        var bXyz = Xyz(BxD50[0], BxD50[1], BxD50[2]);
        // One curve array serves all three TRC tags; ProfileFile finds the identical bytes and
        // stores them once.
        var gtrc = GammaTrc(2.2);
        // List order becomes the order of the tag table entries.
        var tags = new List<(string sig, byte[] data)>
        {
            (StringTable.GetString71(), desc),
            (StringTable.GetString73(), wtpt),
            (StringTable.GetString19(), rXyz),
            (StringTable.GetString20(), gXyz),
            (StringTable.GetString21(), bXyz),
            (StringTable.GetString16(), gtrc),
            (StringTable.GetString17(), gtrc),
            (StringTable.GetString18(), gtrc),
            (StringTable.GetString72(), cprt),
        };
        // Header device class, colour space and PCS signatures; Matrix passes the same three.
        return ProfileFile(StringTable.GetString104(), StringTable.GetString115(), StringTable.GetString30(), tags);
    }

    /// <summary>
    /// Chromaticities are CIE (x, y) pairs; white is the source white point, and one gamma is used
    /// for all three channels.
    /// </summary>
    private static byte[] Matrix(
        string name,
        (double X, double Y) red,
        (double X, double Y) green,
        (double X, double Y) blue,
        (double X, double Y) white,
        double gamma)
    {
        // The colorants are adapted to D50, so the white point tag can always be D50 whatever the
        // source white is.
        var (rxD50, gxD50, bxD50) = ComputeAdaptedColorants(red, green, blue, white);
        var desc = Description(name);
        var cprt = Description(StringTable.GetString145());
        var wtpt = Xyz(IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z);
        var gtrc = GammaTrc(gamma);
        var tags = new List<(string sig, byte[] data)>
        {
            (StringTable.GetString71(), desc),
            (StringTable.GetString73(), wtpt),
            (StringTable.GetString19(), Xyz(rxD50[0], rxD50[1], rxD50[2])),
            (StringTable.GetString20(), Xyz(gxD50[0], gxD50[1], gxD50[2])),
            (StringTable.GetString21(), Xyz(bxD50[0], bxD50[1], bxD50[2])),
            (StringTable.GetString16(), gtrc),
            (StringTable.GetString17(), gtrc),
            (StringTable.GetString18(), gtrc),
            (StringTable.GetString72(), cprt),
        };
        return ProfileFile(StringTable.GetString104(), StringTable.GetString115(), StringTable.GetString30(), tags);
    }

    /// <summary>
    /// Gray display profile: single-channel device with one gray TRC.
    /// White point is D50.
    /// </summary>
    private static byte[] GrayProfile(string name, double gamma)
    {
        // Same header signatures and shared tags as the RGB builders, but with a single gray TRC
        // in place of three colorants and three curves.
        var desc = Description(name);
        var cprt = Description(StringTable.GetString145());
        var wtpt = Xyz(IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z);
        var gtrc = GammaTrc(gamma);
        var tags = new List<(string sig, byte[] data)>
        {
            (StringTable.GetString71(), desc),
            (StringTable.GetString73(), wtpt),
            (StringTable.GetString75(), gtrc),
            (StringTable.GetString72(), cprt),
        };
        // Only the colour space signature differs from the RGB profiles.
        return ProfileFile(StringTable.GetString104(), StringTable.GetString116(), StringTable.GetString30(), tags);
    }

    private static byte[] CmykProfile()
    {
        var desc = Description(StringTable.GetString146());
        var cprt = Description(StringTable.GetString145());
        var wtpt = Xyz(IccColor.D50.X, IccColor.D50.Y, IccColor.D50.Z);
        // Each table array is listed under two tag signatures; ProfileFile stores each array once.
        var aToB = CmykToLabTable();
        var bToA = LabToCmykTable();
        var tags = new List<(string sig, byte[] data)>
        {
            (StringTable.GetString71(), desc),
            (StringTable.GetString73(), wtpt),
            (StringTable.GetString27(), aToB),
            (StringTable.GetString28(), aToB),
            (StringTable.GetString1(), bToA),
            (StringTable.GetString2(), bToA),
            (StringTable.GetString72(), cprt),
        };
        // Device class, colour space and PCS signatures all differ from the display profiles.
        return ProfileFile(StringTable.GetString105(), StringTable.GetString119(), StringTable.GetString111(), tags);
    }

    // --- Matrix derivation ------------------------------------------------

    /// <summary>
    /// Computes the chromatically-adapted columns of the profile RGB->PCSXYZ(D50) matrix
    /// from primary chromaticities and a white point.
    /// </summary>
    /// <returns>
    /// Tuple of the D50-adapted red, green and blue column vectors (X, Y, Z each).
    /// </returns>
    internal static (double[] rXYZ, double[] gXYZ, double[] bXYZ) ComputeAdaptedColorants(
        (double X, double Y) red,
        (double X, double Y) green,
        (double X, double Y) blue,
        (double X, double Y) white)
    {
        // Each chromaticity becomes an XYZ with Y = 1; the matrix solve below then rescales the
        // primaries.
        var wpt = ChromaticityToXyz(white);
        var rXYZ = ChromaticityToXyz(red);
        var gXYZ = ChromaticityToXyz(green);
        var bXYZ = ChromaticityToXyz(blue);
        // Scale factors that make the primaries sum to the white point.
        var m = IccColor.ApplyMatrix(
            IccColor.InvertMatrix(
            [
                rXYZ.X, gXYZ.X, bXYZ.X,
                rXYZ.Y, gXYZ.Y, bXYZ.Y,
                rXYZ.Z, gXYZ.Z, bXYZ.Z,
            ]),
            wpt);

        // Multiplies each primary column by its scale so that the columns sum to the white point
        // XYZ; that is, RGB (1, 1, 1) maps to the white.
        var unadaptedColumns = new double[]
        {
            rXYZ.X * m.X, gXYZ.X * m.Y, bXYZ.X * m.Z,
            rXYZ.Y * m.X, gXYZ.Y * m.Y, bXYZ.Y * m.Z,
            rXYZ.Z * m.X, gXYZ.Z * m.Y, bXYZ.Z * m.Z,
        };
        // Bradford-adapt to D50.
        var m50 = IccColor.MultiplyMatrices(
            IccColor.BradfordAdaptation(wpt, IccColor.D50),
            unadaptedColumns);

        // m50 is row-major, so indices 0, 3, 6 are the first (red) column, 1, 4, 7 green, and 2,
        // 5, 8 blue.
        return (new[] { m50[0], m50[3], m50[6] }, new[] { m50[1], m50[4], m50[7] }, new[] { m50[2], m50[5], m50[8] });
    }

    /// <summary>
    /// Divides by y, so a y of zero gives infinities. For D65 (0.3127, 0.3290) it gives X 0.9505
    /// and Z 1.0891; for the ProPhoto blue (0.0366, 0.0001) it gives X 366 and Z 9633, which the
    /// white-point scaling brings back down.
    /// </summary>
    private static IccXyz ChromaticityToXyz((double X, double Y) c) =>
        new IccXyz(c.X / c.Y, 1.0, (1.0 - c.X - c.Y) / c.Y);

    // --- Synthesis helpers ------------------------------------------------

    /// <summary>
    /// AToB table: the 16 CMYK corner points (grid of 2), each converted to
    /// encoded Lab through the simple CMYK -> linear RGB model and the sRGB matrix.
    /// </summary>
    private static byte[] CmykToLabTable()
    {
        // 2 grid points in each of 4 channels give 16 samples.
        var samples = new List<double[]>(16);
        var grid = new[] { 0.0, 1.0 };
        // C is outermost and K innermost, so the first input channel varies slowest, as the lut16
        // CLUT layout requires.
        foreach (var c in grid)
        {
            foreach (var m in grid)
            {
                foreach (var y in grid)
                {
                    foreach (var k in grid)
                    {
                        // For example, CMYK (0, 0, 0, 0) gives RGB (1, 1, 1), XYZ near D50 and L
                        // near 100; any K of 1 gives black.
                        var (r, g, b) = CmykToRgb(c, m, y, k);
                        var lab = IccColor.XyzToLab(
                            IccColor.ApplyMatrix(LinearRgbToD50, new IccXyz(r, g, b)),
                            IccColor.D50);
                        samples.Add(Normalize(lab));
                    }
                }
            }
        }

        // 4 inputs, 3 outputs and 2 grid points per input, matching the 16 samples.
        return Mft2(4, 3, 2, samples);
    }

    /// <summary>
    /// BToA table: a 3x3x3 Lab grid converted to linear RGB and then to CMYK.
    /// </summary>
    private static byte[] LabToCmykTable()
    {
        // Normalized Lab grid: L becomes 0, 50, 100, and a and b become -128, -0.5, 127.5.
        var grid = new[] { 0.0, 0.5, 1.0 };
        var samples = new List<double[]>(27);
        foreach (var l in grid)
        {
            foreach (var a in grid)
            {
                foreach (var b in grid)
                {
                    // For example, grid point (0.5, 0.5, 0.5) is Lab (50, -0.5, -0.5).
                    var xyz = IccColor.LabToXyz(
                        new IccLab(l * 100.0, (a * 255.0) - 128.0, (b * 255.0) - 128.0),
                        IccColor.D50);
                    // Lab corners outside the RGB gamut give components outside 0..1, hence the
                    // clamps before the CMYK split.
                    var rgb = IccColor.ApplyMatrix(D50ToLinearRgb, xyz);
                    samples.Add(RgbToCmyk(
                        Math.Clamp(rgb.X, 0.0, 1.0),
                        Math.Clamp(rgb.Y, 0.0, 1.0),
                        Math.Clamp(rgb.Z, 0.0, 1.0)));
                }
            }
        }

        // 3 inputs, 4 outputs and 3 grid points per input, matching the 27 samples.
        return Mft2(3, 4, 3, samples);
    }

    private static (double R, double G, double B) CmykToRgb(
        double c,
        double m,
        double y,
        double k)
    {
        // K scales all three channels; for example, C = 1 with K = 0 gives r = 0, and K = 0.5
        // halves every channel.
        var r = (1.0 - c) * (1.0 - k);
        var g = (1.0 - m) * (1.0 - k);
        var b = (1.0 - y) * (1.0 - k);
        return (r, g, b);
    }

    private static double[] RgbToCmyk(
        double r,
        double g,
        double b)
    {
        var c = 1.0 - r;
        var m = 1.0 - g;
        var y = 1.0 - b;
        // The shared part of C, M and Y becomes black; for example, RGB (0.2, 0.5, 0.8) gives C
        // 0.8, M 0.5, Y 0.2, K 0.2, then C 0.75, M 0.375, Y 0.
        var k = Math.Min(c, Math.Min(m, y));
        // Pure black would make the divisor 1 - k zero, so it returns K only.
        if (k >= 1.0)
        {
            return new[]
            {
                0.0, 0.0, 0.0, 1.0,
            };
        }

        c = (c - k) / (1.0 - k);
        m = (m - k) / (1.0 - k);
        y = (y - k) / (1.0 - k);
        return new[]
        {
            Math.Clamp(c, 0.0, 1.0),
            Math.Clamp(m, 0.0, 1.0),
            Math.Clamp(y, 0.0, 1.0),
            Math.Clamp(k, 0.0, 1.0),
        };
    }

    /// <summary>
    /// Reverse of the grid mapping in LabToCmykTable: L 0..100 and a, b -128..127 become 0..1; for
    /// example, a = 0 gives 128/255.
    /// </summary>
    private static double[] Normalize(IccLab lab) =>
    [
        Math.Clamp(lab.L / 100.0, 0.0, 1.0),
        Math.Clamp((lab.A2 + 128.0) / 255.0, 0.0, 1.0),
        Math.Clamp((lab.B + 128.0) / 255.0, 0.0, 1.0),
    ];

    /// <summary>
    /// Assembles a complete ICC v2.4 profile: 128-byte header, tag table, and
    /// deduplicated tag element data (multiple tags may share one element).
    /// </summary>
    private static byte[] ProfileFile(
        string deviceClass,
        string colorSpace,
        string pcs,
        List<(string sig, byte[] data)> tags)
    {
        // Build the tag data block with aliasing.
        var elements = new List<byte[]>();
        var elementOffsets = new List<int>();
        var tagIndex = new int[tags.Count];
        const int HeaderSize = 128;
        // A 4-byte tag count plus 12 bytes per entry; for 9 tags that is 112, so data starts at
        // offset 240.
        var tableSize = 4 + tags.Count * 12;
        var dataStart = HeaderSize + tableSize;
        var offset = dataStart;
        for (var t = 0; t < tags.Count; t++)
        {
            var existing = -1;
            // Compares by byte content, not by reference, so equal arrays built separately are
            // also shared.
            for (var i = 0; i < elements.Count; i++)
            {
                if (elements[i].AsSpan().SequenceEqual(tags[t].data))
                {
                    existing = i;
                    break;
                }
            }

            // An aliased tag reuses the earlier element's offset and adds no data.
            if (existing >= 0)
            {
                tagIndex[t] = existing;
                continue;
            }

            tagIndex[t] = elements.Count;
            elementOffsets.Add(offset);
            elements.Add(tags[t].data);
            // Padding puts each element on a 4-byte boundary, and the pad bytes stay zero from the
            // array allocation; a 14-byte curve takes 16.
            offset += Pad4(tags[t].data.Length);
        }

        // The size is the padded end of the last element, so the file length is a multiple of 4.
        var size = offset;
        var file = new byte[size];
        // Header signature fields sit at fixed offsets 12, 16, 20 and 36; every other header byte
        // stays zero unless written below.
        WriteAscii(file, 12, deviceClass);
        WriteAscii(file, 16, colorSpace);
        WriteAscii(file, 20, pcs);
        WriteAscii(file, 36, StringTable.GetString78());
        // Total file size, big-endian, at offset 0.
        WriteU32(file, 0, (uint)size);
        WriteU32(file, 8, 0x02400000u); // ICC v2.4.
        // The PCS illuminant is always written as D50, at offsets 68 through 79.
        WriteS15Fixed16(file, 68, IccColor.D50.X);
        WriteS15Fixed16(file, 72, IccColor.D50.Y);
        WriteS15Fixed16(file, 76, IccColor.D50.Z);
        // The tag table starts right after the 128-byte header.
        WriteU32(file, 128, (uint)tags.Count);
        for (var i = 0; i < tags.Count; i++)
        {
            var entry = 132 + i * 12;
            WriteAscii(file, entry, tags[i].sig);
            WriteU32(file, entry + 4, (uint)elementOffsets[tagIndex[i]]);
            // The size field holds the unpadded data length, even for an aliased tag.
            WriteU32(file, entry + 8, (uint)tags[i].data.Length);
        }

        // tag data block: element-shared; offsets recorded above
        for (var i = 0; i < elements.Count; i++)
        {
            // Copies each unique element once, to the offset recorded for it in the first pass.
            Array.Copy(elements[i], 0, file, elementOffsets[i], elements[i].Length);
        }

        return file;
    }

    /// <summary>
    /// Builds lut16Type (mft2) tag data: identity matrix,
    /// identity input curves, CLUT, identity output curves.
    /// </summary>
    private static byte[] Mft2(
        int inputChannels,
        int outputChannels,
        int clutGrid,
        List<double[]> samples)
    {
        var data = new List<byte>();
        // The type signature is followed by 4 reserved zero bytes.
        data.AddRange("mft2"u8.ToArray());
        data.AddRange(new byte[4]);
        data.Add((byte)inputChannels);
        data.Add((byte)outputChannels);
        // Number of grid points per input dimension, followed by one padding byte.
        data.Add((byte)clutGrid);
        data.Add(0);
        // Identity 3x3 matrix in s15Fixed16.
        foreach (var v in new[] { 1.0, 0, 0, 0, 1, 0, 0, 0, 1 })
        {
            AddS15Fixed16(data, v);
        }

        // Input and output tables have 2 entries each, so every curve is the ramp 0 to 65535,
        // which is an identity.
        AddU16(data, 2);
        AddU16(data, 2);
        for (var i = 0; i < inputChannels; i++)
        {
            AddU16(data, 0);
            AddU16(data, 65535);
        }

        // Samples must come in CLUT order, each with outputChannels values; the count is
        // grid^inputChannels, such as 2^4 = 16.
        foreach (var sample in samples)
        {
            foreach (var value in sample)
            {
                // Values become 16-bit integers; because 65535 = 255 * 257, the normalized a of
                // 128/255 encodes to exactly 32896.
                AddU16(data, (int)Math.Round(Math.Clamp(value, 0.0, 1.0) * 65535.0));
            }
        }

        for (var i = 0; i < outputChannels; i++)
        {
            AddU16(data, 0);
            AddU16(data, 65535);
        }

        return data.ToArray();
    }

    // --- Low-level tag serialization --------------------------------------

    private static byte[] Xyz(double x, double y, double z)
    {
        // 20 bytes: type signature, 4 reserved bytes, then X, Y and Z in s15Fixed16.
        var d = new byte[20];
        WriteAscii(d, 0, StringTable.GetString30());
        WriteS15Fixed16(d, 8, x);
        WriteS15Fixed16(d, 12, y);
        WriteS15Fixed16(d, 16, z);
        return d;
    }

    /// <summary>
    /// Curv with one N=1 (gamma) entry. Exponent is
    /// stored in u8Fixed8Number.
    /// </summary>
    private static byte[] GammaTrc(double gamma)
    {
        // 14 bytes: type signature, reserved bytes, a count of 1 and a 2-byte exponent.
        var d = new byte[14];
        WriteAscii(d, 0, StringTable.GetString51());
        WriteU32(d, 8, 1);
        // For example, 2.2 * 256 = 563.2 rounds to 563 (0x0233), which reads back as 2.19921875;
        // 1.8 gives 461 (0x01CD).
        var fixed8 = (int)Math.Round(gamma * 256.0);
        d[12] = (byte)((fixed8 >> 8) & 0xFF);
        d[13] = (byte)(fixed8 & 0xFF);
        return d;
    }

    /// <summary>
    /// Text description element with the ASCII text; the Unicode and
    /// ScriptCode parts are left empty.
    /// </summary>
    private static byte[] Description(string text)
    {
        // The count includes a terminating NUL, which stays zero from the allocation.
        var ascii = System.Text.Encoding.ASCII.GetBytes(text);
        var textLen = ascii.Length + 1;
        // Header and count, the ASCII text, then a Unicode language code and count (4 + 4), a
        // ScriptCode code (2), a count (1) and a 67-byte buffer, all left zero.
        var data = new byte[12 + textLen + 4 + 4 + 2 + 1 + 67];
        WriteAscii(data, 0, StringTable.GetString71());
        WriteU32(data, 8, (uint)textLen);
        Array.Copy(ascii, 0, data, 12, ascii.Length);
        return data;
    }

    // --- Profile container assembly ---------------------------------------

    private static int Pad4(int n) => (n + 3) & ~3;

    /// <summary>
    /// Big-endian, low 16 bits only.
    /// </summary>
    private static void AddU16(List<byte> l, int v)
    {
        l.Add((byte)((v >> 8) & 0xFF));
        l.Add((byte)(v & 0xFF));
    }

    private static void AddS15Fixed16(List<byte> l, double v)
    {
        // The int cast keeps the sign, so negative values store as two's complement; for example,
        // -0.5 becomes -32768, which is 0xFFFF8000.
        var raw = (uint)(int)Math.Round(v * 65536.0);
        l.Add((byte)((raw >> 24) & 0xFF));
        l.Add((byte)((raw >> 16) & 0xFF));
        l.Add((byte)((raw >> 8) & 0xFF));
        l.Add((byte)(raw & 0xFF));
    }

    /// <summary>
    /// Each UTF-16 char is cast to its low byte; there is no bounds check, so the caller must leave
    /// room.
    /// </summary>
    private static void WriteAscii(byte[] d, int o, string s)
    {
        for (var i = 0; i < s.Length; i++)
        {
            d[o + i] = (byte)s[i];
        }
    }

    /// <summary>
    /// Big-endian, as all ICC numbers are.
    /// </summary>
    private static void WriteU32(byte[] d, int o, uint v)
    {
        d[o] = (byte)((v >> 24) & 0xFF);
        d[o + 1] = (byte)((v >> 16) & 0xFF);
        d[o + 2] = (byte)((v >> 8) & 0xFF);
        d[o + 3] = (byte)(v & 0xFF);
    }

    private static void WriteS15Fixed16(byte[] d, int o, double v)
    {
        // Same rounding and two's-complement handling as AddS15Fixed16, but written into an array.
        var raw = (uint)(int)Math.Round(v * 65536.0);
        WriteU32(d, o, raw);
    }
}
