/*
 * Holds the name, visibility, printability, lock flag and parent name of an optional content
 * group; all of them can be changed after construction.
 */
namespace AlnoTo.Layout;

/// <summary>
/// PDF-Ebene (Optional Content Group).
/// </summary>
public sealed class PdfLayer
{
    /// <summary>
    /// Locked starts false and ParentName starts null until they are set.
    /// </summary>
    public PdfLayer(string name, bool visible, bool printable = true)
    {
        Name = name;
        Visible = visible;
        Printable = printable;
    }

    public string Name { get; set; }
    public bool Visible { get; set; }
    public bool Printable { get; set; }
    public bool Locked { get; set; }
    public string? ParentName { get; set; }
}
