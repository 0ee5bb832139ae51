/*
 * Each job builds or reads an IPP message through IppMessage, IppWriter and IppReader. The jobs
 * that build a message end in WriteAndReadBack, which serialises it, saves it and parses the same
 * bytes again, so the printout shows what the reader recovers. Groups are added with AddGroup and
 * filled by chained Add calls, and every built request opens with the group from
 * AddOperationAttributes. Print and Show turn any message into text, decoding each value by its
 * own tag.
 */
using System.Text;
using AlnoTo.Ipp;

// Runs the jobs of AlnoTo.Ipp on files named on the command line:
//   get-printer-attributes PRINTER-URI OUT.ipp   build the request, write it, read it back
//   print-job PRINTER-URI DOCUMENT OUT.ipp       the same with a document behind the attributes
//   read FILE.ipp                                read any message (request or response) and print it
//   answer REQUEST.ipp OUT.ipp                   read a request and write an Ok response at the negotiated version
//   collection OUT.ipp                           write a media-col collection, read it back and parse it
//   version MAJOR.MINOR                          the version a response to that request version gets
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: JOB ARGS... (get-printer-attributes, print-job, read, answer, collection, version)");
    return 2;
}

// Only IppProtocolException is caught, and it becomes exit code 1. Other exceptions, such as those
// from a missing argument or file, propagate.
try
{
    switch (args[0])
    {
        case "get-printer-attributes":
        {
            IppMessage request = new(IppOperation.GetPrinterAttributes, 1);
            // AddOperationAttributes returns the group it created, so requested-attributes lands
            // in the operation group after the four entries added there.
            AddOperationAttributes(request, args[1])
                .Add(IppAttribute.Keywords("requested-attributes", ["printer-name", "printer-state", "media-col-default"]));
            WriteAndReadBack(request, args[2]);
            break;
        }
        case "print-job":
        {
            // The document bytes go into Data, and Print later reports their length separately
            // from the attribute groups.
            IppMessage request = new(IppOperation.PrintJob, 2) { Data = File.ReadAllBytes(args[2]) };
            AddOperationAttributes(request, args[1])
                .Add(IppAttribute.Text(IppValueTag.NameWithoutLanguage, "job-name", Path.GetFileName(args[2])))
                .Add(IppAttribute.Text(IppValueTag.MimeMediaType, "document-format", "application/octet-stream"));
            request.AddGroup(IppDelimiterTag.JobAttributes)
                .Add(IppAttribute.Integer("copies", 1))
                .Add(IppAttribute.Keywords("sides", ["one-sided"]));
            WriteAndReadBack(request, args[3]);
            break;
        }
        case "read":
            Print(IppReader.Read(File.ReadAllBytes(args[1])));
            break;
        case "answer":
        {
            IppMessage request = IppReader.Read(File.ReadAllBytes(args[1]));
            // The response is built from the parsed request and gets its own operation attributes
            // first. The printer group then holds one value of each kind that Show formats
            // differently: name, enum, range, resolution and boolean.
            IppMessage response = IppMessage.Response(IppStatus.Ok, request);
            response.AddGroup(IppDelimiterTag.OperationAttributes)
                .Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"))
                .Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "en"));
            response.AddGroup(IppDelimiterTag.PrinterAttributes)
                .Add(IppAttribute.Text(IppValueTag.NameWithoutLanguage, "printer-name", "example"))
                .Add(IppAttribute.Enumeration("printer-state", 3))
                .Add(IppAttribute.Range("copies-supported", 1, 99))
                .Add(IppAttribute.Resolutions("printer-resolution-supported", [300, 600]))
                .Add(IppAttribute.Boolean("color-supported", true));
            WriteAndReadBack(response, args[2]);
            break;
        }
        case "collection":
        {
            // media-size is a collection nested inside the media-col collection, so the round trip
            // has to carry one level of nesting.
            IppCollection size = new IppCollection().AddInteger("x-dimension", 21000).AddInteger("y-dimension", 29700);
            IppCollection media = new IppCollection().AddCollection("media-size", size).AddKeyword("media-source", "main");
            IppMessage request = new(IppOperation.PrintJob, 3);
            AddOperationAttributes(request, "ipp://localhost/ipp/print");
            request.AddGroup(IppDelimiterTag.JobAttributes).Add(IppAttribute.Collections("media-col", [media]));
            IppMessage back = WriteAndReadBack(request, args[1]);
            // Find takes the media-col attribute from the read-back message, and
            // IppCollection.Parse rebuilds the collections from its values. The ?. calls print
            // empty text when media-size is missing.
            foreach (IppCollection parsed in IppCollection.Parse(back.Find(IppDelimiterTag.JobAttributes, "media-col")!))
            {
                IppCollection? parsedSize = parsed.Collection("media-size");
                Console.WriteLine($"parsed media-col: media-size {parsedSize?.Integer("x-dimension")} x {parsedSize?.Integer("y-dimension")}, media-source {parsed.Keyword("media-source")}");
            }
            break;
        }
        case "version":
        {
            // A request version such as "2.0" is split at the dot. An argument with no dot makes
            // parts[1] throw IndexOutOfRangeException, which the catch above does not handle.
            string[] parts = args[1].Split('.');
            (int major, int minor) = IppVersionNegotiation.ForResponse(int.Parse(parts[0]), int.Parse(parts[1]));
            Console.WriteLine($"request {args[1]} -> response {major}.{minor}");
            break;
        }
        default:
            Console.Error.WriteLine($"unknown job {args[0]}");
            return 2;
    }
}
catch (IppProtocolException ex)
{
    Console.Error.WriteLine($"IppProtocolException: {ex.Message}");
    return 1;
}
return 0;

