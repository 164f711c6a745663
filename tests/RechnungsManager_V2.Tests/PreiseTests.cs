/*
 * Checks the price maintenance calls of DatabaseService against the shared test database. They
 * cover price years with country zones, zone price rows and their lookup by zone, weight and
 * sender country, extra services copied between years, and customer-number mappings. Every test
 * uses service ID 3 and its own year.
 */
using RechnungsManager_V2.Models;
using RechnungsManager_V2.PricingDialogs;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

// Preise pflegen wie AddYearWindow, EditLandZoneWindow, AddZusatzleistungWindow,
// ImportZusatzPreisDataWindow und AddKundennummerWindow es ueber DatabaseService tun.
[Collection("Datenbank")]
public class PreiseTests
{
    private const int Ups = 3;
    private static DatabaseService Db => DatabaseService.Instance;

    [Fact]
    public void JahrUndZonen_AnlegenBearbeitenUndLoeschen()
    {
        Db.AddYear("2071", Ups);
        Assert.Contains("2071", Db.LoadPriceYears(Ups));
        // A new year starts with DE alone in zone 1.
        Assert.Equal(["DE"], Db.GetAllLandZones(Ups, "2071")[1]);

        Db.AddLandToZone("2071", 2, "AT", Ups);
        Db.AddLandToZone("2071", 2, "CH", Ups);
        Db.AddLandToZone("2071", 3, "FR", Ups);
        // GetLandZone returns the zone number, or −1 for a country in no zone.
        Assert.Equal(2, Db.GetLandZone("AT", Ups, "2071"));
        Assert.Equal(3, Db.GetLandZone("FR", Ups, "2071"));

        Db.DeleteLandFromZone("2071", 2, "CH", Ups);
        Assert.Equal(["AT"], Db.GetAllLandZones(Ups, "2071")[2]);
        Assert.Equal(-1, Db.GetLandZone("CH", Ups, "2071"));

        // Zone mit Preisen: Laender und Preise gehen mit.
        Db.AddPriceToZone("2071", 2, 5, 7.1, 8.2, Ups);
        // Deleting a zone drops its countries and its price rows.
        Db.DeleteZone("2071", 2, Ups);
        Assert.Equal(-1, Db.GetLandZone("AT", Ups, "2071"));
        Assert.Empty(Db.GetPriceRowsFromZone(2, Ups, "2071"));

        // Zone ohne Preise wird ebenso geloescht (LEFT JOIN).
        Db.DeleteZone("2071", 3, Ups);
        Assert.Equal(-1, Db.GetLandZone("FR", Ups, "2071"));
        Assert.Equal(1, Db.GetLandZone("DE", Ups, "2071"));
    }

