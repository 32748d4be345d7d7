// Stand-in for the maker's GoNetCommon library, which can't be had: only the members QuabeRa uses.
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace GoNetCommon
{
    public static class Extensions
    {
        public static string Left(this string s, int n) => s.Length > n ? s[..n] : s;
        public static int ToIntDef(this string s) => int.TryParse(s, out int i) ? i : 0;
        public static bool IsEmpty(this string s) => string.IsNullOrEmpty(s);
        public static bool IsNotEmpty(this string s) => !string.IsNullOrEmpty(s);

        /// <summary>Węzeł wg ścieżki XPath, której nazwy pasują bez względu na przestrzeń nazw</summary>
        internal static XmlNode Wezel(this XmlDocument doc, string path) => doc.SelectSingleNode(Regex.Replace(path, @"[^/]+", "*[local-name()='$0']"));
        public static decimal GetDecimal(this XmlDocument doc, string path) =>
            decimal.TryParse(doc.Wezel(path)?.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        public static T Get<T>(this DataRow row, string column) => row[column] is DBNull ? default : (T)row[column];
    }

    /// <summary>Dziennik programu: 0 debug, 1 info, 2 ostrzeżenia, 3 błędy</summary>
    public class Logger
    {
        private readonly int poziom;
        public Logger(int poziom) => this.poziom = poziom;
        private void Pisz(int p, string s)
        {
            if (p >= poziom) Console.WriteLine(s == null ? "" : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {"DIWE"[p]} {s}");
        }
        public void Info() => Pisz(1, null);
        public void Info(string s) => Pisz(1, s);
        public void Debug(string s) => Pisz(0, s);
        public void Warning(string s) => Pisz(2, s);
        public void Error(string s) => Pisz(3, s);
    }
}

namespace GoNetCommon.Consts
{
    public static class CmdLineArgs
    {
        public const string KSEFKONF_ID = "KSEFKONF_ID", DBHOST = "DBHOST", DBPATH = "DBPATH", LOGLEVEL = "LOGLEVEL", NOCLOSE = "NOCLOSE", ZWZADANIA_ID = "ZWZADANIA_ID";
    }

    public static class FieldValues
    {
        public static class KSEFKONF
        {
            public static class DODATKOWE
            {
                public const string DATAOD = "DATAOD", ZAKUP = "ZAKUP", SPRZEDAZ = "SPRZEDAZ", INNE = "INNE", XML = "XML", XML2PDF = "XML2PDF", XML2HTML = "XML2HTML",
                    KONTRAHENCI_ROZPOZNAJ = "KONTRAHENCI_ROZPOZNAJ", KONTRAHENCI_ROZPOZNAJ_BRAK = "KONTRAHENCI_ROZPOZNAJ_BRAK",
                    ODBIORCY_ROZPOZNAJ = "ODBIORCY_ROZPOZNAJ", ODBIORCY_ROZPOZNAJ_BRAK = "ODBIORCY_ROZPOZNAJ_BRAK",
                    PARAGONY_ROZPOZNAJ = "PARAGONY_ROZPOZNAJ", PARAGONY_KONTRAHENT = "PARAGONY_KONTRAHENT";
                /// <summary>Nazwy trybów dla nierozpoznanych dokumentów 0..3</summary>
                public static readonly string[] BRAK = { "pozostaw nierozpoznane", "pozostaw nierozpoznane", "ostatnio wybrany wg NIP", "ostatnio wybrany wg nazwy" };
            }
            public enum AUTHTYPE { TOKEN = 0, CERYFIKAT = 1 }
        }
    }

    public enum ID_TABELA { KSEF }
    public enum ID_ZWZADAN { PROGRAM }
}

namespace GoNetCommon.Utils
{
    using GoNetCommon.Consts;

    public static class GoNet
    {
        public static string GoNetURL(ID_TABELA table, int id) => $"gonet://{table}/{id}";
    }

    public static class Env
    {
        public static string WartoscPrzelacznika(string name, string def)
        {
            foreach (string a in Environment.GetCommandLineArgs().Skip(1))
            {
                string[] p = a.TrimStart('-', '/').Split('=', 2);
                if (p[0].Equals(name, StringComparison.OrdinalIgnoreCase)) return p.Length > 1 ? p[1] : "";
            }
            return def;
        }

        /// <summary>Uruchomienie polecenia przez /bin/sh -c z danymi na stdin; true gdy zakończone w czasie z kodem 0</summary>
        public static bool RunConsoleApp(string cmd, byte[] stdin, ref byte[] stdout, ref byte[] stderr, int timeoutMs)
        {
            using Process p = Process.Start(new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", cmd }, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            MemoryStream o = new(), e = new();
            Task[] t = { p.StandardOutput.BaseStream.CopyToAsync(o), p.StandardError.BaseStream.CopyToAsync(e), Task.Run(() =>
            {
                try { p.StandardInput.BaseStream.Write(stdin); p.StandardInput.Close(); } catch (IOException) { }
            }) };
            bool ok = p.WaitForExit(timeoutMs);
            if (!ok) p.Kill(true);
            Task.WaitAll(t);
            stdout = o.ToArray();
            stderr = ok ? e.ToArray() : System.Text.Encoding.UTF8.GetBytes($"przekroczono czas {timeoutMs} ms");
            return ok && p.ExitCode == 0;
        }
    }

    public static class Stoper
    {
        private static readonly Stopwatch sw = new();
        public static void Start() => sw.Restart();
        public static string Stop() => $"({sw.Elapsed.TotalSeconds:0.000} s)";
    }

    public static class String
    {
        /// <summary>Odmiana polska: 1 - one; 2-4 (poza 12-14) - few; pozostałe - many (few gdy many puste)</summary>
        public static string Odmien(int n, string one, string few, string many, bool withNumber)
        {
            int j = n % 10, d = n % 100;
            string s = n == 1 ? one : (j >= 2 && j <= 4 && (d < 12 || d > 14)) || many.IsEmpty() ? few : many;
            return withNumber ? $"{n} {s}" : s;
        }
    }

    public static class IO
    {
        public static string FormatFileSize(long size)
        {
            double r = size;
            int i = 0;
            for (; r >= 1024 && i < 3; i++) r /= 1024;
            return $"{r:0.##} {new[] { "B", "KB", "MB", "GB" }[i]}";
        }
    }
}
