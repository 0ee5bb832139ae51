/*
 * Checks ICC colour conversion with the built-in sRGB, CMYK and ProPhoto RGB profiles:
 * device-to-device converters, the two halves of a single-profile transform, soft proofing, and
 * the parsing of a parametric curve tag and an mAB lookup tag built byte by byte. The sRGB and
 * CMYK profiles are parsed once into static fields that all tests share. Where no converter can be
 * made, the tests chain ToConnectionSpace of one transform into FromConnectionSpace of another
 * instead.
 */
using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Imaging.Farbe.Tests;

public class ConversionTests
{
    private static readonly IccProfile SRgb = IccProfile.Parse(IccStandardProfiles.SRgb());
    private static readonly IccProfile Cmyk = IccProfile.Parse(IccStandardProfiles.Cmyk());

    [Theory]
    [InlineData(IccRenderingIntent.Perceptual)]
    [InlineData(IccRenderingIntent.MediaRelativeColorimetric)]
    [InlineData(IccRenderingIntent.IccAbsoluteColorimetric)]
    public void SRgbConvertsToCmykAndBack(IccRenderingIntent intent)
    {
        // The ! asserts a result; intents that lack tables in the CMYK profile give null, as the
        // next test shows.
        var toCmyk = IccColorConverter.Create(SRgb, Cmyk, intent)!;

        Assert.Equal(4, toCmyk.DestinationChannels);
        Near([0.0, 0.0, 0.0, 0.0], toCmyk.Convert([1.0, 1.0, 1.0]), 0.02);
        // Black must come out with the last (K) channel at 1 to two decimals.
        Assert.Equal(1.0, toCmyk.Convert([0.0, 0.0, 0.0])[3], 2);
        var red = toCmyk.Convert([1.0, 0.0, 0.0]);
        // Red means little cyan and much magenta and yellow; on failure the message prints all
        // four values.
        Assert.True(red[0] < 0.05 && red[1] > 0.5 && red[2] > 0.5, string.Join(" ", red));

        // Back: the sRGB profile has no B2A table, so its matrix/TRC path inverts the PCS value.
        Assert.Null(IccColorConverter.Create(Cmyk, SRgb, intent));
        // Full magenta plus full yellow ink must land near sRGB red through the manual two-step
        // chain.
        var pcs = IccColorTransform.Create(Cmyk, intent)!.ToConnectionSpace([0.0, 1.0, 1.0, 0.0]);
        var rgb = IccColorTransform.Create(SRgb, intent)!.FromConnectionSpace(pcs);
        Assert.True(rgb[0] > 0.95 && rgb[1] < 0.1 && rgb[2] < 0.1, string.Join(" ", rgb));
    }

    [Fact]
    public void IntentWithoutTablesGivesNoConverter()
    {
        // The built-in CMYK profile carries tables for intents 0 and 1 only.
        Assert.Null(IccColorConverter.Create(SRgb, Cmyk, IccRenderingIntent.Saturation));
        // A converter whose source is three-channel sRGB must refuse an input of two values.
        Assert.Throws<ArgumentException>(() => IccColorConverter.Create(SRgb, Cmyk)!.Convert([1.0, 0.0]));
    }

    [Fact]
    public void MatrixTrcPathInvertsItself()
    {
        var transform = IccColorTransform.Create(IccProfile.Parse(IccStandardProfiles.ProPhotoRgb()))!;

        var back = transform.FromConnectionSpace(transform.ToConnectionSpace([0.2, 0.5, 0.9]));
        // Device values must survive the trip through XYZ and back within 1e-6.
        Near([0.2, 0.5, 0.9], back, 1e-6);
    }

