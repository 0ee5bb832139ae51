/*
 * Command-line tool for the ICC colour classes: the first argument picks a job, and the rest are
 * paths, an intent name and device values. generate writes each built-in profile to a folder and
 * parses it back; parse lists a profile's header fields and its tag table; convert and proof load
 * two profiles and run device values through each chosen intent; deltae reads Lab pairs from a
 * text file and prints three colour-difference measures. The local helpers share the invariant
 * culture ci, so numbers are parsed and printed with '.' on any machine locale. Exit code 2 means
 * too few arguments or an unknown job, and 0 means success.
 */
using System.Globalization;
using AlnoTo.Imaging.Farbe;

// dotnet run --project examples/AlnoTo.Imaging.Farbe -- JOB INPUT...
var ci = CultureInfo.InvariantCulture;
// Each entry maps a job name to a generator that returns profile bytes. generate writes them as
// name + ".icc" in the order the dictionary enumerates, so adding an entry here is enough for it
// to be written.
var builtIn = new Dictionary<string, Func<byte[]>>
{
    ["srgb"] = IccStandardProfiles.SRgb, ["cmyk"] = IccStandardProfiles.Cmyk, ["displayp3"] = IccStandardProfiles.DisplayP3,
    ["adobergb1998"] = IccStandardProfiles.AdobeRgb1998, ["applergb"] = IccStandardProfiles.AppleRgb,
    ["colormatchrgb"] = IccStandardProfiles.ColorMatchRgb, ["prophotorgb"] = IccStandardProfiles.ProPhotoRgb,
    ["widegamutrgb"] = IccStandardProfiles.WideGamutRgb, ["gray"] = IccStandardProfiles.Gray,
};
// Only the job name and its first argument are checked here. The usage text goes to stderr, and
// exit code 2 keeps a usage error apart from success.
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: generate ORDNER | parse PROFIL.icc | convert QUELLE.icc ZIEL.icc INTENT WERT... | proof QUELLE.icc ZIEL.icc INTENT WERT... | deltae PAARE.txt");
    Console.Error.WriteLine("INTENT: perceptual | relative | saturation | absolute | all; WERT in 0..1");
    return 2;
}
IccProfile Load(string path) => IccProfile.Parse(File.ReadAllBytes(path));
// Prints up to four decimals with no trailing zeros, using the invariant culture: 0.123456 becomes
// "0.1235" and 1.0 becomes "1".
string Join(IEnumerable<double> values) => string.Join(" ", values.Select(v => v.ToString("0.####", ci)));
// Passing ci to string.Create keeps '.' as the decimal point in the interpolated L, A2 and B
// values, each shown with up to three decimals.
string LabText(IccLab lab) => string.Create(ci, $"Lab({lab.L:0.###}, {lab.A2:0.###}, {lab.B:0.###})");
// Any name other than the four listed, including "all" and misspellings, yields every
// IccRenderingIntent value, so the loops in convert and proof then run once per intent.
IccRenderingIntent[] Intents(string name) => name switch
{
    "perceptual" => [IccRenderingIntent.Perceptual],
    "relative" => [IccRenderingIntent.MediaRelativeColorimetric],
    "saturation" => [IccRenderingIntent.Saturation],
    "absolute" => [IccRenderingIntent.IccAbsoluteColorimetric],
    _ => Enum.GetValues<IccRenderingIntent>(),
};
// Device values start at the given argument index and are parsed with the invariant culture, so
// "0.5" works where the locale uses a comma. A value that cannot be parsed throws FormatException.
double[] Values(int from) => args.Skip(from).Select(a => double.Parse(a, ci)).ToArray();

