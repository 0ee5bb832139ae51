/*
 * Holds one page's size and its ordered list of painted elements, and offers typed views that
 * filter that list by which element slot is set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.PostScript;

internal sealed class PostScriptRenderedPage
{
    public PostScriptRenderedPage(double width, double height, IReadOnlyList<PostScriptElement> elements)
    {
        Width = width;
        Height = height;
        Elements = elements;
    }
    public double Width { get; }
    public double Height { get; }
    public IReadOnlyList<PostScriptElement> Elements { get; }
    /// <summary>
    /// Each view re-filters Elements on every read and returns a fresh array in list order; an
    /// element with several slots set appears in every matching view.
    /// </summary>
    public IReadOnlyList<PostScriptPaintedPath> Paths => Elements.Where(e => e.Path != null).Select(e => e.Path!).ToArray();
    public IReadOnlyList<PostScriptTextRun> Texts => Elements.Where(e => e.Text != null).Select(e => e.Text!.Value).ToArray();
    public IReadOnlyList<PostScriptImage> Images => Elements.Where(e => e.Image != null).Select(e => e.Image!).ToArray();
    public IReadOnlyList<PostScriptShading> Shadings => Elements.Where(e => e.Shading != null).Select(e => e.Shading!).ToArray();
    public IReadOnlyList<PostScriptMeshShading> Meshes => Elements.Where(e => e.Mesh != null).Select(e => e.Mesh!).ToArray();
}
