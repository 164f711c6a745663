/*
 * Exercises the customer and campaign operations of DatabaseService against the shared test
 * database, following the call sequences the marketing windows use. Customers are created with
 * InsertOrUpdateKunde and fetched back with FindKunde, and campaigns with InsertWerbeaktion and
 * GetWerbeaktionen. The tests then check search filters, saving with campaign changes, status
 * toggling, settings, CSV import, blacklist and customer-number matching, and address printing to
 * PDF. Names and emails carry an MktTest prefix, and the searches and Single calls rely on these
 * matching only the rows created here.
 */
using System.Text;
using PdfSharpCore.Pdf.IO;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

[Collection("Datenbank")]
public class MarketingTests
{
    private static DatabaseService Db => DatabaseService.Instance;

    // Wie KundenImportWindow: eintragen, dann ueber FindKunde wiederfinden.
    private static Kunde Anlegen(Kunde kunde)
    {
        // Single throws unless exactly one customer carries this company name, so each test uses a
        // distinct name.
        Db.InsertOrUpdateKunde(kunde);
        return Db.FindKunde(new Kunde { Firmenname = kunde.Firmenname }).Single();
    }

    private static int WerbeaktionAnlegen(string name)
    {
        Db.InsertWerbeaktion(new Werbeaktion { Name = name, Beschreibung = name + " Text", Visible = true });
        // Looks the new campaign up by its unique name to get its WerbeaktionId.
        return Db.GetWerbeaktionen().Single(w => w.Name == name).WerbeaktionId;
    }

