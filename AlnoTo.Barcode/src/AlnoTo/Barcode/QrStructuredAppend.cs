namespace AlnoTo.Barcode;

/// <summary>
/// Der Kopf eines Structured-Append-Symbols: Position in der Folge, Anzahl der Symbole
/// und die Paritaet ueber die Daten der ganzen Folge.
/// </summary>
/// <param name="SymbolIndex">Die Position des Symbols, ab 0.</param>
/// <param name="SymbolCount">Die Anzahl der Symbole der Folge (1 bis 16).</param>
/// <param name="Parity">Das XOR aller Datenbytes der Folge.</param>
public readonly record struct QrStructuredAppend(int SymbolIndex, int SymbolCount, int Parity);
