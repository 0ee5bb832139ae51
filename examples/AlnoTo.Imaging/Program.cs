/*
 * Every job reads its input file whole, and most of them go through DecodeAny, which turns any
 * recognised format into an RgbaImage with four bytes per pixel in R, G, B, A order. The static
 * helpers below reshape that buffer for each consumer: ToRgb gives three-byte input, ToPng gives
 * RGB plus a separate alpha plane, Ink and ToBitmap give one-bit output, and Invert builds a
 * second animation frame. Results are written with File.WriteAllBytes and summarised on stdout.
 * Exit code 2 means too few arguments or an unknown job; exceptions from decoders and encoders are
 * not caught.
 */
using AlnoTo.Imaging;

// Runs the jobs of AlnoTo.Imaging on files named on the command line:
//   detect FILE                  format and size
//   decode FILE OUT.png          decode any readable format, write it as PNG
//   decode-as FORMAT FILE OUT.png  decode with the named decoder (bmp|ico|psd|pnm|tga|icns|gif|dng|j2k|jxl|heic|avif), no detection
//   encode FORMAT FILE OUT       decode FILE, encode as jpeg|jpeg-progressive|png|apng|gif|bmp|tga|pnm|psd|ico|jbig2|ccitt|j2k|j2k-lossy|webp|webp-lossless|webp-animation|avif|heic
//                                (heic: width and height whole multiples of 16, as HevcParameterSetEncoder.WriteSps asks)
//   lossless FILE                decode a lossless JPEG (SOF3), print size and sample range
//   jbig2 FILE OUT.png           decode a JBIG2 stream
//   meta FILE                    read EXIF, IPTC and XMP of a JPEG, PNG or TIFF
//   setmeta FILE OUT TITLE       write an XMP title (and EXIF make) into a JPEG or PNG
//   resize FILE W H OUT.png      resample with the Lanczos3 filter
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: detect|decode|encode|lossless|jbig2|meta|setmeta|resize ARGS...");
    return 2;
}

