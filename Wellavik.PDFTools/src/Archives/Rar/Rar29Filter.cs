/*
 * Reverses the standard RAR 3/4 filters after LZSS decoding. While the decoder runs, Lies is
 * called for each filter command with the current output count. It reads the declaration bytes,
 * and Deute turns them into a Programm, identified by length and CRC32, plus a Bereich holding
 * register values and an absolute start. The Zustand object carries programs, regions and the last
 * used program number across calls within one stream. Once all output exists, WendeAn runs the
 * regions in declaration order on a scratch buffer, chains filters that continue a previous
 * result, and writes the results back.
 */
namespace Wellavik.PDFTools.Archives.Rar;

using AlnoTo.Kompression;
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Erkennt die Standardfilter von RAR 3/4 anhand des Fingerabdrucks ihrer Bytefolge und rechnet sie nach.
/// </summary>
internal static class Rar29Filter
{
    // Die virtuelle Maschine, die RAR dafür benutzt, führt eigene Bytebefehle aus; die Filter sind aber fast immer dieselben
    // Programme. Deshalb prüft man auf die zwei Angaben daran – die Prüfsumme der Bytefolge und ihre Länge – und baut die paar bekannten Filter
    // direkt nach, statt eine ganze virtuelle Maschine einzubauen.

    private const ulong FingerabdruckDelta = 124789327741UL;
    private const ulong FingerabdruckE8 = 230541453447UL;
    private const ulong FingerabdruckE8E9 = 245833917822UL;
    private const ulong FingerabdruckRgb = 640422796744UL;
    private const ulong FingerabdruckAudio = 930875827969UL;
    /// <summary>
    /// Size of the scratch memory each filter works in; register 7 starts with it, and WendeAn
    /// allocates one buffer of this size.
    /// </summary>
    private const int VmSpeicherGroesse = 0x40000;
    /// <summary>
    /// Upper bound for E8 lengths and starting value of register 3.
    /// </summary>
    private const int ArbeitsGroesse = 0x3C000;
    private const int SystemGlobalAdresse = 0x3C000;
    private const int SystemGlobalGroesse = 0x40;
    /// <summary>
    /// Largest amount of global data a declaration may carry; Deute rejects more.
    /// </summary>
    private const int BenutzerGlobalGroesse = 0x1FC0;

    /// <summary>
    /// Filter program known by its fingerprint. It keeps the length used last, which a later
    /// declaration without its own length takes over, and how often it was reused, which goes into
    /// register 5.
    /// </summary>
    internal sealed class Programm
    {
        internal ulong Fingerabdruck { get; init; }
        internal uint AlteFilterLaenge { get; set; }
        internal uint Nutzungszahl { get; set; }
    }

    /// <summary>
    /// One filter run over a stretch of output. Anfang is an absolute position in the unpacked
    /// data, Laenge its size, and Register the eight starting values the filter reads its
    /// parameters from.
    /// </summary>
    internal sealed class Bereich
    {
        internal required Programm Programm { get; init; }
        internal required uint[] Register { get; init; }
        internal long Anfang { get; init; }
        internal uint Laenge { get; init; }
    }

    /// <summary>
    /// Filter state for one stream. A program's number is its index in Programme, Bereiche keep
    /// declaration order, and ZuletztGenutzt applies when a declaration names no program.
    /// </summary>
    internal sealed class Zustand
    {
        internal List<Programm> Programme { get; } = [];
        internal List<Bereich> Bereiche { get; } = [];
        internal int ZuletztGenutzt { get; set; }
    }

    /// <summary>
    /// Liest die Filteranmeldung aus dem gepackten Strom: Kennzeichen, Länge und die Bytes der Anmeldung.
    /// </summary>