switch (args[0])
{
    case "generate":
        Directory.CreateDirectory(args[1]);
        foreach (var (name, build) in builtIn)
        {
            var path = Path.Combine(args[1], name + ".icc");
            File.WriteAllBytes(path, build());
            // Loading the file just written and printing it checks that each generated profile
            // parses back.
            Console.WriteLine($"{path}: {Load(path)}");
        }
        break;
    case "parse":
        var profile = Load(args[1]);
        Console.WriteLine(profile);
        Console.WriteLine($"Version {profile.VersionMajor}.{profile.VersionMinor}, CMM '{profile.PreferredCmm}', Intent {profile.RenderingIntent}, Lichtart {profile.Illuminant}");
        Console.WriteLine($"Beschreibung: {profile.Description}");
        Console.WriteLine($"Copyright: {profile.Copyright}");
        Console.WriteLine($"Weisspunkt {profile.MediaWhitePoint}, Schwarzpunkt {profile.MediaBlackPoint}");
        // Only intents 0 to 2 are queried for A2B and B2A tables; absolute colorimetric is not
        // among them.
        Console.WriteLine($"Matrix/TRC {profile.HasMatrixTrc}, A2B0..2 {profile.HasLutAToB(IccRenderingIntent.Perceptual)}/{profile.HasLutAToB(IccRenderingIntent.MediaRelativeColorimetric)}/{profile.HasLutAToB(IccRenderingIntent.Saturation)}, B2A0..2 {profile.HasLutBToA(IccRenderingIntent.Perceptual)}/{profile.HasLutBToA(IccRenderingIntent.MediaRelativeColorimetric)}/{profile.HasLutBToA(IccRenderingIntent.Saturation)}");
        foreach (var tag in profile.Tags)
        {
            Console.WriteLine($"  {tag.Signature} {tag.TypeSignature} @{tag.Offset} +{tag.Length}");
        }
        break;
    case "convert":
    {
        var source = Load(args[1]);
        var destination = Load(args[2]);
        var device = Values(4);
        foreach (var intent in Intents(args[3]))
        {
            // Create returns null when no direct converter exists for this profile pair and
            // intent; the code below then tries a two-step path before giving up.
            var converter = IccColorConverter.Create(source, destination, intent);
            if (converter is not null)
            {
                Console.WriteLine($"{intent}: {Join(device)} -> {Join(converter.Convert(device))}");
                continue;
            }
            // Without a B2A table on the destination, the destination's matrix/TRC path goes back.
            var forward = IccColorTransform.Create(source, intent);
            var back = IccColorTransform.FromMatrixTrc(destination);
            // Either step may be null, and then the intent is reported as having no converter
            // instead of throwing.
            Console.WriteLine(forward is null || back is null
                ? $"{intent}: kein Umrechner fuer diese Profile"
                : $"{intent}: {Join(device)} -> {Join(back.FromConnectionSpace(forward.ToConnectionSpace(device)))} (Matrix/TRC des Ziels)");
        }
        break;
    }
    case "proof":
    {
        var source = Load(args[1]);
        var destination = Load(args[2]);
        var device = Values(4);
        foreach (var intent in Intents(args[3]))
        {
            // A null proof means this pair has no soft proof for the intent. Otherwise SourceLab,
            // ProofLab and GamutDeltaE are all computed from the same device values and printed on
            // one line.
            var proof = IccSoftProof.Create(source, destination, intent);
            Console.WriteLine(proof is null
                ? $"{intent}: kein Softproof fuer diese Profile"
                : $"{intent}: Vorlage {LabText(proof.SourceLab(device))}, Probe {LabText(proof.ProofLab(device))}, dE2000 {proof.GamutDeltaE(device).ToString("0.####", ci)}");
        }
        break;
    }
    case "deltae":
        // Each line: L1 a1 b1 L2 a2 b2
        foreach (var line in File.ReadLines(args[1]))
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of blanks, so "50  0 0\t60 0 0" gives six numbers. A token that is not a number
            // throws FormatException.
            var n = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, ci)).ToArray();
            // Blank or short lines are skipped, and any numbers after the sixth are ignored.
            if (n.Length < 6) continue;
            var a = new IccLab(n[0], n[1], n[2]);
            var b = new IccLab(n[3], n[4], n[5]);
            Console.WriteLine(string.Create(ci, $"{LabText(a)} {LabText(b)}: dE76 {IccDeltaE.Cie76(a, b):0.0000}  dE94 {IccDeltaE.Cie94(a, b):0.0000}  dE2000 {IccDeltaE.Ciede2000(a, b):0.0000}"));
        }
        break;
    default:
        Console.Error.WriteLine("unbekannter JOB " + args[0]);
        return 2;
}
return 0;