switch (args[0])
{
    case "detect":
    {
        // detect only passes the raw bytes to Rasterbild.Erkenne and Rasterbild.Masse and prints
        // their results; no RgbaImage is built.
        byte[] data = File.ReadAllBytes(args[1]);
        Rasterformat format = Rasterbild.Erkenne(data);
        var (width, height) = Rasterbild.Masse(data);
        Console.WriteLine($"{format} {width}x{height}");
        break;
    }
    case "decode":
    {
        RgbaImage image = DecodeAny(File.ReadAllBytes(args[1]));
        File.WriteAllBytes(args[2], ToPng(image));
        Console.WriteLine($"{image.Width}x{image.Height} -> {args[2]}");
        break;
    }
    case "decode-as":
    {
        byte[] data = File.ReadAllBytes(args[2]);
        // The named decoder runs on the bytes without any detection, so a wrong name shows up as
        // whatever that decoder throws. j2k also hands the raw bytes to FromJpeg2000, which reads
        // the sample depth from them.
        RgbaImage image = args[1] switch
        {
            "bmp" => BmpDecoder.Decode(data),
            "ico" => IcoDecoder.Decode(data),
            "psd" => PsdDecoder.Decode(data),
            "pnm" => PnmDecoder.Decode(data),
            "tga" => TgaDecoder.Decode(data),
            "icns" => IcnsDecoder.Decode(data),
            "gif" => GifDecoder.Decode(data),
            "dng" => DngReader.Decode(data),
            "j2k" => FromJpeg2000(Jpeg2000ImageDecoder.Decode(data), data),
            "jxl" => Rasterbild.Dekodiere(Rasterformat.JpegXl, data),
            "heic" or "avif" => Rasterbild.Dekodiere(Rasterformat.Heif, data),
            _ => throw new ArgumentException("unknown format " + args[1]),
        };
        File.WriteAllBytes(args[3], ToPng(image));
        Console.WriteLine($"{image.Width}x{image.Height} -> {args[3]}");
        break;
    }
    case "encode":
    {
        RgbaImage image = DecodeAny(File.ReadAllBytes(args[2]));
        // Each encoder gets the form it takes. JPEG uses the three-byte RGB DecodedImage from
        // ToRgb, which drops alpha; CCITT gets the Ink mask and JBIG2 a one-bit bitmap. The
        // animated formats get two frames with the value 100: the image and its inverse.
        byte[] output = args[1] switch
        {
            "jpeg" => JpegEncoder.Encode(ToRgb(image), new JpegEncoderOptions { Quality = 90 }),
            "jpeg-progressive" => JpegEncoder.Encode(ToRgb(image), new JpegEncoderOptions { Quality = 90, Progressive = true }),
            "png" => ToPng(image),
            "apng" => ApngImage.EncodeAnimation([new AnimationFrame(image, 100), new AnimationFrame(Invert(image), 100)]),
            "gif" => GifEncoder.Encode(image),
            "bmp" => BmpEncoder.Encode(image),
            "tga" => TgaEncoder.Encode(image, new TgaEncodeOptions(RunLengthEncode: true)),
            "pnm" => PnmEncoder.Encode(image),
            "psd" => PsdEncoder.Encode(image),
            "ico" => IcoEncoder.Encode([new IconImage(image)]),
            "jbig2" => Jbig2Encoder.Encode(ToBitmap(image)),
            "j2k" => Jpeg2000Encoder.Encode(image, new Jpeg2000EncodeOptions(DecompositionLevels: 3, UseMct: true)),
            "j2k-lossy" => Jpeg2000Encoder.Encode(image, new Jpeg2000EncodeOptions(DecompositionLevels: 3, UseMct: true, Lossy: true, Quality: 90)),
            "ccitt" => CcittFaxEncoder.EncodeGroup4(image.Width, image.Height, Ink(image)),
            "webp" => WebPEncoder.EncodeLossy(image, 75),
            "webp-lossless" => WebPEncoder.EncodeLossless(image),
            "webp-animation" => WebPEncoder.EncodeAnimation([new AnimationFrame(image, 100), new AnimationFrame(Invert(image), 100)]),
            "avif" => AvifEncoder.Encode(image),
            "heic" => HeifEncoder.Encode(image),
            _ => throw new ArgumentException("unknown format " + args[1]),
        };
        File.WriteAllBytes(args[3], output);
        Console.WriteLine($"{args[1]}: {output.Length} bytes -> {args[3]}");
        break;
    }
    case "lossless":
    {
        // Samples.Min and Max scan every decoded sample, so the printed range is the actual spread
        // of values, not the declared Precision.
        LosslessJpegImage image = LosslessJpegDecoder.Decode(File.ReadAllBytes(args[1]));
        Console.WriteLine($"{image.Width}x{image.Height}, {image.Components} components, {image.Precision} bits, samples {image.Samples.Min()}..{image.Samples.Max()}");
        break;
    }
    case "jbig2":
    {
        Jbig2Bitmap bitmap = Jbig2Decoder.Decode(File.ReadAllBytes(args[1]));
        // Each bitmap pixel becomes one opaque gray RGBA pixel. Value 1 maps to black (0) and
        // anything else to white (255), which matches ToBitmap below, where dark pixels get 1; an
        // encode followed by this decode therefore keeps dark areas dark.
        var rgba = new byte[bitmap.Width * bitmap.Height * 4];
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                byte v = bitmap.Get(x, y) == 1 ? (byte)0 : (byte)255;
                // Row-major index: pixel (x, y) starts at (y * Width + x) * 4. For example, x = 2,
                // y = 1 in a 10-wide bitmap starts at byte 48.
                int i = (y * bitmap.Width + x) * 4;
                rgba[i] = rgba[i + 1] = rgba[i + 2] = v;
                rgba[i + 3] = 255;
            }
        File.WriteAllBytes(args[2], ToPng(new RgbaImage(bitmap.Width, bitmap.Height, rgba)));
        Console.WriteLine($"{bitmap.Width}x{bitmap.Height} -> {args[2]}");
        break;
    }
    case "meta":
    {
        byte[] data = File.ReadAllBytes(args[1]);
        // Only JPEG, PNG and TIFF have metadata readers; any other detected format throws
        // NotSupportedException naming that format.
        ImageMetadata meta = Rasterbild.Erkenne(data) switch
        {
            Rasterformat.Jpeg => ImageMetadataCodec.ReadFromJpeg(data),
            Rasterformat.Png => ImageMetadataCodec.ReadFromPng(data),
            Rasterformat.Tiff => ImageMetadataCodec.ReadFromTiff(data),
            var f => throw new NotSupportedException("no metadata reader for " + f),
        };
        Console.WriteLine($"EXIF: {meta.Exif}");
        Console.WriteLine($"IPTC: {meta.Iptc}");
        // Xmp may be null, and the ?. operators then print an empty title and creator.
        Console.WriteLine($"XMP title: {meta.Xmp?.Title}, creator: {meta.Xmp?.Creator}");
        break;
    }
    case "setmeta":
    {
        byte[] data = File.ReadAllBytes(args[1]);
        // The new metadata holds an ExifData with Make "Example", a null second argument, and an
        // XMP packet built from the title in args[3].
        var meta = new ImageMetadata(new ExifData(Make: "Example"), null, XmpImagePacket.Build(new XmpFields(Title: args[3])));
        // Anything not detected as JPEG goes to the PNG writer, so TIFF or any other input takes
        // that branch too.
        byte[] output = Rasterbild.Erkenne(data) == Rasterformat.Jpeg
            ? ImageMetadataCodec.WriteToJpeg(data, meta)
            : ImageMetadataCodec.WriteToPng(data, meta);
        File.WriteAllBytes(args[2], output);
        Console.WriteLine($"{output.Length} bytes -> {args[2]}");
        break;
    }
    case "resize":
    {
        RgbaImage image = DecodeAny(File.ReadAllBytes(args[1]));
        // ToRgb drops alpha before resampling, and the PNG is written with no alpha plane. The
        // target width and height come from args[2] and args[3] through int.Parse.
        DecodedImage resized = ImageResampler.Resize(ToRgb(image), int.Parse(args[2]), int.Parse(args[3]), ResampleFilter.Lanczos3);
        File.WriteAllBytes(args[4], PngEncoder.WriteTrueColor(resized.Width, resized.Height, resized.Pixels, 3));
        Console.WriteLine($"{resized.Width}x{resized.Height} -> {args[4]}");
        break;
    }
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}

