using System.Collections.Generic;

namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// Ein DNS-Name als Liste von Bezeichnern, ohne abschliessenden Punkt. Jeder Bezeichner ist
/// hoechstens 63 Zeichen lang, der kodierte Name insgesamt hoechstens 255 Byte.
/// </summary>
public sealed class DnsName : System.IEquatable<DnsName>
{
    /// <summary>Hoechstlaenge je Bezeichner.</summary>
    public const int MaxLabelLength = 63;

    /// <summary>Hoechstlaenge des kodierten Namens als Ganzes.</summary>
    public const int MaxEncodedLength = 255;

    /// <summary>Die Wurzel "." (keine Bezeichner).</summary>
    public static readonly DnsName Root = new(System.Array.Empty<string>());

    /// <summary>Die Bezeichner in Ausgabeordnung.</summary>
    public IReadOnlyList<string> Labels { get; }

    private DnsName(IReadOnlyList<string> labels)
    {
        Labels = labels;
    }

    /// <summary>
    /// Baut einen <see cref="DnsName"/> aus Bezeichnern, die der Leser bereits gewonnen hat,
    /// ohne erneute Pruefung.
    /// </summary>
    internal static DnsName FromLabels(IReadOnlyList<string> labels)
    {
        // The list is stored as given, without copying or checks.
        return new DnsName(labels);
    }

    /// <summary>
    /// Zerlegt einen Punkt-getrennten Namen (z. B. "_pdl-datastream._tcp.local"); der
    /// abschliessende Punkt wird abgewiesen.
    /// </summary>
    public static DnsName Parse(string dottedName)
    {
        System.ArgumentNullException.ThrowIfNull(dottedName);
        // An empty string is the root. Any other input goes through Split, so "local." or "a..b"
        // produce an empty part, which ValidateLabel rejects.
        if (dottedName.Length == 0)
            return Root;

        string[] parts = dottedName.Split('.');
        var labels = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            ValidateLabel(part);
            labels.Add(part);
        }
        ValidateTotalLength(labels);
        return new DnsName(labels);
    }

    /// <summary>
    /// Baut einen Namen aus genau einem Bezeichner; ein Punkt darin wird nicht als Trenner
    /// gedeutet.
    /// </summary>
    public static DnsName SingleLabel(string label)
    {
        System.ArgumentNullException.ThrowIfNull(label);
        ValidateLabel(label);
        // Dots stay inside the label, so a name part that contains them is not split.
        return new DnsName(new[] { label });
    }

    /// <summary>
    /// Verkettet zwei Namen zu einem neuen.
    /// </summary>
    public static DnsName Concat(DnsName prefix, DnsName suffix)
    {
        System.ArgumentNullException.ThrowIfNull(prefix);
        System.ArgumentNullException.ThrowIfNull(suffix);
        var labels = new List<string>(prefix.Labels.Count + suffix.Labels.Count);
        labels.AddRange(prefix.Labels);
        labels.AddRange(suffix.Labels);
        // Each part may fit on its own while the combination exceeds 255 bytes.
        ValidateTotalLength(labels);
        return new DnsName(labels);
    }

    private static void ValidateLabel(string label)
    {
        if (label.Length == 0)
            throw new System.ArgumentException("Ein DNS-Bezeichner darf nicht leer sein.", nameof(label));
        if (label.Length > MaxLabelLength)
            throw new System.ArgumentException(
                $"Ein DNS-Bezeichner darf hoechstens {MaxLabelLength} Zeichen lang sein: \"{label}\".", nameof(label));

        // Bezeichner werden als Latin-1 geschrieben; Zeichen ueber 255 sind darin nicht darstellbar.
        foreach (char c in label)
        {
            if (c > MaxEncodedLength)
                throw new System.ArgumentException(
                    $"Ein DNS-Bezeichner darf nur Zeichen 0-255 (Latin-1) enthalten: \"{label}\".", nameof(label));
        }
    }

    private static void ValidateTotalLength(IReadOnlyList<string> labels)
    {
        // Each label costs its length plus one length byte, and in Latin-1 one char is one byte.
        // Example: "_ipp._tcp.local" gives 1 + 5 + 5 + 6 = 17.
        int total = 1; // Ende-Byte der Wurzel
        foreach (var label in labels)
            total += label.Length + 1;
        if (total > MaxEncodedLength)
            throw new System.ArgumentException(
                $"Der kodierte DNS-Name ist laenger als die erlaubten {MaxEncodedLength} Byte.");
    }

    /// <summary>
    /// The root prints as "."; other names have no trailing dot.
    /// </summary>
    public override string ToString() => Labels.Count == 0 ? "." : string.Join('.', Labels);

    public bool Equals(DnsName? other)
    {
        if (other is null)
            return false;
        if (Labels.Count != other.Labels.Count)
            return false;
        for (int index = 0; index < Labels.Count; index++)
        {
            // Case is ignored, so "Local" equals "local", but label order matters.
            if (!string.Equals(Labels[index], other.Labels[index], System.StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as DnsName);

    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        foreach (var label in Labels)
            hash.Add(label.ToUpperInvariant(), System.StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
