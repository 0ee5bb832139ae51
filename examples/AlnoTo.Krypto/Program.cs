/*
 * Runs one cryptographic primitive chosen by the first argument and prints its results as
 * lowercase hex. Inputs are either the contents of a file or the argument's own UTF-8 bytes, and
 * keys, nonces and seeds are parsed from hex. Several jobs run a full round trip, such as encrypt
 * then decrypt, encapsulate then decapsulate, or both sides of a handshake, and print both
 * outcomes for comparison. Usage errors and unknown jobs or hashes return 2, and a finished job
 * returns 0.
 */
using System.Text;
using AlnoTo.Krypto;
using AlnoTo.Krypto.Alt;
using AlnoTo.Krypto.Noise;

// dotnet run --project examples/AlnoTo.Krypto -- JOB ARGS...   (INPUT = a file path, else the text itself; HEX = hex bytes)
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: hash md4|md5|sha3-256|sha3-512|shake128|shake256 INPUT | rc4 KEYHEX INPUT | chacha20 KEYHEX NONCEHEX ZAEHLER INPUT"
        + " | poly1305 KEYHEX INPUT | aead KEYHEX NONCEHEX ZUSATZ INPUT | openssh KEYHEX SEQUENZ INPUT | x25519 SKALARHEX [UHEX]"
        + " | ed25519-sign SEEDHEX INPUT | ed25519-verify PUBHEX SIGHEX INPUT | mlkem INPUT | sntrup761 INPUT | cpace KENNWORT | noise XX|IK|XXpsk3 INPUT [mlkem]");
    return 2;
}
// An argument that names an existing file always means that file's bytes and is never taken as
// text.
static byte[] Eingabe(string a) => File.Exists(a) ? File.ReadAllBytes(a) : Encoding.UTF8.GetBytes(a);
// Convert.FromHexString throws FormatException on odd length or non-hex characters, so a malformed
// key ends the run with an exception rather than a usage message.
static byte[] Hex(string a) => Convert.FromHexString(a);
// Convert.ToHexString yields uppercase, which is lowered here for all output.
static string H(ReadOnlySpan<byte> b) => Convert.ToHexString(b).ToLowerInvariant();

