namespace AlnoTo.Imaging;

/// <summary>
/// Ergebnis von <see cref="HevcIntraEncoder"/>: die Parameter-Saetze, die Slice-Daten mit
/// 4-Byte-Laengenpraefix und der HEVCDecoderConfigurationRecord fuer den Bildcontainer.
/// </summary>
public sealed record HevcEncodeResult(byte[] Vps, byte[] Sps, byte[] Pps, byte[] Bitstream, byte[] DecoderConfiguration);
