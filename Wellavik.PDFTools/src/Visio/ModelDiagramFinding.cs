namespace Wellavik.PDFTools.Visio;

		/// <summary>
		/// Ein Fund im Visio-Diagramm.
		/// </summary>
		public sealed record ModelDiagramFinding
		{
		#region Felder

		private readonly string code;
		private readonly string message;

#endregion

#region Konstruktoren

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="ModelDiagramFinding"/>-Klasse.
		/// </summary>
		/// <param name="Code">Der Code.</param>
		/// <param name="Message">Die Meldung.</param>
		public ModelDiagramFinding (string Code, string Message)
			{
			// Stored without a null check.
			this.code = Code;
			this.message = Message;
			}

#endregion

#region Eigenschaften

		/// <summary>
		/// Findings with the same code and message compare equal, so duplicates merge in sets and
		/// dictionaries.
		/// </summary>
		public string Code { get => this.code; init => this.code = value; }

public string Message { get => this.message; init => this.message = value; }

#endregion

#region Methoden

		public void Deconstruct (out string Code, out string Message)
			{
			Code = this.Code;
			Message = this.Message;
			}

#endregion
		}
