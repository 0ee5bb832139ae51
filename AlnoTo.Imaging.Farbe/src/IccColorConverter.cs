using System;

namespace AlnoTo.Imaging.Farbe;
/// <summary>
/// 通过 PCS 串联设备到设备转换的高层颜色转换器。
/// </summary>
public sealed class IccColorConverter {
private readonly IccColorTransform _source;
private readonly IccBackwardTransform _destinationBackward;

private IccColorConverter(IccColorTransform source,IccBackwardTransform destinationBackward) {
_source=source;
_destinationBackward=destinationBackward;
}

/// <summary>源设备通道数。</summary>
public int SourceChannels => _source.ChannelCount;

/// <summary>目标设备通道数。</summary>
public int DestinationChannels => _destinationBackward.DeviceChannels;

/// <summary>使用 PCS 连接两个 profile 创建颜色转换器。</summary>
/// <param name="source">源 profile。</param>
/// <param name="destination">目标 profile。</param>
/// <param name="intent">源与目标两侧共用的渲染意图。</param>
/// <returns>转换器实例；任一侧 LUT 不可用时返回 <see langword="null"/>。</returns>
public static IccColorConverter? Create(IccProfile source,IccProfile destination,IccRenderingIntent intent=IccRenderingIntent.MediaRelativeColorimetric) {
ArgumentNullException.ThrowIfNull(source);
ArgumentNullException.ThrowIfNull(destination);
// The same intent selects the table on both sides. The source may fall back to matrix/TRC, but the
// destination needs a B2A table, otherwise the result is null.
var s=IccColorTransform.Create(source,intent);
var d=IccBackwardTransform.Create(destination,intent);
return s!=null&&d!=null?new IccColorConverter(s,d):null;
}

/// <summary>执行设备到设备转换。</summary>
/// <param name="device">源设备通道值，值域 <c>[0,1]</c>。</param>
/// <returns>目标设备通道值，值域 <c>[0,1]</c>。</returns>
public double[] Convert(ReadOnlySpan<double> device) {
// The hand-off is always XYZ. Each side converts to its own connection space, so Lab-PCS and
// XYZ-PCS profiles still chain. A device span whose length differs from SourceChannels throws
// ArgumentException.
var pcs=_source.ToConnectionSpace(device);
return _destinationBackward.FromConnectionSpace(pcs);
}
}
