namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// Status of an mDNS name claim.
/// </summary>
public enum MdnsClaimStatus
{
    /// <summary>Probing in progress.</summary>
    Probing,
    /// <summary>The name is confirmed and owned by this instance.</summary>
    Claimed,
    /// <summary>
    /// Last member; appending here keeps the ordinals of Probing and Claimed stable.
    /// </summary>
    Waiting,
}
