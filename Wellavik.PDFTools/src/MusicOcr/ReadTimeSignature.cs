using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Die Taktart, wie sie beim Lesen einer Zeile herauskommt.
/// Left/Right sind die Koordinaten im Zeilenbild; <c>null</c>, wenn die
/// Taktart nicht lesbar war.
/// </summary>
internal sealed record ReadTimeSignature(
    TimeSignature? Time, int Left, int Right, TimeSignature? Naechste = null);
