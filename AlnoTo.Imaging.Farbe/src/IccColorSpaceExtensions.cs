using System;

namespace AlnoTo.Imaging.Farbe;
/// <summary>
/// ICC 颜色空间扩展方法。
/// </summary>
public static class IccColorSpaceExtensions {
/// <summary>返回颜色空间的通道数。</summary>
/// <param name="space">ICC 颜色空间。</param>
/// <returns>AtoB 表包所需通道数。</returns>
/// <exception cref="ArgumentOutOfRangeException"><paramref name="space"/> 不是已定义枚举值。</exception>
public static int ChannelCount(this IccColorSpace space)=>space switch{
IccColorSpace.Gray=>1,
IccColorSpace.Xyz or IccColorSpace.Lab or IccColorSpace.Luv or IccColorSpace.YCbCr or IccColorSpace.Yxy or IccColorSpace.Rgb or IccColorSpace.Hsv or IccColorSpace.Hls or IccColorSpace.Cmy or IccColorSpace.Color3=>3,
IccColorSpace.Cmyk or IccColorSpace.Color4=>4,
IccColorSpace.Color2=>2,
IccColorSpace.Color5=>5,
IccColorSpace.Color6=>6,
IccColorSpace.Color7=>7,
IccColorSpace.Color8=>8,
IccColorSpace.Color9=>9,
IccColorSpace.Color10=>10,
IccColorSpace.Color11=>11,
IccColorSpace.Color12=>12,
IccColorSpace.Color13=>13,
IccColorSpace.Color14=>14,
IccColorSpace.Color15=>15,
_=>throw new ArgumentOutOfRangeException(nameof(space),space,null)
};
}
