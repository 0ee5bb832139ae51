using System;
using System.IO;

namespace AlnoTo.Imaging.Farbe;
/// <summary>
/// 将 Lab 或 XYZ/PCS 坐标反向映射到设备颜色的转换对象。
/// 基于 profile 中的 <c>BToA</c> 查找表；表不可用时 <see cref="Create"/> 返回 <c>null</c>。
/// </summary>
public sealed class IccBackwardTransform {
private readonly IccMultiLut _lut;
private readonly IccColorSpace _space;
private readonly bool _encodedLabV2;

private IccBackwardTransform(IccMultiLut lut,IccColorSpace space,bool encodedLabV2) {
_lut=lut;
_space=space;
_encodedLabV2=encodedLabV2;
}

/// <summary>获取设备通道数。</summary>
public int DeviceChannels => _lut.OutputChannels;

/// <summary>获取表包输出的 profile connection space。</summary>
public IccColorSpace ConnectionSpace => _space;

/// <summary>按照指定 profile 与渲染意图创建反向转换。</summary>
/// <param name="profile">目标 profile。</param>
/// <param name="intent">渲染意图。</param>
/// <returns>反向转换实例；当前 LUT 路径不可用时返回 <see langword="null"/>。</returns>
public static IccBackwardTransform? Create(IccProfile profile,IccRenderingIntent intent=IccRenderingIntent.MediaRelativeColorimetric) {
ArgumentNullException.ThrowIfNull(profile);
// Absolute colorimetric and any unlisted intent read the same B2A1 table as media-relative. No
// white-point scaling is applied here for absolute.
var tag=intent switch{
IccRenderingIntent.Perceptual=>"B2A0",
IccRenderingIntent.MediaRelativeColorimetric=>"B2A1",
IccRenderingIntent.Saturation=>"B2A2",
IccRenderingIntent.IccAbsoluteColorimetric=>"B2A1",
_=>"B2A1"
};
if(!profile.HasTag(tag)) return null;
try {
// Profiles below major version 4 use the older Lab encoding. A table that fails to parse yields
// null, the same as a missing tag.
return new IccBackwardTransform(IccMultiLut.Parse(profile.GetTagData(tag)),profile.ProfileConnectionSpace,profile.VersionMajor<4);
} catch(InvalidDataException) {
return null;
}
}

/// <summary>由 CIE Lab 坐标求设备颜色。</summary>
/// <param name="lab">CIE Lab 坐标。</param>
/// <returns>归一化到 <c>[0,1]</c> 范围的设备通道值。</returns>
public double[] FromLab(IccLab lab) {
var pcs=_space==IccColorSpace.Lab?EncodeLab(lab,_encodedLabV2):EncodeXyz(IccColor.LabToXyz(lab,IccColor.D50));
return _lut.Evaluate(pcs);
}

/// <summary>由 profile connection space 的 XYZ 坐标求设备颜色。</summary>
/// <param name="pcs">PCS 中的 XYZ 坐标。</param>
/// <returns>归一化到 <c>[0,1]</c> 范围的设备通道值。</returns>
public double[] FromConnectionSpace(IccXyz pcs) {
var input=_space==IccColorSpace.Lab?EncodeLab(IccColor.XyzToLab(pcs,IccColor.D50),_encodedLabV2):EncodeXyz(pcs);
return _lut.Evaluate(input);
}

private static double[] EncodeLab(IccLab lab,bool encodedLabV2) {
// L=50 encodes as 50/100.390625 ≈ 0.4981 in the older encoding and 0.5 otherwise. a*=0 encodes as
// 0x8000/65535 in the older encoding and 128/255 ≈ 0.502 otherwise. Out-of-range values are
// clamped, not rejected.
var divisor=encodedLabV2?100.390625d:100d;
var ab=encodedLabV2?65535d/256:255d;
return new[]{
Math.Clamp(lab.L/divisor,0d,1d),
Math.Clamp((lab.A2+128d)/ab,0d,1d),
Math.Clamp((lab.B+128d)/ab,0d,1d)
};
}

private static double[] EncodeXyz(IccXyz xyz) {
// Y=1.0 encodes as 32768/65535 ≈ 0.500008. Anything above about 2.0 clamps to 1.
return new[]{
Math.Clamp(xyz.X*32768d/65535d,0d,1d),
Math.Clamp(xyz.Y*32768d/65535d,0d,1d),
Math.Clamp(xyz.Z*32768d/65535d,0d,1d)
};
}
}
