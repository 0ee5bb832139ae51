/*
 * Parses FDF form data from raw bytes into a FormDataSet. Read finds the /FDF dictionary by byte
 * search and parses it on its own. BuildObjectTable separately scans the whole buffer for "n m
 * obj" headers, so indirect references can be followed without an xref table. Resolve looks
 * references up in that table and is used wherever an entry is read. WalkFields then descends
 * /Fields and /Kids, joins /T parts into dotted names and hands each /V to ExtractValues, which
 * turns it into zero or more strings for the result.
 */
using System.Collections.Generic;
using System.IO;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Syntax;

namespace Wellavik.PDFTools.Forms;

public static class FdfReader
{
    /// <summary>
    /// Deepest /Kids level WalkFields still processes. The root array is depth 0, so up to 33
    /// nested levels are read and deeper ones are silently dropped.
    /// </summary>
    private const int MaxDepth = 32;
    /// <summary>
    /// Bounds reference chains in Resolve, so a cycle such as 1 0 R pointing to 2 0 R pointing back
    /// to 1 0 R ends after eight lookups.
    /// </summary>
    private const int MaxReferenceHops = 8;
    /// <summary>
    /// Throws ArgumentException when there is no /FDF key or no following "&lt;&lt;", and
    /// InvalidDataException when the dictionary fails to parse. A parsed object that is not a
    /// dictionary yields an empty set rather than an error.
    /// </summary>
    public static FormDataSet Read(ReadOnlyMemory<byte> fdf)
    {
        FormDataSet result = new FormDataSet();
        ReadOnlySpan<byte> span = fdf.Span;
        ReadOnlySpan<byte> kwFdf = "/FDF"u8;
        int fdfAt = PdfParser.IndexOf(span, kwFdf, 0);
        if (fdfAt < 0)
        {
            throw new ArgumentException("FDF: kein /FDF-Dictionary gefunden.", nameof (fdf));
        }
        // Takes the first "<<" after the key, so for "/FDF << /Fields [...] >>" parsing starts at
        // the dictionary that is the key's value.
        int dictAt = PdfParser.IndexOf(span, "<<"u8, fdfAt + kwFdf.Length);
        if (dictAt < 0)
        {
            throw new ArgumentException("FDF: das /FDF-Dictionary ist leer.", nameof (fdf));
        }
        PdfDictionary fdfDict;
        try
        {
            PdfParser dictParser = new PdfParser(fdf, 64);
            dictParser.Position = dictAt;
            fdfDict = dictParser.ParseObject() as PdfDictionary;
        }
        catch (Exception ex) when (ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            // Only these three parser exception types are wrapped; any other exception passes
            // through unchanged.
            throw new InvalidDataException("FDF: das /FDF-Dictionary liess sich nicht parsen.", ex);
        }
        if (fdfDict == null)
        {
            return result;
        }
        // Objekt-Tabelle aufbauen, dann die Indirektionen auflösen.
        Dictionary<PdfObjectId, PdfObject> objects = BuildObjectTable(fdf);
        // A null entry, an unresolvable reference or a value of an unexpected type leaves
        // SourceFile or Status null.
        result.SourceFile = AsFileSpecName(Resolve(fdfDict["F"], objects));
        result.Status = AsText(Resolve(fdfDict["Status"], objects));
        PdfArray rootFields = Resolve(fdfDict["Fields"], objects) as PdfArray;
        if (rootFields != null)
        {
            // Top-level fields start with an empty parent name, so their own /T becomes the full
            // name.
            WalkFields(rootFields, "", 0, result, objects);
        }
        return result;
    }
    /// <summary>
    /// Geht den Feld-Baum rekursiv ab: /T-Ketten werden mit Punkt verbunden,
    /// /V (Text, Name oder Mehrfachwahl-Array) ergibt den Wert, /Kids-Blätter
    /// ergänzen den Pfad weiter.
    /// </summary>
    private static void WalkFields(PdfArray fields, string parentName, int depth, FormDataSet result, Dictionary<PdfObjectId, PdfObject> objects)
    {
        // Stops descending past MaxDepth instead of throwing, which also ends loops of /Kids that
        // refer back to an ancestor.
        if (depth > MaxDepth)
        {
            return;
        }
        foreach (PdfObject item in fields)
        {
            // Entries that are not dictionaries are skipped, as are references that resolve to
            // nothing.
            if (Resolve(item, objects) is not PdfDictionary field)
            {
                continue;
            }
            PdfString partText = Resolve(field["T"], objects) as PdfString;
            string part = partText == null ? null : PdfText.DecodeString(partText.Bytes);
            // A field without /T passes its parent's name through. For example, parent "addr" with
            // kid /T (city) gives "addr.city", while a kid without /T under "addr" reports its
            // value as "addr" itself.
            string fullName = part == null ? parentName : parentName.Length == 0 ? part : parentName + "." + part;
            PdfObject value = field["V"];
            // Values are stored only for named fields. /V is tested before resolving, so a
            // reference to a missing object still reaches ExtractValues and simply yields no
            // values.
            if (fullName.Length > 0 && value != null)
            {
                List<string> values = ExtractValues(value, objects);
                // Zero values, as from an empty array or a number, leave the name unrecorded. A
                // name met twice keeps its first position and its last value.
                if (values.Count == 1)
                {
                    result.Set(fullName, values[0]);
                }
                else if (values.Count > 1)
                {
                    result.SetValues(fullName, values);
                }
            }
            // Kind-Felder vererben jetzt den Pfad.
            if (Resolve(field["Kids"], objects) is PdfArray kids)
            {
                // Kids are walked after the parent's own value is stored, so a parent name and its
                // children's names can both carry values.
                WalkFields(kids, fullName, depth + 1, result, objects);
            }
        }
    }
    /// <summary>
    /// Einzelwert → ein Element; Mehrfachwahl → alle gesetzten Optionen
    /// (Name- und String-Elemente gemischt).
    /// </summary>
    private static List<string> ExtractValues(PdfObject value, Dictionary<PdfObjectId, PdfObject> objects)
    {
        List<string> values = new List<string>();
        // Strings are decoded with PdfText.DecodeString, while names are taken by their Value
        // without decoding. Any other type, such as a number or dictionary, yields an empty list.
        switch (Resolve(value, objects))
        {
            case PdfString text:
                values.Add(PdfText.DecodeString(text.Bytes));
                break;
            case PdfName name:
                values.Add(name.Value);
                break;
            case PdfArray array:
                foreach (PdfObject item in array)
                {
                    // Array items are resolved one by one and only strings and names are kept, so
                    // [(A) 5 /B] gives two values.
                    switch (Resolve(item, objects))
                    {
                        case PdfString itemText:
                            values.Add(PdfText.DecodeString(itemText.Bytes));
                            break;
                        case PdfName itemName:
                            values.Add(itemName.Value);
                            break;
                    }
                }
                break;
        }
        return values;
    }
    private static PdfObject Resolve(PdfObject value, Dictionary<PdfObjectId, PdfObject> objects)
    {
        int hops = 0;
        // The counter is tested before each lookup, so at most MaxReferenceHops lookups happen. If
        // the value is still a reference after that, the reference itself is returned, and
        // callers' type tests then treat it as absent.
        while (value is PdfReference reference && hops++ < MaxReferenceHops)
        {
            // A reference whose object is not in the table resolves to null.
            if (!objects.TryGetValue(reference.Id, out value))
            {
                return null;
            }
        }
        return value;
    }
    private static string AsText(PdfObject value)
    {
        return value is PdfString text ? PdfText.DecodeString(text.Bytes) : null;
    }
    /// <summary>
    /// /F ist ein String oder (im vollen FDF) ein Datei-Spezifikations-Wörterbuch.
    /// </summary>
    private static string AsFileSpecName(PdfObject value)
    {
        // A dictionary's nested /F is not passed through Resolve, so only a direct string there
        // counts.
        return value switch
        {
            PdfString text => PdfText.DecodeString(text.Bytes),
            PdfDictionary dict when dict["F"] is PdfString file => PdfText.DecodeString(file.Bytes),
            _ => null,
        };
    }
    /// <summary>
    /// Alle "n m obj ... endobj"-Objekte der Datei, gescant statt xref-aufgelöst —
    /// FDF ist klein und soll den Loader nicht binden. Mehrfachdefinitionen
    /// gewinnt das letzte Auftreten (Update-Konvention).
    /// </summary>
    private static Dictionary<PdfObjectId, PdfObject> BuildObjectTable(ReadOnlyMemory<byte> fdf)
    {
        Dictionary<PdfObjectId, PdfObject> objects = new Dictionary<PdfObjectId, PdfObject>();
        ReadOnlySpan<byte> all = fdf.Span;
        // scan always moves past the current match, even when the match is rejected or fails to
        // parse, so the loop ends after the last occurrence.
        int scan = 0;
        while (true)
        {
            int objAt = PdfParser.IndexOf(all, "obj"u8, scan);
            if (objAt < 0)
            {
                break;
            }
            scan = objAt + 3;
            // Requires PDF whitespace before "obj", which skips "endobj" because its "obj" follows
            // 'd'.
            if (objAt == 0 || !IsWhitespace(all[objAt - 1]))
            {
                continue;
            }
            // Rejects matches that continue with a letter or digit, such as "object".
            if (objAt + 3 < all.Length && (IsDigit(all[objAt + 3]) || IsLetter(all[objAt + 3])))
            {
                continue;
            }
            int start = FindIndirectObjectStart(all, objAt);
            if (start < 0)
            {
                continue;
            }
            try
            {
                // Each object gets its own parser, positioned at the header start found above.
                PdfParser objParser = new PdfParser(fdf, 64);
                objParser.Position = start;
                (PdfObjectId, PdfObject) parsed = objParser.ParseIndirectObjectAt(start);
                PdfObjectId id = parsed.Item1;
                PdfObject value = parsed.Item2;
                // The indexer assignment lets a later definition of the same id replace an earlier
                // one.
                objects[id] = value;
            }
            catch (Exception ex) when (ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
            {
                // Ein verkorkstes Objekt kostet nur sich selbst.
            }
        }
        return objects;
    }
    /// <summary>
    /// Sucht von "obj" rückwärts den Kopf "n m obj". Liefert dessen Anfang oder -1.
    /// </summary>
    private static int FindIndirectObjectStart(ReadOnlySpan<byte> span, int objAt)
    {
        // Trace for "12 0 obj" with objAt at 'o': skip the space, consume "0" as generation,
        // require whitespace, consume "12" and return the index of '1'. An empty generation, gap
        // or object number gives -1.
        int i = objAt - 1;
        while (i >= 0 && (IsWhitespace(span[i])))
        {
            i--;
        }
        int generationEnd = i;
        while (i >= 0 && (IsDigit(span[i])))
        {
            i--;
        }
        if (i == generationEnd)
        {
            return -1;
        }
        int numberEnd = i;
        while (i >= 0 && (IsWhitespace(span[i])))
        {
            i--;
        }
        if (i == numberEnd)
        {
            return -1;
        }
        int numberStart = i;
        while (i >= 0 && (IsDigit(span[i])))
        {
            i--;
        }
        // When the object number begins the buffer, i stops at -1 and the result is 0.
        if (i != numberStart)
        {
            return i + 1;
        }
        return -1;
    }
    private static bool IsWhitespace(byte b)
    {
        // The six PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and space.
        return b is 0 or 9 or 10 or 12 or 13 or 32;
    }
    private static bool IsDigit(byte b)
    {
        return b >= 48 && b <= 57;
    }
    private static bool IsLetter(byte b)
    {
        // ASCII letters only.
        return b is >= 97 and <= 122 or >= 65 and <= 90;
    }
}
