/*
 * Supplies SQL text as constant strings from properties and public fields; callers run them with
 * named parameters such as @IDKSEFKONF. The queries select KSEF rows that still need XML download,
 * PDF or HTML conversion, a currency id or a counterparty match. The matching lookups reuse the
 * newest earlier KSEF match or the FAKHEAD header for the same identifier or name.
 */
using MilaFenCommon;

namespace QuabeRa;

public class QuabeRaDb : MilaFenDb
{
    public string OstatniaDataZapisuIdtypu
    {
        get
        {
            // MAX yields NULL when no row matches both the type and the configuration.
            return "SELECT MAX(DATAZAPISU) FROM KSEF WHERE IDTYPU = @IDTYPU AND IDKSEFKONF = @IDKSEFKONF";
        }
    }
    public string NumeryKsefIdTypu
    {
        get
        {
            return "SELECT NUMERKSEF FROM KSEF WHERE IDTYPU = @IDTYPU AND IDKSEFKONF = @IDKSEFKONF";
        }
    }
    public string NumeryKsef
    {
        get
        {
            return "SELECT NUMERKSEF FROM KSEF WHERE IDKSEFKONF = @IDKSEFKONF";
        }
    }

    public string DoPobraniaXml
    {
        get
        {
            // XMLSIZE = 0 marks rows whose XML is not stored yet; the newest are returned first.
            return "SELECT ID, NUMERKSEF FROM KSEF WHERE IDKSEFKONF = @IDKSEFKONF AND XMLSIZE = 0 ORDER BY DATAZAPISU DESC";
        }
    }
    public string DoKonwersjiXml2Pdf
    {
        get
        {
            // A row qualifies only with stored XML and a PDFSIZE of zero, so it drops out once its
            // PDF size is set.
            return "SELECT ID, NUMERKSEF, XML FROM KSEF WHERE IDKSEFKONF = @IDKSEFKONF AND XMLSIZE > 0 AND PDFSIZE = 0 ORDER BY DATAZAPISU DESC";
        }
    }
    public string DoKonwersjiXml2Html
    {
        get
        {
            return "SELECT ID, NUMERKSEF, XML FROM KSEF WHERE IDKSEFKONF = @IDKSEFKONF AND XMLSIZE > 0 AND HTMLSIZE = 0 ORDER BY DATAZAPISU DESC";
        }
    }
    public string KontrahenciNip
    {
        get
        {
            // Only identifiers held by exactly one non-deleted counterparty are returned, so
            // MIN(ID) is that single row's ID; a NIP shared by two rows is left out. The > '' test
            // also excludes NULL and empty values.
            return "SELECT PROSTYNIP, MIN(ID) FROM KONTRAHENT WHERE USUNIETY = 0 AND PROSTYNIP > '' GROUP BY 1 HAVING COUNT(*) = 1";
        }
    }
    public string KontrahentWgSkrotu
    {
        get
        {
            return "SELECT ID FROM KONTRAHENT WHERE SKROTNAZWY = @SKROTNAZWY AND USUNIETY = 0";
        }
    }
    public string KontrahentWgNazwy
    {
        get
        {
            return "SELECT ID FROM KONTRAHENT WHERE PELNANAZWA = @PELNANAZWA AND USUNIETY = 0";
        }
    }

    public string AktualizujDetal
    {
        get
        {
            // Every unmatched type-2 row with an empty buyer identifier gets the same
            // @IDKONTRAHENTA.
            return "UPDATE KSEF SET IDKONTRAHENTA = @IDKONTRAHENTA WHERE IDKONTRAHENTA <= 0 AND IDTYPU = 2 AND KUPUJACYIDENTVALUE = ''";
        }
    }
    public string AktualizujIdWaluty
    {
        get
        {
            // PLN maps to 1 and EUR to 2; any other code takes the first WALUTY row with that KOD,
            // ordered by ARC, or -1 if none. The WHERE repeats the expression so only rows whose
            // id would change are written.
            return @"
UPDATE KSEF KS SET
  KS.IDWALUTY = CASE WHEN KS.WALUTA = 'PLN' THEN 1 ELSE CASE WHEN KS.WALUTA = 'EUR' THEN 2 ELSE COALESCE((SELECT FIRST 1 W.ID FROM WALUTY W WHERE W.KOD = KS.WALUTA ORDER BY W.ARC), -1) END END
WHERE 
  KS.IDWALUTY <> CASE WHEN KS.WALUTA = 'PLN' THEN 1 ELSE CASE WHEN KS.WALUTA = 'EUR' THEN 2 ELSE COALESCE((SELECT FIRST 1 W.ID FROM WALUTY W WHERE W.KOD = KS.WALUTA ORDER BY W.ARC), -1) END END
";
        }
    }
    public string NierozpoznaneWaluty
    {
        get
        {
            // Folds the distinct unmapped currency codes into one string.
            return "SELECT CAST(LIST(DISTINCT WALUTA) AS VARCHAR(250)) FROM KSEF WHERE IDWALUTY <= 0";
        }
    }