    [Fact]
    public void SearchKunden_GrenztMitJedemFilterEin()
    {
        var a = Anlegen(new Kunde { Firmenname = "MktTestSuche Alpha", Typ = "MktTestTypA", Land = "DE", Email = "mkttest.suche.alpha@example.test" });
        var b = Anlegen(new Kunde { Firmenname = "MktTestSuche Beta", Kundennummer = 91001, Typ = "MktTestTypB", Land = "AT", Status = 0 });
        var aktion = WerbeaktionAnlegen("MktTestSuche Aktion");
        // Only Alpha gets a campaign, which separates the two customers by activity and campaign
        // status below.
        Db.InsertKundeWerbeaktion(a.Id, aktion, "2024-05-01");

        // Apart from the argument under test, the defaults exclude neither customer, as the first
        // assertion shows.
        string[] Suche(int kundenStatus = 3, int aktivitaet = 3, string typ = "Alle", string land = "", string datum = "", int email = -1, int aktionStatus = 0) =>
            Db.SearchKunden("MktTestSuche", kundenStatus, aktivitaet,
                    [new Werbeaktion { WerbeaktionId = aktion, Status = aktionStatus }], [typ], false, land, datum, email)
                .Select(k => k.Firmenname).Order().ToArray();

        // Today's date matches both new customers and yesterday's matches neither.
        Assert.Equal(["MktTestSuche Alpha", "MktTestSuche Beta"], Suche(datum: DateTime.Today.ToString("yyyy-MM-dd")));
        Assert.Empty(Suche(datum: DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
        Assert.Equal(["MktTestSuche Alpha"], Suche(kundenStatus: 0));
        Assert.Equal(["MktTestSuche Beta"], Suche(kundenStatus: 1));
        // Activity 1 keeps the customer with a campaign entry, and 0 keeps the one without.
        Assert.Equal(["MktTestSuche Alpha"], Suche(aktivitaet: 1));
        Assert.Equal(["MktTestSuche Beta"], Suche(aktivitaet: 0));
        Assert.Equal(["MktTestSuche Beta"], Suche(typ: "MktTestTypB"));
        Assert.Equal(["MktTestSuche Beta"], Suche(land: "AT"));
        // Email 0 keeps the customer without an address, and 1 keeps the one with it.
        Assert.Equal(["MktTestSuche Beta"], Suche(email: 0));
        Assert.Equal(["MktTestSuche Alpha"], Suche(email: 1));
        // Campaign status 2 keeps customers linked to the given campaign, and 1 keeps those not
        // linked.
        Assert.Equal(["MktTestSuche Alpha"], Suche(aktionStatus: 2));
        Assert.Equal(["MktTestSuche Beta"], Suche(aktionStatus: 1));

        // Firmenname mit Bindestrich, gesucht mit Leerzeichen
        Anlegen(new Kunde { Firmenname = "Müller MktTestKfz-Teile GmbH" });
        // A space in the search text matches a hyphen in the stored name.
        Assert.Equal(["Müller MktTestKfz-Teile GmbH"], Db.SearchKunden("MktTestKfz Teile").Select(k => k.Firmenname));
    }

    [Fact]
    public void SaveKunden_SpeichertFelderUndWerbeaktionen_DeleteKundeLoescht()
    {
        var id = Anlegen(new Kunde { Firmenname = "MktTestBearbeiten GmbH", Anrede = "Herr", Nachname = "Alt" }).Id;
        var bleibt = WerbeaktionAnlegen("MktTestBearbeiten Bleibt");
        var weg = WerbeaktionAnlegen("MktTestBearbeiten Weg");
        var neu = WerbeaktionAnlegen("MktTestBearbeiten Neu");
        Db.InsertKundeWerbeaktion(id, bleibt, "2024-01-10");
        Db.InsertKundeWerbeaktion(id, weg, "2024-01-11");

        // Wie KundenBearbeitenWindow: laden, aendern, SaveKunden.
        var kunde = Db.GetKunde(id);
        kunde.Anrede = "Frau";
        kunde.Titel = "Dr.";
        kunde.Nachname = "Neu";
        var bearbeitet = kunde.Werbeaktionen.Single(w => w.WerbeaktionId == bleibt);
        bearbeitet.Datum = "2024-07-01";
        // Edit marks an entry for update, Deletet marks it for removal, and Id 0 marks a new link.
        // SaveKunden returns null on success.
        bearbeitet.Edit = true;
        kunde.Werbeaktionen.Single(w => w.WerbeaktionId == weg).Deletet = true;
        kunde.Werbeaktionen.Add(new Werbeaktion { Id = 0, WerbeaktionId = neu, Name = "MktTestBearbeiten Neu", Datum = "2024-06-01" });
        Assert.Null(Db.SaveKunden([kunde]));

        var gespeichert = Db.GetKunde(id);
        Assert.Equal(("Frau", "Dr.", "Neu"), (gespeichert.Anrede, gespeichert.Titel, gespeichert.Nachname));
        // Dates go in as yyyy-MM-dd and come back as dd.MM.yyyy. The removed campaign is gone.
        Assert.Equal(["MktTestBearbeiten Bleibt 01.07.2024", "MktTestBearbeiten Neu 01.06.2024"],
            gespeichert.Werbeaktionen.Select(w => $"{w.Name} {w.Datum}").Order());

        // Schlaegt das Speichern des Kunden fehl, werden keine Werbeaktionen geschrieben.
        gespeichert.Homepage = "https://www.example.test/" + new string('x', 240);
        gespeichert.Werbeaktionen.Add(new Werbeaktion { Id = 0, WerbeaktionId = weg, Name = "MktTestBearbeiten Weg", Datum = "2024-08-01" });
        Assert.Equal("Fehler beim Eintragen in die DB", Db.SaveKunden([gespeichert]));
        // The new campaign link was not written, so the count stays at the two from before.
        Assert.Equal(2, Db.GetKunde(id).Werbeaktionen.Count);

        // Ein neuer Kunde bekommt seine Werbeaktion unter der vergebenen ID.
        var neuerKunde = new Kunde { Firmenname = "MktTestBearbeiten Neukunde", Werbeaktionen = [new Werbeaktion { Id = 0, WerbeaktionId = neu, Name = "MktTestBearbeiten Neu", Datum = "2024-09-01" }] };
        // SaveKunden assigns the new customer's Id, which GetKunde uses next. The link must carry
        // that Id and not 0.
        Assert.Null(Db.SaveKunden([neuerKunde]));
        Assert.Equal("MktTestBearbeiten Neu 01.09.2024", Db.GetKunde(neuerKunde.Id).Werbeaktionen.Select(w => $"{w.Name} {w.Datum}").Single());
        Assert.Equal(0L, Convert.ToInt64(TestDatabase.Scalar("SELECT COUNT(*) FROM kunden_werbeaktionen WHERE kunden_ID = 0")));

        Db.DeleteKunde(id);
        // Nothing is left after deleting: the existence check fails and GetKunde returns null.
        Assert.False(Db.CheckKundeExisting(id));
        Assert.Null(Db.GetKunde(id));
    }

    [Fact]
    public void ActivateUndDeactivateKunden_SetzenDenStatus()
    {
        var id = Anlegen(new Kunde { Firmenname = "MktTestStatus KG" }).Id;

        // Deactivate sets Status 0, and Activate sets it back to 1.
        Db.DeactivateKunden([id]);
        Assert.Equal(0, Db.GetKunde(id).Status);
        Db.ActivateKunden([id]);
        Assert.Equal(1, Db.GetKunde(id).Status);
    }

    [Fact]
    public void Einstellungen_WerbeaktionenUndKundentypen()
    {
        var id = WerbeaktionAnlegen("MktTestEinstellung Aktion");
        Assert.True(Db.GetWerbeaktionen().Single(w => w.Id == id).Visible);
        // Hiding keeps the campaign in the list with Visible false. Only DeleteWerbeaktionen
        // removes it.
        Db.SetWerbeaktionenVisible([id], false);
        Assert.False(Db.GetWerbeaktionen().Single(w => w.Id == id).Visible);
        Db.DeleteWerbeaktionen([id]);
        Assert.DoesNotContain(Db.GetWerbeaktionen(), w => w.Id == id);

        Db.InsertKundenType("MktTestEinstellung Typ");
        Assert.Contains("MktTestEinstellung Typ", Db.GetKundenTypes());
        Db.DeleteKundenTypes(["MktTestEinstellung Typ"]);
        Assert.DoesNotContain("MktTestEinstellung Typ", Db.GetKundenTypes());
    }

    [Fact]
    public void Erfassen_FindKundeFindetVorhandenenKundenBeimTippen()
    {
        // InsertOrUpdateKunde reports its outcome as a message string.
        Assert.Equal("Kunde erfolgreich in DB eingetragen", Db.InsertOrUpdateKunde(new Kunde
        {
            Firmenname = "MktTestErfassen-Bau GmbH", Strasse = "Lindenweg", Hausnummer = "12", Plz = "91234", Ort = "Erfassstadt",
        }));

        // Teileingaben wie im Formular: Firmenname ohne Bindestrich, Strasse mit Hausnummer, PLZ
        Assert.Single(Db.FindKunde(new Kunde { Firmenname = "mkttesterfassen bau" }));
        // Street, house number and ZIP together find the customer. The name search above shows
        // matching ignores case and the hyphen.
        Assert.Single(Db.FindKunde(new Kunde { Strasse = "Lindenweg", Hausnummer = "12", Plz = "91234" }));
        // A matching name with a wrong ZIP finds nothing, so every given field must match.
        Assert.Empty(Db.FindKunde(new Kunde { Firmenname = "MktTestErfassen", Plz = "99999" }));
    }

    [Fact]
    public void KundenCsv_WirdGelesenUndNurNeueOhneTrefferEingetragen()
    {
        Anlegen(new Kunde { Firmenname = "MktTestCsv Vorhanden", Email = "mkttest.csv.vorhanden@example.test" });
        var dir = Directory.CreateTempSubdirectory("MktTestCsv").FullName;
        var file = Path.Combine(dir, "kunden.csv");
        // Latin-1 text with an extra Unbekannt column, one empty Kundennummer and trailing blank
        // lines.
        File.WriteAllText(file,
            "Firmenname;Anrede;Nachname;Strasse;Hausnummer;Plz;Ort;Land;Email;Kundennummer;Unbekannt\n" +
            "MktTestCsv Müller;Herr;Müller;Hauptstraße;5;80331;München;DE;mkttest.csv.mueller@example.test;4711;x\n" +
            "MktTestCsv Vorhanden;;;;;;;;mkttest.csv.vorhanden@example.test;;\n\n", Encoding.Latin1);

        var kunden = KundenCsvImportService.ReadKunden(file);

        // The unknown column is ignored and the blank line yields no customer.
        Assert.Equal(2, kunden.Count);
        var mueller = kunden[0];
        Assert.Equal(("MktTestCsv Müller", "Herr", "Müller", "Hauptstraße", "5", "80331", "München", "DE", 4711),
            (mueller.Firmenname, mueller.Anrede, mueller.Nachname, mueller.Strasse, mueller.Hausnummer, mueller.Plz, mueller.Ort, mueller.Land, mueller.Kundennummer));
        // An empty Kundennummer reads as 0.
        Assert.Equal(0, kunden[1].Kundennummer);

        // Wie CsvImportKundenWindow: Treffer gehen in den Abgleich, ohne Treffer wird eingetragen.
        Assert.Single(Db.FindKunde(kunden[1]));
        // kunden[1] is found by its existing name and email. Müller finds nothing until it is
        // inserted.
        Assert.Empty(Db.FindKunde(mueller));
        Db.InsertOrUpdateKunde(mueller);
        Assert.Single(Db.FindKunde(mueller));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RapidMailBlacklist_DeaktiviertPerEmailGefundeneKunden()
    {
        var gesperrt = Anlegen(new Kunde { Firmenname = "MktTestBlacklist Gesperrt", Email = "mkttest.blacklist.gesperrt@example.test" });
        var frei = Anlegen(new Kunde { Firmenname = "MktTestBlacklist Frei", Email = "mkttest.blacklist.frei@example.test" });

        // Wie AbgleichRapidMailBlacklistWindow.Import_Click
        var ids = Db.FindKunde(new Kunde { Email = "mkttest.blacklist.gesperrt@example.test" }).Select(k => k.Id).ToList();
        // Only the customer with the listed email was found, so only that one is deactivated.
        Db.DeactivateKunden(ids);

        Assert.Equal(0, Db.GetKunde(gesperrt.Id).Status);
        Assert.Equal(1, Db.GetKunde(frei.Id).Status);
    }

    [Fact]
    public void FakturierungsProgramm_SetztKundennummerPerEmail()
    {
        var kunde = Anlegen(new Kunde { Firmenname = "MktTestFaktura AG", Anrede = "Frau", Titel = "Prof.", Email = "mkttest.faktura@example.test" });

        // Wie AbgleichKundenFakturierungsProgrammWindow.Import_Click
        foreach (var res in Db.FindKunde(new Kunde { Email = "mkttest.faktura@example.test" }))
        {
            // Each found customer is saved back with the new number. Anrede and Titel, read by
            // FindKunde, must survive the update.
            res.Kundennummer = 91777;
            Db.InsertOrUpdateKunde(res);
        }

        var gespeichert = Db.GetKunde(kunde.Id);
        Assert.Equal((91777, "Frau", "Prof."), (gespeichert.Kundennummer, gespeichert.Anrede, gespeichert.Titel));
    }

    [Fact]
    public void AdressenDrucken_SchreibtEineSeiteProKunde()
    {
        // The service writes to this fixed path under the app folder. Deleting it first keeps an
        // older file from passing the page count.
        var file = Path.Combine(AppContext.BaseDirectory, "Daten", "Kundenliste.pdf");
        if (File.Exists(file))
            File.Delete(file);

        new AdressenDruckenService().DruckeAdressen([
            new Kunde { Firmenname = "MktTestDruck Eins", Anrede = "Herr", Vorname = "Max", Nachname = "Muster", Strasse = "Weg", Hausnummer = "1", Plz = "12345", Ort = "Ort", Land = "DE" },
            new Kunde { Firmenname = "MktTestDruck Zwei", Strasse = "Gasse", Hausnummer = "2", Plz = "1010", Ort = "Wien", Land = "AT" },
        ]);

        using var pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        // One page per customer passed in.
        Assert.Equal(2, pdf.PageCount);
    }
}
