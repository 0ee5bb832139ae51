namespace AlnoTo.Pdf.Objects;


/// <summary>
/// PDF string object holding its bytes;
/// <see cref="IsHex"/> selects the hexadecimal serialization form.
/// </summary>
public sealed class PdfString : PdfObject
{
   bool hex;

   ReadOnlyMemory<byte> data ;


   /// <summary>
   /// The memory is stored as passed and shares its buffer with the caller. isHex affects only the
   /// serialization form.
   /// </summary>
   public PdfString( ReadOnlyMemory<byte> bytes , bool isHex = false )
   {
      data = bytes;
      hex = isHex;
   }


   public ReadOnlyMemory<byte> Bytes => data;

   public bool IsHex => hex;

   public override string ToString() => $"(string: {Bytes.Length} bytes)";
}
