/*
 * Names whether a soft mask takes its values from luminosity or alpha.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum SoftMaskType { Luminosity, Alpha }
