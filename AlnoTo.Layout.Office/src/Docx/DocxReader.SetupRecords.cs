/*
 * Holds the private state DocxReader uses while reading a document: a per-read context that
 * carries shared lookup tables, page setup, mutable drawing counters and collected bookmarks, plus
 * page and frame geometry records and a rotation-and-flip transform that nested shapes combine
 * with Then and apply to points with Apply.
 */
using System.IO.Compression;
using System.Xml;
using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
  private sealed partial record ReadContext(
    FlowDocument Document,
    DocxReadReport Report,
    ZipArchive Archive,
    Dictionary<string, string> Relationships,
    Dictionary<string, bool> ListBullets,
    Dictionary<string, string> ListFormats,
    Dictionary<string, string> StyleNames,
    Dictionary<string, int> StyleHeadingLevels,
    IReadOnlySet<string> RefFields,
    ReadOnlyMemory<byte>? MathFont,
    DocxTrackChangesMode TrackChangesMode,
    SectionSetup PageSetup,
    DrawingMlTheme Theme,
    FloatingState Floating)
  {
    public bool HadDrawing { get; set; }
    public int DrawingHits { get; set; }
    public int VmlPictureHits { get; set; }
    /// <summary>
    /// Each entry pairs a block index with a bookmark name; the list is created once and filled
    /// through this getter.
    /// </summary>
    public List<(int Block, string Name)> Bookmarks { get; } = new();
  }

  /// <summary>
  /// Margins default to 72 points and the header to 36 points; a null Page falls back to A4 size in
  /// the properties below.
  /// </summary>
  private readonly record struct SectionSetup(PageSize? Page, int FramePageWidth, string? PortraitWidth, string? PortraitHeight, double LeftMargin = 72.0, double TopMargin = 72.0, double RightMargin = 72.0, double BottomMargin = 72.0, double Header = 36.0, bool FallbackLandscape = false)
  {
    public double PageWidthPoints => Page?.WidthPoints ?? PageSize.A4.WidthPoints;
    public double PageHeightPoints => Page?.HeightPoints ?? PageSize.A4.HeightPoints;
  }

  private readonly record struct FrameSetup(XmlElement? PageBackground, int FramePageWidth, int FrameMarginTop, bool FrameUpright, bool LastRenderedPageBreak);

  private readonly partial record struct ShapeTransform(double ArcDegrees, bool FlipH, bool FlipV)
  {
    public static ShapeTransform Identity => new(0, false, false);

    public ShapeTransform Then(double degrees, bool flipH, bool flipV)
    {
      // When exactly one flip is active, an added rotation turns the other way, so it is negated;
      // NaN or infinite angles add nothing.
      var mirrored = FlipH ^ FlipV; var angle = double.IsFinite(degrees) ? degrees : 0.0;
      return new(Normalize(ArcDegrees + (mirrored ? -angle : angle)), FlipH ^ flipH, FlipV ^ flipV);
    }

    public (double X, double Y) Apply(double x, double y, double width, double height)
    {
      // Flips are applied before rotation and mirror the point within the width-by-height box.
      if (FlipH) x = width - x;
      if (FlipV) y = height - y;
      if (ArcDegrees == 0) return (x, y);
      // Rotates about the box centre; for example, 90 degrees in a 100 by 100 box maps (100, 50)
      // to (50, 0).
      var radians = ArcDegrees * Math.PI / 180.0; var dx = x - width / 2; var dy = y - height / 2;
      return (width / 2 + dx * Math.Cos(radians) + dy * Math.Sin(radians), height / 2 - dx * Math.Sin(radians) + dy * Math.Cos(radians));
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so -90 becomes 270 and 450 becomes 90.
    /// </summary>
    private static double Normalize(double degrees) { var q = degrees % 360.0; if (!(q >= 0.0)) q += 360.0; return q; }
  }
}
