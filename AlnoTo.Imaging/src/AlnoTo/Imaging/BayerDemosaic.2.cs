namespace AlnoTo.Imaging;

/// <summary>
///     Interpolation einer Sensorebene mit 2x2-Farbfiltergitter zu drei Farben.
/// </summary>
public static class BayerDemosaic
{
  /// <summary>
  ///     Bilineare Interpolation: Für jeden Bildpunkt bleibt die eigene Farbe stehen, die beiden
  ///     fehlenden werden als Mittel der Nachbarn dieser Farbe im 3x3-Umfang bestimmt.
  /// </summary>
  /// <param name="plane">Die Sensorebene mit einem Wert je Gitterposition, zeilenweise.</param>
  /// <param name="width">Breite der Sensorebene in Pixel.</param>
  /// <param name="height">Höhe der Sensorebene in Pixel.</param>
  /// <param name="pattern">
  ///     Das 2x2-Filtergitter links nach rechts und oben nach unten mit den
  ///     Kanalnummern <c>0</c>, <c>1</c>, <c>2</c>.
  /// </param>
  /// <returns>Die Ebene dreifach verschachtelt, drei Fließkommawerte je Bildpunkt.</returns>
  public static Double[] Bilinear(Double[] plane, Int32 width, Int32 height, Int32[] pattern)
  {
    ArgumentNullException.ThrowIfNull(plane);
    ArgumentNullException.ThrowIfNull(pattern);
    // A longer plane is accepted; only the first width * height values are used.
    if (width <= 0 ||
        height <= 0 ||
        plane.Length < (Int64)width * height)
    {
      throw new ArgumentException("Die Masse passen nicht zur Sensorebene.", nameof(plane));
    }

    if (pattern.Length is not 4)
    {
      throw new ArgumentException("Das Filtergitter muss vier Eintraege haben (2x2).", nameof(pattern));
    }

    Double[] result = new Double[(Int64)width * height * 3];
    for (Int32 y = 0; y < height; y++)
    {
      for (Int32 x = 0; x < width; x++)
      {
        // Row-major 2x2 index; e.g. pattern 0, 1, 1, 2 gives channel 1 at (1, 0) and channel 2 at
        // (1, 1).
        Int32 color = pattern[((y & 1) * 2) + (x & 1)];
        Int32 base0 = ((y * width) + x) * 3;
        for (Int32 channel = 0; channel < 3; channel++)
        {
          // Only the missing channels are interpolated, so Neighbourhood never counts the centre
          // pixel.
          result[base0 + channel] = channel == color
            ? plane[(y * width) + x]
            : Neighbourhood(plane, width, height, pattern, x, y, channel);
        }
      }
    }

    return result;
  }

  /// <summary>Mittel aller Gitterwerte derselben Farbe im 3x3-Umfang um einen Bildpunkt.</summary>
  private static Double Neighbourhood(Double[] plane, Int32 width, Int32 height, Int32[] pattern, Int32 x, Int32 y, Int32 channel)
  {
    Double sum = 0;
    Int32 count = 0;
    for (Int32 yy = -1; yy <= 1; yy++)
    {
      Int32 sampleY = y + yy;
      if (sampleY < 0 || sampleY >= height)
      {
        continue;
      }

      for (Int32 xx = -1; xx <= 1; xx++)
      {
        Int32 sampleX = x + xx;
        if (sampleX < 0 ||
            sampleX >= width ||
            pattern[((sampleY & 1) * 2) + (sampleX & 1)] != channel)
        {
          continue;
        }

        // With pattern 0, 1, 1, 2, the corner pixel (0, 0) averages green from two neighbours and
        // takes blue from (1, 1) alone.
        sum += plane[(sampleY * width) + sampleX];
        count++;
      }
    }

    // When no neighbour has the channel, as in a 1x1 plane or a pattern without it, the pixel's
    // own value is used.
    return count > 0 ? sum / count : plane[(y * width) + x];
  }
}
