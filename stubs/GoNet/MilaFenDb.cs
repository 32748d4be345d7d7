// Stand-in for the maker's MilaFenCommon library, which can't be had: access to the ERP's Firebird database.
using FirebirdSql.Data.FirebirdClient;
using GoNetCommon.Entities;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace MilaFenCommon;

public class MilaFenDb
{
    public FbConnection Polaczenie;

    public void Connect(string host, string path, string user, string password)
    {
        Polaczenie = new(new FbConnectionStringBuilder { DataSource = host, Database = path, UserID = user, Password = password, Charset = "UTF8" }.ToString());
        Polaczenie.Open();
    }

    public IDbTransaction StartTransaction() => Polaczenie.BeginTransaction();

    /// <summary>Parametr zapytania; nazwa jak w SQL (@NAZWA) bez względu na wielkość liter</summary>
    public FbParameter P(string name, object value) => new("@" + name.ToUpperInvariant(), value ?? DBNull.Value);

    /// <summary>Polecenie w transakcji (po jej zatwierdzeniu klient Firebird wykonuje je poza nią)</summary>
    private FbCommand Polecenie(string sql, IDbTransaction t, FbParameter[] ps)
    {
        FbCommand c = new(sql, Polaczenie, t as FbTransaction);
        c.Parameters.AddRange(ps);
        return c;
    }

    private int Czytaj(string sql, IDbTransaction t, FbParameter[] ps, Action<FbDataReader> wiersz)
    {
        using FbCommand c = Polecenie(sql, t, ps);
        using FbDataReader r = c.ExecuteReader();
        int n = 0;
        for (; r.Read(); n++) wiersz(r);
        return n;
    }

    internal static object Konwertuj(object o, Type typ) =>
        o is DBNull || o == null ? null : Convert.ChangeType(o, Nullable.GetUnderlyingType(typ) ?? typ, CultureInfo.InvariantCulture);

    public T GetScalar<T>(string sql, T def, params FbParameter[] ps) => GetScalar(sql, (IDbTransaction)null, def, ps);

    public T GetScalar<T>(string sql, IDbTransaction t, T def, params FbParameter[] ps)
    {
        using FbCommand c = Polecenie(sql, t, ps);
        object o = Konwertuj(c.ExecuteScalar(), typeof(T));
        return o == null ? def : (T)o;
    }

    public int GetHashSet<T>(string sql, out HashSet<T> hs, IDbTransaction t, params FbParameter[] ps)
    {
        HashSet<T> w = hs = new();
        return Czytaj(sql, t, ps, r => w.Add((T)Konwertuj(r[0], typeof(T))));
    }

    public int GetDictionary<K, V>(string sql, out Dictionary<K, V> d, IDbTransaction t, params FbParameter[] ps)
    {
        Dictionary<K, V> w = d = new();
        return Czytaj(sql, t, ps, r => w[(K)Konwertuj(r[0], typeof(K))] = (V)Konwertuj(r[1], typeof(V)));
    }

    /// <summary>Lista rekordów tworzonych konstruktorem; parametry dopasowane do kolumn wg nazwy</summary>
    public int GetRecordList<T>(string sql, ref List<T> l, IDbTransaction t, params FbParameter[] ps)
    {
        List<T> w = l ??= new();
        ConstructorInfo k = typeof(T).GetConstructors()[0];
        return Czytaj(sql, t, ps, r => w.Add((T)k.Invoke(k.GetParameters().Select(p => Konwertuj(r[p.Name], p.ParameterType)).ToArray())));
    }

    public int GetDataTable(string sql, out DataTable dt, IDbTransaction t, params FbParameter[] ps)
    {
        using FbCommand c = Polecenie(sql, t, ps);
        using FbDataReader r = c.ExecuteReader();
        dt = new();
        dt.Load(r);
        return dt.Rows.Count;
    }

    public int ExecuteNonQuery(string sql, IDbTransaction t, params FbParameter[] ps)
    {
        using FbCommand c = Polecenie(sql, t, ps);
        return c.ExecuteNonQuery();
    }

    /// <summary>Zdarzenie Firebird (POST_EVENT)</summary>
    public void EVENT(string name) => ExecuteNonQuery("EXECUTE BLOCK (N VARCHAR(63) = @N) AS BEGIN POST_EVENT :N; END", null, P("N", name));

    public T GetDbEntity<T>(int id) where T : Encja, new() => GetDbEntities<T>(null, id).FirstOrDefault();

    /// <summary>Wiersze tabeli encji: id 0 - wszystkie; ("SQL", tekst) dodaje warunek, (KOLUMNA, wartość) równość</summary>
    public T[] GetDbEntities<T>(IDbTransaction t, int id, params (string, object)[] warunki) where T : Encja, new()
    {
        List<string> w = new();
        List<FbParameter> ps = new();
        if (id != 0) warunki = warunki.Append(("ID", id)).ToArray();
        foreach ((string k, object v) in warunki)
        {
            if (k == "SQL") w.Add($"({v})");
            else { w.Add($"{k} = @{k}"); ps.Add(P(k, v)); }
        }
        List<T> l = new();
        Czytaj($"SELECT * FROM {typeof(T).Name.ToUpperInvariant()}{(w.Count > 0 ? " WHERE " + string.Join(" AND ", w) : "")}", t, ps.ToArray(), r =>
        {
            T e = new();
            e.Wczytaj(r);
            l.Add(e);
        });
        return l.ToArray();
    }
}
