/*
 * Converts the layout document model's path geometry, hatch fill, slide and placeholder data,
 * presentation theme, layouts and sections, and Visio shape and page data to and from JSON, with
 * one Write and one Read method for each section. Each Write method emits a section only when its
 * source holds data, and it leaves out options that sit at their default value. The matching Read
 * method restores those defaults when a key is absent: an opacity of 1, a Snap flag of true or a
 * placeholder index of 0 is not written and comes back on read. Read methods work on KdocJson
 * nodes and report invalid values through Error on the node concerned. They then skip the entry,
 * fall back to a default, or leave the target property as it was. ReadPathInstructions uses
 * ReadOpacity and ReadFillOptions, ReadVisioInfo uses ReadConnectorLink, and the layout list and
 * the flat placeholder list share ReadPlaceholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

public static partial class KdocPartJson
{
/// <summary>Schreibt die Instruktionsgeometrie einer Form als <c>path</c>-Liste und die Formoptionen mit ihren Vorgabewerten.</summary>
	static void WritePathInstructions(Utf8JsonWriter writer, KdocObject shape)
	{
		// A null or empty segment list writes no path key at all, and ReadPathInstructions then
		// leaves the shape's existing segments untouched.
		var segments = shape.PathSegments;

		if (segments != null && segments.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Path);

			foreach (var segment in segments)
			{
				writer.WriteStartObject();

				// Each segment becomes one object with a type and, except for a close, a point
				// array whose length the reader checks: 2 numbers for move and line, and 6 for a
				// curve.
				switch (segment.Operation)
				{
					case ShapePathOperation.MoveTo:

						writer.WriteString(KdocJsonKeys.Type, KdocJsonValues.MoveTo);
						// The two end coordinates go out as the number list [X, Y] through
						// KdocStyleJson.WriteColor, the same helper used for every number array in
						// this file.
						KdocStyleJson.WriteColor(writer, KdocJsonKeys.Point, [segment.X, segment.Y]);
						break;

					case ShapePathOperation.LineTo:

						writer.WriteString(KdocJsonKeys.Type, KdocJsonValues.LineTo);
						KdocStyleJson.WriteColor(writer, KdocJsonKeys.Point, [segment.X, segment.Y]);
						break;

					case ShapePathOperation.CurveTo:

						writer.WriteString(KdocJsonKeys.Type, KdocJsonValues.CurveTo);

						// Reihenfolge der Form: die beiden Stützpunkte, dann der Endpunkt.
						KdocStyleJson.WriteColor(writer, KdocJsonKeys.Point, [segment.C1X, segment.C1Y, segment.C2X, segment.C2Y, segment.X, segment.Y]);
						break;

					// Any operation other than the three above, Close included, is written as a
					// close segment without a point array, and the reader accepts that because it
					// expects 0 coordinates.
					default:

						writer.WriteString(KdocJsonKeys.Type, KdocJsonValues.ClosePath);
						break;
				}

				writer.WriteEndObject();
			}

			writer.WriteEndArray();
		}

		// Nur nicht-triviale Optionen werden geschrieben; abwesend ergibt den Vorgabewert.
		if (shape.EvenOdd) writer.WriteBoolean(KdocJsonKeys.EvenOdd, true);

		// The value is rounded through KdocStyleJson.Round before writing; exactly 1.0 is left
		// out, and ReadOpacity turns the missing key back into 1.0.
		if (shape.FillOpacity != 1.0) writer.WriteNumber(KdocJsonKeys.FillOpacity, KdocStyleJson.Round(shape.FillOpacity));

		if (shape.StrokeOpacity != 1.0) writer.WriteNumber(KdocJsonKeys.StrokeOpacity, KdocStyleJson.Round(shape.StrokeOpacity));

		// Die Schraffur reist als eigener Abschnitt der Form mit.
		WriteFillOptions(writer, shape);
	}

/// <summary>Liest Instruktionsgeometrie und Formoptionen; fehlerhafte Segmente werden gemeldet und übersprungen.</summary>
	static void ReadPathInstructions(KdocJson json, KdocObject shape)
	{
		// Options are read before the path so that the early return for a missing path key cannot
		// skip them; EvenOdd stays false unless the key is present and true.
		shape.EvenOdd = json.Has(KdocJsonKeys.EvenOdd) && json.Boolean(KdocJsonKeys.EvenOdd, false);
		shape.FillOpacity = ReadOpacity(json, KdocJsonKeys.FillOpacity);
		shape.StrokeOpacity = ReadOpacity(json, KdocJsonKeys.StrokeOpacity);

		// Die Schraffur reist als eigener Abschnitt der Form mit.
		ReadFillOptions(json, shape);

		// Without a path key the shape's PathSegments are not assigned, so segments already on the
		// shape survive the read.
		if (!json.Has(KdocJsonKeys.Path)) return;

		var segments = new List<ShapePathSegment>();

		// Items are taken in document order, so the resulting segment order matches the order in
		// the JSON array.
		foreach (var item in json.Items(KdocJsonKeys.Path))
		{
			// Only accepted segments count toward the limit: once 100000 are collected, the next
			// item reports a single error on the path key and the loop stops, so every remaining
			// item is discarded.
			if (segments.Count >= 100000)
			{
				json.Error(KdocJsonKeys.Path, $"Der Formpfad überschreitet die Grenze von {100000} Segmenten.");
				break;
			}

			// A missing type or point array becomes an empty string or an empty list, so the
			// checks below report the problem instead of failing on null.
			var typeName = item.String(KdocJsonKeys.Type, null) ?? string.Empty;
			var points = item.Numbers(KdocJsonKeys.Point) ?? [];

			// The expected coordinate count doubles as the type check: move and line need 2, a
			// curve needs 6 in the order [c1x, c1y, c2x, c2y, x, y], a close needs 0, and any
			// other type yields -1.
			var expected = typeName == KdocJsonValues.MoveTo || typeName == KdocJsonValues.LineTo ? 2 :
				typeName == KdocJsonValues.CurveTo ? 6 :
				typeName == KdocJsonValues.ClosePath ? 0 : -1;

			// An unknown type reports an error on the item's type key and skips only this item;
			// the rest of the path is still read.
			if (expected < 0)
			{
				item.Error(KdocJsonKeys.Type, $"Der Formpfad-Operationstyp '{typeName}' ist unbekannt.");
				continue;
			}

			// A wrong count, NaN or infinity drops the segment. For example, a line with [5] or a
			// move with [1, 2, 3] is reported under the point key and skipped.
			if (points.Count != expected || points.Any(value => !double.IsFinite(value)))
			{
				item.Error(KdocJsonKeys.Point, $"Die Formpfad-Operation '{typeName}' muss {expected} endliche Koordinaten haben.");
				continue;
			}

			// Points are unpacked in the writer's order: for a curve the first four numbers are
			// the two control points and the last two the end point, while move and line set the
			// unused control fields to 0.
			segments.Add(typeName switch
			{
				KdocJsonValues.MoveTo => new ShapePathSegment(ShapePathOperation.MoveTo, points[0], points[1], 0, 0, 0, 0),
				KdocJsonValues.LineTo => new ShapePathSegment(ShapePathOperation.LineTo, points[0], points[1], 0, 0, 0, 0),
				KdocJsonValues.CurveTo => ShapePathSegment.Curve(points[0], points[1], points[2], points[3], points[4], points[5]),
				_ => new ShapePathSegment(ShapePathOperation.Close, 0, 0, 0, 0, 0, 0)
			});
		}

		// The new list replaces any previous segments, even when every item was skipped and the
		// list is empty.
		shape.PathSegments = segments;
	}

/// <summary>Liest eine optionale Opazitäts-Option; abwesend ergibt ihren Vorgabewert 1, fehlerhaft ein Fehlerbericht.</summary>
	static double ReadOpacity(KdocJson json, string name)
	{
		// An absent key yields the default 1.0 without an error; only a key that is present is
		// validated.
		if (!json.Has(name)) return 1.0;

		var value = json.Number(name, 1.0);

		// NaN, infinity and anything outside 0 to 1 are rejected. For example, 1.5 or -0.2 reports
		// an error under the key and reads as 1.0, while 0.25 is kept.
		if (!double.IsFinite(value) || value < 0.0 || value > 1.0)
		{
			json.Error(name, KdocJsonStrings.TextUnits31600000);
			return 1.0;
		}

		return value;
	}

/// <summary>Schreibt die Folienangaben der Kompatibilitätsprojektion als Abschnitt <c>pptx</c> jeder Seite.</summary>
	static void WritePptxInfo(Utf8JsonWriter writer, KdocPage page)
	{
		var info = page.PptxInfo;

		// A page without slide info writes nothing, and ReadPptxInfo then leaves the page's
		// PptxInfo unset.
		if (info == null) return;

		// Eine Folie ohne jegliche Folienangabe bleibt unberührt.
		if (info.Notes == null &&
			!info.Hidden &&
			info.TransitionXml == null &&
			info.TimingXml == null &&
			info.BackgroundFillHex == null && info.Comments.Count == 0 &&
			info.LayoutIndex == 0) return;

		writer.WriteStartObject(KdocJsonKeys.Pptx);

		// Notes, transition XML and timing XML are each written only when they are non-empty
		// strings.
		var pptxNotes = info.Notes;

		if (pptxNotes != null && pptxNotes.Length > 0) writer.WriteString(KdocJsonKeys.Notes, info.Notes);

		if (info.Hidden) writer.WriteBoolean(KdocJsonKeys.Hidden, true);

		var transitionXml = info.TransitionXml;

		if (transitionXml != null && transitionXml.Length > 0) writer.WriteString("transitionXml", info.TransitionXml);

		var timingXml = info.TimingXml;

		if (timingXml != null && timingXml.Length > 0) writer.WriteString("timingXml", info.TimingXml);

		var background = info.BackgroundFillHex;

		// The background is written only when it has exactly six characters and is otherwise
		// dropped here, while ReadPptxInfo takes whatever string it finds under the key.
		if (background != null && background.Length == 6) writer.WriteString("background", info.BackgroundFillHex);

		// Each comment is written as an object with its author and text only.
		if (info.Comments.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Comments);

			foreach (var comment in info.Comments)
			{
				writer.WriteStartObject();

				writer.WriteString(KdocJsonKeys.Author, comment.Author);
				writer.WriteString(KdocJsonKeys.Text, comment.Text);

				writer.WriteEndObject();
			}

			writer.WriteEndArray();
		}

		// PresentationML-Folienlayout; 0 (unbekannt) bleibt ungesetzt.
		if (info.LayoutIndex > 0) writer.WriteNumber("layoutIndex", info.LayoutIndex);

		writer.WriteEndObject();
	}

/// <summary>Liest den Abschnitt <c>pptx</c> einer Seite, soweit er strukturelle Angaben trägt; abwesend bleibt der Träger ungesetzt.</summary>
	static void ReadPptxInfo(KdocJson json, KdocPage page)
	{
		// Without a pptx key the page's PptxInfo keeps whatever it held, matching a page that the
		// writer skipped.
		if (!json.Has(KdocJsonKeys.Pptx)) return;

		var pptx = json.Child(KdocJsonKeys.Pptx);

		// A field missing from the section falls back to null, false or 0, which are the values
		// the writer leaves out.
		var info = new KdocPptxSlideInfo
		{
			Notes = pptx.String(KdocJsonKeys.Notes, null),
			Hidden = pptx.Boolean(KdocJsonKeys.Hidden, false),
			TransitionXml = pptx.String("transitionXml", null),
			TimingXml = pptx.String("timingXml", null),
			BackgroundFillHex = pptx.String("background", null),

			// Ein negativer Wert ergibt das unbekannte Folienlayout.
			LayoutIndex = Math.Max(0, pptx.Integer("layoutIndex", 0))
		};

		// Comment entries come from Gedeckelt over the comments list, and a missing author or text
		// becomes an empty string.
		foreach (var comment in Gedeckelt(pptx, KdocJsonKeys.Comments))
		{
			info.Comments.Add(new KdocPptxComment(comment.String(KdocJsonKeys.Author, null) ?? string.Empty, comment.String(KdocJsonKeys.Text, null) ?? string.Empty));
		}

		// The new info replaces the page's previous PptxInfo whenever a pptx key exists.
		page.PptxInfo = info;
	}

/// <summary>Schreibt die Platzhalter-Angaben einer Form als Abschnitt auf Form- und Gruppenebene.</summary>
	static void WriteShapePptxInfo(Utf8JsonWriter writer, KdocObject shape)
	{
		var info = shape.PptxInfo;
		var placeholderType = info?.PlaceholderType;

		// The section is written only when the placeholder type is non-empty, which is the same
		// minimum that ReadShapePptxInfo demands.
		if (info == null || placeholderType == null || placeholderType.Length <= 0) return;

		writer.WriteStartObject(KdocJsonKeys.Pptx);

		writer.WriteString(KdocJsonKeys.PlaceholderType, info.PlaceholderType);

		// Index 0 and a false inheritsFrame are left out and read back as those same defaults.
		if (info.PlaceholderIndex != 0) writer.WriteNumber(KdocJsonKeys.PlaceholderIndex, info.PlaceholderIndex);

		if (info.InheritsFrame) writer.WriteBoolean("inheritsFrame", true);

		writer.WriteEndObject();
	}

/// <summary>Liest den Platzhalter-Abschnitt einer Form; abwesend bleibt der Träger ungesetzt, ein Typ ohne Angabe verfällt.</summary>
	static void ReadShapePptxInfo(KdocJson json, KdocObject shape)
	{
		if (!json.Has(KdocJsonKeys.Pptx)) return;

		// Without a non-empty placeholder type the shape's PptxInfo is left as it was, even if
		// index and inheritsFrame are present.
		var pptx = json.Child(KdocJsonKeys.Pptx);

		var type = pptx.String(KdocJsonKeys.PlaceholderType, null);

		if (type == null || type.Length <= 0) return; // Ein Platzhaltertyp ist der Mindestinhalt

		// A negative index is raised to 0 by Math.Max, so -2 reads as 0; a missing inheritsFrame
		// reads as false.
		shape.PptxInfo = new KdocPptxShapeInfo(type, Math.Max(0, pptx.Integer(KdocJsonKeys.PlaceholderIndex, 0)), pptx.Boolean("inheritsFrame", false));
	}

/// <summary>Schreibt Thematik, Folienlayouts und Abschnitte des Dokuments als Abschnitte seines Informationsteils.</summary>
	static void WritePptxDocumentInfo(Utf8JsonWriter writer, KdocDocumentPart part)
	{
		// Ohne jegliche Angaben bleibt der Teil unberührt und trägt keinen Abschnitt.
		if (part.PptxTheme != null)
		{
			// Once a theme exists, all ten colours and both Latin font names are written without
			// any presence check.
			writer.WriteStartObject(KdocJsonKeys.PptxTheme);
			var theme = part.PptxTheme;
			writer.WriteStartObject(KdocJsonKeys.Colors);
			writer.WriteString(KdocJsonKeys.Dark1, theme.Colors.Dark1);
			writer.WriteString(KdocJsonKeys.Light1, theme.Colors.Light1);
			writer.WriteString(KdocJsonKeys.Dark2, theme.Colors.Dark2);
			writer.WriteString(KdocJsonKeys.Light2, theme.Colors.Light2);
			writer.WriteString(KdocJsonKeys.Accent1, theme.Colors.Accent1);
			writer.WriteString(KdocJsonKeys.Accent2, theme.Colors.Accent2);
			writer.WriteString(KdocJsonKeys.Accent3, theme.Colors.Accent3);
			writer.WriteString(KdocJsonKeys.Accent4, theme.Colors.Accent4);
			writer.WriteString(KdocJsonKeys.Accent5, theme.Colors.Accent5);
			writer.WriteString(KdocJsonKeys.Accent6, theme.Colors.Accent6);
			writer.WriteEndObject();
			writer.WriteString(KdocJsonKeys.MajorLatin, theme.MajorLatin);
			writer.WriteString(KdocJsonKeys.MinorLatin, theme.MinorLatin);
			writer.WriteEndObject();
		}
		// Each layout writes its name, its type and a placeholders array, and that array is
		// written even when it is empty.
		if (part.PptxLayouts.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Layouts);
			foreach (var layout in part.PptxLayouts)
			{
				writer.WriteStartObject();
				writer.WriteString(KdocJsonKeys.Name, layout.Name);
				writer.WriteString(KdocJsonKeys.LayoutType, layout.LayoutType);
				writer.WriteStartArray(KdocJsonKeys.Placeholders);
				// Placeholders inside a layout share the compact element format of the flat
				// fallback list below.
				foreach (var placeholder in layout.Placeholders) WritePlaceholder(writer, placeholder);

				writer.WriteEndArray();
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		if (part.PptxLayouts.Count == 0 && part.PptxLayoutPlaceholders.Count > 0)
		{
			// Ohne aufgelöste Folienlayouts verbleibt die flache Platzhalterliste
			// als Rückfalllage; sie wird nicht geschrieben, solange Layouts vorliegen.
			writer.WriteStartArray(KdocJsonKeys.LayoutPlaceholders);
			foreach (var placeholder in part.PptxLayoutPlaceholders) WritePlaceholder(writer, placeholder);
			writer.WriteEndArray();
		}
		// Sections write their slide indices as bare numbers, and the reader keeps only the
		// non-negative ones.
		if (part.PptxSections.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Sections);
			foreach (var section in part.PptxSections)
			{
				writer.WriteStartObject();
				writer.WriteString(KdocJsonKeys.Name, section.Name);
				writer.WriteStartArray(KdocJsonKeys.Slides);
				foreach (var id in section.SlideIndices) writer.WriteNumberValue(id);
				writer.WriteEndArray();
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
	}

/// <summary>Liest Thematik, Folienlayouts und Abschnitte des Dokumentinfos, soweit vorhanden; Invalide Einzelangaben verfallen stillschweigend.</summary>
	static void ReadPptxDocumentInfo(KdocJson json, KdocDocumentPart part)
	{
		// Missing dark and accent colours default to 000000, missing light colours to FFFFFF, and
		// missing font names to an empty string.
		if (json.Has(KdocJsonKeys.PptxTheme))
		{
			var pptx = json.Child(KdocJsonKeys.PptxTheme);
			var colors = pptx.Child(KdocJsonKeys.Colors);
			part.PptxTheme = new KdocPptxTheme(
				new KdocPptxThemeColors(
					colors.String(KdocJsonKeys.Dark1, null) ?? "000000",
					colors.String(KdocJsonKeys.Light1, null) ?? "FFFFFF",
					colors.String(KdocJsonKeys.Dark2, null) ?? "000000",
					colors.String(KdocJsonKeys.Light2, null) ?? "FFFFFF",
					colors.String(KdocJsonKeys.Accent1, null) ?? "000000",
					colors.String(KdocJsonKeys.Accent2, null) ?? "000000",
					colors.String(KdocJsonKeys.Accent3, null) ?? "000000",
					colors.String(KdocJsonKeys.Accent4, null) ?? "000000",
					colors.String(KdocJsonKeys.Accent5, null) ?? "000000",
					colors.String(KdocJsonKeys.Accent6, null) ?? "000000"),
				pptx.String(KdocJsonKeys.MajorLatin, null) ?? string.Empty,
				pptx.String(KdocJsonKeys.MinorLatin, null) ?? string.Empty);
		}
		// Layouts, flat placeholders and sections are appended to the part's existing lists rather
		// than replacing them; a layout without a type becomes custom.
		foreach (var layout in Gedeckelt(json, KdocJsonKeys.Layouts))
		{
			var placeholders = new List<KdocPptxPlaceholder>();
			// A placeholder without a type comes back as null from ReadPlaceholder and is dropped,
			// while its layout is still kept.
			foreach (var item in Gedeckelt(layout, KdocJsonKeys.Placeholders))
			{
				var placeholder = ReadPlaceholder(item);
				if (placeholder != null) placeholders.Add(placeholder);
			}
			part.PptxLayouts.Add(new KdocPptxLayout(
				layout.String(KdocJsonKeys.Name, null) ?? string.Empty,
				layout.String(KdocJsonKeys.LayoutType, null) ?? "custom",
				placeholders));
		}
		// The flat placeholder list is read whether or not layouts were found, although the writer
		// emits it only when there are none.
		foreach (var item in Gedeckelt(json, KdocJsonKeys.LayoutPlaceholders))
		{
			var placeholder = ReadPlaceholder(item);
			if (placeholder != null) part.PptxLayoutPlaceholders.Add(placeholder);
		}
		foreach (var section in Gedeckelt(json, KdocJsonKeys.Sections))
		{
			var ids = new List<int>();
			// Negative numbers are dropped and the rest are truncated by the int cast, so [0, -1,
			// 2.9] gives slide indices [0, 2].
			foreach (var value in section.Numbers(KdocJsonKeys.Slides) ?? [])
				if (value >= 0) ids.Add((int)value);
			part.PptxSections.Add(new KdocPptxSection(section.String(KdocJsonKeys.Name, null) ?? string.Empty, ids));
		}
	}

/// <summary>Schreibt einen Platzhalter als kompaktes Element mit seinem Rahmen.</summary>
	static void WritePlaceholder(Utf8JsonWriter writer, KdocPptxPlaceholder placeholder)
	{
		// All six fields are always written, and the frame values are not passed through
		// KdocStyleJson.Round, unlike the Visio coordinates in this file.
		writer.WriteStartObject();
		writer.WriteString(KdocJsonKeys.TypeText, placeholder.Type);
		writer.WriteNumber(KdocJsonKeys.IndexText, placeholder.Index);
		writer.WriteNumber(KdocJsonKeys.XPt, placeholder.XPt);
		writer.WriteNumber(KdocJsonKeys.YPt, placeholder.YPt);
		writer.WriteNumber(KdocJsonKeys.WidthPt, placeholder.WidthPt);
		writer.WriteNumber(KdocJsonKeys.HeightPt, placeholder.HeightPt);
		writer.WriteEndObject();
	}

/// <summary>Liest einen Platzhalterabschnitt; ohne Typ verfällt die Angabe.</summary>
	static KdocPptxPlaceholder? ReadPlaceholder(KdocJson json)
	{
		var type = json.String(KdocJsonKeys.TypeText, null);
		// A missing or empty type discards the whole placeholder, and the caller then skips the
		// null.
		if (type == null || type.Length <= 0) return null;
		// The index is clamped to at least 0, and missing frame values read as 0.
		return new KdocPptxPlaceholder(
			type,
			Math.Max(0, json.Integer(KdocJsonKeys.IndexText, 0)),
			json.Number(KdocJsonKeys.XPt, 0),
			json.Number(KdocJsonKeys.YPt, 0),
			json.Number(KdocJsonKeys.WidthPt, 0),
			json.Number(KdocJsonKeys.HeightPt, 0));
	}

/// <summary>Schreibt einen Schraffur-Abschnitt, falls die Form eine Schraffur trägt.</summary>
	static void WriteFillOptions(Utf8JsonWriter writer, KdocObject shape)
	{
		var hatch = shape.FillHatch;

		// A shape without a hatch writes no hatch section, and ReadFillOptions then leaves
		// FillHatch unchanged.
		if (hatch == null) return;

		writer.WriteStartObject(KdocJsonKeys.Hatch);

		// The angle list and the line colour both go out through KdocStyleJson.WriteColor, and
		// spacing and line width are rounded.
		KdocStyleJson.WriteColor(writer, KdocJsonKeys.Angle, hatch.Angles);
		writer.WriteNumber(KdocJsonKeys.Spacing, KdocStyleJson.Round(hatch.Spacing));
		KdocStyleJson.WriteColor(writer, KdocJsonKeys.LineColor, hatch.LineColor);

		writer.WriteNumber(KdocJsonKeys.LineWidth, KdocStyleJson.Round(hatch.LineWidth));

		var hatchBackground = hatch.Background;

		// The background colour and the two opacities are optional: a null background and
		// opacities of exactly 1.0 are left out.
		if (hatchBackground != null) KdocStyleJson.WriteColor(writer, KdocJsonKeys.Background, hatchBackground);

		if (hatch.LineOpacity != 1.0) writer.WriteNumber(KdocJsonKeys.LineOpacity, KdocStyleJson.Round(hatch.LineOpacity));

		if (hatch.BackgroundOpacity != 1.0) writer.WriteNumber(KdocJsonKeys.BackgroundOpacity, KdocStyleJson.Round(hatch.BackgroundOpacity));

		writer.WriteEndObject();
	}

/// <summary>Liest einen Schraffur-Abschnitt; fehlerhafte Winkel, Abstände, Linienbreiten und Linienfarben sind Fehlerberichte und verwerfen die Schraffur.</summary>
	static void ReadFillOptions(KdocJson json, KdocObject shape)
	{
		if (!json.Has(KdocJsonKeys.Hatch)) return;

		var hatch = json.Child(KdocJsonKeys.Hatch);
		// Spacing defaults to 0 when absent, so a hatch without spacing fails the check below,
		// while a missing line width falls back to 0.1.
		var hatchAngles = hatch.Numbers(KdocJsonKeys.Angle) ?? [];
		var hatchSpacing = hatch.Number(KdocJsonKeys.Spacing, 0);
		var hatchLineColor = hatch.Color(KdocJsonKeys.LineColor, false);
		var hatchLineWidth = hatch.Number(KdocJsonKeys.LineWidth, 0.1);

		// The checks run in this order: angles, then spacing and width, then line colour. The
		// first failure reports one error and returns, leaving FillHatch as it was. For example,
		// angles [45, 135] pass, while an empty list or more than MaxHatchAngles values fail.
		if (hatchAngles.Count == 0 || hatchAngles.Count > MaxHatchAngles || hatchAngles.Any(angle => !double.IsFinite(angle)))
		{
			hatch.Error(KdocJsonKeys.Angle, $"Die Schraffur verlangt 1 bis {MaxHatchAngles} endliche Winkelwerte.");
			return;
		}

		// Spacing and line width share a single error under the spacing key, whichever of the two
		// is zero, negative or not finite.
		if (!double.IsFinite(hatchSpacing) || hatchSpacing <= 0 || !double.IsFinite(hatchLineWidth) || hatchLineWidth <= 0)
		{
			hatch.Error(KdocJsonKeys.Spacing, KdocJsonStrings.Positiven);
			return;
		}

		if (hatchLineColor == null)
		{
			hatch.Error(KdocJsonKeys.LineColor, KdocJsonStrings.EineDerUnterstutztenHexLange);
			return;
		}

		// A bad opacity does not discard the hatch: ReadOpacity reports it and the hatch is built
		// with that opacity set to 1.0.
		shape.FillHatch = new ShapeHatch(hatchAngles, hatchSpacing, hatchLineColor, hatch.Color(KdocJsonKeys.Background, false), hatchLineWidth)
		{
			LineOpacity = ReadOpacity(hatch, KdocJsonKeys.LineOpacity),
			BackgroundOpacity = ReadOpacity(hatch, KdocJsonKeys.BackgroundOpacity)
		};
	}

	/// <summary>Schreibt einen Visio-Abschnitt, falls die Form ShapeSheet-Angaben trägt.</summary>
	static void WriteVisioInfo(Utf8JsonWriter writer, KdocObject shape)
	{
		var info = shape.VisioInfo;

		// Unlike the page section, a shape with non-null VisioInfo always writes a visio object,
		// even when every list in it is empty, and the reader then creates an info for it.
		if (info == null) return;

		writer.WriteStartObject(KdocJsonKeys.Visio);

		WriteOptionalString(writer, KdocJsonKeys.VisioShapeId, info.ShapeId);
		// GeometryIndex 0 is left out; the reader casts the stored number to int, so 2.7 would
		// read back as 2.
		if (info.GeometryIndex != 0) writer.WriteNumber(KdocJsonKeys.VisioGeometryIndex, info.GeometryIndex);
		WriteOptionalString(writer, KdocJsonKeys.VisioMasterId, info.MasterId);
		WriteOptionalString(writer, KdocJsonKeys.VisioMasterName, info.MasterName);

		// Shape data rows always write name, label and value; the optional strings go through
		// WriteOptionalString, and a Type of 0 is omitted, which matches the reader's default of
		// 0.
		if (info.ShapeData.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Rows);

			foreach (var datum in info.ShapeData)
			{
				writer.WriteStartObject();
				writer.WriteString(KdocJsonKeys.Name, datum.Name);
				writer.WriteString(KdocJsonKeys.Label, datum.Label);
				writer.WriteString(KdocJsonKeys.Value, datum.Value);
				WriteOptionalString(writer, KdocJsonKeys.Prompt, datum.Prompt);
				WriteOptionalString(writer, KdocJsonKeys.Format, datum.Format);
				WriteOptionalString(writer, KdocJsonKeys.SortKey, datum.SortKey);
				if (datum.Type != 0) writer.WriteNumber(KdocJsonKeys.TypeText, datum.Type);
				writer.WriteEndObject();
			}

			writer.WriteEndArray();
		}

		if (info.Hyperlinks.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Hyperlinks);

			// Hyperlink flags are written only when true, and the reader defaults both to false.
			foreach (var link in info.Hyperlinks)
			{
				writer.WriteStartObject();
				writer.WriteString(KdocJsonKeys.Name, link.Name);
				writer.WriteString(KdocJsonKeys.Address, link.Address);
				WriteOptionalString(writer, KdocJsonKeys.Description, link.Description);
				WriteOptionalString(writer, KdocJsonKeys.SubAddress, link.SubAddress);
				WriteOptionalString(writer, KdocJsonKeys.Frame, link.Frame);
				if (link.NewWindow) writer.WriteBoolean(KdocJsonKeys.NewWindow, true);
				if (link.IsDefault) writer.WriteBoolean(KdocJsonKeys.IsDefault, true);
				writer.WriteEndObject();
			}

			writer.WriteEndArray();
		}

		if (info.ConnectionPoints.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.ConnectionPoints);

			foreach (var point in info.ConnectionPoints)
			{
				writer.WriteStartObject();
				writer.WriteString(KdocJsonKeys.Name, point.Name);
				// Connection point coordinates are rounded through KdocStyleJson.Round; zero
				// directions and type 0 are left out and read back as 0.
				writer.WriteNumber(KdocJsonKeys.XPt, KdocStyleJson.Round(point.Position.X));
				writer.WriteNumber(KdocJsonKeys.YPt, KdocStyleJson.Round(point.Position.Y));
				if (point.DirectionX != 0) writer.WriteNumber(KdocJsonKeys.DirectionX, KdocStyleJson.Round(point.DirectionX));
				if (point.DirectionY != 0) writer.WriteNumber(KdocJsonKeys.DirectionY, KdocStyleJson.Round(point.DirectionY));
				if (point.Type != 0) writer.WriteNumber(KdocJsonKeys.TypeText, point.Type);
				WriteOptionalString(writer, KdocJsonKeys.Prompt, point.Prompt);
				writer.WriteEndObject();
			}

			writer.WriteEndArray();
		}

		if (info.Fields.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Fields);

			foreach (var fieldValue in info.Fields)
			{
				writer.WriteStartObject();
				// Paragraph, run and value are always written, while type and category are omitted
				// when they are 0.
				writer.WriteNumber(KdocJsonKeys.Paragraph, fieldValue.Paragraph);
				writer.WriteNumber(KdocJsonKeys.Run, fieldValue.Run);
				writer.WriteString(KdocJsonKeys.Value, fieldValue.Value);
				if (fieldValue.Type != 0) writer.WriteNumber(KdocJsonKeys.TypeText, fieldValue.Type);
				if (fieldValue.Category != 0) writer.WriteNumber(KdocJsonKeys.Category, fieldValue.Category);
				WriteOptionalString(writer, KdocJsonKeys.Format, fieldValue.Format);
				WriteOptionalString(writer, KdocJsonKeys.Formula, fieldValue.Formula);
				writer.WriteEndObject();
			}

			writer.WriteEndArray();
		}

		// WriteConnectorLink writes nothing for a null connector, so its section exists only when
		// the shape has one.
		WriteConnectorLink(writer, info.Connector);
		WriteTheme(writer, info.Theme);

		// Reflection writes all six values with none left out, so the reader's fallbacks of 1 for
		// start alpha and end position apply only to input that lacks those keys.
		if (info.Reflection is { } reflection)
		{
			writer.WriteStartObject(KdocJsonKeys.Reflection);
			writer.WriteNumber(KdocJsonKeys.Distance, KdocStyleJson.Round(reflection.DistancePt));
			writer.WriteNumber(KdocJsonKeys.StartAlpha, KdocStyleJson.Round(reflection.StartAlpha));
			writer.WriteNumber(KdocJsonKeys.StartPos, KdocStyleJson.Round(reflection.StartPosition));
			writer.WriteNumber(KdocJsonKeys.EndAlpha, KdocStyleJson.Round(reflection.EndAlpha));
			writer.WriteNumber(KdocJsonKeys.EndPos, KdocStyleJson.Round(reflection.EndPosition));
			writer.WriteNumber(KdocJsonKeys.BlurRadius, KdocStyleJson.Round(reflection.BlurPt));
			writer.WriteEndObject();
		}

		// Extrusion always writes depth and contour, and writes its two colour strings through
		// WriteOptionalString.
		if (info.Extrusion is { } extrusion)
		{
			writer.WriteStartObject(KdocJsonKeys.Extrusion);
			writer.WriteNumber(KdocJsonKeys.Depth, KdocStyleJson.Round(extrusion.DepthPt));
			writer.WriteNumber(KdocJsonKeys.Contour, KdocStyleJson.Round(extrusion.ContourPt));
			WriteOptionalString(writer, KdocJsonKeys.DepthColor, extrusion.DepthColorHex);
			WriteOptionalString(writer, KdocJsonKeys.ContourColor, extrusion.ContourColorHex);
			writer.WriteEndObject();
		}

		writer.WriteEndObject();
	}

	/// <summary>Liest einen Visio-Abschnitt, soweit vorhanden; fehlende oder beschädigte Werte fallen auf ihren neutralen Vorgabewert zurück.</summary>
	static void ReadVisioInfo(KdocJson json, KdocObject shape)
	{
		if (!json.Has(KdocJsonKeys.Visio)) return;

		var visio = json.Child(KdocJsonKeys.Visio);

		// Every list below is read through Gedeckelt; missing strings become null for optional
		// fields and an empty string for required ones such as name, label and value.
		var info = new KdocVisioInfo
		{
			ShapeId = visio.String(KdocJsonKeys.VisioShapeId, null),
			GeometryIndex = (int)visio.Number(KdocJsonKeys.VisioGeometryIndex, 0),
			MasterId = visio.String(KdocJsonKeys.VisioMasterId, null),
			MasterName = visio.String(KdocJsonKeys.VisioMasterName, null)
		};

		// Row types are truncated to int by the cast, and a missing type reads as 0.
		foreach (var row in Gedeckelt(visio, KdocJsonKeys.Rows))
		{
			info.ShapeData.Add(new VisioShapeDatum(row.String(KdocJsonKeys.Name, null) ?? string.Empty, row.String(KdocJsonKeys.Label, null) ?? string.Empty, row.String(KdocJsonKeys.Value, null) ?? string.Empty)
			{
				Prompt = row.String(KdocJsonKeys.Prompt, null),
				Type = (int)row.Number(KdocJsonKeys.TypeText, 0),
				Format = row.String(KdocJsonKeys.Format, null),
				SortKey = row.String(KdocJsonKeys.SortKey, null)
			});
		}

		foreach (var link in Gedeckelt(visio, KdocJsonKeys.Hyperlinks))
		{
			info.Hyperlinks.Add(new VisioHyperlink(link.String(KdocJsonKeys.Name, null) ?? string.Empty, link.String(KdocJsonKeys.Address, null) ?? string.Empty)
			{
				Description = link.String(KdocJsonKeys.Description, null),
				SubAddress = link.String(KdocJsonKeys.SubAddress, null),
				Frame = link.String(KdocJsonKeys.Frame, null),
				NewWindow = link.Boolean(KdocJsonKeys.NewWindow, false),
				IsDefault = link.Boolean(KdocJsonKeys.IsDefault, false)
			});
		}

		foreach (var point in Gedeckelt(visio, KdocJsonKeys.ConnectionPoints))
		{
			// Coordinates and directions default to 0 when missing and then pass through Endlich.
			info.ConnectionPoints.Add(new VisioConnectionPoint(point.String(KdocJsonKeys.Name, null) ?? string.Empty, new VisioPoint(Endlich(point.Number(KdocJsonKeys.XPt, 0)), Endlich(point.Number(KdocJsonKeys.YPt, 0))))
			{
				DirectionX = Endlich(point.Number(KdocJsonKeys.DirectionX, 0)),
				DirectionY = Endlich(point.Number(KdocJsonKeys.DirectionY, 0)),
				Type = (int)point.Number(KdocJsonKeys.TypeText, 0),
				Prompt = point.String(KdocJsonKeys.Prompt, null)
			});
		}

		foreach (var fieldValue in Gedeckelt(visio, KdocJsonKeys.Fields))
		{
			// Paragraph, run, type and category are read as numbers and truncated to int, each
			// defaulting to 0.
			info.Fields.Add(new VisioTextField((int)fieldValue.Number(KdocJsonKeys.Paragraph, 0), (int)fieldValue.Number(KdocJsonKeys.Run, 0), fieldValue.String(KdocJsonKeys.Value, null) ?? string.Empty)
			{
				Type = (int)fieldValue.Number(KdocJsonKeys.TypeText, 0),
				Category = (int)fieldValue.Number(KdocJsonKeys.Category, 0),
				Format = fieldValue.String(KdocJsonKeys.Format, null),
				Formula = fieldValue.String(KdocJsonKeys.Formula, null)
			});
		}

		// The connector stays null when the section has no connector key.
		info.Connector = ReadConnectorLink(visio);
		info.Theme = ReadTheme(visio);

		// Reflection and extrusion are created only when their keys exist; otherwise the new info
		// leaves them unset.
		if (visio.Has(KdocJsonKeys.Reflection))
		{
			var reflection = visio.Child(KdocJsonKeys.Reflection);

			info.Reflection = new VisioReflection(
				Endlich(reflection.Number(KdocJsonKeys.Distance, 0)),
				Endlich(reflection.Number(KdocJsonKeys.StartAlpha, 1)),
				Endlich(reflection.Number(KdocJsonKeys.StartPos, 0)),
				Endlich(reflection.Number(KdocJsonKeys.EndAlpha, 0)),
				Endlich(reflection.Number(KdocJsonKeys.EndPos, 1)),
				Endlich(reflection.Number(KdocJsonKeys.BlurRadius, 0)));
		}

		if (visio.Has(KdocJsonKeys.Extrusion))
		{
			var extrusion = visio.Child(KdocJsonKeys.Extrusion);

			info.Extrusion = new VisioExtrusion(
				Endlich(extrusion.Number(KdocJsonKeys.Depth, 0)),
				Endlich(extrusion.Number(KdocJsonKeys.Contour, 0)),
				extrusion.String(KdocJsonKeys.DepthColor, null),
				extrusion.String(KdocJsonKeys.ContourColor, null));
		}

		// The info is assigned whenever a visio key exists, even if all its lists came out empty.
		shape.VisioInfo = info;
	}

	/// <summary>Schreibt den seitenweiten Visio-Abschnitt, falls vorhanden; ohne Ebenen wird kein Abschnitt geschrieben.</summary>
	static void WriteVisioPageInfo(Utf8JsonWriter writer, KdocPage page)
	{
		var info = page.VisioInfo;

		// A page without info or without layers writes no visio section, so an empty layer list
		// never reaches the reader from this writer.
		if (info is null || info.Layers.Count <= 0) return;

		writer.WriteStartObject(KdocJsonKeys.Visio);

		writer.WriteStartArray(KdocJsonKeys.Layers);

		foreach (var layer in info.Layers)
		{
			writer.WriteStartObject();
			writer.WriteString(KdocJsonKeys.Name, layer.Name);
			// Colour is written only when non-empty, and transparency only when non-zero.
			if (layer.Color is { Count: > 0 } color) KdocStyleJson.WriteColor(writer, KdocJsonKeys.Color, color);
			if (layer.ColorTransparency != 0) writer.WriteNumber(KdocJsonKeys.ColorTransparency, KdocStyleJson.Round(layer.ColorTransparency));
			if (layer.Active) writer.WriteBoolean(KdocJsonKeys.Active, true);
			// Snap and glue default to true, so only false is written, while Active defaults to
			// false, so only true is written.
			if (!layer.Snap) writer.WriteBoolean(KdocJsonKeys.Snap, false);
			if (!layer.Glue) writer.WriteBoolean(KdocJsonKeys.Glue, false);
			writer.WriteEndObject();
		}

		writer.WriteEndArray();
		writer.WriteEndObject();
	}

	/// <summary>Liest den seitenweiten Visio-Abschnitt; nur eine Seite mit Ebenen erhält einen Träger.</summary>
	static void ReadVisioPageInfo(KdocJson json, KdocPage page)
	{
		if (!json.Has(KdocJsonKeys.Visio)) return;

		var visio = json.Child(KdocJsonKeys.Visio);
		var info = new KdocVisioPageInfo();

		// Transparency is clamped to 0..1, so 1.4 reads as 1 and -0.3 as 0; a missing snap or glue
		// key reads as true, which mirrors the writer.
		foreach (var layer in Gedeckelt(visio, KdocJsonKeys.Layers))
		{
			// A layer without a name gets an empty string, and its colour is parsed only when the
			// key exists and is otherwise null.
			info.Layers.Add(new VisioLayerInfo(layer.String(KdocJsonKeys.Name, null) ?? string.Empty)
			{
				Color = layer.Has(KdocJsonKeys.Color) ? layer.Color(KdocJsonKeys.Color, false) : null,
				ColorTransparency = Math.Clamp(Endlich(layer.Number(KdocJsonKeys.ColorTransparency, 0)), 0, 1),
				Active = layer.Boolean(KdocJsonKeys.Active, false),
				Snap = !layer.Has(KdocJsonKeys.Snap) || layer.Boolean(KdocJsonKeys.Snap, true),
				Glue = !layer.Has(KdocJsonKeys.Glue) || layer.Boolean(KdocJsonKeys.Glue, true)
			});
		}

		// Only a page with at least one layer receives an info, so a visio object with an empty
		// layer list leaves VisioInfo unchanged.
		if (info.Layers.Count > 0) page.VisioInfo = info;
	}

	/// <summary>Schreibt einen Visio-Konnektorabschnitt mit Endpunkt-IDs, Zellen und Wegpunkten.</summary>
	static void WriteConnectorLink(Utf8JsonWriter writer, VisioConnectorLink? connector)
	{
		// Writing nothing for a null connector means ReadConnectorLink later returns null for the
		// same shape.
		if (connector is null) return;
		writer.WriteStartObject(KdocJsonKeys.Connector);
		WriteOptionalString(writer, KdocJsonKeys.BeginShapeId, connector.BeginShapeId);
		WriteOptionalString(writer, KdocJsonKeys.BeginCell, connector.BeginCell);
		WriteOptionalString(writer, KdocJsonKeys.EndShapeId, connector.EndShapeId);
		WriteOptionalString(writer, KdocJsonKeys.EndCell, connector.EndCell);
		// Waypoints are written only when the list is non-empty, each rounded through
		// KdocStyleJson.Round.
		if (connector.Waypoints.Count > 0)
		{
			writer.WriteStartArray(KdocJsonKeys.Waypoints);
			foreach (var waypoint in connector.Waypoints)
			{
				writer.WriteStartObject();
				writer.WriteNumber(KdocJsonKeys.XPt, KdocStyleJson.Round(waypoint.X));
				writer.WriteNumber(KdocJsonKeys.YPt, KdocStyleJson.Round(waypoint.Y));
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
		}
		writer.WriteEndObject();
	}

	/// <summary>Liest einen Visio-Konnektorabschnitt; abwesend ergibt keinen Träger.</summary>
	static VisioConnectorLink? ReadConnectorLink(KdocJson visio)
	{
		// An absent connector key yields null rather than an empty link.
		if (!visio.Has(KdocJsonKeys.Connector)) return null;
		var json = visio.Child(KdocJsonKeys.Connector);
		var points = new List<VisioPoint>();
		// Each missing waypoint coordinate defaults to 0 before passing through Endlich, and the
		// four endpoint strings stay null when missing.
		foreach (var point in Gedeckelt(json, KdocJsonKeys.Waypoints)) points.Add(new VisioPoint(Endlich(point.Number(KdocJsonKeys.XPt, 0)), Endlich(point.Number(KdocJsonKeys.YPt, 0))));
		return new VisioConnectorLink
		{
			BeginShapeId = json.String(KdocJsonKeys.BeginShapeId, null),
			BeginCell = json.String(KdocJsonKeys.BeginCell, null),
			EndShapeId = json.String(KdocJsonKeys.EndShapeId, null),
			EndCell = json.String(KdocJsonKeys.EndCell, null),
			Waypoints = points
		};
	}
}
