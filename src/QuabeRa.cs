using MilaFenCommon;
using System.Data.SqlTypes;
using System.Text.Json;
using System.Xml.XPath;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace QuabeRa
{
    using System.Diagnostics.Metrics;
    using static MilaFenCommon.CommonRecords;

    /// <summary>
    /// Invoice entry with the tax number (Nip) of the party to match, alongside the system's invoice
    /// number (Numerksef); KsefRec carries the same entry without it.
    /// </summary>
    public record KsefRecNip(int Id, string Nip, string Numerksef, string Nazwa);
    public record KsefRec(int Id, string Numerksef, string Nazwa);
}

class Program
{
    /// <summary>
    /// Command-line arguments are ignored; all work runs through QuabeRaApp.Execute.
    /// </summary>
    static void Main(string[] args)
    {
        QuabeRa.QuabeRaApp g = new();
        g.Execute();
    }
}
