/*
 * Runs the GLS and DPD invoice converters against the shared test database and checks the customer
 * CSVs, PDFs, margin workbook, invoice-control files and database rows they produce. Each test
 * seeds price years, zones and customer-number mappings through DatabaseService, writes input CSVs
 * into fresh temp folders and calls Convert. It then inspects the output folder and the CSVFile
 * status flags. Some tests rename a table to force a database error and restore it in a finally
 * block; the Datenbank collection keeps xUnit from running them in parallel with other tests in
 * that collection. The last two tests cover ZIP unpacking with PDF creation for control files, and
 * the Renvetra customer matcher.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text;
using OfficeOpenXml;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

// "Rechnungen konvertieren": die Converter so, wie ConvertRechnungen sie anlegt (ohne Live-Editor).
[Collection("Datenbank")]
public class KonvertierungTests
{
    private static DatabaseService Db => DatabaseService.Instance;

    private const string GlsKopf = "Kontakt-ID;Gepard Kundennr.;Beleg-Nr.;Beleg-Datum;Paketnummer;Datum;Abr.- Gewicht kg;Nettobetrag;Steuer;Artikel-Nr.;Bezeichnung;Referenz (en) pro Paket;Frankatur;Empfänger Land;Empfänger PLZ;Empfänger Ort;Empfänger Straße 1;Empfänger Hausnummer 1;Empfängername";
    private const string DpdKopf = "CONTRACT;INVOICENO;INVOICEDATE;CONTRACT_ACCOUNT;PARCELNO;PRODUCTNO;AMOUNT;ISCANDATE;WEIGHT;PRODUCTTEXT;RCOUNTRY;SCOUNTRY;RPOSTCODE;RCITY;RSTREETHOUSENO;RNAME1;SNAME1;SSTREETHOUSNO;SPOSTCODE;SCITY;CUSTREF1;CUSTREF2";

    private static string Gls(string paket, string betrag, string artikel, string text, string land, string plz, string ort, string name)
        => $"K1;900018123;81081001;15.03.2081;{paket};02.03.2081;2,5;{betrag};J;{artikel};{text};Ref;frei;{land};{plz};{ort};Hauptstraße;1;{name}";

    /// <summary>
    /// The CONTRACT 8208201 and invoice date 10.03.2082 are fixed. custRef2 fills the last column,
    /// which the expected output shows being used to route parcels to customers.
    /// </summary>
    private static string Dpd(string paket, string artikel, string betrag, string text, string name, string custRef2 = "")
        => $"8208201;82082001;10.03.2082;VK8208;{paket};{artikel};{betrag};01.03.2082;2,5;{text};DE;DE;10115;Berlin;Hauptstr. 1;{name};Versand GmbH;Lagerweg 2;20095;Hamburg;;{custRef2}";

    private static string NeuerOrdner()
    {
        // The N format gives a GUID without hyphens, so each call gets its own empty folder.
        string ordner = Path.Combine(Path.GetTempPath(), "konvertierung_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    /// <summary>
    /// Writes the lines in Latin-1 as original.csv and wraps that file in a single CSVFile with its
    /// name, path and size, the form the converters take.
    /// </summary>
    private static ObservableCollection<CSVFile> Datei(string ordner, params string[] zeilen)
    {
        string pfad = Path.Combine(ordner, "original.csv");
        File.WriteAllLines(pfad, zeilen, Encoding.Latin1);
        return [new CSVFile("original.csv", pfad, new FileInfo(pfad).Length)];
    }

    [Fact]
    public void Gls_Konvertieren_Zonenpreise_Dieselfloater_Kundennummer_Pdf_Rohertrag_Originale()
    {
        Db.AddYear("2081", 0);                       // DE in Zone 1
        Db.AddLandToZone("2081", 2, "AT", 0);
        // Zone 1 turns an original 5,00 into 6,50 and zone 2 turns 4,00 into 5,25, as the expected
        // output shows.
        Db.AddPriceToZone("2081", 1, 0, 5.0, 6.5, 0);
        Db.AddPriceToZone("2081", 2, 0, 4.0, 5.25, 0);
        Db.AddKundennummer(18123, 8123, "GLS Konvertierung", 0); // 900018123 wird zu 18123
        string ein = NeuerOrdner(), aus = NeuerOrdner();
        var files = Datei(ein, GlsKopf,
            Gls("81000000001", "5,00", "10001", "Paket", "DE", "10115", "Berlin", "Jörg Müller"),
            Gls("81000000001", "1,00", "31200", "Maut", "DE", "10115", "Berlin", "Jörg Müller"),
            Gls("81000000001", "2,00", "50000", "Inselzuschlag", "DE", "10115", "Berlin", "Jörg Müller"),
            Gls("81000000002", "4,00", "10001", "Paket", "AT", "1010", "Wien", "Anna"),
            Gls("81000000003", "3,00", "10001", "Paket", "CH", "8000", "Zürich", "Heidi"));

        // With a diesel floater of 0.25 the surcharge is 25 % of the position sum: 6,50 + 2,00 +
        // 5,25 + 3,00 = 16,75, times 0.25 = 4,1875, shown as 4,19. That gives a total of 20,9375,
        // shown as 20,94.
        new GlsCsvConverter("2081", files, aus, insertDatabase: true, editPriceManually: false, null, editData: true, dieselFloater: 0.25).Convert();

        // Zonenpreis statt Originalbetrag; die Maut (31200) steht nicht auf der Kundenrechnung; CH ohne Zone bleibt.
        Assert.Equal(new[]
        {
            "Gepard Kundennr.;Beleg-Datum;Paketnummer;Datum;Gewicht;Nettobetrag;Steuer;Bezeichnung;Land;PLZ;Ort;Strasse;Empfängername",
            "8123;15.03.2081;81000000001;02.03.2081;2,5;6,50;J;Paket;DE;10115;Berlin;Hauptstraße;Jörg Müller",
            "8123;15.03.2081;81000000001;02.03.2081;2,5;2,00;J;Inselzuschlag;DE;10115;Berlin;Hauptstraße;Jörg Müller",
            "8123;15.03.2081;81000000002;02.03.2081;2,5;5,25;J;Paket;AT;1010;Wien;Hauptstraße;Anna",
            "8123;15.03.2081;81000000003;02.03.2081;2,5;3,00;J;Paket;CH;8000;Zürich;Hauptstraße;Heidi",
            ";;;;Dieselfloater 25,00%;4,19",
            "",
            ";;;;;20,94"
        }, File.ReadAllLines(Path.Combine(aus, "1_03_8123.csv")));
        // Output names end in the mapped customer number 8123, and the month part 03 matches the
        // document date.
        Assert.True(new FileInfo(Path.Combine(aus, "1_03_8123.pdf")).Length > 0);

        using (var xlsx = new ExcelPackage(new FileInfo(Path.Combine(aus, "RohertragsKontrolle.xlsx"))))
        {
            var blatt = xlsx.Workbook.Worksheets.First();
            // Row 2 holds the document number, the original total 5 + 1 + 2 + 4 + 3 = 15 including
            // the toll line, and the unrounded customer total 20,9375.
            Assert.Equal(81081001L, Convert.ToInt64(blatt.Cells[2, 1].Value));
            Assert.Equal(15.0, Convert.ToDouble(blatt.Cells[2, 2].Value), 6);
            Assert.Equal(20.9375, Convert.ToDouble(blatt.Cells[2, 3].Value), 6);
        }

        // All five input rows are stored under service 0, the toll line included, since
        // insertDatabase is true.
        Assert.Equal(5L, Convert.ToInt64(TestDatabase.Scalar(
            "SELECT COUNT(*) FROM rechnungen WHERE paketnummer LIKE '8100000000%' AND paketServiceID = 0")));
        Assert.True(files[0].Status);
        Assert.False(files[0].HasError);

        // Ist die CSV gesperrt (in einem anderen Programm offen), entsteht kein leeres PDF.
        string csv = Path.Combine(aus, "1_03_8123.csv"), pdf = Path.Combine(aus, "1_03_8123.pdf");
        File.Delete(pdf);
        // FileShare.None keeps the CSV locked for the using block, so the PDF step cannot read it.
        using (File.Open(csv, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => new PdfConverter(csv, aus).ProcessAllPdf());
        Assert.False(File.Exists(pdf));

        // Laesst sich das PDF der Kundenrechnung nicht schreiben, ist die Datei fehlerhaft statt erledigt.
        string aus2 = NeuerOrdner();
        // Reuses the original input with insertDatabase false, so the rerun adds no database rows.
        ObservableCollection<CSVFile> nochmal = [new CSVFile("original.csv", files[0].Path, 0)];
        // Holding the target PDF open without sharing makes writing it fail during Convert.
        using (File.Open(Path.Combine(aus2, "1_03_8123.pdf"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            new GlsCsvConverter("2081", nochmal, aus2, insertDatabase: false, editPriceManually: false, null, editData: true).Convert();
        Assert.False(nochmal[0].Status);
        Assert.True(nochmal[0].HasError);

        // Ein Datenbankfehler beim Zonenpreis macht die Datei fehlerhaft, statt zum Originalpreis abzurechnen.
        ObservableCollection<CSVFile> ohnePreise = [new CSVFile("original.csv", files[0].Path, 0)];
        // Renaming the price table makes the zone price lookup fail. The finally block restores
        // the table even if Convert throws, so later tests still see it.
        TestDatabase.Scalar("RENAME TABLE zoneprice TO zoneprice_weg");
        try { new GlsCsvConverter("2081", ohnePreise, NeuerOrdner(), insertDatabase: false, editPriceManually: false, null, editData: true).Convert(); }
        finally { TestDatabase.Scalar("RENAME TABLE zoneprice_weg TO zoneprice"); }
        Assert.True(ohnePreise[0].HasError);
    }

    [Fact]
    public void Dpd_Konvertieren_KundenAusRenvetra_Rechnungskontrolle_Belegdatum_Zuschlaege()
    {
        // Service 1 gets a zone 1 price turning 5,00 into 8,00. Contract 8208201 maps to customer
        // number 8282, the fallback customer below.
        Db.AddYear("2082", 1);
        Db.AddPriceToZone("2082", 1, 0, 5.0, 8.0, 1);
        Db.AddKundennummer(8208201, 8282, "DPD Konvertierung", 1);
        // Two Renvetra accounts exist, and one shipping row links parcel 82000000000001 to account
        // 820001. The other parcels must be resolved through CUSTREF2 or fall back.
        TestDatabase.Scalar("INSERT INTO accounts (account_id, renvetraID, name) VALUES ('kt-820001', '820001', 'Erster Kunde'), ('kt-820002', '820002', 'Zweiter Kunde')", TestDatabase.RenvetraName);
        TestDatabase.Scalar("INSERT INTO shipping (account_id, packageNumber) VALUES ('kt-820001', '82000000000001')", TestDatabase.RenvetraName);
        string ein = NeuerOrdner(), aus = NeuerOrdner();
        var files = Datei(ein, DpdKopf,
            Dpd("82000000000001", "2100000010", "5,00", "DPD Classic", "Anna A"),
            Dpd("82000000000001", "2100000846", "1,50", "Emergency Fuel Surcharge", "Anna A"),
            Dpd("82000000000001", "2100000500", "2,50", "Inselzuschlag", "Anna A"),
            Dpd("82000000000002", "2100000010", "5,00", "DPD Classic", "Bert B", "#privat"),
            Dpd("82000000000003", "2100000010", "7,00", "DPD Classic", "Carl C", "820002"),
            Dpd("82000000000003", "2100000379", "2,00", "Energiezuschlag", "Carl C", "820002"));

        // The two rates are the 20 % energy share and the 4 % emergency fuel share checked below.
        // insertDatabase is false, so no database rows are written.
        new DpdCsvConverter("2082", files, aus, 0.2, 0.04, insertDatabase: false, editPriceManually: false, null, editData: true).Convert();

        // Paket 1 ueber shipping, Paket 3 ueber CUSTREF2 = renvetraID, Paket 2 ('#') zum Standardkunden
        // (Kundennummer-Merk des Vertrags). Belegdatum: letzter Tag des Vormonats.
        // Emergency Fuel = (8,00 + 2,50) * 4 % statt des Originals.
        string Zeile(long kunde, string paket, string betrag, string text, string name)
            => $"{kunde};28.02.2082;{paket};01.03.2082;2,5;{betrag};{text};DE;10115;Berlin;Hauptstr. 1;{name}";
        // Customer 820001 totals 8,00 + 0,42 + 2,50 = 10,92. The header line is skipped before
        // comparing.
        Assert.Equal(new[]
        {
            Zeile(820001, "82000000000001", "8,00", "DPD Classic", "Anna A"),
            Zeile(820001, "82000000000001", "0,42", "Emergency Fuel Surcharge", "Anna A"),
            Zeile(820001, "82000000000001", "2,50", "Inselzuschlag", "Anna A"),
            "", ";;;;;10,92"
        }, File.ReadAllLines(Path.Combine(aus, "1_02_820001.csv")).Skip(1));
        Assert.Equal(Zeile(8282, "82000000000002", "8,00", "DPD Classic", "Bert B"), File.ReadAllLines(Path.Combine(aus, "1_02_8282.csv"))[1]);
        Assert.Equal(Zeile(820002, "82000000000003", "7,00", "DPD Classic", "Carl C"), File.ReadAllLines(Path.Combine(aus, "1_02_820002.csv"))[1]);
        // One file per resolved customer: 820001, 820002 and the fallback 8282. The control file
        // sits in a subfolder, and GetFiles only counts the top folder.
        Assert.Equal(3, Directory.GetFiles(aus, "*.csv").Length);

        // Rechnungskontrolle: Endbetrag aller Zeilen, Korrektur der Emergency-Fuel-Position um 1,08 + 19 %
        // und des Energiezuschlags (2,00 statt 7,00 * 20 %) um 0,60 + 19 %.
        string[] kontrolle = File.ReadAllLines(Path.Combine(aus, "Rechnungskontrolle", "Rechnungskontrolle_1_02_8282.csv"));
        Assert.Contains(";;;;;;Belegdatum;28.02.2082", kontrolle);
        // Endbetrag is the sum of all original amounts, 5 + 1,5 + 2,5 + 5 + 7 + 2 = 23. Adding 19
        // % (4,37) gives 27,37.
        Assert.Contains("Endbetrag;;;;23;19%;4,37;27,37", kontrolle);
        // The emergency fuel correction is 1,50 − 0,42 = 1,08. Its tax of 0,2052 rounds to 0,21,
        // and the total 1,29 is deducted.
        Assert.Contains("Emergency Fuel Surcharge;82000000000001;2100000846;;1,08;19%;0,21;-1,29", kontrolle);
        // The energy correction is 2,00 − 7,00 × 20 % = 0,60. Its tax of 0,114 rounds to 0,11.
        Assert.Contains("Energiezuschlag;;2100000379;;0,6;19%;0,11;-0,71", kontrolle);
        // 27,37 − 1,29 − 0,71 = 25,37.
        Assert.Contains("Zahlbetrag;;;;;;;25,37", kontrolle);
        Assert.True(files[0].Status);

        // Sind die Pickup-Adressen nicht lesbar, wird nicht mit unvollstaendigen Konten zugeordnet: Standardkunde.
        string aus2 = NeuerOrdner();
        // Without a readable pickup address table, the CUSTREF2 account 820002 is not used and the
        // parcel goes to 8282. The finally block restores the table.
        TestDatabase.Scalar("RENAME TABLE pickupAddress TO pickupAddress_weg", TestDatabase.RenvetraName);
        try { new DpdCsvConverter("2082", Datei(NeuerOrdner(), DpdKopf, Dpd("82000000000003", "2100000010", "7,00", "DPD Classic", "Carl C", "820002")), aus2, 0.2, 0.04, insertDatabase: false, editPriceManually: false, null, editData: true).Convert(); }
        finally { TestDatabase.Scalar("RENAME TABLE pickupAddress_weg TO pickupAddress", TestDatabase.RenvetraName); }
        Assert.Equal(Zeile(8282, "82000000000003", "7,00", "DPD Classic", "Carl C"), File.ReadAllLines(Path.Combine(aus2, "1_02_8282.csv"))[1]);
    }

    [Fact]
    public void OriginaldatenImportieren_ZeilenInDatenbank_OhneKundenCsv()
    {
        string ordner = NeuerOrdner();
        // The first parcel number is in Excel exponent notation and must be stored as
        // 82100000000001. The second row ends after the city column.
        var files = Datei(ordner, DpdKopf,
            Dpd("8,2100000000001E+13", "2100000010", "5,00", "DPD Classic", "Anna A"),   // Excel-Exponentialschreibweise
            "8208201;82082001;10.03.2082;VK8208;82100000000002;2100000010;6,00;01.03.2082;2,5;DPD Classic;DE;DE;50667;Köln"); // weniger Spalten

        // This file does not exist on disk. It must be flagged with an error while the first file
        // still completes.
        files.Add(new CSVFile("fehlt.csv", Path.Combine(ordner, "fehlt.csv"), 0));

        // Input and output folder are the same. With editData false only database rows are
        // written, so no customer CSV or control folder appears.
        new DpdCsvConverter("2082", files, ordner, 0.2, 0.04, insertDatabase: true, editPriceManually: false, null, editData: false).Convert();

        Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar("SELECT COUNT(*) FROM rechnungen WHERE paketnummer = '82100000000001' AND paketServiceID = 1")));
        Assert.Equal("Köln", TestDatabase.Scalar("SELECT ort FROM rechnungen WHERE paketnummer = '82100000000002' AND paketServiceID = 1"));
        Assert.Equal(new[] { files[0].Path }, Directory.GetFiles(ordner, "*.csv"));
        Assert.False(Directory.Exists(Path.Combine(ordner, "Rechnungskontrolle")));
        Assert.True(files[0].Status);
        // Die fehlende Datei wird nicht als verarbeitet markiert.
        Assert.False(files[1].Status);
        Assert.True(files[1].HasError);
    }

    [Fact]
    public void Entpacken_und_RechnungskontrolleZuPdf()
    {
        string ordner = NeuerOrdner(), aus = NeuerOrdner();
        string zip = Path.Combine(ordner, "rechnung.zip");
        // Creates an archive holding one Latin-1 control CSV inside a DPD subfolder.
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archiv.CreateEntry("DPD/Rechnungskontrolle_1_02_8282.csv").Open(), Encoding.Latin1))
            writer.Write(";;;;;;Kd.-Nr.;8282\r\nBelastungsanzeige;;\r\nBegründung;Korrektur\r\nZahlbetrag;;;;;;;23,7\r\n");

        // Unpacking keeps the entry's subfolder, so the CSV lands under aus/DPD.
        new ZipUnpackService().UnpackZipFile(zip, aus);
        string csv = Path.Combine(aus, "DPD", "Rechnungskontrolle_1_02_8282.csv");
        Assert.Contains("Zahlbetrag;;;;;;;23,7", File.ReadAllLines(csv, Encoding.Latin1));

        // Turns each control CSV in the DPD folder into a PDF in aus. The first four characters,
        // %PDF, are the PDF file header.
        new PdfRechnungskontrolleService().ProcessAllPdf(Path.Combine(aus, "DPD"), aus);
        Assert.Equal("%PDF", File.ReadAllText(Path.Combine(aus, "Rechnungskontrolle_1_02_8282.pdf"))[..4]);

        // Eine gesperrte CSV wird gemeldet statt als leeres PDF ausgegeben.
        File.Delete(Path.Combine(aus, "Rechnungskontrolle_1_02_8282.pdf"));
        // Passes the locked file itself instead of the folder. The call must throw and leave no
        // PDF behind.
        using (File.Open(csv, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => new PdfRechnungskontrolleService().ProcessAllPdf(csv, aus));
        Assert.False(File.Exists(Path.Combine(aus, "Rechnungskontrolle_1_02_8282.pdf")));
    }

    [Fact]
    public void RenvetraKundenMatcher_Eindeutig_Mehrdeutig_UnterMinScore()
    {
        // Berger matches every sender field, the neighbour shares the city, and the stranger
        // shares nothing.
        var rechnung = new Rechnung { SName = "Weingut Anton Berger", SStrasse = "Rebweg 5", SPlz = "67433", SOrt = "Neustadt" };
        var berger = new RenvetraAccount { RenvetraId = "1", Name = "Anton Berger", Address = "Rebweg", HouseNumber = "5", ZipCode = "67433", City = "Neustadt" };
        var nachbar = new RenvetraAccount { RenvetraId = "2", Name = "Otto Klein", Address = "Talstr.", HouseNumber = "9", ZipCode = "67434", City = "Neustadt" };
        var fremd = new RenvetraAccount { RenvetraId = "3", Name = "Zora Fremd", Address = "Ring", HouseNumber = "1", ZipCode = "10115", City = "Berlin" };

        // Berger comes back first although it was passed last, so candidates are not returned in
        // input order. Two candidates still count as unique here.
        var kandidaten = RenvetraKundenMatcher.FindeKandidaten(rechnung, [fremd, nachbar, berger]);
        Assert.Equal(new[] { "1", "2" }, kandidaten.Select(k => k.RenvetraId));   // "fremd" unter MinScore
        Assert.True(RenvetraKundenMatcher.IstEindeutig(kandidaten));

        var bergerZwei = new RenvetraAccount { RenvetraId = "4", Name = "Anton Berger", Address = "Rebweg", HouseNumber = "5", ZipCode = "67433", City = "Neustadt" };
        // Two accounts with identical data score the same, so the result is ambiguous.
        Assert.False(RenvetraKundenMatcher.IstEindeutig(RenvetraKundenMatcher.FindeKandidaten(rechnung, [berger, bergerZwei])));
        Assert.Empty(RenvetraKundenMatcher.FindeKandidaten(rechnung, [fremd]));
    }
}
