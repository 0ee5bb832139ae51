using System;
using AlnoTo.Text.Satz;

namespace FontShaping2;

/// <summary>
/// The lookup-type dispatch of <see cref="LayoutShaper"/>: GPOS type 1 (single adjustment), 4
/// (mark-to-base), 6 (mark-to-mark) and 8 (chained context). Extension lookups (type 9) already
/// carry their wrapped type from Load. Other types apply nothing, so the next subtable is tried.
/// </summary>
internal sealed partial class LayoutShaper
{
	private bool ApplySubtable(ReadOnlySpan<byte> data, int lookupType, int subtable, ShapedGlyph[] seq, int index)
	{
		switch (lookupType)
		{
			case 1:
				return ApplySingleAdjustment(data, subtable, seq, index);
			case 4:
				return this.ApplyMarkToBase(data, subtable, seq, index);
			case 6:
				return this.ApplyMarkToMark(data, subtable, seq, index);
			case 8:
				return this.ApplyChainedContext(data, subtable, seq, index);
			default:
				return false;
		}
	}
}
