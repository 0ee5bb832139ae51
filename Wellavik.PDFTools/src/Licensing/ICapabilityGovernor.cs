namespace Wellavik.PDFTools.Licensing;

/// <summary>Entscheidet, ob eine Fähigkeit genutzt werden darf, und nennt andernfalls den Grund.</summary>
public interface ICapabilityGovernor
{
    /// <summary>
    /// An out parameter must be assigned, so reason is set even when the capability is allowed.
    /// </summary>
    bool IsAllowed(string capability, out string reason);
}
