// Stand-in for the maker's GoNetConsole library, which can't be had: the frame of a console program.
using GoNetCommon;
using GoNetCommon.Consts;
using GoNetCommon.Utils;
using MilaFenCommon;
using System.Data;

namespace GoNetConsole;

/// <summary>Ustawienia programu z tabeli PARAMETRY</summary>
public class Parametry
{
    private readonly MilaFenDb db;
    public Parametry(MilaFenDb db) => this.db = db;
    public T GetValue<T>(IDbTransaction t, string name) => db.GetScalar("SELECT WARTOSC FROM PARAMETRY WHERE NAZWA = @NAZWA", t, default(T), db.P("NAZWA", name));
}

public class GoNetConsoleApp
{
    public MilaFenDb GDB;
    public Logger L;
    public Parametry P;
    private int idZadania;
    private MilaFenDb zadanie;
    private readonly List<string> zwlog = new();

    public virtual bool OnCheckArgs() => true;
    public virtual MilaFenDb OnCreateDb() => new();
    public virtual bool OnStart() => true;
    public virtual void OnTest() { }
    public virtual void OnExecute() { }
    public virtual void OnStop() { }

    /// <summary>Przebieg programu; kod wyjścia różny od 0, gdy któryś krok się nie powiódł</summary>
    public void Execute()
    {
        L = new(Env.WartoscPrzelacznika(CmdLineArgs.LOGLEVEL, "0").ToIntDef());
        idZadania = Env.WartoscPrzelacznika(CmdLineArgs.ZWZADANIA_ID, "0").ToIntDef();
        int kod = 1;
        bool wystartowany = false;
        try
        {
            if (OnCheckArgs())
            {
                kod = 2;
                MilaFenDb Polacz(MilaFenDb db)
                {
                    db.Connect(Env.WartoscPrzelacznika(CmdLineArgs.DBHOST, "localhost"), Env.WartoscPrzelacznika(CmdLineArgs.DBPATH, ""),
                        Environment.GetEnvironmentVariable("ISC_USER"), Environment.GetEnvironmentVariable("ISC_PASSWORD"));
                    return db;
                }
                GDB = Polacz(OnCreateDb());
                // postęp zadania zapisywany na osobnym połączeniu, poza transakcjami programu
                if (idZadania != 0) zadanie = Polacz(new());
                P = new(GDB);
                if (wystartowany = OnStart())
                {
                    OnTest();
                    OnExecute();
                    kod = 0;
                }
            }
        }
        catch (Exception ex)
        {
            L.Error($"Błąd programu: {ex}");
        }
        try
        {
            if (wystartowany) OnStop();
        }
        catch (Exception ex)
        {
            L.Error($"Błąd zakończenia programu: {ex}");
            kod = 3;
        }
        GDB?.Polaczenie?.Dispose();
        zadanie?.Polaczenie?.Dispose();
        Environment.ExitCode = kod;
        if (Env.WartoscPrzelacznika(CmdLineArgs.NOCLOSE, null) != null)
        {
            Console.WriteLine("Naciśnij Enter, aby zakończyć ...");
            Console.ReadLine();
        }
    }

    /// <summary>Postęp zadania ZWZADANIA_ID w tabeli ZWZADANIA</summary>
    public void UstawPostep(int postep, string opis, bool loguj, bool zakonczone, bool zapisz)
    {
        if (loguj) L.Debug($"Postęp: {postep}%{(opis == null ? "" : " " + opis)}");
        if (zapisz && zadanie != null)
            zadanie.ExecuteNonQuery("UPDATE ZWZADANIA SET POSTEP = @POSTEP, OPIS = COALESCE(CAST(@OPIS AS VARCHAR(250)), OPIS), ZAKONCZONE = @ZAKONCZONE WHERE ID = @ID", null,
                zadanie.P("POSTEP", postep), zadanie.P("OPIS", opis), zadanie.P("ZAKONCZONE", zakonczone ? 1 : 0), zadanie.P("ID", idZadania));
    }

    public void ZwlogAdd(string s) => zwlog.Add(s);

    /// <summary>Zapis zebranych wierszy jako jednego wpisu dziennika zadania (ZWLOG)</summary>
    public void ZwlogSave(string title, IDbTransaction t, int count, int type)
    {
        GDB.ExecuteNonQuery("INSERT INTO ZWLOG (IDZWZADANIA, TYP, TYTUL, ILOSC, TRESC) VALUES (@IDZWZADANIA, @TYP, @TYTUL, @ILOSC, @TRESC)", t,
            GDB.P("IDZWZADANIA", idZadania), GDB.P("TYP", type), GDB.P("TYTUL", title), GDB.P("ILOSC", count), GDB.P("TRESC", string.Join("\n", zwlog)));
        zwlog.Clear();
    }
}
