using System.Buffers.Binary;
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts.Tests;

// Cases for mended faults: each fails with the old code.
public class MendTests2
{
    [Fact]
    public void SfntHeadChecksumIsTakenWithZeroAdjustment()
    {
        var head = new byte[54];
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0), 0x00010000);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0x12345678);   // a stale checkSumAdjustment
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(12), 0x5F0F3CF5);
        var font = SfntWriter.Write(SfntWriter.TrueType, [("head", head), ("maxp", new byte[6])]);
        // head sorts first, so its record is the first; the sum covers the version and magic words.
        Assert.Equal("head", Encoding.ASCII.GetString(font, 12, 4));
        Assert.Equal(0x00010000u + 0x5F0F3CF5u, BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(16)));
    }
}