    internal static void Lies(RarBitleser leser, Zustand zustand, long ausgabeStelle, string name)
    {
        // The low three bits give the declaration length: 0 to 5 mean 1 to 6 bytes, 6 means one
        // more byte plus 7, and 7 means a 16-bit big-endian length. The higher bits are flags read
        // in Deute. Example: low bits 2 give 3 bytes.
        byte kennzeichen = (byte)leser.Lies(8);
        int laenge = (kennzeichen & 7) + 1;
        if (laenge == 7)
        {
            laenge = (int)leser.Lies(8) + 7;
        }
        else if (laenge == 8)
        {
            laenge = (int)leser.Lies(8) << 8;
            laenge |= (int)leser.Lies(8);
        }
        // Only the 16-bit form can produce 0 here.
        if (laenge is <= 0 or > 65536)
        {
            throw new InvalidDataException($"'{name}' meldet ein Filterprogramm unmoeglicher Laenge an.");
        }
        var code = new byte[laenge];
        for (var i = 0; i < laenge; i++)
        {
            code[i] = (byte)leser.Lies(8);
        }
        Deute(code, kennzeichen, zustand, ausgabeStelle, name);
    }

    /// <summary>
    /// Decodes one declaration with its own bit reader: which program, where the filter starts, how
    /// long it is, which registers differ, and, for a new program, its bytecode. A region is
    /// recorded only when the length ends up above zero.
    /// </summary>
    private static void Deute(byte[] code, byte kennzeichen, Zustand zustand, long ausgabeStelle, string name)
    {
        var leser = new SpeicherBitleser(code);
        int programmNummer;
        // Flag 0x80 names the program explicitly. Number 0 drops all programs and pending regions
        // and then starts program 0 afresh; any other number n refers to index n-1.
        if ((kennzeichen & 0x80) != 0)
        {
            programmNummer = (int)LiesVmZahl(leser);
            if (programmNummer == 0)
            {
                zustand.Bereiche.Clear();
                zustand.Programme.Clear();
            }
            else
            {
                programmNummer--;
            }
            // An index equal to Count is allowed and means a new program whose bytecode follows
            // further down.
            if (programmNummer < 0 || programmNummer > zustand.Programme.Count)
            {
                throw new InvalidDataException($"'{name}' verweist auf ein Filterprogramm, das es nicht gibt.");
            }
            zustand.ZuletztGenutzt = programmNummer;
        }
        else
        {
            // Without the flag, the program of the previous declaration is taken again.
            programmNummer = zustand.ZuletztGenutzt;
        }

        Programm? programm = programmNummer < zustand.Programme.Count ? zustand.Programme[programmNummer] : null;
        if (programm != null)
        {
            // Only a reused program counts up; its count later goes into register 5, while a new
            // program gets 0 there.
            programm.Nutzungszahl++;
        }

        // The start is relative to the current output position; flag 0x40 adds another 258.
        long stelle = (long)LiesVmZahl(leser) + ausgabeStelle;
        if ((kennzeichen & 0x40) != 0)
        {
            stelle += 258;
        }

        // Flag 0x20 carries an explicit length. Otherwise the program's last length applies, or 0
        // for a new program, which leaves no region.
        uint filterLaenge = (kennzeichen & 0x20) != 0 ? LiesVmZahl(leser) : (programm?.AlteFilterLaenge ?? 0);

        // Die Anfangswerte der Register – wenige, die sonstigen bleiben Null.
        var register = new uint[8];
        // Registers 3, 4, 5 and 7 get fixed starting values; registers 0, 1, 2 and 6 stay zero
        // unless overridden.
        register[3] = ArbeitsGroesse;
        register[4] = filterLaenge;
        register[5] = programm?.Nutzungszahl ?? 0;
        register[7] = VmSpeicherGroesse;
        if ((kennzeichen & 0x10) != 0)
        {
            // Flag 0x10 brings a 7-bit mask in which bit i means register i gets its own value,
            // read in ascending order. Example: mask 0b0000101 sets registers 0 and 2.
            var nummern = leser.Lies(7);
            for (var i = 0; i < 7; i++)
            {
                if ((nummern & 1 << i) != 0)
                {
                    register[i] = LiesVmZahl(leser);
                }
            }
        }

        if (programm == null)
        {
            // For a new program, its bytecode length and bytes follow. The program is added at
            // index Count, which equals programmNummer after the check above.
            var laenge = LiesVmZahl(leser);
            if (laenge > 65536 || laenge == 0)
            {
                throw new InvalidDataException($"'{name}' meldet ein Filterprogramm unmoeglicher Laenge an.");
            }
            var programmCode = new byte[laenge];
            for (var i = 0; i < laenge; i++)
            {
                programmCode[i] = (byte)leser.Lies(8);
            }
            programm = Uebersetze(programmCode, name);
            zustand.Programme.Add(programm);
        }
        // Remembered so that the next declaration for this program may omit the length.
        programm.AlteFilterLaenge = filterLaenge;

        // Flag 0x08 marks global data, which is read past and discarded after its size is checked.
        if ((kennzeichen & 0x8) != 0)
        {
            // Globale Filterdaten; die Standardfilter brauchen sie nicht, sie werden übersprungen.
            var laenge = LiesVmZahl(leser);
            if (laenge > BenutzerGlobalGroesse)
            {
                throw new InvalidDataException($"'{name}' meldet zu viele globale Filterdaten an.");
            }
            for (var i = 0; i < laenge; i++)
            {
                leser.Lies(8);
            }
        }

        // AmEnde means the reader ran past the declaration bytes, so some field was filled with
        // padding zeros.
        if (leser.AmEnde)
        {
            throw new InvalidDataException($"Die Filteranmeldung von '{name}' ist unvollstaendig.");
        }
        if (zustand.Bereiche.Count > 8192)
        {
            throw new InvalidDataException($"'{name}' meldet unglaubwuerdig viele Filterbereiche an.");
        }
        if (filterLaenge > 0)
        {
            zustand.Bereiche.Add(new Bereich { Programm = programm, Register = register, Anfang = stelle, Laenge = filterLaenge });
        }
    }

