namespace AlnoTo.Office.Mail.Pst;

// Eintrag im dynamischen Inhalt des Root-NBT (MS-PST 2.2.2.7.7.4.1).
internal readonly record struct NbtEintrag(uint Nid, ulong BidDaten, ulong BidUnter, uint NidEltern);
