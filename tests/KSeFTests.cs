using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace QuabeRa.Tests;

public class KSeFTests
{
    /// <summary>
    /// Token login with sales, purchases and others gives one metadata row per matching invoice, in
    /// storage-time order, which Srodowisko sets from the file-name order.
    /// </summary>
    [Fact]
    public void LogowanieTokenemZapisujeMetadaneSprzedazyZakupuIInnych()
    {
        using Srodowisko s = new();
        int id = s.Konfiguracja("SPRZEDAZ=1\nZAKUP=1\nINNE=1");
        // The negative id is passed to the run through -ZWZADANIA_ID, so progress and the ZWLOG
        // entries below are recorded against this row.
        s.Sql("INSERT INTO ZWZADANIA (ID) VALUES (-23)");
        int zdarzenia = 0;
        using FbRemoteEvent ev = new(s.Db.Polaczenie.ConnectionString);
        // Notifications of the KSEF event arrive on another thread, hence Interlocked when summing
        // their counts.
        ev.RemoteEventCounts += (_, e) => Interlocked.Add(ref zdarzenia, e.Counts);
        ev.Open();
        ev.QueueEvents(["KSEF"]);
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}", "-ZWZADANIA_ID=-23");
        Assert.Equal(0, kod);
        // Exactly one redeem shows a single login, and the DELETE answered with 204 shows that the
        // session is closed at the end.
        Assert.Single(s.KsefLog.Split("\n"), l => l.Contains("POST /v2/auth/token/redeem 200"));
        Assert.Contains("DELETE /v2/auth/sessions/current 204", s.KsefLog);
        DataTable dt = s.Tabela("SELECT IDTYPU, NUMERFV, DATAWYSTAWIENIA, SPRZEDAWCANIP, SPRZEDAWCANAZWA, KUPUJACYIDENTVALUE, KUPUJACYNAZWA, INNYIDENTVALUE, INNYROLA, WALUTA, UKRYTY, NUMERKSEF FROM KSEF ORDER BY DATAZAPISU");
        // The first value is IDTYPU: type 2 holds the sales invoices, as the 'Dokumenty sprzedaży'
        // entry checked below lists FV/1/11/2026.
        Assert.Equal(["2 FV/1/11/2026", "2 FV/2/11/2026", "1 E/2026/11/77", "0 INV-4411", "1 GB/2026/005"], dt.Rows.Cast<DataRow>().Select(r => $"{r[0]} {r[1]}"));
        // Only the first 11 columns are compared, and SMALLINT values come back as short, so they
        // are turned into int to equal the int literals.
        Assert.Equal([2, "FV/1/11/2026", new DateTime(2026, 11, 2), Srodowisko.Nip, "Quabera Sp. z o.o.", "5555555555", "Hurtownia Odbiorca Sp. z o.o.", "6666666666", 2, "PLN", 0], dt.Rows[0].ItemArray[..11].Select(o => o is short x ? (int)x : o));
        // FV/2/11/2026 has a buyer name but no identifier, so KUPUJACYIDENTVALUE and
        // INNYIDENTVALUE stay empty.
        Assert.Equal(["", "Jan Kowalski", ""], dt.Rows[1].ItemArray[5..8]);
        Assert.Matches(@"^7777777777-\d{8}-[0-9A-F]{12}-[0-9A-F]{2}$", dt.Rows[2]["NUMERKSEF"] as string);
        // Three entries, one per kind, whose counts 2, 2 and 1 match the row types above.
        Assert.Equal("2 2 1", string.Join(" ", s.Tabela("SELECT ILOSC FROM ZWLOG WHERE IDZWZADANIA = -23 ORDER BY ID").Rows.Cast<DataRow>().Select(r => r[0])));
        Assert.Contains("FV/1/11/2026 z 02.11.2026", s.Wartosc<string>("SELECT TRESC FROM ZWLOG WHERE TYTUL = 'Dokumenty sprzedaży'"));
        Assert.Equal(90, s.Wartosc<int>("SELECT POSTEP FROM ZWZADANIA WHERE ID = -23"));
        // The pause lets event notifications that arrive later be counted before the check.
        Thread.Sleep(500);
        Assert.Equal(2, zdarzenia);

