/*
 * Imports one invoice row while the culture is en-US, then finds it by parcel number. It changes
 * the net amount and the document date through UpdateRechnung and checks what the stored row holds
 * afterwards. It also checks that the date-range search now follows the new document date and no
 * longer matches the old one. The culture is restored before any lookup, so every later step runs
 * under the de-DE default.
 */
using System.Globalization;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

[Collection("Datenbank")]
public class RechnungBearbeitenTests
{
    [Fact]
    public void UpdateRechnung_SpeichertBetragUndBelegDatum()
    {
        const string paketnummer = "206399000001";
        // Datum mit Uhrzeit (Sekunden ab 24) und Gewicht 3,5 auch unter einer Kultur mit Dezimalpunkt.
        var kultur = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        // The finally block puts the previous culture back even if the import throws, so later
        // tests in the shared collection are not left running under en-US.
        try
        {
            DatabaseService.Instance.ImportOriginalRechnung([new OriginalRechnung
            {
                ContactId = "8063009", GepardKundennummer = "5550639", BelegNr = 6399001, BelegDatum = "15.03.2063",
                Paketnummer = paketnummer, Datum = "14.03.2063 10:15:30", Gewicht = 3.5, Nettobetrag = 4.1, Steuer = "J",
                ArtikelNr = "31100", Bezeichnung = "Paket", Land = "DE", Plz = "55639", Ort = "Mainz",
                Strasse = "Hauptstr.", Hausnummer = "9", Empfaengername = "Bearbeiten Test",
            }], 0);
        }
        finally { CultureInfo.CurrentCulture = kultur; }
        // The parcel number belongs to this test alone, so Single expects exactly one row, and
        // paketnummerBox limits the match to the parcel-number field.
        var id = DatabaseService.Instance.SearchRechnungen(paketnummer, 0, paketnummerBox: true).Single().Id;

        var rechnung = DatabaseService.Instance.GetRechnungById(id);
        // The expected Datum has no time of day, so the "10:15:30" part of the imported string
        // does not survive the round trip.
        Assert.Equal(("15.03.2063", "14.03.2063"), (rechnung.BelegDatum, rechnung.Datum));
        rechnung.Nettobetrag = 12.34;
        rechnung.BelegDatum = "20.04.2063";
        DatabaseService.Instance.UpdateRechnung(rechnung, 0);

        var gespeichert = DatabaseService.Instance.GetRechnungById(id);
        // The last argument rounds both doubles to six decimals before comparing them.
        Assert.Equal(12.34, gespeichert.Nettobetrag, 6);
        Assert.Equal(("20.04.2063", "14.03.2063"), (gespeichert.BelegDatum, gespeichert.Datum));
        Assert.Equal(("Bearbeiten Test", 3.5), (gespeichert.Empfaengername, gespeichert.Gewicht));

        // The date bounds are given as yyyy-MM-dd while BelegDatum is held as dd.MM.yyyy, and a
        // single-day range on the new date finds the row.
        Assert.Equal([id], DatabaseService.Instance.SearchRechnungen(paketnummer, 0, "2063-04-20", "2063-04-20", paketnummerBox: true).Select(r => r.Id));
        Assert.Empty(DatabaseService.Instance.SearchRechnungen(paketnummer, 0, "2063-03-15", "2063-03-15", paketnummerBox: true));
    }
}
