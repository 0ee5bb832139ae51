using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Placeholder that anchors a partial instance to a flow position, holding the template name
/// and its arguments. It takes up its frame size and draws nothing.
/// </summary>
public sealed class PartialInstance : LayoutObject
{
    private readonly string _templateName;
    private readonly IReadOnlyDictionary<string, string> _arguments;

    public PartialInstance(string templateName, IReadOnlyDictionary<string, string>? arguments = null)
    {
        _templateName = templateName ?? throw new ArgumentNullException(nameof(templateName));
        // The arguments are copied, so later changes to the caller's dictionary do not reach this
        // instance or its clones. A null argument gives an empty map.
        _arguments = arguments == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(arguments);
    }

    public string TemplateName => _templateName;
    public IReadOnlyDictionary<string, string> Arguments => _arguments;

    public override LayoutObject Clone()
    {
        PartialInstance clone = new(TemplateName, Arguments);
        CopyBaseTo(clone);
        return clone;
    }

    /// <summary>
    /// Reports its own frame size regardless of the available space.
    /// </summary>
    public override LayoutResult Layout(Size available) =>
        new(FrameSize, FrameSize);

    public override void Draw(IZeichenflaeche canvas, double originX, double originY) { }
}