return 0;

// Decodes with the part's own readers: JPEG, PNG and TIFF directly, the rest through Rasterbild.
static RgbaImage DecodeAny(byte[] data)
{
    switch (Rasterbild.Erkenne(data))
    {
        case Rasterformat.Jpeg:
            return FromDecoded(JpegDecoder.Decode(data));
        case Rasterformat.Png:
            return PngDecoder.Decode(data);
        case Rasterformat.Tiff:
        {
            TiffBild tiff = TiffBild.Parse(data);
            byte[] s = tiff.Samples.ToArray();
            byte[] palette = tiff.Palette.ToArray();
            // step is the byte width of one sample: 1 for 8-bit and 2 for 16-bit. Only the first
            // byte of each sample is read, at offsets at, at + step and at + 2 * step.
            int step = tiff.BitsPerSample / 8;
            var rgba = new byte[tiff.Width * tiff.Height * 4];
            for (int i = 0; i < tiff.Width * tiff.Height; i++)
            {
                // Samples are interleaved per pixel, so pixel i starts at i * ComponentCount *
                // step; for 8-bit RGB, pixel 5 starts at byte 15. Indexed reads an RGB triple at
                // palette[index * 3]. CMYK becomes RGB as (255 - C) * (255 - K) / 255 per channel,
                // so C = 0 and K = 128 give 127. Any other colour space is treated as gray taken
                // from the first sample.
                int at = i * tiff.ComponentCount * step;
                (byte r, byte g, byte b) = tiff.ColorSpace switch
                {
                    TiffColorSpace.Rgb => (s[at], s[at + step], s[at + 2 * step]),
                    TiffColorSpace.Indexed => (palette[s[at] * 3], palette[s[at] * 3 + 1], palette[s[at] * 3 + 2]),
                    TiffColorSpace.Cmyk => ((byte)((255 - s[at]) * (255 - s[at + 3]) / 255), (byte)((255 - s[at + 1]) * (255 - s[at + 3]) / 255), (byte)((255 - s[at + 2]) * (255 - s[at + 3]) / 255)),
                    _ => (s[at], s[at], s[at]),
                };
                rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b; rgba[i * 4 + 3] = 255;
            }
            return new RgbaImage(tiff.Width, tiff.Height, rgba);
        }
        case var format:
            return Rasterbild.Dekodiere(format, data);
    }
}

// Turns a JpegDecoder result into opaque RGBA according to ComponentCount. A count of 1 is copied
// to all three channels and 3 is copied as it is. Any other count is read as four-byte CMYK with
// the same (255 - C) * (255 - K) / 255 formula as the TIFF branch.
static RgbaImage FromDecoded(DecodedImage image)
{
    var rgba = new byte[image.Width * image.Height * 4];
    ReadOnlySpan<byte> p = image.Pixels;
    for (int i = 0; i < image.Width * image.Height; i++)
    {
        int at = i * image.ComponentCount;
        (byte r, byte g, byte b) = image.ComponentCount switch
        {
            1 => (p[at], p[at], p[at]),
            3 => (p[at], p[at + 1], p[at + 2]),
            _ => ((byte)((255 - p[at]) * (255 - p[at + 3]) / 255), (byte)((255 - p[at + 1]) * (255 - p[at + 3]) / 255), (byte)((255 - p[at + 2]) * (255 - p[at + 3]) / 255)),
        };
        rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b; rgba[i * 4 + 3] = 255;
    }
    return new RgbaImage(image.Width, image.Height, rgba);
}

