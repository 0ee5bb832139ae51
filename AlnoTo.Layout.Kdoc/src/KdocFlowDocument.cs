/*
 * Immutable records for header and footer text at left, centre and right, and for named document
 * fields.
 */
namespace AlnoTo.Layout.Kdoc;

public sealed record KdocRunningText(
	string HeaderLeft,
	string HeaderCenter,
	string HeaderRight,
	string FooterLeft,
	string FooterCenter,
	string FooterRight);

public sealed record KdocDocumentField(
	string Name,
	DocumentFieldKind Kind,
	string Instruction,
	string CachedValue);