static IppAttributeGroup AddOperationAttributes(IppMessage request, string printerUri)
    => request.AddGroup(IppDelimiterTag.OperationAttributes)
        .Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"))
        .Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "en"))
        .Add(IppAttribute.Text(IppValueTag.Uri, "printer-uri", printerUri))
        .Add(IppAttribute.Text(IppValueTag.NameWithoutLanguage, "requesting-user-name", "example"));

// Parses the in-memory bytes, not the saved file, and returns that parsed message, so a caller
// such as the collection job inspects what the reader recovered.
static IppMessage WriteAndReadBack(IppMessage message, string path)
{
    byte[] bytes = IppWriter.Write(message);
    File.WriteAllBytes(path, bytes);
    Console.WriteLine($"wrote {bytes.Length} bytes to {path}");
    IppMessage back = IppReader.Read(bytes);
    Print(back);
    return back;
}

static void Print(IppMessage message)
{
    // Responses are labelled with their status and requests with their operation. Both show Code
    // as four hex digits; a code of 2 prints as 0x0002.
    string code = message.IsResponse ? $"status {message.Status} (0x{message.Code:X4})" : $"operation {message.Operation} (0x{message.Code:X4})";
    Console.WriteLine($"IPP/{message.VersionMajor}.{message.VersionMinor} {(message.IsResponse ? "response" : "request")} {code}, request-id {message.RequestId}");
    foreach (IppAttributeGroup group in message.Groups)
    {
        Console.WriteLine($"  group {group.Tag}");
        foreach (IppAttribute attribute in group.Attributes)
        {
            Console.WriteLine($"    {attribute.Name} ({attribute.Tag}) = {Show(attribute)}");
        }
    }
    if (!message.Data.IsEmpty)
    {
        Console.WriteLine($"  document data: {message.Data.Length} bytes");
    }
}

// Each value is formatted by its own tag from TagAt(i), so a multi-value attribute or a
// collection's flattened entries can mix kinds. Integer and Enum need exactly 4 big-endian bytes
// (00 00 00 03 shows as 3), and Boolean needs 1 byte; other lengths fall through to UTF-8 text.
// Range, resolution, date and octet values print as hex, so the range 1..99 shows as
// 0000000100000063.
static string Show(IppAttribute attribute)
{
    List<string> shown = [];
    for (int i = 0; i < attribute.Values.Count; i++)
    {
        byte[] value = attribute.Values[i];
        shown.Add(attribute.TagAt(i) switch
        {
            IppValueTag.Integer or IppValueTag.Enum when value.Length == 4 => System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(value).ToString(),
            IppValueTag.Boolean when value.Length == 1 => value[0] != 0 ? "true" : "false",
            IppValueTag.RangeOfInteger or IppValueTag.Resolution or IppValueTag.DateTime or IppValueTag.OctetString => Convert.ToHexString(value),
            IppValueTag.BeginCollection => "{",
            IppValueTag.EndCollection => "}",
            IppValueTag.MemberAttrName => Encoding.UTF8.GetString(value) + ":",
            _ => Encoding.UTF8.GetString(value),
        });
    }
    return string.Join(" ", shown);
}
