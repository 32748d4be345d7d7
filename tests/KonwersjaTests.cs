/*
 * Checks the optional conversions of downloaded invoice XML: XML2HTML builds an HTML page within
 * the program, and XML2PDF runs a shell command given in the settings. Each document is converted
 * once, so a second run finds nothing to do. A failing command is logged and skipped without
 * stopping the rest of the run.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Xunit;

namespace QuabeRa.Tests;

public class KonwersjaTests
{
    [Fact]
    public void Xml2HtmlTworzyStroneFakturyZLinkiemWeryfikacyjnymRazNaDokument()
    {
        using Srodowisko s = new();
        int id = s.Konfiguracja("ZAKUP=1\nXML=1\nXML2HTML=1");
        s.Uruchom($"-KSEFKONF_ID={id}");
        string html = s.Wartosc<string>("SELECT HTML FROM KSEF WHERE NUMERFV = 'E/2026/11/77'");
        // The link joins the QR link base, the seller NIP, a dd-MM-yyyy date and the Base64Url
        // form of the SHA-256 of the XML bytes.
        string hash = Base64Url.EncodeToString(SHA256.HashData(File.ReadAllBytes(Path.Combine(s.Faktury, "fv3-zakup.xml"))));
        Assert.Contains("<h1>Faktura E/2026/11/77</h1>", html);
        Assert.Contains("<td>Dostawca Energii S.A.</td>", html);
        Assert.Contains("<tr><th>P_15</th><td>246.00</td></tr>", html);
        Assert.Contains("<td>Energia elektryczna</td>", html);
        Assert.Contains($"href=\"https://qr-test.ksef.mf.gov.pl/invoice/7777777777/04-11-2026/{hash}\"", html);
        Assert.Equal(0, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF WHERE HTMLSIZE = 0"));

        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Contains("Brak danych do konwersji xml do html", log);
    }

    [Fact]
    public void Xml2PdfZapisujePdfZPoleceniaUzytkownikaRazNaDokument()
    {
        using Srodowisko s = new();
        // $Numerksef$ is replaced with the document's KSeF number before the command runs. Here
        // enscript makes PostScript and ps2pdf turns it into PDF on standard output.
        int id = s.Konfiguracja("ZAKUP=1\nXML=1\nXML2PDF=enscript -q -B -t $Numerksef$ -p - | ps2pdf - -");
        s.Uruchom($"-KSEFKONF_ID={id}");
        byte[] pdf = s.Wartosc<byte[]>("SELECT PDF FROM KSEF WHERE NUMERFV = 'E/2026/11/77'");
        Assert.Equal("%PDF-"u8.ToArray(), pdf[..5]);
        Assert.Equal(0, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF WHERE PDFSIZE = 0"));

        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Contains("Brak danych do konwersji xml do pdf", log);
    }

    [Fact]
    public void Xml2PdfBledPoleceniaJestLogowanyIDokumentCzekaNaKolejnyPrzebieg()
    {
        using Srodowisko s = new();
        // The command writes to stderr and exits non-zero. The logged error carries that text with
        // the number substituted, and PDFSIZE stays 0.
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("ZAKUP=1\nXML=1\nXML2PDF=echo brak konwertera $Numerksef$ >&2; false")}");
        Assert.Matches(@"E gonet://KSEF/\d+ - błąd w czasie konwersji xml do pdf \(pominięto\): brak konwertera 7777777777-", log);
        Assert.Contains("Wygenerowano i zapisano do bazy 0 plików pdf", log);
        // The run goes on to the currency step after the failure.
        Assert.Contains("Aktualizacja walut ...", log);
        Assert.Equal(0, s.Wartosc<int>("SELECT COUNT(*) FROM KSEF WHERE PDFSIZE > 0"));
    }
}
