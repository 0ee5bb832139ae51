using System.IO.Compression;
using AlnoTo.Grafik;
using AlnoTo.Imaging;

namespace AlnoTo.Layout;
