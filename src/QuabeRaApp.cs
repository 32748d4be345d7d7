/*
 * Synchronizes one KSeF configuration, chosen by a command-line switch, with the local database.
 * OnCheckArgs reads the configuration id. OnStart loads and validates the Ksefkonf row and builds
 * the KSeF client, so it must succeed before OnTest, OnExecute or OnStop use those fields.
 * OnExecuteAsync logs in and runs fixed steps, each in its own transaction: metadata download, XML
 * download, HTML and PDF rendering, contractor, recipient and retail matching, and currency
 * update. Later steps read rows written by earlier ones; for example, HTML rendering selects only
 * documents whose XML is already stored.
 */
using GoNetCommon.Consts;
using GoNetCommon.Entities;
using GoNetCommon.Utils;
using GoNetConsole;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;
using static GoNetCommon.Consts.FieldValues;
using static GoNetCommon.Extensions;
using static GoNetCommon.Utils.String;

namespace QuabeRa
{
    /// <summary>
    /// Program QuabeRa
    /// </summary>
    public class QuabeRaApp : GoNetConsoleApp
    {
        /// <summary>
        /// Client for the KSeF API, created in OnStart from the validated configuration and
        /// released in OnStop.
        /// </summary>
        private KSeFClient KSeF;
        /// <summary>
        /// Id of the configuration row taken from the command line; it also scopes every
        /// per-configuration query through the Idksefkonf parameter.
        /// </summary>
        private int IdKsefkonf;
        /// <summary>
        /// Configuration entity loaded by GetKonf; its Url, identifiers, credentials and extra
        /// parameters drive every step.
        /// </summary>
        private Ksefkonf Ksefkonf;

        /// <summary>
        /// Obiekt bazy danych
        /// </summary>
        private QuabeRaDb DB => (QuabeRaDb)GDB;

        /// <summary>
        /// This method is called to create instance of QuabeRaDb class
        /// </summary>
        /// <returns></returns>
        public override QuabeRaDb OnCreateDb()
        {
            // Returning the derived type lets DB reach the query members used below, such as
            // NumeryKsef and DoPobraniaXml.
            return new QuabeRaDb();
        }

        /// <summary>
        /// Dodatkowe sprawdzenie przełączników linii komend programu
        /// </summary>
        /// <returns></returns>
        public override bool OnCheckArgs()
        {
            // The base check runs first so its own validation and logging still happen. Its result
            // is returned only when the configuration id is also valid.
            bool b = base.OnCheckArgs();
            // A missing switch falls back to "" before conversion. Any result of zero or less is
            // rejected below.
            IdKsefkonf = Env.WartoscPrzelacznika(CmdLineArgs.KSEFKONF_ID, "").ToIntDef();
            if (IdKsefkonf <= 0)
            {
                L.Error($"Nie określono konfiguracji KSeF ({CmdLineArgs.KSEFKONF_ID})!");
                // Prints a sample command line built from the switch-name constants so the
                // operator sees the expected syntax.
                L.Error($"Przykładowe parametry: -{CmdLineArgs.DBHOST}=127.0.0.1 -{CmdLineArgs.NOCLOSE} -{CmdLineArgs.LOGLEVEL}=0 -{CmdLineArgs.DBPATH}=alias -{CmdLineArgs.KSEFKONF_ID}=1 -{CmdLineArgs.ZWZADANIA_ID}=-23");
                return false;
            }
            return b;
        }

        /// <summary>
        /// This method is called after connection to the database and after logger initialization
        /// </summary>
        /// <returns>true if success</returns>
        public override bool OnStart()
        {
            // The base start connects to the database and sets up the logger. Both must exist
            // before GetKonf can read the configuration and write errors.
            if (!base.OnStart()) return false;
            if (!GetKonf()) return false;
            // Runs only after GetKonf succeeds, because it reads Ksefkonf fields without null
            // checks.
            LogKSeFKonf();
            KSeF = new(Ksefkonf, L);
            return true;
        }

