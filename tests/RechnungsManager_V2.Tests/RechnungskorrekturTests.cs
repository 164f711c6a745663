/*
 * Covers invoice corrections built from rows that were imported and read back the same way the
 * window reads them. Positionen imports one row per amount for a single parcel and returns
 * correction positions. Vorschau runs a fresh RechnungsKorrekturService in preview mode and
 * returns its previewList, and Zeilen splits a preview's CSV text into lines. The tests check the
 * exact CSV layout, the tax rate per parcel service and the shifted document date. They also check
 * that repeating a preview gives the same result, that corrections with the same BelegNr are
 * grouped and that the number counter is left alone.
 */
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

// Rechnungskorrektur (Belastungsanzeige) ueber RechnungsKorrekturService, nur als Vorschau
// (Speichern oeffnet einen Ordnerdialog). Positionen wie im RechnungskorrekturWindow aus der Datenbank gelesen.
[Collection("Datenbank")]
public class RechnungskorrekturTests
{
    /// <summary>
    /// Each amount becomes one row with article number 31100+i, and only the first row is called
    /// "Paket". For example, amounts 10.5 and 3.2 give 31100 Paket 10.5 and 31101 Zuschlag 3.2.
    /// Sorting by ArtikelNr puts the Paket row at index 0.
    /// </summary>
    private static List<RechnungKorrekturPosition> Positionen(int paketServiceId, string paketnummer, long belegNr, string belegDatum, params double[] betraege)
    {
        var zeilen = betraege.Select((betrag, i) => new OriginalRechnung
        {
            ContactId = "66001", GepardKundennummer = "6660001", BelegNr = belegNr, BelegDatum = belegDatum,
            Paketnummer = paketnummer, Datum = belegDatum, Gewicht = 1.5, Nettobetrag = betrag, Steuer = "J",
            ArtikelNr = (31100 + i).ToString(), Bezeichnung = i == 0 ? "Paket" : "Zuschlag", Land = "DE",
            Plz = "66601", Ort = "Saarbruecken", Strasse = "Hauptstr.", Hausnummer = "6", Empfaengername = "Korrektur Test",
        }).ToList();
        DatabaseService.Instance.ImportOriginalRechnung(zeilen, paketServiceId);
        return DatabaseService.Instance.SearchRechnungen(paketnummer, paketServiceId, paketnummerBox: true)
            .Select(o => new RechnungKorrekturPosition(o)).OrderBy(p => p.ArtikelNr).ToList();
    }

    /// <summary>
    /// A new service bound to the given parcel service id is used for each call, and previewList is
    /// read only after createRechnungsKorrektur has filled it.
    /// </summary>
    private static List<RechnungsKorrekturCsvPreview> Vorschau(int paketServiceId, List<RechnungsKorrektur> batches)
    {
        var service = new RechnungsKorrekturService(paketServiceId);
        service.createRechnungsKorrektur(batches, previewData: true);
        return service.previewList;
    }

    /// <summary>
    /// Converts CRLF to LF and drops the trailing newline, so the last array element is the last
    /// content line, which the tests read with [^1].
    /// </summary>
    private static string[] Zeilen(RechnungsKorrekturCsvPreview preview) => preview.Content.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');

    [Fact]
    public void Vorschau_GlsOhneSteuerMitVersandstelle_DpdMit19Prozent()
    {
        // The counter is read first because the preview is expected to show the next number,
        // counter+1, without storing it.
        var nummer = DatabaseService.Instance.GetNumberBelastungsanzeige();

        var gls = Positionen(0, "RK6GLS0001", 9106001, "15.03.2091", 10.5, 3.2);
        gls[0].BetragAenderung = 4; // Soll: belastet wird 10,50 - 4,00
        // The leading empty RechnungsKorrektur has no positions and produces no preview, which is
        // why Assert.Single holds.
        var preview = Assert.Single(Vorschau(0, [new RechnungsKorrektur(), new RechnungsKorrektur { kommentar = "Falsches Gewicht", positions = gls }]));

        // Kd.-Nr. comes from GepardKundennummer and Versandstelle from ContactId. The two
        // service-0 lines are charged at 0%, so base and gross match: -6,50 + -3,20 = -9,70.
        Assert.Equal(new[]
        {
            ";;;;;;Kd.-Nr.;6660001", ";;;;;;Versandstelle;66001", ";;;;;;Beleg-Nr.;9106001", ";;;;;;Belegdatum;28.02.2091", // letzter Tag des Vormonats
            ";;;;;;;", $"Belastungsanzeige;BA16-{nummer + 1};;;;;;", "Falsches Gewicht;;;;;;;", ";;;;;;;", ";;;;;;;",
            "Bezeichnung;Paketnummer;Artikelnummer;;St.-Basis;St.%;;brutto EUR", ";;;;;;;",
            "Paket;RK6GLS0001;31100;;-6,50;0%;;-6,50", "Zuschlag;RK6GLS0001;31101;;-3,20;0%;;-3,20",
            ";;;;;;;", "Summe;;;;;;;-9,70", ";;;;;;;", ".;;;;;;;", ".;;;;;;;", ".;;;;;;;", "Gesamtsumme;;;;;;;-9,70",
        }, Zeilen(preview));
        // RechnungsMonth "02" is the month of the shifted Belegdatum, not of the March input date.
        // The total is rounded because it is a sum of doubles.
        Assert.Equal((nummer + 1, "02", "6660001", 9106001L, -9.7), (preview.Rechnungsnummer, preview.RechnungsMonth, preview.Kundennummer, preview.BelegNr, Math.Round(preview.Gesamtsumme, 2)));

        // Under parcel service id 1, a single 10,00 position is used to check the taxed layout.
        var dpd = Vorschau(1, [new RechnungsKorrektur { kommentar = "Doppelt berechnet", positions = Positionen(1, "RK6DPD0001", 9106002, "15.03.2091", 10) }]);
        var zeilen = Zeilen(Assert.Single(dpd));
        Assert.DoesNotContain(zeilen, z => z.Contains("Versandstelle"));
        // 10,00 at 19% gives 10,00 × 1,19 = 11,90 gross, while the base stays -10,00.
        Assert.Contains("Paket;RK6DPD0001;31100;;-10,00;19%;;-11,90", zeilen);
        Assert.Equal("Gesamtsumme;;;;;;;-11,90", zeilen[^1]);
    }