    [Fact]
    public void SoftProofShowsGamutLossAndPaperWhite()
    {
        var proof = IccSoftProof.Create(SRgb, Cmyk)!;

        // With the default intent the proof does not simulate paper white; only the absolute
        // colorimetric proof below does.
        Assert.False(proof.SimulatesPaperWhite);
        Assert.Equal(100.0, proof.SourceLab([1.0, 1.0, 1.0]).L, 1);
        Assert.True(proof.GamutDeltaE([1.0, 1.0, 1.0]) < 1.0);
        // White lies inside the CMYK gamut (ΔE under 1), saturated red does not (over 5).
        Assert.True(proof.GamutDeltaE([1.0, 0.0, 0.0]) > 5.0);
        Assert.True(IccSoftProof.Create(SRgb, Cmyk, IccRenderingIntent.IccAbsoluteColorimetric)!.SimulatesPaperWhite);
        // sRGB as the proof target gives no proof, in line with the missing converter towards sRGB
        // above.
        Assert.Null(IccSoftProof.Create(SRgb, SRgb));
    }

    [Fact]
    public void ParametricCurveFollowsTheSRgbFunction()
    {
        // para type 3 with the sRGB parameters g, a, b, c, d.
        var tag = new byte[12 + 5 * 4];
        "para"u8.CopyTo(tag);
        // Byte 9 holds the function type; the parameters follow from byte 12 as big-endian
        // s15Fixed16 numbers, hence the scaling by 65536.
        tag[9] = 3;
        double[] parameters = [2.4, 1 / 1.055, 0.055 / 1.055, 1 / 12.92, 0.04045];
        for (var i = 0; i < parameters.Length; i++)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(tag.AsSpan(12 + i * 4), (int)Math.Round(parameters[i] * 65536));
        }

        var curve = IccToneCurve.Parse(tag);
        // 0.5 lies above the break point d, so the power segment applies: ((0.5 + 0.055) /
        // 1.055)^2.4 is about 0.2140.
        Assert.Equal(0.2140, curve.Evaluate(0.5), 3);
        // 0.02 lies below d = 0.04045, so the linear segment gives 0.02 / 12.92.
        Assert.Equal(0.02 / 12.92, curve.Evaluate(0.02), 4);
        Assert.Equal(0.5, curve.EvaluateInverse(0.2140), 3);
        tag[9] = 5;
        // Type 5 is not a defined parametric function, so parsing must fail.
        Assert.Throws<System.IO.InvalidDataException>(() => IccToneCurve.Parse(tag));
    }

    [Fact]
    public void LutAtoBInterpolatesItsGrid()
    {
        // mAB, 1 input -> 3 outputs: identity A curve at 32, 2-point 8-bit CLUT at 44.
        var tag = new byte[70];
        "mAB "u8.CopyTo(tag);
        tag[8] = 1;
        tag[9] = 3;
        tag[27] = 44;
        tag[31] = 32;
        "curv"u8.CopyTo(tag.AsSpan(32));
        tag[44] = 2;
        tag[60] = 1;
        byte[] nodes = [0, 51, 255, 255, 153, 0];
        nodes.CopyTo(tag, 64);

        var lut = IccMultiLut.Parse(tag);
        // With two grid nodes, input 0.25 lies a quarter of the way from the first node to the
        // second, and each output is the linear blend of the two node values.
        Near([0.25, 0.3, 0.75], lut.Evaluate([0.25]), 1e-9);
        // 68 bytes cut off the end of the six node bytes copied at 64, so the parser must refuse
        // the tag.
        Assert.Throws<System.IO.InvalidDataException>(() => IccMultiLut.Parse(tag.AsSpan(0, 68)));
    }

    private static void Near(double[] expected, double[] actual, double tolerance)
    {
        // Compares element by element against an absolute tolerance and names the first index that
        // fails.
        Assert.Equal(expected.Length, actual.Length);
        for (var i = 0; i < expected.Length; i++)
        {
            Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"[{i}] expected {expected[i]}, got {actual[i]}");
        }
    }

    [Fact]
    public void BuiltInCmykWhiteIsL100AndGreyIsNeutralInTheVersion2Encoding()
    {
        var toLab = IccColorTransform.Create(Cmyk, IccRenderingIntent.MediaRelativeColorimetric)!;
        Assert.Equal(100.0, toLab.ToLab([0.0, 0.0, 0.0, 0.0]).L, 1);
        var grey = toLab.ToLab([0.0, 0.0, 0.0, 0.5]);
        // Neutral grey means a and b both round to zero at one decimal.
        Assert.Equal((0.0, 0.0), (Math.Round(grey.A2, 1), Math.Round(grey.B, 1)));
    }
}
