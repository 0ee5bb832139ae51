namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Einstellungen der profilgestuetzten Spaltenerkennung fuer mehrspaltige
/// Layouts: je Pixelspalte wird vermerkt, ob Tinte vorkommt, und die Seite an
/// ausreichend breiten tintenfreien Gassen in Rahmen je Textspalte geteilt.
/// </summary>
public sealed class OcrColumnOptions
{
  /// <summary>Tintenstaerke ab der eine Spalte als belegt zaehlt.</summary>
  public int InkThreshold
  {
    get;
    init;
  } = 32;
  /// <summary>Mindestbreite einer tintenfreien Gasse zwischen zwei Spalten.</summary>
  public int MinGutterWidth
  {
    get;
    init;
  } = 24;
  /// <summary>Mindestbreite einer Textspalte; schmalere werden verworfen.</summary>
  public int MinColumnWidth
  {
    get;
    init;
  } = 8;
}

public static class OcrColumnDetector
{
  /// <summary>
  /// Erkennt Spalten auf einer Seite als Rahmen, geordnet von links nach
  /// rechts; jeder Rahmen deckt seine Spalte ueber die volle Seitenhoehe ab.
  /// Eine tintenfreie Seite ergibt eine leere Sequenz.
  /// </summary>
  public static IReadOnlyList<OcrBox> DetectColumns(OcrImage page, OcrColumnOptions? options = null)
  {
    ArgumentNullException.ThrowIfNull(page);
    options ??= new OcrColumnOptions();
    int cw = page.Width;
    int ch = page.Height;
    if (cw == 0 || ch == 0)
    {
      return Array.Empty<OcrBox>();
    }
    // Belegungsprofil je Spalte: belegt, sobald ein Pixel die Tintenschwelle
    // erreicht.
    bool[] occupied = new bool[cw];
    // A column counts as occupied if any pixel anywhere in its height reaches the threshold. A
    // single inked pixel in a gutter, for example from a heading spanning columns, therefore joins
    // the columns on both sides.
    for (int y = 0; y < ch; y++)
    {
      int rowOff = y * cw;
      for (int x = 0; x < cw; x++)
      {
        // Ink is row-major, indexed y*Width+x.
        if (page.Ink[rowOff + x] >= options.InkThreshold)
        {
          occupied[x] = true;
        }
      }
    }
    List<OcrBox> columns = new();
    int firstOccupied = 0;
    while (firstOccupied < cw && !occupied[firstOccupied])
    {
      firstOccupied++;
    }
    if (firstOccupied == cw)
    {
      return Array.Empty<OcrBox>();
    }
    int colStart = firstOccupied;
    int lastInk = firstOccupied;
    int run = 0;
    // run counts the blank columns since lastInk, and a split happens only when ink resumes. With
    // MinGutterWidth 24, blank columns 30..53 followed by ink at 54 close the column at 29 and
    // start the next at 54.
    for (int x = firstOccupied + 1; x < cw; x++)
    {
      if (occupied[x])
      {
        if (run >= options.MinGutterWidth)
        {
          AddColumn(columns, colStart, lastInk, options.MinColumnWidth, page);
          colStart = x;
        }
        lastInk = x;
        run = 0;
      }
      else
      {
        run++;
      }
    }
    // The last column ends at lastInk, so the right margin is excluded, just as firstOccupied
    // skips the left margin.
    AddColumn(columns, colStart, lastInk, options.MinColumnWidth, page);
    return columns;
  }

  private static void AddColumn(List<OcrBox> columns, int start, int lastInk, int minWidth, OcrImage page)
  {
    int width = lastInk - start + 1;
    // A narrow column is dropped, not merged into a neighbour, so a page with ink can still give
    // no columns.
    if (width >= minWidth)
    {
      columns.Add(new OcrBox(start, 0, width, page.Height));
    }
  }
}
