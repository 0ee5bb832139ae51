using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Einzelbild eines animierten Cursors (<c>acon</c>) als anzeigefertiges RGBA-Bild
/// plus Hotspot und Anzeige-Dauer in Jiffies (1/60 s).
/// </summary>
public sealed record class AniFrame(RgbaImage Image, int HotspotX, int HotspotY, int DisplayJiffies);

/// <summary>
/// Animierter Cursor (Windows <c>acon</c>-Format) als anzeigefertiges gemeinsames
/// Modell mit kolorierten Bildern pro Frame. Fehlt eine <c>seq </c>-Chunk, ist die
/// Reihenfolge die der Frame-Bilder.
/// </summary>
public sealed record class AniCursor(
    int Width,
    int Height,
    IReadOnlyList<AniFrame> Frames,
    IReadOnlyList<int> Sequence);
