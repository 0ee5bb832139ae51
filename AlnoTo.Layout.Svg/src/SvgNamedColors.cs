/*
 * Resolves CSS color keywords to opaque color paints through a case-insensitive frozen table that
 * is built once, when the type is first used. TryGet looks the name up exactly as given, unpacks
 * the stored 0xRRGGBB integer into three channels scaled to 0..1 and wraps them with SvgPaint.Rgb.
 * A miss yields SvgPaint.None and false. SvgPaintParser calls it last, for paint text that is
 * neither a hex value nor an rgb() function, and turns a miss into an exception.
 */
using System.Collections.Frozen;
using App.Strings;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// CSS named colors — the fixed list of keyword → sRGB triplet mappings.
/// </summary>
public static class SvgNamedColors
{
	/// <summary>
	/// Resolves a color keyword (ASCII case-insensitive per CSS) into an
	/// opaque <see cref="SvgPaintKind.Color"/> paint. <c>false</c> when the
	/// name isn't one of the 148 standard keywords.
	/// </summary>
	public static bool TryGet(string name, out SvgPaint paint)
	{
		// Matching is ordinal and case-insensitive but does no trimming or other normalising, so a
		// name with surrounding or inner spaces misses. SvgPaintParser trims its input before it
		// reaches here.
		if (!s_byName.TryGetValue(name, out var rgb))
		{
			// The out value has to be assigned on every path, and None gives a caller that ignores
			// the false result a paint that draws nothing rather than a null reference.
			paint = SvgPaint.None;
			return false;
		}

		// The table packs red in bits 16-23, green in bits 8-15 and blue in bits 0-7. Each is
		// masked to one byte and divided by 255.0, so 0x12AB34 gives 18/255 = 0.071, 171/255 =
		// 0.671 and 52/255 = 0.204. No alpha is stored, so every result is opaque.
		paint = SvgPaint.Rgb(((rgb >> 16) & 0xFF) / 255.0, ((rgb >> 8) & 0xFF) / 255.0, (rgb & 0xFF) / 255.0);
		return true;
	}