static RgbaImage FromJpeg2000(Jpeg2000Image image, byte[] data)
{
    // The sample depth is Ssiz of the first component in the SIZ marker (FF 51), 40 bytes on:
    // (Ssiz & 0x7F) + 1 bits. Deeper samples are shifted down to 8 bits.
    int siz = data.AsSpan().IndexOf([(byte)0xFF, (byte)0x51]);
    // If the SIZ marker is not found, or lies too near the end, shift stays 0. Otherwise, an Ssiz
    // byte of 0x0B means 12 bits and a shift of 4, which maps 4095 to 255. Math.Max leaves samples
    // of 8 bits or fewer unshifted, and the Clamp calls keep every result within 0..255.
    int shift = siz >= 0 && siz + 40 < data.Length ? Math.Max((data[siz + 40] & 0x7F) + 1 - 8, 0) : 0;
    var rgba = new byte[image.Width * image.Height * 4];
    for (int i = 0; i < image.Width * image.Height; i++)
    {
        // With three or more components c is 1, so red, green and blue come from components 0, 1
        // and 2. With fewer, c is 0 and all three channels read component 0 as gray. A fourth
        // component becomes alpha only when there are exactly four.
        int c = image.Components >= 3 ? 1 : 0;
        rgba[i * 4] = (byte)Math.Clamp(image.Samples[0][i] >> shift, 0, 255);
        rgba[i * 4 + 1] = (byte)Math.Clamp(image.Samples[c][i] >> shift, 0, 255);
        rgba[i * 4 + 2] = (byte)Math.Clamp(image.Samples[2 * c][i] >> shift, 0, 255);
        rgba[i * 4 + 3] = image.Components == 4 ? (byte)Math.Clamp(image.Samples[3][i] >> shift, 0, 255) : (byte)255;
    }
    return new RgbaImage(image.Width, image.Height, rgba);
}

static DecodedImage ToRgb(RgbaImage image)
{
    var rgb = new byte[image.Width * image.Height * 3];
    ReadOnlySpan<byte> p = image.Pixels;
    for (int i = 0; i < image.Width * image.Height; i++)
    {
        rgb[i * 3] = p[i * 4]; rgb[i * 3 + 1] = p[i * 4 + 1]; rgb[i * 3 + 2] = p[i * 4 + 2];
    }
    return new DecodedImage(image.Width, image.Height, JpegColorSpace.Rgb, rgb);
}

// Splits the interleaved RGBA into an RGB buffer of three bytes per pixel and a separate alpha
// buffer of one byte per pixel, and passes both to PngEncoder.WriteTrueColor. The loop runs once
// per pixel, over the length of alpha.
static byte[] ToPng(RgbaImage image)
{
    ReadOnlySpan<byte> p = image.Pixels;
    var rgb = new byte[image.Width * image.Height * 3];
    var alpha = new byte[image.Width * image.Height];
    for (int i = 0; i < alpha.Length; i++)
    {
        rgb[i * 3] = p[i * 4]; rgb[i * 3 + 1] = p[i * 4 + 1]; rgb[i * 3 + 2] = p[i * 4 + 2]; alpha[i] = p[i * 4 + 3];
    }
    return PngEncoder.WriteTrueColor(image.Width, image.Height, rgb, 3, alpha);
}

// Works on a ToArray copy, so the input image, which serves as the first animation frame, stays
// unchanged. Every byte except alpha (i % 4 == 3) becomes 255 - value.
static RgbaImage Invert(RgbaImage image)
{
    byte[] p = image.Pixels.ToArray();
    for (int i = 0; i < p.Length; i++)
        if (i % 4 != 3) p[i] = (byte)(255 - p[i]);
    return new RgbaImage(image.Width, image.Height, p);
}

// A pixel counts as ink when R + G + B is below 384, which is an average under 128. (127, 127,
// 127) sums to 381 and is ink; (128, 128, 128) sums to 384 and is not.
static bool[] Ink(RgbaImage image)
{
    ReadOnlySpan<byte> p = image.Pixels;
    var ink = new bool[image.Width * image.Height];
    for (int i = 0; i < ink.Length; i++)
        ink[i] = p[i * 4] + p[i * 4 + 1] + p[i * 4 + 2] < 384;
    return ink;
}

// Copies the Ink mask into a Jbig2Bitmap, 1 for ink and 0 otherwise, reading the flat mask
// row-major at y * Width + x.
static Jbig2Bitmap ToBitmap(RgbaImage image)
{
    bool[] ink = Ink(image);
    var bitmap = new Jbig2Bitmap(image.Width, image.Height);
    for (int y = 0; y < image.Height; y++)
        for (int x = 0; x < image.Width; x++)
            bitmap.Set(x, y, ink[y * image.Width + x] ? 1 : 0);
    return bitmap;
}
