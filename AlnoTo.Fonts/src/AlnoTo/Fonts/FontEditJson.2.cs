/*
 * Turns one JSON request object into an edited font. `Apply` checks that the request is an object,
 * reads `op` in lower case and switches to a case that reads its parameters through the
 * `Str`/`OptStr`/`Int`/`OptInt`/`OptDouble`/`Arr` helpers. That case loads font bytes through the
 * caller's `lies` callback and calls the matching editor, returning the new bytes with a German
 * summary line. The larger steps are handed to private methods: `Farbe` with `Malebene`,
 * `Fuellung` and `Farbwert` for colour tables, `Variabel` with `Lage` for building a variable
 * font, `Os2` and `Glyphenplatz`. A missing, mistyped or unknown field becomes a
 * `FontEditRequestException`, and so does an `ArgumentException` thrown by the colour writer or
 * the variable builder.
 */
namespace AlnoTo.Fonts
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Die JSON-Fassung der Schriften-Werkbank. Eine Anfrage ist aufgebaut wie
    /// <c>{ "op": "...", "input": "..." , ... }</c>. Dieser Abschnitt prueft die Parameter und ruft das jeweilige
    /// Teilprogramm auf; Fehler der Anfrage meldet er als <see cref="FontEditRequestException"/>.
    /// </summary>
    public static class FontEditJson
    {
        /// <summary>Die bekannten Werkbank-Schritte.</summary>
        public static readonly IReadOnlyList<string> Operations =
        [
            "metrics", "vmetrics", "kerning", "cmap", "names", "composite", "info", "os2", "remove_overlaps", "add_glyph",
            "extract_subset", "merge", "instantiate", "build_variable", "color",
        ];

        /// <summary>
        /// Fuehrt eine Anfrage aus. <paramref name="lies"/> liefert die Bytes zu einem <c>input</c>-Wert.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="lies"/> ist null.</exception>
        /// <exception cref="FontEditRequestException">Die Anfrage ist falsch gebaut oder laesst sich nicht ausfuehren.</exception>
        public static FontEditResult Apply(JsonElement args, Func<string, byte[]> lies)
        {
            // The callback is checked before the request is looked at, so a null `lies` fails even
            // when the request itself is malformed.
            ArgumentNullException.ThrowIfNull(lies);
            if (args.ValueKind != JsonValueKind.Object) throw new FontEditRequestException("Die Anfrage ist kein JSON-Objekt.");

            // `Str` throws when `op` is missing or not a string, and lower-casing lets "Metrics"
            // or "METRICS" reach the same case as "metrics".
            var op = Str(args, "op").ToLowerInvariant();
            // Being a local function, `Input` reads the `input` field and calls `lies` only in the
            // cases that invoke it; `merge` and `build_variable` never do and read an `input` per
            // source entry instead.
            byte[] Input() => lies(Str(args, "input"));

            switch (op)
            {
                // Glyph metrics: every entry needs `gid` and `advanceWidth`, and `leftSideBearing`
                // defaults to 0.
                case "metrics":
                {
                    var font = TrueTypeFont.Parse(Input());
                    var metrics = new Dictionary<int, FontMetricsEditor.GlyphMetric>();
                    // Entries are keyed by `gid`, so when a gid appears twice the later entry wins
                    // and the count in the summary is the number of distinct gids.
                    foreach (var entry in Arr(args, "metrics").EnumerateArray())
                        metrics[Int(entry, "gid")] = new FontMetricsEditor.GlyphMetric(Int(entry, "advanceWidth"), OptInt(entry, "leftSideBearing") ?? 0);
                    return new(FontMetricsEditor.SetMetrics(font, metrics), $"{metrics.Count} Metrik(en) gesetzt.");
                }
                // Same shape as `metrics`, with `advanceHeight` and an optional `topSideBearing`
                // (default 0) for the vertical table.
                case "vmetrics":
                {
                    var font = TrueTypeFont.Parse(Input());
                    var metrics = new Dictionary<int, FontMetricsEditor.VerticalMetric>();
                    foreach (var entry in Arr(args, "metrics").EnumerateArray())
                        metrics[Int(entry, "gid")] = new FontMetricsEditor.VerticalMetric(Int(entry, "advanceHeight"), OptInt(entry, "topSideBearing") ?? 0);
                    return new(FontMetricsEditor.SetVerticalMetrics(font, metrics), $"{metrics.Count} senkrechte Metrik(en) gesetzt.");
                }
                case "kerning":
                {
                    var font = TrueTypeFont.Parse(Input());
                    // Existing pairs are kept unless `keepExisting` is present and literally JSON
                    // `false`; `0`, `null` or the string "false" still keep them.
                    var keepExisting = !args.TryGetProperty("keepExisting", out var keep) || keep.ValueKind != JsonValueKind.False;
                    // Starting from a copy of the font's pairs means a request pair with the same
                    // (left, right) overwrites the old adjustment, and all other old pairs pass
                    // through.
                    var pairs = keepExisting
                        ? new Dictionary<(int, int), int>(font.KerningPairs)
                        : new Dictionary<(int, int), int>();
                    // `set` counts request entries, duplicates included, so it can exceed the
                    // number of distinct pairs actually written.
                    var set = 0;
                    foreach (var entry in Arr(args, "pairs").EnumerateArray())
                    {
                        pairs[(Int(entry, "left"), Int(entry, "right"))] = Int(entry, "adjustment");
                        set++;
                    }
                    var data = FontMetricsEditor.SetKerningPairs(font, pairs);
                    // The total counts only non-zero adjustments. A pair set to 0 is still in the
                    // dictionary handed to the editor, but it is not counted here.
                    return new(data, keepExisting
                        ? $"{set} Kerning-Paar(e) gesetzt, {pairs.Count(kv => kv.Value != 0)} insgesamt in der Tabelle."
                        : $"{set} Kerning-Paar(e) gesetzt (die vorhandenen wurden verworfen).");
                }
                case "remove_overlaps":
                {
                    var source = Input();
                    string instanceNote = string.Empty;
                    // With an `instance` object the variable font is first reduced to that fixed
                    // instance, so the overlap removal below works on static outlines.
                    if (args.TryGetProperty("instance", out var instance) && instance.ValueKind == JsonValueKind.Object)
                    {
                        var location = new Dictionary<string, double>(StringComparer.Ordinal);
                        foreach (var axis in instance.EnumerateObject()) location[axis.Name] = axis.Value.GetDouble();
                        // From here on `source` holds the instantiated bytes rather than the
                        // caller's bytes.
                        source = VariableFont.Instantiate(source, location);
                        // Values are printed with the invariant culture, so the note reads for
                        // example "wght=700" or "wdth=87.5" regardless of the machine's locale.
                        instanceNote = "Fester Schnitt (" + string.Join(", ", location.Select(k => k.Key + "=" + k.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ") erzeugt. ";
                    }
                    else if (VariableFont.IsVariable(source))
                    {
                        // A variable font without `instance` is refused before any outline is
                        // touched.
                        throw new FontEditRequestException("Die Schrift ist variabel: Ueberlappungen haengen vom Schnitt ab, und die gvar-/CFF2-Abweichungen an den Punktnummern. Einen festen Schnitt mit 'instance' angeben (z. B. {\"wght\": 700}).");
                    }
                    // When `glyphIds` is absent or not an array, `glyphs` stays null and that null
                    // is what `RemoveOverlaps` receives.
                    IReadOnlyCollection<int>? glyphs = null;
                    if (args.TryGetProperty("glyphIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
                        glyphs = ids.EnumerateArray().Select(x => x.GetInt32()).ToList();
                    var r = GlyphOverlapRemover.RemoveOverlaps(source, glyphs);
                    // The summary starts with the instantiation note, which is empty when no
                    // `instance` was given.
                    var detail = new StringBuilder(instanceNote);
                    detail.Append(System.Globalization.CultureInfo.InvariantCulture, $"{r.ChangedGlyphs.Count} Glyphe(n) neu geschrieben, {r.Intersections} Schnittstelle(n)");
                    // Decomposed composite glyph ids are listed only when there are any.
                    if (r.DecomposedComposites.Count > 0)
                        detail.Append(System.Globalization.CultureInfo.InvariantCulture, $", {r.DecomposedComposites.Count} zusammengesetzte zerlegt ({string.Join(", ", r.DecomposedComposites)})");
                    detail.Append('.');
                    // Each skipped glyph adds its own sentence with the reason reported by the
                    // remover.
                    foreach (var skipped in r.Skipped)
                        detail.Append(System.Globalization.CultureInfo.InvariantCulture, $" Glyphe {skipped.GlyphId} unveraendert: {skipped.Reason}");
                    // The hinting remark is added only when at least one glyph was rewritten.
                    if (r.ChangedGlyphs.Count > 0) detail.Append(" Geaenderte Glyphen verlieren ihre Hinting-Anweisungen.");
                    return new(r.Font, detail.ToString());
                }
                case "composite":
                {
                    // `gid` is the glyph that becomes the composite. Each part defaults to no
                    // offset and the identity matrix (scaleX 1, scale01 0, scale10 0, scaleY 1).
                    var gid = Int(args, "gid");
                    var parts = new List<GlyphComponent>();
                    foreach (var entry in Arr(args, "parts").EnumerateArray())
                        parts.Add(new GlyphComponent(Int(entry, "gid"), OptInt(entry, "dx") ?? 0, OptInt(entry, "dy") ?? 0,
                            OptDouble(entry, "scaleX") ?? 1, OptDouble(entry, "scale01") ?? 0, OptDouble(entry, "scale10") ?? 0, OptDouble(entry, "scaleY") ?? 1));
                    // `metricsFrom` is optional; when it is given, the summary names it as the
                    // part whose metrics are used.
                    var metricsFrom = OptInt(args, "metricsFrom");
                    var data = GlyphOutlineEditor.SetComposite(Input(), gid, parts, metricsFrom);
                    return new(data, $"Glyphe {gid} aus {parts.Count} Teil(en) zusammengesetzt" + (metricsFrom is { } i ? $", Metriken von Teil {i}." : "."));
                }
                case "info":
                {
                    var font = TrueTypeFont.Parse(Input());
                    var records = new Dictionary<int, string>();
                    foreach (var entry in Arr(args, "records").EnumerateArray()) records[Int(entry, "nameId")] = Str(entry, "text");
                    // The language defaults to 0x0409, and the summary prints it in hex without
                    // padding, e.g. "0x409".
                    var language = OptInt(args, "language") ?? 0x0409;
                    var data = FontNameEditor.SetNames(font, records, language);
                    return new(data, $"{records.Count} name-Eintrag/-Eintraege gesetzt (Sprache 0x{language:X}).");
                }
                case "os2":
                {
                    var font = TrueTypeFont.Parse(Input());
                    // The OS/2 work, including the optional second pass for the identity fields,
                    // happens in `Os2`.
                    return Os2(args, font);
                }
                case "cmap":
                {
                    var font = TrueTypeFont.Parse(Input());
                    var mapping = new Dictionary<int, int>();
                    // Code points are keyed in a dictionary, so a repeated code point keeps the
                    // last gid given for it.
                    foreach (var entry in Arr(args, "mapping").EnumerateArray()) mapping[Int(entry, "codepoint")] = Int(entry, "gid");
                    // A missing or non-string `cmapFormat` yields null and picks format 4; the
                    // value is lower-cased, so "Format12" is accepted.
                    var format = OptStr(args, "cmapFormat")?.ToLowerInvariant() switch
                    {
                        null or "format4" => CmapEditFormat.Format4,
                        "format6" => CmapEditFormat.Format6,
                        "format12" => CmapEditFormat.Format12,
                        var other => throw new FontEditRequestException($"Unbekanntes cmap-Format '{other}' (format4, format6, format12)."),
                    };
                    var data = FontCmapEditor.SetCmap(font, mapping, format);
                    return new(data, $"{mapping.Count} cmap-Eintraege gesetzt ({format}).");
                }
                case "add_glyph":
                    // Raw bytes are passed because `Glyphenplatz` parses the font itself to read
                    // the glyph count before appending.
                    return Glyphenplatz(args, Input());
                case "names":
                {
                    var font = TrueTypeFont.Parse(Input());
                    var names = new Dictionary<int, string>();
                    // Post glyph names are keyed by gid, and a later entry for the same gid
                    // replaces an earlier one.
                    foreach (var entry in Arr(args, "names").EnumerateArray()) names[Int(entry, "gid")] = Str(entry, "name");
                    var data = FontPostNames.SetNames(font, names);
                    return new(data, $"{names.Count} Glyphennamen gesetzt.");
                }
                case "extract_subset":
                {
                    var font = TrueTypeFont.Parse(Input());
                    // `glyphIds` is required, and the count in the summary is the number of ids
                    // requested, duplicates included.
                    var wanted = Arr(args, "glyphIds").EnumerateArray().Select(x => x.GetInt32()).ToList();
                    IReadOnlyDictionary<int, string>? names = null;
                    // Optional names for the extracted glyphs are collected only when `names` is
                    // an array; otherwise null is passed.
                    if (args.TryGetProperty("names", out var pairs) && pairs.ValueKind == JsonValueKind.Array)
                    {
                        var dict = new Dictionary<int, string>();
                        foreach (var entry in pairs.EnumerateArray()) dict[Int(entry, "gid")] = Str(entry, "name");
                        names = dict;
                    }
                    var data = FontGlyphSetEditor.ExtractSubset(font, wanted, names, null);
                    return new(data, $"{wanted.Count} Glyphen (mit transitivem Abschluss) herausgeloest.");
                }
                case "merge":
                {
                    // Each source brings its own `input`, loaded through `lies`, plus the glyph
                    // ids to take from it, and the sources keep their request order.
                    var sources = new List<FontGlyphSetEditor.MergeSource>();
                    foreach (var entry in Arr(args, "sources").EnumerateArray())
                        sources.Add(new FontGlyphSetEditor.MergeSource(
                            TrueTypeFont.Parse(lies(Str(entry, "input"))),
                            Arr(entry, "glyphIds").EnumerateArray().Select(x => x.GetInt32()).ToList()));
                    var data = FontGlyphSetEditor.Merge(sources);
                    return new(data, $"{sources.Count} Quelle(n) zusammengefuehrt.");
                }
                case "instantiate":
                {
                    var variable = Input();
                    // A static font is rejected before `Lage` checks the location.
                    if (!VariableFont.IsVariable(variable)) throw new FontEditRequestException("Die Schrift ist nicht variabel — es gibt keinen Schnitt herauszuloesen.");
                    // `Lage` requires `instance` to be an object whose values are all numbers.
                    var instance = Lage(args, "instance");
                    var data = VariableFont.Instantiate(variable, instance);
                    return new(data, "Fester Schnitt (" + string.Join(", ", instance.Select(k => $"{k.Key}={k.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}")) + ") erzeugt.");
                }
                case "build_variable":
                    // The lambda lets `Variabel` load each master from the `input` field of that
                    // master's own JSON element.
                    return Variabel(args, el => lies(Str(el, "input")));
                case "color":
                    // The font bytes and `lies` both go on, because SVG documents and bitmap
                    // glyphs can name further inputs.
                    return Farbe(args, Input(), lies);
                default:
                    // The error lists every entry of `Operations`, so that list is the accepted
                    // set shown to the caller.
                    throw new FontEditRequestException($"Unbekannter 'op'-Wert '{op}' ({string.Join(", ", Operations)}).");
            }
        }

        /// <summary>
        /// Farbe: liest den vorhandenen Farbentwurf der Schrift, wendet <c>clear</c>, <c>palettes</c>, <c>layers</c>,
        /// <c>paintLayers</c>, <c>svg</c> und <c>bitmaps</c> darauf an und schreibt ihn zurueck.
        /// </summary>
        private static FontEditResult Farbe(JsonElement args, byte[] quelle, Func<string, byte[]> lies)
        {
            // The design is read from the font and then changed in a fixed order: clear, palettes,
            // layers, paintLayers, svg, bitmaps. For example, clear ["layers"] together with
            // `layers` leaves only the newly given layers.
            var font = TrueTypeFont.Parse(quelle);
            var design = ColorFontEditor.Read(font);
            if (args.TryGetProperty("clear", out var clear) && clear.ValueKind == JsonValueKind.Array)
            {
                // A non-string entry in `clear` becomes a null part, which falls to the discard
                // branch and throws.
                foreach (var part in clear.EnumerateArray().Select(c => c.GetString()))
                    design = part switch
                    {
                        "all" => ColorFontDesign.Empty,
                        "palettes" => design with { Palettes = Array.Empty<IReadOnlyList<(double, double, double, double)>>() },
                        "layers" => design with { Layers = new Dictionary<int, IReadOnlyList<ColorGlyphLayer>>() },
                        "paintLayers" => design with { PaintLayers = new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>() },
                        "svg" => design with { SvgDocuments = Array.Empty<ColorSvgDocumentSpec>() },
                        "bitmaps" => design with { BitmapKind = ColorBitmapKind.None, BitmapStrikes = Array.Empty<ColorBitmapStrike>() },
                        _ => throw new FontEditRequestException($"Unbekannter 'clear'-Teil '{part}' (all, palettes, layers, paintLayers, svg, bitmaps)."),
                    };
            }
            // Palettes are replaced as a whole, not merged: each inner array is one palette of
            // colour strings parsed by `Farbwert`.
            if (args.TryGetProperty("palettes", out var palettes) && palettes.ValueKind == JsonValueKind.Array)
                design = design with { Palettes = palettes.EnumerateArray()
                    .Select(p => (IReadOnlyList<(double R, double G, double B, double A)>)p.EnumerateArray()
                        .Select(c => Farbwert(c.GetString())).ToList()).ToList() };
            if (args.TryGetProperty("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
            {
                // COLR v0 layers are merged per glyph: a gid named in the request gets its new
                // list, and other glyphs keep theirs. An empty list stays as an entry but is not
                // counted in the summary.
                var klein = new Dictionary<int, IReadOnlyList<ColorGlyphLayer>>(design.Layers);
                foreach (var glyph in layers.EnumerateArray())
                    klein[Int(glyph, "gid")] = Arr(glyph, "layers").EnumerateArray().Select(l => new ColorGlyphLayer(Int(l, "gid"), Int(l, "palette"))).ToList();
                design = design with { Layers = klein };
            }
            if (args.TryGetProperty("paintLayers", out var paint) && paint.ValueKind == JsonValueKind.Array)
            {
                // COLR v1 paint layers merge per glyph the same way, with each layer built by
                // `Malebene`.
                var gross = new Dictionary<int, IReadOnlyList<ColorV1LayerSpec>>(design.PaintLayers);
                foreach (var glyph in paint.EnumerateArray())
                    gross[Int(glyph, "gid")] = Arr(glyph, "layers").EnumerateArray().Select(Malebene).ToList();
                design = design with { PaintLayers = gross };
            }
            if (args.TryGetProperty("svg", out var svg) && svg.ValueKind == JsonValueKind.Array)
            {
                // Die neuen Dokumente ersetzen die alten, deren Glyphenbereich sie beruehren
                var docs = design.SvgDocuments.ToList();
                // `end` defaults to `start`, so a single glyph needs only `start`.
                foreach (var entry in svg.EnumerateArray())
                {
                    var start = Int(entry, "start"); var ende = OptInt(entry, "end") ?? start;
                    // Inline `document` text wins over `documentInput`; when neither is a string,
                    // `Str` throws for the missing `documentInput`.
                    var document = OptStr(entry, "document") is { } text ? Encoding.UTF8.GetBytes(text) : lies(Str(entry, "documentInput"));
                    // Overlap test for inclusive ranges: a new 10..20 removes an old 15..30 and an
                    // old 5..10, but not an old 21..30.
                    docs.RemoveAll(x => x.StartGlyphId <= ende && start <= x.EndGlyphId);
                    // An empty document removes the touched range and adds nothing, so
                    // `"document": ""` deletes SVG coverage for those glyphs.
                    if (document.Length > 0) docs.Add(new ColorSvgDocumentSpec(start, ende, document, false));
                }
                design = design with { SvgDocuments = docs };
            }
            if (args.TryGetProperty("bitmaps", out var bitmaps) && bitmaps.ValueKind == JsonValueKind.Object)
            {
                // The bitmap kind defaults to "cbdt" and is compared case-sensitively.
                var kind = OptStr(bitmaps, "kind") ?? "cbdt";
                var novaKind = kind switch
                {
                    "cbdt" => ColorBitmapKind.Cbdt,
                    "sbix" => ColorBitmapKind.Sbix,
                    _ => throw new FontEditRequestException($"Unbekannte Bitmap-Art '{kind}' (cbdt, sbix)."),
                };
                // Existing strikes are copied into mutable per-ppem glyph dictionaries so the
                // request can add to or remove from them.
                var stufen = design.BitmapStrikes.ToDictionary(
                    s => s.Ppem, s => new Dictionary<int, ColorBitmapGlyphSpec>(s.Glyphs));
                foreach (var stufe in Arr(bitmaps, "strikes").EnumerateArray())
                {
                    var ppem = Int(stufe, "ppem");
                    // A ppem that is not yet present starts a new, empty strike.
                    if (!stufen.TryGetValue(ppem, out var glyphs)) stufen[ppem] = glyphs = new();
                    foreach (var entry in Arr(stufe, "glyphs").EnumerateArray())
                    {
                        var gid = Int(entry, "gid");
                        var input = OptStr(entry, "input");
                        // A glyph entry without `input` removes that glyph from the strike instead
                        // of adding it.
                        if (input is null) glyphs.Remove(gid);
                        else glyphs[gid] = new ColorBitmapGlyphSpec(lies(input),
                            (sbyte)Math.Clamp(OptInt(entry, "bearingX") ?? 0, sbyte.MinValue, sbyte.MaxValue),
                            (sbyte)Math.Clamp(OptInt(entry, "bearingY") ?? 0, sbyte.MinValue, sbyte.MaxValue),
                            (byte)Math.Clamp(OptInt(entry, "advance") ?? 0, 0, 255),
                            (short)Math.Clamp(OptInt(entry, "offsetX") ?? 0, short.MinValue, short.MaxValue),
                            (short)Math.Clamp(OptInt(entry, "offsetY") ?? 0, short.MinValue, short.MaxValue));
                    }
                }
                // Strikes left without glyphs are dropped, the rest are sorted by ppem, and the
                // requested kind applies to all of them, including strikes that were already
                // there.
                design = design with
                {
                    BitmapKind = novaKind,
                    BitmapStrikes = stufen.Where(kv => kv.Value.Count > 0)
                        .Select(kv => new ColorBitmapStrike(kv.Key, kv.Value)).OrderBy(s => s.Ppem).ToList(),
                };
            }
            byte[] data;
            // Validation failures from the writer arrive as `ArgumentException` and are turned
            // into request errors; the filter lets a `FontEditRequestException` through unchanged.
            try { data = ColorFontEditor.Write(font, design); }
            catch (ArgumentException e) when (e is not FontEditRequestException) { throw new FontEditRequestException(e.Message, e); }
            // Only glyphs with at least one layer are counted, and the bitmap kind is named only
            // when strikes remain.
            return new(data, $"Farbe geschrieben: {design.Palettes.Count} Palette(n), " +
                $"{design.Layers.Count(kv => kv.Value.Count > 0)} Glyphe(n) mit COLR-v0-Ebenen, " +
                $"{design.PaintLayers.Count(kv => kv.Value.Count > 0)} mit COLR-v1-Ebenen, " +
                $"{design.SvgDocuments.Count} SVG-Dokument(e), " +
                $"{design.BitmapStrikes.Count} Bitmap-Stufe(n)" +
                $"{(design.BitmapStrikes.Count > 0 ? $" ({design.BitmapKind})" : string.Empty)}.");
        }

        /// <summary>Eine farbige Ebene — <c>fill</c> ist die Fuellung, dazu optionale <c>transform</c> und <c>blend</c>.</summary>
        private static ColorV1LayerSpec Malebene(JsonElement l)
        {
            // `fill` must be an object; a missing or differently typed `fill` stops the whole
            // colour request.
            if (!l.TryGetProperty("fill", out var fill) || fill.ValueKind != JsonValueKind.Object)
                throw new FontEditRequestException("Eine COLR-v1-Ebene braucht 'fill'.");
            var fuellung = Fuellung(fill);
            ColorV1Affine? transform = null;
            if (l.TryGetProperty("transform", out var t) && t.ValueKind == JsonValueKind.Array)
            {
                // The six numbers are taken in the order xx, yx, xy, yy, dx, dy and must be
                // exactly six; a `transform` that is not an array is ignored.
                var sechs = t.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                if (sechs.Length != 6) throw new FontEditRequestException("'transform' braucht sechs Zahlen [xx, yx, xy, yy, dx, dy].");
                transform = new ColorV1Affine(sechs[0], sechs[1], sechs[2], sechs[3], sechs[4], sechs[5]);
            }
            // `Enum.TryParse` with ignoreCase accepts any casing of a mode name, and also a
            // numeric string. Without `blend` the mode is SrcOver.
            var blend = OptStr(l, "blend") is { } m
                ? Enum.TryParse<ColorV1CompositeMode>(m, true, out var parsed) ? (int)parsed
                    : throw new FontEditRequestException($"Unbekannter Mischmodus '{m}' ({string.Join(", ", Enum.GetNames<ColorV1CompositeMode>())}).")
                : (int)ColorV1CompositeMode.SrcOver;
            // The layer's own `gid` is required; it names the glyph whose outline is painted with
            // this fill.
            return new ColorV1LayerSpec(Int(l, "gid"), fuellung, transform, (ColorV1CompositeMode)blend);
        }

        /// <summary>
        /// Die Fuellung (<c>kind</c>): <c>solid</c> mit <c>color</c> (#RRGGBB oder #RRGGBBAA); <c>linear</c> mit
        /// <c>x0 y0 x1 y1 x2 y2</c> (x2/y2 fehlt = quer zur Achse); <c>radial</c> mit <c>x0 y0 r0 x1 y1 r1</c>;
        /// <c>sweep</c> mit <c>x0 y0 start end</c> (Winkel, <c>end</c> Vorgabe 360). Dazu immer <c>stops</c>
        /// (<c>offset</c> 0..1, <c>color</c>) und optional <c>extend</c> (<c>pad</c>/<c>repeat</c>/<c>reflect</c>).
        /// </summary>
        private static ColorV1Fill Fuellung(JsonElement f)
        {
            // `extend` is checked before `kind`, so an unknown `extend` value fails even on a
            // solid fill, which never uses it.
            var wert = OptStr(f, "extend") ?? "pad";
            var ausdehnung = wert switch { "pad" => ColorV1Extend.Pad, "repeat" => ColorV1Extend.Repeat, "reflect" => ColorV1Extend.Reflect,
                _ => throw new FontEditRequestException($"Unbekannte Ausdehnung '{wert}' (pad, repeat, reflect).") };
            // `Stuetzen` runs only for gradient kinds, so `stops` is required for linear, radial
            // and sweep fills but not for solid ones; a stop's `offset` defaults to 0.
            List<ColorV1Stop> Stuetzen() => Arr(f, "stops").EnumerateArray()
                .Select(s => { var (r, g, b, a) = Farbwert(Str(s, "color")); return new ColorV1Stop(OptDouble(s, "offset") ?? 0, r, g, b, a); }).ToList();
            // A missing coordinate reads as 0 unless the caller passes another default.
            double Zahl(string n, double vorgabe = 0) => OptDouble(f, n) ?? vorgabe;
            switch (OptStr(f, "kind") ?? "solid")
            {
                // A solid fill needs only `color`, as #RRGGBB or #RRGGBBAA.
                case "solid":
                    var (r, g, b, a) = Farbwert(Str(f, "color"));
                    return ColorV1Fill.Solid(r, g, b, a);
                case "linear":
                    var x0 = Zahl("x0"); var y0 = Zahl("y0"); var x1 = Zahl("x1"); var y1 = Zahl("y1");
                    // The default third point is p0 plus the p0→p1 vector turned a quarter turn:
                    // x0=0, y0=0, x1=100, y1=0 gives x2=0, y2=100.
                    return ColorV1Fill.Linear(x0, y0, x1, y1, Zahl("x2", x0 - (y1 - y0)), Zahl("y2", y0 + (x1 - x0)), Stuetzen(), ausdehnung);
                case "radial":
                    // Radial: two circles, each given by centre and radius, all defaulting to 0.
                    return ColorV1Fill.Radial(Zahl("x0"), Zahl("y0"), Zahl("r0"), Zahl("x1"), Zahl("y1"), Zahl("r1"), Stuetzen(), ausdehnung);
                case "sweep":
                    // Sweep angles default to start 0 and end 360.
                    return ColorV1Fill.Sweep(Zahl("x0"), Zahl("y0"), Zahl("start"), Zahl("end", 360), Stuetzen(), ausdehnung);
                // `kind` is never null here because it defaults to "solid", so this branch catches
                // only unknown names.
                case var other:
                    throw new FontEditRequestException($"Unbekannte Fuellung '{other}' (solid, linear, radial, sweep).");
            }
        }

        /// <summary>Eine Farbe als #RRGGBB (deckend) oder #RRGGBBAA — jeder Anteil 0..1.</summary>
        private static (double R, double G, double B, double A) Farbwert(string? text)
        {
            // Leading '#' characters are optional, and a null text becomes empty, which then fails
            // the length check.
            var hex = (text ?? string.Empty).TrimStart('#');
            // Only 6 or 8 hex digits pass, and `TryParse` rejects any non-hex character.
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var wert))
                throw new FontEditRequestException($"'{text}' ist keine Farbe — erwartet #RRGGBB oder #RRGGBBAA.");
            // Six digits get full alpha appended: "#FF8000" becomes 0xFF8000FF.
            if (hex.Length == 6) wert = (wert << 8) | 0xFF;
            // Each byte is divided by 255: 0xFF8000FF gives (1.0, 0.502, 0.0, 1.0).
            return (((wert >> 24) & 0xFF) / 255.0, ((wert >> 16) & 0xFF) / 255.0, ((wert >> 8) & 0xFF) / 255.0, (wert & 0xFF) / 255.0);
        }

        /// <summary>
        /// Eine variable Schrift bauen: <c>axes</c> (<c>[{ "tag": "wght", "name": "Gewicht", "min": 100,
        /// "default": 400, "max": 900 }]</c>), <c>masters</c> (<c>[{ "input": ..., "location": { "wght": 100 } }]</c>),
        /// optional <c>instances</c> (<c>[{ "name": ..., "location": {...} }]</c>) und <c>avar</c>
        /// (<c>[{ "tag": "wght", "points": [[-1, -1], [0, 0], [1, 1]] }]</c>, normalisiert -1..1).
        /// </summary>
        private static FontEditResult Variabel(JsonElement args, Func<JsonElement, byte[]> eingabe)
        {
            // Every axis needs `tag`, `min`, `default` and `max`; the display name falls back to
            // the tag.
            var achsen = new List<VariableFontAxis>();
            foreach (var a in Arr(args, "axes").EnumerateArray())
            {
                var tag = Str(a, "tag");
                achsen.Add(new VariableFontAxis(tag, OptStr(a, "name") ?? tag, Zahl(a, "min"), Zahl(a, "default"), Zahl(a, "max")));
            }
            var schnitte = new List<VariableFontMaster>();
            // Each master is loaded by `eingabe` from its own element and placed at a location
            // checked by `Lage`.
            foreach (var m in Arr(args, "masters").EnumerateArray())
                schnitte.Add(new VariableFontMaster(eingabe(m), Lage(m, "location")));
            var benannte = new List<VariableFontInstance>();
            // Named instances are optional; each one needs `name` and a numeric `location`.
            if (args.TryGetProperty("instances", out var instanzen) && instanzen.ValueKind == JsonValueKind.Array)
                foreach (var i in instanzen.EnumerateArray()) benannte.Add(new VariableFontInstance(Str(i, "name"), Lage(i, "location")));
            var avar = new List<VariableFontAxisMapping>();
            // `avar` is optional; each mapping names an axis tag and a required list of points.
            if (args.TryGetProperty("avar", out var ab) && ab.ValueKind == JsonValueKind.Array)
                foreach (var a in ab.EnumerateArray())
                {
                    var punkte = Arr(a, "points").EnumerateArray().Select(p =>
                    {
                        // Every point must be a two-element array [from, to].
                        if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2) throw new FontEditRequestException("Ein avar-Punkt ist ein Paar [von, nach] (normalisiert, -1..1).");
                        // Both values are read as doubles.
                        return new VariableFontAxisMapPoint(p[0].GetDouble(), p[1].GetDouble());
                    }).ToList();
                    avar.Add(new VariableFontAxisMapping(Str(a, "tag"), punkte));
                }
            VariableFontBuildResult r;
            // `ArgumentException` from the builder is turned into a request error, while a
            // `FontEditRequestException` propagates as it is.
            try { r = VariableFontBuilder.Build(achsen, schnitte, benannte, avar); }
            catch (ArgumentException e) when (e is not FontEditRequestException) { throw new FontEditRequestException(e.Message, e); }
            // The builder's notes are appended to the summary, separated by spaces.
            return new(r.Font, $"Variable Schrift aus {schnitte.Count} Schnitten mit {achsen.Count} Achse(n) " +
                $"und {benannte.Count} benannten Instanz(en) gebaut. " + string.Join(" ", r.Notes));
        }

        /// <summary>Eine Stelle als <c>{ "wght": 700 }</c> — Achse -> Zahl.</summary>
        private static Dictionary<string, double> Lage(JsonElement el, string name)
        {
            // A missing or non-object location field is a request error that names the field.
            if (!el.TryGetProperty(name, out var o) || o.ValueKind != JsonValueKind.Object)
                throw new FontEditRequestException($"Das Feld '{name}' (Achse -> Wert, z. B. {{\"wght\": 700}}) fehlt.");
            var lage = new Dictionary<string, double>(StringComparer.Ordinal);
            // Keys are compared ordinally, so "wght" and "WGHT" are different axes. A repeated key
            // keeps its last value, and a non-number value throws.
            foreach (var achse in o.EnumerateObject())
                lage[achse.Name] = achse.Value.ValueKind == JsonValueKind.Number
                    ? achse.Value.GetDouble()
                    : throw new FontEditRequestException($"Der Achswert '{achse.Name}' ist keine Zahl.");
            return lage;
        }

        /// <summary>Eine Achsenzahl der Schema-JSON <c>{ "min": 100, "default": 400, "max": 900 }</c>.</summary>
        private static double Zahl(JsonElement el, string name) =>
            OptDouble(el, name) ?? throw new FontEditRequestException($"Das Feld '{name}' (Zahl) fehlt.");

        /// <summary>
        /// Die OS/2-Felder: ohne <c>panose</c> im Aufruf bleibt die Panose-Kennung der Schrift erhalten.
        /// </summary>
        private static FontEditResult Os2(JsonElement args, TrueTypeFont font)
        {
            // A font with no readable OS/2 table is refused before anything is changed.
            var current = FontOs2Editor.Read(font)
                ?? throw new FontEditRequestException("Diese Schrift traegt keine lesbare OS/2-Tabelle.");
            // Panose is kept from the font unless the request supplies a `panose` array.
            IReadOnlyList<byte> panose = current.Panose;
            if (args.TryGetProperty("panose", out var pan) && pan.ValueKind == JsonValueKind.Array)
            {
                // Each digit is clamped to 0..255 (300 becomes 255), and the array must hold
                // exactly ten of them.
                var ziffern = pan.EnumerateArray().Select(x => (byte)Math.Clamp(x.GetInt32(), 0, 255)).ToArray();
                if (ziffern.Length != 10)
                    throw new FontEditRequestException($"Panose braucht genau {10} Kennziffern.");
                panose = ziffern;
            }

            // Each metric field falls back to the current value. A field that is missing,
            // non-numeric or outside the int range leaves that value unchanged, because `OptInt`
            // returns null.
            var metrics = current with
            {
                WeightClass = OptInt(args, "weightClass") ?? current.WeightClass,
                WidthClass = OptInt(args, "widthClass") ?? current.WidthClass,
                FsType = OptInt(args, "fsType") ?? current.FsType,
                TypoAscender = OptInt(args, "typoAscender") ?? current.TypoAscender,
                TypoDescender = OptInt(args, "typoDescender") ?? current.TypoDescender,
                TypoLineGap = OptInt(args, "typoLineGap") ?? current.TypoLineGap,
                WinAscent = OptInt(args, "winAscent") ?? current.WinAscent,
                WinDescent = OptInt(args, "winDescent") ?? current.WinDescent,
                XHeight = OptInt(args, "xHeight") ?? current.XHeight,
                CapHeight = OptInt(args, "capHeight") ?? current.CapHeight,
                Panose = panose,
            };
            // The metrics are written first, and the identity pass below reads and writes on top
            // of this output.
            var data = FontOs2Editor.SetMetrics(font, metrics);

            // Die Kennung liegt in derselben Tabelle — sie wird nur angefasst, wenn der Aufruf eines ihrer Felder nennt
            var identityWanted = new[] { "vendorId", "fsSelection", "unicodeRanges", "codePageRanges", "xAvgCharWidth" }
                .Any(k => args.TryGetProperty(k, out _));
            // The mere presence of a key triggers the identity pass, even with a JSON null value.
            if (identityWanted)
            {
                // Parsing the updated bytes makes the identity read see the font after the metrics
                // change.
                var now = FontOs2Editor.ReadIdentity(TrueTypeFont.Parse(data))
                    ?? throw new FontEditRequestException("Diese Schrift traegt keine lesbare OS/2-Tabelle.");
                // Returns null when the field is absent, which keeps the current words. A present
                // non-array becomes an empty array and fails the length check; unicodeRanges needs
                // 4 words and codePageRanges 2.
                uint[]? Bereich(string name, int anzahl)
                {
                    if (!args.TryGetProperty(name, out var el)) return null;
                    var woerter = el.ValueKind == JsonValueKind.Array
                        ? el.EnumerateArray().Select(x => x.GetUInt32()).ToArray()
                        : [];
                    if (woerter.Length != anzahl) throw new FontEditRequestException($"'{name}' sind genau {anzahl} 32-Bit-Woerter.");
                    return woerter;
                }

                // Without `xAvgCharWidth` the current value is kept.
                var xAvg = now.XAvgCharWidth;
                if (args.TryGetProperty("xAvgCharWidth", out var xa))
                {
                    // "auto" laesst den Wert aus der Schrift berechnen
                    xAvg = xa.ValueKind == JsonValueKind.String && xa.GetString()!.Equals("auto", StringComparison.OrdinalIgnoreCase)
                        ? FontOs2Editor.ComputeXAvgCharWidth(TrueTypeFont.Parse(data))
                        : xa.ValueKind == JsonValueKind.Number && xa.TryGetInt32(out var zahl)
                            ? zahl
                            : throw new FontEditRequestException("'xAvgCharWidth' ist eine Zahl oder \"auto\".");
                }
                // Identity fields fall back to what was just read; `vendorId` must be a string and
                // `fsSelection` an integer to take effect.
                var identity = now with
                {
                    VendorId = OptStr(args, "vendorId") ?? now.VendorId,
                    FsSelection = OptInt(args, "fsSelection") ?? now.FsSelection,
                    UnicodeRanges = Bereich("unicodeRanges", 4) ?? now.UnicodeRanges,
                    CodePageRanges = Bereich("codePageRanges", 2) ?? now.CodePageRanges,
                    XAvgCharWidth = xAvg,
                };
                // `SetIdentity` works on a fresh parse of the metrics output, so both passes end
                // up in the returned bytes.
                data = FontOs2Editor.SetIdentity(TrueTypeFont.Parse(data), identity);
            }
            // The version reported is the one read before any change.
            return new(data, $"OS/2 gesetzt (Fassung {current.Version}).");
        }

        /// <summary>
        /// Leere Glyphenplaetze anhaengen. <c>count</c> (Vorgabe 1) Plaetze; <c>name</c> oder <c>codepoint</c>
        /// gelten nur fuer genau einen Platz.
        /// </summary>
        private static FontEditResult Glyphenplatz(JsonElement args, byte[] bytes)
        {
            // One slot with advance width 0 is the default.
            var count = OptInt(args, "count") ?? 1;
            var advance = OptInt(args, "advanceWidth") ?? 0;
            var name = OptStr(args, "name");
            int? codepoint = null;
            // `codepoint` is either a JSON number or a string like "U+00E9", with the prefix
            // matched case-insensitively; "U+00E9" gives 233.
            if (args.TryGetProperty("codepoint", out var cp))
            {
                var wert = cp.ValueKind == JsonValueKind.Number
                    ? cp.GetInt32()
                    : cp.GetString() is { Length: > 2 } text
                      && text.StartsWith("U+", StringComparison.OrdinalIgnoreCase)
                      && int.TryParse(text[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex)
                        ? hex
                        : throw new FontEditRequestException("'codepoint' ist eine Zahl oder U+XXXX.");
                codepoint = wert;
            }
            // The glyph count before the append is the GID of the first new slot, which the
            // summary reports.
            var before = TrueTypeFont.Parse(bytes).GlyphCount;
            byte[] data;
            // A name or code point applies to a single new glyph only, so it uses the single-slot
            // editor.
            if (name is not null || codepoint is not null)
            {
                // Combining `name` or `codepoint` with any `count` other than 1 is rejected.
                if (count != 1) throw new FontEditRequestException("'name' und 'codepoint' gelten fuer genau einen Platz ('count' 1).");
                data = GlyphSlotEditor.AppendGlyph(bytes, advance, name, codepoint);
            }
            else data = GlyphSlotEditor.AppendGlyphs(bytes, count, advance);
            // The code point is printed as at least four hex digits, e.g. 233 as "U+00E9".
            return new(data, $"{count} Glyphenplatz/-plaetze ab GID {before} angelegt" +
                (name is null ? string.Empty : ", Name " + name) +
                (codepoint is { } c ? $", Zeichen U+{c:X4}" : string.Empty) + ".");
        }

        /// <summary>Ein Pflichtfeld als Text; fehlt es, ist der Aufruf keiner.</summary>
        private static string Str(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : throw new FontEditRequestException($"Das Feld '{name}' (Text) fehlt.");

        /// <summary>Ein optionaler Text; fehlt er, ist das Ergebnis <c>null</c>.</summary>
        private static string? OptStr(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>Eine Pflichtzahl — Stellen und Wege sind ganze Zahlen.</summary>
        private static int Int(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                ? n : throw new FontEditRequestException($"Das Feld '{name}' (ganze Zahl) fehlt.");

        /// <summary>Eine optionale ganze Zahl; fehlt sie, ist das Ergebnis <c>null</c>.</summary>
        private static int? OptInt(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

        /// <summary>Eine optionale Kommazahl; fehlt sie, ist das Ergebnis <c>null</c>.</summary>
        private static double? OptDouble(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

        /// <summary>Ein Pflichtfeld als Liste.</summary>
        private static JsonElement Arr(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
                ? v : throw new FontEditRequestException($"Das Feld '{name}' (Liste) fehlt.");
    }
}
