/*
 * Turns a PPTX package held in memory into a PptxPresentation with slide size, slides in order,
 * the layouts they share, theme, sections, notes and comments. Read opens the zip and loads
 * presentation.xml. It resolves each sldId to a slide part through the presentation relationships.
 * For each slide it merges the master and layout placeholder boxes so that shapes without their
 * own transform can take a position from them. ReadShapes walks each shape tree and hands sp, pic,
 * grpSp and graphicFrame elements to separate builders, which convert EMU values to points.
 * Missing or unparseable parts mostly become null and are skipped, while the listed exception
 * types anywhere in Read collapse the result to PptxPresentation.Empty.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Office;

namespace AlnoTo.Layout.Office.Pptx;

public static class PptxReader
{
  /// <summary>
  /// EMU values are divided by this to get points, for example 914400 EMU / 12700 = 72 pt, one
  /// inch.
  /// </summary>
  private const double EmuPerPoint = 12700.0;
  /// <summary>
  /// Used when a paragraph has no lnSpc/spcPct or an unusable value, and for every paragraph built
  /// from diagram data.
  /// </summary>
  private const double DefaultLineSpacingPercent = 100.0;
  /// <summary>
  /// RelationshipAttribute accepts only attributes in this namespace, so an unqualified id, such as
  /// the numeric id on sldId, is never taken for a relationship id.
  /// </summary>
  private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

  /// <summary>
  /// Empty map passed for shapes inside groups, so group children never inherit a layout or master
  /// placeholder box; the code here only reads it.
  /// </summary>
  private static readonly Dictionary<(string Type, int Idx), ShapeBox> NoPlaceholders = new();

  /// <summary>
  /// Returns PptxPresentation.Empty when presentation.xml is missing or one of the filtered
  /// exception types escapes; other exception types propagate to the caller.
  /// </summary>
  public static PptxPresentation Read(ReadOnlyMemory<byte> pptx)
  {
    // Defensiv: ein beschädigtes Paket liefert eine leere Präsentation.
    try
    {
      // ToArray copies the bytes, so the archive reads from its own buffer rather than the
      // caller's memory.
      using var inputStream = new MemoryStream(pptx.ToArray(), writable: false);
      using var archive = new ZipArchive(inputStream, ZipArchiveMode.Read);

      var presentation = LoadXml(archive, "ppt/presentation.xml");
      if (presentation == null) return PptxPresentation.Empty;

      var (widthPt, heightPt) = ReadSlideSize(presentation);
      var presentationRels = ReadRelationships(archive, "ppt/_rels/presentation.xml.rels");
      // Slide order follows the order of sldId elements, not the order of parts in the zip.
      var slidePaths = ReadSlidePaths(presentation, presentationRels);
      var theme = ReadTheme(archive);
      var commentAuthors = ReadCommentAuthors(archive);

      var slides = new List<PptxSlide>(slidePaths.Count);
      var layouts = new List<PptxLayout>();
      // Keyed case-insensitively, so two slides that reference the same layout part with different
      // casing share one layout entry.
      var layoutIndexByLayoutPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      foreach (var slidePath in slidePaths)
      {
        var slideXml = LoadXml(archive, slidePath);
        // A slide part that is missing or fails to parse is left out, so slides can have fewer
        // entries than slidePaths.
        if (slideXml == null) continue;
        // The same relationships part is read twice: once as an id-to-target map for images,
        // charts and diagrams, and once with types to find the layout.
        var slideRels = ReadRelationships(archive, RelationshipsPath(slidePath));
        var layoutPath = ResolveLayoutPath(ReadRelationshipsTyped(archive, RelationshipsPath(slidePath)));
        // Computed for every slide, even when the layout is already known, because ReadSlide needs
        // the boxes for placeholder inheritance.
        var placeholders = ReadLayoutPlaceholders(archive, layoutPath);
        // A slide without a layout relationship keeps index 0.
        var layoutIndex = 0;
        // On a hit, TryGetValue writes the existing index; on a miss, the layout is appended.
        // Example: slides using layouts L1, L2, L1 get indexes 0, 1, 0 and layouts holds two
        // entries.
        if (layoutPath is not null && !layoutIndexByLayoutPath.TryGetValue(layoutPath, out layoutIndex))
        {
          layoutIndex = layouts.Count;
          layoutIndexByLayoutPath[layoutPath] = layoutIndex;
          // Name falls back to "Layout n" using the one-based position, and type falls back to
          // "cust" when the layout root has no type attribute.
          layouts.Add(new PptxLayout(
            ReadLayoutName(archive, layoutPath) ?? $"Layout {layoutIndex + 1}",
            [.. placeholders.Select(static pair => new PptxPlaceholder(pair.Key.Type, pair.Key.Idx, pair.Value.X, pair.Value.Y, pair.Value.W, pair.Value.H))],
            ReadLayoutType(archive, layoutPath) ?? "cust"));
        }
        // ReadSlide always returns LayoutIndex 0, so the real index is set here through a with
        // expression.
        slides.Add(ReadSlide(archive, slideXml, slideRels, slidePath, placeholders, theme, commentAuthors) with { LayoutIndex = layoutIndex });
      }

      // Sections are read last, from presentation.xml only; they do not depend on which slides
      // were loaded.
      var sections = ReadSections(presentation);
      return new PptxPresentation(slides, widthPt, heightPt, theme, null, sections, layouts);
    }
    catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException or XmlException or FormatException or OverflowException)
    {
      return PptxPresentation.Empty;
    }
  }

  /// <summary>
  /// Uses the first sldSz element found anywhere; a missing element or a zero or negative extent
  /// falls back to the size of PptxPresentation.Empty. Example: cx 12192000 and cy 6858000 give 960
  /// × 540 pt.
  /// </summary>
  private static (double WidthPt, double HeightPt) ReadSlideSize(XDocument presentation)
  {
    var size = DescendantsNamed(presentation.Root, "sldSz").FirstOrDefault();
    if (size == null) return (PptxPresentation.Empty.SlideWidthPt, PptxPresentation.Empty.SlideHeightPt);
    var widthPt = Emu(Attribute(size, "cx"));
    var heightPt = Emu(Attribute(size, "cy"));
    if (widthPt <= 0 || heightPt <= 0) return (PptxPresentation.Empty.SlideWidthPt, PptxPresentation.Empty.SlideHeightPt);
    return (widthPt, heightPt);
  }

  /// <summary>
  /// A sldId whose r:id is absent or has no entry in the presentation relationships is skipped, and
  /// each kept target is resolved against the ppt folder.
  /// </summary>
  private static List<string> ReadSlidePaths(XDocument presentation, Dictionary<string, string> presentationRels)
  {
    var slidePaths = new List<string>();
    foreach (var id in DescendantsNamed(presentation.Root, "sldId"))
    {
      var relId = RelationshipId(id);
      if (relId is null || !presentationRels.TryGetValue(relId, out var target)) continue;
      slidePaths.Add(Combine("ppt", target));
    }
    return slidePaths;
  }

  /// <summary>
  /// First numbers every sldId in the presentation list by position, then maps each section's sldId
  /// references to those positions.
  /// </summary>
  private static List<PptxSection> ReadSections(XDocument presentation)
  {
    var slideIndexById = new Dictionary<string, int>(StringComparer.Ordinal);
    // Only the direct sldIdLst of the root is taken; searching descendants would also pick up the
    // sldIdLst inside each section and count slides twice.
    var slideIdList = presentation.Root?.Elements().FirstOrDefault(static e => e.Name.LocalName == "sldIdLst");
    var index = 0;
    foreach (var slideId in (slideIdList?.Elements() ?? []).Where(static e => e.Name.LocalName == "sldId"))
    {
      var id = Attribute(slideId, "id");
      if (id.Length > 0) slideIndexById[id] = index;
      // The counter advances even for entries without an id, so positions stay aligned with the
      // order of sldId elements.
      index++;
    }

    var sections = new List<PptxSection>();
    // Sections are searched at any depth; a section reference whose id is not in the main list is
    // dropped, and a section with none gets an empty list.
    foreach (var section in DescendantsNamed(presentation.Root, "section"))
    {
      var name = Attribute(section, "name");
      var slideIndices = new List<int>();
      var entries = section.Elements().FirstOrDefault(static e => e.Name.LocalName == "sldIdLst")?.Elements() ?? [];
      foreach (var entry in entries.Where(static e => e.Name.LocalName == "sldId"))
      {
        if (slideIndexById.TryGetValue(Attribute(entry, "id"), out var slideIndex)) slideIndices.Add(slideIndex);
      }
      sections.Add(new PptxSection(name, slideIndices));
    }
    return sections;
  }

  /// <summary>
  /// Builds one slide from its first spTree, notes, raw transition and timing XML, comments, hidden
  /// flag and solid background colour; LayoutIndex is left at 0 for Read to fill in.
  /// </summary>
  private static PptxSlide ReadSlide(ZipArchive archive, XDocument slide, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Idx), ShapeBox> placeholders, PptxTheme? theme, Dictionary<string, string> commentAuthors)
  {
    var tree = DescendantsNamed(slide.Root, "spTree").FirstOrDefault();
    var shapes = tree == null ? [] : ReadShapes(archive, tree, slideRels, slidePath, placeholders, theme, false);

    var notes = ReadNotesText(archive, slideRels, slidePath);
    var transition = ElementXml(slide.Root, "transition");
    var timing = ElementXml(slide.Root, "timing");
    var comments = ReadComments(archive, slideRels, slidePath, commentAuthors);
    // Hidden only when show is exactly "0"; a missing attribute reads as an empty string and
    // counts as shown.
    var hidden = Attribute(slide.Root, "show") == "0";
    var background = ReadBackground(slide.Root, theme);

    return new PptxSlide(shapes, notes, transition, timing, comments, hidden, background, 0);
  }

  /// <summary>
  /// Looks only at direct children of the container, so shapes nested in groups are reached through
  /// GroupShape rather than here. Elements other than the four handled names are ignored.
  /// </summary>
  private static List<PptxShape> ReadShapes(ZipArchive archive, XElement container, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Idx), ShapeBox> placeholders, PptxTheme? theme, bool insideDiagram)
  {
    var result = new List<PptxShape>();
    foreach (var child in container.Elements())
    {
      var name = child.Name.LocalName;
      if (name == "sp")
      {
        // A new image lookup closure is created per sp element; it resolves relationship ids
        // lazily against the slide's folder.
        var positionedText = TextShape(child, placeholders, theme, ImageProvider(archive, slideRels, slidePath));
        if (positionedText is not null) result.Add(positionedText);
        continue;
      }
      if (name == "pic")
      {
        var picture = PictureShape(archive, child, slideRels, slidePath, placeholders);
        if (picture is not null) result.Add(picture);
        continue;
      }
      if (name == "grpSp")
      {
        var group = GroupShape(archive, child, slideRels, slidePath, theme);
        if (group is not null) result.Add(group);
        continue;
      }
      // A graphicFrame is tried as a table, then as a chart, then as a diagram, and the first
      // builder that returns a shape wins.
      if (name != "graphicFrame") continue;

      var table = TableShape(child, theme);
      if (table is not null)
      {
        result.Add(table);
        continue;
      }
      var chart = ChartShape(archive, child, slideRels, slidePath, theme);
      if (chart is not null)
      {
        result.Add(chart);
        continue;
      }
      // DiagramShape calls back into ReadShapes with insideDiagram set, so a diagram drawing is
      // never expanded into another diagram.
      if (insideDiagram) continue;
      var diagram = DiagramShape(archive, child, slideRels, slidePath, placeholders, theme);
      if (diagram is not null) result.Add(diagram);
    }
    return result;
  }

  /// <summary>
  /// An explicit xfrm wins over an inherited placeholder box; with neither, the shape is dropped.
  /// The last constructor argument marks a shape whose position came only from its placeholder.
  /// </summary>
  private static PptxShape? TextShape(XElement sp, IReadOnlyDictionary<(string Type, int Idx), ShapeBox> placeholders, PptxTheme? theme, Func<string, byte[]?>? images = null)
  {
    var explicitBox = ReadShapeBox(sp);
    var box = explicitBox ?? ReadPlaceholderBox(sp, placeholders);
    if (box is null) return null;
    var placeholderRef = PlaceholderRef(sp);
    var geometry = ShapeGeometry(sp, theme, box.Value.W, box.Value.H, images);
    var textElement = DescendantsNamed(sp, "txBody").FirstOrDefault();
    var paragraphs = textElement == null ? [] : ReadParagraphs(textElement, theme);
    // A shape is kept if it has either text or a drawable geometry; a placeholder with empty text
    // and no geometry produces nothing.
    if (paragraphs.Count == 0 && geometry is null) return null;
    return new PptxShape(PptxShapeKind.Text, box.Value.X, box.Value.Y, box.Value.W, box.Value.H, paragraphs, null, null, geometry, 0, false, false, 0, 0, 0, 0, null, null, placeholderRef?.Type, placeholderRef?.Idx ?? 0, explicitBox is null && placeholderRef is not null);
  }

  /// <summary>
  /// Only r and fld runs that have a t child become runs; paragraphs left with no runs, such as
  /// empty lines, are dropped entirely.
  /// </summary>
  private static List<PptxParagraph> ReadParagraphs(XElement textElement, PptxTheme? theme)
  {
    var paragraphs = new List<PptxParagraph>();
    foreach (var paragraph in textElement.Elements().Where(static e => e.Name.LocalName == "p"))
    {
      var paragraphRuns = new List<PptxRun>();
      foreach (var run in paragraph.Elements().Where(static e => e.Name.LocalName is "r" or "fld"))
      {
        var textValue = run.Elements().FirstOrDefault(static e => e.Name.LocalName == "t");
        if (textValue is null) continue;
        paragraphRuns.Add(ReadRun(run, textValue.Value, theme));
      }
      if (paragraphRuns.Count == 0) continue;

      var properties = paragraph.Elements().FirstOrDefault(static e => e.Name.LocalName == "pPr");
      var bullet = ReadBullet(properties);
      // Level comes from lvl (0 when absent) and the left margin from marL converted from EMU to
      // points.
      paragraphs.Add(new PptxParagraph(paragraphRuns, AlignOf(paragraph), bullet.Kind, bullet.Character, Integer(properties, "lvl"), Emu(Attribute(properties, "marL")), LineSpacingPercent(properties), ReadTabStops(properties)));
    }
    return paragraphs;
  }

  /// <summary>
  /// Only the paragraph's own pPr is checked, in the order buNone, buChar, buAutoNum; no pPr or
  /// none of these gives no bullet, and an empty buChar character becomes "•".
  /// </summary>
  private static (PptxBulletKind Kind, string? Character) ReadBullet(XElement? properties)
  {
    if (properties == null) return (PptxBulletKind.None, null);
    if (properties.Elements().Any(static e => e.Name.LocalName == "buNone")) return (PptxBulletKind.None, null);
    var bulletChar = properties.Elements().FirstOrDefault(static e => e.Name.LocalName == "buChar");
    if (bulletChar != null)
    {
      var character = Attribute(bulletChar, "char");
      return (PptxBulletKind.Char, string.IsNullOrEmpty(character) ? "•" : character);
    }
    if (properties.Elements().Any(static e => e.Name.LocalName == "buAutoNum")) return (PptxBulletKind.AutoNumber, null);
    return (PptxBulletKind.None, null);
  }

  /// <summary>
  /// spcPct is stored in thousandths of a percent, so val 150000 gives 150. Line spacing given
  /// another way, a missing or unparsable value, zero or a negative value all give the default of
  /// 100.
  /// </summary>
  private static double LineSpacingPercent(XElement? properties)
  {
    var percent = properties?.Elements().FirstOrDefault(static e => e.Name.LocalName == "lnSpc")?.Elements().FirstOrDefault(static e => e.Name.LocalName == "spcPct");
    if (percent == null) return DefaultLineSpacingPercent;
    // The negated comparison also rejects NaN, which would slip past a plain value <= 0 test.
    if (!double.TryParse(Attribute(percent, "val"), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || !(value > 0)) return DefaultLineSpacingPercent;
    return value / 1000.0;
  }

  /// <summary>
  /// Tab positions are converted from EMU to points; null rather than an empty list when there are
  /// no tab elements.
  /// </summary>
  private static IReadOnlyList<double>? ReadTabStops(XElement? properties)
  {
    var tabList = properties?.Elements().FirstOrDefault(static e => e.Name.LocalName == "tabLst");
    if (tabList == null) return null;
    var stops = tabList.Elements().Where(static e => e.Name.LocalName == "tab").Select(static e => Emu(Attribute(e, "pos"))).ToList();
    return stops.Count != 0 ? stops : null;
  }

  /// <summary>
  /// Missing or non-integer attributes read as 0.
  /// </summary>
  private static int Integer(XElement? element, string name)
    => int.TryParse(Attribute(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

  /// <summary>
  /// Resolves a relationship id from the slide's map to a part relative to the slide's folder;
  /// returns null for an unknown id or a missing part.
  /// </summary>
  private static Func<string, byte[]?> ImageProvider(ZipArchive archive, Dictionary<string, string> slideRels, string slidePath)
    => relId => slideRels.TryGetValue(relId, out var target) ? ReadPart(archive, Combine(PartDirectory(slidePath), target)) : null;

  /// <summary>
  /// Geometry exists only when spPr carries prstGeom or custGeom; the full DrawingML properties are
  /// attached alongside the mapped preset.
  /// </summary>
  private static PptxShapeGeometry? ShapeGeometry(XElement shape, PptxTheme? theme, double widthPt, double heightPt, Func<string, byte[]?>? images = null)
  {
    var spPr = shape.Elements().FirstOrDefault(static e => e.Name.LocalName == "spPr");
    if (spPr == null || !spPr.Elements().Any(static e => e.Name.LocalName is "prstGeom" or "custGeom")) return null;
    var shapeProperties = DrawingMlReader.ReadShapeProperties(spPr, shape.Elements().FirstOrDefault(static e => e.Name.LocalName == "style"), DrawingMlThemeFrom(theme), widthPt, heightPt, images);
    var preset = shapeProperties.Preset switch
    {
      DrawingMlPreset.Rectangle => PptxPresetGeometry.Rectangle,
      DrawingMlPreset.RoundRect => PptxPresetGeometry.RoundRect,
      DrawingMlPreset.Ellipse => PptxPresetGeometry.Ellipse,
      DrawingMlPreset.RightArrow => PptxPresetGeometry.RightArrow,
      DrawingMlPreset.LeftArrow => PptxPresetGeometry.LeftArrow,
      DrawingMlPreset.UpArrow => PptxPresetGeometry.UpArrow,
      DrawingMlPreset.DownArrow => PptxPresetGeometry.DownArrow,
      DrawingMlPreset.Star5 => PptxPresetGeometry.Star5,
      DrawingMlPreset.Callout => PptxPresetGeometry.Callout,
      _ => PptxPresetGeometry.Other
    };
    // An invisible shape is still kept when its preset is one of the named kinds; only an
    // invisible Other is dropped.
    if (!shapeProperties.IsVisible && preset == PptxPresetGeometry.Other) return null;
    return new(preset, shapeProperties.FillHex, shapeProperties.StrokeHex, shapeProperties.StrokeWidthPt, shapeProperties.GradientStartHex, shapeProperties.GradientEndHex, shapeProperties.HasShadow)
    {
      DrawingMl = shapeProperties
    };
  }

  /// <summary>
  /// Copies the ten theme colours, keyed case-insensitively by their DrawingML names, and the major
  /// and minor Latin fonts into DrawingMlTheme.Office. It builds a fresh object on each call.
  /// </summary>
  private static DrawingMlTheme? DrawingMlThemeFrom(PptxTheme? theme)
  {
    if (theme is null) return null;
    var colors = theme.Colors;
    var drawingMlColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      ["dk1"] = colors.Dark1,
      ["lt1"] = colors.Light1,
      ["dk2"] = colors.Dark2,
      ["lt2"] = colors.Light2,
      ["accent1"] = colors.Accent1,
      ["accent2"] = colors.Accent2,
      ["accent3"] = colors.Accent3,
      ["accent4"] = colors.Accent4,
      ["accent5"] = colors.Accent5,
      ["accent6"] = colors.Accent6
    };
    return DrawingMlTheme.Office with { Colors = new DrawingMlColorScheme(drawingMlColors), MajorLatin = theme.Fonts.MajorLatin, MinorLatin = theme.Fonts.MinorLatin };
  }

  /// <summary>
  /// Uses the first tbl found under the frame. Without gridCol widths or without any non-empty row
  /// it returns null, so ReadShapes goes on to try the frame as a chart.
  /// </summary>
  private static PptxShape? TableShape(XElement graphicFrame, PptxTheme? theme)
  {
    var tableElement = DescendantsNamed(graphicFrame, "tbl").FirstOrDefault();
    if (tableElement == null) return null;

    var grid = tableElement.Elements().FirstOrDefault(static e => e.Name.LocalName == "tblGrid");
    var columnWidthsPt = (grid?.Elements().Where(static e => e.Name.LocalName == "gridCol") ?? []).Select(static e => Emu(Attribute(e, "w"))).ToList();
    if (columnWidthsPt.Count == 0) return null;

    var rows = new List<IReadOnlyList<PptxTableCell>>();
    foreach (var rowElement in tableElement.Elements().Where(static e => e.Name.LocalName == "tr"))
    {
      var cells = new List<PptxTableCell>();
      foreach (var cell in rowElement.Elements().Where(static e => e.Name.LocalName == "tc"))
      {
        // Nur ein direktes txBody, keine verschachtelte Tabelle mitnehmen.
        var textElement = cell.Elements().FirstOrDefault(static e => e.Name.LocalName == "txBody");
        cells.Add(new PptxTableCell(textElement == null ? [] : ReadParagraphs(textElement, theme)));
      }
      // Rows without tc cells are skipped, so the row count can be lower than the number of tr
      // elements.
      if (cells.Count > 0) rows.Add(cells);
    }
    if (rows.Count == 0) return null;

    var explicitBox = ReadShapeBox(graphicFrame);
    // Without an xfrm, the table is placed at the origin with the summed column widths and 20 pt
    // per row, for example 3 rows give a height of 60 pt.
    var (x, y, width, height) = explicitBox is { } box ? (box.X, box.Y, box.W, box.H) : (0.0, 0.0, columnWidthsPt.Sum(), rows.Count * 20.0);
    var table = new PptxTable(columnWidthsPt, rows);
    var placeholderRef = PlaceholderRef(graphicFrame);
    return new PptxShape(PptxShapeKind.Table, x, y, width, height, [], null, table, null, 0, false, false, 0, 0, 0, 0, null, null, placeholderRef?.Type, placeholderRef?.Idx ?? 0, false);
  }

  /// <summary>
  /// Uses the first ph descendant; a missing type reads as "body" and a missing idx as 0, so ph
  /// idx="1" gives ("body", 1).
  /// </summary>
  private static (string Type, int Idx)? PlaceholderRef(XElement element)
  {
    var ph = element.Descendants().FirstOrDefault(static e => e.Name.LocalName == "ph");
    if (ph is null) return null;
    var type = Attribute(ph, "type");
    if (string.IsNullOrEmpty(type)) type = "body";
    return (type, Integer(ph, "idx"));
  }

  /// <summary>
  /// Tries the exact (type, idx) key first, then falls back to the first entry of the same type the
  /// dictionary enumeration yields, whatever its idx.
  /// </summary>
  private static ShapeBox? ReadPlaceholderBox(XElement element, IReadOnlyDictionary<(string Type, int Idx), ShapeBox> placeholders)
  {
    var reference = PlaceholderRef(element);
    if (reference is null) return null;
    if (placeholders.TryGetValue(reference.Value, out var box)) return box;
    // Ohne Treffer für den idx reicht der gleiche Typ.
    foreach (var pair in placeholders)
    {
      if (pair.Key.Type == reference.Value.Type) return pair.Value;
    }
    return null;
  }

  /// <summary>
  /// Picks the first relationship whose type ends in "/slideLayout" and resolves its target against
  /// the fixed folder ppt/slides; FirstOrDefault on the tuple yields a null Target when none
  /// matches.
  /// </summary>
  private static string? ResolveLayoutPath(Dictionary<string, (string Type, string Target)> slideRelsTyped)
  {
    var layoutRel = slideRelsTyped.Values.FirstOrDefault(static r => r.Type.EndsWith("/slideLayout", StringComparison.Ordinal));
    return layoutRel.Target is null ? null : Combine("ppt/slides", layoutRel.Target);
  }

  /// <summary>
  /// Name comes from the first cSld element's name attribute; an empty value gives null so the
  /// caller can substitute its numbered default.
  /// </summary>
  private static string? ReadLayoutName(ZipArchive archive, string layoutPath)
  {
    var layout = LoadXml(archive, layoutPath);
    var commonSlideData = layout == null ? null : DescendantsNamed(layout.Root, "cSld").FirstOrDefault();
    var name = commonSlideData == null ? null : Attribute(commonSlideData, "name");
    return string.IsNullOrEmpty(name) ? null : name;
  }

  /// <summary>
  /// Reads the type attribute on the layout root; empty gives null and the caller substitutes
  /// "cust".
  /// </summary>
  private static string? ReadLayoutType(ZipArchive archive, string layoutPath)
  {
    var layout = LoadXml(archive, layoutPath);
    var type = layout?.Root == null ? null : Attribute(layout.Root, "type");
    return string.IsNullOrEmpty(type) ? null : type;
  }

  /// <summary>
  /// Boxes from the slide master are collected first and the layout's boxes then overwrite any
  /// equal (type, idx) key. For example, a master title box is replaced by a layout title box,
  /// while a master body box with idx 1 stays if the layout has none.
  /// </summary>
  private static Dictionary<(string Type, int Idx), ShapeBox> ReadLayoutPlaceholders(ZipArchive archive, string? layoutPath)
  {
    var map = new Dictionary<(string Type, int Idx), ShapeBox>();
    if (layoutPath == null) return map;
    var layout = LoadXml(archive, layoutPath);
    if (layout == null) return map;

    // Der Master liefert die Grundlage, das Layout überschreibt sie.
    var masterRel = ReadRelationshipsTyped(archive, RelationshipsPath(layoutPath)).Values.FirstOrDefault(static r => r.Type.EndsWith("/slideMaster", StringComparison.Ordinal));
    if (masterRel.Target is not null)
    {
      // The master target is relative to the layout's own folder, not to the slide's.
      var masterPath = Combine(PartDirectory(layoutPath), masterRel.Target);
      CollectPlaceholders(LoadXml(archive, masterPath), map);
    }
    CollectPlaceholders(layout, map);
    return map;
  }

  /// <summary>
  /// Only direct sp children of the first spTree count; a placeholder shape without a usable
  /// transform does not overwrite an earlier box.
  /// </summary>
  private static void CollectPlaceholders(XDocument? part, Dictionary<(string Type, int Idx), ShapeBox> map)
  {
    var shapeTree = DescendantsNamed(part?.Root, "spTree").FirstOrDefault();
    if (shapeTree == null) return;
    foreach (var shape in shapeTree.Elements().Where(static e => e.Name.LocalName == "sp"))
    {
      var reference = PlaceholderRef(shape);
      if (reference is null) continue;
      var box = ReadShapeBox(shape);
      if (box is not null) map[reference.Value] = box.Value;
    }
  }

  /// <summary>
  /// Bold and italic accept "1" or "true"; sz is in hundredths of a point, so 2400 gives 24 pt, and
  /// 0.0 means no size was given. Colour looks only in the first direct solidFill and prefers
  /// srgbClr over schemeClr.
  /// </summary>
  private static PptxRun ReadRun(XElement run, string text, PptxTheme? theme)
  {
    var properties = run.Elements().FirstOrDefault(static e => e.Name.LocalName == "rPr");
    var bold = false;
    var italic = false;
    var sizePt = 0.0;
    string? colorHex = null;
    string? schemeColor = null;
    if (properties != null)
    {
      bold = Attribute(properties, "b") is "1" or "true";
      italic = Attribute(properties, "i") is "1" or "true";
      var size = Attribute(properties, "sz");
      if (!string.IsNullOrEmpty(size) && double.TryParse(size, NumberStyles.Number, CultureInfo.InvariantCulture, out var hundredths)) sizePt = hundredths / 100.0;
      var solidFill = properties.Elements().FirstOrDefault(static e => e.Name.LocalName == "solidFill");
      var rgbColor = DescendantsNamed(solidFill, "srgbClr").FirstOrDefault();
      if (rgbColor != null)
      {
        colorHex = DrawingMlColors.ResolveColorElement(rgbColor, null);
      }
      else
      {
        var themeColor = DescendantsNamed(solidFill, "schemeClr").FirstOrDefault();
        if (themeColor != null)
        {
          // The scheme colour name is kept even without a theme, so a later stage can still
          // resolve it; colorHex stays null in that case.
          schemeColor = Attribute(themeColor, "val");
          // The null-forgiving operator holds because DrawingMlThemeFrom returns null only for a
          // null theme, which is excluded here.
          if (theme is not null) colorHex = DrawingMlColors.ResolveColorElement(themeColor, DrawingMlThemeFrom(theme)!.Colors);
        }
      }
    }
    return new PptxRun(text, bold, italic, sizePt, colorHex, string.IsNullOrEmpty(schemeColor) ? null : schemeColor);
  }

  /// <summary>
  /// Finds the notes part through the first relationship typed "/notesSlide", skips the
  /// slide-number placeholder, and joins every paragraph of the remaining text bodies with
  /// newlines; no text at all gives null.
  /// </summary>
  private static string? ReadNotesText(ZipArchive archive, Dictionary<string, string> slideRels, string slidePath)
  {
    var notesTarget = RelationshipTarget(archive, RelationshipsPath(slidePath), "/notesSlide");
    if (notesTarget == null) return null;

    var notes = LoadXml(archive, Combine(PartDirectory(slidePath), notesTarget));
    var tree = notes == null ? null : DescendantsNamed(notes.Root, "spTree").FirstOrDefault();
    if (tree == null) return null;

    var lines = new List<string>();
    foreach (var shape in tree.Elements().Where(static e => e.Name.LocalName == "sp"))
    {
      var ph = DescendantsNamed(shape, "ph").FirstOrDefault();
      if (ph != null && Attribute(ph, "type") == "sldNum") continue;
      var body = DescendantsNamed(shape, "txBody").FirstOrDefault();
      if (body == null) continue;
      foreach (var paragraph in body.Elements().Where(static e => e.Name.LocalName == "p"))
      {
        // Concatenates all t descendants of a paragraph, so runs and fields merge into one line
        // without separators.
        lines.Add(string.Concat(paragraph.Descendants().Where(static e => e.Name.LocalName == "t").Select(static e => e.Value)));
      }
    }
    var text = string.Join("\n", lines);
    return text.Length != 0 ? text : null;
  }

  /// <summary>
  /// Maps author id to display name from the commentAuthors part; entries with an empty id are
  /// skipped and a repeated id keeps the last name.
  /// </summary>
  private static Dictionary<string, string> ReadCommentAuthors(ZipArchive archive)
  {
    var authors = new Dictionary<string, string>(StringComparer.Ordinal);
    var authorsTarget = RelationshipTarget(archive, "ppt/_rels/presentation.xml.rels", "/commentAuthors");
    if (authorsTarget is null) return authors;
    var part = LoadXml(archive, Combine("ppt", authorsTarget));
    if (part?.Root is null) return authors;
    foreach (var author in DescendantsNamed(part.Root, "cmAuthor"))
    {
      var id = Attribute(author, "id");
      var name = Attribute(author, "name");
      if (!string.IsNullOrEmpty(id)) authors[id] = name;
    }
    return authors;
  }

  /// <summary>
  /// Reads the slide's comments part; an unknown or missing author id gives an empty author, and
  /// text comes from the first text descendant of each cm.
  /// </summary>
  private static List<PptxComment> ReadComments(ZipArchive archive, Dictionary<string, string> slideRels, string slidePath, Dictionary<string, string> authors)
  {
    var comments = new List<PptxComment>();
    var commentsTarget = RelationshipTarget(archive, RelationshipsPath(slidePath), "/comments");
    if (commentsTarget is null) return comments;
    var part = LoadXml(archive, Combine(PartDirectory(slidePath), commentsTarget));
    if (part?.Root is null) return comments;

    foreach (var comment in DescendantsNamed(part.Root, "cm"))
    {
      var authorId = Attribute(comment, "authorId");
      var author = !string.IsNullOrEmpty(authorId) && authors.TryGetValue(authorId, out var value) ? value : string.Empty;
      var text = comment.Descendants().FirstOrDefault(static e => e.Name.LocalName == "text")?.Value ?? string.Empty;
      comments.Add(new PptxComment(author, text));
    }
    return comments;
  }

  /// <summary>
  /// Returns the target of the first relationship whose type ends with the suffix; if that target
  /// is empty it returns null at once, without looking at later matches.
  /// </summary>
  private static string? RelationshipTarget(ZipArchive archive, string relsPath, string typeSuffix)
  {
    var rels = LoadXml(archive, relsPath);
    if (rels?.Root == null) return null;
    foreach (var relationship in rels.Root.Elements().Where(static e => e.Name.LocalName == "Relationship"))
    {
      if (!Attribute(relationship, "Type").EndsWith(typeSuffix, StringComparison.Ordinal)) continue;
      var target = Attribute(relationship, "Target");
      return string.IsNullOrEmpty(target) ? null : target;
    }
    return null;
  }

  /// <summary>
  /// Returns the unformatted outer XML of the first direct child with that name, or of an
  /// AlternateContent wrapper containing it, so a wrapper keeps its choice and fallback together.
  /// </summary>
  private static string? ElementXml(XElement? parent, string localName)
  {
    if (parent == null) return null;
    foreach (var child in parent.Elements())
    {
      if (child.Name.LocalName == localName) return child.ToString(SaveOptions.DisableFormatting);
      if (child.Name.LocalName == "AlternateContent" && DescendantsNamed(child, localName).Any()) return child.ToString(SaveOptions.DisableFormatting);
    }
    return null;
  }

  /// <summary>
  /// Only a solid fill at cSld/bg/bgPr/solidFill is read; a background given any other way yields
  /// null.
  /// </summary>
  private static string? ReadBackground(XElement? slideRoot, PptxTheme? theme)
  {
    var fill = slideRoot?.Elements().FirstOrDefault(static e => e.Name.LocalName == "cSld")
      ?.Elements().FirstOrDefault(static e => e.Name.LocalName == "bg")
      ?.Elements().FirstOrDefault(static e => e.Name.LocalName == "bgPr")
      ?.Elements().FirstOrDefault(static e => e.Name.LocalName == "solidFill");
    if (fill == null) return null;
    return DrawingMlColors.ReadColor(fill, DrawingMlThemeFrom(theme)?.Colors);
  }

  /// <summary>
  /// Follows the first slideMaster relationship of the presentation and then that master's theme
  /// relationship, resolving each target relative to the part that references it.
  /// </summary>
  private static PptxTheme? ReadTheme(ZipArchive archive)
  {
    var masterTarget = RelationshipTarget(archive, "ppt/_rels/presentation.xml.rels", "/slideMaster");
    if (masterTarget == null) return null;
    var masterPath = Combine("ppt", masterTarget);
    var themeTarget = RelationshipTarget(archive, RelationshipsPath(masterPath), "/theme");
    if (themeTarget == null) return null;
    var themeXml = LoadXml(archive, Combine(PartDirectory(masterPath), themeTarget));
    return themeXml != null ? ThemeFromDocument(themeXml) : null;
  }

  private static PptxTheme? ThemeFromDocument(XDocument themeXml)
  {
    var drawingMlTheme = DrawingMlReader.ReadTheme(themeXml.Root);
    if (drawingMlTheme is null) return null;
    // Colours the theme does not resolve become "000000".
    string Color(string name) => drawingMlTheme.Colors.Resolve(name) ?? "000000";
    return new PptxTheme(
      new PptxThemeColors(Color("dk1"), Color("lt1"), Color("dk2"), Color("lt2"), Color("accent1"), Color("accent2"), Color("accent3"), Color("accent4"), Color("accent5"), Color("accent6")),
      new PptxThemeFonts(drawingMlTheme.MajorLatin, drawingMlTheme.MinorLatin));
  }

  /// <summary>
  /// Requires off, ext, chOff and chExt on the group transform; a zero or negative extent on either
  /// side returns null, which also keeps the scale divisions below from dividing by zero.
  /// </summary>
  private static PptxShape? GroupShape(ZipArchive archive, XElement group, Dictionary<string, string> slideRels, string slidePath, PptxTheme? theme)
  {
    var xfrm = group.Elements().FirstOrDefault(static e => e.Name.LocalName == "grpSpPr")?.Elements().FirstOrDefault(static e => e.Name.LocalName == "xfrm");
    var off = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "off");
    var ext = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "ext");
    var childOff = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "chOff");
    var childExt = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "chExt");
    if (off == null || ext == null || childOff == null || childExt == null) return null;

    var x = Emu(Attribute(off, "x"));
    var y = Emu(Attribute(off, "y"));
    var width = Emu(Attribute(ext, "cx"));
    var height = Emu(Attribute(ext, "cy"));
    var childX = Emu(Attribute(childOff, "x"));
    var childY = Emu(Attribute(childOff, "y"));
    var childWidth = Emu(Attribute(childExt, "cx"));
    var childHeight = Emu(Attribute(childExt, "cy"));
    if (width <= 0 || height <= 0 || childWidth <= 0 || childHeight <= 0) return null;

    var scaleX = width / childWidth;
    var scaleY = height / childHeight;
    var children = new List<PptxShape>();
    foreach (var child in group.Elements())
    {
      // Inside a group only sp, pic and nested grpSp are read, and with NoPlaceholders; tables,
      // charts and diagrams in a group are skipped.
      var shape = child.Name.LocalName switch
      {
        "sp" => TextShape(child, NoPlaceholders, theme, ImageProvider(archive, slideRels, slidePath)),
        "pic" => PictureShape(archive, child, slideRels, slidePath, NoPlaceholders),
        "grpSp" => GroupShape(archive, child, slideRels, slidePath, theme),
        _ => null
      };
      if (shape is null) continue;
      // Child coordinates are in the group's child space and are mapped into the group's frame.
      // Example: off x 100, chOff x 0, ext cx 200 and chExt cx 400 give scaleX 0.5, so a child at
      // 200 lands at 100 + 200 × 0.5 = 200. A nested group and its children come back already
      // mapped into this group's child space and are mapped once more here.
      children.Add(MapIntoFrame(shape, x, y, childX, childY, scaleX, scaleY));
    }
    // A group whose children all failed to build is dropped instead of being returned empty.
    if (children.Count == 0) return null;
    return new PptxShape(PptxShapeKind.Group, x, y, width, height, [], null, null, null, 0, false, false, 0, 0, 0, 0, children, null, null, 0, false);
  }

  /// <summary>
  /// Applies the same offset and scale to the shape and, recursively, to every descendant in
  /// Children; rotation and flip fields are left as they are.
  /// </summary>
  private static PptxShape MapIntoFrame(PptxShape shape, double x, double y, double childX, double childY, double scaleX, double scaleY)
    => shape with
    {
      XPt = x + (shape.XPt - childX) * scaleX,
      YPt = y + (shape.YPt - childY) * scaleY,
      WidthPt = shape.WidthPt * scaleX,
      HeightPt = shape.HeightPt * scaleY,
      Children = shape.Children?.Select(c => MapIntoFrame(c, x, y, childX, childY, scaleX, scaleY)).ToList()
    };

  /// <summary>
  /// Needs a direct xfrm child with positive size and a chart element whose r:id resolves in the
  /// slide relationships; if the chart part does not parse or has no series, it returns null so
  /// ReadShapes can try a diagram.
  /// </summary>
  private static PptxShape? ChartShape(ZipArchive archive, XElement graphicFrame, Dictionary<string, string> slideRels, string slidePath, PptxTheme? theme)
  {
    var xfrm = graphicFrame.Elements().FirstOrDefault(static e => e.Name.LocalName == "xfrm");
    var off = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "off");
    var ext = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "ext");
    if (off == null || ext == null) return null;

    var x = Emu(Attribute(off, "x"));
    var y = Emu(Attribute(off, "y"));
    var width = Emu(Attribute(ext, "cx"));
    var height = Emu(Attribute(ext, "cy"));
    if (width <= 0 || height <= 0) return null;

    var chartRef = DescendantsNamed(graphicFrame, "chart").FirstOrDefault();
    var relId = chartRef == null ? null : RelationshipId(chartRef);
    if (relId == null || !slideRels.TryGetValue(relId, out var target)) return null;

    var chartXml = LoadXml(archive, Combine(PartDirectory(slidePath), target));
    var chartData = chartXml == null ? null : ReadChart(chartXml, theme);
    var placeholderRef = PlaceholderRef(graphicFrame);
    if (chartData is null) return null;
    return new PptxShape(PptxShapeKind.Chart, x, y, width, height, [], null, null, null, 0, false, false, 0, 0, 0, 0, null, chartData, placeholderRef?.Type, placeholderRef?.Idx ?? 0, false);
  }

  /// <summary>
  /// Needs a relIds element. A missing xfrm leaves position and size at 0. It first rebuilds the
  /// diagram from its drawing part as a group of ordinary shapes, and otherwise falls back to a
  /// SmartArt shape holding the data model text.
  /// </summary>
  private static PptxShape? DiagramShape(ZipArchive archive, XElement graphicFrame, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Idx), ShapeBox> placeholders, PptxTheme? theme)
  {
    var relIds = DescendantsNamed(graphicFrame, "relIds").FirstOrDefault();
    if (relIds == null) return null;

    var xfrm = graphicFrame.Elements().FirstOrDefault(static e => e.Name.LocalName == "xfrm");
    var off = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "off");
    var ext = xfrm?.Elements().FirstOrDefault(static e => e.Name.LocalName == "ext");
    var x = off == null ? 0 : Emu(Attribute(off, "x"));
    var y = off == null ? 0 : Emu(Attribute(off, "y"));
    var width = ext == null ? 0 : Emu(Attribute(ext, "cx"));
    var height = ext == null ? 0 : Emu(Attribute(ext, "cy"));

    var drawingTree = DiagramDrawingTree(archive, relIds, slideRels, slidePath);
    if (drawingTree != null)
    {
      try
      {
        var shapes = ReadShapes(archive, drawingTree, slideRels, slidePath, placeholders, theme, true);
        // A drawing that yields no shapes falls through to the text fallback, the same as an
        // unreadable one.
        if (shapes.Count > 0)
        {
          return new PptxShape(PptxShapeKind.Group, x, y, width, height, [], null, null, null, 0, false, false, 0, 0, 0, 0, null, null, null, 0, false)
          {
            Children = shapes
          };
        }
      }
      catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException)
      {
        // Zeichnung nicht lesbar: die Textfassung aus den Diagrammdaten übernimmt.
      }
    }
    return new PptxShape(PptxShapeKind.SmartArt, x, y, width, height, DiagramParagraphs(archive, relIds, slideRels, slidePath), null, null, null, 0, false, false, 0, 0, 0, 0, null, null, null, 0, false);
  }

  /// <summary>
  /// Turns the diagram data nodes into one paragraph each: level 0 is bold with no prefix, and
  /// deeper levels get four no-break spaces per level, capped at level 8, plus "• ". For example,
  /// level 2 gives eight spaces before the bullet.
  /// </summary>
  private static IReadOnlyList<PptxParagraph> DiagramParagraphs(ZipArchive archive, XElement relIds, Dictionary<string, string> slideRels, string slidePath)
  {
    var dataRelId = RelationshipAttribute(relIds, "dm");
    if (dataRelId == null || !slideRels.TryGetValue(dataRelId, out var dataTarget)) return [];
    var nodes = DrawingMlDiagramData.NodeLines(LoadXml(archive, Combine(PartDirectory(slidePath), dataTarget))?.Root);
    if (nodes.Count == 0) return [];

    var paragraphs = new List<PptxParagraph>(nodes.Count);
    foreach (var (level, text) in nodes.Select(static node => (node.Level, node.Text)))
    {
      var prefix = level == 0 ? string.Empty : new string('\u00A0', 4 * Math.Min(level, 8)) + "• ";
      paragraphs.Add(new PptxParagraph([new PptxRun(prefix + text, level == 0, false, 11.0, null, null)], PptxAlign.Left, PptxBulletKind.None, null, 0, 0.0, DefaultLineSpacingPercent, null));
    }
    return paragraphs;
  }

  /// <summary>
  /// Finds the drawing through the relId on dataModelExt in the data part, looked up in the slide
  /// relationships, and otherwise through a "/diagramDrawing" relationship of the data part itself.
  /// Only a direct spTree child of the drawing root is returned.
  /// </summary>
  private static XElement? DiagramDrawingTree(ZipArchive archive, XElement relIds, Dictionary<string, string> slideRels, string slidePath)
  {
    var dataRelId = RelationshipAttribute(relIds, "dm");
    if (dataRelId == null || !slideRels.TryGetValue(dataRelId, out var dataTarget)) return null;
    var dataPath = Combine(PartDirectory(slidePath), dataTarget);
    var data = LoadXml(archive, dataPath);
    if (data?.Root == null) return null;

    var drawingRelId = data.Root.Descendants().FirstOrDefault(static e => e.Name.LocalName == "dataModelExt")?.Attributes().FirstOrDefault(static a => a.Name.LocalName == "relId")?.Value;
    if (drawingRelId != null && slideRels.TryGetValue(drawingRelId, out var drawingTarget))
    {
      var drawingRoot = LoadXml(archive, Combine(PartDirectory(slidePath), drawingTarget))?.Root;
      if (drawingRoot != null)
      {
        var tree = drawingRoot.Elements().FirstOrDefault(static e => e.Name.LocalName == "spTree");
        if (tree != null) return tree;
      }
    }

    var fallbackTarget = RelationshipTarget(archive, RelationshipsPath(dataPath), "/diagramDrawing");
    if (fallbackTarget == null) return null;
    var fallbackRoot = LoadXml(archive, Combine(PartDirectory(dataPath), fallbackTarget))?.Root;
    if (fallbackRoot == null) return null;
    return fallbackRoot.Elements().FirstOrDefault(static e => e.Name.LocalName == "spTree");
  }

  private static PptxChartData? ReadChart(XDocument chartXml, PptxTheme? theme)
  {
    // Only plot elements named in this list are read; a chart with no series gives null.
    var definition = DrawingMlChartReader.Read(DescendantsNamed(chartXml.Root, "plotArea").FirstOrDefault(), ["barChart", "lineChart", "pieChart", "bar3DChart", "line3DChart", "pie3DChart", "ofPieChart", "doughnutChart", "areaChart", "area3DChart", "scatterChart", "bubbleChart", "radarChart", "stockChart"]);
    if (definition is null || definition.Series.Count == 0) return null;

    // Names without their own case here, such as barChart and bar3DChart, fall through to Bar.
    var kind = definition.PlotElement switch
    {
      "lineChart" or "line3DChart" => ChartKind.Line,
      "pieChart" or "pie3DChart" or "ofPieChart" => ChartKind.Pie,
      "areaChart" or "area3DChart" => ChartKind.Area,
      "doughnutChart" => ChartKind.Doughnut,
      "scatterChart" => ChartKind.Scatter,
      "bubbleChart" => ChartKind.Bubble,
      "radarChart" => ChartKind.Radar,
      "stockChart" => ChartKind.Stock,
      _ => ChartKind.Bar
    };

    // A missing series name becomes empty and each value that does not parse becomes 0.0;
    // categories are taken from the first series only.
    var series = definition.Series.Select(static s => new PptxChartSeries(s.Name ?? string.Empty, s.Values.Select(static value => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0.0).ToList())).ToList();
    return new PptxChartData(kind, series, [.. definition.Series[0].CategoryStrings])
    {
      Frame = DrawingMlChartBuilder.Build(chartXml.Root, DrawingMlThemeFrom(theme), null).Chart,
      SourcePlotElement = definition.PlotElement
    };
  }

  /// <summary>
  /// Only "ctr" and "r" are recognised; any other or missing algn value, including justify, reads
  /// as Left.
  /// </summary>
  private static PptxAlign AlignOf(XElement paragraph)
    => Attribute(paragraph.Elements().FirstOrDefault(static e => e.Name.LocalName == "pPr"), "algn") switch
    {
      "ctr" => PptxAlign.Center,
      "r" => PptxAlign.Right,
      _ => PptxAlign.Left
    };

  /// <summary>
  /// Needs a box, a blip whose r:embed resolves through the slide relationships, and a non-empty
  /// image part; otherwise it returns null. Rotation and flips come from the box, including a box
  /// inherited from a placeholder.
  /// </summary>
  private static PptxShape? PictureShape(ZipArchive archive, XElement pic, Dictionary<string, string> slideRels, string slidePath, IReadOnlyDictionary<(string Type, int Idx), ShapeBox> placeholders)
  {
    var explicitBox = ReadShapeBox(pic);
    var box = explicitBox ?? ReadPlaceholderBox(pic, placeholders);
    if (box is null) return null;

    var fill = pic.Elements().FirstOrDefault(static e => e.Name.LocalName == "blipFill");
    var blip = fill?.Elements().FirstOrDefault(static e => e.Name.LocalName == "blip");
    if (blip == null) return null;
    var embedId = EmbedId(blip);
    if (embedId == null || !slideRels.TryGetValue(embedId, out var target)) return null;

    var image = ReadPart(archive, Combine(PartDirectory(slidePath), target));
    if (image == null || image.Length == 0) return null;

    var sourceRect = fill?.Elements().FirstOrDefault(static e => e.Name.LocalName == "srcRect");
    var placeholderRef = PlaceholderRef(pic);
    return new PptxShape(PptxShapeKind.Picture, box.Value.X, box.Value.Y, box.Value.W, box.Value.H, [], image, null, null, box.Value.RotationDeg, box.Value.FlipH, box.Value.FlipV,
      CropFraction(sourceRect, "l"), CropFraction(sourceRect, "t"), CropFraction(sourceRect, "r"), CropFraction(sourceRect, "b"),
      null, null, placeholderRef?.Type, placeholderRef?.Idx ?? 0, explicitBox is null && placeholderRef is not null);
  }

  /// <summary>
  /// srcRect values are in thousandths of a percent, so l="25000" crops 0.25 of the width; results
  /// are clamped to 0..1, so negative values read as no crop.
  /// </summary>
  private static double CropFraction(XElement? sourceRect, string name)
  {
    if (sourceRect == null) return 0;
    var value = Attribute(sourceRect, name);
    if (string.IsNullOrEmpty(value) || !double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var thousandths)) return 0;
    return Math.Clamp(thousandths / 100000.0, 0, 1);
  }

  /// <summary>
  /// Uses the first xfrm at any depth under the element and returns null when
  /// DrawingMlReader.ReadTransform yields no transform.
  /// </summary>
  private static ShapeBox? ReadShapeBox(XElement element)
  {
    var transform = DrawingMlReader.ReadTransform(DescendantsNamed(element, "xfrm").FirstOrDefault());
    if (transform is not { } t) return null;
    return new ShapeBox(t.XPt, t.YPt, t.WidthPt, t.HeightPt, t.RotationDeg, t.FlipH, t.FlipV);
  }

  /// <summary>
  /// Returns null for a missing entry or a part that fails to parse; with DTDs prohibited, a
  /// document that declares one also fails and gives null.
  /// </summary>
  private static XDocument? LoadXml(ZipArchive archive, string partPath)
  {
    var entry = archive.GetEntry(partPath);
    if (entry == null) return null;
    try
    {
      // Kein XmlResolver (XXE) und keine DTDs.
      using var stream = entry.Open();
      using var reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit });
      return XDocument.Load(reader);
    }
    catch (Exception ex) when (ex is XmlException or InvalidDataException)
    {
      return null;
    }
  }

  /// <summary>
  /// Reads the whole entry into memory; errors from a corrupt entry are not caught here and reach
  /// the filter in Read.
  /// </summary>
  private static byte[]? ReadPart(ZipArchive archive, string partPath)
  {
    var entry = archive.GetEntry(partPath);
    if (entry is null) return null;
    using var stream = entry.Open();
    using var memory = new MemoryStream();
    stream.CopyTo(memory);
    return memory.ToArray();
  }

  /// <summary>
  /// Maps relationship id to target; when an id repeats, the last entry wins.
  /// </summary>
  private static Dictionary<string, string> ReadRelationships(ZipArchive archive, string relsPath)
    => OpcPaket.LiesBeziehungen(archive, relsPath)
      .GroupBy(static r => r.Id, StringComparer.Ordinal)
      .ToDictionary(static g => g.Key, static g => g.Last().Ziel, StringComparer.Ordinal);

  /// <summary>
  /// Same id handling as ReadRelationships, but keeps the relationship type so callers can select
  /// by type suffix.
  /// </summary>
  private static Dictionary<string, (string Type, string Target)> ReadRelationshipsTyped(ZipArchive archive, string relsPath)
    => OpcPaket.LiesBeziehungen(archive, relsPath)
      .GroupBy(static r => r.Id, StringComparer.Ordinal)
      .ToDictionary(static g => g.Key, static g => (Type: g.Last().Typ, Target: g.Last().Ziel), StringComparer.Ordinal);

  private static string RelationshipsPath(string partPath) => OpcPaket.BeziehungsPfad(partPath);

  private static string PartDirectory(string partPath) => OpcPaket.Verzeichnis(partPath);

  private static string Combine(string directory, string target) => OpcPaket.LoeseZiel(directory, target);

  /// <summary>
  /// Matches on local name only, at any depth, ignoring namespaces; a null root gives an empty
  /// sequence.
  /// </summary>
  private static IEnumerable<XElement> DescendantsNamed(XElement? root, string localName)
    => root == null ? [] : root.Descendants().Where(e => e.Name.LocalName == localName);

  /// <summary>
  /// Returns the first attribute with that local name in any namespace, or an empty string, so
  /// where both id and r:id exist the one written first wins.
  /// </summary>
  private static string Attribute(XElement? element, string name)
  {
    if (element == null) return string.Empty;
    foreach (var attribute in element.Attributes())
    {
      if (attribute.Name.LocalName == name) return attribute.Value;
    }
    return string.Empty;
  }

  private static string? RelationshipId(XElement element) => RelationshipAttribute(element, "id");

  private static string? EmbedId(XElement element) => RelationshipAttribute(element, "embed");

  /// <summary>
  /// An empty relationship attribute value counts as absent.
  /// </summary>
  private static string? RelationshipAttribute(XElement element, string localName)
  {
    foreach (var attribute in element.Attributes())
    {
      if (attribute.Name.LocalName == localName && attribute.Name.NamespaceName == RelationshipsNamespace)
        return string.IsNullOrEmpty(attribute.Value) ? null : attribute.Value;
    }
    return null;
  }

  /// <summary>
  /// Empty or unparsable text gives 0, for example 6350 EMU gives 0.5 pt.
  /// </summary>
  private static double Emu(string value)
    => double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var emu) ? emu / EmuPerPoint : 0;

  /// <summary>
  /// Position, size and rotation of a shape in points and degrees, taken from its own transform or
  /// from an inherited placeholder.
  /// </summary>
  private readonly record struct ShapeBox(double X, double Y, double W, double H, double RotationDeg, bool FlipH, bool FlipV);
}
