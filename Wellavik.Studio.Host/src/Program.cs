using AlnoTo.JsonRpc;
using Wellavik.Studio.Host;
using Wellavik.Studio.Protokoll;
using System.Text.Json;

////! Studio-Host: nimmt RPC-Aufrufe über Standardein- und -ausgabe entgegen und beendet sich, wenn die Gegenstelle endet (Eingabe schließt).
Stream ausgabe = Console.OpenStandardOutput();
Stream eingabe = Console.OpenStandardInput();

//// Alles, was geschrieben wird, bevor der Studio-RPC-Vertrag steht (etwa Laufzeitmeldungen),
//// geht nur an die Konsole – nie auf die RPC-Ausgabe.
Console.SetOut(Console.Error);

using RpcGegenstelle rpc = new(eingabe, ausgabe, Console.Error);
HostDienst dienst = new HostDienst(rpc);
rpc.Starte();
await rpc.Beendet.ConfigureAwait(false);
await dienst.DeaktiviereAlleAsync().ConfigureAwait(false);
return 0;
