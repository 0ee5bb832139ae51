/*
 * Converts the format-specific extras of a layout document to and from JSON: PowerPoint slide,
 * shape and document data, hatch fills, Visio shape and page data, and further fill extras of
 * shapes. Write methods emit a named section into a Utf8JsonWriter and mostly leave out values
 * that sit at their defaults. The matching Read methods take a KdocJson node and fall back to
 * those same defaults when a key is absent, so the omitted keys still round-trip. Readers assign
 * into the page, object or document part they are given, and every list read passes through
 * Gedeckelt, which caps the entries and reports the overflow on the node.
 */
using System; using System.Buffers.Text; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Text; using System.Text.Encodings.Web;
using System.Text.Json; namespace AlnoTo.Layout.Kdoc;
public static partial class KdocPartJson
{
	/// <summary>
	/// Emits nothing when the page has no PowerPoint info or when all of its fields are at their
	/// defaults, so ReadPptxPage then leaves PptxInfo null on the reloaded page.
	/// </summary>
	private static void WritePptxPage(Utf8JsonWriter writer, KdocPage page)
	{
		KdocPptxSlideInfo? info = page.PptxInfo; if (info is null) { return; }
		if (info.Notes is null && !info.Hidden && info.TransitionXml is null && info.TimingXml is null
			&& info.BackgroundFillHex is null && info.Comments.Count is 0 && info.LayoutIndex is 0) { return; }
		writer.WriteStartObject("pptx");
		// An empty notes string passes the guard above but writes no key, so the reader sees it as
		// absent and restores null rather than an empty string.
		if ((info.Notes?.Length ?? 0) > 0) { writer.WriteString("notes", info.Notes); }
		if (info.Hidden) { writer.WriteBoolean("hidden", true); }
		if ((info.TransitionXml?.Length ?? 0) > 0) { writer.WriteString("transitionXml", info.TransitionXml); }
		if ((info.TimingXml?.Length ?? 0) > 0) { writer.WriteString("timingXml", info.TimingXml); }
		// Only a value of exactly six characters is written: "1F4E79" is kept, while "#1F4E79"
		// (seven characters) or null is left out.
		if (info.BackgroundFillHex is { Length: 6 }) { writer.WriteString("backgroundFillHex", info.BackgroundFillHex); }
		if (info.Comments.Count > 0)
		{
			writer.WriteStartArray("comments");
			foreach (KdocPptxComment comment in info.Comments)
			{
				writer.WriteStartObject();
				writer.WriteString("author", comment.Author);
				writer.WriteString("text", comment.Text);
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		// Zero is the default and is omitted; the reader turns a missing key back into 0 and
		// clamps negative values to 0.
		if (info.LayoutIndex > 0) { writer.WriteNumber("layoutIndex", info.LayoutIndex); }
		writer.WriteEndObject();
	}
	/// <summary>
	/// Builds a new slide info whenever a "pptx" key exists, even an empty one, and each missing
	/// key takes the default that the writer omits. For example, a layoutIndex of -3 is read as 0
	/// through Math.Max.
	/// </summary>
	private static void ReadPptxPage(KdocJson node, KdocPage page)
	{
		if (!node.Has("pptx")) { return; }
		KdocJson section = node.Child("pptx");
		KdocPptxSlideInfo info = new KdocPptxSlideInfo
		{
			Notes = section.String("notes", null),
			Hidden = section.Boolean("hidden", false),
			TransitionXml = section.String("transitionXml", null),
			TimingXml = section.String("timingXml", null),
			BackgroundFillHex = section.String("backgroundFillHex", null),
			LayoutIndex = Math.Max(0, section.Integer("layoutIndex", 0)),
		};
		// Comments are read through Gedeckelt, so an over-long list is cut off and reported. A
		// missing author or text becomes an empty string rather than null.
		foreach (KdocJson comment in Gedeckelt(section, "comments"))
		{
			info.Comments.Add(new KdocPptxComment(comment.String("author", null) ?? String.Empty, comment.String("text", null) ?? String.Empty));
		}
		page.PptxInfo = info;
	}
	/// <summary>
	/// A shape is written only when it has a non-empty placeholder type; index 0 and a false
	/// inheritsFrame are left out to match the reader's defaults.
	/// </summary>
	private static void WritePptxObject(Utf8JsonWriter writer, KdocObject obj)
	{
		if (obj.PptxInfo is not { } inf || String.IsNullOrEmpty(inf.PlaceholderType)) { return; }
		writer.WriteStartObject("pptx");
		writer.WriteString("placeholderType", inf.PlaceholderType);
		if (inf.PlaceholderIndex != 0) { writer.WriteNumber("placeholderIndex", inf.PlaceholderIndex); }
		if (inf.InheritsFrame) { writer.WriteBoolean("inheritsFrame", true); }
		writer.WriteEndObject();
	}
	/// <summary>
	/// A section whose placeholderType is missing or empty leaves obj.PptxInfo untouched, so any
	/// earlier value is kept.
	/// </summary>
	private static void ReadPptxObject(KdocJson node, KdocObject obj)
	{
		if (!node.Has("pptx")) { return; }
		KdocJson section = node.Child("pptx");
		String? type = section.String("placeholderType", null);
		if (!String.IsNullOrEmpty(type))
		{
			// A negative placeholderIndex is clamped to 0, and a missing inheritsFrame reads as
			// false.
			obj.PptxInfo = new KdocPptxShapeInfo(type!, Math.Max(0, section.Integer("placeholderIndex", 0)), section.Boolean("inheritsFrame", false));
		}
	}
	/// <summary>
	/// Writes up to four independent top-level keys: the theme, the layouts, a flat placeholder
	/// list, and the slide sections. Each one appears only when its data is present or non-empty.
	/// </summary>
	private static void WritePptxDocument(Utf8JsonWriter writer, KdocDocumentPart part)
	{
		if (part.PptxTheme is { } theme)
		{
			writer.WriteStartObject("pptxTheme");
			KdocPptxThemeColors colors = theme.Colors;
			writer.WriteStartObject("colors");
			writer.WriteString("dark1", colors.Dark1); writer.WriteString("light1", colors.Light1);
			writer.WriteString("dark2", colors.Dark2); writer.WriteString("light2", colors.Light2);
			writer.WriteString("accent1", colors.Accent1); writer.WriteString("accent2", colors.Accent2);
			writer.WriteString("accent3", colors.Accent3); writer.WriteString("accent4", colors.Accent4);
			writer.WriteString("accent5", colors.Accent5); writer.WriteString("accent6", colors.Accent6);
			writer.WriteEndObject();
			// The two Latin font names sit beside the "colors" object, not inside it.
			writer.WriteString("majorLatin", theme.MajorLatin); writer.WriteString("minorLatin", theme.MinorLatin);
			writer.WriteEndObject();
		}
		if (part.PptxLayouts.Count > 0)
		{
			writer.WriteStartArray("pptxLayouts");
			foreach (KdocPptxLayout layout in part.PptxLayouts)
			{
				writer.WriteStartObject();
				writer.WriteString("name", layout.Name); writer.WriteString("layoutType", layout.LayoutType);
				writer.WriteStartArray("placeholders");
				foreach (KdocPptxPlaceholder placeholder in layout.Placeholders) { WritePptxPlaceholder(writer, placeholder); }
				writer.WriteEndArray();
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		// The flat placeholder list is written only when there are no layouts, so a part that has
		// both keeps just its layouts in the output.
		if (part.PptxLayouts.Count is 0 && part.PptxLayoutPlaceholders.Count > 0)
		{
			writer.WriteStartArray("pptxLayoutPlaceholders");
			foreach (KdocPptxPlaceholder placeholder in part.PptxLayoutPlaceholders) { WritePptxPlaceholder(writer, placeholder); }
			writer.WriteEndArray();
		}
		if (part.PptxSections.Count > 0)
		{
			writer.WriteStartArray("pptxSections");
			foreach (KdocPptxSection section in part.PptxSections)
			{
				writer.WriteStartObject();
				writer.WriteString("name", section.Name);
				writer.WriteStartArray("slideIndices");
				foreach (Int32 slide in section.SlideIndices) { writer.WriteNumberValue(slide); }
				writer.WriteEndArray();
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
	}
	/// <summary>
	/// Reads the keys written by WritePptxDocument and appends to the part's lists instead of
	/// replacing them. A theme colour that is absent defaults to "000000", except the two light
	/// slots, which default to "FFFFFF".
	/// </summary>
	private static void ReadPptxDocument(KdocJson node, KdocDocumentPart part)
	{
		if (node.Has("pptxTheme"))
		{
			KdocJson theme = node.Child("pptxTheme");
			KdocJson colors = theme.Child("colors");
			part.PptxTheme = new KdocPptxTheme(
				new KdocPptxThemeColors(
					colors.String("dark1", null) ?? "000000", colors.String("light1", null) ?? "FFFFFF",
					colors.String("dark2", null) ?? "000000", colors.String("light2", null) ?? "FFFFFF",
					colors.String("accent1", null) ?? "000000", colors.String("accent2", null) ?? "000000",
					colors.String("accent3", null) ?? "000000", colors.String("accent4", null) ?? "000000",
					colors.String("accent5", null) ?? "000000", colors.String("accent6", null) ?? "000000"),
				theme.String("majorLatin", null) ?? String.Empty, theme.String("minorLatin", null) ?? String.Empty);
		}
		// Each layout keeps only the placeholders that LiesPptxPlatzhalter accepts. A layout
		// without a layoutType is read as "blank".
		foreach (KdocJson layout in Gedeckelt(node, "pptxLayouts"))
		{
			List<KdocPptxPlaceholder> placeholders = new List<KdocPptxPlaceholder>();
			foreach (KdocJson placeholder in Gedeckelt(layout, "placeholders"))
			{
				if (LiesPptxPlatzhalter(placeholder) is { } item) { placeholders.Add(item); }
			}
			part.PptxLayouts.Add(new KdocPptxLayout(layout.String("name", null) ?? String.Empty,
				layout.String("layoutType", null) ?? "blank", placeholders));
		}
		// Unlike the writer, this reads the flat list whether or not layouts were also present.
		foreach (KdocJson placeholder in Gedeckelt(node, "pptxLayoutPlaceholders"))
		{
			if (LiesPptxPlatzhalter(placeholder) is { } item) { part.PptxLayoutPlaceholders.Add(item); }
		}
		foreach (KdocJson section in Gedeckelt(node, "pptxSections"))
		{
			String name = section.String("name", null) ?? String.Empty;
			List<Int32> slides = new List<Int32>();
			// A missing array yields no slides. Negative indices are dropped, and fractions are
			// cut off by the Int32 cast, so [0, -1, 2.9] becomes [0, 2].
			foreach (Double value in section.Numbers("slideIndices") ?? Array.Empty<Double>())
			{
				if (value >= 0d) { slides.Add((Int32)value); }
			}
			part.PptxSections.Add(new KdocPptxSection(name, slides));
		}
	}
	/// <summary>
	/// Writes all six fields unconditionally and without KdocStyleJson.Round, so the coordinates
	/// keep their full precision.
	/// </summary>
	private static void WritePptxPlaceholder(Utf8JsonWriter writer, KdocPptxPlaceholder platzhalter)
	{
		writer.WriteStartObject();
		writer.WriteString("type", platzhalter.Type); writer.WriteNumber("index", platzhalter.Index);
		writer.WriteNumber("x", platzhalter.XPt); writer.WriteNumber("y", platzhalter.YPt);
		writer.WriteNumber("width", platzhalter.WidthPt); writer.WriteNumber("height", platzhalter.HeightPt);
		writer.WriteEndObject();
	}
	/// <summary>
	/// Returns null for a missing or empty type, which callers use to skip the entry. A negative
	/// index is clamped to 0, and missing geometry defaults to 0.
	/// </summary>
	private static KdocPptxPlaceholder? LiesPptxPlatzhalter(KdocJson item)
	{
		String? type = item.String("type", null);
		return String.IsNullOrEmpty(type) ? null : new KdocPptxPlaceholder(
			type!, Math.Max(0, item.Integer("index", 0)),
			item.Number("x", 0d), item.Number("y", 0d), item.Number("width", 0d), item.Number("height", 0d));
	}
	/// <summary>
	/// The angle list is written through KdocStyleJson.WriteColor; spacing, line width and
	/// opacities are rounded. The background is optional, and opacities equal to 1 are left out.
	/// </summary>
	private static void WriteHatch(Utf8JsonWriter writer, KdocObject obj)
	{
		if (obj.FillHatch is not { } hatch) { return; }
		writer.WriteStartObject("fillHatch");
		KdocStyleJson.WriteColor(writer, "angles", hatch.Angles);
		writer.WriteNumber("spacing", KdocStyleJson.Round(hatch.Spacing));
		KdocStyleJson.WriteColor(writer, "lineColor", hatch.LineColor);
		writer.WriteNumber("lineWidth", KdocStyleJson.Round(hatch.LineWidth));
		if (hatch.Background is {} background) { KdocStyleJson.WriteColor(writer, "background", background); }
		if (hatch.LineOpacity != 1d) { writer.WriteNumber("lineOpacity", KdocStyleJson.Round(hatch.LineOpacity)); }
		if (hatch.BackgroundOpacity != 1d) { writer.WriteNumber("backgroundOpacity", KdocStyleJson.Round(hatch.BackgroundOpacity)); }
		writer.WriteEndObject();
	}
	/// <summary>
	/// Validates before assigning anything. It stops at the first failing check, reports one error
	/// on the "fillHatch" node and leaves obj.FillHatch as it was. A missing lineWidth falls back
	/// to 0.1, but a missing spacing falls back to 0 and fails the check, so spacing is effectively
	/// required: angles [45] with no spacing is reported under "spacing".
	/// </summary>
	private static void ReadHatch(KdocJson node, KdocObject obj)
	{
		if (!node.Has("fillHatch")) { return; }
		KdocJson section = node.Child("fillHatch");
		var angles = section.Numbers("angles") ?? Array.Empty<Double>();
		Double spacing = section.Number("spacing", 0d);
		var line = section.Color("lineColor", false);
		Double lineWidth = section.Number("lineWidth", 0.1d);
		// Eine Schraffur braucht Winkel, einen positiven Linienabstand und eine Linienfarbe.
		if (angles.Count is 0 || angles.Count > MaxHatchAngles || angles.Any(winkel => !Double.IsFinite(winkel)))
		{
			section.Error("angles", $"Eine Schraffur braucht 1 bis {MaxHatchAngles} endliche Winkel.");
			return;
		}
		// Both conditions are reported under the "spacing" key, even when only the line width is
		// zero, negative or non-finite.
		if (!Double.IsFinite(spacing) || spacing <= 0d || !Double.IsFinite(lineWidth) || lineWidth <= 0d)
		{
			section.Error("spacing", "Linienabstand und Linienbreite einer Schraffur muessen endlich und positiv sein.");
			return;
		}
		// A missing line colour fails only after the angle and spacing checks have passed.
		if (line is null) { section.Error("lineColor", "Eine Schraffur braucht eine Linienfarbe."); return; }
		// The background colour is optional here. The two opacities are read through Deckkraft
		// only after every check has passed.
		obj.FillHatch = new ShapeHatch(angles, spacing, line, section.Color("background", false), lineWidth)
		{
			LineOpacity = Deckkraft(section, "lineOpacity"),
			BackgroundOpacity = Deckkraft(section, "backgroundOpacity"),
		};
	}
	/// <summary>
	/// Collects all of a shape's Visio data into one "visio" object. Optional strings go through
	/// WriteOptionalString, integers of 0 and false flags are omitted, and point coordinates and
	/// effect values are rounded.
	/// </summary>
	private static void WriteVisio(Utf8JsonWriter writer, KdocObject obj)
	{
		if (obj.VisioInfo is not { } inf) { return; }
		writer.WriteStartObject("visio");
		WriteOptionalString(writer, "shapeId", inf.ShapeId);
		if (inf.GeometryIndex != 0) { writer.WriteNumber("geometryIndex", inf.GeometryIndex); }
		WriteOptionalString(writer, "masterId", inf.MasterId);
		WriteOptionalString(writer, "masterName", inf.MasterName);
		if (inf.ShapeData.Count > 0)
		{
			writer.WriteStartArray("shapeData");
			foreach (VisioShapeDatum datum in inf.ShapeData)
			{
				writer.WriteStartObject();
				writer.WriteString("name", datum.Name); writer.WriteString("label", datum.Label); writer.WriteString("value", datum.Value);
				WriteOptionalString(writer, "prompt", datum.Prompt); WriteOptionalString(writer, "format", datum.Format); WriteOptionalString(writer, "sortKey", datum.SortKey);
				// Type 0 is omitted because ReadVisio reads a missing type back as 0.
				if (datum.Type != 0) { writer.WriteNumber("type", datum.Type); }
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		if (inf.Hyperlinks.Count > 0)
		{
			writer.WriteStartArray("hyperlinks");
			foreach (VisioHyperlink link in inf.Hyperlinks)
			{
				writer.WriteStartObject();
				writer.WriteString("name", link.Name); writer.WriteString("address", link.Address);
				WriteOptionalString(writer, "description", link.Description); WriteOptionalString(writer, "subAddress", link.SubAddress); WriteOptionalString(writer, "frame", link.Frame);
				// Both flags are written only when true; the reader's default for each is false.
				if (link.NewWindow) { writer.WriteBoolean("newWindow", true); }
				if (link.IsDefault) { writer.WriteBoolean("default", true); }
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		if (inf.ConnectionPoints.Count > 0)
		{
			writer.WriteStartArray("connectionPoints");
			foreach (VisioConnectionPoint point in inf.ConnectionPoints)
			{
				writer.WriteStartObject();
				writer.WriteString("name", point.Name); writer.WriteNumber("x", KdocStyleJson.Round(point.Position.X)); writer.WriteNumber("y", KdocStyleJson.Round(point.Position.Y));
				// Direction components of 0 are omitted and read back as 0, while x and y are
				// always written.
				if (point.DirectionX != 0d) { writer.WriteNumber("dirX", KdocStyleJson.Round(point.DirectionX)); }
				if (point.DirectionY != 0d) { writer.WriteNumber("dirY", KdocStyleJson.Round(point.DirectionY)); }
				if (point.Type != 0) { writer.WriteNumber("type", point.Type); }
				WriteOptionalString(writer, "prompt", point.Prompt);
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		if (inf.Fields.Count > 0)
		{
			writer.WriteStartArray("fields");
			foreach (VisioTextField field in inf.Fields)
			{
				writer.WriteStartObject();
				// Paragraph, run and value are written even when zero or empty, so the reader's
				// positional constructor arguments are always present.
				writer.WriteNumber("paragraph", field.Paragraph); writer.WriteNumber("run", field.Run); writer.WriteString("value", field.Value);
				if (field.Type != 0) { writer.WriteNumber("type", field.Type); }
				if (field.Category != 0) { writer.WriteNumber("category", field.Category); }
				WriteOptionalString(writer, "format", field.Format); WriteOptionalString(writer, "formula", field.Formula);
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		// Both helpers write nothing when their argument is null.
		WriteVisioConnector(writer, inf.Connector);
		WriteVisioTheme(writer, inf.Theme);
		// When present, the reflection's six values are all written, each rounded, with no
		// defaults skipped.
		if (inf.Reflection is { } reflection)
		{
			writer.WriteStartObject("reflection");
			writer.WriteNumber("distance", KdocStyleJson.Round(reflection.DistancePt)); writer.WriteNumber("startAlpha", KdocStyleJson.Round(reflection.StartAlpha));
			writer.WriteNumber("startPosition", KdocStyleJson.Round(reflection.StartPosition)); writer.WriteNumber("endAlpha", KdocStyleJson.Round(reflection.EndAlpha));
			writer.WriteNumber("endPosition", KdocStyleJson.Round(reflection.EndPosition)); writer.WriteNumber("blur", KdocStyleJson.Round(reflection.BlurPt));
			writer.WriteEndObject();
		}
		if (inf.Extrusion is { } extrusion)
		{
			writer.WriteStartObject("extrusion");
			writer.WriteNumber("depth", KdocStyleJson.Round(extrusion.DepthPt)); writer.WriteNumber("contour", KdocStyleJson.Round(extrusion.ContourPt));
			WriteOptionalString(writer, "depthColor", extrusion.DepthColorHex); WriteOptionalString(writer, "contourColor", extrusion.ContourColorHex);
			writer.WriteEndObject();
		}
		writer.WriteEndObject();
	}
	/// <summary>
	/// Assigns a new VisioInfo whenever a "visio" key exists, even an empty one. Integer fields are
	/// Int32 casts that truncate, and coordinates and effect values pass through Endlich, so NaN or
	/// infinity becomes 0.
	/// </summary>
	private static void ReadVisio(KdocJson node, KdocObject obj)
	{
		if (!node.Has("visio")) { return; }
		KdocJson section = node.Child("visio");
		// geometryIndex is cast from a double, so 2.7 is read as 2.
		KdocVisioInfo info = new KdocVisioInfo { ShapeId = section.String("shapeId", null), GeometryIndex = (Int32)section.Number("geometryIndex", 0d),
			MasterId = section.String("masterId", null), MasterName = section.String("masterName", null) };
		foreach (KdocJson data in Gedeckelt(section, "shapeData")) { info.ShapeData.Add(new VisioShapeDatum(data.String("name", null) ?? String.Empty, data.String("label", null) ?? String.Empty, data.String("value", null) ?? String.Empty)
			{ Prompt = data.String("prompt", null), Type = (Int32)data.Number("type", 0d), Format = data.String("format", null), SortKey = data.String("sortKey", null) }); }
		foreach (KdocJson link in Gedeckelt(section, "hyperlinks")) { info.Hyperlinks.Add(new VisioHyperlink(link.String("name", null) ?? String.Empty, link.String("address", null) ?? String.Empty)
			{ Description = link.String("description", null), SubAddress = link.String("subAddress", null), Frame = link.String("frame", null), NewWindow = link.Boolean("newWindow", false), IsDefault = link.Boolean("default", false) }); }
		foreach (KdocJson point in Gedeckelt(section, "connectionPoints")) { info.ConnectionPoints.Add(new VisioConnectionPoint(point.String("name", null) ?? String.Empty, new VisioPoint(Endlich(point.Number("x", 0d)), Endlich(point.Number("y", 0d))))
			{ DirectionX = Endlich(point.Number("dirX", 0d)), DirectionY = Endlich(point.Number("dirY", 0d)), Type = (Int32)point.Number("type", 0d), Prompt = point.String("prompt", null) }); }
		foreach (KdocJson field in Gedeckelt(section, "fields")) { info.Fields.Add(new VisioTextField((Int32)field.Number("paragraph", 0d), (Int32)field.Number("run", 0d), field.String("value", null) ?? String.Empty)
			{ Type = (Int32)field.Number("type", 0d), Category = (Int32)field.Number("category", 0d), Format = field.String("format", null), Formula = field.String("formula", null) }); }
		info.Connector = ReadVisioConnector(section); info.Theme = ReadVisioTheme(section);
		// Missing reflection values default to startAlpha 1 and endPosition 1 and to 0 for the
		// rest, which are non-zero defaults that a hand-edited file may rely on.
		if (section.Has("reflection")) { KdocJson v = section.Child("reflection"); info.Reflection = new VisioReflection(Endlich(v.Number("distance", 0)), Endlich(v.Number("startAlpha", 1)), Endlich(v.Number("startPosition", 0)), Endlich(v.Number("endAlpha", 0)), Endlich(v.Number("endPosition", 1)), Endlich(v.Number("blur", 0))); }
		if (section.Has("extrusion")) { KdocJson v = section.Child("extrusion"); info.Extrusion = new VisioExtrusion(Endlich(v.Number("depth", 0)), Endlich(v.Number("contour", 0)), v.String("depthColor", null), v.String("contourColor", null)); }
		obj.VisioInfo = info;
	}
	/// <summary>
	/// Only page layers are stored, and a page with no layers writes no "visio" key at all.
	/// </summary>
	private static void WriteVisioPage(Utf8JsonWriter writer, KdocPage page)
	{
		if (page.VisioInfo is not { } inf || inf.Layers is not { Count: > 0 }) { return; }
		writer.WriteStartObject("visio"); writer.WriteStartArray("layers");
		foreach (VisioLayerInfo layer in inf.Layers)
		{
			writer.WriteStartObject(); writer.WriteString("name", layer.Name);
			if (layer.Color is { Count: > 0 } color) { KdocStyleJson.WriteColor(writer, "color", color); }
			if (layer.ColorTransparency != 0d) { writer.WriteNumber("colorTransparency", KdocStyleJson.Round(layer.ColorTransparency)); }
			if (layer.Active) { writer.WriteBoolean("active", true); }
			// Snap and glue are written only when false, because ReadVisioPage treats a missing
			// key as true.
			if (!layer.Snap) { writer.WriteBoolean("snap", false); }
			if (!layer.Glue) { writer.WriteBoolean("glue", false); }
			writer.WriteEndObject();
		}
		writer.WriteEndArray(); writer.WriteEndObject();
	}
	private static void ReadVisioPage(KdocJson node, KdocPage page)
	{
		if (!node.Has("visio")) { return; }
		KdocJson section = node.Child("visio"); KdocVisioPageInfo info = new KdocVisioPageInfo();
		foreach (KdocJson layer in Gedeckelt(section, "layers"))
		{
			// The colour is read only when its key exists, so otherwise it stays null. The
			// transparency is made finite and clamped to 0..1: 1.5 becomes 1, -0.2 becomes 0 and
			// NaN becomes 0.
			info.Layers.Add(new VisioLayerInfo(layer.String("name", null) ?? String.Empty) { Color = layer.Has("color") ? layer.Color("color", false) : null,
				ColorTransparency = Math.Clamp(Endlich(layer.Number("colorTransparency", 0)), 0d, 1d), Active = layer.Boolean("active", false),
				Snap = !layer.Has("snap") || layer.Boolean("snap", false), Glue = !layer.Has("glue") || layer.Boolean("glue", false) });
		}
		// The page info is assigned only when at least one layer was read, which mirrors the
		// writer skipping pages without layers.
		if (info.Layers.Count > 0) { page.VisioInfo = info; }
	}
	/// <summary>
	/// The begin and end references are all optional. Waypoints are written as rounded x/y objects,
	/// and only when there is at least one.
	/// </summary>
	private static void WriteVisioConnector(Utf8JsonWriter writer, VisioConnectorLink? connector)
	{
		if (connector is null) { return; }
		writer.WriteStartObject("connector"); WriteOptionalString(writer, "beginShapeId", connector.BeginShapeId); WriteOptionalString(writer, "beginCell", connector.BeginCell);
		WriteOptionalString(writer, "endShapeId", connector.EndShapeId); WriteOptionalString(writer, "endCell", connector.EndCell);
		if (connector.Waypoints.Count > 0) { writer.WriteStartArray("waypoints"); foreach (VisioPoint point in connector.Waypoints) { writer.WriteStartObject(); writer.WriteNumber("x", KdocStyleJson.Round(point.X)); writer.WriteNumber("y", KdocStyleJson.Round(point.Y)); writer.WriteEndObject(); } writer.WriteEndArray(); }
		writer.WriteEndObject();
	}
	/// <summary>
	/// Returns a link whenever the key exists, even with every reference null and no waypoints, and
	/// returns null otherwise.
	/// </summary>
	private static VisioConnectorLink? ReadVisioConnector(KdocJson v)
	{
		if (!v.Has("connector")) { return null; }
		KdocJson section = v.Child("connector"); List<VisioPoint> points = new List<VisioPoint>(); foreach (KdocJson point in Gedeckelt(section, "waypoints")) { points.Add(new VisioPoint(Endlich(point.Number("x", 0d)), Endlich(point.Number("y", 0d)))); }
		return new VisioConnectorLink { BeginShapeId = section.String("beginShapeId", null), BeginCell = section.String("beginCell", null), EndShapeId = section.String("endShapeId", null), EndCell = section.String("endCell", null), Waypoints = points };
	}
	/// <summary>
	/// Each of the nine theme slots goes through WriteOptionalNumber, so null slots are left out
	/// while a slot of 0 is still written.
	/// </summary>
	private static void WriteVisioTheme(Utf8JsonWriter writer, VisioThemeReference? theme)
	{
		if (theme is null) { return; }
		writer.WriteStartObject("theme"); WriteOptionalNumber(writer, "fillColor", theme.FillColor); WriteOptionalNumber(writer, "lineColor", theme.LineColor); WriteOptionalNumber(writer, "fontColor", theme.FontColor); WriteOptionalNumber(writer, "shadowColor", theme.ShadowColor); WriteOptionalNumber(writer, "fillMatrix", theme.FillMatrix); WriteOptionalNumber(writer, "lineMatrix", theme.LineMatrix); WriteOptionalNumber(writer, "effectsMatrix", theme.EffectsMatrix); WriteOptionalNumber(writer, "type", theme.Type); WriteOptionalNumber(writer, "variation", theme.Variation); writer.WriteEndObject();
	}
	/// <summary>
	/// ZahlOderNull keeps absent and 0 apart, so each slot is restored as null or as its number,
	/// exactly as it was written.
	/// </summary>
	private static VisioThemeReference? ReadVisioTheme(KdocJson v)
	{
		if (!v.Has("theme")) { return null; }
		KdocJson section = v.Child("theme"); return new VisioThemeReference { FillColor = ZahlOderNull(section, "fillColor"), LineColor = ZahlOderNull(section, "lineColor"), FontColor = ZahlOderNull(section, "fontColor"), ShadowColor = ZahlOderNull(section, "shadowColor"), FillMatrix = ZahlOderNull(section, "fillMatrix"), LineMatrix = ZahlOderNull(section, "lineMatrix"), EffectsMatrix = ZahlOderNull(section, "effectsMatrix"), Type = ZahlOderNull(section, "type"), Variation = ZahlOderNull(section, "variation") };
	}
	public static void WriteOptionalNumber(Utf8JsonWriter writer, String name, Int32? wert)
	{
		if (wert is { } value) { writer.WriteNumber(name, value); }
	}
	/// <summary>
	/// An absent key gives null; a present one is cast to Int32 and truncated, so 3.9 becomes 3.
	/// </summary>
	private static Int32? ZahlOderNull(KdocJson node, String name) => !node.Has(name) ? null : (Int32)node.Number(name, 0d);
	/// <summary>
	/// Yields the items lazily, one by one. When the count first exceeds MaxVisioItems it reports
	/// one error on the node and stops. The error appears only if the caller enumerates that far,
	/// and the items already yielded are kept.
	/// </summary>
	public static IEnumerable<KdocJson> Gedeckelt(KdocJson node, String name)
	{
		// Eingelesen werden hoechstens MaxVisioItems Eintraege je Liste; der Rest wird gemeldet.
		Int32 gezaehlt = 0;
		foreach (KdocJson item in node.Items(name))
		{
			if (++gezaehlt > MaxVisioItems)
			{
				node.Error(name, $"Die Liste '{name}' hat mehr als {MaxVisioItems} Eintraege; der Rest wurde uebergangen.");
				yield break;
			}
			yield return item;
		}
	}
	/// <summary>
	/// Replaces NaN and both infinities with 0 and passes every finite value through unchanged.
	/// </summary>
	public static Double Endlich(Double wert) => Double.IsFinite(wert) ? wert : 0d;

	/// <summary>
	/// Writes a shape's optional fill and outline extras, each one only when set: contours, stroke
	/// bands, pattern, image, clip path and mesh fill, plus two overprint flags.
	/// </summary>
	private static void WriteShapeExtras(Utf8JsonWriter writer, KdocObject obj)
	{
		if (obj.Contours is { Count: > 0 } contours)
		{
			writer.WriteStartArray("contours");
			foreach (IReadOnlyList<Double> contour in contours)
			{
				writer.WriteStartArray();
				// Each contour becomes its own nested array of rounded numbers inside "contours".
				foreach (Double value in contour) { writer.WriteNumberValue(KdocStyleJson.Round(value)); }
				writer.WriteEndArray();
			}
			writer.WriteEndArray();
		}
		if (obj.StrokeBands is { Count: > 0 } stripes) { KdocStyleJson.WriteColor(writer, "strokeBands", stripes); }
		if (obj.FillPattern is { } pattern)
		{
			writer.WriteStartObject("fillPattern");
			writer.WriteNumber("width", KdocStyleJson.Round(pattern.Width)); writer.WriteNumber("height", KdocStyleJson.Round(pattern.Height));
			writer.WriteNumber("xStep", KdocStyleJson.Round(pattern.XStep)); writer.WriteNumber("yStep", KdocStyleJson.Round(pattern.YStep));
			// Latin1 maps each byte 0–255 to the character with the same code, so the raw pattern
			// bytes survive as a JSON string and decode back one to one.
			writer.WriteString("content", Encoding.Latin1.GetString(pattern.Content));
			writer.WriteEndObject();
		}
		if (obj.FillImage is { } image)
		{
			writer.WriteStartObject("fillImage");
			WriteOptionalString(writer, "source", image.Source);
			// Tile is not written, so a missing "mode" has to be read as Tile. Other modes are
			// stored by their enum name, so renaming an enum member breaks older files.
			if (image.Mode is not ShapeImageFillMode.Tile) { writer.WriteString("mode", image.Mode.ToString()); }
			if (image.SourceCrop is { } sourceCrop) { KdocStyleJson.WriteColor(writer, "sourceCrop", sourceCrop); }
			if (image.FillRect is { } fillRect) { KdocStyleJson.WriteColor(writer, "fillRect", fillRect); }
			// Offsets of 0 and scales of 1 are the values omitted here.
			WriteIfNot(writer, "tileOffsetX", image.TileOffsetX, 0d); WriteIfNot(writer, "tileOffsetY", image.TileOffsetY, 0d);
			WriteIfNot(writer, "tileScaleX", image.TileScaleX, 1d); WriteIfNot(writer, "tileScaleY", image.TileScaleY, 1d);
			writer.WriteEndObject();
		}
		if (obj.ShapeClipPath is { } clip) { WriteClipShape(writer, "shapeClipPath", clip); }
		if (obj.FillMeshShading is { } mesh)
		{
			writer.WriteStartObject("fillMesh");
			// The colour space is stored by its enum name, so renaming a member changes the key
			// value that older files contain.
			writer.WriteNumber("shadingType", mesh.ShadingType); writer.WriteString("colorSpace", mesh.ColorSpaceKind.ToString());
			writer.WriteNumber("bitsPerCoordinate", mesh.BitsPerCoordinate); writer.WriteNumber("bitsPerComponent", mesh.BitsPerComponent); writer.WriteNumber("bitsPerFlag", mesh.BitsPerFlag);
			// Decode values are written unrounded, unlike the other numbers in this method.
			writer.WriteStartArray("decode"); foreach (Double value in mesh.Decode) writer.WriteNumberValue(value); writer.WriteEndArray();
			if (mesh.VerticesPerRow is { } verticesPerRow) { writer.WriteNumber("verticesPerRow", verticesPerRow); }
			// The mesh data bytes use the same one-to-one Latin1 mapping as the pattern content.
			writer.WriteString("data", Encoding.Latin1.GetString(mesh.Data));
			writer.WriteEndObject();
		}
		// Each overprint flag is written only when it is true.
		WriteIfTrue(writer, "fillOverprint", obj.FillOverprint);
		WriteIfTrue(writer, "strokeOverprint", obj.StrokeOverprint);
	}
}
