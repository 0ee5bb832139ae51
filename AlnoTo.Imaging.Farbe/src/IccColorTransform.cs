using System;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging.Farbe;
/// <summary>
/// 能把设备颜色端值连接到 connection space 的颜色转换。
/// 当 profile 内带有 <c>AToB</c>/<c>mft_1|mft_2</c> 查找表时使用查找表路径；
/// 否则回退到旧的 RGB 矩阵 + TRC 路径。
/// </summary>
public sealed class IccColorTransform {
private readonly int _channels;
private readonly IccToneCurve[] _curves;
private readonly double[] _matrix;
private readonly double[] _invMatrix;
private readonly IccMultiLut _lut;
private readonly IccColorSpace _space;
private readonly bool _encodedLabV2;

/// <summary>
/// Matrix path: always three channels and XYZ output. The inverse is computed here, so a singular
/// colorant matrix throws at construction and FromMatrixTrc returns null.
/// </summary>
private IccColorTransform(IccToneCurve[] curves,double[] matrix) {
_channels=3;
_curves=curves;
_matrix=matrix;
_invMatrix=IccColor.InvertMatrix(matrix);
_space=IccColorSpace.Xyz;
}

/// <summary>
/// LUT path: curves and matrices stay null, and the channel count comes from the table's input
/// side.
/// </summary>
private IccColorTransform(IccMultiLut lut,IccColorSpace space,bool encodedLabV2) {
_channels=lut.InputChannels;
_lut=lut;
_space=space;
_encodedLabV2=encodedLabV2;
}

/// <summary>获取设备通道数。</summary>
public int ChannelCount => _channels;

/// <summary>获取此转换产生的 profile connection space。</summary>
public IccColorSpace ConnectionSpace => _space;

/// <summary>尝试基于 RGB matrix + TRC 标签创建转换。</summary>
/// <param name="profile">包含 <c>rXYZ</c>、<c>gXYZ</c>、<c>bXYZ</c>、<c>rTRC</c>、<c>gTRC</c>、<c>bTRC</c> 的 ICC profile。</param>
/// <returns>成功时返回转换对象；输入不是可用 RGB 矩阵/TRC profile 时返回 <see langword="null"/>。</returns>
public static IccColorTransform? FromMatrixTrc(IccProfile profile) {
ArgumentNullException.ThrowIfNull(profile);
// Only RGB profiles carrying all six matrix/TRC tags qualify. Anything else returns null before
// any tag is parsed.
if(profile.DataColorSpace!=IccColorSpace.Rgb||!profile.HasMatrixTrc) return null;
try {
var curves=new[]{
IccToneCurve.Parse(profile.GetTagData("rTRC")),
IccToneCurve.Parse(profile.GetTagData("gTRC")),
IccToneCurve.Parse(profile.GetTagData("bTRC"))
};
var r=ReadXyz(profile,"rXYZ");
var g=ReadXyz(profile,"gXYZ");
var b=ReadXyz(profile,"bXYZ");
// 行主序存储：每列为对应 RGB 通道在 PCS 上的单色响应。
var matrix=new[]{r.X,g.X,b.X, r.Y,g.Y,b.Y, r.Z,g.Z,b.Z};
return new IccColorTransform(curves,matrix);
} catch(InvalidDataException) {
return null;
}
}

/// <summary>按照指定 profile 与渲染意图创建转换。会优先选择 LUT 路径。</summary>
/// <param name="profile">ICC profile。</param>
/// <param name="intent">渲染意图。</param>
/// <returns>转换实例；无 可用 LUT、矩阵 TRC 路径时返回 <see langword="null"/>。</returns>
public static IccColorTransform? Create(IccProfile profile,IccRenderingIntent intent=IccRenderingIntent.MediaRelativeColorimetric) {
ArgumentNullException.ThrowIfNull(profile);
var tag=MapIntentToAtoBTag(profile,intent);
if(tag is not null&&profile.HasTag(tag)) {
try {
// A table that fails to parse is ignored, and the matrix/TRC path is tried instead.
return new IccColorTransform(IccMultiLut.Parse(profile.GetTagData(tag)),profile.ProfileConnectionSpace,profile.VersionMajor<4);
} catch(InvalidDataException) {
// 回退到矩阵 TRC 路径。
}
}
return FromMatrixTrc(profile);
}

/// <summary>将设备值转换到 profile connection space。</summary>
/// <param name="device">归一化为 <c>[0,1]</c> 的设备通道值（值通道数应等于 <see cref="ChannelCount"/>）。</param>
/// <returns>connection space 中的 XYZ 坐标。</returns>
public IccXyz ToConnectionSpace(ReadOnlySpan<double> device) {
// The length check runs first. It also protects the fixed indexes 0–2 on the matrix path.
if(device.Length!=_channels) throw new ArgumentException($"Expected {_channels} channels but got {device.Length}.",nameof(device));
if(_lut is { } lut) {
var pcs=lut.Evaluate(device);
// Lab output is decoded and converted to XYZ against D50, so both paths return XYZ.
return _space==IccColorSpace.Lab?IccColor.LabToXyz(DecodeLab(pcs,_encodedLabV2),IccColor.D50):DecodeXyz(pcs);
}
// Each curve linearises its own channel. The matrix then sums the primaries, so (1,1,1) gives
// rXYZ+gXYZ+bXYZ when each curve maps 1 to 1.
var linear=new IccXyz(_curves[0].Evaluate(device[0]),_curves[1].Evaluate(device[1]),_curves[2].Evaluate(device[2]));
return IccColor.ApplyMatrix(_matrix,linear);
}

/// <summary>将设备值转换为 CIE Lab。当 LUT 输出即为 Lab 空间时直接返回，避免 XYZ 往返。</summary>
/// <param name="device">归一化为 <c>[0,1]</c> 的设备通道值。</param>
/// <returns>对应的 L*a*b*。</returns>
public IccLab ToLab(ReadOnlySpan<double> device) {
if(_lut is { } lut&&_space==IccColorSpace.Lab) {
// Repeats the check because this branch skips ToConnectionSpace.
if(device.Length!=_channels) throw new ArgumentException($"Expected {_channels} channels but got {device.Length}.",nameof(device));
return DecodeLab(lut.Evaluate(device),_encodedLabV2);
}
return IccColor.XyzToLab(ToConnectionSpace(device),IccColor.D50);
}

/// <summary>从 connection space 求反向映射到设备颜色。</summary>
/// <param name="pcs">connection space 中的 XYZ 坐标。</param>
/// <returns>归一化到 <c>[0,1]</c> 范围的设备通道值。</returns>
/// <exception cref="NotSupportedException">LUT 路径下反向映射通常需要使用 <see cref="IccBackwardTransform"/>。</exception>
public double[] FromConnectionSpace(IccXyz pcs) {
if(_lut!=null) throw new NotSupportedException("LUT-based backward transform isn't supported. Try B2A tables via IccBackwardTransform.");
// Inverse matrix, then inverse curves. The reverse of the forward order, with no clamping of the
// result.
var linear=IccColor.ApplyMatrix(_invMatrix,pcs);
return new[]{
_curves[0].EvaluateInverse(linear.X),
_curves[1].EvaluateInverse(linear.Y),
_curves[2].EvaluateInverse(linear.Z)
};
}

/// <summary>
/// Absolute colorimetric and unlisted intents share A2B1.
/// </summary>
private static string? MapIntentToAtoBTag(IccProfile profile,IccRenderingIntent intent)=>intent switch{
IccRenderingIntent.Perceptual=>"A2B0",
IccRenderingIntent.MediaRelativeColorimetric=>"A2B1",
IccRenderingIntent.Saturation=>"A2B2",
IccRenderingIntent.IccAbsoluteColorimetric=>"A2B1",
_=>"A2B1"
};

private static IccLab DecodeLab(double[] values,bool encodedLabV2) {
var multiplier=encodedLabV2?100.390625d:100d;
// The older 16-bit encoding has a* = 0 at 0x8000, so a*, b* scale by 65535/256 there.
var ab=encodedLabV2?65535d/256:255d;
// (0.5, 128/255, 128/255) decodes to Lab (50, 0, 0) in the newer encoding; (0.5, 0x8000/65535,
// 0x8000/65535) to about (50.195, 0, 0) in the older one.
return new IccLab(values[0]*multiplier,values[1]*ab-128,values[2]*ab-128);
}

private static IccXyz DecodeXyz(double[] values) {
// An encoded 1.0 decodes to 65535/32768 ≈ 1.99997, the top of the range.
return new IccXyz(values[0]*65535.0/32768,values[1]*65535.0/32768,values[2]*65535.0/32768);
}

private static IccXyz ReadXyz(IccProfile profile,string tag) {
ReadOnlySpan<byte> data=profile.GetTagData(tag);
// Layout: a 4-byte "XYZ " signature, 4 reserved bytes, then three 4-byte numbers at offsets 8, 12
// and 16, so at least 20 bytes.
if(data.Length<20||Encoding.ASCII.GetString(data.Slice(0,4))!="XYZ ") throw new InvalidDataException("Invalid "+tag+" tag.");
return new IccXyz(S15Fixed16(data,8),S15Fixed16(data,12),S15Fixed16(data,16));
}

/// <summary>
/// Big-endian signed 16.16 value. The shift into the int sign bit makes negatives work. Bytes 00 00
/// F6 D6 give 63190/65536 ≈ 0.9642.
/// </summary>
private static double S15Fixed16(ReadOnlySpan<byte> data,int offset)=>((data[offset]<<24)|(data[offset+1]<<16)|(data[offset+2]<<8)|data[offset+3])/65536.0;
}