    [Fact]
    public void Vorschau_ZweimalHintereinander_GleicheDatenUndKommentarInEinerZelle()
    {
        // A 10.01.2091 document date moves back to 31.12.2090 in the preview, which crosses the
        // year boundary.
        var positionen = Positionen(0, "RK6KOM0001", 9106003, "10.01.2091", 7.25);
        var batches = new List<RechnungsKorrektur>
        {
            new() { kommentar = "Zustellung verspaetet;\r\nPaket beschaedigt", positions = positionen },
            new(),
        };

        // The same service instance is run twice. Single after the second run shows that
        // previewList is replaced, not appended to.
        var service = new RechnungsKorrekturService(0);
        service.createRechnungsKorrektur(batches, previewData: true);
        var erste = Assert.Single(service.previewList).Content;
        service.createRechnungsKorrektur(batches, previewData: true);
        var zweite = Assert.Single(service.previewList).Content;

        Assert.Equal(erste, zweite);
        Assert.Contains(";;;;;;Belegdatum;31.12.2090\n", zweite);
        // A comment containing ";" and CRLF is wrapped in quotes and its line break becomes <BR>,
        // so it stays in one CSV cell.
        Assert.Contains("\n\"Zustellung verspaetet;<BR>Paket beschaedigt\";;;;;;;\n", zweite);
        // Die Batches des Fensters bleiben, wie sie waren.
        Assert.Equal(2, batches.Count);
        Assert.Equal("Zustellung verspaetet;\r\nPaket beschaedigt", batches[0].kommentar);
        // The position keeps its original date even though the preview shows the shifted one, so
        // the preview works on copies of the input.
        Assert.Equal("10.01.2091", positionen[0].BelegDatum);
    }

    [Fact]
    public void Vorschau_JeBelegnummerEigeneNummerNachDemZaehler()
    {
        var nummer = DatabaseService.Instance.GetNumberBelastungsanzeige();
        // The first and third batches share BelegNr 9106004, while the second has its own.
        var batches = new List<RechnungsKorrektur>
        {
            new() { kommentar = "Erste", positions = Positionen(0, "RK6BEL0001", 9106004, "15.03.2091", 5.1) },
            new() { kommentar = "Zweite", positions = Positionen(0, "RK6BEL0002", 9106005, "15.04.2091", 6.2) },
            new() { kommentar = "Dritte", positions = Positionen(0, "RK6BEL0003", 9106004, "15.03.2091", 7.3) },
        };

        var previews = Vorschau(0, batches);

        // There is one preview per distinct BelegNr, in order of first appearance, and they are
        // numbered consecutively from counter+1.
        Assert.Equal([(9106004L, nummer + 1), (9106005L, nummer + 2)], previews.Select(p => (p.BelegNr, p.Rechnungsnummer)));
        Assert.Contains($"Belastungsanzeige;BA16-{nummer + 1};", previews[0].Content);
        Assert.Contains($"Belastungsanzeige;BA16-{nummer + 2};", previews[1].Content);
        // Gleiche Belegnummer: eine Belastungsanzeige mit beiden Korrekturen.
        Assert.Equal(2, Zeilen(previews[0]).Count(z => z.StartsWith("Summe;")));
        // The grouped total is -(5,10 + 7,30) = -12,40, charged at 0% for parcel service 0.
        Assert.Equal("Gesamtsumme;;;;;;;-12,40", Zeilen(previews[0])[^1]);
        // Die Vorschau vergibt die Nummern nicht.
        Assert.Equal(nummer, DatabaseService.Instance.GetNumberBelastungsanzeige());
    }
}
