namespace AlnoTo.Layout;

using System.Collections.Generic;
using AlnoTo.Grafik;

/// <summary>Anzeigendaten eines Stils.</summary>
/// <param name="Fuellung">Füllung.</param>
/// <param name="Kontur">Kontur.</param>
/// <param name="Linienbreite">Linienbreite.</param>
/// <param name="Strichelung">Strichelung.</param>
/// <param name="StrichPhase">Strichphase.</param>
/// <param name="Linienende">Linienende.</param>
/// <param name="Linienstoss">Linienstoss.</param>
/// <param name="Deckkraft">Deckkraft.</param>
/// <param name="Mischmodus">Mischmodus.</param>
/// <param name="Matrix">Matrix.</param>
public readonly record struct AnzeigeStil( AnzeigeFarbe Fuellung, AnzeigeFarbe Kontur, double Linienbreite, IReadOnlyList< double >? Strichelung, double StrichPhase, LineCap Linienende, LineJoin Linienstoss, double Deckkraft, string? Mischmodus, AnzeigeMatrix Matrix ) {

  /// <summary>Gibt die Füllung an.</summary>
  public AnzeigeFarbe Fuellung {
    get => fuellung;
    // The init accessor lets with expressions replace single settings while the struct stays
    // immutable.
    init => fuellung = value;
  }
  /// <summary>
  /// This initialiser is what carries the positional argument into the field. Without it, the
  /// constructor value would be dropped.
  /// </summary>
  private readonly AnzeigeFarbe fuellung = Fuellung;

  /// <summary>Gibt die Kontur an.</summary>
  public AnzeigeFarbe Kontur {
    get => kontur;
    init => kontur = value;
  }
  private readonly AnzeigeFarbe kontur = Kontur;

  /// <summary>Gibt die Linienbreite an.</summary>
  public double Linienbreite {
    get => linienbreite;
    init => linienbreite = value;
  }
  private readonly double linienbreite = Linienbreite;

  /// <summary>Gibt die Strichelung an.</summary>
  public IReadOnlyList< double >? Strichelung {
    get => strichelung;
    init => strichelung = value;
  }
  /// <summary>
  /// The list is kept as the same reference, not copied. Record equality therefore compares it by
  /// reference, so two styles whose dash lists hold equal values but are different list objects are
  /// unequal.
  /// </summary>
  private readonly IReadOnlyList< double >? strichelung = Strichelung;

  /// <summary>Gibt die Strichelphase an.</summary>
  public double StrichPhase {
    get => strichPhase;
    init => strichPhase = value;
  }
  private readonly double strichPhase = StrichPhase;

  /// <summary>Gibt die Linienende an.</summary>
  public LineCap Linienende {
    get => linienende;
    init => linienende = value;
  }
  private readonly LineCap linienende = Linienende;

  /// <summary>Gibt Linienstoss an.</summary>
  public LineJoin Linienstoss {
    get => linienstoss;
    init => linienstoss = value;
  }
  private readonly LineJoin linienstoss = Linienstoss;

  /// <summary>Gibt Deckkraft an.</summary>
  public double Deckkraft {
    get => deckkraft;
    init => deckkraft = value;
  }
  /// <summary>
  /// default(AnzeigeStil) has zero opacity and line width, unlike Anfang, which sets both to 1.
  /// </summary>
  private readonly double deckkraft = Deckkraft;

  /// <summary>Gibt Mischmodus an.</summary>
  public string? Mischmodus {
    get => mischmodus;
    init => mischmodus = value;
  }
  private readonly string? mischmodus = Mischmodus;

  /// <summary>Gibt die Matrix an.</summary>
  public AnzeigeMatrix Matrix {
    get => matrix;
    init => matrix = value;
  }
  private readonly AnzeigeMatrix matrix = Matrix;

  /// <summary>Gibt den Füllverlauf an.</summary>
  public AnzeigeVerlauf? FuellVerlauf {
    get => fuellVerlauf;
    init => fuellVerlauf = value;
  }
  /// <summary>
  /// FuellVerlauf, FuellMuster and Maske have no constructor parameter. They stay null unless set
  /// through an object initializer or a with expression.
  /// </summary>
  private readonly AnzeigeVerlauf? fuellVerlauf;

  /// <summary>Gibt das Füllmuster an.</summary>
  public AnzeigeMuster? FuellMuster {
    get => fuellMuster;
    init => fuellMuster = value;
  }
  private readonly AnzeigeMuster? fuellMuster;

  /// <summary>Gibt die Maske an.</summary>
  public AnzeigeMaske? Maske {
    get => maske;
    init => maske = value;
  }
  private readonly AnzeigeMaske? maske;

  /// <summary>Gibt den Anfangswert an.</summary>
  public static AnzeigeStil Anfang => new( AnzeigeFarbe.Schwarz, AnzeigeFarbe.Schwarz, 1, null, 0, LineCap.Butt, LineJoin.Miter, 1, null, AnzeigeMatrix.Einheit );

}
