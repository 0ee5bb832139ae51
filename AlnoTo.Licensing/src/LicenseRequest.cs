namespace AlnoTo.Licensing;

/// <summary>A machine's half of the license handshake.</summary>
/// <param name="MachineId">The machine fingerprint — what a license is bound to.</param>
/// <param name="MachineName">The host name, carried for human readability only.</param>
public sealed record LicenseRequest(string MachineId, string MachineName)
{
    /// <summary>The request for the machine this process is running on.</summary>
    public static LicenseRequest ForThisMachine()
    {
        string name;
        // Environment.MachineName can throw when the host name cannot be read. The name is only
        // for readability, so an empty one still gives a usable request.
        try { name = Environment.MachineName; }
        catch (InvalidOperationException) { name = string.Empty; }

        return new LicenseRequest(MachineFingerprint.Current(), name);
    }

    /// <summary>The two-line form a customer mails to a vendor.</summary>
    public override string ToString() => $"machine: {MachineName}\nid:      {MachineId}";

    /// <summary>
    /// Parses a mailed request — the <see cref="ToString"/> form or the bare hex fingerprint.
    /// Returns <c>false</c> rather than throwing.
    /// </summary>
    public static bool TryParse(string? text, out LicenseRequest? request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string? id = null;
        string name = string.Empty;

        foreach (string line in text.Split('\n'))
        {
            // Trim also drops the trailing \r of CRLF line endings, so requests pasted from mail
            // still match the labels.
            string trimmed = line.Trim();
            if (Labelled(trimmed, "id:", out string value)) id = value;
            else if (Labelled(trimmed, "machine:", out string label)) name = label;
        }

        // Only when there is no id: line is the whole text tried as a bare fingerprint of 4 to 128
        // hex digits.
        id ??= IfFingerprint(text.Trim());
        if (string.IsNullOrEmpty(id)) return false;

        request = new LicenseRequest(id, name);
        return true;
    }

    private static bool Labelled(string line, string label, out string value)
    {
        value = string.Empty;
        if (!line.StartsWith(label, StringComparison.Ordinal)) return false;

        value = line[label.Length..].Trim();
        return true;
    }

    private static string? IfFingerprint(string single)
        => single.Length is >= 4 and <= 128 && single.All(Uri.IsHexDigit) ? single : null;
}