    /// <summary>
    /// Prüft die Bytefolge des Filterprogramms und bildet ihren Fingerabdruck aus Länge und CRC32; mehr braucht es nicht, um die passende Schablone zu finden.
    /// </summary>
    private static Programm Uebersetze(byte[] bytecode, string name)
    {
        // Byte 0 must equal the XOR of all later bytes. Example: 05 01 04 passes, since 01 XOR 04
        // is 05. The fingerprint puts the length in the upper 32 bits and the CRC32 of all bytes,
        // byte 0 included, in the lower.
        byte pruefung = 0;
        for (var i = 1; i < bytecode.Length; i++)
        {
            pruefung ^= bytecode[i];
        }
        if (bytecode.Length == 0 || pruefung != bytecode[0])
        {
            throw new InvalidDataException($"Das Filterprogramm in '{name}' ist verfaelscht.");
        }
        return new Programm { Fingerabdruck = ((ulong)bytecode.Length << 32) | Crc32.Compute(bytecode) };
    }

    // Zahlen der Filteranmeldung: Zwei Bits sagen, ob 4, 8, 16 oder 32 Bits folgen.

    private static uint LiesVmZahl(SpeicherBitleser leser)
    {
        // Two selector bits pick the width: 0 gives 4 bits, 1 gives 8, 2 gives 16 and 3 gives 32.
        switch (leser.Lies(2))
        {
            case 0:
                return leser.Lies(4);
            case 1:
                var wert = leser.Lies(8);
                // An 8-bit value below 16 is instead combined with four more bits into a value
                // with the top 24 bits set. Example: 3 followed by 5 gives 0xFFFFFF35.
                return wert >= 16 ? wert : 0xFFFFFF00U | wert << 4 | leser.Lies(4);
            case 2:
                return leser.Lies(16);
            default:
                return leser.Lies(32);
        }
    }

    // Wendet die angemeldeten Filter nach dem Entpacken auf die ausgepackten Daten an.

