namespace QuabeRa
{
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
        new QuabeRa.QuabeRaApp().Execute();
    }
}
