/*
 * Labels inked pixels into 8-connected groups and returns one bounding box per group. A first
 * raster pass joins each inked pixel with its already visited inked neighbours in a union-find
 * forest over pixel indices y * width + x. A second pass maps each inked pixel to its root and
 * grows that root's box in four dictionaries.
 */
namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Zusammenhangskomponenten der Tinte (8er-Nachbarschaft, Union-Find),
/// geliefert als Begrenzungsrahmen je Komponente.
/// </summary>
internal static class OcrConnectedComponents
{
  /// <summary>
  /// Obergrenze der Pixelzahl fuer das dichte Elternraster (4 Bytes je Pixel —
  /// 256 MiB bei 8000x8000). Groessere Bilder ergeben keine Komponenten.
  /// </summary>
  public const long DefaultMaxPixels = 64_000_000;

  public static IReadOnlyList<OcrBox> Find(OcrImage image, int threshold, long maxPixels = DefaultMaxPixels)
  {
    int cw = image.Width;
    int ch = image.Height;
    // The long product avoids int overflow; 8000x8000 equals the default limit and is still
    // processed, while 8001x8000 returns no components.
    if (cw == 0 || ch == 0 || (long)cw * ch > maxPixels)
    {
      return Array.Empty<OcrBox>();
    }
    byte[] ink = image.Ink;
    // Union-Find ueber alle Pixel; verbunden werden der linke, der obere und
    // die beiden oberen diagonalen Nachbarn.
    int[] parent = new int[cw * ch];
    for (int i = 0; i < parent.Length; i++)
    {
      parent[i] = i;
    }

    int Root(int i)
    {
      while (parent[i] != i)
      {
        // Path halving points each visited node at its grandparent, which shortens later lookups.
        parent[i] = parent[parent[i]];
        i = parent[i];
      }
      return i;
    }

    void Join(int a, int b)
    {
      int ra = Root(a);
      int rb = Root(b);
      if (ra != rb)
      {
        // The smaller index always becomes the root, so each root is the first pixel of its set in
        // raster order.
        if (ra < rb)
        {
          parent[rb] = ra;
        }
        else
        {
          parent[ra] = rb;
        }
      }
    }

    for (int y = 0; y < ch; y++)
    {
      int row = y * cw;
      for (int x = 0; x < cw; x++)
      {
        int c = row + x;
        // A pixel counts as ink when its value is at or above the threshold.
        if (ink[c] < threshold)
        {
          continue;
        }
        // Only the left, upper-left, upper and upper-right neighbours are checked, because the
        // other four are visited later and link back to this pixel then.
        if (x > 0 && ink[c - 1] >= threshold)
        {
          Join(c, c - 1);
        }
        if (y > 0)
        {
          int up = c - cw;
          if (ink[up] >= threshold)
          {
            Join(c, up);
          }
          if (x > 0 && ink[up - 1] >= threshold)
          {
            Join(c, up - 1);
          }
          if (x < cw - 1 && ink[up + 1] >= threshold)
          {
            Join(c, up + 1);
          }
        }
      }
    }

    Dictionary<int, int> minX = new(), minY = new(), maxX = new(), maxY = new();
    for (int y = 0; y < ch; y++)
    {
      int row = y * cw;
      for (int x = 0; x < cw; x++)
      {
        int c = row + x;
        if (ink[c] < threshold)
        {
          continue;
        }
        int root = Root(c);
        if (!minX.TryGetValue(root, out int mnx))
        {
          // The first pixel seen for a root starts that root's box at this pixel.
          minX[root] = maxX[root] = x;
          minY[root] = maxY[root] = y;
          continue;
        }
        if (x < mnx)
        {
          minX[root] = x;
        }
        if (x > maxX[root])
        {
          maxX[root] = x;
        }
        if (y < minY[root])
        {
          minY[root] = y;
        }
        if (y > maxY[root])
        {
          maxY[root] = y;
        }
      }
    }
    List<OcrBox> boxes = new(minX.Count);
    foreach (int root in minX.Keys)
    {
      boxes.Add(new OcrBox(minX[root], minY[root], maxX[root] - minX[root] + 1, maxY[root] - minY[root] + 1));
    }
    return boxes;
  }
}