    internal static void WendeAn(byte[] ziel, Zustand zustand, string name)
    {
        if (zustand.Bereiche.Count == 0)
        {
            return;
        }
        // One scratch buffer serves all regions; it is cleared before each, so no bytes from the
        // previous run remain.
        var speicher = new byte[VmSpeicherGroesse];
        int i = 0;
        while (i < zustand.Bereiche.Count)
        {
            var bereich = zustand.Bereiche[i];
            // Regions that start before 0, are empty, reach past the output or exceed 0x20000
            // bytes are passed over and leave the output unchanged.
            if (bereich.Anfang < 0 || bereich.Laenge == 0 || bereich.Anfang + bereich.Laenge > ziel.Length || bereich.Laenge > 0x20000)
            {
                i++;
                continue;
            }
            var anfang = (int)bereich.Anfang;
            Array.Clear(speicher);
            // The input always sits at offset 0; each filter reports where in the buffer its
            // result lies and how long it is.
            Array.Copy(ziel, anfang, speicher, 0, (int)bereich.Laenge);
            var (ergebnisStelle, ergebnisLaenge) = Fuehre(bereich, speicher, bereich.Anfang, name);
            i++;

            // Folgen weitere Filter auf demselben Bereich mit der Länge des vorigen Ergebnisses, laufen sie über dieses Ergebnis weiter.
            while (i < zustand.Bereiche.Count && zustand.Bereiche[i].Anfang == bereich.Anfang && zustand.Bereiche[i].Laenge == ergebnisLaenge)
            {
                // The previous result is moved to offset 0 so the next filter finds its input
                // where it expects it.
                Array.Copy(speicher, ergebnisStelle, speicher, 0, (int)ergebnisLaenge);
                (ergebnisStelle, ergebnisLaenge) = Fuehre(zustand.Bereiche[i], speicher, bereich.Anfang, name);
                i++;
            }
            // Writing back in list order means a later region reads data already changed by
            // earlier ones.
            var laenge = (int)Math.Min(ergebnisLaenge, ziel.Length - anfang);
            Array.Copy(speicher, ergebnisStelle, ziel, anfang, laenge);
        }
    }

    /// <summary>
    /// Chooses the filter by fingerprint. The absolute start only matters to the E8 filters, and
    /// any other fingerprint stops with NotSupportedException.
    /// </summary>
    private static (int Stelle, uint Laenge) Fuehre(Bereich bereich, byte[] speicher, long stelle, string name)
    {
        return bereich.Programm.Fingerabdruck switch
        {
            FingerabdruckDelta => FuehreDelta(bereich, speicher, name),
            FingerabdruckE8 => FuehreE8(bereich, speicher, stelle, auchE9: false, name),
            FingerabdruckE8E9 => FuehreE8(bereich, speicher, stelle, auchE9: true, name),
            FingerabdruckRgb => FuehreRgb(bereich, speicher, name),
            FingerabdruckAudio => FuehreAudio(bereich, speicher, name),
            _ => throw new NotSupportedException(
                $"'{name}' nutzt ein eigenes RAR4-VM-Filterprogramm (Fingerabdruck " +
                $"0x{bereich.Programm.Fingerabdruck:X}). Nur die Standardfilter werden hier " +
                "gerechnet; ein eigenes Maschinenprogramm braeuchte die vollstaendige virtuelle Maschine von RAR."),
        };
    }

