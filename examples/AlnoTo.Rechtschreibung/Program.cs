using AlnoTo.Rechtschreibung;

// Runs the jobs of AlnoTo.Rechtschreibung. DICT is the path of a Hunspell dictionary without its
// ending (for example /usr/share/hunspell/de_DE): DICT.aff and DICT.dic are read.
//   load DICT                  load the dictionary (bytes, encoding from SET) and print its size
//   load-text DICT             the same through AusText, from text read as UTF-8
//   check DICT WORD...         check single words
//   text DICT FILE             check a whole text file and list the misspelled words
//   suggest DICT WORD...       suggestions for each word
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: JOB DICT [WORD...|FILE] (load, load-text, check, text, suggest)");
    return 2;
}

string aff = args[1] + ".aff", dic = args[1] + ".dic";
Woerterbuch woerterbuch = args[0] == "load-text"
    ? Woerterbuch.AusText(File.ReadAllText(aff), File.ReadAllText(dic), Path.GetFileName(args[1]))
    : Woerterbuch.Lies(File.ReadAllBytes(aff), File.ReadAllBytes(dic), Path.GetFileName(args[1]));

switch (args[0])
{
    case "load":
    case "load-text":
        Console.WriteLine($"{woerterbuch.Sprache}: {woerterbuch.Staemme} stems");
        break;
    case "check":
        foreach (string wort in args.Skip(2))
            Console.WriteLine($"{wort}: {(woerterbuch.Pruefe(wort) ? "correct" : "wrong")}");
        break;
    case "text":
        string text = File.ReadAllText(args[2]);
        foreach (Rechtschreibfehler fehler in woerterbuch.PruefeText(text))
            Console.WriteLine($"{fehler.Anfang},{fehler.Laenge}: {fehler.Wort}");
        break;
    case "suggest":
        foreach (string wort in args.Skip(2))
            Console.WriteLine($"{wort}: {string.Join(", ", woerterbuch.Vorschlaege(wort))}");
        break;
    default:
        Console.Error.WriteLine($"unknown job {args[0]}");
        return 2;
}
return 0;
