namespace AlnoTo.Imaging;


/// <summary>
/// Ein aus einer ICO- oder CUR-Datei gelesenes Bild.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="HotspotX"/> und <see cref="HotspotY"/> gelten nur fuer Eintraege einer CUR-
/// Zeigerdatei, die in der ICO-Form in denselben Bytes liegenden Farbflaechen-Zaehler
/// nennen dort die Klickstelle des Zeigers. Bei gewoehnlichen Bildern stehen sie auf null.
/// </para>
/// </remarks>
/// <param name="Image">Das dekodierte Bild (RGBA, obere Zeile zuerst).</param>
/// <param name="HotspotX">In CUR-Dateien: X-Koordinate der Klickstelle in Pixeln, sonst 0.</param>
/// <param name="HotspotY">In CUR-Dateien: Y-Koordinate der Klickstelle in Pixeln, sonst 0.</param>
public sealed record IconImage(RgbaImage Image, int HotspotX = 0, int HotspotY = 0);

/// <summary>
/// Optionen zur Kodierung von ICNS-Dateien.
/// </summary>
/// <param name="PreferArgbForSmallSizes">
/// <see langword="true"/>: Bilder mit 16 oder 32 Pixel als ARGB-Bloecke (<c>ic04</c>,
/// <c>ic05</c>). <see langword="false"/>: diese Groessen in den Alt-Typen mit RLE-
/// komprimiertem RGB-Block und 8-Bit-Maske.
/// </param>
public sealed record IcnsEncodeOptions(bool PreferArgbForSmallSizes = false);