    /// <summary>
    /// Delta: Die Daten stehen kanalweise als Differenzen hintereinander; der Filter rechnet sie, nach Kanälen verschränkt, in die Werte zurück.
    /// </summary>
    private static (int Stelle, uint Laenge) FuehreDelta(Bereich bereich, byte[] speicher, string name)
    {
        // Register 4 holds the length and register 0 the channel count. Output goes to the area
        // behind the input, so the result starts at offset laenge.
        uint laenge = bereich.Register[4];
        uint kanaele = bereich.Register[0];
        if (laenge > 0x1E000 || kanaele > 128 || kanaele == 0)
        {
            throw new InvalidDataException($"Der Delta-Filter in '{name}' nennt unmoegliche Angaben.");
        }
        // Input is read in order, channel by channel, and scattered with stride kanaele. Each
        // value is the channel's previous value minus the input byte, wrapping in byte arithmetic.
        // Example with 2 channels and bytes FF FF FF FF: channel 0 fills positions 0 and 2 with 1
        // and 2, and channel 1 fills positions 1 and 3 likewise.
        int lesen = 0;
        for (uint kanal = 0; kanal < kanaele; kanal++)
        {
            byte letzter = 0;
            for (uint stelle = kanal; stelle < laenge; stelle += kanaele)
            {
                if (lesen >= laenge)
                {
                    throw new InvalidDataException($"Der Delta-Filter in '{name}' liest ueber seine Daten hinaus.");
                }
                letzter -= speicher[lesen++];
                speicher[laenge + stelle] = letzter;
            }
        }
        return ((int)laenge, laenge);
    }

    /// <summary>
    /// E8/E9: Sprungziele stehen bei x86-Programmen relativ da; beim Packen wurden sie in absolute Adressen umgerechnet, weil sich dieselben Ziele
    /// dann öfter wiederholen. Hier wird das zurückgerechnet.
    /// </summary>
    private static (int Stelle, uint Laenge) FuehreE8(Bereich bereich, byte[] speicher, long stelle, bool auchE9, string name)
    {
        // Works in place on the input at offset 0. More than four bytes are needed so that one
        // opcode with its four-byte operand fits.
        uint laenge = bereich.Register[4];
        if (laenge > ArbeitsGroesse || laenge <= 4)
        {
            throw new InvalidDataException($"Der E8-Filter in '{name}' nennt eine unmoegliche Laenge.");
        }
        // The loop stops five bytes before the end, so every operand read stays inside the length.
        for (uint i = 0; i <= laenge - 5; i++)
        {
            var befehl = speicher[i];
            if (befehl == 0xE8 || (auchE9 && befehl == 0xE9))
            {
                // adresse is the operand's absolute position in the output, wrapped to 32 bits. A
                // negative operand whose magnitude does not exceed it gets 0x1000000 added, an
                // operand from 0 to 0xFFFFFF has adresse subtracted, and others stay. Example:
                // adresse 0x100 with operand 0x150 gives 0x50; operand -16 gives 0xFFFFF0.
                uint adresse = (uint)stelle + i + 1;
                var zahl = (int)Lies32(speicher, (int)i + 1);
                if (zahl < 0 && adresse >= (uint)-zahl)
                {
                    Schreibe32(speicher, (int)i + 1, (uint)(zahl + 0x1000000));
                }
                else if (zahl >= 0 && (uint)zahl < 0x1000000)
                {
                    Schreibe32(speicher, (int)i + 1, (uint)zahl - adresse);
                }
                // Skips the four operand bytes so they are not taken for opcodes.
                i += 4;
            }
        }
        return (0, laenge);
    }

