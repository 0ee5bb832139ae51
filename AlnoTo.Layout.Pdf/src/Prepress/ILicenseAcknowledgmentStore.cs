/*
 * Declares a store that records, and is asked about, acknowledgement of a license by its string
 * id.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public interface ILicenseAcknowledgmentStore
{
    bool IsAcknowledged(string licenseId);

    void Acknowledge(string licenseId);
}
