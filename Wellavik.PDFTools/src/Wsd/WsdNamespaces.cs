/*
 * Lists the WS-Discovery message kinds, and the SOAP 1.2, WS-Addressing, WS-Discovery, Devices
 * Profile, print and metadata-exchange namespace URIs, action URIs and multicast endpoint for
 * device discovery.
 */
namespace Wellavik.PDFTools.Wsd;

/// <summary>Die Art einer WS-Discovery-Nachricht.</summary>
public enum WsdAction
{
    /// <summary>
    /// As the first member, Unknown is the enum's default value, so an unset WsdAction reads as
    /// Unknown.
    /// </summary>
    Unknown,
    Hello,
    Bye,
    Probe,
    ProbeMatches,
    Resolve,
    ResolveMatches,
}

/// <summary>Namensraeume, Aktionen und Adressen von WS-Discovery und dem Devices Profile.</summary>
public static class WsdNamespaces
{
    public const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    public const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    public const string Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    public const string DeviceProfile = "http://schemas.xmlsoap.org/ws/2006/02/devprof";
    public const string Print = "http://schemas.microsoft.com/windows/2006/08/wdp/print";
    public const string MetadataExchange = "http://schemas.xmlsoap.org/ws/2004/09/mex";
    /// <summary>
    /// AddressAll is the discovery URN that multicast Probe and Resolve messages carry as their To
    /// address.
    /// </summary>
    public const string AddressAll = "urn:schemas-xmlsoap-org:ws:2005:04:discovery";
    public const string AddressAnonymous = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";
    public const string ActionHello = "http://schemas.xmlsoap.org/ws/2005/04/discovery/Hello";
    public const string ActionBye = "http://schemas.xmlsoap.org/ws/2005/04/discovery/Bye";
    public const string ActionProbe = "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe";
    public const string ActionProbeMatches = "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches";
    public const string ActionResolve = "http://schemas.xmlsoap.org/ws/2005/04/discovery/Resolve";
    public const string ActionResolveMatches = "http://schemas.xmlsoap.org/ws/2005/04/discovery/ResolveMatches";
    /// <summary>
    /// These Devices Profile URIs identify the hosting-service relationship and the dialects of its
    /// metadata sections.
    /// </summary>
    public const string RelationshipHost = "http://schemas.xmlsoap.org/ws/2006/02/devprof/host";
    public const string DialectThisModel = "http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisModel";
    public const string DialectThisDevice = "http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisDevice";
    public const string DialectRelationship = "http://schemas.xmlsoap.org/ws/2006/02/devprof/Relationship";
    /// <summary>
    /// The IPv4 group is administratively scoped and the IPv6 group link-local; both use UDP port
    /// 3702.
    /// </summary>
    public const string MulticastIPv4 = "239.255.255.250";
    public const string MulticastIPv6 = "FF02::C";
    public const int MulticastPort = 3702;
}
