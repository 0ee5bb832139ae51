using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace AlnoTo.Licensing;

/// <summary>
/// Builds the stable, per-install machine identifier that a call is bound to.
/// </summary>
/// <remarks>
/// <para>
/// The identifier must be stable across restarts *and across installs on the
/// same machine* — otherwise activating once and uninstalling-then-reinstalling
/// would consume a seat.
/// </para>
/// <para>
/// This type is a pure function of its inputs: that is what makes it testable
/// and reviewable. Harvesting the live signals is the separate, thin
/// <see cref="Current"/> method.
/// </para>
/// </remarks>
public static class MachineFingerprint
{
    /// <summary>
    /// Environment variable that overrides the machine identifier. It lets the
    /// same hardware install twice and appear as one machine.
    /// </summary>
    public const string PinnedIdVariable = "WELLAVIK_PDFTOOLS_MACHINE_ID";

    /// <summary>
    /// The current machine's identifier, honouring the
    /// <see cref="PinnedIdVariable"/> override.
    /// </summary>
    public static string Current() =>
        ResolveId(Environment.GetEnvironmentVariable(PinnedIdVariable), HarvestSignals());

    /// <summary>Pure resolution: pin wins, otherwise hash the signals.</summary>
    internal static string ResolveId(string? pinnedId, IEnumerable<string> signals) =>
        !string.IsNullOrWhiteSpace(pinnedId) ? pinnedId.Trim().ToLowerInvariant() : FromSignals(signals);

    /// <summary>
    /// Computes the identifier from raw signals, so the exact same machine
    /// always yields the same id regardless of the order signals were gathered.
    /// </summary>
    public static string FromSignals(IEnumerable<string> signals)
    {
        ArgumentNullException.ThrowIfNull(signals);

        // Blank entries are dropped and the rest sorted ordinally, so gathering order and culture
        // never change the id; duplicates are kept and do count.
        var canonical = string.Join('|', signals.Where(s => !string.IsNullOrEmpty(s)).OrderBy(s => s, StringComparer.Ordinal));
        // SHA-256 gives 32 bytes; only the first 16 are kept, giving 32 hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));

        // 128 bits is ample to avoid collisions across any number of machines
        // while keeping the id readable and clear of URL-length friction.
        return Convert.ToHexStringLower(hash.AsSpan(0, 16));
    }

    private static List<string> HarvestSignals()
    {
        // Each value is appended to a string-table prefix, so changing any prefix changes every
        // machine's existing id.
        var signals = new List<string>
        {
            LicenseText.StringTable.GetString159() + TryMachineName(),
            LicenseText.StringTable.GetString160() + RuntimeInformation.OSDescription,
            LicenseText.StringTable.GetString161() + RuntimeInformation.OSArchitecture,
        };

        // Loopback and tunnel adapters are skipped: they change per-VPN-session
        // or friends, which would make the binding drift without the machine
        // actually changing.
        foreach (var mac in PhysicalMacAddresses())
        {
            signals.Add(LicenseText.StringTable.GetString162() + mac);
        }

        return signals;
    }

    private static string TryMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException)
        {
            // Only the prefix remains, so the id differs from the one the same machine gets when
            // its name is readable.
            return string.Empty;
        }
    }

    private static IEnumerable<string> PhysicalMacAddresses()
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // No addresses are added rather than failing, so the id then rests on name, OS and
            // architecture alone and differs from the usual one.
            yield break;
        }

        foreach (var nic in interfaces)
        {
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            var mac = nic.GetPhysicalAddress().ToString();
            // Adapters without a physical address are skipped, as is one further string-table
            // value.
            if (!string.IsNullOrEmpty(mac) && mac != LicenseText.StringTable.GetString177())
            {
                yield return mac;
            }
        }
    }
}
