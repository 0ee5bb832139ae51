/*
 * Defines the overflow rule's cases as internal sealed records nested in the abstract base, so
 * code outside the assembly sees only the base type.
 */
namespace AlnoTo.Layout.Vorlagen
{
	/// <summary>
	/// Regel fuer den Umgang mit ueberlaufendem Text.
	/// </summary>
	public abstract partial record UeberlaufRegel
	{
		internal sealed record ClipOverflowRule : UeberlaufRegel;

		internal sealed record ReportingRule : UeberlaufRegel;

		internal sealed record HideOverflowRule : UeberlaufRegel;

		/// <summary>
		/// Record equality compares Value, so two follow-page rules with equal strings count as the
		/// same rule.
		/// </summary>
		internal sealed record FollowPageRule(string Value) : UeberlaufRegel;

		internal sealed record StyledTextRule(string Value, TextStyle Style) : UeberlaufRegel;
	}
}