    public string DoRozpoznaniaKontrahenci
    {
        get
        {
            // Each CASE picks the party by IDTYPU (0 other, 1 seller, 2 buyer), and the WHERE
            // requires that party's identifier to be non-empty; hidden and rejected rows are
            // skipped.
            return @"
SELECT 
ID, 
NUMERKSEF,
CASE IDTYPU 
  WHEN 0 THEN INNYIDENTVALUE
  WHEN 1 THEN SPRZEDAWCANIP
  WHEN 2 THEN KUPUJACYIDENTVALUE
END NIP, 
CASE IDTYPU 
  WHEN 0 THEN INNYNAZWA
  WHEN 1 THEN SPRZEDAWCANAZWA
  WHEN 2 THEN KUPUJACYNAZWA
END NAZWA
FROM KSEF
WHERE IDKONTRAHENTA <= 0
AND ((IDTYPU = 1 AND SPRZEDAWCANIP > '') OR
     (IDTYPU = 2 AND KUPUJACYIDENTVALUE > '') OR
     (IDTYPU = 0 AND INNYIDENTVALUE > ''))
AND UKRYTY = 0
AND ODRZUCONY = 0
ORDER BY ID";
        }
    }

    public string DoRozpoznaniaOdbiorcy
    {
        get
        {
            // Type-2 rows whose other party has role 2 and no recipient assigned yet.
            return @"
SELECT 
ID, 
NUMERKSEF,
INNYIDENTVALUE NIP,
INNYNAZWA NAZWA
FROM KSEF
WHERE IDODBIORCY  <= 0
AND IDTYPU = 2 
AND INNYROLA = 2
AND INNYIDENTVALUE > ''
AND UKRYTY = 0
AND ODRZUCONY = 0
ORDER BY ID";
        }
    }

    public string DoRozpoznaniaParagony
    {
        get
        {
            // Type-2 rows with an empty buyer identifier can only be matched by name.
            return @"
SELECT 
ID, 
NUMERKSEF,
KUPUJACYNAZWA NAZWA
FROM KSEF
WHERE IDKONTRAHENTA <= 0
AND IDTYPU = 2 
AND KUPUJACYIDENTVALUE = ''
AND UKRYTY = 0
AND ODRZUCONY = 0
ORDER BY ID";
        }
    }

    /// <summary>
    /// Skips deleted and cancelled headers.
    /// </summary>
    public string FakheadIdkontrahentaWgNumerKSeF = @"
SELECT FIRST 1
IDKONTRAHENTA
FROM FAKHEAD 
WHERE NUMERKSEF = @NUMERKSEF
AND USUNIETY = 0
AND ANULOWANY = 0";
    /// <summary>
    /// FIRST 1 with ORDER BY ID DESC returns the most recent earlier match for this identifier,
    /// whatever its type.
    /// </summary>
    public string OstatnieRozpoznanieKontrahentaWgNip = @"
SELECT FIRST 1 
IDKONTRAHENTA
FROM KSEF 
WHERE IDKONTRAHENTA > 0
AND ((IDTYPU = 1 AND SPRZEDAWCANIP = @NIP) OR
     (IDTYPU = 2 AND KUPUJACYIDENTVALUE = @NIP) OR
     (IDTYPU = 0 AND INNYIDENTVALUE = @NIP))
ORDER BY ID DESC";
    public string OstatnieRozpoznanieKontrahentaWgNazwy = @"
SELECT FIRST 1 
IDKONTRAHENTA
FROM KSEF 
WHERE IDKONTRAHENTA > 0
AND ((IDTYPU = 1 AND SPRZEDAWCANAZWA = @NAZWA) OR
     (IDTYPU = 2 AND KUPUJACYNAZWA = @NAZWA) OR
     (IDTYPU = 0 AND INNYNAZWA = @NAZWA))
ORDER BY ID DESC";

    public string FakheadIdodbiorcyWgNumerKSeF = @"
SELECT FIRST 1
IDODBIORCY
FROM FAKHEAD 
WHERE NUMERKSEF = @NUMERKSEF
AND USUNIETY = 0
AND ANULOWANY = 0";
    public string OstatnieRozpoznanieOdbiorcyWgNip = @"
SELECT FIRST 1 
IDODBIORCY
FROM KSEF 
WHERE IDODBIORCY > 0
AND INNYIDENTVALUE = @NIP
AND IDTYPU = 2
AND INNYROLA = 2
ORDER BY ID DESC";
    public string OstatnieRozpoznanieOdbiorcyWgNazwy = @"
SELECT FIRST 1 
IDODBIORCY
FROM KSEF 
WHERE IDODBIORCY > 0
AND INNYNAZWA = @NAZWA
AND IDTYPU = 2
AND INNYROLA = 2
ORDER BY ID DESC";

    /// <summary>
    /// Restricted to the same empty-identifier type-2 rows that DoRozpoznaniaParagony selects.
    /// </summary>
    public string OstatnieRozpoznanieParagonuWgNazwy = @"
SELECT FIRST 1 
IDKONTRAHENTA
FROM KSEF 
WHERE IDKONTRAHENTA > 0
AND KUPUJACYNAZWA = @NAZWA
AND KUPUJACYIDENTVALUE = ''
AND IDTYPU = 2
ORDER BY ID DESC";
}
