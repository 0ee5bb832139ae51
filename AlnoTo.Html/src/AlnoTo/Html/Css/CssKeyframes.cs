using System.Collections.Generic;

namespace AlnoTo.Html.Css;

/// <summary>
/// One stop on a <c>@keyframes</c> timeline — the declarations applied at a
/// normalised progress offset in [0, 1]. Data only.
/// </summary>
public sealed record CssKeyframe(double Offset, IReadOnlyList<CssDeclaration> Declarations);

/// <summary>
/// An <c>@keyframes</c> block: an ordered list of stops.
/// </summary>
public sealed record CssKeyframesRule(string Name, IReadOnlyList<CssKeyframe> Keyframes);
