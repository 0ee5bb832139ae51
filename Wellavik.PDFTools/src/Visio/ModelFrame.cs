namespace Wellavik.PDFTools.Visio;

		/// <summary>
		/// Ein Rahmen auf der Seite.
		/// </summary>
		public sealed record ModelFrame
		{
		#region Felder

		private readonly double xMm;
		private readonly double yMm;
		private readonly double widthMm;
		private readonly double heightMm;
		/// <summary>
		/// Not set by the constructor, so it stays null unless an initializer supplies it. Records
		/// compare arrays by reference, so frames with equal colour values in different arrays are
		/// not equal.
		/// </summary>
		private readonly double[] color;
		private readonly double lineWidthPt;

#endregion

#region Konstruktoren

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="ModelFrame"/>-Klasse.
		/// </summary>
		/// <param name="XMm">Die X-Koordinate der Positionierung in Millimetern.</param>
		/// <param name="YMm">Die Y-Koordinate der Positionierung in Millimetern.</param>
		/// <param name="WidthMm">Die Breite in Millimetern.</param>
		/// <param name="HeightMm">Die Hoehe in Millimetern.</param>
		public ModelFrame (double XMm, double YMm, double WidthMm, double HeightMm)
			{
			this.xMm = XMm;
			this.yMm = YMm;
			this.widthMm = WidthMm;
			this.heightMm = HeightMm;
			// Defaults to 1 pt. Position and size are in millimetres, but line width is in points.
			this.lineWidthPt = 1d;
			}

#endregion

#region Eigenschaften

		public double XMm { get => this.xMm; init => this.xMm = value; }

public double YMm { get => this.yMm; init => this.yMm = value; }

public double WidthMm { get => this.widthMm; init => this.widthMm = value; }

public double HeightMm { get => this.heightMm; init => this.heightMm = value; }

public double[] Color { get => this.color; init => this.color = value; }

public double LineWidthPt { get => this.lineWidthPt; init => this.lineWidthPt = value; }

#endregion

#region Methoden

		/// <summary>
		/// Returns only the four geometry values; Color and LineWidthPt are left out.
		/// </summary>
		public void Deconstruct (out double XMm, out double YMm, out double WidthMm, out double HeightMm)
			{
			XMm = this.XMm;
			YMm = this.YMm;
			WidthMm = this.WidthMm;
			HeightMm = this.HeightMm;
			}

#endregion
		}
