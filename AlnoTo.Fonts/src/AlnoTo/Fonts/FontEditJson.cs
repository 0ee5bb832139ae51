/*
 * Turns one JSON edit request into edited font bytes. Apply checks that the request is an object,
 * lowercases its "op" and sends it to one branch per operation. Most branches parse the font,
 * collect a dictionary or list from a JSON array through the Get* helpers, and make a single
 * editor call. Font bytes and other files come only through the readSource callback, keyed by path
 * strings read from the request. Problems the helpers detect, and ArgumentExceptions from the
 * colour and variable builders, surface as FontEditRequestException. Each branch returns a
 * FontEditResult whose summary is assembled from resource message fragments.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AlnoTo.Fonts;

/// <summary>
/// Applies font edit requests given as JSON. The request carries an <c>"op"</c> plus that operation's parameters;
/// fonts and other binary inputs are named by path and read through the caller's callback. The result pairs the
/// edited font bytes with a one-line summary.
/// </summary>
public static class FontEditJson
{
  /// <summary>The operations accepted as an <c>"op"</c> value, for the host's unsupported-op message.</summary>
  public static readonly IReadOnlyList<string> Operations =
  [
    OperationMetrics, OperationVerticalMetrics, OperationKerning, OperationCmap, OperationPost, OperationComposite, OperationNames,
    OperationOs2, OperationOverlap, OperationAppend, OperationSubset, OperationMerge, OperationInstantiate, OperationVariable, OperationColor,
  ];

  /// <summary>
  /// These are const so they can serve as constant patterns in the switch; the other operation
  /// names come from resource getters and so can only be matched through when guards.
  /// </summary>
  private const string OperationMetrics = "metrics";
  /// <summary>
  /// The literal op value that selects the branch sending per-gid names to FontPostNames.SetNames.
  /// </summary>
  private const string OperationPost = "names";

  /// <summary>
  /// Required element count of a "panose" array in EditOs2; any other length is rejected rather
  /// than padded or truncated.
  /// </summary>
  private const int PanoseLength = 10;

  /// <summary>
  /// Each getter calls into Resources on every read, so Operations captures their values once at
  /// type initialization, while the switch guards read them again for each request.
  /// </summary>
  private static string OperationVerticalMetrics => Resources.Messages.Ip();
  private static string OperationKerning => Resources.Messages.IP();
  private static string OperationCmap => Resources.Messages.bA();
  private static string OperationComposite => Resources.Messages.Iq();
  private static string OperationNames => Resources.Messages.Ir();
  private static string OperationOs2 => Resources.Messages.IS();
  private static string OperationOverlap => Resources.Messages.IQ();
  private static string OperationAppend => Resources.Messages.IR();
  private static string OperationSubset => Resources.Messages.IU();
  private static string OperationMerge => Resources.Messages.IT();
  private static string OperationInstantiate => Resources.Messages.IV();
  private static string OperationVariable => Resources.Messages.Iu();
  private static string OperationColor => Resources.Messages.It();

  /// <summary>
  /// Applies one edit request. Throws <see cref="FontEditRequestException"/> for an unknown/missing <c>op</c>, a
  /// malformed parameter, or a font that can’t be edited that way; any other exception is an internal bug.
  /// <paramref name="readSource"/> reads the file at a path named in the request (fonts, SVG documents, bitmap images).
  /// </summary>
  public static FontEditResult Apply(JsonElement args, Func<string, byte[]> readSource)
  {
    // Checked up front because the local Font helper calls readSource lazily, inside whichever
    // branch runs.
    ArgumentNullException.ThrowIfNull(readSource);

    // Rejects arrays, strings and other non-object roots before any TryGetProperty call, which
    // would throw InvalidOperationException on them.
    if (args.ValueKind != JsonValueKind.Object)
      throw new FontEditRequestException("The request must be a JSON object.");

    // The op is lowercased invariantly before matching, so "Metrics" selects the same branch as
    // "metrics"; a missing or non-string op fails in GetString with a request error.
    var op = GetString(args, "op").ToLowerInvariant();
    // Constant cases and when-guarded cases are tried in source order and the first match wins;
    // each guard compares against the current resource string for that operation.
    switch (op)
    {
      case OperationMetrics:
      {
        // The bytes come from the local Font helper, which reads the request's path property
        // through readSource.
        var font = TrueTypeFont.Parse(Font(args));
        var metrics = new Dictionary<int, FontMetricsEditor.GlyphMetric>();

        // A later entry with the same gid overwrites an earlier one, so the summary counts
        // distinct glyph ids; leftSideBearing becomes 0 when it is absent or not an int.
        foreach (var entry in GetArray(args, "metrics").EnumerateArray())
          metrics[GetInt(entry, "gid")] = new FontMetricsEditor.GlyphMetric(GetInt(entry, "advance"), GetOptionalInt(entry, "leftSideBearing") ?? 0);

        var bytes = FontMetricsEditor.SetMetrics(font, metrics);
        return new FontEditResult(bytes, $"{metrics.Count}{Resources.Messages.IX()}");
      }

      case var _ when op == OperationVerticalMetrics:
      {
        var font = TrueTypeFont.Parse(Font(args));
        var metrics = new Dictionary<int, FontMetricsEditor.VerticalMetric>();

        // Same keyed overwrite as the horizontal branch; topSideBearing becomes 0 when it is
        // absent or not an int.
        foreach (var entry in GetArray(args, "metrics").EnumerateArray())
          metrics[GetInt(entry, "gid")] = new FontMetricsEditor.VerticalMetric(GetInt(entry, Resources.Messages.Ix()), GetOptionalInt(entry, "topSideBearing") ?? 0);

        var bytes = FontMetricsEditor.SetVerticalMetrics(font, metrics);
        return new FontEditResult(bytes, $"{metrics.Count}{Resources.Messages.Iy()}");
      }

      case var _ when op == OperationKerning:
      {
        var font = TrueTypeFont.Parse(Font(args));

        // Merging stays on unless "merge" is the literal JSON false, so a missing merge, true, or
        // even a string all keep the existing pairs.
        var merge = !args.TryGetProperty("merge", out var m) || m.ValueKind != JsonValueKind.False;
        // In merge mode the font's current pairs are copied first, so request pairs override them
        // by (left, right) key; otherwise only the request pairs are written.
        var pairs = merge ? new Dictionary<(int Left, int Right), int>(font.KerningPairs) : new Dictionary<(int Left, int Right), int>();

        // updates counts request entries including duplicates, while the dictionary counts
        // distinct keys; two entries for (3, 5) give updates 2 but one key.
        var updates = 0;

        foreach (var entry in GetArray(args, "pairs").EnumerateArray())
        {
          pairs[(GetInt(entry, "left"), GetInt(entry, "right"))] = GetInt(entry, "value");
          updates++;
        }

        var bytes = FontMetricsEditor.SetKerningPairs(font, pairs);
        // The merge summary counts the resulting pairs with a non-zero value, so a request value
        // of 0 counts as an update but not as a live pair.
        var verb = merge
          ? $"{updates}{Resources.Messages.iC()}{pairs.Count(kv => kv.Value != 0)}{Resources.Messages.ic()}"
          : $"{updates}{Resources.Messages.ib()}";
        return new FontEditResult(bytes, verb);
      }

      case var _ when op == OperationOverlap:
        // Font(args) is evaluated before Overlaps runs, so a missing path fails here before any
        // location is examined.
        return Overlaps(args, Font(args));

      case var _ when op == OperationComposite:
      {
        // This branch hands raw bytes to GlyphOutlineEditor rather than a parsed TrueTypeFont.
        var gid = GetInt(args, "gid");
        var components = new List<GlyphComponent>();

        // Offsets default to 0, and the four doubles default to 1, 0, 0, 1 in argument order when
        // they are absent or non-numeric.
        foreach (var entry in GetArray(args, Resources.Messages.iD()).EnumerateArray())
          components.Add(new GlyphComponent(
            GetInt(entry, "gid"),
            GetOptionalInt(entry, Resources.Messages.id()) ?? 0,
            GetOptionalInt(entry, Resources.Messages.iE()) ?? 0,
            GetOptionalDouble(entry, Resources.Messages.ie()) ?? 1d,
            GetOptionalDouble(entry, Resources.Messages.iF()) ?? 0d,
            GetOptionalDouble(entry, Resources.Messages.@if()) ?? 0d,
            GetOptionalDouble(entry, Resources.Messages.iG()) ?? 1d));

        // advance is null when absent or not an int; that null goes straight to SetComposite, and
        // the summary tail mentions a width only when one was given.
        var advance = GetOptionalInt(args, Resources.Messages.ig());
        var bytes = GlyphOutlineEditor.SetComposite(Font(args), gid, components, advance);

        var what = $"{Resources.Messages.iH()}{gid}{Resources.Messages.ih()}{components.Count}{Resources.Messages.iI()}";
        var tail = advance is { } width ? $"{Resources.Messages.ii()}{width}{Resources.Messages.bg()}" : Resources.Messages.bg();
        return new FontEditResult(bytes, string.Concat(what, tail));
      }

      case var _ when op == OperationSubset:
      {
        var font = TrueTypeFont.Parse(Font(args));
        // GetInt32 is called directly on each element, so a non-integer entry throws from
        // System.Text.Json rather than as a request error.
        var glyphIds = GetArray(args, "glyphIds").EnumerateArray().Select(e => e.GetInt32()).ToList();

        // Optional names for the kept glyphs, keyed by glyph id.
        IReadOnlyDictionary<int, string>? subsetNames = null;

        // names is optional and ignored unless it is an array; a later entry for the same gid
        // replaces an earlier one.
        if (args.TryGetProperty("names", out var names) && names.ValueKind == JsonValueKind.Array)
        {
          var nameMap = new Dictionary<int, string>();

          foreach (var name in names.EnumerateArray())
            nameMap[GetInt(name, "gid")] = GetString(name, "name");

          subsetNames = nameMap;
        }

        var bytes = FontGlyphSetEditor.ExtractSubset(font, glyphIds, subsetNames, null);
        // The count is the length of the request list, duplicates included.
        return new FontEditResult(bytes, $"{glyphIds.Count}{Resources.Messages.iq()}");
      }

      case var _ when op == OperationAppend:
        return AppendGlyph(args, Font(args));

      case var _ when op == OperationOs2:
        // EditOs2 receives a parsed font, whereas AppendGlyph and Overlaps receive raw bytes.
        return EditOs2(args, TrueTypeFont.Parse(Font(args)));

      case var _ when op == OperationNames:
      {
        var font = TrueTypeFont.Parse(Font(args));
        var names = new Dictionary<int, string>();

        // One language id applies to every name in this request; a repeated nameId keeps only its
        // last string.
        foreach (var entry in GetArray(args, Resources.Messages.iJ()).EnumerateArray())
          names[GetInt(entry, "nameId")] = GetString(entry, Resources.Messages.iK());

        // The fallback applies when langId is absent or not an int.
        var languageId = GetOptionalInt(args, "langId") ?? 0x0409; // English (United States)
        var bytes = FontNameEditor.SetNames(font, names, languageId);

        // The language id is formatted with a resource format string under the invariant culture,
        // so the summary does not vary with the host locale.
        return new FontEditResult(bytes, string.Create(CultureInfo.InvariantCulture,
          $"{names.Count}{Resources.Messages.iL()}{languageId.ToString(Resources.Messages.cF(), CultureInfo.InvariantCulture)}{Resources.Messages.ay()}"));
      }

      case var _ when op == OperationCmap:
      {
        var font = TrueTypeFont.Parse(Font(args));
        var map = new Dictionary<int, int>();

        // Keys are code points, so a repeated code point keeps only its last gid.
        foreach (var entry in GetArray(args, "map").EnumerateArray())
          map[GetInt(entry, "codepoint")] = GetInt(entry, "gid");

        // A missing format selects Format4; the lowercased token is compared against resource
        // strings, and an unrecognized token is echoed back in the request error.
        var format = GetOptionalString(args, "format")?.ToLowerInvariant() switch
        {
          null => CmapEditFormat.Format4,
          var f when f == Resources.Messages.im() => CmapEditFormat.Format4,
          var f when f == Resources.Messages.iN() => CmapEditFormat.Format6,
          var f when f == Resources.Messages.@in() => CmapEditFormat.Format12,
          var other => throw new FontEditRequestException(string.Concat(Resources.Messages.iO(), other, Resources.Messages.io())),
        };

        var bytes = FontCmapEditor.SetCmap(font, map, format);
        return new FontEditResult(bytes, $"{map.Count}{Resources.Messages.iP()}{format}{Resources.Messages.ay()}");
      }

      case OperationPost:
      {
        var font = TrueTypeFont.Parse(Font(args));
        var names = new Dictionary<int, string>();

        // A repeated gid keeps only its last name, and the summary counts distinct gids.
        foreach (var entry in GetArray(args, "names").EnumerateArray())
          names[GetInt(entry, "gid")] = GetString(entry, "name");

        var bytes = FontPostNames.SetNames(font, names);
        return new FontEditResult(bytes, $"{names.Count}{Resources.Messages.ip()}");
      }

      case var _ when op == OperationMerge:
      {
        var sources = new List<FontGlyphSetEditor.MergeSource>();

        // Each source has its own path property, read through the same Font helper, and its own
        // glyphIds list; sources keep request order.
        foreach (var entry in GetArray(args, "sources").EnumerateArray())
        {
          var font = TrueTypeFont.Parse(Font(entry));
          // Glyph ids are read with GetInt32 directly, as in the subset branch.
          sources.Add(new(font, GetArray(entry, "glyphIds").EnumerateArray().Select(g => g.GetInt32()).ToList()));
        }

        var bytes = FontGlyphSetEditor.Merge(sources);
        return new FontEditResult(bytes, $"{sources.Count}{Resources.Messages.iR()}");
      }

      case var _ when op == OperationInstantiate:
      {
        // The variable check runs on raw bytes before the location is read, so a static font fails
        // even when the location is malformed.
        var font = Font(args);

        if (!VariableFont.IsVariable(font))
          throw new FontEditRequestException("The font is not a variable font (no fvar table) — use a variable source.");

        // ReadAxisValues requires location to be an object of numbers; an empty object passes and
        // yields an empty map.
        var pinned = ReadAxisValues(args, "location");
        // Values are formatted invariantly, so 400.5 keeps its dot whatever the host culture.
        var at = string.Join(Resources.Messages.@is(), pinned.Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key}{Resources.Messages.TE()}{kv.Value}")));
        return new FontEditResult(VariableFont.Instantiate(font, pinned), string.Concat(Resources.Messages.iT(), at, Resources.Messages.it()));
      }

      case var _ when op == OperationVariable:
        // The Font helper is passed as a delegate because each master names its own font path.
        return BuildVariable(args, Font);

      case var _ when op == OperationColor:
        // readSource is passed down for the SVG and bitmap files named inside the colour request.
        return EditColor(args, Font(args), readSource);

      default:
        // The error lists the accepted op values from Operations, joined by the same separator
        // used for other lists.
        throw new FontEditRequestException($"{Resources.Messages.iU()}{op}{Resources.Messages.iu()}{string.Join(Resources.Messages.@is(), Operations)}{Resources.Messages.ay()}");
    }

    // Shared by the branches: reads the path string from the given element (the request, a merge
    // source or a master) and returns the bytes readSource gives for it.
    byte[] Font(JsonElement element) => readSource(GetString(element, Resources.Messages.JH()));
  }

  /// <summary>
  /// Removes outline overlaps. When a location object is given, the font is first instantiated at
  /// that location; a variable font without one is rejected, and a static font is used as is.
  /// glyphIds limits the work when it is an array, otherwise null is passed. The summary starts
  /// with the pinned location, then gives counts, any decomposed composites, and one clause per
  /// skipped glyph.
  /// </summary>
  private static FontEditResult Overlaps(JsonElement args, byte[] font)
  {
    var prefix = string.Empty;

    // location counts only when it is an object; any other value falls through to the variable
    // check.
    if (args.TryGetProperty("location", out var loc) && loc.ValueKind == JsonValueKind.Object)
    {
      var pinned = new Dictionary<string, double>(StringComparer.Ordinal);

      // Values are read with GetDouble directly, without the per-axis number check that
      // ReadAxisValues performs.
      foreach (var axis in loc.EnumerateObject())
        pinned[axis.Name] = axis.Value.GetDouble();

      // Instantiation happens before removal, so removal works on the instance's outlines and the
      // result holds that instance.
      font = VariableFont.Instantiate(font, pinned);
      var at = string.Join(Resources.Messages.@is(), pinned.Select(kv => kv.Key + Resources.Messages.TE() + kv.Value.ToString(CultureInfo.InvariantCulture)));
      prefix = string.Concat(Resources.Messages.iT(), at, Resources.Messages.iV());
    }
    else if (VariableFont.IsVariable(font))
    {
      // Reached only when no location object was given and the font is variable.
      throw new FontEditRequestException(Resources.Messages.iv());
    }

    IReadOnlyCollection<int>? glyphIds = null;

    if (args.TryGetProperty("glyphIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
      glyphIds = ids.EnumerateArray().Select(e => e.GetInt32()).ToList();

    var result = GlyphOverlapRemover.RemoveOverlaps(font, glyphIds);
    var summary = new StringBuilder(prefix);

    summary.Append(CultureInfo.InvariantCulture, $"{result.ChangedGlyphs.Count}{Resources.Messages.iW()}{result.Intersections}{Resources.Messages.iw()}");

    // Decomposed composites are listed by id only when there is at least one.
    if (result.DecomposedComposites.Count > 0)
      summary.Append(CultureInfo.InvariantCulture,
        $"{Resources.Messages.@is()}{result.DecomposedComposites.Count}{Resources.Messages.iX()}{string.Join(Resources.Messages.@is(), result.DecomposedComposites)}{Resources.Messages.ix()}");

    // The period closes the main sentence; the per-skip clauses are appended after it.
    summary.Append('.');

    foreach (var skipped in result.Skipped)
      summary.Append(CultureInfo.InvariantCulture, $"{Resources.Messages.iY()}{skipped.GlyphId}{Resources.Messages.iy()}{skipped.Reason}");

    if (result.ChangedGlyphs.Count > 0)
      summary.Append(Resources.Messages.iZ());

    return new FontEditResult(result.Font, summary.ToString());
  }

  // Re-emits the colour tables through the builder from any mix of palettes, flat v0 layers, v1 paint trees,
  // SVG documents and bitmap strikes; the files named by "src" and the bitmap paths are read through readSource.
  private static FontEditResult EditColor(JsonElement args, byte[] fontBytes, Func<string, byte[]> readSource)
  {
    // The font's existing colour data is decoded into a design first, so any category the request
    // does not touch is carried over unchanged.
    var font = TrueTypeFont.Parse(fontBytes);
    var design = ColorFontEditor.Read(font);

    // Clears run before any additions, so one request can clear a category and refill it; an
    // unknown token aborts the whole request.
    if (args.TryGetProperty("clear", out var clear) && clear.ValueKind == JsonValueKind.Array)
    {
      foreach (var kind in clear.EnumerateArray().Select(e => e.GetString()))
      {
        // Each token resets one design member through a with expression, except the token matched
        // against a resource string, which resets the whole design to ColorFontDesign.Empty.
        design = kind switch
        {
          var all when all == Resources.Messages.JA() => ColorFontDesign.Empty,
          "palettes" => design with { Palettes = [] },
          "layers" => design with { Layers = new Dictionary<int, IReadOnlyList<ColorGlyphLayer>>() },
          "paintLayers" => design with { PaintLayers = new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>() },
          "svg" => design with { SvgDocuments = [] },
          "bitmap" => design with { BitmapKind = ColorBitmapKind.None, BitmapStrikes = [] },
          _ => throw new FontEditRequestException(string.Concat(Resources.Messages.JC(), kind, Resources.Messages.Jc())),
        };
      }
    }

    // palettes replaces the whole palette list rather than merging; each palette is an array of
    // hex colour strings parsed by ParseHex.
    if (args.TryGetProperty("palettes", out var palettes) && palettes.ValueKind == JsonValueKind.Array)
      design = design with
      {
        Palettes = palettes.EnumerateArray().Select(p => (IReadOnlyList<(double, double, double, double)>)p.EnumerateArray().Select(c => ParseHex(c.GetString())).ToList()).ToList(),
      };

    if (args.TryGetProperty("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
    {
      // Merge is per glyph: a gid in the request replaces that glyph's whole layer list and other
      // glyphs keep theirs; an empty list keeps the gid with no layers, and the summary does not
      // count it.
      var merged = new Dictionary<int, IReadOnlyList<ColorGlyphLayer>>(design.Layers);

      foreach (var glyph in layers.EnumerateArray())
      {
        var gid = GetInt(glyph, "gid");
        var layerList = GetArray(glyph, "layers");
        merged[gid] = layerList.EnumerateArray().Select(l => new ColorGlyphLayer(GetInt(l, "gid"), GetInt(l, "palette"))).ToList();
      }

      design = design with { Layers = merged };
    }

    if (args.TryGetProperty("paintLayers", out var paints) && paints.ValueKind == JsonValueKind.Array)
    {
      // Same per-glyph replacement as the v0 layers, with each layer parsed by ParseLayer.
      var merged = new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>(design.PaintLayers);

      foreach (var glyph in paints.EnumerateArray())
      {
        var gid = GetInt(glyph, "gid");
        var layerList = GetArray(glyph, "layers");
        merged[gid] = layerList.EnumerateArray().Select(ParseLayer).ToList();
      }

      design = design with { PaintLayers = merged };
    }

    if (args.TryGetProperty("svg", out var svgs) && svgs.ValueKind == JsonValueKind.Array)
    {
      var merged = design.SvgDocuments.ToList();

      foreach (var doc in svgs.EnumerateArray())
      {
        // end defaults to start, which gives a one-glyph range.
        var start = GetInt(doc, "start");
        var end = GetOptionalInt(doc, "end") ?? start;
        byte[] content;

        // Inline utf8 text takes precedence; src is read only when utf8 is missing or not a
        // string.
        if (doc.TryGetProperty("utf8", out var inline) && inline.ValueKind == JsonValueKind.String)
          content = Encoding.UTF8.GetBytes(inline.GetString()!);
        else
          content = readSource(GetString(doc, "src"));

        // Removes every existing document whose range overlaps [start, end]; an incoming 10–12
        // drops existing 12–20 and 5–10 but keeps 13–20.
        merged.RemoveAll(s => s.StartGlyphId <= end && start <= s.EndGlyphId);

        // Empty content only removes, so an empty utf8 string deletes the documents in that range.
        if (content.Length > 0)
          merged.Add(new ColorSvgDocumentSpec(start, end, content, false));
      }

      design = design with { SvgDocuments = merged };
    }

    if (args.TryGetProperty("bitmap", out var bitmap) && bitmap.ValueKind == JsonValueKind.Object)
    {
      // A missing kind takes the same resource token as the first case and so selects Cbdt.
      var kindToken = GetOptionalString(bitmap, "kind") ?? Resources.Messages.Jf();

      var bitmapKind = kindToken switch
      {
        var cbdt when cbdt == Resources.Messages.Jf() => ColorBitmapKind.Cbdt,
        var sbix when sbix == Resources.Messages.GN() => ColorBitmapKind.Sbix,
        _ => throw new FontEditRequestException(string.Concat(Resources.Messages.JG(), kindToken, Resources.Messages.Jg())),
      };

      // Replace-per-(strike, glyph): the incoming glyphs overlay the decoded strikes; a missing image path drops a glyph.
      var strikes = design.BitmapStrikes.ToDictionary(s => s.Ppem, s => new Dictionary<int, ColorBitmapGlyphSpec>(s.Glyphs));

      // Each entry names a ppem, and a strike the design lacks at that size starts out empty.
      foreach (var entry in GetArray(bitmap, Resources.Messages.Gt()).EnumerateArray())
      {
        var ppem = GetInt(entry, "ppem");

        if (!strikes.TryGetValue(ppem, out var glyphs))
          strikes[ppem] = glyphs = new Dictionary<int, ColorBitmapGlyphSpec>();

        foreach (var glyph in GetArray(entry, "glyphs").EnumerateArray())
        {
          var gid = GetInt(glyph, "gid");
          // The image path uses the same resource key as the font path in Font; when it is absent,
          // the glyph is removed from that strike instead.
          var png = GetOptionalString(glyph, Resources.Messages.JH());

          // Numeric fields are clamped to their field types, so originOffsetX 200 becomes 127 and
          // width 40000 becomes 32767; missing values become 0.
          if (png is null)
            glyphs.Remove(gid);
          else
            glyphs[gid] = new ColorBitmapGlyphSpec(
              readSource(png),
              (sbyte)Math.Clamp(GetOptionalInt(glyph, "originOffsetX") ?? 0, sbyte.MinValue, sbyte.MaxValue),
              (sbyte)Math.Clamp(GetOptionalInt(glyph, "originOffsetY") ?? 0, sbyte.MinValue, sbyte.MaxValue),
              (byte)Math.Clamp(GetOptionalInt(glyph, "graphicType") ?? 0, byte.MinValue, byte.MaxValue),
              (short)Math.Clamp(GetOptionalInt(glyph, "width") ?? 0, short.MinValue, short.MaxValue),
              (short)Math.Clamp(GetOptionalInt(glyph, "height") ?? 0, short.MinValue, short.MaxValue));
        }
      }

      // Strikes left with no glyphs are dropped and the rest sorted by ppem; the chosen kind
      // applies to every strike, including those decoded from the font.
      design = design with
      {
        BitmapKind = bitmapKind,
        BitmapStrikes = strikes
          .Where(kv => kv.Value.Count > 0)
          .Select(kv => new ColorBitmapStrike(kv.Key, kv.Value))
          .OrderBy(s => s.Ppem)
          .ToList(),
      };
    }

    byte[] bytes;

    try
    {
      // An ArgumentException from the writer is rethrown as a request error with the same message;
      // the filter lets a FontEditRequestException pass without being wrapped again.
      bytes = ColorFontEditor.Write(font, design);
    }
    catch (ArgumentException e) when (e is not FontEditRequestException)
    {
      throw new FontEditRequestException(e.Message, e); // a malformed incoming spec is a request error
    }

    // The strike note appears only when at least one strike remains; the layer counts skip glyphs
    // whose list is empty.
    var strikeNote = design.BitmapStrikes.Count <= 0 ? string.Empty : $"{Resources.Messages.JN()}{design.BitmapKind}{Resources.Messages.ix()}";

    return new FontEditResult(bytes, string.Create(CultureInfo.InvariantCulture,
      $"{Resources.Messages.JK()}{design.Palettes.Count}{Resources.Messages.Jk()}{design.Layers.Count(kv => kv.Value.Count > 0)}{Resources.Messages.JL()}{design.PaintLayers.Count(kv => kv.Value.Count > 0)}{Resources.Messages.Jl()}{design.SvgDocuments.Count}{Resources.Messages.JM()}{design.BitmapStrikes.Count}{Resources.Messages.Jm()}{strikeNote}{Resources.Messages.bg()}"));
  }

  /// <summary>
  /// Builds one paint layer from a required fill object, an optional six-number affine, an optional
  /// composite mode name and a gid. A missing mode gives SrcOver, and a given name is matched
  /// case-insensitively against ColorV1CompositeMode.
  /// </summary>
  private static ColorV1LayerSpec ParseLayer(JsonElement layer)
  {
    if (!layer.TryGetProperty(Resources.Messages.Jn(), out var fillElement) || fillElement.ValueKind != JsonValueKind.Object)
      throw new FontEditRequestException(Resources.Messages.JO());

    var fill = ParseFill(fillElement);
    ColorV1Affine? transform = null;

    if (layer.TryGetProperty(Resources.Messages.Jo(), out var matrix) && matrix.ValueKind == JsonValueKind.Array)
    {
      // Elements are read with GetDouble in array order, so exactly six numbers map to the six
      // ColorV1Affine arguments.
      var m = matrix.EnumerateArray().Select(e => e.GetDouble()).ToArray();

      if (m.Length != 6)
        throw new FontEditRequestException(Resources.Messages.JP());

      transform = new ColorV1Affine(m[0], m[1], m[2], m[3], m[4], m[5]);
    }

    var compositeText = GetOptionalString(layer, Resources.Messages.Jp());
    ColorV1CompositeMode composite;

    // Enum.TryParse also accepts a numeric string such as "3", which maps to that underlying enum
    // value.
    if (compositeText is null)
      composite = ColorV1CompositeMode.SrcOver;
    else if (!Enum.TryParse(compositeText, true, out composite))
      throw new FontEditRequestException(
        $"{Resources.Messages.JQ()}{compositeText}{Resources.Messages.iu()}{string.Join(Resources.Messages.@is(), Enum.GetNames<ColorV1CompositeMode>())}{Resources.Messages.ay()}");

    return new ColorV1LayerSpec(GetInt(layer, "gid"), fill, transform, composite);
  }

  /// <summary>
  /// Reads the extend mode and the fill kind, both with resource-string defaults, then builds a
  /// solid, linear, radial or sweep fill. Coordinates default through the local Number helper, and
  /// the gradient kinds read their stops with Stops.
  /// </summary>
  private static ColorV1Fill ParseFill(JsonElement fill)
  {
    var extendText = GetOptionalString(fill, Resources.Messages.Jq()) ?? Resources.Messages.JR();

    // extend is parsed before the kind, so a bad extend value fails even for a solid fill.
    var extend = extendText switch
    {
      var pad when pad == Resources.Messages.JR() => ColorV1Extend.Pad,
      var repeat when repeat == Resources.Messages.Jr() => ColorV1Extend.Repeat,
      var reflect when reflect == Resources.Messages.JS() => ColorV1Extend.Reflect,
      _ => throw new FontEditRequestException(Resources.Messages.Js() + extendText + Resources.Messages.JT()),
    };

    // A missing kind takes the solid token, so a fill that only gives a colour is solid.
    var kind = GetOptionalString(fill, "kind") ?? Resources.Messages.Jt();

    if (kind == Resources.Messages.Jt())
    {
      var (r, g, b, a) = ParseHex(GetString(fill, Resources.Messages.It()));
      return ColorV1Fill.Solid(r, g, b, a);
    }

    if (kind == Resources.Messages.JU())
    {
      var x0 = Number(Resources.Messages.Jv());
      var y0 = Number(Resources.Messages.JW());
      var x1 = Number(Resources.Messages.Jw());
      var y1 = Number(Resources.Messages.JX());
      // When absent, the fifth and sixth arguments default to the first point plus the
      // first-to-second vector turned 90 degrees; from (0,0) to (100,0) the default is (0,100).
      return ColorV1Fill.Linear(x0, y0, x1, y1, Number(Resources.Messages.Jx(), x0 - (y1 - y0)), Number(Resources.Messages.JY(), y0 + (x1 - x0)), Stops(), extend);
    }

    if (kind == Resources.Messages.Ju())
      return ColorV1Fill.Radial(
        Number(Resources.Messages.Jv()), Number(Resources.Messages.JW()), Number(Resources.Messages.Jy()),
        Number(Resources.Messages.Jw()), Number(Resources.Messages.JX()), Number(Resources.Messages.JZ()), Stops(), extend);

    // The sweep's start and end default to 0 and 360 when absent.
    if (kind == Resources.Messages.JV())
      return ColorV1Fill.Sweep(Number(Resources.Messages.Jv()), Number(Resources.Messages.JW()), Number("start"), Number("end", 360d), Stops(), extend);

    // Reached only for a string kind that matches none of the four tokens.
    throw new FontEditRequestException(Resources.Messages.Jz() + GetOptionalString(fill, "kind") + Resources.Messages.jA());

    double Number(string key, double fallback = 0d) => GetOptionalDouble(fill, key) ?? fallback;

    // The stops array is required for the gradient kinds; each stop's offset defaults to 0.
    IReadOnlyList<ColorV1Stop> Stops() => GetArray(fill, Resources.Messages.jZ()).EnumerateArray().Select(stop =>
    {
      var (r, g, b, a) = ParseHex(GetString(stop, Resources.Messages.It()));
      return new ColorV1Stop(GetOptionalDouble(stop, Resources.Messages.Te()) ?? 0d, r, g, b, a);
    }).ToList();
  }

  /// <summary>
  /// Parses RRGGBB or RRGGBBAA hex, with optional leading '#', into channels from 0 to 1; six
  /// digits get full alpha. "#FF8000" becomes 0xFF8000FF, giving (1, 0.502, 0, 1).
  /// </summary>
  private static (double, double, double, double) ParseHex(string? text)
  {
    var hex = (text ?? string.Empty).TrimStart('#');

    // The length check comes first, so a seven-digit string is rejected even though it would parse
    // as hex; null becomes empty and fails here.
    if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
      throw new FontEditRequestException(Resources.Messages.ja() + text + Resources.Messages.jB());

    if (hex.Length == 6)
      value = value << 8 | 0xFFu;

    return (((value >> 24) & 0xFFu) / 255d, ((value >> 16) & 0xFFu) / 255d, ((value >> 8) & 0xFFu) / 255d, (value & 0xFFu) / 255d);
  }

  /// <summary>
  /// Collects axes, masters, named instances and axis mappings from the request and hands them to
  /// VariableFontBuilder.Build. Axes and masters are required arrays; instances and mappings are
  /// read only when present as arrays.
  /// </summary>
  private static FontEditResult BuildVariable(JsonElement args, Func<JsonElement, byte[]> loadFont)
  {
    var axes = new List<VariableFontAxis>();

    foreach (var entry in GetArray(args, Resources.Messages.bj()).EnumerateArray())
    {
      // The display name falls back to the tag; the three numbers are required through
      // GetRequiredDouble.
      var tag = GetString(entry, Resources.Messages.Hx());
      axes.Add(new VariableFontAxis(
        tag,
        GetOptionalString(entry, "name") ?? tag,
        GetRequiredDouble(entry, Resources.Messages.jb()),
        GetRequiredDouble(entry, Resources.Messages.Hy()),
        GetRequiredDouble(entry, Resources.Messages.jC())));
    }

    var masters = new List<VariableFontMaster>();

    // Each master's font is loaded from its own path through loadFont and paired with its axis
    // location.
    foreach (var entry in GetArray(args, Resources.Messages.bK()).EnumerateArray())
      masters.Add(new VariableFontMaster(loadFont(entry), ReadAxisValues(entry, Resources.Messages.hC())));

    var instances = new List<VariableFontInstance>();

    if (args.TryGetProperty(Resources.Messages.jc(), out var inst) && inst.ValueKind == JsonValueKind.Array)
    {
      foreach (var entry in inst.EnumerateArray())
        instances.Add(new VariableFontInstance(GetString(entry, "name"), ReadAxisValues(entry, Resources.Messages.hC())));
    }

    var mappings = new List<VariableFontAxisMapping>();

    if (args.TryGetProperty(Resources.Messages.Bs(), out var maps) && maps.ValueKind == JsonValueKind.Array)
    {
      foreach (var entry in maps.EnumerateArray())
      {
        // Every point must be a two-element array, checked by ReadAxisMapPoint.
        var points = GetArray(entry, Resources.Messages.jD()).EnumerateArray().Select(ReadAxisMapPoint).ToList();
        mappings.Add(new VariableFontAxisMapping(GetString(entry, Resources.Messages.Hx()), points));
      }
    }

    VariableFontBuildResult result;

    try
    {
      // An ArgumentException from the builder becomes a request error with the same message; a
      // FontEditRequestException passes through unwrapped.
      result = VariableFontBuilder.Build(axes, masters, instances, mappings);
    }
    catch (ArgumentException e) when (e is not FontEditRequestException)
    {
      throw new FontEditRequestException(e.Message, e);
    }

    var summary = string.Create(CultureInfo.InvariantCulture,
      $"{Resources.Messages.jd()}{masters.Count}{Resources.Messages.jE()}{axes.Count}{Resources.Messages.je()}{instances.Count}{Resources.Messages.jF()}");
    // The builder's notes follow the counts, joined by a resource separator; with no notes, only
    // the counts remain.
    return new FontEditResult(result.Font, string.Concat(summary, string.Join(Resources.Messages.BH(), result.Notes)));
  }

  /// <summary>
  /// Reads one mapping point from a two-element array; GetDouble throws for a non-numeric element.
  /// </summary>
  private static VariableFontAxisMapPoint ReadAxisMapPoint(JsonElement point)
  {
    if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
      throw new FontEditRequestException(Resources.Messages.TF());

    return new VariableFontAxisMapPoint(point[0].GetDouble(), point[1].GetDouble());
  }

  /// <summary>
  /// Reads an object of axis name to number; the key is required, names are compared ordinally, and
  /// a non-number value is a request error naming that axis.
  /// </summary>
  private static Dictionary<string, double> ReadAxisValues(JsonElement element, string key)
  {
    if (!element.TryGetProperty(key, out var node) || node.ValueKind != JsonValueKind.Object)
      throw new FontEditRequestException(Resources.Messages.jf() + key + Resources.Messages.jG());

    var values = new Dictionary<string, double>(StringComparer.Ordinal);

    foreach (var axis in node.EnumerateObject())
    {
      if (axis.Value.ValueKind != JsonValueKind.Number)
        throw new FontEditRequestException(Resources.Messages.jg() + axis.Name + Resources.Messages.jH());

      values[axis.Name] = axis.Value.GetDouble();
    }

    return values;
  }

  /// <summary>
  /// Any JSON number passes; a missing or non-numeric value raises a request error naming the key.
  /// </summary>
  private static double GetRequiredDouble(JsonElement element, string key)
  {
    var value = GetOptionalDouble(element, key);

    if (!value.HasValue)
      throw new FontEditRequestException(Resources.Messages.jf() + key + Resources.Messages.jh());

    return value.Value;
  }

  /// <summary>
  /// Edits OS/2 in two stages: metric fields and PANOSE are applied over the current values, then,
  /// only when an identity key is present, the result is reparsed and the identity fields are
  /// written. The summary reports the version read before editing.
  /// </summary>
  private static FontEditResult EditOs2(JsonElement args, TrueTypeFont font)
  {
    var current = FontOs2Editor.Read(font) ?? throw new FontEditRequestException("The font has no OS/2 table.");

    var panose = current.Panose;

    if (args.TryGetProperty("panose", out var p) && p.ValueKind == JsonValueKind.Array)
    {
      // Each entry is clamped before the length check, so 300 becomes 255 and -1 becomes 0.
      var panoseBytes = p.EnumerateArray().Select(e => (byte)Math.Clamp(e.GetInt32(), 0, 255)).ToArray();

      if (panoseBytes.Length != PanoseLength)
        throw new FontEditRequestException($"{Resources.Messages.jJ()}{PanoseLength}{Resources.Messages.jj()}");

      panose = panoseBytes;
    }

    // A value that is missing or not int-valued leaves the current field unchanged.
    var metrics = current with
    {
      WeightClass = GetOptionalInt(args, "weightClass") ?? current.WeightClass,
      WidthClass = GetOptionalInt(args, "widthClass") ?? current.WidthClass,
      FsType = GetOptionalInt(args, "fsType") ?? current.FsType,
      TypoAscender = GetOptionalInt(args, "typoAscender") ?? current.TypoAscender,
      TypoDescender = GetOptionalInt(args, "typoDescender") ?? current.TypoDescender,
      TypoLineGap = GetOptionalInt(args, "typoLineGap") ?? current.TypoLineGap,
      WinAscent = GetOptionalInt(args, "winAscent") ?? current.WinAscent,
      WinDescent = GetOptionalInt(args, "winDescent") ?? current.WinDescent,
      XHeight = GetOptionalInt(args, "xHeight") ?? current.XHeight,
      CapHeight = GetOptionalInt(args, "capHeight") ?? current.CapHeight,
      Panose = panose,
    };

    var bytes = FontOs2Editor.SetMetrics(font, metrics);

    // The identity fields are rewritten only when at least one of them is present; an omitted key leaves its value unchanged.
    if (new[] { "vendorId", "fsSelection", "unicodeRanges", "codePageRanges", "xAvgCharWidth" }.Any(key => args.TryGetProperty(key, out _)))
    {
      // Reparsing the new bytes lets the identity step start from the metrics just written rather
      // than from the original font.
      var edited = TrueTypeFont.Parse(bytes);
      var identity = FontOs2Editor.ReadIdentity(edited) ?? throw new FontEditRequestException("The font has no OS/2 table.");

      var xAvgCharWidth = identity.XAvgCharWidth;

      // A present xAvgCharWidth must be an int or "compute" in any case; compute measures the
      // already edited font.
      if (args.TryGetProperty("xAvgCharWidth", out var xa))
      {
        if (xa.ValueKind is JsonValueKind.String && string.Equals(xa.GetString(), "compute", StringComparison.OrdinalIgnoreCase))
          xAvgCharWidth = FontOs2Editor.ComputeXAvgCharWidth(edited);
        else if (xa.ValueKind is JsonValueKind.Number && xa.TryGetInt32(out var w))
          xAvgCharWidth = w;
        else
          throw new FontEditRequestException("\"xAvgCharWidth\" must be the base-10 average glyph width * 100, or \"compute\".");
      }

      var identityRecipe = identity with
      {
        VendorId = GetOptionalString(args, "vendorId") ?? identity.VendorId,
        FsSelection = GetOptionalInt(args, "fsSelection") ?? identity.FsSelection,
        UnicodeRanges = UInt32Array("unicodeRanges", 4) ?? identity.UnicodeRanges,
        CodePageRanges = UInt32Array("codePageRanges", 2) ?? identity.CodePageRanges,
        XAvgCharWidth = xAvgCharWidth,
      };

      bytes = FontOs2Editor.SetIdentity(edited, identityRecipe);
    }

    // The version comes from the values read before either stage ran.
    return new FontEditResult(bytes, $"{Resources.Messages.js()}{current.Version}{Resources.Messages.ay()}");

    // The range masks share the same key-presence / count-check.
    uint[]? UInt32Array(string key, int count)
    {
      // An absent key keeps the identity value; a present non-array counts as zero elements and
      // fails the count check, so "unicodeRanges": 5 is rejected.
      if (!args.TryGetProperty(key, out var node))
        return null;

      var values = node.ValueKind is JsonValueKind.Array ? node.EnumerateArray().Select(e => e.GetUInt32()).ToArray() : [];

      if (values.Length != count)
        throw new FontEditRequestException($"{Resources.Messages.ja()}{key}{Resources.Messages.Tf()}{count}{Resources.Messages.TG()}");

      return values;
    }
  }

  private static FontEditResult AppendGlyph(JsonElement args, byte[] font)
  {
    // "glyphs" is the number of new glyph slots (one when absent); a name or codepoint applies to a single appended glyph.
    var count = GetOptionalInt(args, "glyphs") ?? 1;
    // The same advance is passed to both append paths; it becomes 0 when absent or not an int.
    var advance = GetOptionalInt(args, "advance") ?? 0;
    var name = GetOptionalString(args, "name");
    int? codepoint = null;

    // codepoint may be a JSON number or a string made of a resource prefix matched
    // case-insensitively and then hex digits, so the prefix followed by 41 gives 65.
    if (args.TryGetProperty("codepoint", out var cp))
    {
      if (cp.ValueKind == JsonValueKind.Number)
      {
        codepoint = cp.GetInt32();
      }
      else
      {
        var text = cp.GetString();

        // A string of two characters or fewer is rejected before parsing, so a bare prefix fails.
        if (text is null || text.Length <= 2 || !text.StartsWith(Resources.Messages.jt(), StringComparison.OrdinalIgnoreCase)
          || !int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed))
          throw new FontEditRequestException(Resources.Messages.jU());

        codepoint = parsed;
      }
    }

    // The glyph count is read before editing so the summary can report the count the new slots
    // follow.
    var countBefore = TrueTypeFont.Parse(font).GlyphCount;

    byte[] bytes;

    if (name is not null || codepoint.HasValue)
    {
      // A name or codepoint goes with a single glyph only; combining either with any other glyph
      // count is a request error.
      if (count != 1)
        throw new FontEditRequestException(Resources.Messages.ju());

      bytes = GlyphSlotEditor.AppendGlyph(font, advance, name, codepoint);
    }
    else
    {
      bytes = GlyphSlotEditor.AppendGlyphs(font, count, advance);
    }

    var what = $"{count}{Resources.Messages.jV()}{countBefore}{Resources.Messages.jv()}";
    var named = name is null ? string.Empty : Resources.Messages.jW() + name;
    var place = codepoint is { } value
      ? string.Create(CultureInfo.InvariantCulture, $"{Resources.Messages.jw()}{value.ToString(Resources.Messages.jX(), CultureInfo.InvariantCulture)}")
      : string.Empty;
    return new FontEditResult(bytes, what + named + place + Resources.Messages.bg());
  }

  private static string GetString(JsonElement element, string key)
  {
    // A missing key, a non-string value and JSON null all raise the same request error naming the
    // key.
    if (element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { } text)
      return text;

    throw new FontEditRequestException(Resources.Messages.jf() + key + Resources.Messages.jx());
  }

  private static string? GetOptionalString(JsonElement element, string key)
  {
    // Missing and non-string values both give null, so a number where text is expected is treated
    // as absent.
    if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
      return null;

    return value.GetString();
  }

  private static int GetInt(JsonElement element, string key)
  {
    // Rejects non-integers and values outside Int32, such as 1.5 or 3000000000, with a request
    // error naming the key.
    if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
      throw new FontEditRequestException(Resources.Messages.jf() + key + Resources.Messages.jY());

    return number;
  }

  private static int? GetOptionalInt(JsonElement element, string key)
  {
    // Unlike GetInt, a bad value becomes null, so 1.5 falls back to the caller's default.
    if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
      return null;

    return number;
  }

  private static double? GetOptionalDouble(JsonElement element, string key)
  {
    // Any JSON number is accepted, integer or not.
    if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number)
      return null;

    return value.GetDouble();
  }

  private static JsonElement GetArray(JsonElement element, string key)
  {
    // Only an array passes; an object or null under the key raises a request error naming the key.
    if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
      throw new FontEditRequestException(Resources.Messages.jf() + key + Resources.Messages.jy());

    return value;
  }
}