switch (args[0])
{
    case "hash":
    {
        var daten = Eingabe(args[2]);
        // The buffer length fixes the output size: 64 bytes for sha3-512 and 32 for the others,
        // including both SHAKE variants. md4 and md5 replace the buffer with their own returned
        // array.
        byte[] ziel = args[1] is "sha3-512" ? new byte[64] : new byte[32];
        switch (args[1])
        {
            case "md4": ziel = Md4.Hash(daten); break;
            case "md5": ziel = Md5.Hash(daten); break;
            case "sha3-256": Keccak.Sha3x256(daten, ziel); break;
            case "sha3-512": Keccak.Sha3x512(daten, ziel); break;
            case "shake128": Keccak.Shake128(daten, ziel); break;
            case "shake256": Keccak.Shake256(daten, ziel); break;
            default: Console.Error.WriteLine("Unbekannter Hash: " + args[1]); return 2;
        }
        Console.WriteLine(H(ziel));
        break;
    }
    case "rc4":
        Console.WriteLine(H(Rc4.Wandle(Hex(args[1]), Eingabe(args[2]))));
        break;
    case "chacha20":
    {
        var daten = Eingabe(args[4]);
        var aus = new byte[daten.Length];
        // The parsed counter is the starting keystream block counter, and the output buffer
        // matches the input length.
        ChaCha20.Verschluessele(Hex(args[1]), Hex(args[2]), uint.Parse(args[3]), daten, aus);
        Console.WriteLine(H(aus));
        break;
    }
    case "poly1305":
    {
        var tag = new byte[16];
        Poly1305.Berechne(Hex(args[1]), Eingabe(args[2]), tag);
        Console.WriteLine(H(tag));
        break;
    }
    case "aead":
    {
        byte[] schluessel = Hex(args[1]), nonce = Hex(args[2]), zusatz = Eingabe(args[3]), klar = Eingabe(args[4]);
        var chiffrat = new byte[klar.Length];
        var tag = new byte[16];
        // The additional data is bound into the tag. The same buffers are then decrypted into a
        // fresh array to show the round trip.
        ChaCha20Poly1305Ietf.Verschluessele(schluessel, nonce, klar, zusatz, chiffrat, tag);
        Console.WriteLine("chiffrat " + H(chiffrat));
        Console.WriteLine("tag      " + H(tag));
        var zurueck = new byte[klar.Length];
        Console.WriteLine("entschluesselt " + ChaCha20Poly1305Ietf.TryEntschluessele(schluessel, nonce, chiffrat, zusatz, tag, zurueck) + ": " + Encoding.UTF8.GetString(zurueck));
        // Only one bit of the tag changes, so the second decryption must fail on the tag alone,
        // with ciphertext and additional data unchanged.
        tag[0] ^= 1;
        Console.WriteLine("falscher Tag " + ChaCha20Poly1305Ietf.TryEntschluessele(schluessel, nonce, chiffrat, zusatz, tag, zurueck));
        break;
    }
    case "openssh":
    {
        using var ssh = new ChaCha20Poly1305OpenSsh(Hex(args[1]));
        var sequenz = uint.Parse(args[2]);
        var nutzlast = Eingabe(args[3]);
        // Builds a packet with a 4-byte big-endian length ahead of the payload. For example, a
        // 5-byte payload gives 00 00 00 05 followed by the five bytes.
        var paket = new byte[4 + nutzlast.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(paket, (uint)nutzlast.Length);
        nutzlast.CopyTo(paket, 4);
        // Room for the encrypted packet plus a 16-byte tag after it.
        var ziel = new byte[paket.Length + 16];
        ssh.Verschluessele(sequenz, paket, ziel);
        Console.WriteLine("paket  " + H(ziel));
        // Reads back only the length field from the encrypted packet, using the same sequence
        // number.
        Console.WriteLine("laenge " + ssh.EntschluesseleLaenge(sequenz, ziel));
        // A separate copy, because in-place decryption would otherwise overwrite the packet while
        // the tail of ziel still supplies the tag.
        var anOrt = ziel[..paket.Length];
        // The printed payload skips the 4-byte length prefix.
        Console.WriteLine("entschluesselt " + ssh.TryEntschluesseleAnOrt(sequenz, anOrt, ziel.AsSpan(paket.Length)) + ": " + Encoding.UTF8.GetString(anOrt, 4, nutzlast.Length));
        break;
    }
    case "x25519":
    {
        var ergebnis = new byte[32];
        // With a second hex value the scalar multiplies that point. With only the scalar, the
        // public key is derived from it.
        if (args.Length > 2)
            X25519.Skalarmultiplikation(Hex(args[1]), Hex(args[2]), ergebnis);
        else
            X25519.OeffentlicherSchluessel(Hex(args[1]), ergebnis);
        Console.WriteLine(H(ergebnis));
        break;
    }
    case "ed25519-sign":
    {
        var seed = Hex(args[1]);
        var oeffentlich = new byte[Ed25519.SchluesselLaenge];
        var signatur = new byte[Ed25519.SignaturLaenge];
        // Public key and signature come from the same seed, so the printed pair verifies together.
        Ed25519.OeffentlicherSchluessel(seed, oeffentlich);
        Ed25519.Signiere(seed, Eingabe(args[2]), signatur);
        Console.WriteLine("oeffentlich " + H(oeffentlich));
        Console.WriteLine("signatur    " + H(signatur));
        break;
    }
    case "ed25519-verify":
        // Pruefe takes public key, message and then signature, which differs from the command-line
        // order of PUBHEX SIGHEX INPUT.
        Console.WriteLine(Ed25519.Pruefe(Hex(args[1]), Eingabe(args[3]), Hex(args[2])) ? "gueltig" : "ungueltig");
        break;
    case "mlkem":
    {
        // The 64 input-derived bytes d ∥ z make the key pair reproducible.
        var saat = new byte[64];
        Keccak.Shake256(Eingabe(args[1]), saat);
        var ek = new byte[MlKem768.OeffentlicherSchluesselLaenge];
        var dk = new byte[MlKem768.PrivaterSchluesselLaenge];
        MlKem768.ErzeugeSchluessel(saat.AsSpan(0, 32), saat.AsSpan(32), ek, dk);
        var kapsel = new byte[MlKem768.ChiffratLaenge];
        byte[] geheim = new byte[32], zurueck = new byte[32];
        var ok = MlKem768.TryKapsle(ek, kapsel, geheim);
        // The two printed secrets are equal when decapsulation recovers what encapsulation
        // produced.
        MlKem768.Entkapsle(dk, kapsel, zurueck);
        // Prints the key size and a short fingerprint instead of the whole encapsulation key.
        Console.WriteLine($"ek {ek.Length} Bytes, sha3-256 {Sha3(ek)}");
        Console.WriteLine($"kapsel {kapsel.Length} Bytes, gekapselt {ok}");
        Console.WriteLine("geheimnis   " + H(geheim));
        Console.WriteLine("entkapselt  " + H(zurueck));
        break;
    }
    case "sntrup761":
    {
        var pk = new byte[Sntrup761.OeffentlicherSchluesselLaenge];
        var sk = new byte[Sntrup761.PrivaterSchluesselLaenge];
        Sntrup761.ErzeugeSchluessel(pk, sk);
        var chiffrat = new byte[Sntrup761.ChiffratLaenge];
        var geheim = new byte[Sntrup761.GeheimnisLaenge];
        Sntrup761.Kapsle(pk, chiffrat, geheim);
        Console.WriteLine($"pk {pk.Length} Bytes, sk {sk.Length} Bytes, chiffrat {chiffrat.Length} Bytes");
        Console.WriteLine("geheimnis " + H(geheim));
        // With a further argument, the secret key and ciphertext are written as NAME.sk and
        // NAME.ct. The public key is not saved.
        if (args.Length > 2)
        {
            File.WriteAllBytes(args[2] + ".sk", sk);
            File.WriteAllBytes(args[2] + ".ct", chiffrat);
            Console.WriteLine("geschrieben: " + args[2] + ".sk/.ct");
        }
        break;
    }
    case "cpace":
    {
        var kennwort = Eingabe(args[1]);
        // Both parties share password, channel and session and differ only in their own identity.
        // Each then finishes with the other's message and identity.
        using var a = CPace.Starte(kennwort, "kanal"u8, "sitzung"u8, "A"u8);
        using var b = CPace.Starte(kennwort, "kanal"u8, "sitzung"u8, "B"u8);
        byte[] iskA = new byte[CPace.IskLaenge], iskB = new byte[CPace.IskLaenge];
        // The initiator flag tells each side its role. Equal keys are reported as "gleich".
        var okA = a.TryAbschliessen(b.Nachricht, "B"u8, initiator: true, iskA);
        var okB = b.TryAbschliessen(a.Nachricht, "A"u8, initiator: false, iskB);
        Console.WriteLine($"A {okA} isk {H(iskA)}");
        Console.WriteLine($"B {okB} isk {H(iskB)}");
        Console.WriteLine(iskA.AsSpan().SequenceEqual(iskB) ? "gleich" : "verschieden");
        break;
    }
    case "noise":
    {
        // Enum.Parse accepts only the member names, case-sensitively, and throws on anything else.
        var muster = Enum.Parse<NoiseMuster>(args[1]);
        var mlKem = args.Length > 3 && args[3] == "mlkem";
        // Both static keys are random on every run. The responder's public key is derived so that
        // the IK initiator can be given it in advance.
        byte[] sI = new byte[32], sR = new byte[32], pubR = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(sI);
        System.Security.Cryptography.RandomNumberGenerator.Fill(sR);
        X25519.OeffentlicherSchluessel(sR, pubR);
        // Only XXpsk3 gets a 32-byte pre-shared key, and the same buffer goes to both sides. Other
        // patterns get an empty one.
        var psk = muster == NoiseMuster.XXpsk3 ? new byte[32] : [];
        // Only IK hands the initiator the responder's static key up front, and the responder is
        // never given a remote key.
        using var ini = NoiseHandshake.Erzeuge(muster, true, "prolog"u8, sI, muster == NoiseMuster.IK ? pubR : [], psk, mlKem);
        using var ant = NoiseHandshake.Erzeuge(muster, false, "prolog"u8, sR, [], psk, mlKem);
        var puffer = new byte[NoiseHandshake.MaxNachricht];
        var nutz = new byte[NoiseHandshake.MaxNachricht];
        bool initiatorAmZug = true;
        // Sender and receiver swap after every message, each carrying an empty payload, until the
        // initiator reports completion. For example, XX ends after three messages: I->R, R->I,
        // I->R.
        while (!ini.Fertig)
        {
            var (schreiber, leser) = initiatorAmZug ? (ini, ant) : (ant, ini);
            var n = schreiber.SchreibeNachricht([], puffer);
            leser.LiesNachricht(puffer.AsSpan(0, n), nutz);
            Console.WriteLine($"nachricht {(initiatorAmZug ? "I->R" : "R->I")} {n} Bytes");
            initiatorAmZug = !initiatorAmZug;
        }
        // Equal handshake hashes show that both sides processed the same transcript.
        Console.WriteLine("hash " + H(ini.Hash) + (ini.Hash.SequenceEqual(ant.Hash) ? " (beide gleich)" : " (verschieden)"));
        // Splitting turns each finished handshake into a transport session. The initiator encrypts
        // and the responder decrypts.
        using var sitzungI = ini.Teile();
        using var sitzungR = ant.Teile();
        var klar = Eingabe(args[2]);
        // The ciphertext is the plaintext length plus a 16-byte tag.
        var chiffrat = new byte[klar.Length + 16];
        sitzungI.Verschluessele(klar, chiffrat);
        var zurueck = new byte[klar.Length];
        Console.WriteLine("transport " + H(chiffrat));
        Console.WriteLine("entschluesselt " + sitzungR.TryEntschluessele(chiffrat, zurueck) + ": " + Encoding.UTF8.GetString(zurueck));
        break;
    }
    default:
        Console.Error.WriteLine("Unbekannter Auftrag: " + args[0]);
        return 2;
}
return 0;

// Lowercase hex of the SHA3-256 digest cut to its first 16 digits, which is 8 of the 32 bytes.
static string Sha3(byte[] daten)
{
    var h = new byte[32];
    Keccak.Sha3x256(daten, h);
    return Convert.ToHexString(h).ToLowerInvariant()[..16];
}
