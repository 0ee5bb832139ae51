/*
 * Holds one task entry as an immutable record whose only required property is Uid; every other
 * property defaults to an empty string, null, false or zero.
 */
namespace AlnoTo.Office.Mail;

public sealed record KalenderAufgabe
{
    public required string Uid { get; init; }

    public  string Betreff      { get; init; }=               "";
            
    public  string Beschreibung { get; init; }=               "";
            
    public  DateTime? Faellig     { get; init; }              = null;
            
    public  DateTime? Beginn      { get; init; }              = null;
            
    public  bool Erledigt         { get; init; }              = false;

    /// <summary>
    /// No range check is made here, so any int value is accepted.
    /// </summary>
    public  int Prozent           { get; init; }              = 0;

    public  DateTime? Erinnerung  { get; init; }              = null;

    public  string Regel          { get; init; }=               "";
}
