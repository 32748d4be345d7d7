using Xunit;

namespace QuabeRa.Tests;

public class RozpoznawanieTests
{
    /// <summary>
    /// Returns the new contractor's id; the NIP may be empty for retail customers that are matched
    /// by name.
    /// </summary>
    private static int Kontrahent(Srodowisko s, string nip, string nazwa = "", string skrot = "") =>
        s.Wartosc<int>("INSERT INTO KONTRAHENT (PROSTYNIP, PELNANAZWA, SKROTNAZWY) VALUES (@NIP, @NAZWA, @SKROT) RETURNING ID", ("NIP", nip), ("NAZWA", nazwa), ("SKROT", skrot));

    /// <summary>
    /// kolumna goes into the SQL text; only the id is a parameter.
    /// </summary>
    private static int Pole(Srodowisko s, string kolumna, int id) => s.Wartosc<int>($"SELECT {kolumna} FROM KSEF WHERE ID = @ID", ("ID", id));

    /// <summary>
    /// The buyer NIP of FV/1/11/2026 matches exactly one contractor, so that contractor is
    /// assigned.
    /// </summary>
    [Fact]
    public void RozpoznawanieKontrahentowWgJedynegoNipu()
    {
        using Srodowisko s = new();
        int k = Kontrahent(s, "5555555555");
        s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1\nKONTRAHENCI_ROZPOZNAJ=1")}");
        Assert.Equal(k, s.Wartosc<int>("SELECT IDKONTRAHENTA FROM KSEF WHERE NUMERFV = 'FV/1/11/2026'"));
    }

    [Fact]
    public void RozpoznawanieKontrahentowFakheadPotemTrybWgNipuLubNazwy()
    {
        using Srodowisko s = new();
        // Two contractors share this NIP, so a match by NIP alone is ambiguous and assigns
        // nothing.
        Kontrahent(s, "7777777777");
        Kontrahent(s, "7777777777");
        int fak = s.Dokument(k => { k.Idtypu = 1; k.Sprzedawcanip = "7777777777"; k.Numerksef = "FAK"; });
        int nip = s.Dokument(k => { k.Idtypu = 1; k.Sprzedawcanip = "7777777777"; });
        int nazwa = s.Dokument(k => { k.Idtypu = 0; k.Innyidentvalue = "1111111111"; k.Innynazwa = "Firma X"; });
        // These two already assigned rows are what the fallbacks copy from: 42 through buyer NIP
        // 7777777777, and 43 through seller name Firma X.
        s.Dokument(k => { k.Idtypu = 2; k.Kupujacyidentvalue = "7777777777"; k.Idkontrahenta = 42; });
        s.Dokument(k => { k.Idtypu = 1; k.Sprzedawcanip = "3333333333"; k.Sprzedawcanazwa = "Firma X"; k.Idkontrahenta = 43; });
        s.Sql("INSERT INTO FAKHEAD (NUMERKSEF, IDKONTRAHENTA) VALUES ('FAK', 41)");
        int id = s.Konfiguracja("KONTRAHENCI_ROZPOZNAJ=1");

        // With no _BRAK mode, fak takes 41 from the FAKHEAD row with the same KSeF number; the
        // other two stay 0 and are reported at level I.
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Equal([41, 0, 0], new[] { fak, nip, nazwa }.Select(d => Pole(s, "IDKONTRAHENTA", d)));
        Assert.Contains("I Nie rozpoznano kontrahenta na 2 dokumentach", log);

        s.Ustawienia(id, "KONTRAHENCI_ROZPOZNAJ=1\nKONTRAHENCI_ROZPOZNAJ_BRAK=2");
        (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        // Mode 2 copies the contractor of an earlier row with the same NIP, even across types (a
        // sales buyer for a purchase seller), and now reports the rest as W.
        Assert.Equal([42, 0], new[] { nip, nazwa }.Select(d => Pole(s, "IDKONTRAHENTA", d)));
        Assert.Contains("W Nie rozpoznano kontrahenta na 1 dokumencie", log);

        // Mode 3 also matches by name, so nazwa gets 43 from the row whose seller is Firma X.
        s.Ustawienia(id, "KONTRAHENCI_ROZPOZNAJ=1\nKONTRAHENCI_ROZPOZNAJ_BRAK=3");
        s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Equal(43, Pole(s, "IDKONTRAHENTA", nazwa));
    }

    [Fact]
    public void RozpoznawanieOdbiorcowZRola2()
    {
        using Srodowisko s = new();
        // 6666666666 is the Podmiot3 of FV/1/11/2026 with role 2, as the INNYROLA check in
        // KSeFTests shows.
        int k = Kontrahent(s, "6666666666");
        s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1\nODBIORCY_ROZPOZNAJ=1")}");
        Assert.Equal(k, s.Wartosc<int>("SELECT IDODBIORCY FROM KSEF WHERE NUMERFV = 'FV/1/11/2026'"));
    }

    [Fact]
    public void RozpoznawanieOdbiorcowFakheadPotemTrybWgNipuLubNazwy()
    {
        using Srodowisko s = new();
        Kontrahent(s, "7777777777");
        Kontrahent(s, "7777777777");
        Kontrahent(s, "5555555555");
        int fak = s.Dokument(k => { k.Innyrola = 2; k.Innyidentvalue = "7777777777"; k.Numerksef = "FAK"; });
        int nip = s.Dokument(k => { k.Innyrola = 2; k.Innyidentvalue = "7777777777"; });
        int nazwa = s.Dokument(k => { k.Innyrola = 2; k.Innyidentvalue = "2222222222"; k.Innynazwa = "Magazyn Y"; });
        // Role 6 is neither matched, despite a unique contractor NIP, nor counted as unrecognised.
        int platnik = s.Dokument(k => { k.Innyrola = 6; k.Innyidentvalue = "5555555555"; });
        s.Dokument(k => { k.Innyrola = 2; k.Innyidentvalue = "7777777777"; k.Idodbiorcy = 52; });
        s.Dokument(k => { k.Innyrola = 2; k.Innyidentvalue = "3333333333"; k.Innynazwa = "Magazyn Y"; k.Idodbiorcy = 53; });
        s.Sql("INSERT INTO FAKHEAD (NUMERKSEF, IDODBIORCY) VALUES ('FAK', 51)");
        int id = s.Konfiguracja("ODBIORCY_ROZPOZNAJ=1\nODBIORCY_ROZPOZNAJ_BRAK=2");

        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        // Under mode 2, fak gets 51 from FAKHEAD and nip gets 52 from the earlier role-2 row with
        // the same NIP; only nazwa is reported.
        Assert.Equal([51, 52, 0, 0], new[] { fak, nip, nazwa, platnik }.Select(d => Pole(s, "IDODBIORCY", d)));
        Assert.Contains("W Nie rozpoznano odbiorcy na 1 dokumencie", log);

        s.Ustawienia(id, "ODBIORCY_ROZPOZNAJ=1\nODBIORCY_ROZPOZNAJ_BRAK=3");
        s.Uruchom($"-KSEFKONF_ID={id}");
        // Mode 3 matches by the name Magazyn Y.
        Assert.Equal(53, Pole(s, "IDODBIORCY", nazwa));
    }

    [Fact]
    public void RozpoznawanieParagonowWgPelnejNazwy()
    {
        using Srodowisko s = new();
        int k = Kontrahent(s, "", "Jan Kowalski");
        s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1\nPARAGONY_ROZPOZNAJ=1")}");
        // FV/2/11/2026 has only a buyer name, which matches the contractor's full name.
        Assert.Equal(k, s.Wartosc<int>("SELECT IDKONTRAHENTA FROM KSEF WHERE NUMERFV = 'FV/2/11/2026'"));
    }

    [Fact]
    public void RozpoznawanieParagonowFakheadOstatniaNazwaKontrahentDetalicznyIAktualizacjaZbiorcza()
    {
        using Srodowisko s = new();
        // Dokument rows are type 2 and carry no buyer identifier unless set.
        int detal = Kontrahent(s, "", "Klient detaliczny", "DETAL");
        int fak = s.Dokument(k => { k.Kupujacynazwa = "Anna Nowak"; k.Numerksef = "FAK"; });
        int nazwa = s.Dokument(k => { k.Kupujacynazwa = "Piotr Nowak"; });
        int inny = s.Dokument(k => { k.Kupujacynazwa = "Ktoś Inny"; });
        s.Dokument(k => { k.Kupujacynazwa = "Piotr Nowak"; k.Idkontrahenta = 62; });
        s.Sql("INSERT INTO FAKHEAD (NUMERKSEF, IDKONTRAHENTA) VALUES ('FAK', 61)");
        int id = s.Konfiguracja("PARAGONY_ROZPOZNAJ=1\nPARAGONY_KONTRAHENT=DETAL");
        s.Uruchom($"-KSEFKONF_ID={id}");
        // fak comes from FAKHEAD and nazwa from the earlier row with the same buyer name; inny
        // falls back to the contractor whose SKROTNAZWY is DETAL.
        Assert.Equal([61, 62, detal], new[] { fak, nazwa, inny }.Select(d => Pole(s, "IDKONTRAHENTA", d)));

        int nowy = s.Dokument(k => k.Kupujacynazwa = "Jan Kowalski");
        int zNip = s.Dokument(k => k.Kupujacyidentvalue = "5555555555");
        // Without PARAGONY_ROZPOZNAJ only the bulk assignment runs: the row without a buyer NIP
        // gets DETAL, and the row with one does not.
        s.Ustawienia(id, "PARAGONY_KONTRAHENT=DETAL");
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        Assert.Equal([detal, 0], new[] { nowy, zNip }.Select(d => Pole(s, "IDKONTRAHENTA", d)));
        Assert.Contains("Przypisano kontrahenta dla 1 dokumentu sprzedaży detalicznej", log);

        s.Ustawienia(id, "PARAGONY_KONTRAHENT=BRAK");
        (kod, log) = s.Uruchom($"-KSEFKONF_ID={id}");
        // An unknown short name gives a warning.
        Assert.Contains("W Nie znaleziono kontrahenta dla dokumentów sprzedaży detalicznej o podanym skrócie: \"BRAK\"", log);
    }

    [Fact]
    public void AktualizacjaWalutPlnEurWalutyINierozpoznane()
    {
        using Srodowisko s = new();
        // USD exists twice, as archived id 10 and active id 11; the run maps USD to 11.
        s.Sql("INSERT INTO WALUTY (ID, KOD, ARC) VALUES (10, 'USD', 1)");
        s.Sql("INSERT INTO WALUTY (ID, KOD, ARC) VALUES (11, 'USD', 0)");
        s.Sql("INSERT INTO WALUTY (ID, KOD, ARC) VALUES (12, 'EUR', 0)");
        var (kod, log) = s.Uruchom($"-KSEFKONF_ID={s.Konfiguracja("SPRZEDAZ=1\nZAKUP=1\nINNE=1")}");
        // EUR maps to 2 and PLN to 1, ids this test did not insert, while the unknown GBP gets -1.
        Assert.Equal("EUR 2,GBP -1,PLN 1,USD 11", s.Wartosc<string>("SELECT LIST(DISTINCT WALUTA || ' ' || IDWALUTY) FROM KSEF"));
        Assert.Contains("W Nierozpoznane waluty: GBP", log);
    }
}
