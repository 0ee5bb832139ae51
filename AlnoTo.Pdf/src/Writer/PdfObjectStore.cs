using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Writer;

/// <summary>
/// Allocates object numbers for in-memory PDF documents and serializes them
/// through the document writer. Objects can be reserved (to resolve circular
/// references, e.g. a page referencing its struct/annotation parents before the
/// parents exist) and filled in later with <see cref="Set"/>.
/// </summary>
public sealed class PdfObjectStore
{
    /// <summary>
    /// A null value marks a number that is reserved but not yet filled by Set.
    /// </summary>
    private readonly Dictionary<int, PdfObject?> _objects = [];
    private readonly Dictionary<int, PdfObjectId> _ids = [];
    /// <summary>
    /// Numbering starts at 1 because the document writer rejects 0 and negative numbers.
    /// </summary>
    private int _nextNumber = 1;

    /// <summary>
    /// Allocates a new object number containing the supplied value and returns a reference to it.
    /// </summary>
    public PdfReference Add(PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Store-allocated ids always use generation 0.
        var id = new PdfObjectId(_nextNumber++, 0);
        _objects[id.Number] = value;
        return new PdfReference(id);
    }

    /// <summary>
    /// The next object number that will be allocated.
    /// </summary>
    public int NextNumber => _nextNumber;

    /// <summary>
    /// Reserves an object number without a body yet; fill it in later with <see cref="Set"/>
    /// before writing. A document with an unset reserved object fails validation on write.
    /// </summary>
    public PdfReference Reserve()
    {
        var id = new PdfObjectId(_nextNumber++, 0);
        _objects[id.Number] = null;
        return new PdfReference(id);
    }

    /// <summary>
    /// Registers an object under an explicit, caller-assigned <paramref name="id"/>.
    /// The id must not already be registered and the body must be non-null.
    /// </summary>
    public void AddWithId(PdfObjectId id, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // This does not move _nextNumber. Without SeedNextNumber, a later Add reaching this number
        // would silently overwrite the entry.
        if (_objects.ContainsKey(id.Number))
        {
            throw new InvalidDataException("Object " + id.Number + " is already registered in the store.");
        }

        _objects[id.Number] = value;
        _ids[id.Number] = id;
    }

    /// <summary>
    /// Advances the number allocator past <paramref name="nextNumber"/> so later
    /// <see cref="Add"/>/<see cref="Reserve"/> calls never collide with caller-assigned
    /// (non-contiguous) ids registered via <see cref="AddWithId"/>.
    /// </summary>
    public void SeedNextNumber(int nextNumber)
    {
        // The allocator only moves forward, so a lower seed is ignored. For example, after ids up
        // to 40, seed with 41.
        if (nextNumber > _nextNumber)
        {
            _nextNumber = nextNumber;
        }
    }

    /// <summary>
    /// Fills in a reserved object in the store using the reference number.
    /// </summary>
    public void Set(PdfReference reference, PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(value);

        // Only numbers from Reserve or AddWithId are known here. The reference's generation is not
        // checked.
        if (!_objects.TryGetValue(reference.Id.Number, out var existing))
        {
            throw new InvalidOperationException("Cannot set object " + reference.Id.Number + " because it is not reserved in the store.");
        }

        // A value can be set once, and only on a reserved slot, so Set never replaces an object
        // given by Add.
        if (existing is not null)
        {
            throw new InvalidDataException("Object " + reference.Id.Number + " already has a value.");
        }

        _objects[reference.Id.Number] = value;
    }

    /// <summary>
    /// Returns all objects in the store that have a value, in ascending number order, with the
    /// generation given to AddWithId, otherwise 0.
    /// </summary>
    public IReadOnlyList<(PdfObjectId Id, PdfObject Value)> Objects =>
        _objects.Where(c => c.Value is not null)
            .OrderBy(c => c.Key)
            .Select(c => (_ids.TryGetValue(c.Key, out var id) ? id : new PdfObjectId(c.Key, 0), c.Value!))
            .ToList();

    /// <summary>Serializes the indirected store with the supplied root and optional info dictionaries.</summary>
    public byte[] Write(PdfReference root, PdfReference? info = null) =>
        Write(root, info, encryptor: null, encryptDictId: null);

    /// <summary>Serializes the indirected store with optional encryption handlers.</summary>
    public byte[] Write(PdfReference root, PdfReference? info, IPdfEncryptor? encryptor, PdfObjectId? encryptDictId) =>
        Write(root, info, encryptor, encryptDictId, documentId: null);

    /// <summary>
    /// Serializes the indirected store with encryption, file identifier and an explicit PDF header
    /// version (default <see cref="PdfDocumentWriter.DefaultHeaderVersion"/>; pass
    /// <see cref="PdfDocumentWriter.PdfX6HeaderVersion"/> for PDF/X-6 = <c>%PDF-2.0</c>).
    /// </summary>
    public byte[] Write(PdfReference root, PdfReference? info, IPdfEncryptor? encryptor, PdfObjectId? encryptDictId, ReadOnlyMemory<byte>? documentId, string headerVersion = PdfDocumentWriter.DefaultHeaderVersion)
    {
        ArgumentNullException.ThrowIfNull(root);

        // Objects skips null entries, so the document writer would never see an unset reservation.
        // This check must therefore run here.
        var missing = _objects.Where(c => c.Value is null).Select(c => c.Key).ToList();

        if (missing.Count > 0)
        {
            throw new InvalidDataException("Reserved object number(s) without a value: " + string.Join(", ", missing) + ".");
        }

        return PdfDocumentWriter.Write(Objects, root.Id, info?.Id, encryptor, encryptDictId, documentId, headerVersion);
    }
}
