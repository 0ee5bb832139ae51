namespace AlnoTo.Layout;

/// <summary>
/// <para lang="de">Beschreibt ein einzelnes XML-Element einer IDML-Spread- oder
/// Story-Datei: seinen Tag, seinen Elternknoten, die IDs des umgebenden
/// Rahmens, seine Quellposition und seine Attribute.</para>
/// <para lang="en">Describes a single XML element within an IDML spread or
/// story part: its tag, its parent, the IDs of the enclosing frame, its source
/// position and its attributes.</para>
/// </summary>
/// <method name="C#">
/// <arg name="Self">
/// <para lang="de">Eigene ID des Elements.</para>
/// <para lang="en">The element's own ID.</para>
/// </arg>
/// <arg name="Tag">
/// <para lang="de">XML-Tag, z. B. PageItem oder Content.</para>
/// <para lang="en">XML tag, e.g. PageItem or Content.</para>
/// </arg>
/// <arg name="Parent">
/// <para lang="de">ID des Elternknotens.</para>
/// <para lang="en">Parent element ID.</para>
/// </arg>
/// <arg name="ContentKind">
/// <para lang="de">Vom Tag abgeleitete semantische Rolle.</para>
/// <para lang="en">Semantic role derived from the tag.</para>
/// </arg>
/// <arg name="ContentFrame">
/// <para lang="de">ID des nächsten umgebenden PageItem/Group-Frames für Content/Change.</para>
/// <para lang="en">Nearest enclosing PageItem/Group frame ID for content/change elements.</para>
/// </arg>
/// <arg name="HostFrame">
/// <para lang="de">ID des nächsten umgebenden Frames; null bei Stories.</para>
/// <para lang="en">Nearest enclosing frame ID; null for stories.</para>
/// </arg>
/// <arg name="Offset">
/// <para lang="de">0-basierter Quelloffset im Textpart.</para>
/// <para lang="en">0-based source offset within the text part.</para>
/// </arg>
/// <arg name="Length">
/// <para lang="de">Länge des Quellelements in Zeichen.</para>
/// <para lang="en">Length of the source element in characters.</para>
/// </arg>
/// </method>
public sealed class IdmlXmlElementInfo
{
    /// <summary>
    /// <para lang="de">Eigene ID des Elements.</para>
    /// <para lang="en">The element's own ID.</para>
    /// </summary>
    public string? Self { get; set; } = string.Empty;

    /// <summary>
    /// <para lang="de">XML-Tag, z. B. PageItem oder Content.</para>
    /// <para lang="en">XML tag, e.g. PageItem or Content.</para>
    /// </summary>
    public string Tag { get; set; } = string.Empty;

    /// <summary>
    /// <para lang="de">ID des Elternknotens.</para>
    /// <para lang="en">Parent element ID.</para>
    /// </summary>
    public string? Parent { get; set; }

    /// <summary>
    /// <para lang="de">Vom Tag abgeleitete semantische Rolle.</para>
    /// <para lang="en">Semantic role derived from the tag.</para>
    /// </summary>
    public IdmlXmlContentKind ContentKind { get; set; }

    /// <summary>
    /// <para lang="de">ID des nächsten umgebenden PageItem/Group-Frames für Content/Change.</para>
    /// <para lang="en">Nearest enclosing PageItem/Group frame ID for content/change elements.</para>
    /// </summary>
    public string? ContentFrame { get; set; }

    /// <summary>
    /// <para lang="de">ID des nächsten umgebenden Frames; null bei Stories.</para>
    /// <para lang="en">Nearest enclosing frame ID; null for stories.</para>
    /// </summary>
    public string? HostFrame { get; set; }

    /// <summary>
    /// <para lang="de">0-basierter Quelloffset im Textpart.</para>
    /// <para lang="en">0-based source offset within the text part.</para>
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// <para lang="de">Länge des Quellelements in Zeichen.</para>
    /// <para lang="en">Length of the source element in characters.</para>
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// <para lang="de">Alle Attribute des Elements in Quellreihenfolge.</para>
    /// <para lang="en">All element attributes in source order.</para>
    /// </summary>
    public List<IdmlXmlAttributeInfo> Attributes { get; } = [];
}
