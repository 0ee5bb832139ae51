namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Kinds follow TeX category codes: escape, group, math shift, alignment, parameter and active
/// character; no comment kind exists.
/// </summary>
public enum TexTokenKind
{
    /// <summary>\letter+ control word (\section, \begin).</summary>
    ControlWord,

    /// <summary>Single-character control symbol (\%, \&amp;, \\, \_, \,).</summary>
    ControlSymbol,

    /// <summary>Opening group {.</summary>
    BeginGroup,

    /// <summary>Closing group }.</summary>
    EndGroup,

    /// <summary>Inline math shift $ (opens or closes).</summary>
    MathShift,

    /// <summary>Table column separator &amp;.</summary>
    AlignTab,

    /// <summary>Macro parameter reference (#1 through #9).</summary>
    Parameter,

    /// <summary>Active ~ (non-breaking space).</summary>
    ActiveTilde,

    /// <summary>One or more consecutive newlines — TeX \par.</summary>
    ParBreak,

    /// <summary>Contiguous text run.</summary>
    Text,
}
