using iTextSharp.text;
using iTextSharp.text.pdf;
using RechnungsManager_V2.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace RechnungsManager_V2.Services
{
    /// <summary>
    /// Writes one address per page to Daten/Kundenliste.pdf next to the executable, replacing the
    /// previous file, then opens it.
    /// </summary>
    public class AdressenDruckenService
    {
        public void DruckeAdressen(Kunde kunde)
        {
            DruckeAdressen(new List<Kunde> { kunde });
        }

        public void DruckeAdressen(List<Kunde> kunden)
        {
            var exePath = AppContext.BaseDirectory;
            var dataPath = Path.Combine(exePath, "Daten");
            Directory.CreateDirectory(dataPath);

            var filePath = Path.Combine(dataPath, "Kundenliste.pdf");

            // Margins are in points (1/72 inch), in the order left, right, top, bottom.
            var document = new Document(PageSize.A4, 71.5f, 71.5f, 180.5f, 42.5f);
            using var stream = new FileStream(filePath, FileMode.Create);
            var writer = PdfWriter.GetInstance(document, stream);
            // Identity-H encoding with the font embedded keeps characters such as ö and ß intact
            // in the PDF.
            var font = new iTextSharp.text.Font(BaseFont.CreateFont(@"c:\windows\fonts\arial.ttf", BaseFont.IDENTITY_H, true), 10);

            document.Open();

            for (int i = 0; i < kunden.Count; i++)
            {
                var kunde = kunden[i];

                var anrede = kunde.Anrede;
                var vorname = kunde.Vorname;
                var nachname = kunde.Nachname;

                // Builds the name line, e.g. "Herr", "Max", "Muster" gives "Herr Max Muster\n".
                // Without first and last name, the salutation is dropped and the street follows
                // the company line directly.
                if (anrede != "")
                    anrede += " ";

                if (vorname == "" && nachname == "")
                {
                    anrede = "";
                }
                else
                {
                    vorname += " ";
                    nachname += "\n";
                }

                var land = kunde.Land;
                // Known codes print as the full name in capitals, e.g. "AT" gives "ÖSTERREICH".
                // The lookup is case-sensitive, and other values print as stored.
                if (CountryCodes.TryGetValue(land, out var fullName))
                {
                    land = fullName.ToUpper();
                }

                var paragraph = new Paragraph();
                paragraph.Add(new Phrase($"{kunde.Firmenname}\n{anrede}{vorname}{nachname}{kunde.Strasse} {kunde.Hausnummer}\n{kunde.Plz} {kunde.Ort}\n{land}\n\n", font));
                paragraph.SpacingBefore = 20f;
                paragraph.SpacingAfter = 20f;
                paragraph.Leading = 14f;

                document.Add(paragraph);

                // No break after the last address, so no empty trailing page appears.
                if (i < kunden.Count - 1)
                {
                    document.NewPage();
                }
            }

            // The document must be closed before the file is opened, so the viewer gets a finished
            // PDF.
            document.Close();
            writer.Close();

            try
            {
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ZeigeFehler(ex);
            }
        }

        // eigene Methode, damit WPF erst im Fehlerfall geladen wird (der Druck laeuft so auch ohne WPF, z. B. in Tests)
        private static void ZeigeFehler(Exception ex) => MessageBox.Show("Fehler beim Öffnen des PDF-Dokuments: " + ex.Message);

        private static readonly Dictionary<string, string> CountryCodes = new()
        {
            { "DE", "Deutschland" },
            { "AT", "Österreich" },
            { "CH", "Schweiz" },
            { "FR", "Frankreich" },
            { "IT", "Italien" },
            { "ES", "Spanien" },
            { "PT", "Portugal" },
            { "NL", "Niederlande" },
            { "BE", "Belgien" },
            { "LU", "Luxemburg" },
            { "PL", "Polen" },
            { "CZ", "Tschechische Republik" }
        };
    }
}
