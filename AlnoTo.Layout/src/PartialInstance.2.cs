/*
 * A placeholder that stores a template name and its own copy of the arguments, so later changes to
 * the caller's dictionary do not reach it; it draws nothing.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public sealed class PartialInstance : LayoutObject
{
    public PartialInstance(string templateName, IReadOnlyDictionary<string,string>? arguments = null)
    { TemplateName = templateName ?? throw new ArgumentNullException(nameof(templateName)); Arguments = arguments == null ? new Dictionary<string,string>() : new Dictionary<string,string>(arguments); }
    public string TemplateName { get; }
    public IReadOnlyDictionary<string,string> Arguments { get; }
    public override LayoutObject Clone() { var c = new PartialInstance(TemplateName, Arguments); CopyBaseTo(c); return c; }
    /// <summary>
    /// Needed and used size are both the current FrameSize, with no remainder.
    /// </summary>
    public override LayoutResult Layout(Size available) => new(FrameSize, FrameSize);
    public override void Draw(IZeichenflaeche canvas, double originX, double originY) { /* Die Platzhalter-Instanz selbst ist unsichtbar. */ }
}
