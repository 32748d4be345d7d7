// Stand-in for the KSeF API 2.0 server (Poland's national e-invoice system), which can't be reached from here.
// It serves the FA(3) invoices of a folder to one context NIP, accepts one KSeF token and XAdES-signed requests.
// Start: dotnet stubs/KSeF/bin/Debug/net10.0/KSeF.dll <folder> <context NIP> <token> <token certificate file> <url>
// KSEFKONF.URL is then <url>/v2; the token certificate (PEM) written to the file goes into KSEFKONF.TOKENCERT.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;

string folder = args[0], nip = args[1], token = args[2];
using RSA klucz = RSA.Create(2048);
using X509Certificate2 cert = new CertificateRequest("CN=KSeF token encryption (stand-in)", klucz, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(args[3], cert.ExportCertificatePem());

ConcurrentDictionary<string, long> wyzwania = new();                        // challenge -> timestampMs
ConcurrentDictionary<string, (string Nr, int Kod, string Opis)> logowania = new(); // authenticationToken -> status
ConcurrentDictionary<string, bool> sesje = new();                           // accessToken

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Use((c, next) =>
{
    c.Response.OnStarting(() =>
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Path} {c.Response.StatusCode}");
        return Task.CompletedTask;
    });
    return next();
});
var api = app.MapGroup("/v2");

IResult Blad(int kod, string opis, int http = 400) =>
    Results.Json(new { exception = new { exceptionDetailList = new[] { new { exceptionCode = kod, exceptionDescription = opis } } } }, statusCode: http);
string Bearer(HttpRequest r) => r.Headers.Authorization.ToString().Replace("Bearer ", "");
string Losowy(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n));
object Start(int kod, string opis)
{
    string t = Losowy(32), nr = DateTime.Now.ToString("yyyyMMdd") + "-AU-" + Losowy(5);
    logowania[t] = (nr, kod, opis);
    return new { referenceNumber = nr, authenticationToken = new { token = t, validUntil = DateTimeOffset.Now.AddMinutes(15) } };
}
bool Wyzwanie(string w) => wyzwania.TryRemove(w, out long ms) && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms < 600000;

// Faktury folderu: numer KSeF, data zapisu (czas pliku), XML
XmlNode W(XmlNode n, string sciezka) => n?.SelectSingleNode(string.Join("/", sciezka.Split('/').Select(s => $"*[local-name()='{s}']")));
string T(XmlNode n, string sciezka) => W(n, sciezka)?.InnerText ?? "";
byte Crc8(string s)
{
    int c = 0;
    foreach (byte b in Encoding.ASCII.GetBytes(s))
    {
        c ^= b;
        for (int i = 0; i < 8; i++) c = ((c & 0x80) != 0 ? (c << 1) ^ 0x07 : c << 1) & 0xFF;
    }
    return (byte)c;
}
IEnumerable<(string Numer, DateTime Zapis, XmlElement F, byte[] Xml)> Faktury() => Directory.GetFiles(folder, "*.xml").Select(p =>
{
    byte[] b = File.ReadAllBytes(p);
    XmlDocument d = new();
    d.Load(new MemoryStream(b));
    DateTime zapis = File.GetLastWriteTimeUtc(p);
    string n = $"{T(d.DocumentElement, "Podmiot1/DaneIdentyfikacyjne/NIP")}-{zapis:yyyyMMdd}-{Convert.ToHexString(SHA256.HashData(b))[..12]}";
    return ($"{n}-{Crc8(n):X2}", zapis, d.DocumentElement, b);
}).OrderBy(f => f.zapis);
object Podmiot(XmlNode p) => new
{
    identifier = W(p, "DaneIdentyfikacyjne/NIP") != null ? new { type = "Nip", value = T(p, "DaneIdentyfikacyjne/NIP") }
        : W(p, "DaneIdentyfikacyjne/NrVatUE") != null ? new { type = "VatUe", value = T(p, "DaneIdentyfikacyjne/KodUE") + T(p, "DaneIdentyfikacyjne/NrVatUE") }
        : W(p, "DaneIdentyfikacyjne/NrID") != null ? new { type = "Other", value = T(p, "DaneIdentyfikacyjne/NrID") } : new { type = "None", value = (string)null },
    name = T(p, "DaneIdentyfikacyjne/Nazwa"),
    role = T(p, "Rola") == "" ? 0 : int.Parse(T(p, "Rola"))
};

api.MapGet("/security/public-key-certificates", () => new[]
{
    new { certificate = Convert.ToBase64String(cert.RawData), validFrom = cert.NotBefore, validTo = cert.NotAfter, usage = new[] { "KsefTokenEncryption" } }
});

api.MapPost("/auth/challenge", () =>
{
    DateTimeOffset t = DateTimeOffset.UtcNow;
    string w = $"{t:yyyyMMdd}-CR-{Losowy(5)}-{Losowy(5)}-{Losowy(1)}";
    wyzwania[w] = t.ToUnixTimeMilliseconds();
    return new { challenge = w, timestamp = t, timestampMs = t.ToUnixTimeMilliseconds() };
});

