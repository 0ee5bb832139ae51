namespace AlnoTo.Pdf.Forms ;


/// <summary>
/// JavaScript action of a form field: the trigger it runs on and the script source.
/// </summary>
public sealed record FieldActionScript( string Trigger, string JavaScript );
