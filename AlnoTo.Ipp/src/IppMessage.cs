using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Ipp;

/// <summary>
/// An IPP envelope message (RFC 8010 §3.1) — version, operation/status code, 32-bit request id,
/// attributes grouped by delimiter, and optional following document bytes.
/// </summary>
public sealed class IppMessage
{
    private readonly int _vMinor;
    private readonly ushort _code;
    private readonly bool _isResponse;
    private readonly int _requestId;
    private readonly ReadOnlyMemory<byte> _data;
    private readonly List<IppAttributeGroup> _groups = [];
    /// <summary>
    /// Default major 2. Together with _vMinor defaulting to 0, any message whose version is not set
    /// is IPP/2.0.
    /// </summary>
    private readonly int _vMajor = 2;

    public IppMessage(IppOperation operation, int requestId)
    {
        // This public constructor always builds a request. _isResponse keeps its default of false.
        _code = (ushort)operation;
        _requestId = requestId;
    }

    private IppMessage(ushort code, int requestId, bool isResponse)
    {
        _code = code;
        _requestId = requestId;
        _isResponse = isResponse;
    }

    /// <summary>The decoder-side constructor.</summary>
    internal IppMessage(ushort code, int requestId, bool isResponse, int vMajor, int vMinor,
                        IEnumerable<IppAttributeGroup> groups, ReadOnlyMemory<byte> data)
        : this(code, requestId, isResponse)
    {
        // The init accessors are allowed here because this runs inside a constructor. They
        // overwrite the 2.0 default with the version read from the wire.
        VersionMajor = vMajor;
        VersionMinor = vMinor;
        Data = data;
        _groups.AddRange(groups);
    }

    public int VersionMajor
    {
        get => _vMajor;
        init => _vMajor = value;
    }

    public int VersionMinor
    {
        get => _vMinor;
        init => _vMinor = value;
    }

    public ushort Code => _code;

    public bool IsResponse => _isResponse;

    /// <summary>For a request, the operation the client wants performed.</summary>
    public IppOperation Operation => (IppOperation)Code;

    /// <summary>For a response, the status the peer reports. For a request, see <see cref="Operation"/>.</summary>
    public IppStatus Status => (IppStatus)Code;

    /// <summary>The 32-bit request id used for request/response correlation.</summary>
    public int RequestId => _requestId;

    /// <summary>Raw document bytes following the end-of-attributes tag, or empty when absent.</summary>
    public ReadOnlyMemory<byte> Data
    {
        get => _data;
        init => _data = value;
    }

    /// <summary>The attribute groups in wire order.</summary>
    public IReadOnlyList<IppAttributeGroup> Groups => _groups;

    // ---- Response factories ----

    /// <summary>Builds a response with the given status and request id — version omitted (uses IPP/2.0 default).</summary>
    public static IppMessage Response(IppStatus status, int requestId)
        => new((ushort)status, requestId, isResponse: true);

    /// <summary>Builds a response that echoes the request id and picks the response version per RFC 8011 §5.1.5.</summary>
    public static IppMessage Response(IppStatus status, IppMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request's version decides the reply's version. For example, a 1.0 request is
        // answered as 1.1 and a 2.2 request as 2.0.
        var (rMajor, rMinor) = IppVersionNegotiation.ForResponse(request.VersionMajor, request.VersionMinor);
        return new IppMessage((ushort)status, request.RequestId, isResponse: true)
        {
            VersionMajor = rMajor,
            VersionMinor = rMinor,
        };
    }

    /// <summary>Build a response with a raw 16-bit status code — for codes beyond the enum's modeled subset. Uses the IPP/2.0 default version.</summary>
    public static IppMessage RawResponse(ushort code, int requestId)
        => new(code, requestId, isResponse: true);

    /// <summary>Build a request message with a raw 16-bit operation code without modeling each operation.</summary>
    public static IppMessage RawRequest(ushort code, int requestId)
        => new(code, requestId, isResponse: false);

    /// <summary>Adds an attribute group and returns it for chained population.</summary>
    public IppAttributeGroup AddGroup(IppDelimiterTag tag)
    {
        // Groups with the same tag may repeat. Find(tag, name) returns the match from the earliest
        // such group.
        IppAttributeGroup group = new(tag);
        _groups.Add(group);
        return group;
    }

    /// <summary>Adds a pre-built attribute group.</summary>
    public void AddGroup(IppAttributeGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        _groups.Add(group);
    }

    /// <summary>Find an attribute by delimiter tag + name. Returns <see langword="null"/> if not present.</summary>
    public IppAttribute? Find(IppDelimiterTag tag, string name)
        => _groups.Where(g => g.Tag == tag)
            .Select(g => g.Find(name))
            .FirstOrDefault(a => a is not null);

    /// <summary>Find an attribute by name only (first match in message order). Useful for printer attributes scattered across groups.</summary>
    public IppAttribute? FindAnywhere(string name)
        => _groups.Select(g => g.Find(name)).FirstOrDefault(a => a is not null);
}
