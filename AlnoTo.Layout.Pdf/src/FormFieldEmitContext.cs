using AlnoTo.Fonts;
using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Kontext fuer den Emit eines Formularwidget-Appearance-Streams: Objektspeicher,
/// Font und die Ressourcen-Allokatoren.
/// </summary>
public sealed class FormFieldEmitContext
{
    /// <summary>
    /// Each entry pairs a reserved reference with a byte provider and size; the providers run only
    /// in Finish.
    /// </summary>
    private readonly List<(PdfReference Ref, Func<byte[]> Bytes, double W, double H)> deferred = new();

    /// <summary>
    /// Erstellt den Emit-Kontext fuer einen Widget-Appearance-Stream.
    /// <paramref name="store"/> haelt alle indirekten Objekte; <paramref name="font"/>
    /// liefert die Schrift, <paramref name="compressStreams"/> steuert die Kompression.
    /// </summary>
    public FormFieldEmitContext(PdfObjectStore store, ResolvedFont font, bool compressStreams)
    {
        Store = store;
        Font = font;
        CompressStreams = compressStreams;
        // Starts at object number zero because the real first number is only known in Finish, from
        // the store's counter.
        Fonts = new FontResourceAllocator(firstObjectNumber: 0);
        ColorSpaces = new ColorSpaceResourceAllocator(store.Add);
        // Registering the primary font here gives it a resource name before any appearance content
        // is rendered.
        FontResourceName = Fonts.NameFor(font.Primary);
    }

    /// <summary>
    /// Objektspeicher fuer indirekte PDF-Objekte: hier werden Appearance-Streams,
    /// Schriftresourcen und Farbraum-Objekte gesammelt.
    /// </summary>
    public PdfObjectStore Store { get; }
    /// <summary>
    /// Aufgeloeste Schrift fuer den Appearance-Stream.
    /// </summary>
    public ResolvedFont Font { get; }
    /// <summary>Resource-Name, unter dem die Primary-Schrift registriert ist.</summary>
    public string FontResourceName { get; }
    /// <summary>
    /// Allokator fuer /Font-Resources im AP-Stream-Dict; liefert
    /// <c>FontResources</c> mit allen hinzugefuegten Schriftobjekten.
    /// </summary>
    public FontResourceAllocator Fonts { get; }
    /// <summary>
    /// Allokator fuer Farbraum-Resources im AP-Stream-Dict.
    /// </summary>
    public ColorSpaceResourceAllocator ColorSpaces { get; }
    /// <summary>
    /// Steuert, ob die AP-Streams komprimiert werden.
    /// </summary>
    public bool CompressStreams { get; }

    /// <summary>
    /// Reserviert eine Objektreferenz fuer einen Appearance-Stream, der erst
    /// in <see cref="Finish"/> gebaut wird. Der Bytes-Provider wird in
    /// <see cref="Finish"/> aufgerufen, nachdem die Fonts feststehen.
    /// </summary>
    public PdfReference DeferAppearance(RenderedAppearance rendered, double width, double height)
        => AppearanceDeferHelper(rendered.ToBytes, width, height);

    /// <summary>
    /// Reserviert eine Objektreferenz fuer einen Appearance-Stream mit bereits
    /// fertigen Content-Bytes; gebaut wird er in <see cref="Finish"/>. Keine
    /// Widget/AS-Bindung — der Aufrufer setzt die Referenz selbst.
    /// </summary>
    public PdfReference DeferAppearance(byte[] content, double width, double height)
    {
        // The lambda holds the same array, so changes to it before Finish appear in the built
        // stream.
        return AppearanceDeferHelper(() => content, width, height);
    }

    private PdfReference AppearanceDeferHelper(Func<byte[]> bytes, double width, double height)
    {
        // The number is reserved now so callers can bind the reference before the stream exists.
        var r = Store.Reserve();
        deferred.Add((r, bytes, width, height));
        return r;
    }

    /// <summary>
    /// Baut die zurueckgehaltenen Widget-Appearance-Streams, nachdem alle
    /// Feld-Appearances die Fonts getroffen haben, und reicht das
    /// komplette Font-/CS-Resource-Dict an alle AP-Form-XObjects weiter.
    /// Liefert die Font-Resources.
    /// </summary>
    public IReadOnlyDictionary<string, PdfObject> Finish()
    {
        // Must run before the extra objects are added, so the font objects are numbered after
        // everything the store already holds.
        Fonts.SetFirstObjectNumber(Store.NextNumber);
        var all = Fonts.FontResources;
        foreach (var (id, obj) in Fonts.ExtraObjects)
        {
            Store.AddWithId(id, obj);
        }

        // Moves the store's counter to the allocator's next number, past the font object numbers.
        Store.SeedNextNumber(Fonts.NextObjectNumber);

        var allColorSpaces = ColorSpaces.ColorSpaceResources;
        foreach (var d in deferred)
        {
            // Every deferred stream gets the same complete font and colour-space dictionaries,
            // including fonts registered by later fields.
            Store.Set(d.Ref, PdfDocumentBuilder.MaybeCompressApStream(
                AppearanceStreamBuilder.BuildFormXObject(d.Bytes(), d.W, d.H, all, null, allColorSpaces), CompressStreams));
        }

        return all;
    }
}
