using AlnoTo.Grafik;
