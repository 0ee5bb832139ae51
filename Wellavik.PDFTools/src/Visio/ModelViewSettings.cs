namespace Wellavik.PDFTools.Visio;

		/// <summary>
		/// Die Ansichtseinstellungen.
		/// </summary>
		public sealed record ModelViewSettings
		{
		#region Felder

		private readonly bool grid;
		private readonly bool guides;
		private readonly bool connectionPoints;
		private readonly bool pageBreaks;

#endregion

#region Konstruktoren

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="ModelViewSettings"/>-Klasse.
		/// </summary>
		/// <param name="Grid">Ist das Gitternetz sichtbar?</param>
		/// <param name="Guides">Sind die Hilfslinien sichtbar?</param>
		/// <param name="ConnectionPoints">Sind die Verbindungspunkte sichtbar?</param>
		/// <param name="PageBreaks">Sind die Seitenumbrueche sichtbar?</param>
		public ModelViewSettings (bool Grid = true, bool Guides = true, bool ConnectionPoints = true, bool PageBreaks = true)
			{
			this.grid = Grid;
			this.guides = Guides;
			this.connectionPoints = ConnectionPoints;
			this.pageBreaks = PageBreaks;
			}

#endregion

#region Eigenschaften

		public bool Grid { get => this.grid; init => this.grid = value; }

public bool Guides { get => this.guides; init => this.guides = value; }

public bool ConnectionPoints { get => this.connectionPoints; init => this.connectionPoints = value; }

public bool PageBreaks { get => this.pageBreaks; init => this.pageBreaks = value; }

#endregion

#region Methoden

		/// <summary>
		/// The order matches the constructor, so positional patterns line up with its parameters.
		/// </summary>
		public void Deconstruct (out bool Grid, out bool Guides, out bool ConnectionPoints, out bool PageBreaks)
			{
			Grid = this.Grid;
			Guides = this.Guides;
			ConnectionPoints = this.ConnectionPoints;
			PageBreaks = this.PageBreaks;
			}

#endregion
		}
