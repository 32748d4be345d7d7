/*
 * A client for the KSeF API 2.0 that logs in either with an RSA-encrypted KSeF token or with an
 * XAdES-signed XML request, then lists invoice metadata and downloads invoice XML. Every request
 * goes through Zapytanie, which attaches Bearer when it is set, logs non-success responses and
 * returns null when the connection fails. Json turns that result into a parsed JsonElement, or
 * null for both failure kinds. Bearer holds the temporary authentication token during login and
 * the access token after redeem. GetInvoicesAsync and GetInvoiceAsync send whatever Bearer holds,
 * so they rely on a successful LoginAsync. Dispose ends the session and disposes the HttpClient.
 */
using GoNetCommon;
using GoNetCommon.Entities;
using System.Globalization;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using static GoNetCommon.Consts.FieldValues;

namespace QuabeRa
{
    /// <summary>
    /// Klient KSeF API 2.0
    /// </summary>
    public class KSeFClient : IDisposable
    {
        /// <summary>
        /// Configuration row supplying the base URL, auth type, context identifier, token,
        /// encryption certificate and signing certificate material.
        /// </summary>
        private readonly Ksefkonf Konf;
        private readonly Logger L;
        private readonly HttpClient Http;
        /// <summary>
        /// Null before login and after a failed login; otherwise the temporary token while login is
        /// still polling, then the redeemed access token.
        /// </summary>
        private string Bearer;
        /// <summary>
        /// Set only after an access token was redeemed; it makes LoginAsync return early and makes
        /// Dispose send the logout request.
        /// </summary>
        private bool Zalogowany;

        public KSeFClient(Ksefkonf konf, Logger l)
        {
            Konf = konf;
            L = l;
            // The trailing slash makes relative URIs resolve under the configured path, e.g. base
            // ".../v2" becomes ".../v2/", so "auth/challenge" gives ".../v2/auth/challenge"
            // instead of replacing the "v2" segment.
            Http = new() { BaseAddress = new(konf.Url.TrimEnd('/') + "/") };
        }

        /// <summary>
        /// Zapytanie do KSeF; odpowiedź odmowna jest zapisywana do logu, brak połączenia daje null
        /// </summary>
        private async Task<HttpResponseMessage> Zapytanie(HttpMethod m, string uri, HttpContent tresc = null, string accept = "application/json")
        {
            HttpRequestMessage z = new(m, uri) { Content = tresc };
            z.Headers.Accept.ParseAdd(accept);
            // This single path serves every request, so which credential is sent depends only on
            // how far LoginAsync has progressed.
            if (Bearer != null) z.Headers.Authorization = new("Bearer", Bearer);
            try
            {
                HttpResponseMessage o = await Http.SendAsync(z);
                // Error responses are logged with their body but still returned, so callers must
                // check IsSuccessStatusCode themselves.
                if (!o.IsSuccessStatusCode)
                    L.Error($"KSeF {m} {uri}: {(int)o.StatusCode} {o.ReasonPhrase} {await o.Content.ReadAsStringAsync()}");
                return o;
            }
            catch (HttpRequestException ex)
            {
                L.Error($"Brak połączenia z KSeF {m} {uri}: {ex.Message}");
                return null;
            }
        }

        private async Task<JsonElement?> Json(HttpMethod m, string uri, HttpContent tresc = null)
        {
            HttpResponseMessage o = await Zapytanie(m, uri, tresc);
            // Callers cannot tell a refused request from a missing connection; both give null, and
            // both are already logged.
            return o?.IsSuccessStatusCode == true ? await o.Content.ReadFromJsonAsync<JsonElement>() : null;
        }

        /// <summary>
        /// Test połączenia z KSeF API
        /// </summary>
        public async Task<bool> TestAsync()
        {
            L.Info("Test połączenia z KSeF ...");
            // Any successful JSON response from this endpoint counts as a working API.
            bool ok = await Json(HttpMethod.Get, "security/public-key-certificates") != null;
            if (ok) L.Info("KSeF API odpowiada");
            return ok;
        }