    [Fact]
    public void Preiszeilen_AnlegenAendernUndZonenpreisWaehlen()
    {
        const string jahr = "2072";
        Db.AddYear(jahr, Ups);
        // addPriceRow returns the new row's ID.
        Assert.True(Db.addPriceRow(1, Ups, jahr, new PriceRow { Beschreibung = 1, Ek = 4.1, Vk = 5.5 }) > 0);
        Db.addPriceRow(1, Ups, jahr, new PriceRow { Beschreibung = 10, Ek = 4.1, Vk = 6.0, UsingWeight = true, WeightFrom = 10, WeightTo = 20 });
        Db.addPriceRow(1, Ups, jahr, new PriceRow { Beschreibung = 2, Ek = 9.9, Vk = 11.0 });

        // Neue Zeile mit Absenderland: addPriceRow schreibt es nicht, updateRow danach.
        var nl = new PriceRow { Beschreibung = 1, Ek = 4.1, Vk = 7.0, UsingSCountry = true, SCountry = "NL" };
        nl.Id = Db.addPriceRow(1, Ups, jahr, nl);
        Assert.True(Db.updateRow(nl.Id, "zoneprice", "usingSCountry", nl.UsingSCountry));
        Assert.True(Db.updateRow(nl.Id, "zoneprice", "sCountry", nl.SCountry));

        // Geaenderte Zeile: GetChanges -> updateRow je Spalte -> AcceptChanges.
        var zeile = Db.GetPriceRowsFromZone(1, Ups, jahr).Single(r => r.Vk == 5.5);
        zeile.Vk = 5.9;
        zeile.WeightTo = 3;
        var changes = zeile.GetChanges();
        // GetChanges keys are database column names, Price for Vk and weightTo for WeightTo, which
        // updateRow takes directly.
        Assert.Equal(["Price", "weightTo"], changes.Keys.Order());
        foreach (var change in changes)
            Assert.True(Db.updateRow(zeile.Id, "zoneprice", change.Key, change.Value));
        // AcceptChanges clears the tracked changes once they are saved.
        zeile.AcceptChanges();
        Assert.Empty(zeile.GetChanges());
        var gelesen = Db.GetPriceRowsFromZone(1, Ups, jahr).Single(r => r.Id == zeile.Id);
        Assert.Equal(5.9, gelesen.Vk);
        Assert.Equal(3, gelesen.WeightTo);
        Assert.Equal("NL", Db.GetPriceRowsFromZone(1, Ups, jahr).Single(r => r.Id == nl.Id).SCountry);

        // Lookup by purchase price 4,1: without a weight the plain row gives 5,9, and weight 5
        // lies outside the 10–20 row. Weight 15 picks 6,0, and the NL sender row wins with 7,0.
        Assert.Equal(5.9, Db.GetZonePrice(1, 4.1, Ups, jahr));
        Assert.Equal(5.9, Db.GetZonePrice(1, 4.1, Ups, jahr, 5));
        Assert.Equal(6.0, Db.GetZonePrice(1, 4.1, Ups, jahr, 15));
        Assert.Equal(7.0, Db.GetZonePrice(1, 4.1, Ups, jahr, 15, "NL"));
        // An unknown sender country falls back to the plain row.
        Assert.Equal(5.9, Db.GetZonePrice(1, 4.1, Ups, jahr, 0, "BE"));
        // With no row for the purchase price or zone, the purchase price itself comes back.
        Assert.Equal(3.3, Db.GetZonePrice(1, 3.3, Ups, jahr));
        Assert.Equal(4.1, Db.GetZonePrice(2, 4.1, Ups, jahr));

        // Deletes by purchase price 9,9, leaving the plain, weight and NL rows.
        Db.DeletePriceFromZone(jahr, 1, 9.9, Ups);
        Assert.DoesNotContain(Db.GetPriceRowsFromZone(1, Ups, jahr), r => r.Ek == 9.9);
        Assert.Equal(3, Db.GetPriceRowsFromZone(1, Ups, jahr).Count);
    }

    [Fact]
    public void Zusatzleistungen_AnlegenJahrKopierenUndLoeschen()
    {
        Db.AddZusatzleistung(new Zusatzleistung("Nachnahme", 3.5, 9071001), Ups, "2073");
        Db.AddZusatzleistung(new Zusatzleistung("Samstag", 12.25, 9071002), Ups, "2073");
        // GetVerkaufsPreis returns −1 where the year has no such service.
        Assert.Equal(3.5, Db.GetVerkaufsPreis(9071001, Ups, "2073"));
        Assert.Equal(-1, Db.GetVerkaufsPreis(9071001, Ups, "2074"));

        // Wie ImportZusatzPreisDataWindow: alle Zusatzleistungen des Quelljahrs ins Zieljahr.
        foreach (var z in Db.GetAllZusatzleistungen(Ups, "2073"))
            Db.AddZusatzleistung(z, Ups, "2074");
        // Each entry of 2073 was added unchanged to 2074.
        Assert.Equal(["Nachnahme", "Samstag"], Db.GetAllZusatzleistungen(Ups, "2074").Select(z => z.Name).Order());
        Assert.Equal(12.25, Db.GetVerkaufsPreis(9071002, Ups, "2074"));

        // Deleting in 2073 leaves the copy in 2074.
        Db.DeleteZusatzleistung("2073", 9071001, Ups);
        Assert.Equal(-1, Db.GetVerkaufsPreis(9071001, Ups, "2073"));
        Assert.Equal(3.5, Db.GetVerkaufsPreis(9071001, Ups, "2074"));
    }

    [Fact]
    public void Kundennummern_AnlegenFindenUndLoeschen()
    {
        Db.AddKundennummer(907100111, 71001, "Preise Test", Ups);
        var treffer = Db.GetKundennummer(907100111, Ups).Single();
        Assert.Equal((907100111L, 71001, "Preise Test"), (treffer.KundennummerOriginal, treffer.KundennummerMerk, treffer.Beschreibung));
        // Mappings are per service, so the same original number under service 0 finds nothing.
        Assert.Empty(Db.GetKundennummer(907100111, 0));
        // GetKundennummerMerk returns the mapped number, or −1 once the mapping is deleted.
        Assert.Equal(71001, Db.GetKundennummerMerk(907100111, Ups));

        Db.DeleteKundennummer(907100111, Ups);
        Assert.Equal(-1, Db.GetKundennummerMerk(907100111, Ups));
        Assert.Empty(Db.GetKundennummer(907100111, Ups));
    }
}