	/// <summary>
	/// Keys come from StringTable calls, and values are 24-bit 0xRRGGBB integers. Some values
	/// appear under more than one key, so different keywords can map to one color. The initializer
	/// assigns through the indexer, which overwrites instead of throwing, so if two calls returned
	/// names that compare equal ignoring case, the later entry would silently win. The comparer is
	/// passed again to ToFrozenDictionary because without it the frozen copy would compare keys
	/// case-sensitively.
	/// </summary>
	private static readonly FrozenDictionary<string, int> s_byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
	{
		[StringTable.CI()] = 0xF0F8FF,
		[StringTable.Ci()] = 0xFAEBD7,
		[StringTable.CJ()] = 0x00FFFF,
		[StringTable.Cj()] = 0x7FFFD4,
		[StringTable.CK()] = 0xF0FFFF,
		[StringTable.Ck()] = 0xF5F5DC,
		[StringTable.CL()] = 0xFFE4C4,
		[StringTable.Cl()] = 0x000000,
		[StringTable.CM()] = 0xFFEBCD,
		[StringTable.Cm()] = 0x0000FF,
		[StringTable.CN()] = 0x8A2BE2,
		[StringTable.Cn()] = 0xA52A2A,
		[StringTable.CO()] = 0xDEB887,
		[StringTable.Co()] = 0x5F9EA0,
		[StringTable.CP()] = 0x7FFF00,
		[StringTable.Cp()] = 0xD2691E,
		[StringTable.CQ()] = 0xFF7F50,
		[StringTable.Cq()] = 0x6495ED,
		[StringTable.CR()] = 0xFFF8DC,
		[StringTable.Cr()] = 0xDC143C,
		[StringTable.CS()] = 0x00FFFF,
		[StringTable.Cs()] = 0x00008B,
		[StringTable.CT()] = 0x008B8B,
		[StringTable.Ct()] = 0xB8860B,
		[StringTable.CU()] = 0xA9A9A9,
		[StringTable.Cu()] = 0x006400,
		[StringTable.CV()] = 0xA9A9A9,
		[StringTable.Cv()] = 0xBDB76B,
		[StringTable.CW()] = 0x8B008B,
		[StringTable.Cw()] = 0x556B2F,
		[StringTable.CX()] = 0xFF8C00,
		[StringTable.Cx()] = 0x9932CC,
		[StringTable.CY()] = 0x8B0000,
		[StringTable.Cy()] = 0xE9967A,
		[StringTable.CZ()] = 0x8FBC8F,
		[StringTable.Cz()] = 0x483D8B,
		[StringTable.cA()] = 0x2F4F4F,
		[StringTable.ca()] = 0x2F4F4F,
		[StringTable.cB()] = 0x00CED1,
		[StringTable.cb()] = 0x9400D3,
		[StringTable.cC()] = 0xFF1493,
		[StringTable.cc()] = 0x00BFFF,
		[StringTable.cD()] = 0x696969,
		[StringTable.cd()] = 0x696969,
		[StringTable.cE()] = 0x1E90FF,
		[StringTable.ce()] = 0xB22222,
		[StringTable.cF()] = 0xFFFAF0,
		[StringTable.cf()] = 0x228B22,
		[StringTable.cG()] = 0xFF00FF,
		[StringTable.cg()] = 0xDCDCDC,
		[StringTable.cH()] = 0xF8F8FF,
		[StringTable.ch()] = 0xFFD700,
		[StringTable.cI()] = 0xDAA520,
		[StringTable.ci()] = 0x808080,
		[StringTable.cJ()] = 0x008000,
		[StringTable.cj()] = 0xADFF2F,
		[StringTable.cK()] = 0x808080,
		[StringTable.ck()] = 0xF0FFF0,
		[StringTable.cL()] = 0xFF69B4,
		[StringTable.cl()] = 0xCD5C5C,
		[StringTable.cM()] = 0x4B0082,
		[StringTable.cm()] = 0xFFFFF0,
		[StringTable.cN()] = 0xF0E68C,
		[StringTable.cn()] = 0xE6E6FA,
		[StringTable.cO()] = 0xFFF0F5,
		[StringTable.co()] = 0x7CFC00,
		[StringTable.cP()] = 0xFFFACD,
		[StringTable.cp()] = 0xADD8E6,
		[StringTable.cQ()] = 0xF08080,
		[StringTable.cq()] = 0xE0FFFF,
		[StringTable.cR()] = 0xFAFAD2,
		[StringTable.cr()] = 0xD3D3D3,
		[StringTable.cS()] = 0x90EE90,
		[StringTable.cs()] = 0xD3D3D3,
		[StringTable.cT()] = 0xFFB6C1,
		[StringTable.ct()] = 0xFFA07A,
		[StringTable.cU()] = 0x20B2AA,
		[StringTable.cu()] = 0x87CEFA,
		[StringTable.cV()] = 0x778899,
		[StringTable.cv()] = 0x778899,
		[StringTable.cW()] = 0xB0C4DE,
		[StringTable.cw()] = 0xFFFFE0,
		[StringTable.cX()] = 0x00FF00,
		[StringTable.cx()] = 0x32CD32,
		[StringTable.cY()] = 0xFAF0E6,
		[StringTable.cy()] = 0xFF00FF,
		[StringTable.cZ()] = 0x800000,
		[StringTable.cz()] = 0x66CDAA,
		[StringTable.DA()] = 0x0000CD,
		[StringTable.Da()] = 0xBA55D3,
		[StringTable.DB()] = 0x9370DB,
		[StringTable.Db()] = 0x3CB371,
		[StringTable.DC()] = 0x7B68EE,
		[StringTable.Dc()] = 0x00FA9A,
		[StringTable.DD()] = 0x48D1CC,
		[StringTable.Dd()] = 0xC71585,
		[StringTable.DE()] = 0x191970,
		[StringTable.De()] = 0xF5FFFA,
		[StringTable.DF()] = 0xFFE4E1,
		[StringTable.Df()] = 0xFFE4B5,
		[StringTable.DG()] = 0xFFDEAD,
		[StringTable.Dg()] = 0x000080,
		[StringTable.DH()] = 0xFDF5E6,
		[StringTable.Dh()] = 0x808000,
		[StringTable.DI()] = 0x6B8E23,
		[StringTable.Di()] = 0xFFA500,
		[StringTable.DJ()] = 0xFF4500,
		[StringTable.Dj()] = 0xDA70D6,
		[StringTable.DK()] = 0xEEE8AA,
		[StringTable.Dk()] = 0x98FB98,
		[StringTable.DL()] = 0xAFEEEE,
		[StringTable.Dl()] = 0xDB7093,
		[StringTable.DM()] = 0xFFEFD5,
		[StringTable.Dm()] = 0xFFDAB9,
		[StringTable.DN()] = 0xCD853F,
		[StringTable.Dn()] = 0xFFC0CB,
		[StringTable.DO()] = 0xDDA0DD,
		[StringTable.Do()] = 0xB0E0E6,
		[StringTable.DP()] = 0x800080,
		[StringTable.Dp()] = 0x663399,
		[StringTable.DQ()] = 0xFF0000,
		[StringTable.Dq()] = 0xBC8F8F,
		[StringTable.DR()] = 0x4169E1,
		[StringTable.Dr()] = 0x8B4513,
		[StringTable.DS()] = 0xFA8072,
		[StringTable.Ds()] = 0xF4A460,
		[StringTable.DT()] = 0x2E8B57,
		[StringTable.Dt()] = 0xFFF5EE,
		[StringTable.DU()] = 0xA0522D,
		[StringTable.Du()] = 0xC0C0C0,
		[StringTable.DV()] = 0x87CEEB,
		[StringTable.Dv()] = 0x6A5ACD,
		[StringTable.DW()] = 0x708090,
		[StringTable.Dw()] = 0x708090,
		[StringTable.DX()] = 0xFFFAFA,
		[StringTable.Dx()] = 0x00FF7F,
		[StringTable.DY()] = 0x4682B4,
		[StringTable.Dy()] = 0xD2B48C,
		[StringTable.DZ()] = 0x008080,
		[StringTable.Dz()] = 0xD8BFD8,
		[StringTable.dA()] = 0xFF6347,
		[StringTable.da()] = 0x40E0D0,
		[StringTable.dB()] = 0xEE82EE,
		[StringTable.db()] = 0xF5DEB3,
		[StringTable.dC()] = 0xFFFFFF,
		[StringTable.dc()] = 0xF5F5F5,
		[StringTable.dD()] = 0xFFFF00,
		[StringTable.dd()] = 0x9ACD32,
	}.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
}