    /// <summary>
    /// Farbfilter: Aus dem Wert oben, oben rechts und dem vorigen Wert wird eine Schätzung gewählt, gegen die die gepackten Differenzen zurückgerechnet werden.
    /// Danach wird der mittlere Farbkanal auf die beiden anderen aufgerechnet.
    /// </summary>
    private static (int Stelle, uint Laenge) FuehreRgb(Bereich bereich, byte[] speicher, string name)
    {
        // Register 0 gives the distance back to the reference bytes, register 1 the triple offset
        // where the final pass starts, and register 4 the length. Output goes behind the input at
        // offset laenge.
        uint anfang = bereich.Register[0];
        uint offset = bereich.Register[1];
        uint laenge = bereich.Register[4];
        if (laenge > 0x1E000 || anfang > laenge || laenge < 3 || offset > 2)
        {
            throw new InvalidDataException($"Der RGB-Filter in '{name}' nennt unmoegliche Angaben.");
        }
        int lesen = 0;
        for (uint kanal = 0; kanal < 3; kanal++)
        {
            byte letzterWert = 0;
            // davor points anfang bytes back into the output for this channel. A prediction from
            // it is made only once it lies inside the output area, so the earliest bytes just use
            // the channel's previous value.
            long davor = laenge + kanal - anfang;
            for (uint stelle = kanal; stelle < laenge; stelle += 3)
            {
                if (lesen >= laenge)
                {
                    throw new InvalidDataException($"Der RGB-Filter in '{name}' liest ueber seine Daten hinaus.");
                }
                if (davor >= laenge && davor + 3 < speicher.Length)
                {
                    byte oben = speicher[davor];
                    byte links = speicher[davor + 3];
                    // The previous value is kept when the byte-pair distance is not larger than
                    // both other measures. Otherwise the byte at davor+3 is taken if the
                    // previous-value distance is no larger than the sum measure, else the byte at
                    // davor. Example: davor byte 10, davor+3 byte 20 and previous 12 give measures
                    // 10, 2 and 12, so 20 is used.
                    uint abweichungLinks = (uint)Math.Abs(links - oben);
                    uint abweichungOben = (uint)Math.Abs(letzterWert - oben);
                    uint abweichungDiagonal = (uint)Math.Abs(links - oben + letzterWert - oben);
                    if (abweichungLinks > abweichungOben || abweichungLinks > abweichungDiagonal)
                    {
                        letzterWert = abweichungOben <= abweichungDiagonal ? links : oben;
                    }
                }
                letzterWert -= speicher[lesen++];
                speicher[laenge + stelle] = letzterWert;
                davor += 3;
            }
        }
        // Final pass: within each triple from the offset on, the middle byte is added to the bytes
        // before and after it, modulo 256.
        for (uint stelle = offset; stelle + 2 < laenge; stelle += 3)
        {
            speicher[laenge + stelle] += speicher[laenge + stelle + 1];
            speicher[laenge + stelle + 2] += speicher[laenge + stelle + 1];
        }
        return ((int)laenge, laenge);
    }