        /// <summary>
        /// Logowanie tokenem KSeF lub certyfikatem (podpis XAdES) wg Authtype
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            // A second call reuses the existing session without contacting the server.
            if (Zalogowany) return true;
            JsonElement? w = await Json(HttpMethod.Post, "auth/challenge");
            if (w == null) return false;
            string challenge = w.Value.GetProperty("challenge").GetString();
            JsonElement? a;
            // Only Authtype TOKEN (0) takes the token path; any other value uses the XAdES
            // signature.
            if (Konf.Authtype == (int)KSEFKONF.AUTHTYPE.TOKEN)
            {
                using X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Regex.Replace(Konf.Tokencert, "-----[^-]+-----", "")));
                // The regex strips PEM header and footer lines, and Convert.FromBase64String
                // ignores the remaining line breaks. The plaintext "token|timestampMs" is
                // encrypted with RSA-OAEP SHA-256 under that certificate's public key.
                byte[] token = cert.GetRSAPublicKey().Encrypt(Encoding.UTF8.GetBytes($"{Konf.Token}|{w.Value.GetProperty("timestampMs").GetInt64()}"), RSAEncryptionPadding.OaepSHA256);
                // The context identifier is always sent as type Nip with Identvalue, whatever
                // Identtype holds.
                a = await Json(HttpMethod.Post, "auth/ksef-token", JsonContent.Create(new
                {
                    challenge,
                    contextIdentifier = new { type = "Nip", value = Konf.Identvalue },
                    encryptedToken = Convert.ToBase64String(token)
                }));
            }
            else
                a = await Json(HttpMethod.Post, "auth/xades-signature", new StringContent(PodpiszXades(challenge), Encoding.UTF8, "application/xml"));
            if (a == null) return false;
            string nr = a.Value.GetProperty("referenceNumber").GetString();
            // The temporary token must become Bearer here, because the status polling and the
            // redeem call below are authorized with it.
            Bearer = a.Value.GetProperty("authenticationToken").GetProperty("token").GetString();
            while (true)
            {
                JsonElement? s = await Json(HttpMethod.Get, "auth/" + nr);
                // A missing response yields code 0, which falls into the failure branch just like
                // any code other than 100 or 200.
                int kod = s?.GetProperty("status").GetProperty("code").GetInt32() ?? 0;
                if (kod == 200) break;
                // Code 100 means authentication is still in progress, so the loop waits 500 ms and
                // polls again for as long as that code is returned.
                if (kod != 100)
                {
                    L.Error($"Logowanie do KSeF nie powiodło się: {s}");
                    Bearer = null;
                    return false;
                }
                await Task.Delay(500);
            }
            JsonElement? t = await Json(HttpMethod.Post, "auth/token/redeem");
            // If redeem fails, Bearer becomes null and the method returns false.
            Bearer = t?.GetProperty("accessToken").GetProperty("token").GetString();
            Zalogowany = Bearer != null;
            if (Zalogowany) L.Info($"Zalogowano do KSeF ({Konf.Identtype} {Konf.Identvalue})");
            return Zalogowany;
        }

        /// <summary>
        /// Żądanie AuthTokenRequest podpisane XAdES-BES certyfikatem z konfiguracji
        /// </summary>
        private string PodpiszXades(string challenge)
        {
            const string xades = "http://uri.etsi.org/01903/v1.3.2#";
            using X509Certificate2 cert = X509Certificate2.CreateFromEncryptedPem(Konf.Cert, Konf.Certkey, Konf.Certpass);
            // Whitespace is preserved so that the nodes canonicalized at signing are the ones that
            // are serialized and sent.
            XmlDocument doc = new() { PreserveWhitespace = true };
            doc.LoadXml($"<AuthTokenRequest xmlns=\"http://ksef.mf.gov.pl/auth/token/2.0\"><Challenge>{challenge}</Challenge><ContextIdentifier><Nip>{Konf.Identvalue}</Nip></ContextIdentifier><SubjectIdentifierType>certificateSubject</SubjectIdentifierType></AuthTokenRequest>");
            XmlDocument q = new();
            // Target "#Signature" must match the signature Id set below, and Id "SignedProperties"
            // must match the second reference. The serial number is given a leading "0" because
            // HexNumber parsing treats a leading digit 8–F as negative: "80" would give -128,
            // while "080" gives 128.
            q.LoadXml($"<xades:QualifyingProperties xmlns:xades=\"{xades}\" xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\" Target=\"#Signature\"><xades:SignedProperties Id=\"SignedProperties\"><xades:SignedSignatureProperties>" +
                $"<xades:SigningTime>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</xades:SigningTime><xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
                $"<ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\"/><ds:DigestValue>{Convert.ToBase64String(cert.GetCertHash(HashAlgorithmName.SHA256))}</ds:DigestValue></xades:CertDigest>" +
                $"<xades:IssuerSerial><ds:X509IssuerName>{SecurityElement.Escape(cert.Issuer)}</ds:X509IssuerName><ds:X509SerialNumber>{System.Numerics.BigInteger.Parse("0" + cert.SerialNumber, NumberStyles.HexNumber)}</ds:X509SerialNumber></xades:IssuerSerial>" +
                "</xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");
            // The subclass is needed because the QualifyingProperties live in document q until
            // GetXml, so plain SignedXml could not resolve "#SignedProperties".
            XadesSignedXml sx = new(doc, q) { SigningKey = cert.GetRSAPrivateKey() };
            sx.Signature.Id = "Signature";
            sx.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            sx.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // An empty URI signs the whole request document. The enveloped transform excludes the
            // signature itself, so appending it afterwards keeps the digest valid.
            Reference r = new("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            r.AddTransform(new XmlDsigExcC14NTransform());
            sx.AddReference(r);
            // This places the QualifyingProperties inside a ds:Object of the produced signature.
            sx.AddObject(new DataObject { Data = q.ChildNodes });
            Reference p = new("#SignedProperties") { Type = "http://uri.etsi.org/01903#SignedProperties", DigestMethod = SignedXml.XmlDsigSHA256Url };
            p.AddTransform(new XmlDsigExcC14NTransform());
            sx.AddReference(p);
            // The certificate is embedded in KeyInfo so that the server can read the signer from
            // the request itself.
            sx.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            sx.ComputeSignature();
            // The signature is imported into doc and appended as the last child of
            // AuthTokenRequest only after it has been computed.
            doc.DocumentElement.AppendChild(doc.ImportNode(sx.GetXml(), true));
            return doc.OuterXml;
        }

        /// <summary>
        /// SignedXml, który znajduje też elementy z Id w xades:QualifyingProperties (przed dołączeniem podpisu do dokumentu)
        /// </summary>
        private class XadesSignedXml : SignedXml
        {
            private readonly XmlDocument Xades;
            public XadesSignedXml(XmlDocument doc, XmlDocument xades) : base(doc) => Xades = xades;
            /// <summary>
            /// Ids are looked up in the signed document first; only when one is not found there is
            /// the XAdES document searched.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument doc, string id) => base.GetIdElement(doc, id) ?? base.GetIdElement(Xades, id);
        }

        /// <summary>
        /// Walks nested properties and returns "" as soon as a step is not an object or a property
        /// is missing; a default JsonElement is Undefined and also gives "". A non-string leaf
        /// gives its JSON text, e.g. number 5 gives "5".
        /// </summary>
        private static string Tekst(JsonElement e, params string[] sciezka)
        {
            foreach (string s in sciezka)
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(s, out e)) return "";
            return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
        }

        /// <summary>
        /// Metadane dokumentów zapisanych w KSeF od daty from (wszystkie strony, okresy po 3 miesiące)
        /// </summary>
        /// <param name="idtypu">2 - sprzedaż (Subject1), 1 - zakup (Subject2), 0 - inne (Subject3)</param>
        public async Task<(bool, List<Ksef>)> GetInvoicesAsync(DateTime from, int idtypu)
        {
            // Keyed by KSeF number, so invoices seen again after a window restart are stored once,
            // with the first copy kept.
            Dictionary<string, Ksef> wynik = new();
            DateTime teraz = DateTime.Now, od = from, ostatnia = from;
            int strona = 0;
            while (true)
            {
                // Each query covers at most three months, ending at teraz at the latest.
                DateTime doDaty = od.AddMonths(3) < teraz ? od.AddMonths(3) : teraz;
                // idtypu maps to subjectType as 3 − idtypu: 2 gives Subject1, 1 gives Subject2, 0
                // gives Subject3. Results are ascending, up to 250 per page.
                JsonElement? o = await Json(HttpMethod.Post, $"invoices/query/metadata?sortOrder=Asc&pageOffset={strona}&pageSize=250", JsonContent.Create(new
                {
                    subjectType = "Subject" + (3 - idtypu),
                    dateRange = new { dateType = "PermanentStorage", from = new DateTimeOffset(od).ToString("o"), to = new DateTimeOffset(doDaty).ToString("o") }
                }));
                // A single failed page discards everything collected so far.
                if (o == null) return (false, null);
                foreach (JsonElement f in o.Value.GetProperty("invoices").EnumerateArray())
                {
                    // Only the first thirdSubjects entry is kept; when the list is missing or
                    // empty, Tekst on the default element gives "" and Innyrola gives 0.
                    JsonElement inny = f.TryGetProperty("thirdSubjects", out JsonElement ts) && ts.ValueKind == JsonValueKind.Array && ts.GetArrayLength() > 0 ? ts[0] : default;
                    Ksef k = new()
                    {
                        Numerksef = Tekst(f, "ksefNumber"),
                        Numerfv = Tekst(f, "invoiceNumber"),
                        Datawystawienia = DateTime.Parse(Tekst(f, "issueDate"), CultureInfo.InvariantCulture),
                        Datazapisu = DateTimeOffset.Parse(Tekst(f, "permanentStorageDate"), CultureInfo.InvariantCulture).LocalDateTime,
                        Datadod = DateTime.Now,
                        Sprzedawcanip = Tekst(f, "seller", "nip"),
                        Sprzedawcanazwa = Tekst(f, "seller", "name"),
                        Kupujacyidentvalue = Tekst(f, "buyer", "identifier", "value"),
                        Kupujacynazwa = Tekst(f, "buyer", "name"),
                        Innyidentvalue = Tekst(inny, "identifier", "value"),
                        Innynazwa = Tekst(inny, "name"),
                        Innyrola = Tekst(inny, "role").ToIntDef(),
                        Waluta = Tekst(f, "currency")
                    };
                    wynik.TryAdd(k.Numerksef, k);
                    // With ascending sort, this ends each page holding the latest storage date
                    // seen.
                    ostatnia = k.Datazapisu;
                }
                bool wiecej = o.Value.GetProperty("hasMore").GetBoolean();
                // More pages and no truncation means the next page is fetched. Truncation restarts
                // the query at the last storage date from page 0. When there are no more pages,
                // the next window starts if this one ended before now; otherwise the loop stops.
                if (wiecej && !o.Value.GetProperty("isTruncated").GetBoolean())
                    strona++;
                else if (wiecej) // lista obcięta: dalej od ostatniej daty zapisu
                {
                    // Invoices returned again by the restarted query are dropped by TryAdd.
                    od = ostatnia;
                    strona = 0;
                }
                else if (doDaty < teraz)
                {
                    od = doDaty;
                    strona = 0;
                }
                else
                    break;
            }
            L.Debug($"Pobrano metadane {wynik.Count} dokumentów (typ {idtypu})");
            return (true, wynik.Values.ToList());
        }

        /// <summary>
        /// Pobranie XML dokumentu o numerze KSeF
        /// </summary>
        public async Task<(bool, byte[])> GetInvoiceAsync(string numerksef)
        {
            // Asks for XML instead of JSON and returns the body as raw bytes.
            HttpResponseMessage o = await Zapytanie(HttpMethod.Get, "invoices/ksef/" + numerksef, null, "application/xml");
            return o?.IsSuccessStatusCode == true ? (true, await o.Content.ReadAsByteArrayAsync()) : (false, null);
        }

        /// <summary>
        /// Wylogowanie z KSeF (zamknięcie sesji)
        /// </summary>
        public void Dispose()
        {
            // The call blocks on the async logout request. The state below is cleared even if
            // logout fails, and the HttpClient is disposed, so the instance cannot be used again.
            if (Zalogowany && Zapytanie(HttpMethod.Delete, "auth/sessions/current").GetAwaiter().GetResult()?.IsSuccessStatusCode == true)
                L.Info("Wylogowano z KSeF");
            Zalogowany = false;
            Bearer = null;
            Http.Dispose();
        }
    }
}
