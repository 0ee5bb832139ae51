/*
 * Immutable record pairing a defined name with its reference string; it can be deconstructed into
 * both values.
 */
namespace AlnoTo.Layout.Office.Xlsx;

public sealed record XlsxDefinedName
{
    public XlsxDefinedName(string Name, string Reference)
    {
        this.Name = Name;
        this.Reference = Reference;
    }

    public string Name { get; init; }

    public string Reference { get; init; }

    public void Deconstruct(out string Name, out string Reference)
    {
        Name = this.Name;
        Reference = this.Reference;
    }
}
