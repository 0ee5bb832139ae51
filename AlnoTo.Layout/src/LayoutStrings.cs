/*
 * Hands out LayoutDocument's message texts by fixed slot: each getter reads one element of ctl,
 * and the index rises by one per getter in declaration order, from 0 to 41. Nothing is cached or
 * copied, so a call reflects whatever ctl holds at that moment.
 */
namespace AlnoTo.Layout;

/// <summary>
/// String table of LayoutDocument. Its texts are not part of the source: the slot cache <see cref="ctl"/> is
/// never assigned here, so every getter throws a NullReferenceException until it is filled.
/// </summary>
internal static class LayoutStrings
{
	/// <summary>Texts of this table, one slot per getter. Not assigned here.</summary>
	internal static string[] ctl;

	/// <summary>
	/// ctl needs at least 42 elements before use; with a shorter array, the getters past its end
	/// throw IndexOutOfRangeException, while those below still work.
	/// </summary>
	public static string LayerNameRequired()
	{
		return ctl[0];
	}

	public static string OutlineTitleRequired()
	{
		return ctl[1];
	}

	public static string TaggingLanguageRequired()
	{
		return ctl[2];
	}

	public static string MasterNameRequired()
	{
		return ctl[3];
	}

	/// <summary>
	/// The Prefix and Suffix getters here sit in adjacent slots, 4 and 5. Inserting a getter means
	/// renumbering every later slot and the data that fills ctl.
	/// </summary>
	public static string DuplicateMasterPrefix()
	{
		return ctl[4];
	}

	public static string DuplicateMasterSuffix()
	{
		return ctl[5];
	}

	/// <summary>
	/// Slots 6 to 9 form a run of four getters, with MasterChainSeparator at 8 between the cycle
	/// text at 7 and its suffix at 9.
	/// </summary>
	public static string MasterChainPrefix()
	{
		return ctl[6];
	}

	public static string MasterChainCycle()
	{
		return ctl[7];
	}

	public static string MasterChainSeparator()
	{
		return ctl[8];
	}

	public static string MasterChainCycleSuffix()
	{
		return ctl[9];
	}

	public static string MasterChainTooLong()
	{
		return ctl[10];
	}

	public static string MasterChainTooLongSuffix()
	{
		return ctl[11];
	}

	public static string MissingMasterPrefix()
	{
		return ctl[12];
	}

	public static string MissingMasterSuffix()
	{
		return ctl[13];
	}

	public static string MissingBasePrefix()
	{
		return ctl[14];
	}

	/// <summary>
	/// MissingBase uses three slots, 14 to 16, with a Middle part between its prefix and suffix.
	/// </summary>
	public static string MissingBaseMiddle()
	{
		return ctl[15];
	}

	public static string MissingBaseSuffix()
	{
		return ctl[16];
	}

	public static string UnknownOverridePrefix()
	{
		return ctl[17];
	}

	public static string UnknownOverrideSuffix()
	{
		return ctl[18];
	}

	public static string InMasterPrefix()
	{
		return ctl[19];
	}

	public static string InMasterSuffix()
	{
		return ctl[20];
	}

	public static string UnknownHiddenPrefix()
	{
		return ctl[21];
	}

	public static string UnknownHiddenSuffix()
	{
		return ctl[22];
	}

	public static string SpreadMismatchMaster()
	{
		return ctl[23];
	}

	public static string SpreadMismatchIntro()
	{
		return ctl[24];
	}

	public static string SpreadMismatchPage()
	{
		return ctl[25];
	}

	public static string Spread()
	{
		return ctl[26];
	}

	public static string SinglePage()
	{
		return ctl[27];
	}

	public static string SpreadMismatchMasterKind()
	{
		return ctl[28];
	}

	public static string SpreadMismatchEnd()
	{
		return ctl[29];
	}

	public static string SpreadMismatchHint()
	{
		return ctl[30];
	}

	public static string CoverNeedsEmptyDocument()
	{
		return ctl[31];
	}

	public static string StartPageIndexNegative()
	{
		return ctl[32];
	}

	public static string StartNumberTooSmall()
	{
		return ctl[33];
	}

	public static string NothingToRender()
	{
		return ctl[34];
	}

	public static string LinkedFrameNotPlaced()
	{
		return ctl[35];
	}

	public static string PageLimitPrefix()
	{
		return ctl[36];
	}

	public static string PageLimitSuffix()
	{
		return ctl[37];
	}

	public static string NestingTooDeepPrefix()
	{
		return ctl[38];
	}

	public static string NestingTooDeepSuffix()
	{
		return ctl[39];
	}

	public static string NestingTooDeepHint()
	{
		return ctl[40];
	}

	/// <summary>
	/// This is the highest slot, 41, which sets the 42-element minimum.
	/// </summary>
	public static string CannotAppendSelf()
	{
		return ctl[41];
	}
}
