/*
 * Turns CSV files into one booking each and writes all bookings into one semicolon-separated file.
 * LeseDateien takes the contact, voucher number and date from the first data row and sums the
 * amount column over all rows. SchreibeBuchungsdatei writes one line per booking after a fixed
 * header. Column positions and the remaining booking fields come from BuchhaltungsDatei.
 */
using RechnungsManager_V2.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RechnungsManager_V2.Services
{
    // Liest Rechnungsdateien (CSV) als je eine Buchung ein und schreibt daraus die Buchungsdatei.
    public class BuchhaltungsDateiService
    {
        // Eine BuchhaltungsDatei pro Datei; Dateien ohne Datenzeilen werden ausgelassen.
        public List<BuchhaltungsDatei> LeseDateien(IEnumerable<string> dateiPfade)
        {
            var dateien = new List<BuchhaltungsDatei>();

            foreach (var pfad in dateiPfade)
            {
                // Erste Zeile ist die Kopfzeile.
                var zeilen = File.ReadAllLines(pfad, Encoding.GetEncoding("ISO-8859-1"))
                    .Skip(1)
                    .Where(zeile => !string.IsNullOrWhiteSpace(zeile))
                    .Select(zeile => zeile.Split(';'))
                    .ToList();

                if (zeilen.Count == 0)
                    continue;

                dateien.Add(new BuchhaltungsDatei
                {
                    Dateiname = Path.GetFileName(pfad),
                    KontaktId = zeilen[0][BuchhaltungsDatei.KontaktIdSpalte],
                    BelegNummer = zeilen[0][BuchhaltungsDatei.BelegNummerSpalte],
                    BelegDatum = zeilen[0][BuchhaltungsDatei.BelegDatumSpalte],
                    Summe = zeilen.Sum(werte => Convert.ToDouble(werte[BuchhaltungsDatei.BetragSpalte]))
                });
            }

            return dateien;
        }

        // Schreibt die Buchungsdatei in den Ausgabeordner und gibt ihren Pfad zurück.
        public string SchreibeBuchungsdatei(IEnumerable<BuchhaltungsDatei> dateien, string ausgabeOrdner)
        {
            // Named to the second; the false argument below overwrites a file of the same name.
            var pfad = Path.Combine(ausgabeOrdner, $"Buchhaltung_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv");
            // German number format regardless of system culture: F2 turns 1234.5 into "1234,50",
            // without a group separator.
            var deDe = new CultureInfo("de-DE");

            // Written as UTF-8 with a byte order mark, although the input was read as ISO-8859-1.
            using var writer = new StreamWriter(pfad, false, new UTF8Encoding(true));
            writer.WriteLine("Umsatz;Soll/Haben;Konto;Gegenkonto;BU-Schlüssel;Belegdatum;Belegnummer;Kontakt-ID;Buchungstext");

            foreach (var d in dateien)
            {
                writer.WriteLine(string.Join(";",
                    d.Summe.ToString("F2", deDe), d.SollHaben, d.Konto, d.GegenKonto, d.UstSchluessel,
                    d.BelegDatum, d.BelegNummer, d.KontaktId, d.BuchungsText));
            }

            return pfad;
        }
    }
}
