using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlnoTo.Krypto;

namespace AlnoTo.Licensing.Tests;

public class LicensingTests
{
    /// <summary>
    /// Fixed "today" for every check, and the expiry tests place their dates relative to it.
    /// </summary>
    static readonly DateOnly Heute = new(2026, 6, 15);
    /// <summary>
    /// 32 lowercase hex characters, the same shape FingerabdruckUndAnfrage expects from
    /// MachineFingerprint.Current.
    /// </summary>
    const string Maschine = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Makes a fresh Ed25519 pair: a random 32-byte seed and the 32-byte public key derived from
    /// it.
    /// </summary>
    static (byte[] Seed, byte[] Oeffentlich) NeuerSchluessel()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var oeffentlich = new byte[32];
        Ed25519.OeffentlicherSchluessel(seed, oeffentlich);
        return (seed, oeffentlich);
    }

    /// <summary>
    /// Builds a token that grants only demo:export and is issued before Heute. A null ablauf means
    /// no expiry, and the default binding is Person with no machine.
    /// </summary>
    static LicenseToken Token(DateOnly? ablauf = null, LicenseBinding bindung = LicenseBinding.Person, string? maschine = null) =>
        new("Muster GmbH", new HashSet<string>(["demo:export"], StringComparer.Ordinal), new DateOnly(2026, 1, 1), ablauf, bindung, maschine);

    // ---- verify ----

    [Fact]
    public void EingebetteterSchluesselWeistFremdSigniertesAb()
    {
        var (seed, oeffentlich) = NeuerSchluessel();
        var code = LicenseSigner.SignEd25519(Token(), seed);
        // The embedded key must refuse a code signed with a fresh key, returning BadSignature and
        // no token, while the matching public key accepts the same code.
        var eingebettet = LicenseVerifier.Verify(code, Heute, Maschine);
        Assert.False(eingebettet.Valid);
        Assert.Equal(LicenseStatus.BadSignature, eingebettet.Status);
        Assert.Null(eingebettet.Token);

        var mitSchluessel = LicenseVerifier.VerifyEd25519(code, oeffentlich, Heute, Maschine);
        Assert.True(mitSchluessel.Valid);
        Assert.Equal("Muster GmbH", mitSchluessel.Token!.Licensee);
        Assert.True(mitSchluessel.Token.Grants("demo:export"));
    }

    [Fact]
    public void RsaSigniertGiltNurMitEigenemSchluessel()
    {
        using var rsa = RSA.Create(2048);
        // The private key is passed as Base64 PKCS#8 text, and the code verifies only with this
        // RSA instance, not with the built-in key.
        var code = LicenseSigner.Sign(Token(), Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
        Assert.Equal(LicenseStatus.Ok, LicenseVerifier.Verify(code, rsa, Heute, Maschine).Status);
        Assert.Equal(LicenseStatus.BadSignature, LicenseVerifier.Verify(code, Heute, Maschine).Status);
    }

    [Theory]
    [InlineData("")]
    [InlineData("KPL1.abc")]
    [InlineData("KPL3.abc.def")]
    [InlineData("KPL1.a.bcd")]
    [InlineData("KPL2.abc.def")]
    public void UnlesbarerCodeIstMalformed(string code)
    {
        var (_, oeffentlich) = NeuerSchluessel();
        // The inputs are empty text, too few parts, an unknown prefix, an undecodable part and a
        // KPL2 code with too few parts. Each must come back as Malformed rather than BadSignature.
        Assert.Equal(LicenseStatus.Malformed, LicenseVerifier.VerifyEd25519(code, oeffentlich, Heute, Maschine).Status);
    }

    [Fact]
    public void SigniertesNichtKanonischesIstMalformed()
    {
        var (seed, oeffentlich) = NeuerSchluessel();
        // The text is not in canonical token form, so even with a valid signature over it the code
        // must be Malformed: the payload has to parse as well.
        var nutzlast = Encoding.UTF8.GetBytes("licensee=x;features=a");
        var signatur = new byte[64];
        Ed25519.Signiere(seed, nutzlast, signatur);
        // Builds the dotted layout by hand: prefix, Base64Url payload, Base64Url signature.
        var code = "KPL1." + LicenseCodec.ToBase64Url(nutzlast) + "." + LicenseCodec.ToBase64Url(signatur);
        Assert.Equal(LicenseStatus.Malformed, LicenseVerifier.VerifyEd25519(code, oeffentlich, Heute, Maschine).Status);
    }

    [Theory]
    [InlineData("nutzlast")]
    [InlineData("signatur")]
    [InlineData("kurz")]
    public void VeraenderterCodeIstBadSignature(string was)
    {
        var (seed, oeffentlich) = NeuerSchluessel();
        var teile = LicenseSigner.SignEd25519(Token(), seed).Split('.');
        switch (was)
        {
            case "nutzlast":
                // Changes the granted feature inside the payload without signing it again.
                teile[1] = LicenseCodec.ToBase64Url(Encoding.UTF8.GetBytes(
                    Encoding.UTF8.GetString(LicenseCodec.FromBase64Url(teile[1])).Replace("demo:export", "demo:alles")));
                break;
            case "signatur":
                var sig = LicenseCodec.FromBase64Url(teile[2]);
                // Flips one bit of the 64-byte signature.
                sig[10] ^= 1;
                teile[2] = LicenseCodec.ToBase64Url(sig);
                break;
            case "kurz":
                // Cuts the signature to 40 bytes, which is expected to give BadSignature rather
                // than Malformed.
                teile[2] = LicenseCodec.ToBase64Url(LicenseCodec.FromBase64Url(teile[2])[..40]);
                break;
        }
        var ergebnis = LicenseVerifier.VerifyEd25519(string.Join('.', teile), oeffentlich, Heute, Maschine);
        Assert.Equal(LicenseStatus.BadSignature, ergebnis.Status);
        Assert.Null(ergebnis.Token);
    }

    [Theory]
    [InlineData(-1, LicenseStatus.Expired)]
    [InlineData(0, LicenseStatus.Ok)]
    [InlineData(1, LicenseStatus.Ok)]
    public void AblaufTagGiltNochDanachExpired(int tageAbHeute, LicenseStatus erwartet)
    {
        var (seed, oeffentlich) = NeuerSchluessel();
        // Expiry is inclusive. With tageAbHeute = 0 the code expires on Heute and is Ok, and with
        // -1 it expired yesterday and is Expired. The token is returned in every case.
        var code = LicenseSigner.SignEd25519(Token(Heute.AddDays(tageAbHeute)), seed);
        var ergebnis = LicenseVerifier.VerifyEd25519(code, oeffentlich, Heute, Maschine);
        Assert.Equal(erwartet, ergebnis.Status);
        Assert.NotNull(ergebnis.Token);
    }

    [Fact]
    public void FremdeMaschineIstMachineMismatch()
    {
        var (seed, oeffentlich) = NeuerSchluessel();
        var code = LicenseSigner.SignEd25519(Token(bindung: LicenseBinding.Machine, maschine: Maschine), seed);
        Assert.Equal(LicenseStatus.Ok, LicenseVerifier.VerifyEd25519(code, oeffentlich, Heute, Maschine).Status);
        // Replacing the first four hex characters with "ffff" gives an id of the same length that
        // differs from Maschine.
        Assert.Equal(LicenseStatus.MachineMismatch, LicenseVerifier.VerifyEd25519(code, oeffentlich, Heute, "ffff" + Maschine[4..]).Status);
        // An expired code for another machine reports Expired first.
        var abgelaufen = LicenseSigner.SignEd25519(Token(Heute.AddDays(-1), LicenseBinding.Machine, Maschine), seed);
        Assert.Equal(LicenseStatus.Expired, LicenseVerifier.VerifyEd25519(abgelaufen, oeffentlich, Heute, "anders").Status);
    }

    // ---- KPL2 with a test root made here ----

    const string LizenzOid = "2.25.147696104456295304205526185024949017709";

    /// <summary>
    /// Builds a two-level chain: a self-signed CA root with path length 0 and cert-signing usage,
    /// and a leaf signer issued by it. The leaf's extended key usage is LizenzOid, or a different
    /// usage when mitLizenzverwendung is false. The leaf's validity starts later than the root's,
    /// which the IssuedAt test relies on.
    /// </summary>
    static (X509Certificate2 Wurzel, X509Certificate2 Signierer) TestKette(bool mitLizenzverwendung = true)
    {
        using var wurzelSchluessel = RSA.Create(2048);
        var wurzelAnfrage = new CertificateRequest("CN=Test-Wurzel", wurzelSchluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        wurzelAnfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        wurzelAnfrage.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        var wurzel = wurzelAnfrage.CreateSelfSigned(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2035, 1, 1, 0, 0, 0, TimeSpan.Zero));

        using var signiererSchluessel = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=Test-Lizenzstelle", signiererSchluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var verwendung = new OidCollection { new Oid(mitLizenzverwendung ? LizenzOid : "1.3.6.1.5.5.7.3.3") };
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(verwendung, false));
        // Create with an issuer certificate gives a certificate without a private key, so
        // CopyWithPrivateKey attaches the signer key that SignKpl2 needs.
        using var nurOeffentlich = anfrage.Create(wurzel, new DateTimeOffset(2025, 6, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), [1, 2, 3, 4]);
        return (wurzel, nurOeffentlich.CopyWithPrivateKey(signiererSchluessel));
    }

    /// <summary>
    /// A pin is the uppercase hex SHA-256 of the certificate's DER bytes.
    /// </summary>
    static string Sha256(X509Certificate2 z) => Convert.ToHexString(SHA256.HashData(z.RawData));

    [Fact]
    public void Kpl2GiltNurMitGepinnterTestwurzel()
    {
        var (wurzel, signierer) = TestKette();
        using (wurzel) using (signierer)
        {
            // The root travels with the code as chain material, and verification passes only when
            // the pin equals that root's hash.
            var code = LicenseSigner.SignKpl2(Token(new DateOnly(2027, 1, 1)), signierer, [wurzel]);
            Assert.StartsWith("KPL2.", code);
            Assert.Equal(LicenseStatus.Ok, LicenseVerifier.VerifyKpl2(code, Sha256(wurzel), Heute, Maschine).Status);
            // The built-in pin names another root: refused.
            Assert.Equal(LicenseStatus.BadSignature, LicenseVerifier.Verify(code, Heute, Maschine).Status);
            // The signer itself may not serve as root.
            Assert.Equal(LicenseStatus.BadSignature, LicenseVerifier.VerifyKpl2(code, Sha256(signierer), Heute, Maschine).Status);
        }
    }

    [Fact]
    public void Kpl2OhneLizenzverwendungOderAusserhalbDerGueltigkeitAbgelehnt()
    {
        var (wurzel, signierer) = TestKette(mitLizenzverwendung: false);
        using (wurzel) using (signierer)
        {
            // Signing with a leaf that lacks the licence usage still succeeds, but verification
            // must refuse the code.
            var code = LicenseSigner.SignKpl2(Token(), signierer, [wurzel]);
            Assert.Equal(LicenseStatus.BadSignature, LicenseVerifier.VerifyKpl2(code, Sha256(wurzel), Heute, Maschine).Status);
        }
        var (wurzel2, signierer2) = TestKette();
        using (wurzel2) using (signierer2)
        {
            // Issued (2026-01-01 in Token()) is fine; issued before the signer's validity is not.
            var frueh = Token() with { IssuedAt = new DateOnly(2025, 1, 1) };
            var code = LicenseSigner.SignKpl2(frueh, signierer2, [wurzel2]);
            Assert.Equal(LicenseStatus.BadSignature, LicenseVerifier.VerifyKpl2(code, Sha256(wurzel2), Heute, Maschine).Status);
        }
    }

    // ---- licence file ----

    [Fact]
    public void LizenzdateiLiefertNurGueltigeZeilen()
    {
        var (wurzel, signierer) = TestKette();
        using (wurzel) using (signierer)
        {
            var (seed, _) = NeuerSchluessel();
            var kpl2 = LicenseSigner.SignKpl2(Token(), signierer, [wurzel]);
            var kpl1 = LicenseSigner.SignEd25519(Token(), seed);
            var abgelaufen = LicenseSigner.SignKpl2(Token(new DateOnly(2026, 2, 1)), signierer, [wurzel]);
            // Mixes a comment line, CRLF and LF endings, padding spaces, a KPL1 code from a fresh
            // key, an expired KPL2 code and an unreadable line. With the test pin, only the padded
            // KPL2 line may survive. The null entry in the list must not make the call fail.
            var inhalt = "# Lizenz\r\n" + kpl1 + "\r\n  " + kpl2 + "  \r\n" + abgelaufen + "\nKPL1x.y.z\n";
            var gueltig = LicenseFile.ReadValidTokens([inhalt, null], Heute, Maschine, Sha256(wurzel));
            Assert.Single(gueltig);
            Assert.Equal("Muster GmbH", gueltig[0].Licensee);
            // With the built-in root and key nothing here is valid.
            Assert.Empty(LicenseFile.ReadValidTokens([inhalt], Heute, Maschine));
        }
    }

    [Fact]
    public void LizenzdateiAusUmgebungsvariableWirdGelesen()
    {
        // A GUID in the name keeps parallel runs from sharing a file.
        var datei = Path.Combine(Path.GetTempPath(), "lizenz-" + Guid.NewGuid() + ".kpl");
        var (seed, _) = NeuerSchluessel();
        File.WriteAllText(datei, LicenseSigner.SignEd25519(Token(), seed) + "\n");
        // The variable is process-wide, so its old value is saved and put back in the finally
        // block.
        var vorher = Environment.GetEnvironmentVariable(LicenseFile.PathEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable(LicenseFile.PathEnvironmentVariable, datei);
            // A path named by the environment variable comes first among the candidates.
            Assert.Equal(datei, LicenseFile.CandidatePaths()[0]);
            // The embedded key refuses the token signed with a test key.
            Assert.Empty(LicenseFile.LoadValidTokens());
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseFile.PathEnvironmentVariable, vorher);
            File.Delete(datei);
        }
    }

    // ---- feature gate ----

    static LicenseProduct Produkt(string id) => new(id, "Demo",
        [new LicenseFeature(id + ":view", "Ansicht", LicenseRequirement.Free), new LicenseFeature(id + ":export", "Export", LicenseRequirement.Licensed)],
        [new LicenseEdition(id + ":basis", "Basis", 1, [id + ":lesen"], new Dictionary<string, long> { [id + ":seiten"] = 10 }),
         new LicenseEdition(id + ":profi", "Profi", 2, [id + ":*"], new Dictionary<string, long> { [id + ":seiten"] = 1000 })],
        [new LicenseLimit(id + ":seiten", "Seiten", "Stück")]);

    [Fact]
    public void SperreWieGebautInaktiv()
    {
        Licenses.Register(Produkt("gebaut"));
        // Without ForTesting the gate is off: everything is allowed, Require on an unknown id does
        // not throw, limits are long.MaxValue and the edition reported is profi.
        Assert.False(Licenses.Active);
        Assert.True(Licenses.Allows("gebaut:export"));
        Licenses.Require("unbekannt:x");
        Assert.Equal(long.MaxValue, Licenses.Limit("gebaut:seiten"));
        Assert.Equal("gebaut:profi", Licenses.Edition("gebaut").Id);
    }

    [Fact]
    public void SperreMitDurchsetzungOhneToken()
    {
        Licenses.Register(Produkt("ohne"));
        // Enforcement is on with no tokens inside this using block.
        using (Licenses.ForTesting(true))
        {
            Assert.True(Licenses.Allows("ohne:lesen"));      // lowest edition
            Assert.True(Licenses.Allows("ohne:view"));       // free in every edition
            Assert.False(Licenses.Allows("ohne:export"));
            Assert.False(Licenses.Allows("fremd:lesen"));    // unregistered product
            var e = Assert.Throws<LicenseRequiredException>(() => Licenses.Require("ohne:export"));
            Assert.Equal("ohne:export", e.Feature);
            // With no token the basis limit of 10 applies.
            Assert.Equal(10, Licenses.Limit("ohne:seiten"));
            Assert.Equal("ohne:basis", Licenses.Edition("ohne").Id);
        }
    }

    [Fact]
    public void SperreMitTokens()
    {
        Licenses.Register(Produkt("mit"));
        // ausgabe only names the profi edition and blocks export, while merkmal grants export
        // directly and sets seiten to 5.
        var ausgabe = new LicenseToken("a", new HashSet<string>(), Heute, null, Editions: new HashSet<string> { "mit:profi" },
            BlockedFeatures: new HashSet<string> { "mit:export" });
        var merkmal = new LicenseToken("b", new HashSet<string> { "mit:export" }, Heute, null,
            Limits: new Dictionary<string, long> { ["mit:seiten"] = 5 });
        using (Licenses.ForTesting(true, ausgabe))
        {
            // mit:druck is not declared in the product but falls under profi's mit:* grant.
            Assert.True(Licenses.Allows("mit:druck"));
            Assert.False(Licenses.Allows("mit:export"));      // blocked in its only token
            Assert.Equal(1000, Licenses.Limit("mit:seiten"));
            Assert.Equal("mit:profi", Licenses.Edition("mit").Id);
        }
        using (Licenses.ForTesting(true, ausgabe, merkmal))
        {
            // A block in one token does not cancel a grant made by another token.
            Assert.True(Licenses.Allows("mit:export"));       // granted by the other token
            Assert.Equal(5, Licenses.Limit("mit:seiten"));    // a token's limit beats the edition's
        }
    }

    // ---- feature ids ----

    [Theory]
    [InlineData("*", "sql:agent", true)]
    [InlineData("excel.write", "wellavik:excel.write", true)]
    [InlineData("excel:*", "excel:write.fast", true)]
    [InlineData("excel.*", "excel", false)]
    [InlineData("excel", "excel.write", true)]
    [InlineData("excel", "excelx", false)]
    [InlineData("excel:write", "excel.write", false)]
    [InlineData("pdftools", "pdftools.merge", true)]
    public void FeatureAbdeckung(string grant, string feature, bool erwartet)
    {
        // A plain grant covers the same id, any dotted sub-id, and the id under any product
        // prefix. So "excel" covers "excel.write" but not "excelx". ":" and "." do not stand for
        // each other, and "excel.*" needs something after the dot.
        Assert.Equal(erwartet, FeatureIds.Covers(grant, feature));
    }

    [Theory]
    [InlineData("sql:agent", true)]
    [InlineData("excel.*", true)]
    [InlineData("excel.*.x", false)]
    [InlineData("Sql:agent", false)]
    [InlineData("", false)]
    public void FeatureGueltigkeit(string id, bool erwartet)
    {
        // The cases show that valid ids are non-empty and lowercase, allow a wildcard only at the
        // end, and are at most MaxLength long.
        Assert.Equal(erwartet, FeatureIds.IsValid(id));
        Assert.False(FeatureIds.IsValid(new string('a', FeatureIds.MaxLength + 1)));
    }

    // ---- codec ----

    [Fact]
    public void CodecHinUndZurueck()
    {
        // The licensee holds ';' and '=' and a non-ASCII letter, so the codec must escape them and
        // the round trip must still give them back unchanged.
        var token = new LicenseToken("Müller; A=B", new HashSet<string> { "b", "a:x" }, new DateOnly(2026, 2, 3), null, LicenseBinding.Machine, Maschine,
            new HashSet<string> { "m1" }, new HashSet<string> { "a:x.y" }, new HashSet<string> { "g" }, new HashSet<string> { "t" },
            new HashSet<string> { "sql:standard" }, new Dictionary<string, long> { ["sql:z"] = 2, ["sql:a"] = 10 }, "lic-1");
        var text = LicenseCodec.Canonical(token);
        Assert.Contains(";expires=-;binding=machine;machine=" + Maschine, text);
        // Limits are written sorted by key, sql:a before sql:z, even though they were inserted the
        // other way round. A missing expiry is written as "-".
        Assert.Contains(";limits=sql:a=10,sql:z=2;id=lic-1", text);
        Assert.True(LicenseCodec.TryParseCanonical(text, out var zurueck));
        Assert.Equal(token.Licensee, zurueck!.Licensee);
        // Re-encoding the parsed token gives identical text, so the canonical form is stable.
        Assert.Equal(text, LicenseCodec.Canonical(zurueck));
        Assert.Equal(LicenseBinding.Machine, zurueck.Binding);
    }

    [Theory]
    [InlineData("licensee=;features=;issued=2026-02-30;expires=-")]
    [InlineData("licensee=;features=;issued=2026-02-03;expires=morgen")]
    [InlineData("licensee=;features=;issued=2026-02-03")]
    [InlineData("licensee=;features=;issued=2026-02-03;expires=-;editions=Bad Id")]
    [InlineData("licensee=;features=;issued=2026-02-03;expires=-;limits=sql:a=-5")]
    [InlineData("licensee=;features=;issued=2026-02-03;expires=-;limits=sql:a=1,sql:a=2")]
    [InlineData("licensee=a;features=;issued=2026-02-03;expires=-")]
    public void CodecWeistKaputtesAb(string text)
    {
        // The cases include an impossible calendar date, a non-date expiry, a missing expires
        // field, an edition id with a space, a negative limit and a repeated limit key.
        Assert.False(LicenseCodec.TryParseCanonical(text, out _));
    }

    [Fact]
    public void CodecOhneBindungIstPersonUndMaschineWirdVerworfen()
    {
        // Without a binding field the token is Person, and a machine field is dropped.
        Assert.True(LicenseCodec.TryParseCanonical("licensee=;features=;issued=2026-02-03;expires=-;machine=abc", out var t));
        Assert.Equal(LicenseBinding.Person, t!.Binding);
        Assert.Null(t.MachineId);
    }

    // ---- issuing ----

    [Fact]
    public void AusstellenPrueftKennungen()
    {
        var (seed, _) = NeuerSchluessel();
        // Each case must throw: a 31-byte seed, a feature id with a space, a negative limit, a
        // licence id with a colon, and RSA key text that is not Base64 PKCS#8.
        Assert.Throws<ArgumentException>(() => LicenseSigner.SignEd25519(Token(), seed[..31]));
        Assert.Throws<ArgumentException>(() => LicenseSigner.SignEd25519(Token() with { Features = new HashSet<string> { "a b" } }, seed));
        Assert.Throws<ArgumentException>(() => LicenseSigner.SignEd25519(Token() with { Limits = new Dictionary<string, long> { ["sql:a"] = -1 } }, seed));
        Assert.Throws<ArgumentException>(() => LicenseSigner.SignEd25519(Token() with { LicenseId = "a:b" }, seed));
        Assert.Throws<ArgumentException>(() => LicenseSigner.Sign(Token(), "kein-schluessel"));
    }

    [Fact]
    public void SpecsZerlegen()
    {
        // Spaces around separators and "=" are tolerated. The wildcard edition and the negative
        // limit are the two errors, and the valid entries are still returned.
        var ergebnis = LicenseSpecs.Parse("sql:standard; sql:*", "sql:cpu.max-cores = 8, sql:x=-1");
        Assert.False(ergebnis.Ok);
        Assert.Equal(2, ergebnis.Errors.Count);
        Assert.Equal(new HashSet<string> { "sql:standard" }, ergebnis.Editions);
        Assert.Equal(8, ergebnis.Limits!["sql:cpu.max-cores"]);
        var t = Token() with { Editions = ergebnis.Editions, Limits = ergebnis.Limits };
        Assert.Equal("Ausgaben: sql:standard\nGrenzwerte: sql:cpu.max-cores=8", LicenseSpecs.Describe(t));
    }

    // ---- machine fingerprint and request ----

    [Fact]
    public void FingerabdruckUndAnfrage()
    {
        var id = MachineFingerprint.Current();
        Assert.Matches("^[0-9a-f]{32}$", id);
        // Empty signals are dropped and order does not matter, so ["b","a",""] and ["a","b"] hash
        // alike.
        Assert.Equal(MachineFingerprint.FromSignals(["b", "a", ""]), MachineFingerprint.FromSignals(["a", "b"]));
        // Worked case: the signals sorted to "a","b" and joined with U+001F, then hashed with
        // SHA-256, give an id made of the first 16 bytes as 32 lowercase hex characters.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("a\u001Fb"u8)[..16]), MachineFingerprint.FromSignals(["b", "a"]));
        // A non-blank given id wins over the signals and comes back trimmed and lowercased.
        Assert.Equal("abc", MachineFingerprint.Resolve("  ABC ", ["x"]));

        var anfrage = LicenseRequest.ForThisMachine();
        Assert.Equal(id, anfrage.MachineId);
        // Turning LF into CRLF must still parse to an equal request.
        Assert.True(LicenseRequest.TryParse(anfrage.ToString().Replace("\n", "\r\n"), out var zurueck));
        Assert.Equal(anfrage, zurueck);
        // A bare id with surrounding whitespace is accepted as a request.
        Assert.True(LicenseRequest.TryParse("  " + id + "\n", out var blank));
        Assert.Equal(id, blank!.MachineId);
        Assert.False(LicenseRequest.TryParse("Maschinen-ID:\n", out _));
        Assert.False(LicenseRequest.TryParse("xyz", out _));
    }

    // ---- online activation against a refusing loopback stand-in ----

    [Fact]
    public async Task AktivierungWirdAbgelehnt()
    {
        using var stelle = new Ablehnstelle(403, "{\"fehler\":\"Code unbekannt\"}");
        using var http = new HttpClient();
        // The activation code comes back trimmed in the posted JSON, as the assertion on the body
        // shows.
        var antwort = await Lizenzabruf.AktivierenAsync(http, [stelle.Adresse], " ABC-1 ", new LicenseRequest(Maschine, "pc"));
        Assert.False(antwort.Gelungen);
        Assert.Null(antwort.Lizenz);
        Assert.Equal("Code unbekannt", antwort.Meldung);
        var anfrage = Assert.Single(stelle.Anfragen);
        Assert.StartsWith("POST /lizenz/aktivieren ", anfrage);
        // The expected body fixes both the key order and the field names exactly.
        Assert.EndsWith("{\"code\":\"ABC-1\",\"machineId\":\"" + Maschine + "\",\"machineName\":\"pc\"}", anfrage);
    }

    [Fact]
    public async Task ServerfehlerUndUnerreichbarFuehrenZurNaechstenAdresse()
    {
        using var kaputt = new Ablehnstelle(503, "{}");
        using var ablehnend = new Ablehnstelle(200, "{\"fehler\":\"nein\"}");
        // A closed loopback port: nothing answers.
        var frei = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        frei.Start();
        var tot = $"http://127.0.0.1:{((System.Net.IPEndPoint)frei.LocalEndpoint).Port}";
        frei.Stop();
        using var http = new HttpClient();
        // Addresses are tried in order. The refused port and the 503 both move on to the next one,
        // and the 200 answer without a licence is taken as final.
        var antwort = await Lizenzabruf.ErneuernAsync(http, [tot, kaputt.Adresse, ablehnend.Adresse], "KPL2.a.b.c", Maschine);
        Assert.False(antwort.Gelungen);
        // 200 without "lizenz" is a refusal, with the service's own message.
        Assert.Equal("nein", antwort.Meldung);
        Assert.Single(kaputt.Anfragen);
        Assert.StartsWith("POST /lizenz/erneuern ", ablehnend.Anfragen.Single());

        // When every address fails, the message lists each one, with the 503 entry showing its
        // address and status.
        var keine = await Lizenzabruf.ErneuernAsync(http, [tot, kaputt.Adresse], "x", Maschine);
        Assert.False(keine.Gelungen);
        Assert.StartsWith("Die Zertifikatsstelle ist nicht erreichbar: ", keine.Meldung);
        Assert.Contains(kaputt.Adresse + ": 503", keine.Meldung);
    }

    [Fact]
    public void ErneuerungNurFuerKpl2KurzVorAblauf()
    {
        // Builds a KPL2-shaped code whose trailing parts are placeholders. BrauchtErneuerung is
        // expected to decide from the payload alone.
        string Code(DateOnly? ablauf) =>
            "KPL2." + LicenseCodec.ToBase64Url(Encoding.UTF8.GetBytes(LicenseCodec.Canonical(Token(ablauf)))) + ".c2ln.eA";
        // Worked cases: renewal is due 30 days before expiry, is not due at 31 days, and is due
        // once the code has expired. A code without expiry never needs renewal.
        Assert.True(Lizenzabruf.BrauchtErneuerung(Code(Heute.AddDays(30)), Heute));
        Assert.False(Lizenzabruf.BrauchtErneuerung(Code(Heute.AddDays(31)), Heute));
        Assert.True(Lizenzabruf.BrauchtErneuerung(Code(Heute.AddDays(-3)), Heute));
        Assert.False(Lizenzabruf.BrauchtErneuerung(Code(null), Heute));
        // Keeps the same payload under a KPL1 prefix with one trailing part, which must never
        // count as due.
        Assert.False(Lizenzabruf.BrauchtErneuerung("KPL1" + Code(Heute)[4..^5], Heute));
    }
}
