/*
 * Runs against the shared database fixture. One test drops a column and runs StartMariaDb again to
 * show the migrations restore it without resetting the Belastungsanzeige counter. One checks how
 * SearchRechnungen narrows results by field, parcel service id and date range. One checks that
 * user settings overwrite earlier values and can be read back by category.
 */
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

[Collection("Datenbank")]
public class StartTests
{
    [Fact]
    public void StartMariaDb_FuehrtDieMigrationenAus()
    {
        // Der Fixture-Start auf der frischen Datenbank hat den Nummernkreis angelegt.
        Assert.Equal(2000, DatabaseService.Instance.GetNumberBelastungsanzeige());

        // Removing the column imitates an older schema that the next StartMariaDb call has to
        // bring up to date.
        TestDatabase.Scalar("ALTER TABLE zoneprice DROP COLUMN sCountry;");
        DatabaseService.Instance.StartMariaDb();

        // Exactly one sCountry column must exist again in the current database.
        Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar(
            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'zoneprice' AND COLUMN_NAME = 'sCountry';")));
        // Running the migrations again must leave the existing number range untouched.
        Assert.Equal(2000, DatabaseService.Instance.GetNumberBelastungsanzeige());
    }

    [Fact]
    public void SearchRechnungen_GrenztNachFeldPaketServiceUndDatumEin()
    {
        // All rows share customer number 7770001 and BelegNr 90551, and they differ only in parcel
        // number, date and amount.
        OriginalRechnung Zeile(string paketnummer, string belegDatum, double betrag) => new()
        {
            ContactId = "7001", GepardKundennummer = "7770001", BelegNr = 90551, BelegDatum = belegDatum,
            Paketnummer = paketnummer, Datum = belegDatum, Gewicht = 2.5, Nettobetrag = betrag, Steuer = "J",
            ArtikelNr = "31100", Bezeichnung = "Paket", Land = "DE", Plz = "55501", Ort = "Mainz",
            Strasse = "Hauptstr.", Hausnummer = "1", Empfaengername = "Start Test",
        };
        DatabaseService.Instance.ImportOriginalRechnung(
            [Zeile("555000111", "03.02.2055", 4.1), Zeile("555000222", "03.03.2055", 5.2)], 0);
        // The third row is imported under parcel service id 1, so searches for id 0 must not
        // return it.
        DatabaseService.Instance.ImportOriginalRechnung([Zeile("555000333", "03.02.2055", 6.3)], 1);

        // "5550" is a fragment shared by all three parcel numbers, so only the parcel service id
        // separates the results.
        var allGls = DatabaseService.Instance.SearchRechnungen("5550", 0);
        Assert.Equal(["555000111", "555000222"], allGls.Select(r => r.Paketnummer).Order());
        Assert.Equal(4.1, allGls.Single(r => r.Paketnummer == "555000111").Nettobetrag);

        // Nur das Feld Paketnummer: die Kundennummer 7770001 zaehlt dann nicht mehr.
        Assert.Single(DatabaseService.Instance.SearchRechnungen("555000222", 0, paketnummerBox: true));
        // Without paketnummerBox the customer number is searched as well, and it matches both
        // service-0 rows.
        Assert.Equal(2, DatabaseService.Instance.SearchRechnungen("7770001", 0).Count);
        Assert.Empty(DatabaseService.Instance.SearchRechnungen("7770001", 0, paketnummerBox: true));

        Assert.Equal("555000333", DatabaseService.Instance.SearchRechnungen("5550", 1).Single().Paketnummer);

        // Only the 03.02.2055 row lies inside the February bounds.
        var februar = DatabaseService.Instance.SearchRechnungen("5550", 0, "2055-02-01", "2055-02-28");
        Assert.Equal("555000111", februar.Single().Paketnummer);
        // With only the start date given, the result is bounded from below alone, and only the
        // March row qualifies.
        Assert.Equal("555000222", DatabaseService.Instance.SearchRechnungen("5550", 0, "2055-03-01").Single().Paketnummer);
    }

    [Fact]
    public void UserSettings_SpeichernLesenUndArbeitsverzeichnisse()
    {
        // When the key is absent, the supplied default comes back unchanged.
        Assert.Equal(1.5, UserSettings.getDBValue("teststart_dieselFloater", 1.5));
        UserSettings.setDBValue("teststart_dieselFloater", 2.75);
        UserSettings.setDBValue("teststart_dieselFloater", 3.25);
        // The second write replaces the first, so the read returns 3.25.
        Assert.Equal(3.25, UserSettings.getDBValue("teststart_dieselFloater", 0d));

        // The third argument is a category, and getDBValues returns that category as a dictionary
        // keyed by name, which leaves the dieselFloater key out.
        DatabaseService.Instance.SetUserSetting("Teststart A", "/daten/a", "workingDirectory");
        DatabaseService.Instance.SetUserSetting("Teststart B", "/daten/b", "workingDirectory");
        var verzeichnisse = UserSettings.getDBValues("workingDirectory", "");
        Assert.Equal("/daten/a", verzeichnisse["Teststart A"]);
        Assert.Equal("/daten/b", verzeichnisse["Teststart B"]);
        Assert.DoesNotContain("teststart_dieselFloater", verzeichnisse.Keys);
    }
}
