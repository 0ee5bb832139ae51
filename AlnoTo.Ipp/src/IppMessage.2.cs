namespace AlnoTo.Ipp;

/// <summary>
/// Eine IPP-Nachricht vereinheitlicht: Anfrage und Antwort tragen beide einen 16-Bit-Code – im
/// Anfragekopf die Operation, in der Antwort den Status – dazu die Anfragekennung, die
/// Attributgruppen und die anhängenden Daten. Je nach <see cref="IsResponse"/> spricht der
/// Code als <see cref="Operation"/> oder als <see cref="Status"/> an. <see cref="VersionMajor"/> und
/// <see cref="VersionMinor"/> tragen die Protokollversion.
/// </summary>
public sealed class IppMessage
{
    private readonly List<IppAttributeGroup> _groups = [];

    /// <summary>Baut eine Anfrage; die Anfragekennung ordnet die Antwort zu.</summary>
    public IppMessage(IppOperation operation, int requestId)
    {
        // The public constructor always builds a request. IsResponse stays false and the version
        // stays 2.0 unless set by init.
        Code = (ushort)operation;
        RequestId = requestId;
    }

    private IppMessage(ushort code, int requestId, bool isResponse)
    {
        // Version keeps its 2.0 default here. Only the internal constructor and the init setters
        // change it.
        Code = code;
        RequestId = requestId;
        IsResponse = isResponse;
    }

    internal IppMessage(
        ushort code,
        int requestId,
        bool isResponse,
        int versionMajor,
        int versionMinor,
        IEnumerable<IppAttributeGroup> groups,
        ReadOnlyMemory<byte> data)
        : this(code, requestId, isResponse)
    {
        // When read, these come from single header bytes, so they lie in 0..255.
        VersionMajor = versionMajor;
        VersionMinor = versionMinor;
        // From the reader this is a slice of the input memory, not a copy.
        Data = data;
        _groups.AddRange(groups);
    }

    /// <summary>Haupt-Protokollversion des Kopfs; Standard 2 (IPP/2.0).</summary>
    public int VersionMajor { get; init; } = 2;

    /// <summary>Neben-Protokollversion des Kopfs; Standard 0.</summary>
    public int VersionMinor { get; init; }

    /// <summary>Operation in der Anfrage, Statuscode in der Antwort.</summary>
    public ushort Code { get; }

    /// <summary>Wahr, wenn der Code als Status zu lesen ist.</summary>
    public bool IsResponse { get; }

    /// <summary>Der Code als Operation.</summary>
    public IppOperation Operation => (IppOperation)Code;

    /// <summary>Der Code als Status; erweiterte Codes siehe <see cref="Code"/>.</summary>
    public IppStatus Status => (IppStatus)Code;

    /// <summary>Die Anfragekennung der Gegenstelle.</summary>
    public int RequestId { get; }

    /// <summary>
    /// Die anhängenden Daten: der ganze Rest der Nachricht hinter dem end-of-attributes-tag,
    /// etwa das übermittelte Dokument.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; init; } = ReadOnlyMemory<byte>.Empty;

    /// <summary>Die Attributgruppen in Trennerfolge.</summary>
    public IReadOnlyList<IppAttributeGroup> Groups => _groups;

    /// <summary>Eine Antwort mit Statuscode und Anfragekennung.</summary>
    public static IppMessage Response(IppStatus status, int requestId) => new((ushort)status, requestId, true);

    /// <summary>
    /// Eine Antwort auf diese Anfrage: Anfragekennung übernommen, Protokollversion nach
    /// <see cref="IppVersionNegotiation.ForResponse"/>.
    /// </summary>
    public static IppMessage Response(IppStatus status, IppMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var (major, minor) = IppVersionNegotiation.ForResponse(request.VersionMajor, request.VersionMinor);
        // The request id is echoed so the client can match the reply. For example, a request with
        // version 1.0 gets a 1.1 reply.
        return new IppMessage((ushort)status, request.RequestId, true) { VersionMajor = major, VersionMinor = minor };
    }

    /// <summary>
    /// Baut eine Antwort mit einem rohen Codewort, das außerhalb der benannten <see cref="IppStatus"/>-Liste liegen darf,
    /// etwa einem erweiterten oder proprietären Statuscode.
    /// </summary>
    public static IppMessage RawResponse(ushort code, int requestId) => new(code, requestId, true);

    /// <summary>Eine Anfrage mit einem rohen Codewort; Gegenstück von <see cref="RawResponse"/>.</summary>
    public static IppMessage RawRequest(ushort code, int requestId) => new(code, requestId, false);

    /// <summary>Hängt eine neue, leere Gruppe mit diesem Trenner an und liefert sie.</summary>
    public IppAttributeGroup AddGroup(IppDelimiterTag tag)
    {
        // Several groups with the same tag are allowed. Find searches them in order and takes the
        // first that holds the name.
        var group = new IppAttributeGroup(tag);
        _groups.Add(group);
        return group;
    }

    /// <summary>Hängt eine bereits fertige Gruppe an.</summary>
    public void AddGroup(IppAttributeGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        _groups.Add(group);
    }

    /// <summary>Erstes Attribut mit diesem Namen in einer Gruppe mit diesem Trenner.</summary>
    public IppAttribute? Find(IppDelimiterTag tag, string name) => (from g in _groups where g.Tag == tag select g.Find(name)).FirstOrDefault(a => a != null);

    /// <summary>Erstes Attribut mit diesem Namen in beliebiger Gruppe.</summary>
    public IppAttribute? FindAnywhere(string name) => (from g in _groups select g.Find(name)).FirstOrDefault(a => a != null);
}
