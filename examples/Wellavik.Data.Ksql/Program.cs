// Beispiel zu Wellavik.Data.Ksql:
//   query VERBINDUNGSTEXT SQL   – Abfrage an einen MelsaNo-/TDS-Server (Vorgabe-Port 1333)
//   port DATENORT               – der Datenort mit MelsaNo-Vorgabe-Port
//   decfloat TEXT | interval TEXT – die Werttypen lesen
using Wellavik.Data.Ksql;

// Every job needs at least one argument after its name.
if (args.Length < 2)
{
    Console.Error.WriteLine("Aufruf: query VERBINDUNGSTEXT SQL | port DATENORT | decfloat TEXT | interval TEXT");
    return 2;
}

try
{
    switch (args[0])
    {
        case "query":
            // The reader, command and connection are disposed asynchronously in that order when
            // the block ends.
            await using (var verbindung = new KsqlConnection(args[1]))
            {
                await verbindung.OpenAsync();
                Console.Error.WriteLine($"{verbindung.ServerProgramName} {verbindung.ServerVersion}");
                await using var befehl = verbindung.CreateCommand();
                befehl.CommandText = args[2];
                await using var leser = await befehl.ExecuteReaderAsync();
                // A do loop prints the set that is already current first; each set shows a header
                // of column names and types, then its rows, until NextResultAsync finds no further
                // set.
                do
                {
                    Console.WriteLine(string.Join('\t', Enumerable.Range(0, leser.FieldCount).Select(i => $"{leser.GetName(i)} ({leser.GetDataTypeName(i)})")));
                    while (await leser.ReadAsync())
                        Console.WriteLine(string.Join('\t', Enumerable.Range(0, leser.FieldCount).Select(i => leser.IsDBNull(i) ? "NULL" : leser.GetValue(i).ToString())));
                } while (await leser.NextResultAsync());
            }
            break;
        case "port":
            // The given data source gets KsqlConnection.DefaultPort applied through
            // WithDefaultPort.
            Console.WriteLine(KsqlConnectionStringBuilder.WithDefaultPort(args[1], KsqlConnection.DefaultPort));
            break;
        case "decfloat":
            var zahl = KsqlDecfloat.Parse(args[1]);
            Console.WriteLine($"{zahl.Text} = {zahl.ToDouble()}");
            break;
        case "interval":
            var intervall = KsqlInterval.Parse(args[1]);
            Console.WriteLine($"{intervall.Months} Monate, {intervall.Time}");
            break;
        default:
            Console.Error.WriteLine("Unbekannter Auftrag " + args[0]);
            return 2;
    }
    return 0;
}
catch (Exception fehler) when (fehler is KsqlException or FormatException)
{
    // Only KsqlException and FormatException map to exit code 1; any other exception propagates.
    Console.Error.WriteLine(fehler.Message);
    return 1;
}
