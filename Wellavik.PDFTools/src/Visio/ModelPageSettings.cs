namespace Wellavik.PDFTools.Visio;

		/// <summary>
		/// Die Einstellungen fuer die Seite.
		/// </summary>
		public sealed record ModelPageSettings
		{
		#region Felder

		private readonly double widthMm;
		private readonly double heightMm;
		private readonly ModelPageGrow grow;
		private readonly bool fitContent;
		private readonly double minWidthMm;
		private readonly double minHeightMm;
		private readonly double marginMm;

#endregion

#region Konstruktoren

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="ModelPageSettings"/>-Klasse.
		/// </summary>
		/// <param name="WidthMm">Die Breite der Startseite in Millimetern.</param>
		/// <param name="HeightMm">Die Hoehe der Startseite in Millimetern.</param>
		/// <param name="Grow">Die Art, wie sich die Seite bei groesserem Inhalt vergroessern soll.</param>
		public ModelPageSettings (double WidthMm, double HeightMm = 297, ModelPageGrow Grow = ModelPageGrow.None)
			{
			this.widthMm = WidthMm;
			this.heightMm = HeightMm;
			this.grow = Grow;
			// The margin defaults to 10 mm. FitContent stays false and MinWidthMm and MinHeightMm
			// stay 0 unless set by an initializer.
			this.marginMm = 10d;
			}

#endregion

#region Eigenschaften

		public double WidthMm { get => this.widthMm; init => this.widthMm = value; }

public double HeightMm { get => this.heightMm; init => this.heightMm = value; }

public ModelPageGrow Grow { get => this.grow; init => this.grow = value; }

public bool FitContent { get => this.fitContent; init => this.fitContent = value; }

public double MinWidthMm { get => this.minWidthMm; init => this.minWidthMm = value; }

public double MinHeightMm { get => this.minHeightMm; init => this.minHeightMm = value; }

public double MarginMm { get => this.marginMm; init => this.marginMm = value; }

#endregion

#region Methoden

		/// <summary>
		/// Mirrors the constructor, so FitContent, the minimum sizes and MarginMm are not returned.
		/// </summary>
		public void Deconstruct (out double WidthMm, out double HeightMm, out ModelPageGrow Grow)
			{
			WidthMm = this.WidthMm;
			HeightMm = this.HeightMm;
			Grow = this.Grow;
			}

#endregion
		}
