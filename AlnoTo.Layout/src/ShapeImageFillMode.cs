using AlnoTo.Grafik;

namespace AlnoTo.Layout;
