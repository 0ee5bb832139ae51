/*
 * Holds the stylesheet of the photo overview page as one CSS string: a responsive grid of
 * captioned images on a dark page.
 */
namespace Wellavik.PDFTools.PhotoRendering;

/// <summary>Das Rastergeruest der Uebersichtsseite.</summary>
public static class PhotoGallery
{
    /// <summary>
    /// Grid columns fill the width at 220px or more each, and the light-scheme media query
    /// recolours only the page and the captions.
    /// </summary>
    private const string Stil =
        "body{font-family:sans-serif;margin:0;padding:1.5rem;background:#111;color:#eee}\r\nh1{font-size:1.4rem;font-weight:normal;margin:0 0 1.5rem}\r\n.raster{display:grid;grid-template-columns:repeat(auto-fill,minmax(220px,1fr));gap:1rem}\r\nfigure{margin:0}\r\nimg{width:100%;height:auto;display:block;border-radius:4px}\r\nfigcaption{font-size:.85rem;padding-top:.4rem;color:#bbb}\r\na{color:inherit}\r\n@media (prefers-color-scheme: light){body{background:#fff;color:#111}figcaption{color:#555}}";
}
