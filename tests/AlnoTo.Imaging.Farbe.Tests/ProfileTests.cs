/*
 * Checks that ICC profile bytes parse into header fields, tags and a working transform, using the
 * built-in profiles, a profile file read from the system, and copies of the built-in sRGB bytes
 * damaged at known header and tag-table offsets. Damaged data must make Parse throw
 * InvalidDataException and TryParse return false.
 */
using System.IO;
using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Imaging.Farbe.Tests;

public class ProfileTests
{
    [Fact]
    public void SRgbBuiltInParsesBackAsMatrixTrcProfileWhoseWhiteIsD50()
    {
        var profile = IccProfile.Parse(IccStandardProfiles.SRgb());

        Assert.Equal((2, 4), (profile.VersionMajor, profile.VersionMinor));
        Assert.Equal(IccDeviceClass.Display, profile.DeviceClass);
        Assert.Equal(IccColorSpace.Rgb, profile.DataColorSpace);
        Assert.Equal(IccColorSpace.Xyz, profile.ProfileConnectionSpace);
        Assert.Equal("sRGB (Wellavik built-in)", profile.Description);
        Assert.True(profile.HasMatrixTrc);
        // The three TRC tags share one stored body.
        Assert.Equal(profile.Tag("rTRC")!.Value.Offset, profile.Tag("bTRC")!.Value.Offset);
        // Device white through the matrix/TRC path must land on the D50 white of the connection
        // space to three decimals.
        var white = IccColorTransform.Create(profile)!.ToConnectionSpace([1.0, 1.0, 1.0]);
        Assert.Equal(IccColor.D50.X, white.X, 3);
        Assert.Equal(IccColor.D50.Y, white.Y, 3);
        Assert.Equal(IccColor.D50.Z, white.Z, 3);
    }

    [Fact]
    public void ChromaticityProfilesAreBradfordAdaptedToD50()
    {
        var profile = IccProfile.Parse(IccStandardProfiles.AdobeRgb1998());
        var transform = IccColorTransform.Create(profile)!;

        // Adobe RGB (1998) red colorant after Bradford adaptation D65 -> D50.
        var red = transform.ToConnectionSpace([1.0, 0.0, 0.0]);
        Assert.Equal(0.6097, red.X, 5e-4);
        Assert.Equal(0.3111, red.Y, 5e-4);
        Assert.Equal(0.0195, red.Z, 5e-4);
        var white = transform.ToConnectionSpace([1.0, 1.0, 1.0]);
        // Z of the white matching D50 shows the adaptation also moved the white point, not just
        // the red colorant.
        Assert.Equal(IccColor.D50.Z, white.Z, 3);
    }

    [Fact]
    public void GrayAndCmykBuiltInsParseBack()
    {
        var gray = IccProfile.Parse(IccStandardProfiles.Gray());
        Assert.Equal(IccColorSpace.Gray, gray.DataColorSpace);
        Assert.Equal(1, gray.ChannelCount);
        Assert.True(gray.HasGrayTrc);

        var cmyk = IccProfile.Parse(IccStandardProfiles.Cmyk());
        Assert.Equal(IccDeviceClass.Output, cmyk.DeviceClass);
        Assert.Equal(IccColorSpace.Lab, cmyk.ProfileConnectionSpace);
        Assert.Equal(4, cmyk.ChannelCount);
        Assert.True(cmyk.HasLutAToB(IccRenderingIntent.Perceptual));
        Assert.True(cmyk.HasLutBToA(IccRenderingIntent.IccAbsoluteColorimetric));
        // No B2A table for the Saturation intent is why the converter tests get null for that
        // intent.
        Assert.False(cmyk.HasLutBToA(IccRenderingIntent.Saturation));
        // B2A1 is stored as mft2, the 16-bit lut type.
        Assert.Equal("mft2", cmyk.Tag("B2A1")!.Value.TypeSignature);
    }

    [Fact]
    public void DebianSRgbProfileParsesWithTextTagsAndSampledCurves()
    {
        // Shipped by the Debian package icc-profiles-free.
        var profile = IccProfile.Parse(File.ReadAllBytes("/usr/share/color/icc/sRGB.icc"));

        Assert.Equal("sRGB", profile.Description);
        Assert.Equal("no copyright, use freely", profile.Copyright);
        Assert.Equal("lcms", profile.PreferredCmm);
        Assert.Equal("curv", profile.Tag("rTRC")!.Value.TypeSignature);
        Assert.Equal(0.9502, profile.MediaWhitePoint!.Value.X, 3);
        // Sampled sRGB curve: 0.5 linearises to about 0.214, so grey lands at L* about 53.4.
        var grey = IccColorTransform.Create(profile)!.ToLab([0.5, 0.5, 0.5]);
        // Precision 0 rounds both values to whole numbers, so any L that rounds to 53 passes.
        Assert.Equal(53.4, grey.L, 0);
    }

    [Theory]
    [InlineData(100)]
    [InlineData(200)]
    [InlineData(300)]
    public void TruncatedProfileIsRefused(int keep)
    {
        // 100 bytes end inside the 128-byte header, while 200 and 300 keep the header and cut off
        // later parts.
        var bytes = IccStandardProfiles.SRgb().AsMemory(0, keep);

        Assert.Throws<InvalidDataException>(() => IccProfile.Parse(bytes));
        // TryParse turns the same failure into false and a null profile instead of an exception.
        Assert.False(IccProfile.TryParse(bytes, out var profile));
        Assert.Null(profile);
    }

    [Fact]
    public void DataWithoutAcspSignatureIsRefused()
    {
        var bytes = IccStandardProfiles.SRgb();
        // Bytes 36 to 39 of the header hold the acsp file signature; changing one of them must be
        // reported with that name in the message.
        bytes[36] = (byte)'x';

        var error = Assert.Throws<InvalidDataException>(() => IccProfile.Parse(bytes));
        Assert.Contains("acsp", error.Message);
    }

    [Fact]
    public void TagReachingPastTheProfileEndIsRefused()
    {
        var bytes = IccStandardProfiles.SRgb();
        // Length of the first tag entry (bytes 140..143).
        bytes[140] = 0x00;
        // The big-endian length now begins 0x00 0x01, so it is at least 65536 bytes and reaches
        // past the end of the profile.
        bytes[141] = 0x01;

        Assert.Throws<InvalidDataException>(() => IccProfile.Parse(bytes));
    }

    [Fact]
    public void UnknownColorSpaceIsRefused()
    {
        var bytes = IccStandardProfiles.SRgb();
        "ABCD"u8.CopyTo(bytes.AsSpan(16));

        Assert.False(IccProfile.TryParse(bytes, out _));
    }
}