        /// <summary>
        /// Zapisanie do logu konfiguracji klienta KSeF
        /// </summary>
        private void LogKSeFKonf()
        {
            L.Info("Bieżąca konfiguracja klienta KSeF");
            L.Info($" - URL: {Ksefkonf.Url}");
            L.Debug($" - QR URL: {Ksefkonf.Qrlink}");
            // Any Authtype other than TOKEN is logged as a certificate. GetKonf has already
            // rejected unsupported values by this point.
            L.Info($" - typ autoryzacji: {(Ksefkonf.Authtype == (int)KSEFKONF.AUTHTYPE.TOKEN ? "token KSeF" : "certyfikat KSeF")}");
            L.Debug($" - typ identyfikatora podmiotu: {Ksefkonf.Identtype}");
            L.Info($" - identyfikator podmiotu: {Ksefkonf.Identvalue}");
            // Same default and parameter key as PobierzMetadane, so the logged start date matches
            // the one actually used when the parameter is absent.
            L.Info($" - dokumenty od: {Ksefkonf.GetParam(KSEFKONF.DODATKOWE.DATAOD, "2026-04-01")}");
            // Flags are enabled only when the stored parameter text is exactly "1". Any other
            // value, including an empty or missing one, reads as NIE.
            L.Info($" - dokumenty zakupu: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.ZAKUP, "").Equals("1") ? "TAK" : "NIE")}");
            L.Info($" - dokumenty sprzedaży: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.SPRZEDAZ, "").Equals("1") ? "TAK" : "NIE")}");
            L.Debug($" - dokumenty inne: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.INNE, "").Equals("1") ? "TAK" : "NIE")}");
            L.Debug($" - pobieranie XML: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.XML, "").Equals("1") ? "TAK" : "NIE")}");
            L.Debug($" - konwersja XML2PDF: {Ksefkonf.GetParam(KSEFKONF.DODATKOWE.XML2PDF, "")}");
            L.Debug($" - konwersja XML2HTML: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.XML2HTML, "").Equals("1") ? "TAK" : "NIE")}");
            L.Debug($" - rozpoznawanie kontrahentów: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ, "").Equals("1") ? "TAK" : "NIE")}");
            // The stored mode is converted to an int and used as an index into BRAK, so it must
            // lie within that collection's bounds. A missing parameter defaults to "0".
            L.Debug($" - nierozpoznani kontrahenci: {KSEFKONF.DODATKOWE.BRAK[Ksefkonf.GetParam(KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ_BRAK, "0").ToIntDef()]}");
            L.Debug($" - rozpoznawanie odbiorców: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ, "").Equals("1") ? "TAK" : "NIE")}");
            L.Debug($" - nierozpoznani odbiorcy: {KSEFKONF.DODATKOWE.BRAK[Ksefkonf.GetParam(KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ_BRAK, "0").ToIntDef()]}");
            L.Debug($" - rozpoznaj detal: {(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.PARAGONY_ROZPOZNAJ, "").Equals("1") ? "TAK" : "NIE")}");
            L.Debug($" - kontrahent detaliczny: {Ksefkonf.GetParam(KSEFKONF.DODATKOWE.PARAGONY_KONTRAHENT, "")}");
            L.Info();
        }