    /// <summary>
    /// Tonproben: Der Filter schätzt jede Probe aus der vorigen und den letzten drei Differenzen, rechnet die gepackte Abweichung dagegen und
    /// passt seine Gewichte alle 32 Proben an den kleinsten aufgelaufenen Fehler an.
    /// </summary>
    private static (int Stelle, uint Laenge) FuehreAudio(Bereich bereich, byte[] speicher, string name)
    {
        // Register 4 holds the length and register 0 the channel count. Each channel keeps its own
        // predictor, and output goes behind the input.
        uint laenge = bereich.Register[4];
        uint kanaele = bereich.Register[0];
        if (laenge > 0x1E000 || kanaele > 128 || kanaele == 0)
        {
            throw new InvalidDataException($"Der Ton-Filter in '{name}' nennt unmoegliche Angaben.");
        }
        int lesen = 0;
        for (uint kanal = 0; kanal < kanaele; kanal++)
        {
            var differenzen = new int[3];
            var gewichte = new int[3];
            var fehler = new int[7];
            int davor = 0;
            int letzteDifferenz = 0;
            uint zaehler = 0;
            for (uint stelle = kanal; stelle < laenge; stelle += kanaele)
            {
                if (lesen >= laenge)
                {
                    throw new InvalidDataException($"Der Ton-Filter in '{name}' liest ueber seine Daten hinaus.");
                }
                var proben = (sbyte)speicher[lesen++];
                differenzen[2] = differenzen[1];
                differenzen[1] = letzteDifferenz - differenzen[0];
                differenzen[0] = letzteDifferenz;
                // The prediction is the previous sample plus the weighted last three differences,
                // with weights counted in eighths, kept to the low byte. The stored sample is the
                // prediction minus the signed input byte.
                int vorhersage = (8 * davor + gewichte[0] * differenzen[0] + gewichte[1] * differenzen[1] + gewichte[2] * differenzen[2]) >> 3 & 0xFF;
                var ergebnis = (vorhersage - proben) & 0xFF;
                // Seven error sums accumulate the input scaled by 8 against each difference, added
                // or subtracted. Sum 0 stands for no change; sums 1 to 6 stand for lowering or
                // raising one of the three weights.
                int vorzeichen = proben * 8;
                fehler[0] += Math.Abs(vorzeichen);
                fehler[1] += Math.Abs(vorzeichen - differenzen[0]);
                fehler[2] += Math.Abs(vorzeichen + differenzen[0]);
                fehler[3] += Math.Abs(vorzeichen - differenzen[1]);
                fehler[4] += Math.Abs(vorzeichen + differenzen[1]);
                fehler[5] += Math.Abs(vorzeichen - differenzen[2]);
                fehler[6] += Math.Abs(vorzeichen + differenzen[2]);
                // The new difference is wrapped into the signed byte range.
                letzteDifferenz = (sbyte)(ergebnis - davor);
                davor = ergebnis;
                speicher[laenge + stelle] = (byte)ergebnis;

                // The adjustment runs at samples 0, 32, 64 and so on of each channel, since the
                // counter is tested before it is incremented.
                if ((zaehler++ & 0x1F) != 0)
                {
                    continue;
                }
                // The smallest sum wins, with the lower index taken on ties; index 0 leaves the
                // weights as they are. All sums then restart at zero.
                int bester = 0;
                for (int i = 1; i < 7; i++)
                {
                    if (fehler[i] < fehler[bester])
                    {
                        bester = i;
                    }
                }
                Array.Clear(fehler);
                // Each step changes one weight by one, and the checks keep every weight between
                // -17 and 16.
                switch (bester)
                {
                    case 1:
                        if (gewichte[0] >= -16)
                        {
                            gewichte[0]--;
                        }
                        break;
                    case 2:
                        if (gewichte[0] < 16)
                        {
                            gewichte[0]++;
                        }
                        break;
                    case 3:
                        if (gewichte[1] >= -16)
                        {
                            gewichte[1]--;
                        }
                        break;
                    case 4:
                        if (gewichte[1] < 16)
                        {
                            gewichte[1]++;
                        }
                        break;
                    case 5:
                        if (gewichte[2] >= -16)
                        {
                            gewichte[2]--;
                        }
                        break;
                    case 6:
                        if (gewichte[2] < 16)
                        {
                            gewichte[2]++;
                        }
                        break;
                }
            }
        }
        return ((int)laenge, laenge);
    }

    /// <summary>
    /// Reads and writes 32-bit values in little-endian order, used for E8/E9 operands.
    /// </summary>
    private static uint Lies32(byte[] d, int p) => (uint)(d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24);

    private static void Schreibe32(byte[] d, int p, uint wert)
    {
        d[p] = (byte)wert;
        d[p + 1] = (byte)(wert >> 8);
        d[p + 2] = (byte)(wert >> 16);
        d[p + 3] = (byte)(wert >> 24);
    }

    /// <summary>
    /// Bitleser für die Bytes einer Filteranmeldung – er liest jedes Byte vom höchsten Bit an, liefert hinter dem Ende Nullen
    /// und merkt sich still, dass die Anmeldung zu Ende war.
    /// </summary>
    private sealed class SpeicherBitleser(byte[] daten)
    {
        private readonly byte[] _daten = daten;
        private int _stelle;

        /// <summary>
        /// Set once any bit was requested past the data, and never reset.
        /// </summary>
        internal bool AmEnde { get; private set; }

        internal uint Lies(int bits)
        {
            uint wert = 0;
            for (var i = 0; i < bits; i++)
            {
                int wortstelle = _stelle >> 3;
                // Bits past the end count as zero but still advance the position.
                if (wortstelle >= _daten.Length)
                {
                    AmEnde = true;
                    wert <<= 1;
                    _stelle++;
                    continue;
                }
                var bit = _daten[wortstelle] >> (7 - (_stelle & 7)) & 1;
                wert = wert << 1 | (uint)bit;
                _stelle++;
            }
            return wert;
        }
    }
}
