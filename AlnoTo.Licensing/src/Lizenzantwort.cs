/*
 * Holds a license request's outcome: success flag, token and message.
 */
namespace AlnoTo.Licensing
{
    public sealed record Lizenzantwort(bool Gelungen, string Lizenz, string Meldung);
}
