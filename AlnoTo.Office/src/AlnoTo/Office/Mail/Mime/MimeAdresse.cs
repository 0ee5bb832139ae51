namespace AlnoTo.Office.Mail.Mime
{
	/// <summary>
	/// Von einem Namen begleitete E-Mail-Adresse, etwa <c>Frieda &lt;frieda@example.com&gt;</c>.
	/// </summary>
	/// <param name="Name">Anzeigename; leer bei reinen Adressen.</param>
	/// <param name="Mail">E-Mail-Adresse, z.B. <c>frieda@example.com</c>.</param>
	public sealed record MimeAdresse(string Name, string Mail);
}