api.MapPost("/auth/ksef-token", (JsonElement z) =>
{
    string w = z.GetProperty("challenge").GetString();
    long ms = wyzwania.GetValueOrDefault(w);
    if (!Wyzwanie(w)) return Blad(21401, "Nieprawidłowe wyzwanie autoryzacyjne");
    string jawny;
    try { jawny = Encoding.UTF8.GetString(klucz.Decrypt(Convert.FromBase64String(z.GetProperty("encryptedToken").GetString()), RSAEncryptionPadding.OaepSHA256)); }
    catch (CryptographicException) { jawny = ""; }
    bool ok = jawny == $"{token}|{ms}" && z.GetProperty("contextIdentifier").GetProperty("value").GetString() == nip;
    // The final status is stored at once, so the first status query already returns it, whereas
    // KSeF handles authentication asynchronously and can first report code 100.
    return Results.Json(Start(ok ? 200 : 450, ok ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu"), statusCode: 202);
});

api.MapPost("/auth/xades-signature", async (HttpRequest r) =>
{
    XmlDocument d = new() { PreserveWhitespace = true };
    d.LoadXml(await new StreamReader(r.Body).ReadToEndAsync());
    if (!Wyzwanie(T(d, "AuthTokenRequest/Challenge"))) return Blad(21401, "Nieprawidłowe wyzwanie autoryzacyjne");
    bool ok;
    try
    {
        SignedXml sx = new(d);
        sx.LoadXml((XmlElement)d.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        X509Certificate2 c = sx.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates[0] as X509Certificate2;
        ok = sx.CheckSignature(c, true) && sx.SignedInfo.References.Count == 2 && T(d, "AuthTokenRequest/ContextIdentifier/Nip") == nip;
    }
    catch (Exception) { ok = false; }
    return Results.Json(Start(ok ? 200 : 460, ok ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem z powodu błędu certyfikatu"), statusCode: 202);
});

api.MapGet("/auth/{nr}", (string nr, HttpRequest r) =>
    logowania.TryGetValue(Bearer(r), out var s) && s.Nr == nr ? Results.Json(new { status = new { code = s.Kod, description = s.Opis } }) : Blad(21301, "Brak autoryzacji", 401));

api.MapPost("/auth/token/redeem", (HttpRequest r) =>
{
    if (!logowania.TryRemove(Bearer(r), out var s) || s.Kod != 200) return Blad(21301, "Brak autoryzacji", 401);
    string t = Losowy(32);
    sesje[t] = true;
    // The refresh token is kept nowhere, so it cannot be redeemed as KSeF allows through
    // /auth/token/refresh.
    return Results.Json(new { accessToken = new { token = t, validUntil = DateTimeOffset.Now.AddMinutes(15) }, refreshToken = new { token = Losowy(32), validUntil = DateTimeOffset.Now.AddDays(7) } });
});

api.MapDelete("/auth/sessions/current", (HttpRequest r) => sesje.TryRemove(Bearer(r), out _) ? Results.NoContent() : Blad(21301, "Brak autoryzacji", 401));

api.MapPost("/invoices/query/metadata", (JsonElement z, HttpRequest r, int pageOffset, int pageSize) =>
{
    if (!sesje.ContainsKey(Bearer(r))) return Blad(21301, "Brak autoryzacji", 401);
    JsonElement zakres = z.GetProperty("dateRange");
    // Only from and to are read; dateType and every other filter are ignored, and the file write
    // time serves as the date, while KSeF filters by the chosen date type and criteria.
    DateTime od = zakres.GetProperty("from").GetDateTime().ToUniversalTime(), doDaty = zakres.TryGetProperty("to", out JsonElement t) ? t.GetDateTime().ToUniversalTime() : DateTime.UtcNow;
    if (doDaty > od.AddMonths(3)) return Blad(21405, "Zakres dat przekracza 3 miesiące");
    string podmiot = z.GetProperty("subjectType").GetString();
    var lista = Faktury().Where(f => f.Zapis >= od && f.Zapis <= doDaty && podmiot switch
    {
        "Subject1" => T(f.F, "Podmiot1/DaneIdentyfikacyjne/NIP") == nip,
        "Subject2" => T(f.F, "Podmiot2/DaneIdentyfikacyjne/NIP") == nip,
        _ => f.F.ChildNodes.OfType<XmlElement>().Any(p => p.LocalName == "Podmiot3" && T(p, "DaneIdentyfikacyjne/NIP") == nip)
    }).ToList();
    // isTruncated is always false here, while KSeF sets it when a query reaches its result limit.
    return Results.Json(new
    {
        hasMore = lista.Count > (pageOffset + 1) * pageSize,
        isTruncated = false,
        invoices = lista.Skip(pageOffset * pageSize).Take(pageSize).Select(f => new
        {
            ksefNumber = f.Numer,
            invoiceNumber = T(f.F, "Fa/P_2"),
            issueDate = T(f.F, "Fa/P_1"),
            permanentStorageDate = new DateTimeOffset(f.Zapis),
            seller = new { nip = T(f.F, "Podmiot1/DaneIdentyfikacyjne/NIP"), name = T(f.F, "Podmiot1/DaneIdentyfikacyjne/Nazwa") },
            buyer = Podmiot(W(f.F, "Podmiot2")),
            thirdSubjects = f.F.ChildNodes.OfType<XmlElement>().Where(p => p.LocalName == "Podmiot3").Select(Podmiot),
            grossAmount = decimal.Parse(T(f.F, "Fa/P_15"), System.Globalization.CultureInfo.InvariantCulture),
            currency = T(f.F, "Fa/KodWaluty"),
            invoiceHash = Convert.ToBase64String(SHA256.HashData(f.Xml))
        })
    });
});

api.MapGet("/invoices/ksef/{numer}", (string numer, HttpRequest r) =>
{
    if (!sesje.ContainsKey(Bearer(r))) return Blad(21301, "Brak autoryzacji", 401);
    var f = Faktury().FirstOrDefault(f => f.Numer == numer);
    return f.Xml != null ? Results.Bytes(f.Xml, "application/xml") : Blad(21164, $"Faktura o numerze {numer} nie została znaleziona");
});

app.Run(args[4]);
