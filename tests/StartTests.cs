/*
 * Tests program startup with two xUnit facts. One runs without a valid configuration, then with a
 * stored one, then at a raised log level, checking exit codes and log lines. The other feeds a
 * series of broken configurations and expects each to fail with its own error before any
 * connection test. Both use a Srodowisko in a using block, whose Uruchom returns the exit code and
 * captured log.
 */
using Xunit;

namespace QuabeRa.Tests;

public class StartTests
{
    [Fact]
    public void StartBezKonfiguracjiKonczySieBledemBezPolaczenia_ZKonfiguracjaLogujeJa_LogLevel2PokazujeTylkoOstrzezenia()
    {
        using Srodowisko s = new();
        // The non-numeric id and missing database path must still produce the configuration error,
        // not a general program error.
        var (kod, log) = s.Uruchom("-KSEFKONF_ID=abc", "-DBPATH=/brak/bazy.fdb");
        Assert.NotEqual(0, kod);
        Assert.Contains("E Nie określono konfiguracji KSeF (KSEFKONF_ID)!", log);
        Assert.Contains("E Przykładowe parametry: -DBHOST=127.0.0.1 -NOCLOSE -LOGLEVEL=0 -DBPATH=alias -KSEFKONF_ID=1 -ZWZADANIA_ID=-23", log);
        Assert.DoesNotContain("Błąd programu", log);

        // Konfiguracja takes newline-separated key=value lines and returns the id passed to the
        // next run.
        int id = s.Konfiguracja("ZAKUP=1\nKONTRAHENCI_ROZPOZNAJ_BRAK=2\nODBIORCY_ROZPOZNAJ_BRAK=3");
        (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Equal(0, kod);
        Assert.Contains("D  - nierozpoznani kontrahenci: ostatnio wybrany wg NIP", log);
        Assert.Contains("D  - nierozpoznani odbiorcy: ostatnio wybrany wg nazwy", log);
        Assert.Contains("I  - dokumenty zakupu: TAK", log);

        s.Sql("DELETE FROM KSEF");
        (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}", "-LOGLEVEL=2");
        Assert.Equal(0, kod);
        Assert.Contains("W Nierozpoznane waluty: GBP", log);
        Assert.All(log.Split('\n', StringSplitOptions.RemoveEmptyEntries), l => Assert.Matches(@"^\S+ \S+ [WE] ", l));
    }

    [Fact]
    public void GetKonfOdrzucaBrakujacaLubNiepelnaKonfiguracjePrzedWywolaniemKSeF()
    {
        using Srodowisko s = new();
        // A null change means no configuration is created, so the run uses id 999. The three
        // Authtype 1 cases each leave out one of Cert, Certkey and Certpass.
        var przypadki = new (string Blad, Action<GoNetCommon.Entities.Ksefkonf> Zmien)[]
        {
            ("Nie udało się pobrać konfiguracji KSeF o ID = 999!", null),
            ("Konfiguracja KSeF nie jest aktywna!", k => k.Usuniety = 1),
            ("Nie określono bazowego adresu URL dla KSeF API!", k => k.Url = null),
            ("Nie określono typu lub wartości identyfikatora podmiotu!", k => k.Identvalue = ""),
            ("Nieprawidłowy token KSeF lub brak certyfikatu!", k => k.Token = null),
            ("Nieprawidłowy token KSeF lub brak certyfikatu!", k => k.Tokencert = ""),
            ("Nie określono certyfikatu KSeF, klucza prywatnego lub hasła!", k => { k.Authtype = 1; k.Cert = "c"; k.Certkey = "k"; }),
            ("Nie określono certyfikatu KSeF, klucza prywatnego lub hasła!", k => { k.Authtype = 1; k.Cert = "c"; k.Certpass = "p"; }),
            ("Nie określono certyfikatu KSeF, klucza prywatnego lub hasła!", k => { k.Authtype = 1; k.Certkey = "k"; k.Certpass = "p"; }),
            ("Nieobsługiwany typ autoryzacji!", k => k.Authtype = 2),
        };
        foreach (var (blad, zmien) in przypadki)
        {
            // Each case gets a fresh configuration built from SPRZEDAZ=1 and then changed by its
            // lambda.
            var (kod, log) = s.Uruchom($"-KSEFKONF_ID={(zmien == null ? 999 : s.Konfiguracja("SPRZEDAZ=1", zmien))}");
            Assert.NotEqual(0, kod);
            Assert.Contains("E " + blad, log);
            Assert.DoesNotContain("Test połączenia", log);
        }
        // KsefLog must stay empty after every rejected case.
        Assert.Equal("", s.KsefLog);
    }
}