        (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        // A second run finds nothing new: rows already stored are not saved again, and the count
        // stays at 5.
        Assert.Contains("Zapisano 0 dokumentów do bazy", log);
        Assert.Equal(5, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF"));
    }

    /// <summary>
    /// The parameter holds one NIP per line, with CRLF or LF endings and optional text after a
    /// space. The own NIP is listed too, yet the sales invoices it sells stay visible, because only
    /// purchases are hidden.
    /// </summary>
    [Fact]
    public void AutoukrywanieDotyczyTylkoZakupuOdSprzedawcowZUstawienia()
    {
        using Srodowisko s = new();
        s.Sql("INSERT INTO PARAMETRY (NAZWA, WARTOSC) VALUES ('C_KNF_KSEF_AUTOUKRYWANIE_NIP', @W)", ("W", "7777777777 energia\r\n1234563218\n"));
        s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1\nZAKUP=1")}");
        Assert.Equal("E/2026/11/77", s.Wartosc<string>("SELECT LIST(NUMERFV) FROM KSEF WHERE UKRYTY = 1 AND DATAUKR = DATADOD"));
        Assert.Equal(4, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF"));
    }

    /// <summary>
    /// Authtype 1 with no token selects certificate login, using a self-signed certificate whose
    /// subject carries TINPL- plus the context NIP, and its key as encrypted PKCS#8 PEM opened with
    /// Certpass.
    /// </summary>
    [Fact]
    public void LogowanieCertyfikatemPodpisemXades()
    {
        using Srodowisko s = new();
        using RSA klucz = RSA.Create(2048);
        using X509Certificate2 cert = new CertificateRequest("CN=Quabera, SERIALNUMBER=TINPL-1234563218", klucz, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        string pem = klucz.ExportEncryptedPkcs8PrivateKeyPem("tajne", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000));
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1", k => { k.Authtype = 1; k.Token = null; k.Cert = cert.ExportCertificatePem(); k.Certkey = pem; k.Certpass = "tajne"; })}");
        Assert.Contains("POST /v2/auth/xades-signature 202", s.KsefLog);
        Assert.Contains("Zalogowano do KSeF", log);
        Assert.Equal(2, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF WHERE IDTYPU = 2"));
    }

    [Fact]
    public void BlednyTokenNieLogujeINieZapisuje()
    {
        using Srodowisko s = new();
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1", k => k.Token = "ZLY-TOKEN")}");
        Assert.Contains("Logowanie do KSeF nie powiodło się: {\"status\":{\"code\":450", log);
        Assert.DoesNotContain("/invoices/", s.KsefLog);
        Assert.Equal(0, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF"));
    }

    /// <summary>
    /// With XML=1 the stored XML equals the file byte for byte and the settlement sums are filled.
    /// </summary>
    [Fact]
    public void PobieranieXmlZapisujeXmlISumyRozliczenia()
    {
        using Srodowisko s = new();
        s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("ZAKUP=1\nXML=1")}");
        Assert.Equal(File.ReadAllBytes(Path.Combine(s.Faktury, "fv3-zakup.xml")), s.Wartosc<byte[]>("SELECT XML FROM KSEF WHERE NUMERFV = 'E/2026/11/77'"));
        Assert.Equal("10.50 5.25", s.Wartosc<string>("SELECT SUMAOBCIAZEN || ' ' || SUMAODLICZEN FROM KSEF WHERE NUMERFV = 'E/2026/11/77'"));
        Assert.Equal(0, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF WHERE XMLSIZE = 0"));
    }

    /// <summary>
    /// The first run stores only metadata. After the purchase file is deleted, its download gets an
    /// error, so the XML run saves the one file fetched before it and stops with 3 documents left.
    /// </summary>
    [Fact]
    public void NieudanePobranieXmlPrzerywaPetleIZachowujePobrane()
    {
        using Srodowisko s = new();
        int id = s.Konfiguracja("SPRZEDAZ=1\nZAKUP=1");
        s.Uruchom($"-KSEFKONF_ID={id}");
        File.Delete(Path.Combine(s.Faktury, "fv3-zakup.xml"));
        s.Ustawienia(id, "XML=1");
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Contains("W Przerwano pobieranie plików xml - do pobrania pozostało 3 dokumentów.", log);
        Assert.Contains("Pobrano i zapisano 1 plik xml", log);
        Assert.Equal("GB/2026/005", s.Wartosc<string>("SELECT LIST(NUMERFV) FROM KSEF WHERE XMLSIZE > 0"));
    }
}
