namespace AlnoTo.Layout;

/// <summary>
/// String table of ChartNumberFormat. Its texts are not part of the source: the slot cache <see cref="ctl"/> is
/// never assigned here, so every property throws a NullReferenceException until it is filled.
/// </summary>
internal static class ChartNumberFormatStrings
{
	/// <summary>Texts of this table, one slot per property. Not assigned here.</summary>
	internal static string[] ctl;

	public static string MB => ctl[0];

	public static string MN => ctl[1];

	public static string MS => ctl[2];

	public static string rj => ctl[3];

	public static string MH => ctl[4];

	public static string MW => ctl[5];

	public static string Oc => ctl[6];

	public static string MX => ctl[7];

	public static string MV => ctl[8];

	public static string MY => ctl[9];

	public static string Oa => ctl[10];

	public static string OA => ctl[11];

	public static string Ob => ctl[12];

	public static string OB => ctl[13];

	public static string My => ctl[14];

	public static string MZ => ctl[15];

	public static string MQ => ctl[16];

	public static string OC => ctl[17];

	public static string rw => ctl[18];

	public static string aV => ctl[19];

	public static string OF => ctl[20];

	public static string OG => ctl[21];

	public static string OY => ctl[22];

	public static string aR => ctl[23];

	public static string OH => ctl[24];

	public static string OI => ctl[25];

	public static string OJ => ctl[26];

	public static string Oe => ctl[27];

	public static string OD => ctl[28];

	public static string Od => ctl[29];
}
