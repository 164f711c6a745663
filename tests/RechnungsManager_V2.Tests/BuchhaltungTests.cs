/*
 * Checks that carrier invoice CSVs become one booking record per file and then a single booking
 * file. The test writes three Latin-1 files into a fresh temp folder and reads them with
 * LeseDateien. It then sets text and account on the returned records and calls
 * SchreibeBuchungsdatei, which writes into the given folder.
 */
using System.Text;
using RechnungsManager_V2.Services;
using Xunit;

namespace RechnungsManager_V2.Tests;

public class BuchhaltungTests
{
    private const string GlsKopf = "Kontakt-ID;Gepard Kundennr.;Beleg-Nr.;Beleg-Datum;Paketnummer;Datum;Abr.- Gewicht kg;Nettobetrag;Steuer;Artikel-Nr.;Bezeichnung;Referenz (en) pro Paket;Frankatur;Empfänger Land;Empfänger PLZ;Empfänger Ort;Empfänger Straße 1;Empfänger Hausnummer 1;Empfängername";

    /// <summary>
    /// Only the contact ID, document number, date (used for both date columns), parcel number and
    /// German-formatted net amount vary between rows.
    /// </summary>
    private static string Zeile(string kontaktId, string belegNr, string belegDatum, string paketnummer, string betrag) =>
        $"{kontaktId};5550063;{belegNr};{belegDatum};{paketnummer};{belegDatum};2,5;{betrag};J;31100;Paket;;frei;DE;55563;Mainz;Hauptstraße;1;Müller";

    [Fact]
    public void Rechnungsdateien_WerdenZuBuchungenUndBuchungsdatei()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "BuchhaltungTests_" + Guid.NewGuid());
        Directory.CreateDirectory(ordner);
        var erste = Path.Combine(ordner, "gls_maerz.csv");
        var leer = Path.Combine(ordner, "gls_leer.csv");
        var zweite = Path.Combine(ordner, "gls_april.csv");
        File.WriteAllLines(erste, [GlsKopf,
            Zeile("8063001", "6300001", "15.03.2063", "206300000001", "4,10"),
            Zeile("8063001", "6300001", "15.03.2063", "206300000002", "1.234,56"),
            Zeile("8063001", "6300001", "15.03.2063", "206300000003", "-0,66"), ""], Encoding.Latin1);
        File.WriteAllLines(leer, [GlsKopf], Encoding.Latin1);
        File.WriteAllLines(zweite, [GlsKopf, Zeile("8063002", "6300002", "15.04.2063", "206300000004", "7,5")], Encoding.Latin1);

        var service = new BuchhaltungsDateiService();
        var dateien = service.LeseDateien([erste, leer, zweite]);

        Assert.Equal(["gls_maerz.csv", "gls_april.csv"], dateien.Select(d => d.Dateiname));
        // 4,10 + 1.234,56 − 0,66 = 1238,00, so thousands separators and negative amounts must
        // parse. The header-only file yields no record.
        Assert.Equal(1238.00, dateien[0].Summe, 6);
        Assert.Equal(("8063001", "6300001", "15.03.2063"), (dateien[0].KontaktId, dateien[0].BelegNummer, dateien[0].BelegDatum));
        Assert.Equal(7.5, dateien[1].Summe, 6);
        Assert.Equal(("8063002", "6300002", "15.04.2063"), (dateien[1].KontaktId, dateien[1].BelegNummer, dateien[1].BelegDatum));

        dateien[0].BuchungsText = "GLS März";
        dateien[1].BuchungsText = "GLS April";
        dateien[1].Konto = "90602";
        var buchungsdatei = service.SchreibeBuchungsdatei(dateien, ordner);

        Assert.Equal(ordner, Path.GetDirectoryName(buchungsdatei));
        // The Konto left unset is written as 90601 and the one set above as 90602. Amounts get two
        // decimals with a comma, so 7,5 becomes 7,50.
        Assert.Equal(
        [
            "Umsatz;Soll/Haben;Konto;Gegenkonto;BU-Schlüssel;Belegdatum;Belegnummer;Kontakt-ID;Buchungstext",
            "1238,00;H;90601;3123;94;15.03.2063;6300001;8063001;GLS März",
            "7,50;H;90602;3123;94;15.04.2063;6300002;8063002;GLS April",
        ], File.ReadAllLines(buchungsdatei));

        // Removes the temp folder together with the written booking file.
        Directory.Delete(ordner, true);
    }
}
