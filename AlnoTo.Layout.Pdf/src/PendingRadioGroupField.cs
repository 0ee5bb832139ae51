/*
 * Bundles a radio group's name and rectangle with its per-button options and group-wide settings,
 * each stored as given in a read-only property set once at construction.
 */
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>Radio-Gruppe im Ausstehend-Zustand.</summary>
public sealed class PendingRadioGroupField : PendingFormField
{
    /// <summary>Optionen.</summary>
    public IReadOnlyList<RadioOption> Options { get; }

    /// <summary>Gruppen-Optionen.</summary>
    public RadioGroupOptions GroupOptions { get; }

    /// <summary>Erzeugt ein neues Pending Radio Group Feld.</summary>
    public PendingRadioGroupField(
        string name, PdfRectangle rect,
        IReadOnlyList<RadioOption> options, RadioGroupOptions groupOptions)
        : base(name, rect)
    {
        // Stores the caller's list reference without copying it or checking it for null.
        Options = options;
        GroupOptions = groupOptions;
    }
}
