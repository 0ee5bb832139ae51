/*
 * Exports a PDF's form fields as JSON or CSV text. Both formats call ReadFields, which loads the
 * document and returns its fields. When loading fails it returns an empty list, so a bad PDF gives
 * an empty JSON array or a header-only CSV rather than an error.
 */
using System.Text;
using System.Text.Json;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;

namespace Wellavik.PDFTools.Forms;

public static class FormDataExport
{
    public static string ToJson(ReadOnlyMemory<byte> pdf)
    {
        IReadOnlyList<PdfFormField> fields = ReadFields(pdf);
        using MemoryStream buffer = new MemoryStream();
        // The writer's using block closes before ToArray because disposing Utf8JsonWriter flushes
        // its buffered output into the stream.
        using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = true
        }))
        {
            writer.WriteStartArray();
			foreach (PdfFormField field in fields)
			{
				writer.WriteStartObject();
				writer.WriteString("name", field.FullyQualifiedName);
				writer.WriteString("type", field.FieldType.ToString());
				// A null value is written as an empty string; selections go to the separate
				// "values" array.
				writer.WriteString("value", field.Value ?? "");
				writer.WriteStartArray("values");
				foreach (string selected in field.SelectedValues)
				{
					writer.WriteStringValue(selected);
				}
				writer.WriteEndArray();
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
    public static string ToCsv(ReadOnlyMemory<byte> pdf)
    {
        IReadOnlyList<PdfFormField> fields = ReadFields(pdf);
        StringBuilder text = new StringBuilder();
        text.Append("Feldname,Typ,Wert\r\n");
		foreach (PdfFormField field in fields)
		{
			// Multi-selections are joined with ';', so A and B give "A;B". Otherwise the single
			// Value, or an empty string, is used.
			string value = ((field.SelectedValues.Count > 1) ? string.Join(";", field.SelectedValues) : (field.Value ?? ""));
			text.Append(CsvField(field.FullyQualifiedName));
			text.Append(',');
			text.Append(CsvField(field.FieldType.ToString()));
			text.Append(',');
			text.Append(CsvField(value));
			text.Append("\r\n");
		}
		return text.ToString();
    }
    private static IReadOnlyList<PdfFormField> ReadFields(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            PdfLoadResult load = PdfDocument.Load(pdf, null);
            // Any load status other than success, or a missing document, gives no fields.
            if (load.Status != PdfLoadStatus.Success || load.Document == null)
            {
                return Array.Empty<PdfFormField>();
            }
            return load.Document.GetFormFields();
        }
        catch (Exception ex) when (ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            return Array.Empty<PdfFormField>();
        }
    }
    private static string CsvField(string value)
    {
        // Fields containing a comma, quote, CR or LF are quoted, with inner quotes doubled: x,"y"
        // becomes "x,""y""".
        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
