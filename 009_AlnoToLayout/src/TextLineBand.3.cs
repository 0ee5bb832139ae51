using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;