        /// <summary>
        /// Pierwsza cześć wykonaia programu - wykonywana przed właściwą operacją
        /// </summary>
        public override void OnTest()
        {
            // Blocks the synchronous override until the async work finishes. Running it through
            // Task.Run keeps the awaits off the caller's synchronization context, and
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException.
            Task.Run(async () => await OnTestAsync()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Pierwsza cześć wykonaia programu - wykonywana przed właściwą operacją
        /// </summary>
        private async Task OnTestAsync()
        {
            // Login is attempted only when the connection test reports success.
            if (await KSeF.TestAsync())
                await KSeF.LoginAsync();
        }

        /// <summary>
        /// Właściwy kod wykonywany przez program
        /// </summary>
        public override void OnExecute()
        {
            // Same sync-over-async bridge as OnTest.
            Task.Run(async () => await OnExecuteAsync()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Właściwy kod wykonywany przez program
        /// </summary>
        private async Task OnExecuteAsync()
        {
            L?.Info("Logowanie do systemu KSeF ...");
            // Splits the progress bar into ten slots: 100 / 10 gives postep = 10. The steps below
            // report 20, 30 and so on up to 90.
            int postepCnt = 10;
            int postep = 100 / postepCnt;
            bool ev = false;
            // Nothing runs when login fails, so no step touches the database without an
            // authenticated client.
            if (await KSeF.LoginAsync())
            {
                UstawPostep(postep, null, true, false, true);
                // Metadata is the only step that raises its own event immediately. The flag is
                // then reset, so the second KSEF event reflects only the later steps.
                ev |= await PobierzMetadane(2 * postep) > 0;
                if (ev) DB.EVENT("KSEF");
                ev = false;
                // Each step returns how many rows it changed. The |= combination raises one event
                // if any of the remaining seven steps changed something.
                ev |= await PobierzXML(3*postep) > 0;
                ev |= await KonwertujXML2HTML(4 * postep) > 0;
                ev |= await KonwertujXML2PDF(5 * postep) > 0;
                ev |= await RozpoznajKontrahentow(6 * postep) > 0;
                ev |= await RozpoznajOdbiorcow(7 * postep) > 0;
                ev |= await RozpoznajParagony(8 * postep) > 0;
                ev |= await AktualizujWaluty(9 * postep) > 0;
                if (ev) DB.EVENT("KSEF");
            }
        }

        /// <summary>
        /// Pobranie metadanych (i zapis do bazy) dokumentów z KSeF
        /// </summary>
        /// <returns>liczba pobranych dokumentów</returns>
        private async Task<int> PobierzMetadane(int postep)
        {
            // Handles three document types in turn, each with its own date bound, duplicate check
            // and transaction. A failure in one type rolls back only that type's rows.
            L?.Info("Pobieranie metadanych dokumentów z KSeF ...");
            Stoper.Start();
            int totalCnt = 0;
            // Iteration 0 is sales (idtypu 2), 1 is purchases (idtypu 1), and 2 is other documents
            // (idtypu 0). Each type has its own enabling parameter d and the word s used in log
            // text.
            for (int i = 0; i < 3; i++)
            {
                int idtypu;
                string s, d;
                switch (i)
                {
                    case 0:
                        idtypu = 2;
                        s = "sprzedaży";
                        d = KSEFKONF.DODATKOWE.SPRZEDAZ;
                        break;
                    case 1:
                        idtypu = 1;
                        s = "zakupu";
                        d = KSEFKONF.DODATKOWE.ZAKUP;
                        break;
                    default:
                        idtypu = 0;
                        s = "innych";
                        d = KSEFKONF.DODATKOWE.INNE;
                        break;
                }
                // The configured start date must be exactly yyyy-MM-dd in invariant culture.
                // Otherwise the built-in default is used.
                if (!DateTime.TryParseExact(Ksefkonf.GetParam(KSEFKONF.DODATKOWE.DATAOD, "2026-04-01"), "yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out DateTime dataOd))
                    dataOd = new(2026, 4, 1);
                // The configured date is passed as the default to the query for the latest saved
                // date of this type and configuration. That result becomes the lower bound for the
                // download.
                dataOd = DB.GetScalar(DB.OstatniaDataZapisuIdtypu, dataOd, DB.P("Idtypu", idtypu), DB.P("Idksefkonf", IdKsefkonf));
                // The type is fetched only when its flag is "1". The date lookup above still runs
                // for disabled types.
                if (Ksefkonf.GetParam(d, "").Equals("1"))
                {
                    (bool ok, List<Ksef> l) = await KSeF.GetInvoicesAsync(dataOd, idtypu);
                    // A failed download is skipped without logging here. The loop simply moves on
                    // to the next type.
                    if (ok)
                    {
                        if (l.Count > 0)
                        {
                            using IDbTransaction t = DB.StartTransaction();
                            try
                            {
                                int cnt = 0;
                                HashSet<string> autoNipy = new(StringComparer.InvariantCultureIgnoreCase);
                                // Reads a multi-line setting inside the transaction. Each line
                                // contributes one entry used to hide purchase documents from the
                                // listed sellers.
                                string x = P.GetValue<string>(t, "C_KNF_KSEF_AUTOUKRYWANIE_NIP") ?? "";
                                if (!string.IsNullOrWhiteSpace(x))
                                {
                                    using StringReader reader = new(x);
                                    while (true)
                                    {
                                        x = reader.ReadLine();
                                        if (x == null) break;
                                        // Each line goes through Left(10) before it is stored. The
                                        // set compares case-insensitively.
                                        autoNipy.Add(x.Left(10));
                                    }
                                }
                                HashSet<string> hs;
                                // Sales and purchases are checked against existing numbers of the
                                // same type only. Other documents are checked against every number
                                // stored for this configuration, so a document already saved as a
                                // sale or purchase is not added again as other.
                                if (i < 2)
                                {
                                    DB.GetHashSet(DB.NumeryKsefIdTypu, out hs, t, DB.P("Idtypu", idtypu), DB.P("Idksefkonf", IdKsefkonf));
                                }
                                else // wszystkie
                                {
                                    DB.GetHashSet(DB.NumeryKsef, out hs, t, DB.P("Idksefkonf", IdKsefkonf));
                                }
                                foreach (Ksef ksef in l)
                                {
                                    // Only numbers absent from the set loaded at the start of this
                                    // type are saved. The set is not extended inside the loop.
                                    if (!hs.Contains(ksef.Numerksef))
                                    {
                                        ksef.Idtypu = idtypu;
                                        ksef.Idksefkonf = IdKsefkonf;
                                        // Only purchase documents are auto-hidden. They get Ukryty
                                        // = 1 and take their hide date from Datadod.
                                        if ((idtypu == 1) && autoNipy.Contains(ksef.Sprzedawcanip))
                                        {
                                            ksef.Dataukr = ksef.Datadod;
                                            ksef.Ukryty = 1;
                                        }
                                        ksef.Save(DB, t);
                                        // Collects one job-log line per saved document, with a
                                        // link, the invoice number and the issue date. ZwlogSave
                                        // writes these lines within the same transaction.
                                        ZwlogAdd($"{GoNet.GoNetURL(ID_TABELA.KSEF, ksef.Id)} {ksef.Numerfv} z {ksef.Datawystawienia.ToString("dd.MM.yyyy")}{(ksef.Ukryty == 1 ? " (ukryty)" : "")}");
                                        cnt++;
                                    }
                                }
                                if (cnt > 0)
                                {
                                    ZwlogSave("Dokumenty " + s, t, cnt, (int)ID_ZWZADAN.PROGRAM);
                                }
                                // totalCnt sums saved documents across all three types and is the
                                // value returned to OnExecuteAsync.
                                totalCnt += cnt;
                                t.Commit();
                                L?.Debug($"Zapisano {Odmien(cnt, "dokument", "dokumenty", "dokumentów", true)} {s} do bazy");
                            }
                            catch(Exception ex)
                            {
                                // Rollback discards this type's saved documents and job log. The
                                // outer loop continues with the next type.
                                t.Rollback();
                                L?.Error($"Wyjątek w czasie zapisywania matadanych dokumentów {s} do bazy: {ex}");
                            }
                        }
                        else
                        {
                            L?.Info($"Brak nowych dokumentów {s} do zapisu");
                        }
                    }
                }
            }
            L?.Info($"Zapisano {Odmien(totalCnt, "dokument", "dokumenty", "dokumentów", true)} do bazy {Stoper.Stop()}");
            L?.Info();
            UstawPostep(postep, null, false, false, true);
            return totalCnt;
        }

        /// <summary>
        /// Pobranie dokumentów w formacie XML
        /// </summary>
        /// <returns>liczba pobranych dokumentów</returns>
        private async Task<int> PobierzXML(int postep)
        {
            int cnt = 0;
            // Runs only when the XML parameter is "1". When it is off, cnt stays 0 and no progress
            // update is sent.
            if (Ksefkonf.GetParam(KSEFKONF.DODATKOWE.XML, "").Equals("1"))
            {
                L?.Info("Pobieranie plików xml z KSeF ...");
                Stoper.Start();
                using IDbTransaction t = DB.StartTransaction();
                // The dictionary maps a local document Id to the value passed to GetInvoiceAsync.
                // Both the query and the downloads share one transaction.
                if (DB.GetDictionary(DB.DoPobraniaXml, out Dictionary<int, string> d, t, DB.P("Idksefkonf", IdKsefkonf)) > 0)
                {
                    try
                    {
                        long size = 0;
                        int delayMs;
                        // Picks a pause between downloads from the batch size. Up to 8 documents
                        // wait 150 ms each, 9 to 16 wait 3800 ms, and larger batches wait 4000 ms.
                        // For example, 12 documents add about 12 × 3.8 = 45.6 s of waiting.
                        switch (d.Count)
                        {
                            case <= 8:
                                delayMs = 150;
                                break;
                            case <= 16:
                                delayMs = 3800;
                                break;
                            default:
                                delayMs = 4000;
                                break;
                        }
                        foreach (var v in d)
                        {
                            (bool ok, byte[] xml) = await KSeF.GetInvoiceAsync(v.Value);
                            if (ok)
                            {
                                XmlDocument doc = new();
                                // A download that is not well-formed XML throws here. That rolls
                                // back every file saved earlier in this batch.
                                doc.Load(new MemoryStream(xml));
                                // The entity carries only Id, the raw bytes and the two sums. The
                                // sums come from the first matching elements found at any depth
                                // through the //SumaObciazen and //SumaOdliczen paths.
                                Ksef ksef = new()
                                {
                                    Id = v.Key,
                                    Xml = xml,
                                    Sumaobciazen = doc.GetDecimal("//SumaObciazen"),
                                    Sumaodliczen = doc.GetDecimal("//SumaOdliczen")
                                };
                                ksef.Save(DB, t);
                                cnt++;
                                size += xml.Length;
                                // The pause follows every successful download, including the last
                                // one.
                                await Task.Delay(delayMs);
                            }
                            else
                            {
                                // A failed download ends the batch, and the files already saved
                                // are still committed below. For example, a failure after 5 of 20
                                // files reports 15 remaining.
                                L?.Warning($"Przerwano pobieranie plików xml - do pobrania pozostało {d.Count-cnt} dokumentów.");
                                break;
                            }
                        }
                        t.Commit();
                        L?.Info($"Pobrano i zapisano {Odmien(cnt, "plik", "pliki", "plików", true)} xml do bazy o łącznym rozmiarze {IO.FormatFileSize(size)} {Stoper.Stop()}");
                    }
                    catch(Exception ex)
                    {
                        t.Rollback();
                        L?.Error($"Wyjątek w czasie zapisywania plików XML do bazy: {ex} {Stoper.Stop()}");
                    }
                }
                else
                {
                    L?.Info("Wszystkie pliki xml są już pobrane " + Stoper.Stop());
                }
                L?.Info();
                UstawPostep(postep, null, true, false, true);
            }
            return cnt;
        }

        /// <summary>
        /// Konwersja xml2html
        /// </summary>
        /// <returns>liczba wygenerowanych plików</returns>
        private async Task<int> KonwertujXML2HTML(int postep)
        {
            int cnt = 0;
            if (Ksefkonf.GetParam(KSEFKONF.DODATKOWE.XML2HTML, "").Equals("1"))
            {
                L?.Info("Konwersja XML do HTML ...");
                Stoper.Start();
                using IDbTransaction t = DB.StartTransaction();
                // Selects only documents of this configuration that have XML but no HTML yet, so
                // each run renders only new downloads.
                Ksef[] ksefy = DB.GetDbEntities<Ksef>(t, 0, ("SQL", "HTML IS NULL AND XML IS NOT NULL"), ("IDKSEFKONF", IdKsefkonf));
                if (ksefy.Length > 0)
                {
                    long size = 0;
                    try
                    {
                        foreach (Ksef ksef in ksefy)
                        {
                            // GenHtml fills ksef.Html from the stored XML, using the
                            // configuration's QR link. Html.Length below then adds to the reported
                            // total size.
                            ksef.GenHtml(Ksefkonf.Qrlink);
                            size += ksef.Html.Length;
                            cnt++;
                            ksef.Save(DB, t);
                        }
                        // All renders share one commit. An exception on any document rolls back
                        // every HTML produced in this run.
                        t.Commit();
                        L?.Info($"Wygenerowano i zapisano do bazy {Odmien(cnt, "plik", "pliki", "plików", true)} html o łącznym rozmiarze {IO.FormatFileSize(size)} {Stoper.Stop()}");
                    }
                    catch (Exception ex)
                    {
                        t.Rollback();
                        L?.Error($"Wyjątek w czasie konwersji xml do html: {ex} {Stoper.Stop()}");
                    }
                }
                else
                {
                    L?.Info("Brak danych do konwersji xml do html " + Stoper.Stop());
                }
                L?.Info();
                UstawPostep(postep, null, false, false, true);
            }
            return cnt;
        }

        /// <summary>
        /// Konwersja xml2pdf
        /// </summary>
        /// <returns>liczba wygenerowanych plików</returns>
        private async Task<int> KonwertujXML2PDF(int postep)
        {
            int cnt = 0;
            // The parameter holds a command-line template rather than a flag. An empty value turns
            // the step off.
            string x = Ksefkonf.GetParam(KSEFKONF.DODATKOWE.XML2PDF, "");
            if (!x.IsEmpty())
            {
                L?.Info("Konwersja XML do PDF ...");
                Stoper.Start();
                // $Qrlink$ is substituted once for the whole batch, and $Numerksef$ per row below.
                // Both matches ignore case, so $QRLINK$ is replaced too.
                x = x.Replace("$Qrlink$", Ksefkonf.Qrlink, StringComparison.InvariantCultureIgnoreCase);
                L?.Debug(x);
                using IDbTransaction t = DB.StartTransaction();
                if (DB.GetDataTable(DB.DoKonwersjiXml2Pdf, out DataTable dt, t, DB.P("Idksefkonf", IdKsefkonf)) > 0)
                {
                    long size = 0;
                    try
                    {
                        // Output buffers are passed by ref and reused across rows. Each call
                        // refills them for the current document.
                        byte[] stdout = null, stderr = null;
                        foreach (DataRow row in dt.Rows)
                        {
                            string numerksef = row.Get<string>("Numerksef");
                            int id = row.Get<int>("Id");
                            string k = x.Replace("$Numerksef$", numerksef,StringComparison.InvariantCultureIgnoreCase);
                            // Runs the per-document command with the row's XML bytes and a 30000
                            // limit. On success the captured stdout is stored as the PDF.
                            if (Env.RunConsoleApp(k, row.Get<byte[]>("Xml"), ref stdout, ref stderr, 30000))
                            {
                                Ksef ksef = new()
                                {
                                    Id = id,
                                    Pdf = stdout,
                                };
                                ksef.Save(DB, t);
                                size+=stdout.Length;
                                cnt++;
                            }
                            else
                            {
                                L?.Debug($"Polecenie do konwersji xml do pdf: {k}");
                                // A failed conversion is logged with its stderr text and skipped.
                                // The loop continues, and the successful conversions are committed
                                // together.
                                L?.Error(GoNet.GoNetURL(ID_TABELA.KSEF, id) + " - błąd w czasie konwersji xml do pdf (pominięto): " + Encoding.UTF8.GetString(stderr) + "!");
                            }
                        }
                        t.Commit();
                        L?.Info($"Wygenerowano i zapisano do bazy {Odmien(cnt, "plik", "pliki", "plików", true)} pdf o łącznym rozmiarze {IO.FormatFileSize(size)} {Stoper.Stop()}");
                    }
                    catch (Exception ex)
                    {
                        t.Rollback();
                        L?.Error($"Wyjątek w czasie konwersji xml do pdf: {ex} {Stoper.Stop()}");
                    }
                }
                else
                {
                    L?.Info("Brak danych do konwersji xml do pdf " + Stoper.Stop());
                }
                L?.Info();
                UstawPostep(postep, null, true, false, true);
            }
            return cnt;
        }

        /// <summary>
        /// Rozpoznawanie kontrahentów
        /// </summary>
        /// <returns>liczba rozpoznanych kontrahentów</returns>
        private async Task<int> RozpoznajKontrahentow(int postep)
        {
            int cnt = 0;
            // Matches purchase documents to contractors by seller NIP. The order is the NIP
            // dictionary first, then the contractor already stored on an invoice header with the
            // same KSeF number, then the optional fallback mode.
            if (Ksefkonf.GetParam(KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ, "0").Equals("1"))
            {
                L?.Info("Rozpoznawanie kontrahentów ...");
                Stoper.Start();
                // Fallback mode: 2 takes the contractor last chosen for this NIP, 3 takes the one
                // last chosen for this name, and any other value adds no fallback.
                int nierozpoznani = Ksefkonf.GetParam(KSEFKONF.DODATKOWE.KONTRAHENCI_ROZPOZNAJ_BRAK, "0").ToIntDef();
                using IDbTransaction t = DB.StartTransaction();
                try
                {
                    int nieRozpoznaneCnt = 0;
                    List<KsefRecNip> l = null;
                    if (DB.GetRecordList(DB.DoRozpoznaniaKontrahenci, ref l, t) > 0)
                    {
                        // Loads every known NIP with its contractor id once. Lookups then avoid a
                        // query per document.
                        DB.GetDictionary(DB.KontrahenciNip, out Dictionary<string, int> d, t);
                        foreach (KsefRecNip rec in l)
                        {
                            int idkontrahenta = -1;
                            // When the NIP is found in the dictionary, its value is used as is and
                            // no further lookup runs, even if that value is zero or less.
                            if (!d.TryGetValue(rec.Nip, out idkontrahenta)) // nie ma w cache
                            {
                                idkontrahenta = DB.GetScalar(DB.FakheadIdkontrahentaWgNumerKSeF, t, idkontrahenta, DB.P("NUMERKSEF", rec.Numerksef));
                                if (idkontrahenta <= 0) // nie ma kontrahenta zapisanego z tą fakturą
                                {
                                    switch (nierozpoznani)
                                    {
                                        case 2: // ostatnio wybrany kontrahent
                                            idkontrahenta = DB.GetScalar(DB.OstatnieRozpoznanieKontrahentaWgNip, t, idkontrahenta, DB.P("NIP", rec.Nip));
                                            // Only mode 2 writes its result back to the
                                            // dictionary, including a non-positive one. Later
                                            // documents with the same NIP reuse it without
                                            // querying.
                                            d[rec.Nip] = idkontrahenta;
                                            break;
                                        case 3: // tylko wg nazwy
                                            // The name-based result is not cached, because it
                                            // depends on the document name rather than the NIP.
                                            idkontrahenta = DB.GetScalar(DB.OstatnieRozpoznanieKontrahentaWgNazwy, t, idkontrahenta, DB.P("NAZWA", rec.Nazwa));
                                            break;
                                    }
                                }
                            }
                            // Only a positive id counts as a match. The saved entity carries just
                            // the document Id and the matched contractor id.
                            if (idkontrahenta > 0)
                            {
                                Ksef ksef = new()
                                {
                                    Id = rec.Id,
                                    Idkontrahenta = idkontrahenta
                                };
                                ksef.Save(DB, t);
                                cnt++;
                            }
                            else
                            {
                                nieRozpoznaneCnt++;
                            }
                        }
                        t.Commit();
                        L?.Info($"Rozpoznano kontrahenta na {Odmien(cnt, "dokumencie", "dokumentach", "", true)} {Stoper.Stop()}");
                        if (nieRozpoznaneCnt > 0)
                        {
                            // Unmatched documents are logged as a warning only when a fallback
                            // mode was configured. Otherwise they are logged as plain information.
                            if (nierozpoznani > 0)
                                L?.Warning($"Nie rozpoznano kontrahenta na {Odmien(nieRozpoznaneCnt, "dokumencie", "dokumentach", "", true)}");
                            else
                                L?.Info($"Nie rozpoznano kontrahenta na {Odmien(nieRozpoznaneCnt, "dokumencie", "dokumentach", "", true)}");
                        }
                    }
                    else
                    {
                        L?.Info($"Brak dokumentów do rozpoznania {Stoper.Stop()}");
                    }
                }
                catch (Exception ex)
                {
                    t.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania kontrahentów: {ex} {Stoper.Stop()}");
                }
                L?.Info();
                UstawPostep(postep, null, false, false, true);
            }
            return cnt;
        }

        /// <summary>
        /// Rozpoznawanie odbiorców
        /// </summary>
        /// <returns>liczba rozpoznanych odbiorców</returns>
        private async Task<int> RozpoznajOdbiorcow(int postep)
        {
            int cnt = 0;
            // Mirrors contractor matching but looks up recipients, and writes Idodbiorcy instead
            // of Idkontrahenta. It uses the same NIP dictionary as the contractor step.
            if (Ksefkonf.GetParam(KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ, "0").Equals("1"))
            {
                L?.Info("Rozpoznawanie odbiroców ...");
                Stoper.Start();
                // Uses its own fallback mode parameter, with the same meaning for 2 and 3 as in
                // contractor matching.
                int nierozpoznani = Ksefkonf.GetParam(KSEFKONF.DODATKOWE.ODBIORCY_ROZPOZNAJ_BRAK, "0").ToIntDef();
                using IDbTransaction t = DB.StartTransaction();
                try
                {
                    int nieRozpoznaneCnt = 0;
                    List<KsefRecNip> l = null;
                    if (DB.GetRecordList(DB.DoRozpoznaniaOdbiorcy, ref l, t) > 0)
                    {
                        DB.GetDictionary(DB.KontrahenciNip, out Dictionary<string, int> d, t);
                        foreach (KsefRecNip rec in l)
                        {
                            int idodbiorcy = -1;
                            if (!d.TryGetValue(rec.Nip, out idodbiorcy)) // nie ma w cache
                            {
                                idodbiorcy = DB.GetScalar(DB.FakheadIdodbiorcyWgNumerKSeF, t, idodbiorcy, DB.P("NUMERKSEF", rec.Numerksef));
                                if (idodbiorcy <= 0) // nie ma odbiorcy zapisanego z tą fakturą
                                {
                                    switch (nierozpoznani)
                                    {
                                        case 2: // ostatnio wybrany odbiorca
                                            idodbiorcy = DB.GetScalar(DB.OstatnieRozpoznanieOdbiorcyWgNip, t, idodbiorcy, DB.P("NIP", rec.Nip));
                                            // As with contractors, mode 2 caches its result for
                                            // the NIP, while mode 3 does not.
                                            d[rec.Nip] = idodbiorcy;
                                            break;
                                        case 3: // tylko wg nazwy
                                            idodbiorcy = DB.GetScalar(DB.OstatnieRozpoznanieOdbiorcyWgNazwy, t, idodbiorcy, DB.P("NAZWA", rec.Nazwa));
                                            break;
                                    }
                                }
                            }
                            if (idodbiorcy > 0)
                            {
                                Ksef ksef = new()
                                {
                                    Id = rec.Id,
                                    Idodbiorcy = idodbiorcy
                                };
                                ksef.Save(DB, t);
                                cnt++;
                            }
                            else
                            {
                                nieRozpoznaneCnt++;
                            }
                        }
                        t.Commit();
                        L?.Info($"Rozpoznano odbiorcę na {Odmien(cnt, "dokumencie", "dokumentach", "", true)} {Stoper.Stop()}");
                        if (nieRozpoznaneCnt > 0)
                        {
                            if (nierozpoznani > 0)
                                L?.Warning($"Nie rozpoznano odbiorcy na {Odmien(nieRozpoznaneCnt, "dokumencie", "dokumentach", "", true)}");
                            else
                                L?.Info($"Nie rozpoznano odbiorcy na {Odmien(nieRozpoznaneCnt, "dokumencie", "dokumentach", "", true)}");
                        }
                    }
                    else
                    {
                        L?.Info($"Brak dokumentów do rozpoznania {Stoper.Stop()}");
                    }
                }
                catch (Exception ex)
                {
                    t.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania odbiorców: {ex} {Stoper.Stop()}");
                }
                L?.Info();
                UstawPostep(postep, null, false, false, true);
            }
            return cnt;
        }

        /// <summary>
        /// Rozpoznawanie dokumentów sprzedaży detalicznych (w dokumencie w ogóle nie ma zapisanego nabywcy)
        /// </summary>
        /// <returns>liczba rozpoznanych paragonów</returns>
        private async Task<int> RozpoznajParagony(int postep)
        {
            int cnt = 0;
            // Retail documents have no buyer. The default contractor is resolved by short name
            // before the mode check, because the update branch below needs it even when matching
            // is off.
            bool rozpoznawaj = Ksefkonf.GetParam(KSEFKONF.DODATKOWE.PARAGONY_ROZPOZNAJ, "0").Equals("1");
            string skrotNazwy = Ksefkonf.GetParam(KSEFKONF.DODATKOWE.PARAGONY_KONTRAHENT, "");
            int idkontrahentDomyslny = -1;
            if (skrotNazwy.IsNotEmpty())
            {
                idkontrahentDomyslny = DB.GetScalar(DB.KontrahentWgSkrotu, -1, DB.P("SKROTNAZWY", skrotNazwy));
                if (idkontrahentDomyslny <= 0)
                {
                    L?.Warning($"Nie znaleziono kontrahenta dla dokumentów sprzedaży detalicznej o podanym skrócie: \"{skrotNazwy}\"");
                }
            }
            if (rozpoznawaj)
            {
                L?.Info("Rozpoznawanie sprzedaży detalicznej ...");
                Stoper.Start();
                using IDbTransaction t = DB.StartTransaction();
                try
                {
                    int nieRozpoznaneCnt = 0;
                    List<KsefRec> l = null;
                    if (DB.GetRecordList(DB.DoRozpoznaniaParagony, ref l, t) > 0)
                    {
                        foreach (KsefRec rec in l)
                        {
                            int idkontrahenta = -1;
                            // Tries four sources in turn, stopping at the first positive id. They
                            // are an exact full-name match, the contractor on an invoice header
                            // with the same KSeF number, the last retail match for this name, and
                            // finally the default contractor.
                            idkontrahenta = DB.GetScalar(DB.KontrahentWgNazwy, t, idkontrahenta, DB.P("PELNANAZWA", rec.Nazwa));
                            if (idkontrahenta <= 0)
                            {
                                idkontrahenta = DB.GetScalar(DB.FakheadIdkontrahentaWgNumerKSeF, t, idkontrahenta, DB.P("NUMERKSEF", rec.Numerksef));
                            }
                            if (idkontrahenta <= 0)
                            {
                                idkontrahenta = DB.GetScalar(DB.OstatnieRozpoznanieParagonuWgNazwy, t, idkontrahenta, DB.P("NAZWA", rec.Nazwa));
                            }
                            if (idkontrahenta <= 0)
                            {
                                // When no default was configured or found, this stays -1 and the
                                // document counts as unmatched.
                                idkontrahenta = idkontrahentDomyslny;
                            }
                            if (idkontrahenta > 0)
                            {
                                Ksef ksef = new()
                                {
                                    Id = rec.Id,
                                    Idkontrahenta = idkontrahenta
                                };
                                ksef.Save(DB, t);
                                cnt++;
                            }
                            else
                            {
                                nieRozpoznaneCnt++;
                            }
                        }
                        t.Commit();
                        L?.Info($"Rozpoznano kontrahenta na {Odmien(cnt, "dokumencie", "dokumentach", "", true)} {Stoper.Stop()}");
                        if (nieRozpoznaneCnt > 0)
                        {
                            // Unlike the contractor and recipient steps, unmatched retail
                            // documents always produce a warning.
                            L?.Warning($"Nie rozpoznano kontrahenta na {Odmien(nieRozpoznaneCnt, "dokumencie", "dokumentach", "", true)}");

                        }
                    }
                    else
                    {
                        L?.Info($"Brak dokumentów do rozpoznania {Stoper.Stop()}");
                    }
                }
                catch (Exception ex)
                {
                    t.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania kontrahentów: {ex} {Stoper.Stop()}");
                }
                L?.Info();
            }
            else if (idkontrahentDomyslny > 0)
            {
                L?.Info("Aktualizacja dokumentów sprzedaży detalicznej ...");
                Stoper.Start();
                using IDbTransaction t = DB.StartTransaction();
                try
                {
                    cnt = DB.ExecuteNonQuery(DB.AktualizujDetal, t, DB.P("IDKONTRAHENTA", idkontrahentDomyslny));
                    t.Commit();
                    L?.Info($"Przypisano kontrahenta dla {Odmien(cnt, "dokumentu", "dokumentów", "", true)} sprzedaży detalicznej {Stoper.Stop()}");
                }
                catch (Exception ex)
                {
                    t.Rollback();
                    L?.Error($"Wyjątek w czasie rozpoznawania sprzedaży detalicznej: {ex} {Stoper.Stop()}");
                }
                L?.Info();
            }
            // This progress update runs whatever the configuration, unlike the other steps, which
            // report progress only when enabled.
            UstawPostep(postep, null, false, false, true);
            return cnt;
        }

        /// <summary>
        /// Aktualizowanie rodzaju waluty
        /// </summary>
        /// <returns></returns>
        private async Task<int> AktualizujWaluty(int postep)
        {
            int cnt = 0;
            // Runs on every execution and has no enabling parameter.
            L?.Info("Aktualizacja walut ...");
            Stoper.Start();
            using IDbTransaction t = DB.StartTransaction();
            try
            {
                // The return value is the affected-row count of the update statement, which feeds
                // the event flag in OnExecuteAsync.
                cnt = DB.ExecuteNonQuery(DB.AktualizujIdWaluty, t);
                L?.Info($"Zaaktualizowano walutę dla {Odmien(cnt, "dokumentu", "dokumentów", "", true)} {Stoper.Stop()}");
                // The query returns a single string naming the currencies still unrecognized.
                // Empty means nothing is left, and no warning is written.
                string x = DB.GetScalar<string>(DB.NierozpoznaneWaluty, t, string.Empty);
                if (!x.IsEmpty())
                {
                    L?.Warning($"Nierozpoznane waluty: {x}");
                }
                // Commit comes after the unrecognized-currency query, so both statements run
                // inside one transaction.
                t.Commit();
            }
            catch (Exception ex)
            {
                t.Rollback();
                L?.Error($"Wyjątek w czasie aktualizacji walut: {ex} {Stoper.Stop()}");
            }
            L?.Info();
            UstawPostep(postep, null, false, false, true);
            return cnt; 
        }

        /// <summary>
        /// This method is called after main program execution
        /// </summary>
        public override void OnStop()
        {
            // Releases the client built in OnStart before the base shutdown runs.
            KSeF.Dispose();
            KSeF = null;
            base.OnStop();
        }

        /// <summary>
        /// Pobranie konfiguracji KSeF z bazy i sprawdzenie poprawności
        /// </summary>
        private bool GetKonf()
        {
            // Checks run in order and stop at the first failure, each logging its own error. The
            // configuration is loaded here, before the deletion flag and field checks.
            Ksefkonf = DB.GetDbEntity<Ksefkonf>(IdKsefkonf);
            if (Ksefkonf == null)
            {
                L.Error($"Nie udało się pobrać konfiguracji KSeF o ID = {IdKsefkonf}!");
                return false;
            }
            L.Info($"Pobrano konfigurację KSeF \"{Ksefkonf.Nazwa}\" (ksefkonf.id={IdKsefkonf})");
            // Any non-zero Usuniety marks the configuration as inactive.
            if (Ksefkonf.Usuniety != 0)
            {
                L.Error($"Konfiguracja KSeF nie jest aktywna!");
                return false;
            }
            if (string.IsNullOrEmpty(Ksefkonf.Url))
            {
                L.Error($"Nie określono bazowego adresu URL dla KSeF API!");
                return false;
            }
            if (string.IsNullOrEmpty(Ksefkonf.Identtype) || string.IsNullOrEmpty(Ksefkonf.Identvalue))
            {
                L.Error($"Nie określono typu lub wartości identyfikatora podmiotu!");
                return false;
            }
            switch (Ksefkonf.Authtype)
            {
                // Token authorization needs both the token and its certificate.
                case (int)KSEFKONF.AUTHTYPE.TOKEN: // token z certyfikatem
                    if (Ksefkonf.Token.IsEmpty() || Ksefkonf.Tokencert.IsEmpty())
                    {
                        L.Error("Nieprawidłowy token KSeF lub brak certyfikatu!");
                        return false;
                    }
                    break;
                // Certificate authorization needs the certificate, its private key and the
                // password.
                case (int)KSEFKONF.AUTHTYPE.CERYFIKAT:
                    if (Ksefkonf.Cert.IsEmpty() || Ksefkonf.Certkey.IsEmpty() || Ksefkonf.Certpass.IsEmpty())
                    {
                        L.Error("Nie określono certyfikatu KSeF, klucza prywatnego lub hasła!");
                        return false;
                    }
                    break;
                // Any other Authtype value is rejected, so LogKSeFKonf and the client only ever
                // see the two supported types.
                default:
                    L.Error($"Nieobsługiwany typ autoryzacji!");
                    return false;
            }
            return true;
        }
    }
}
