namespace Wellavik.Studio.Protokoll;

/// <summary>Was eine Erweiterung einem Sprachserver über die IDE schicken darf.</summary>
public static class SprachGrenzen
{
    /// <summary>Größte Länge eines Methodennamens.</summary>
    public const int MaxMethode = 256;

    // Den Lebenslauf des Servers und den Abgleich der offenen Dokumente führt nur die IDE.
    private static readonly HashSet<string> NurIdeFragen = new(StringComparer.Ordinal) { "initialize", "shutdown" };

    private static readonly HashSet<string> NurIdeMeldungen = new(StringComparer.Ordinal)
    {
        "initialized", "exit", "$/cancelRequest",
        "textDocument/didOpen", "textDocument/didChange", "textDocument/didClose", "textDocument/didSave",
    };

    /// <summary>Ob eine Erweiterung diese Anfrage stellen darf.</summary>
    public static bool IstErlaubteFrage(string? methode) => IstMethode(methode) && !NurIdeFragen.Contains(methode!);

    /// <summary>Ob eine Erweiterung diese Meldung schicken darf.</summary>
    public static bool IstErlaubteMeldung(string? methode) => IstMethode(methode) && !NurIdeMeldungen.Contains(methode!);

    private static bool IstMethode(string? methode) =>
        methode is { Length: > 0 and <= MaxMethode } && !methode.Any(c => char.IsControl(c) || char.IsWhiteSpace(c));
}

/// <summary>Die Namen der Debugger-Arten.</summary>
public static class DebugGrenzen
{
    /// <summary>Größte Länge einer Debugger-Art.</summary>
    public const int MaxTyp = 64;

    /// <summary>Ob der Text eine Debugger-Art ist (etwa <c>coreclr</c>, <c>java</c>, <c>pwa-node</c>).</summary>
    public static bool IstTyp(string? typ) =>
        typ is { Length: > 0 and <= MaxTyp } && typ.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}
