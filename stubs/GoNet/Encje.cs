// Stand-in for the maker's GoNetCommon.Entities, which can't be had: rows of tables KSEF and KSEFKONF.
using MilaFenCommon;
using System.Data;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace GoNetCommon.Entities;

/// <summary>Wiersz tabeli o nazwie klasy; właściwość to kolumna o tej samej nazwie</summary>
public abstract class Encja
{
    private readonly Dictionary<string, object> wartosci = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> zmienione = new(StringComparer.OrdinalIgnoreCase);

    protected T Pobierz<T>([CallerMemberName] string nazwa = null) => wartosci.TryGetValue(nazwa, out object o) && o != null ? (T)o : default;
    protected void Ustaw(object wartosc, [CallerMemberName] string nazwa = null)
    {
        wartosci[nazwa] = wartosc;
        zmienione.Add(nazwa);
    }

    public int Id { get => Pobierz<int>(); set => Ustaw(value); }

    internal void Wczytaj(IDataRecord r)
    {
        for (int i = 0; i < r.FieldCount; i++)
        {
            var p = GetType().GetProperty(r.GetName(i), System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (p != null) wartosci[p.Name] = MilaFenDb.Konwertuj(r.GetValue(i), p.PropertyType);
        }
    }

    /// <summary>Id 0 - wstawienie wiersza i ustawienie Id; inaczej zmiana tylko kolumn ustawionych od utworzenia lub odczytu</summary>
    public void Save(MilaFenDb db, IDbTransaction t)
    {
        string tabela = GetType().Name.ToUpperInvariant();
        List<string> kol = zmienione.Select(k => k.ToUpperInvariant()).Where(k => k != "ID").ToList();
        var ps = kol.Select(k => db.P(k, wartosci[k]));
        if (Id == 0)
            Id = db.GetScalar($"INSERT INTO {tabela} ({string.Join(", ", kol)}) VALUES ({string.Join(", ", kol.Select(k => "@" + k))}) RETURNING ID", t, 0, ps.ToArray());
        else if (kol.Count > 0)
            db.ExecuteNonQuery($"UPDATE {tabela} SET {string.Join(", ", kol.Select(k => $"{k} = @{k}"))} WHERE ID = @ID", t, ps.Append(db.P("ID", Id)).ToArray());
        zmienione.Clear();
    }
}

public class Ksef : Encja
{
    public int Idksefkonf { get => Pobierz<int>(); set => Ustaw(value); }
    public int Idtypu { get => Pobierz<int>(); set => Ustaw(value); }
    public string Numerksef { get => Pobierz<string>(); set => Ustaw(value); }
    public string Numerfv { get => Pobierz<string>(); set => Ustaw(value); }
    public DateTime Datawystawienia { get => Pobierz<DateTime>(); set => Ustaw(value); }
    public DateTime Datazapisu { get => Pobierz<DateTime>(); set => Ustaw(value); }
    public DateTime Datadod { get => Pobierz<DateTime>(); set => Ustaw(value); }
    public DateTime? Dataukr { get => Pobierz<DateTime?>(); set => Ustaw(value); }
    public int Ukryty { get => Pobierz<int>(); set => Ustaw(value); }
    public string Sprzedawcanip { get => Pobierz<string>(); set => Ustaw(value); }
    public string Sprzedawcanazwa { get => Pobierz<string>(); set => Ustaw(value); }
    public string Kupujacyidentvalue { get => Pobierz<string>(); set => Ustaw(value); }
    public string Kupujacynazwa { get => Pobierz<string>(); set => Ustaw(value); }
    public string Innyidentvalue { get => Pobierz<string>(); set => Ustaw(value); }
    public string Innynazwa { get => Pobierz<string>(); set => Ustaw(value); }
    public int Innyrola { get => Pobierz<int>(); set => Ustaw(value); }
    public string Waluta { get => Pobierz<string>(); set => Ustaw(value); }
    public int Idkontrahenta { get => Pobierz<int>(); set => Ustaw(value); }
    public int Idodbiorcy { get => Pobierz<int>(); set => Ustaw(value); }
    public byte[] Xml { get => Pobierz<byte[]>(); set => Ustaw(value); }
    public string Html { get => Pobierz<string>(); set => Ustaw(value); }
    public byte[] Pdf { get => Pobierz<byte[]>(); set => Ustaw(value); }
    public decimal Sumaobciazen { get => Pobierz<decimal>(); set => Ustaw(value); }
    public decimal Sumaodliczen { get => Pobierz<decimal>(); set => Ustaw(value); }

    /// <summary>Strona HTML z treścią XML faktury i linkiem weryfikacyjnym (kod QR I)</summary>
    public void GenHtml(string qrlink)
    {
        XmlDocument doc = new();
        doc.Load(new MemoryStream(Xml));
        string data = DateTime.Parse(doc.Wezel("//Fa/P_1").InnerText).ToString("dd-MM-yyyy");
        string link = $"{qrlink}/invoice/{doc.Wezel("//Podmiot1/DaneIdentyfikacyjne/NIP").InnerText}/{data}/{System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Xml))}";
        string numer = WebUtility.HtmlEncode(doc.Wezel("//Fa/P_2")?.InnerText);
        StringBuilder sb = new($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Faktura {numer}</title></head><body>\n<h1>Faktura {numer}</h1>\n<table>\n");
        void Dodaj(XmlNode n)
        {
            foreach (XmlElement e in n.ChildNodes.OfType<XmlElement>())
            {
                if (e.ChildNodes.Count == 1 && e.FirstChild is XmlText)
                    sb.Append($"<tr><th>{e.LocalName}</th><td>{WebUtility.HtmlEncode(e.InnerText)}</td></tr>\n");
                else
                {
                    sb.Append($"<tr><th colspan=\"2\">{e.LocalName}</th></tr>\n");
                    Dodaj(e);
                }
            }
        }
        Dodaj(doc.DocumentElement);
        Html = sb.Append($"</table>\n<p>Weryfikacja w KSeF: <a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(link)}</a></p>\n</body></html>\n").ToString();
    }
}

public class Ksefkonf : Encja
{
    public string Nazwa { get => Pobierz<string>(); set => Ustaw(value); }
    public int Usuniety { get => Pobierz<int>(); set => Ustaw(value); }
    public string Url { get => Pobierz<string>(); set => Ustaw(value); }
    public string Qrlink { get => Pobierz<string>(); set => Ustaw(value); }
    public int Authtype { get => Pobierz<int>(); set => Ustaw(value); }
    public string Identtype { get => Pobierz<string>(); set => Ustaw(value); }
    public string Identvalue { get => Pobierz<string>(); set => Ustaw(value); }
    public string Token { get => Pobierz<string>(); set => Ustaw(value); }
    public string Tokencert { get => Pobierz<string>(); set => Ustaw(value); }
    public string Cert { get => Pobierz<string>(); set => Ustaw(value); }
    public string Certkey { get => Pobierz<string>(); set => Ustaw(value); }
    public string Certpass { get => Pobierz<string>(); set => Ustaw(value); }
    public string Dodatkowe { get => Pobierz<string>(); set => Ustaw(value); }

    /// <summary>Ustawienie z DODATKOWE (jedno NAZWA=wartość w wierszu)</summary>
    public string GetParam(string name, string def)
    {
        foreach (string l in (Dodatkowe ?? "").Split('\n'))
        {
            string[] p = l.Split('=', 2);
            if (p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return p[1].Trim();
        }
        return def;
    }
}
