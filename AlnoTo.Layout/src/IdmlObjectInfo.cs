namespace AlnoTo.Layout;

/// <summary>
/// <para lang="de">Strukturelle IDML-Informationen einer vom Parser erzeugten
/// ContentRegion: die Angaben des Rahmens, zu dem die Region gehört.</para>
/// <para lang="en">Structural IDML information of a parser-produced ContentRegion:
/// the details of the frame the region belongs to.</para>
/// </summary>
/// <method name="C#">
/// <arg name="Self">
/// <para lang="de">`Self`-ID des Rahmens, dem die Region gehört.</para>
/// <para lang="en">`Self` ID of the frame this region belongs to.</para>
/// </arg>
/// <arg name="StoryId">
/// <para lang="de">`ParentStory`-ID des Rahmens.</para>
/// <para lang="en">The frame's `ParentStory` ID.</para>
/// </arg>
/// <arg name="PreviousTextFrame">
/// <para lang="de">`PreviousTextFrame` des Rahmens ("n" oder eine ID).</para>
/// <para lang="en">Frame's `PreviousTextFrame` ("n" or an ID).</para>
/// </arg>
/// <arg name="NextTextFrame">
/// <para lang="de">`NextTextFrame` des Rahmens ("n" oder eine ID).</para>
/// <para lang="en">Frame's `NextTextFrame` ("n" or an ID).</para>
/// </arg>
/// <arg name="ParagraphStyle">
/// <para lang="de">Angewendeter Absatzstil der Region.</para>
/// <para lang="en">Applied paragraph style of the region.</para>
/// </arg>
/// <arg name="TextColumnCount">
/// <para lang="de">Spaltenanzahl des Rahmens; 1, wenn nicht gesetzt.</para>
/// <para lang="en">The frame's column count; 1 when not set.</para>
/// </arg>
/// <arg name="AppliedConditions">
/// <para lang="de">`AppliedCondition`-Refs des Rahmens.</para>
/// <para lang="en">The frame's `AppliedCondition` refs.</para>
/// </arg>
/// <arg name="ObjectStyle">
/// <para lang="de">`AppliedObjectStyle`-Ref des Rahmens.</para>
/// <para lang="en">The frame's `AppliedObjectStyle` ref.</para>
/// </arg>
/// <arg name="TextWrapModeName">
/// <para lang="de">Name des `TextWrapMode` des Rahmens.</para>
/// <para lang="en">Name of the frame's `TextWrapMode`.</para>
/// </arg>
/// <arg name="TextWrapSideName">
/// <para lang="de">Name der `TextWrapSide` des Rahmens.</para>
/// <para lang="en">Name of the frame's `TextWrapSide`.</para>
/// </arg>
/// <arg name="LinkUri">
/// <para lang="de">Hyperlink-Ziel-URI der Region.</para>
/// <para lang="en">Hyperlink destination URI of the region.</para>
/// </arg>
/// </method>
public sealed class IdmlObjectInfo
{
    /// <summary>
    /// <para lang="de">`Self`-ID des Rahmens, dem die Region gehört.</para>
    /// <para lang="en">`Self` ID of the frame this region belongs to.</para>
    /// </summary>
    public string? Self { get; set; }

    /// <summary>
    /// <para lang="de">`ParentStory`-ID des Rahmens.</para>
    /// <para lang="en">The frame's `ParentStory` ID.</para>
    /// </summary>
    public string? StoryId { get; set; }

    /// <summary>
    /// <para lang="de">`PreviousTextFrame` des Rahmens ("n" oder eine ID).</para>
    /// <para lang="en">Frame's `PreviousTextFrame` ("n" or an ID).</para>
    /// </summary>
    public string? PreviousTextFrame { get; set; }

    /// <summary>
    /// <para lang="de">`NextTextFrame` des Rahmens ("n" oder eine ID); analog zu
    /// `PreviousTextFrame`.</para>
    /// <para lang="en">Frame's `NextTextFrame` ("n" or an ID); analogous to
    /// `PreviousTextFrame`.</para>
    /// </summary>
    public string? NextTextFrame { get; set; }

    /// <summary>
    /// <para lang="de">Angewendeter Absatzstil der Region.</para>
    /// <para lang="en">Applied paragraph style of the region.</para>
    /// </summary>
    public string? ParagraphStyle { get; set; }

    /// <summary>
    /// <para lang="de">Spaltenanzahl des Rahmens; 1, wenn nicht gesetzt.</para>
    /// <para lang="en">The frame's column count; 1 when not set.</para>
    /// </summary>
    public int TextColumnCount { get; set; } = 1;

    /// <summary>
    /// <para lang="de">`AppliedCondition`-Refs des Rahmens.</para>
    /// <para lang="en">The frame's `AppliedCondition` refs.</para>
    /// </summary>
    public List<string> AppliedConditions { get; } = [];

    /// <summary>
    /// <para lang="de">`AppliedObjectStyle`-Ref des Rahmens.</para>
    /// <para lang="en">The frame's `AppliedObjectStyle` ref.</para>
    /// </summary>
    public string? ObjectStyle { get; set; }

    /// <summary>
    /// <para lang="de">Name des `TextWrapMode` des Rahmens.</para>
    /// <para lang="en">Name of the frame's `TextWrapMode`.</para>
    /// </summary>
    public string? TextWrapModeName { get; set; }

    /// <summary>
    /// <para lang="de">Name der `TextWrapSide` des Rahmens.</para>
    /// <para lang="en">Name of the frame's `TextWrapSide`.</para>
    /// </summary>
    public string? TextWrapSideName { get; set; }

    /// <summary>
    /// <para lang="de">Hyperlink-Ziel-URI der Region.</para>
    /// <para lang="en">Hyperlink destination URI of the region.</para>
    /// </summary>
    public string? LinkUri { get; set; }

    /// <summary>
    /// <para lang="de">`true`, wenn keine Angabe gesetzt ist.</para>
    /// <para lang="en">`true` when no information is set.</para>
    /// </summary>
    public bool IsEmpty =>
        Self is null &&
        StoryId is null &&
        PreviousTextFrame is null &&
        NextTextFrame is null &&
        ParagraphStyle is null &&
        TextColumnCount <= 1 &&
        AppliedConditions.Count == 0 &&
        ObjectStyle is null &&
        TextWrapModeName is null &&
        TextWrapSideName is null &&
        LinkUri is null;
}
