/*
 * Turns a list of invoice corrections into one semicolon CSV per document number, and can save
 * each CSV to a chosen folder with a PDF copy. createRechnungsKorrektur first copies the input.
 * cleanRechnungskorrekturen then drops entries without positions, moves position dates to the
 * previous month's end and copies header fields from the first position.
 * groupRechnungsKorrekturByBelegNummer buckets the entries, and createRechnungsKorrekturCSV builds
 * one text per bucket, numbered on from the counter stored in DatabaseService. The results stay in
 * previewList; only when previewData is false is a folder requested, each file written and the
 * stored counter advanced. _paketServiceId chooses the VAT rate and whether a Versandstelle line
 * appears.
 */
using Microsoft.Win32;
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace RechnungsManager_V2.Services
{
    class RechnungsKorrekturService
    {
        /// <summary>
        /// Used as an index into the VAT table, so only 0–3 are valid; index 1 means 19 %, and 0
        /// also adds the Versandstelle line.
        /// </summary>
        private int _paketServiceId;

        private List<RechnungsKorrektur> rechnungsKorrekturList = new List<RechnungsKorrektur>();
        private Dictionary<long, List<RechnungsKorrektur>> rechnungsKorrekturBelegNummerList = new Dictionary<long, List<RechnungsKorrektur>>();

        private string folderPath = "";
        /// <summary>
        /// Cleared at the start of each createRechnungsKorrektur call, so callers read it after the
        /// call returns.
        /// </summary>
        public List<RechnungsKorrekturCsvPreview> previewList = new List<RechnungsKorrekturCsvPreview>();

        public RechnungsKorrekturService(int paketServiceID)
        {
            _paketServiceId = paketServiceID;
        }
        public void createRechnungsKorrektur(List<RechnungsKorrektur> rechnungsKorrekturList, bool previewData = false, bool createPdf = false)
        {
            previewList.Clear();
            // Works on new objects holding Ruecksendung, kommentar and Clone() of each position.
            // The later comment rewrite and date shift apply to these instead of the caller's
            // RechnungsKorrektur objects.
            this.rechnungsKorrekturList = rechnungsKorrekturList.Select(r => new RechnungsKorrektur { Ruecksendung = r.Ruecksendung, kommentar = r.kommentar, positions = r.positions.Select(p => p.Clone()).ToList() }).ToList();
            cleanRechnungskorrekturen();
            groupRechnungsKorrekturByBelegNummer();

            // keine Korrekturen angewendet!
            if (this.rechnungsKorrekturList.Count == 0)
            {
                Meldung("Keine Rechnungskorrekturen vorhanden");
                return;
            }

            // pro Belegnummer wird EINE Korrektur generiert auf Grundlage der Korrekturen der jeweiligen Stellen
            int rechnungsNummer = DatabaseService.Instance.GetNumberBelastungsanzeige();
            foreach (KeyValuePair<long, List<RechnungsKorrektur>> entry in rechnungsKorrekturBelegNummerList)
            {
                rechnungsNummer++;

                previewList.Add(createRechnungsKorrekturCSV(entry.Value, rechnungsNummer));
            }

            if (previewData == false)
            {
                // If the dialog is cancelled, nothing is saved, but previewList keeps the
                // generated previews.
                if (!selectOutputPath()) return;

                previewList.ForEach(csvPreview => {
                    saveCSVFile(csvPreview, createPdf);
                });

                Process.Start(new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                });
            }

            // eigene Methode, damit WPF erst beim Aufruf geladen wird (die Vorschau laeuft so auch ohne WPF, z. B. in Tests)
            static void Meldung(string text) => System.Windows.MessageBox.Show(text);
        }

        private string saveCSVFile(RechnungsKorrekturCsvPreview preview, bool createPdf)
        {
            var fi = ResolveFileInfo(folderPath, preview.Rechnungsnummer, preview.RechnungsMonth, preview.Kundennummer);
            // File.WriteAllText with Encoding.UTF8 writes a byte-order mark, which lets
            // PdfRechnungskontrolleService's reader decode the file as UTF-8.
            File.WriteAllText(fi.FullName, preview.Content, Encoding.UTF8);

            // The counter is stored after each file, so after a full run it holds the highest
            // number used.
            DatabaseService.Instance.SetNumberBelastungsanzeige(preview.Rechnungsnummer);

            if (!createPdf) return fi.FullName;

            var pdfRechnungskontrolleService = new PdfRechnungskontrolleService();
            // The single CSV path selects file mode, and the PDF is written into the same folder.
            pdfRechnungskontrolleService.ProcessAllPdf(fi.FullName, folderPath);

            return fi.FullName;
        }

        private bool selectOutputPath()
        {
            var folderDialog = new OpenFolderDialog { Title = "Speicherort waehlen" };

            if (folderDialog.ShowDialog() != true)
            {
                System.Windows.MessageBox.Show("Bitte Speicherort waehlen");
                return false;
            }

            // The chosen folder is kept in the field because saveCSVFile and the later folder
            // opening both use it.
            folderPath = folderDialog.FolderName;

            return true;
        }

        private void cleanRechnungskorrekturen()
        {
            // Every remaining correction has at least one position, which lets the loop below read
            // positions[0] safely.
            rechnungsKorrekturList.RemoveAll(r => r.positions.Count == 0);

            // Alle Rechnungskorrekturen haben mindestens eine Position, deswegen werden die
            // Belegdaten auf die Werte der ersten Position gesetzt.
            foreach (var r in rechnungsKorrekturList)
            {
                // The dates are shifted before BelegDatum is copied, so the header date is also
                // the previous month's last day.
                UpdateRechnungsDate(r.positions);

                r.GepardKundennummer = r.positions[0].GepardKundennummer;
                r.ContactId = r.positions[0].ContactId;
                r.BelegNr = r.positions[0].BelegNr;
                r.BelegDatum = r.positions[0].BelegDatum;

                // Zeilenumbrüche als <BR> fuer PDF
                r.kommentar = r.kommentar.Replace("\r\n", "<BR>").Replace("\n", "<BR>");

                // Anführungszeichen, damit der Kommentar eine Zelle bleibt
                if (r.kommentar.Contains("<BR>") || r.kommentar.Contains(';')) r.kommentar = "\"" + r.kommentar + "\"";
            }
        }

        /// <summary>
        /// Entries with the same BelegNr share one list in input order; the list is rebuilt from
        /// scratch on every call.
        /// </summary>
        private void groupRechnungsKorrekturByBelegNummer()
        {
            rechnungsKorrekturBelegNummerList.Clear();

            foreach (var r in rechnungsKorrekturList)
            {
                if (!rechnungsKorrekturBelegNummerList.ContainsKey(r.BelegNr)) rechnungsKorrekturBelegNummerList[r.BelegNr] = new List<RechnungsKorrektur>();

                rechnungsKorrekturBelegNummerList[r.BelegNr].Add(r);
            }
        }

        /// <summary>
        /// Builds the 8-field-per-line CSV for one document number: header lines, a numbered
        /// Belastungsanzeige, then per correction a comment, a column header, position lines and a
        /// Summe, and finally the Gesamtsumme.
        /// </summary>
        public RechnungsKorrekturCsvPreview createRechnungsKorrekturCSV(List<RechnungsKorrektur> rechnungsKorrekturList, int rechnungsNummer)
        {
            double[] vat = { 0.00, 0.19, 0.00, 0.00 };

            // The customer, contact and date come from the group's first entry only.
            string gepardKundennummer = rechnungsKorrekturList[0].GepardKundennummer;
            string contactId = rechnungsKorrekturList[0].ContactId;
            string rechnungDatum = rechnungsKorrekturList[0].BelegDatum;
            string rechnungMonth = GetMonth(rechnungDatum);
            long belegNr = rechnungsKorrekturList[0].BelegNr;

            var sb = new StringBuilder();
            sb.AppendLine($";;;;;;Kd.-Nr.;{gepardKundennummer}");
            if (_paketServiceId == 0) sb.AppendLine($";;;;;;Versandstelle;{contactId}");

            sb.AppendLine($";;;;;;Beleg-Nr.;{belegNr}");
            sb.AppendLine($";;;;;;Belegdatum;{rechnungDatum}");

            sb.AppendLine(";;;;;;;");
            // This is the line that makes PdfRechnungskontrolleService draw a bold heading and
            // treat the next non-empty line as the comment.
            sb.AppendLine($"Belastungsanzeige;BA16-{rechnungsNummer};;;;;;");

            double summe = 0;
            int i = 0;

            foreach (var rechnungsKorrektur in rechnungsKorrekturList)
            {
                // Returns null, discarding the text built so far, when a correction has no
                // positions; after cleanRechnungskorrekturen this can only happen when the method
                // is called directly.
                if (rechnungsKorrektur.positions.Count <= 0) return null;

                // From the second correction on, two "." spacer rows and an unnumbered heading
                // come first, so each further comment is again drawn as a full-width text row.
                if (i > 0)
                {
                    sb.AppendLine($".;;;;;;;");
                    sb.AppendLine($".;;;;;;;");
                    sb.AppendLine($"Belastungsanzeige;;;;;;;");
                }

                sb.AppendLine($"{rechnungsKorrektur.kommentar};;;;;;;");

                sb.AppendLine($";;;;;;;");
                sb.AppendLine($";;;;;;;");

                sb.AppendLine($"Bezeichnung;Paketnummer;Artikelnummer;;St.-Basis;St.%;;brutto EUR");

                sb.AppendLine($";;;;;;;");

                double endSumme = 0;
                foreach (var rechnungsPos in rechnungsKorrektur.positions)
                {
                    // Example: Nettobetrag 10.00 and BetragAenderung 12.00 give stBasis (10 − 12)
                    // × −1 = 2.00. With index 1 the gross is 2.00 + 0.38 = 2.38; with index 0 it
                    // is 2.00.
                    double nettobetrag = System.Math.Round(rechnungsPos.Nettobetrag, 2);
                    double betragAenderung = System.Math.Round(rechnungsPos.BetragAenderung, 2);
                    double stBasis = (nettobetrag - betragAenderung) * -1;
                    double bruttoBetrag = stBasis + System.Math.Round(stBasis * vat[_paketServiceId], 2);

                    endSumme += bruttoBetrag;
                    // The rate column shows the rate in percent, for example 19% for index 1 and
                    // 0% for the other indexes.
                    sb.AppendLine($"{rechnungsPos.Bezeichnung};{rechnungsPos.Paketnummer};{rechnungsPos.ArtikelNr};;{FormatDe(stBasis)};{vat[_paketServiceId] * 100}%;;{FormatDe(bruttoBetrag)}");
                }

                sb.AppendLine($";;;;;;;");
                sb.AppendLine($"Summe;;;;;;;{FormatDe(endSumme)}");
                sb.AppendLine($";;;;;;;");

                // Only the VAT part of each line is rounded; the sums are formatted to two
                // decimals when they are written.
                summe += endSumme;

                i++;
            }

            sb.AppendLine($".;;;;;;;");
            sb.AppendLine($".;;;;;;;");
            sb.AppendLine($".;;;;;;;");

            sb.AppendLine($"Gesamtsumme;;;;;;;{FormatDe(summe)}");

            return new RechnungsKorrekturCsvPreview
            {
                FileName = "",
                Content = sb.ToString(),
                BelegNr = belegNr,
                Kundennummer = gepardKundennummer,
                Gesamtsumme = summe,
                Rechnungsnummer = rechnungsNummer,
                RechnungsMonth = rechnungMonth
            };
        }

        /// <summary>
        /// Returns the second dot-separated part unchanged, for example "03" from a dd.MM.yyyy
        /// value, and "" for empty text or text without a dot.
        /// </summary>
        static string GetMonth(string date)
        {
            if (string.IsNullOrEmpty(date)) return "";
            string[] parts = date.Split('.');
            if (parts.Length >= 2) return parts[1];
            return "";
        }
        /// <summary>
        /// Moves each non-empty BelegDatum to the last day of the month before it. A March date of
        /// year Y becomes 28.02.Y, or 29.02.Y in a leap year, and any January date becomes 31.12 of
        /// the year before. The text must have three numeric dot-separated parts, otherwise the
        /// conversions throw.
        /// </summary>
        static void UpdateRechnungsDate(List<RechnungKorrekturPosition> items)
        {
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.BelegDatum))
                {
                    Int32 month = Convert.ToInt32(GetMonth(item.BelegDatum));
                    Int32 year = Convert.ToInt32(item.BelegDatum.Split('.')[2]);
                    if (month == 1)
                    {
                        month = 12;
                        year--;
                    }
                    else
                    {
                        month--;
                    }

                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    // The month is padded to two digits; the day is at least 28, so it always has
                    // two digits.
                    item.BelegDatum = (month < 10) ? $"{daysInMonth}.0{month}.{year}" : $"{daysInMonth}.{month}.{year}";
                }
            }
        }

        /// <summary>
        /// Tries BA16_{nr}_Rechnungskontrolle_{month}_{customer}.csv first. If that file exists, it
        /// inserts _1, _2 and so on after the number until a free name is found, for example
        /// BA16_42_1_Rechnungskontrolle_….
        /// </summary>
        private static FileInfo ResolveFileInfo(string outputPath, int rechnungsnummer, string rechnungMonth, string kundennummer)
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(outputPath, $"BA16_{rechnungsnummer}_Rechnungskontrolle_{rechnungMonth}_{kundennummer}.csv"));

            int suffix = 1;

            while (fileInfo.Exists)
            {
                fileInfo = new FileInfo(Path.Combine(outputPath, $"BA16_{rechnungsnummer}_{suffix}_Rechnungskontrolle_{rechnungMonth}_{kundennummer}.csv"));
                suffix++;
            }

            return fileInfo;
        }

        /// <summary>
        /// Writes two decimals with a comma and no thousands separator, whatever the current
        /// culture: 1234.5 becomes "1234,50" and −2.5 becomes "-2,50".
        /// </summary>
        private static string FormatDe(double value)
        {
            return value.ToString("F2", CultureInfo.InvariantCulture).Replace('.', ',');
        }
    }
}
