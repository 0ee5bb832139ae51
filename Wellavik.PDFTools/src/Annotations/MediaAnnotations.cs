namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Whether a Rich Media annotation activates on user click or when its page opens.
/// </summary>
public enum RichMediaActivationCondition
{
    /// <summary>
    /// OnClick is value zero and therefore the default activation.
    /// </summary>
    OnClick,
    OnPageOpen,
}

/// <summary>
/// Kind of embedded media conveyed in a Rich Media annotation.
/// </summary>
public enum RichMediaKind
{
    Video,
    Audio,
}
