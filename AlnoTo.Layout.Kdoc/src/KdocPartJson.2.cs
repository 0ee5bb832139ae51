/*
 * Serialises a layout object tree into JSON through a Utf8JsonWriter, and reads back the extra
 * gradient fields. The main A(Utf8JsonWriter, KdocObject) writes the properties shared by every
 * object into a JSON object the caller has already opened. It then switches on Kind to add
 * kind-specific fields, recursing through the child-list overload for Box, Flex, Grid and Columns,
 * and inline for Group. Smaller overloads write box, flex, grid, drop cap, colour space, gradient
 * and area-fill data. Most scalars are written only when they differ from a fixed default, so
 * whatever reads this JSON must assume the same defaults when a key is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>JSON <em>Lesen</em>/<em>Schreiben</em> einzelner <see cref="KdocObject"/>er.</summary>
public static partial class KdocPartJson
{
	/// <summary>Schreibt die <see cref="KdocObject"/>-Eigenschaften in ein bereits geöffnetes Objekt.</summary>
	private static void A(Utf8JsonWriter l, KdocObject m)
	{
		// Type name, X, Y, Width and Height are written unconditionally, each position and size
		// passed through KdocStyleJson.Round. The method never opens or closes the object itself,
		// so callers wrap it in WriteStartObject/WriteEndObject, as the Group case and the
		// child-list overload do.
		l.WriteString(KdocStringTable.fL(), TypeName(m)); l.WriteNumber(KdocStringTable.Fi(), KdocStyleJson.Round(m.X)); l.WriteNumber(KdocStringTable.FJ(), KdocStyleJson.Round(m.Y))
			; l.WriteNumber(KdocStringTable.Fn(), KdocStyleJson.Round(m.Width)); l.WriteNumber(KdocStringTable.FO(), KdocStyleJson.Round(m.Height));
		// Enums are stored by their ToString member name and left out when equal to the default
		// member, so renaming an enum member changes the JSON text.
		if (m.Sizing != SizingMode.Verhalten_x1e6) { l.WriteString(KdocStringTable.fl(), m.Sizing.ToString()); }
		// Rotation is omitted at 0; for example 0 writes nothing, while 15 writes the rounded
		// value.
		if (m.Rotation != 0) { l.WriteNumber(KdocStringTable.FD(), KdocStyleJson.Round(m.Rotation)); }
		// Flips are written only as true; a missing key stands for false.
		if (m.FlipH) { l.WriteBoolean(KdocStringTable.fM(), true); } if (m.FlipV) { l.WriteBoolean(KdocStringTable.fm(), true); }
		// Opacity defaults to 1: an opacity of 1 produces no key, 0.5 produces a number.
		if (m.Opacity != 1) { l.WriteNumber(KdocStringTable.Fc(), KdocStyleJson.Round(m.Opacity)); }
		WriteOptionalString(l, KdocStringTable.fN(), m.BlendMode);
		// The nested object appears only when GroupResize is not default, and then both axes are
		// written, even if only one of them differs.
		if (!m.GroupResize.IsDefault) { l.WriteStartObject(KdocStringTable.fn()); l.WriteString(KdocStringTable.fO(), m.GroupResize.Horizontal.ToString()); l.WriteString(KdocStringTable.fo(), m.GroupResize.Vertical.ToString()); l.WriteEndObject(); }
		// Properties are emitted in exactly this statement order; Utf8JsonWriter does not sort
		// keys, so reordering calls changes the output text.
		A(l, KdocStringTable.fP(), m.DropShadow); a(l, m); WriteOptionalString(l, KdocStringTable.fp(), m.LinkUrl); WriteOptionalString(l, KdocStringTable.fQ(), m.LinkTarget)
			; WriteOptionalString(l, KdocStringTable.fq(), m.Anchor); WriteOptionalString(l, KdocStringTable.fR(), m.Name)
			;
		// Ordered layer names — absent when empty.
		if (m.LayerNames.Count > 0) { l.WriteStartArray(KdocStringTable.FL()); foreach (string layerName in m.LayerNames) { l.WriteStringValue(layerName); } l.WriteEndArray(); }
		// StructureRole is nullable and written by its member name only when it has a value.
		d(l, m); b(l, m); c(l, m); WriteOptionalString(l, KdocStringTable.fr(), m.LinkNext); WriteOptionalString(l, KdocStringTable.fS(), m.StyleName); WriteOptionalString(l, KdocStringTable.fs(), m.CharacterStyleName)
			; if (m.StructureRole is { } role) { l.WriteString(KdocStringTable.fT(), role.ToString()); }
		// OutlineLevel defaults to 1, so level 1 is omitted and level 2 is written as a number.
		WriteOptionalString(l, KdocStringTable.ft(), m.AltText); WriteOptionalString(l, KdocStringTable.fU(), m.ActualText); B(l, m); WriteOptionalString(l, KdocStringTable.fu(), m.OutlineTitle)
			; if (m.OutlineLevel != 1) { l.WriteNumber(KdocStringTable.fV(), m.OutlineLevel); }
		// A null or empty footnote list writes nothing. Otherwise each (number, text) pair becomes
		// a small object, and its text uses the same B() key that Text, RotatedText and DropCap
		// use for their text.
		WriteOptionalString(l, KdocStringTable.fv(), m.CrossReferenceName); if (m.Footnotes is { Count: > 0 } footnotes) { l.WriteStartArray(KdocStringTable.fW()); foreach ((int fnr, string ftext) in footnotes) { l.WriteStartObject(); l.WriteNumber(KdocStringTable.em(), fnr); l.WriteString(KdocStringTable.B(), ftext); l.WriteEndObject(); } l.WriteEndArray(); }
		
		// Float / TextWrap / AnchorPlacement.
		if (m.Float != FloatSide.Ohne_x1e6) { l.WriteString(KdocStringTable.fw(), m.Float.ToString()); }  if (m.TextWrap is {} tw) {
		// Once a TextWrap is present, mode, side and all four insets are written without default
		// checks, so a wrap with zero insets still carries four zeros.
		l.WriteStartObject(KdocStringTable.fX()); l.WriteString(KdocStringTable.fx(), tw.Mode.ToString()); l.WriteString(KdocStringTable.fY(), tw.Side.ToString()); l.WriteNumber(KdocStringTable.fy(), KdocStyleJson.Round(tw.InsetLeft))
			; l.WriteNumber(KdocStringTable.fZ(), KdocStyleJson.Round(tw.InsetRight)); l.WriteNumber(KdocStringTable.fz(), KdocStyleJson.Round(tw.InsetTop)); l.WriteNumber(KdocStringTable.GA(), KdocStyleJson.Round(tw.InsetBottom)); l.WriteEndObject(); } A(l, m.AnchorPlacement)
			; if (m.WrapPolygon is { Count: > 0 } wrapPolygon) { KdocStyleJson.WriteColor(l, KdocStringTable.Ga(), wrapPolygon); }
		
		// Inline index markers.
		if (m.IndexMarkers is { Count: > 0 } indexMarkers) { l.WriteStartArray(KdocStringTable.GB()); foreach (KdocIndexMarker marker in indexMarkers) { l.WriteStartObject(); l.WriteString(KdocStringTable.Gb(), marker.Term); WriteOptionalString(l, KdocStringTable.GC(), marker.SubTerm); WriteOptionalString(l, KdocStringTable.Gc(), marker.SortKey); WriteOptionalString(l, KdocStringTable.GD(), marker.SubSortKey); WriteOptionalString(l, KdocStringTable.Gd(), marker.See); if (marker.SeeAlso.Count > 0) { l.WriteStartArray(KdocStringTable.GE()); foreach (string also in marker.SeeAlso) { l.WriteStringValue(also); } l.WriteEndArray(); } l.WriteEndObject(); } l.WriteEndArray(); }
		// Per-kind fields.
		switch (m.Kind) {
			// Runs take precedence: when Runs is non-null the plain Text is not written at all;
			// otherwise a null Text is written as an empty string so the key is never missing.
			case KdocObjectKind.Text: if (m.Runs is { } runs) { WriteRuns(l, runs); } else { l.WriteString(KdocStringTable.B(), m.Text ?? string.Empty); }
				// HyphenationEnabled has three states: null writes no key, while true and false
				// are both written explicitly.
				KdocStyleJson.WriteTextStyle(l, KdocStringTable.b(), m.Style); if (m.HyphenationEnabled is { } hyph) { l.WriteBoolean(KdocStringTable.ex(), hyph); }
				// An empty hyphenation language is treated like null and produces no key.
				if (m.HyphenationLanguage is { Length: > 0 } hyphLanguage) { l.WriteString(KdocStringTable.eX(), hyphLanguage); } a(l, KdocStringTable.Ge(), m.TextPadding); if (m.TextVerticalAlignment is { } textValign) { l.WriteString(KdocStringTable.GF(), textValign.ToString()); }
				WriteIfTrue(l, KdocStringTable.Gf(), m.LineNumbered);
				break;
			// The shape kind is always written by name; the point list is written only when it has
			// at least one entry.
			case KdocObjectKind.Shape: l.WriteString(KdocStringTable.GG(), m.Shape.ToString()); if (m.Points is { Count: > 0 } shapePoints) { KdocStyleJson.WriteColor(l, KdocStringTable.Gg(), shapePoints); }
				// ShapeClosed defaults to true, so only an open shape writes its flag, as false.
				if (!m.ShapeClosed) { l.WriteBoolean(KdocStringTable.GH(), false); } C(l, m);
				// Fill colour, fill colour space and fill tints are independent; each one is
				// written only when present.
				if (m.FillColor is { } shapeFill) { KdocStyleJson.WriteColor(l, KdocStringTable.fB(), shapeFill); }  A(l, KdocStringTable.Gh(), m.FillColorSpace); if (m.FillTints is { Count: > 0 } fillTints) { KdocStyleJson.WriteColor(l, KdocStringTable.GI(), fillTints); }
		A(l, KdocStringTable.Gi(), m.FillGradient); if (m.DropShadowOutline) { l.WriteBoolean(KdocStringTable.GJ(), true); }
				if (m.StrokeColor is { } strokeColor) { KdocStyleJson.WriteColor(l, KdocStringTable.Gj(), strokeColor); }  A(l, KdocStringTable.GK(), m.StrokeColorSpace); if (m.StrokeTints is { Count: > 0 } strokeTints) { KdocStyleJson.WriteColor(l, KdocStringTable.Gk(), strokeTints); }
				// LineWidth defaults to 1 and Dash to its solid member; for example a width of 1
				// is omitted and 2.5 is written rounded.
				if (m.LineWidth != 1) { l.WriteNumber(KdocStringTable.r(), KdocStyleJson.Round(m.LineWidth)); } if (m.Dash != TableLineDash.Durchgehend_x1e6) { l.WriteString(KdocStringTable.GL(), m.Dash.ToString()); }
		if (m.LineCap != Grafik.LineCap.Ohne_x1e6) { l.WriteString(KdocStringTable.Gl(), m.LineCap.ToString()); } if (m.LineJoin != Grafik.LineJoin.Spitz_x1e6) { l.WriteString(KdocStringTable.GM(), m.LineJoin.ToString()); }
				// Each dash length is rounded individually; a null or empty list writes no array.
				if (m.DashLengths is { Count: > 0 } dashLengths) { l.WriteStartArray(KdocStringTable.Gm()); foreach (double dl in dashLengths) { l.WriteNumberValue(KdocStyleJson.Round(dl)); } l.WriteEndArray(); }  A(l, KdocStringTable.GN(), m.StartLineEnd); A(l, KdocStringTable.Gn(), m.EndLineEnd); E(l, m)
					; break;
			// Connectors reuse the Gj, r and GL keys from the Shape case, so stroke colour, line
			// width and dash have the same JSON names for both kinds.
			case KdocObjectKind.Connector: WriteOptionalString(l, KdocStringTable.GO(), m.SourceName); WriteOptionalString(l, KdocStringTable.Go(), m.TargetName)
				; if (m.SourceGlue != GluePoint.Reihenfolge_x1e6) { l.WriteString(KdocStringTable.GP(), m.SourceGlue.ToString()); } if (m.TargetGlue != GluePoint.Reihenfolge_x1e6) { l.WriteString(KdocStringTable.Gp(), m.TargetGlue.ToString()); }
				if (m.Routing != ConnectorRouting.Gerade_x1e6) { l.WriteString(KdocStringTable.GQ(), m.Routing.ToString()); } if (m.Gap != 0) { l.WriteNumber(KdocStringTable.Gq(), KdocStyleJson.Round(m.Gap)); }
				if (m.StrokeColor is { } connectorColor) { KdocStyleJson.WriteColor(l, KdocStringTable.Gj(), connectorColor); } if (m.LineWidth != 1) { l.WriteNumber(KdocStringTable.r(), KdocStyleJson.Round(m.LineWidth)); }
				// ArrowAtTarget defaults to true and is written only as false; ArrowAtSource
				// defaults to false and is written only as true.
				if (m.Dash != TableLineDash.Durchgehend_x1e6) { l.WriteString(KdocStringTable.GL(), m.Dash.ToString()); } if (!m.ArrowAtTarget) { l.WriteBoolean(KdocStringTable.GR(), false); }
		// ArrowSize defaults to 8: a size of 8 is omitted, a size of 10 is written.
		if (m.ArrowAtSource) { l.WriteBoolean(KdocStringTable.Gr(), true); }  if (m.ArrowSize != 8) { l.WriteNumber(KdocStringTable.GS(), KdocStyleJson.Round(m.ArrowSize)); } A(l, KdocStringTable.Gs(), m.StartLineEnd)
					; A(l, KdocStringTable.GT(), m.EndLineEnd); break;
			// Source is always present and becomes an empty string when null; fit and alignment
			// follow the usual omit-if-default rule.
			case KdocObjectKind.Image: l.WriteString(KdocStringTable.FK(), m.Source ?? string.Empty)
				;  if (m.Fit != ImageFit.Ausfuellen_x1e6) { l.WriteString(KdocStringTable.Gt(), m.Fit.ToString()); } if (m.Alignment != ImageAnchor.Mitte_x1e6) { l.WriteString(KdocStringTable.GU(), m.Alignment.ToString()); }
				// Crop scale and both offsets use 0 as their default and are skipped at 0.
				if (m.CropScale != 0) { l.WriteNumber(KdocStringTable.Gu(), KdocStyleJson.Round(m.CropScale)); } if (m.CropOffsetX != 0) { l.WriteNumber(KdocStringTable.GV(), KdocStyleJson.Round(m.CropOffsetX)); }
				if (m.CropOffsetY != 0) { l.WriteNumber(KdocStringTable.Gv(), KdocStyleJson.Round(m.CropOffsetY)); } break;
			// A null Table or List is replaced by a fresh instance, so the overload always
			// receives an object and writes that instance's default fields.
			case KdocObjectKind.Table: A(l, m.Table ?? new KdocTable()); break;
			case KdocObjectKind.List: A(l, m.List ?? new KdocList()); break;
			// Group writes its child array inline with the same key and shape as the child-list
			// overload. Each child goes through this method recursively, so nesting depth is
			// limited only by the data.
			case KdocObjectKind.Group: l.WriteStartArray(KdocStringTable.FW()); foreach (KdocObject item in m.Items ?? []) { l.WriteStartObject(); A(l, item); l.WriteEndObject(); } l.WriteEndArray(); break;
			// Container kinds write their container settings first and then the child array; a
			// null container becomes a new default instance.
			case KdocObjectKind.Box: A(l, m.Box ?? new KdocBox()); A(l, m.Items); break;
			case KdocObjectKind.Flex: A(l, m.Flex ?? new KdocFlex()); A(l, m.Items); break;
			case KdocObjectKind.Grid: A(l, m.Grid ?? new KdocGrid()); A(l, m.Items); break;
			case KdocObjectKind.DropCap: A(l, m.DropCap ?? new KdocDropCap()); break;
			// Column count and gap are written unconditionally, even for a default KdocColumns.
			case KdocObjectKind.Columns: { KdocColumns cols = m.Columns ?? new KdocColumns(); l.WriteNumber(KdocStringTable.eC(), cols.Count); l.WriteNumber(KdocStringTable.GW(), KdocStyleJson.Round(cols.Gap)); A(l, m.Items); break; }
			// A null Clockwise is written as false, so the key is always present for RotatedText.
			case KdocObjectKind.RotatedText: l.WriteString(KdocStringTable.B(), m.Text ?? string.Empty); KdocStyleJson.WriteTextStyle(l, KdocStringTable.b(), m.Style); l.WriteBoolean(KdocStringTable.Gw(), m.Clockwise ?? false); break;
			// The series array is always written, even when empty, whereas axis colour and
			// categories are skipped when empty. Each category label is wrapped in its own object,
			// and each series writes its name, its rounded values and an optional colour before
			// KdocChartJson adds series-level and then chart-level extras.
			case KdocObjectKind.Chart: { KdocChart chart = m.Chart ?? new KdocChart(); l.WriteString(KdocStringTable.GX(), chart.Kind.ToString()); l.WriteNumber(KdocStringTable.Gx(), KdocStyleJson.Round(chart.LabelSize))
				; if (chart.AxisColor.Count > 0) { KdocStyleJson.WriteColor(l, KdocStringTable.GY(), chart.AxisColor); } if (chart.Categories.Count > 0) { l.WriteStartArray(KdocStringTable.Gy()); foreach (string catLabel in chart.Categories) { l.WriteStartObject(); l.WriteString(KdocStringTable.B(), catLabel); l.WriteEndObject(); } l.WriteEndArray(); } l.WriteStartArray(KdocStringTable.GZ()); foreach (KdocChartSeries series in chart.Series) { l.WriteStartObject(); l.WriteString(KdocStringTable.X(), series.Name); l.WriteStartArray(KdocStringTable.Gz()); foreach (double v in series.Values) { l.WriteNumberValue(KdocStyleJson.Round(v)); } l.WriteEndArray(); if (series.Color.Count > 0) { KdocStyleJson.WriteColor(l, KdocStringTable.t(), series.Color); } KdocChartJson.WriteSeries(l, series); l.WriteEndObject(); } l.WriteEndArray(); KdocChartJson.WriteChart(l, chart); break; }
			// Text, font and size are always written; the path array is written even when it is
			// empty, with each coordinate rounded.
			case KdocObjectKind.TextPath: { KdocTextPath textPath = m.TextPath ?? new KdocTextPath(); l.WriteString(KdocStringTable.B(), textPath.Text); l.WriteString(KdocStringTable.gA(), textPath.Font.ToString()); l.WriteNumber(KdocStringTable.FC(), KdocStyleJson.Round(textPath.FontSize)); if (textPath.Color.Count > 0) { KdocStyleJson.WriteColor(l, KdocStringTable.t(), textPath.Color); } l.WriteStartArray(KdocStringTable.ga()); foreach (double pv in textPath.Path) { l.WriteNumberValue(KdocStyleJson.Round(pv)); } l.WriteEndArray(); break; }
			// Arguments are sorted by key with ordinal comparison, so the output does not depend
			// on dictionary enumeration order. For example, keys "b" and "A" come out "A" first,
			// because ordinal order compares code units (65 before 98).
			case KdocObjectKind.Partial: l.WriteString(KdocStringTable.gB(), m.TemplateName ?? string.Empty); if (m.Arguments is { Count: > 0 } pargs) { l.WriteStartArray(KdocStringTable.gb()); foreach ((string pk, string pv) in pargs.OrderBy(p => p.Key, StringComparer.Ordinal)) { l.WriteStartObject(); l.WriteString(KdocStringTable.X(), pk); l.WriteString(KdocStringTable.V(), pv); l.WriteEndObject(); } l.WriteEndArray(); } break;
			// A null Visible is written as true. The content object is nested under its own key
			// and written through this method recursively.
			case KdocObjectKind.Conditional: l.WriteBoolean(KdocStringTable.Fl(), m.Visible ?? true); WriteOptionalString(l, KdocStringTable.gC(), m.LayerName); if (m.Content is { } content) { l.WriteStartObject(KdocStringTable.gc()); A(l, content); l.WriteEndObject(); } break;
			// FloatClear carries nothing beyond the shared properties.
			case KdocObjectKind.FloatClear: break;
			default:
				// Registered kind — delegated to its object.
				Objektarten.KdocObjektart? spezialkind = KdocObjektarten.ZuObjekt(m); if (spezialkind is not null) { { spezialkind.Schreibe(l, m); } return; }
				// Unknown kind: Round-Trip for unknown kinds — keep format + style.
				l.WriteString(KdocStringTable.gD(), m.Format ?? KdocStringTable.bI()); KdocStyleJson.WriteTextStyle(l, KdocStringTable.b(), m.Style); break;
		}
	}
	
	/// <summary>Schreibt die untergeordneten Objekte als Array.</summary>
	private static void A(Utf8JsonWriter l, List<KdocObject> items)
	{
		// A null list is treated as empty, so the child array key is still written, as an empty
		// array.
		l.WriteStartArray(KdocStringTable.FW()); foreach (KdocObject item in items ?? []) { l.WriteStartObject(); A(l, item); l.WriteEndObject(); }
		l.WriteEndArray();
	}
	
	/// <summary>Schreibt die Box-Felder in ein geöffnetes Objekt</summary>
	private static void A(Utf8JsonWriter l, KdocBox m)
	{
		// Padding and margin go through a(...) under their own keys; each border side, the
		// background gradient and the shadow are passed to key-taking overloads with separate
		// keys.
		a(l, KdocStringTable.Ge(), m.Padding); a(l, KdocStringTable.gd(), m.Margin); A(l, KdocStringTable.gE(), m.BorderTop); A(l, KdocStringTable.ge(), m.BorderRight)
			; A(l, KdocStringTable.gF(), m.BorderBottom); A(l, KdocStringTable.gf(), m.BorderLeft); if (m.BackgroundColor is { } boxFill) { KdocStyleJson.WriteColor(l, KdocStringTable.gG(), boxFill); }
		A(l, KdocStringTable.gg(), m.BackgroundGradient); A(l, KdocStringTable.gH(), m.Shadow);
		// CollapseChildMargins is written only as true, and a width of 0 is omitted.
		if (m.CollapseChildMargins) { l.WriteBoolean(KdocStringTable.gh(), true); } if (m.Width != 0) { l.WriteNumber(KdocStringTable.gI(), KdocStyleJson.Round(m.Width)); }
		// Alignment uses the same GU key as image alignment, but with a BoxAlignment member name.
		if (m.Alignment != BoxAlignment.Start_x1e6) { l.WriteString(KdocStringTable.GU(), m.Alignment.ToString()); }
		if (m.Spacing != 0) { l.WriteNumber(KdocStringTable.Fo(), KdocStyleJson.Round(m.Spacing)); }
		a(l, m);
	}
	
	/// <summary>Schreibt den Flex-Container in ein geöffnetes Objekt</summary>
	private static void A(Utf8JsonWriter l, KdocFlex m)
	{
		// Flex omits direction, justify and alignment when each equals its start or row default
		// member.
		if (m.Direction != FlexDirection.Zeile_x1e6) { l.WriteString(KdocStringTable.Y(), m.Direction.ToString()); }
		if (m.Justify != FlexJustify.Start_x1e6) { l.WriteString(KdocStringTable.gi(), m.Justify.ToString()); }
		if (m.AlignItems != FlexAlign.Start_x1e6) { l.WriteString(KdocStringTable.gJ(), m.AlignItems.ToString()); }
		// The flex gap uses the Gq key, the same key a connector uses for its gap.
		if (m.Gap != 0) { l.WriteNumber(KdocStringTable.Gq(), KdocStyleJson.Round(m.Gap)); }
	}
	
	/// <summary>Schreibt das Spalten- und Zeilen-Maß in ein geöffnetes Objekt</summary>
	private static void A(Utf8JsonWriter l, KdocGrid m)
	{
		// The column track array is always written, even with no tracks. Each track always writes
		// its rounded value and marks fraction tracks with true only.
		l.WriteStartArray(KdocStringTable.Fp()); foreach (KdocGridTrack track in m.Columns) { l.WriteStartObject()
			; if (track.IsFraction) { l.WriteBoolean(KdocStringTable.gj(), true); } l.WriteNumber(KdocStringTable.V(), KdocStyleJson.Round(track.Value)); l.WriteEndObject(); } l.WriteEndArray()
			; if (m.ColumnGap != 0) { l.WriteNumber(KdocStringTable.GW(), KdocStyleJson.Round(m.ColumnGap)); }
		// Row and column gaps are omitted at 0.
		if (m.RowGap != 0) { l.WriteNumber(KdocStringTable.gK(), KdocStyleJson.Round(m.RowGap)); }
	}
	
	/// <summary>Schreibt das Initial in ein geöffnetes Objekt</summary>
	private static void A(Utf8JsonWriter l, KdocDropCap m)
	{
		// Text and line count are always written; CharacterCount defaults to 1 and is written only
		// when it differs.
		l.WriteString(KdocStringTable.B(), m.Text); l.WriteNumber(KdocStringTable.gk(), m.LineCount); if (m.CharacterCount != 1) { l.WriteNumber(KdocStringTable.gL(), m.CharacterCount); }
		KdocStyleJson.WriteTextStyle(l, KdocStringTable.b(), m.Style); if (m.InitialColor is { } dropCapFill) { KdocStyleJson.WriteColor(l, KdocStringTable.gl(), dropCapFill); }
	}
	
	/// <summary>Schreibt den Farbraum als Feld-Objekt <em>name</em>: <c>{Art, Name}</c>/<c>{Art, Werkzeugfarben, Farben}</c>.</summary>
	private static void A(Utf8JsonWriter l, string m, KdocColorSpace? space)
	{
		// A null colour space writes no key at all, so callers can pass optional spaces without
		// checking.
		if (space is null) { return; }
		// The kind is always written. The Section kind adds only a name; every other kind writes a
		// colorant name array plus an array of solids, each solid being an inner array of rounded
		// components.
		l.WriteStartObject(m); l.WriteString(KdocStringTable.M(), space.Kind.ToString()); if (space.Kind == ColorSpaceKind.Section)
		{
			l.WriteString(KdocStringTable.X(), space.Name);
		}
		else { l.WriteStartArray(KdocStringTable.gM()); foreach (string name in space.Colorants) { l.WriteStringValue(name); } l.WriteEndArray()
			; l.WriteStartArray(KdocStringTable.gm()); foreach (IReadOnlyList<double> solid in space.Solids) { l.WriteStartArray(); foreach (double value in solid) { l.WriteNumberValue(KdocStyleJson.Round(value)); } l.WriteEndArray(); } l.WriteEndArray(); }
		// Closes the object opened under the caller's key m, whichever branch ran.
		l.WriteEndObject();
	}
	
	/// <summary>Schreibt den Verlauf als Feld-Objekt <em>name</em>.</summary>
	private static void A(Utf8JsonWriter l, string m, KdocGradient gradient)
	{
		// A null gradient writes no key, like the colour-space overload.
		if (gradient is null) { return; }
		// Radial gradients write a flag and a radius in place of the start point; linear ones
		// write StartX and StartY. The end point is written in both cases.
		l.WriteStartObject(m); if (gradient.Radial) { l.WriteBoolean(KdocStringTable.gN(), true); l.WriteNumber(KdocStringTable.gn(), KdocStyleJson.Round(gradient.Radius)); }
		else { l.WriteNumber(KdocStringTable.gO(), KdocStyleJson.Round(gradient.StartX)); l.WriteNumber(KdocStringTable.go(), KdocStyleJson.Round(gradient.StartY)); }
		// The nested colour space uses the same skip-on-null rule. Each stop writes its position
		// and colour components, and the stop array is written even when empty.
		l.WriteNumber(KdocStringTable.gP(), KdocStyleJson.Round(gradient.EndX)); l.WriteNumber(KdocStringTable.gp(), KdocStyleJson.Round(gradient.EndY))
			; A(l, KdocStringTable.gQ(), gradient.ColorSpace); l.WriteStartArray(KdocStringTable.gq()); foreach (KdocColorStop stop in gradient.Stops) { l.WriteStartObject(); l.WriteNumber(KdocStringTable.gR(), KdocStyleJson.Round(stop.Position)); KdocStyleJson.WriteColor(l, KdocStringTable.t(), stop.Components); l.WriteEndObject(); } l.WriteEndArray()
			; if (!gradient.ExtendStart) { l.WriteBoolean(KdocStringTable.gr(), false); } if (!gradient.ExtendEnd) { l.WriteBoolean(KdocStringTable.gS(), false); } A(l, gradient)
			; l.WriteEndObject();
	}
	
	/// <summary>Schreibt die zusätzlichen Verlaufsfelder: Pfad, Deckkraft-Stopps und Platzierung.</summary>
	private static void A(Utf8JsonWriter l, KdocGradient m)
	{
		// LinearLight, PathRotation and RingsRotate are written only when a Path exists;
		// LinearLight and RingsRotate are written only as false, and PathRotation only when
		// non-zero.
		string pattern = m.Path; if (pattern is not null) { l.WriteString(KdocStringTable.ga(), pattern); if (!m.LinearLight) { l.WriteBoolean(KdocStringTable.gs(), false); }
			if (m.PathRotation != 0) { l.WriteNumber(KdocStringTable.gT(), KdocStyleJson.Round(m.PathRotation)); } if (!m.RingsRotate) { l.WriteBoolean(KdocStringTable.gt(), false); } } if (m.OpacityStops is { Count: > 0 } opacity)
		{ l.WriteStartArray(KdocStringTable.gU()); foreach (OpacityStop stop in opacity) { l.WriteStartObject(); l.WriteNumber(KdocStringTable.gR(), KdocStyleJson.Round(stop.Position)); l.WriteNumber(KdocStringTable.Fc(), KdocStyleJson.Round(stop.Opacity)); l.WriteEndObject(); } l.WriteEndArray(); }
		// Placement writes centre and size unconditionally, rotation only when non-zero, and
		// mirroring only as true.
		if (m.Placement is { } placement) { l.WriteStartObject(KdocStringTable.gu()); l.WriteNumber(KdocStringTable.gV(), KdocStyleJson.Round(placement.CenterX)); l.WriteNumber(KdocStringTable.gv(), KdocStyleJson.Round(placement.CenterY)); l.WriteNumber(KdocStringTable.Fn(), KdocStyleJson.Round(placement.Width)); l.WriteNumber(KdocStringTable.FO(), KdocStyleJson.Round(placement.Height)); if (placement.RotationDegrees != 0) { l.WriteNumber(KdocStringTable.FD(), KdocStyleJson.Round(placement.RotationDegrees)); } if (placement.Mirrored) { l.WriteBoolean(KdocStringTable.gW(), true); } l.WriteEndObject(); }
	}
	
	/// <summary>Liest die Verlaufsfelder, die <see cref="A(Utf8JsonWriter, KdocGradient)"/> schreibt.</summary>
	private static void A(KdocJson l, KdocGradient m)
	{
		// Path is kept only when it equals one of three KdocStringTable values; anything else
		// becomes null. LinearLight and RingsRotate default to true, matching the writer, which
		// emits only false. A non-finite rotation becomes 0. Opacity stops with a non-finite
		// position or opacity are dropped, and fewer than two survivors clear the list. A
		// placement block defaults to centre 0.5/0.5, size 1×1, no rotation, not mirrored; any
		// non-finite value, or a width or height ≤ 0, yields null. For example, width 0 discards
		// the placement.
		string pattern = l.String(KdocStringTable.ga(), null); m.Path = pattern == KdocStringTable.BG() || pattern == KdocStringTable.Bg() || pattern == KdocStringTable.BH() ? l.String(KdocStringTable.ga(), null) : null; m.LinearLight = l.Boolean(KdocStringTable.gs(), true)
			; double rotation = l.Number(KdocStringTable.gT(), 0); m.PathRotation = double.IsFinite(rotation) ? rotation : 0; m.RingsRotate = l.Boolean(KdocStringTable.gt(), true)
			; var opacity = l.Items(KdocStringTable.gU()).Select(obj => new OpacityStop(obj.Number(KdocStringTable.gR(), double.NaN), obj.Number(KdocStringTable.Fc(), double.NaN))).Where(stop => double.IsFinite(stop.Position) && double.IsFinite(stop.Opacity)).ToList()
			; m.OpacityStops = opacity.Count >= 2 ? opacity : null; var placementBlock = l.Child(KdocStringTable.gu()); if (placementBlock.Exists && !placementBlock.IsNull)
		{ GradientPlacement placement = new(placementBlock.Number(KdocStringTable.gV(), 0.5), placementBlock.Number(KdocStringTable.gv(), 0.5), placementBlock.Number(KdocStringTable.Fn(), 1), placementBlock.Number(KdocStringTable.FO(), 1), placementBlock.Number(KdocStringTable.FD(), 0), placementBlock.Boolean(KdocStringTable.gW(), false))
			; bool solid = double.IsFinite(placement.CenterX) && double.IsFinite(placement.CenterY) && double.IsFinite(placement.RotationDegrees) && double.IsFinite(placement.Width) && double.IsFinite(placement.Height); m.Placement = solid && placement.Width > 0 && placement.Height > 0 ? placement : null; }
	}
	
	/// <summary>Schreibt die Flächenfüllungen als Array <em>name</em>.</summary>
	private static void A(Utf8JsonWriter l, string m, List<KdocAreaFill> areaFills)
	{
		// An empty list writes no key, so an absent key means no area fills.
		if (areaFills.Count == 0) { return; }
		// Each fill always writes its index; the colour is written only when present, and the
		// gradient goes through the named gradient overload, which skips null.
		l.WriteStartArray(m); foreach (KdocAreaFill fill in areaFills) { l.WriteStartObject(); l.WriteNumber(KdocStringTable.T(), fill.Index); if (fill.Color is { } areaColor) { KdocStyleJson.WriteColor(l, KdocStringTable.t(), areaColor); } A(l, KdocStringTable.gw(), fill.Gradient); l.WriteEndObject(); }
		l.WriteEndArray();
	}
}
