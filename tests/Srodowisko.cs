using FirebirdSql.Data.FirebirdClient;
using GoNetCommon.Entities;
using MilaFenCommon;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeRa.Tests;

/// <summary>
/// Baza z sql/schema.sql, stand-in KSeF z fakturami stubs/KSeF/faktury (czasy plików rosną wg nazwy)
/// i uruchamianie programu QuabeRa tak, jak robi to harmonogram
/// </summary>
public sealed class Srodowisko : IDisposable
{
    public const string Nip = "1234563218", Token = "TEST-TOKEN";
    private static readonly string Bin = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name + "/net10.0/";
    public static readonly string Repo = Szukaj(AppContext.BaseDirectory);
    public readonly string Folder = Directory.CreateTempSubdirectory("quabera").FullName, Baza, Faktury, Url;
    public readonly MilaFenDb Db = new();
    private readonly string polaczenie;
    private readonly Process ksef;
    private readonly int ksefPoczatek;

    /// <summary>
    /// Walks up until a folder holds QuabeRa.sln; the trailing slash is trimmed so that
    /// GetDirectoryName moves up a level instead of only dropping the slash.
    /// </summary>
    private static string Szukaj(string d) => File.Exists(Path.Combine(d, "QuabeRa.sln")) ? d : Szukaj(Path.GetDirectoryName(d.TrimEnd('/')));

    public Srodowisko()
    {
        // 0x1FF is mode 0777, giving every user full access, since the database file in this
        // folder is created by the Firebird server rather than by this process.
        File.SetUnixFileMode(Folder, (UnixFileMode)0x1FF);
        Baza = Path.Combine(Folder, "test.fdb");
        Faktury = Directory.CreateDirectory(Path.Combine(Folder, "faktury")).FullName;
        string[] pliki = Directory.GetFiles(Path.Combine(Repo, "stubs/KSeF/faktury")).Order().ToArray();
        for (int i = 0; i < pliki.Length; i++)
        {
            string p = Path.Combine(Faktury, Path.GetFileName(pliki[i]));
            File.Copy(pliki[i], p);
            File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddHours(i - 10));
        }
        polaczenie = new FbConnectionStringBuilder { DataSource = "127.0.0.1", Database = Baza, UserID = Environment.GetEnvironmentVariable("ISC_USER"), Password = Environment.GetEnvironmentVariable("ISC_PASSWORD"), Charset = "UTF8" }.ToString();
        FbConnection.CreateDatabase(polaczenie);
        Db.Connect("127.0.0.1", Baza, Environment.GetEnvironmentVariable("ISC_USER"), Environment.GetEnvironmentVariable("ISC_PASSWORD"));
        // Statements are split on every ';', so schema.sql must hold no ';' inside a statement.
        foreach (string s in File.ReadAllText(Path.Combine(Repo, "sql/schema.sql")).Split(';').Where(s => s.Trim() != ""))
            Db.ExecuteNonQuery(s, null);
        TcpListener l = new(IPAddress.Loopback, 0);
        l.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();
        // exec replaces the shell with dotnet, so Kill in Dispose ends the server. Its request
        // lines go to ksef.log, and tokencert.pem is written into Folder, the working directory.
        ksef = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", "exec dotnet \"$@\" > ksef.log", "sh", Path.Combine(Repo, "stubs/KSeF/bin/" + Bin + "KSeF.dll"), Faktury, Nip, Token, "tokencert.pem", Url]) { WorkingDirectory = Folder });
        using HttpClient h = new();
        // Polls for about 10 seconds at most; a refused connection surfaces from .Result as
        // AggregateException. Running out of tries raises no error.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            try { if (h.GetAsync(Url + "/v2/security/public-key-certificates").Result.IsSuccessStatusCode) break; } catch (AggregateException) { }
        // Skips what the log holds so far, including the polling requests, so KsefLog shows only
        // requests made by the tests.
        ksefPoczatek = File.ReadAllText(Path.Combine(Folder, "ksef.log")).Length;
    }

    /// <summary>Zapytania, które dostał stand-in KSeF</summary>
    public string KsefLog => File.ReadAllText(Path.Combine(Folder, "ksef.log"))[ksefPoczatek..];

    /// <summary>Wiersz KSEFKONF logujący się tokenem; zmien ustawia inne kolumny</summary>
    public int Konfiguracja(string dodatkowe, Action<Ksefkonf> zmien = null)
    {
        Ksefkonf k = new() { Nazwa = "Test", Url = Url + "/v2", Qrlink = "https://qr-test.ksef.mf.gov.pl", Identtype = "Nip", Identvalue = Nip, Token = Token, Tokencert = File.ReadAllText(Path.Combine(Folder, "tokencert.pem")), Dodatkowe = dodatkowe };
        zmien?.Invoke(k);
        k.Save(Db, null);
        return k.Id;
    }

    public void Ustawienia(int id, string dodatkowe) => Db.ExecuteNonQuery("UPDATE KSEFKONF SET DODATKOWE = @DODATKOWE WHERE ID = @ID", null, Db.P("DODATKOWE", dodatkowe), Db.P("ID", id));

    /// <summary>Dokument w KSEF wpisany wprost (do rozpoznawania)</summary>
    public int Dokument(Action<Ksef> ustaw)
    {
        // The random Numerksef matches no FAKHEAD row unless the caller replaces it.
        Ksef k = new() { Idksefkonf = 1, Idtypu = 2, Numerksef = Guid.NewGuid().ToString("N") };
        ustaw(k);
        k.Save(Db, null);
        return k.Id;
    }

    public int Sql(string sql, params (string, object)[] p) => Db.ExecuteNonQuery(sql, null, p.Select(x => Db.P(x.Item1, x.Item2)).ToArray());
    public T Wartosc<T>(string sql, params (string, object)[] p) => Db.GetScalar(sql, default(T), p.Select(x => Db.P(x.Item1, x.Item2)).ToArray());
    public DataTable Tabela(string sql)
    {
        Db.GetDataTable(sql, out DataTable dt, null);
        return dt;
    }

    /// <summary>Uruchomienie programu: przełączniki przed -DBHOST i -DBPATH tego środowiska; wynik to kod wyjścia i log</summary>
    public (int Kod, string Log) Uruchom(params string[] przelaczniki)
    {
        using Process p = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(Repo, "src/bin/" + Bin + "QuabeRa.dll"), .. przelaczniki, "-DBHOST=127.0.0.1", "-DBPATH=" + Baza]) { RedirectStandardOutput = true });
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child;
        // stderr is not captured.
        string log = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, log);
    }

    public void Dispose()
    {
        // Pools are cleared after the connection closes, because Firebird will not drop a database
        // that still has attachments.
        ksef.Kill();
        ksef.WaitForExit();
        Db.Polaczenie.Dispose();
        FbConnection.ClearAllPools();
        FbConnection.DropDatabase(polaczenie);
        Directory.Delete(Folder, true);
    }
}
