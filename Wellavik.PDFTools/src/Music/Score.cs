namespace Wellavik.PDFTools.Music;

/// <summary>
/// Die hoechste Organisationsebene einer Partitur: Metadaten und Stimmen.</summary>
/// <remarks>
/// Die Stimmen stehen in der Reihenfolge der Partitur.</remarks>
public sealed class Score
{
    /// <summary>Der Titel der Partitur; leer, sofern nicht angegeben.</summary>
    public string Title
    {
        get;
        init;
    } = string.Empty;

    /// <summary>Der Komponist; leer, sofern nicht angegeben.</summary>
    public string Composer
    {
        get;
        init;
    } = string.Empty;

    /// <summary>Der Textdichter; leer, sofern nicht angegeben.</summary>
    public string Lyricist
    {
        get;
        init;
    } = string.Empty;

    /// <summary>Der Bearbeiter (Arranger); leer, sofern nicht angegeben.</summary>
    public string Arranger
    {
        get;
        init;
    } = string.Empty;

    /// <summary>Der Copyright-Vermerk; leer, sofern nicht angegeben.</summary>
    public string Copyright
    {
        get;
        init;
    } = string.Empty;

    /// <summary>Die Widmung; leer, sofern nicht angegeben.</summary>
    public string Dedication
    {
        get;
        init;
    } = string.Empty;

    /// <summary>Die Stimmen in Reihenfolge der Partitur; standardmaessig leer.</summary>
    public IList<Part> Parts
    {
        // PartExtractor either selects by index into this list or takes the first part whose name
        // matches, so order and duplicate names matter.
        get;
        init;
    } = [];
}
