/*
 * Deduplicates and builds PDF form XObjects for two kinds of resource: references to a page of an
 * external file, and soft masks. Each registry maps a key derived from its input to an entry with
 * a sequential resource name, so registering equal input again returns the first entry. The static
 * BuildFormXObject of each registry then turns an entry into a form stream, Flate-compressed when
 * asked. ScreenAnnotation only carries a rectangle, media bytes, a MIME type and a title.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

public readonly record struct ReferenceXObject(string ResourceName, string FileName,
                    int TargetPage, double X, double Y,
                    double Width, double Height, int PageIndex);
public sealed record ReferenceXObjectEntry(
                    string ResourceName,
                    string FileName,
                    int TargetPage,
                    double Width,
                    double Height);
public sealed class ReferenceXObjectRegistry
{
    private readonly Dictionary<string, ReferenceXObjectEntry> entries =
                    new(StringComparer.Ordinal);

    /// <summary>
    /// A new list is built on each read, so later registrations do not change a list already
    /// returned.
    /// </summary>
    public IReadOnlyList<ReferenceXObjectEntry> Entries =>
                    [.. entries.Values];


    public ReferenceXObjectEntry Register(string fileName, int targetPage, double width, double height)
    {
        // Sizes are rounded to three decimals in the key, so widths 100 and 100.0004 share one
        // entry, which keeps the size passed first.
        string key = string.Create(CultureInfo.InvariantCulture,
                        $"{fileName}|{targetPage}|{width:0.###}|{height:0.###}");
        if (entries.TryGetValue(key, out ReferenceXObjectEntry? existing))
            return existing;

        // Entries are never removed, so names derived from the count (REF1, REF2, …) stay unique.
        ReferenceXObjectEntry entry = new($"REF{entries.Count + 1}",
            fileName, targetPage, width, height);
        entries[key] = entry;
        return entry;
    }


    public static PdfStream BuildFormXObject(
             ReferenceXObjectEntry entry, bool compress)
    {
        ArgumentNullException.ThrowIfNull(entry);
        double width = entry.Width, height = entry.Height;
        // The rectangle is inset by half a unit so the 0.75-wide black stroke stays inside the
        // BBox: width 200 draws from 0.5 to 199.5. q and Q keep the stroke settings from leaking
        // out.
        string ops = string.Create(CultureInfo.InvariantCulture,
                    $"q 0.75 w 0 0 0 RG 0.5 0.5 {width - 1d:0.###} {height - 1d:0.###} re S Q");

        byte[] content = Encoding.Latin1.GetBytes(ops);
        // The Ref entry names the external file and page; TargetPage is one-based here and stored
        // zero-based, so page 3 becomes 2.
        PdfDictionary dictionary = new()
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["FormType"] = new PdfInteger(1),
            ["BBox"] = new PdfArray
            {
                new PdfReal(0d), new PdfReal(0d), new PdfReal(width), new PdfReal(height)
            },
            ["Resources"] = new PdfDictionary(),
            ["Ref"] = new PdfDictionary
            {
                ["F"] = new PdfDictionary
                {
                    ["Type"] = new PdfName("Filespec"),
                    ["F"] = new PdfString(PdfText.EncodeString(entry.FileName), false),
                    ["UF"] = new PdfString(PdfText.EncodeString(entry.FileName), false)
                },

                ["Page"] = new PdfInteger(entry.TargetPage - 1)
            }
        };
        return compress
            ? FlateEncoder.CompressStream(dictionary, content) :
                    new PdfStream(dictionary, content);
    }
}
public sealed class ScreenAnnotation
{
    /// <summary>
    /// Corners are stored as given, without ordering checks, and the media array is kept as passed
    /// rather than copied.
    /// </summary>
    public ScreenAnnotation(double llx, double lly, double urx, double ury, byte[] media, string mimeType, string title)
    {
        Llx = llx;
        Lly = lly;
        Urx = urx;
        Ury = ury;
        Media = media;
        MimeType = mimeType;
        Title = title;
    }


    public double Llx { get; }
    public double Lly { get; }
    public double Urx { get; }
    public double Ury { get; }
    public byte[] Media { get; }
    public string MimeType { get; }
    public string Title { get; }
}
public sealed record SoftMaskEntry(
                string ResourceName,
                SoftMask Mask);
public sealed class SoftMaskRegistry
{
    public const string None = "None";
    private readonly Dictionary<string, SoftMaskEntry> entries =
                new(StringComparer.Ordinal);
    public IReadOnlyList<SoftMaskEntry> Entries =>
                     [.. entries.Values];
    public SoftMaskEntry Register(SoftMask mask)
    {
        ArgumentNullException.ThrowIfNull(mask);
        string key = CreateKey(mask);
        if (entries.TryGetValue(key, out SoftMaskEntry? existing))
            return existing;

        // As with the reference registry, names run SM1, SM2, … in registration order.
        SoftMaskEntry entry = new(
            $"SM{entries.Count + 1}",
            mask);
        entries[key] = entry;
        return entry;
    }

    public static PdfStream BuildFormXObject(
         SoftMaskEntry entry, bool compress)
    {
        ArgumentNullException.ThrowIfNull(entry);
        SoftMask mask = entry.Mask;

        // The form is declared a transparency group in DeviceGray, the form a soft mask draws its
        // values from.
        PdfDictionary dictionary = new()
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["FormType"] = new PdfInteger(1),
            ["BBox"] = new PdfArray([
                new PdfReal(0d),
                new PdfReal(0d),
                new PdfReal(mask.Width),
                new PdfReal(mask.Height)
            ]),
            ["Group"] = new PdfDictionary
            {
                ["Type"] = new PdfName("Group"),
                ["S"] = new PdfName("Transparency"),
                ["CS"] = new PdfName("DeviceGray")
            },
            ["Resources"] = new PdfDictionary()
        };

        return compress
            ? FlateEncoder.CompressStream(dictionary, MusterPdf.PdfContent(mask))
            : new(dictionary, MusterPdf.PdfContent(mask));
    }

    private static string CreateKey(SoftMask mask)
    {
        unchecked
        {
            // A 32-bit FNV-1a hash over the rendered mask content, combined with type, size and
            // byte length, so two masks share an entry only if all of these match.
            uint hash = 2166136261u;
            foreach (byte value in MusterPdf.PdfContent(mask))
                hash = (hash ^ value) * 16777619u;
            return string.Create(CultureInfo.InvariantCulture,
                        $"{(int)mask.Type}|{mask.Width:0.###}|{mask.Height:0.###}|{MusterPdf.PdfContent(mask).Length}|{hash}");
        }
    }
}
