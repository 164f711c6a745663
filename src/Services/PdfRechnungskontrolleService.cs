/*
 * Renders semicolon-delimited correction CSVs as portrait A4 PDF tables with two logos, handling
 * either a single file or each *.csv in a folder. Every line, including the first, becomes a table
 * row, and the table has as many columns as the widest row. Layout cues come from cell text. A
 * "Belastungsanzeige" cell becomes a bold double-width cell, and the next non-empty line becomes
 * one full-width text cell whose "<BR>" markers turn into line breaks. A leading "Begründung" cell
 * makes its value span the rest of the row. Nothing is kept between calls; LoadCsvData's result
 * goes straight into GeneratePdf.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using RechnungsManager_V2.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RechnungsManager_V2.Services
{
    public class PdfRechnungskontrolleService
    {
        /// <summary>
        /// RechnungsKorrekturService passes a single CSV and its own folder as outputPath, so the
        /// PDF is written next to that CSV. A path that is neither a file nor a folder only logs a
        /// message.
        /// </summary>
        public void ProcessAllPdf(string inputPath, string outputPath)
        {
            if (System.IO.Directory.Exists(inputPath))
            {
                string[] files = Directory.GetFiles(inputPath, "*.csv");
                foreach (string filePath in files)
                {
                    List<List<string>> data = LoadCsvData(filePath);
                    string fileName = GetPdfFileName(Path.GetFileName(filePath));
                    string outputFilePath = Path.Combine(outputPath, fileName);
                    GeneratePdf(data, outputFilePath);
                }
            }
            else if (System.IO.File.Exists(inputPath))
            {
                List<List<string>> data = LoadCsvData(inputPath);
                string fileName = GetPdfFileName(Path.GetFileName(inputPath));
                string outputFilePath = Path.Combine(outputPath, fileName);
                GeneratePdf(data, outputFilePath);
            }
            else
            {
                Console.WriteLine("Ungueltiger Pfad");
            }
        }

        /// <summary>
        /// Each line is split on ';' with no quote handling, so quote characters stay in the cells.
        /// An empty file gives an empty list, and read errors are logged and rethrown.
        /// </summary>
        private static List<List<string>> LoadCsvData(string filePath)
        {
            List<List<string>> data = new List<List<string>>();

            try
            {
                // This StreamReader constructor still detects a byte-order mark, so UTF-8 files
                // written with a BOM are decoded as UTF-8 despite the Latin-1 default.
                using (StreamReader sr = new StreamReader(filePath, Encoding.GetEncoding("ISO-8859-1")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine() ?? "";
                        data.Add(line.Split(';').ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler beim Lesen der Datei: " + ex.Message);
                throw;
            }

            return data;
        }

        private static void GeneratePdf(List<List<string>> data, string filePath)
        {
            // Dokument und PDF-Writer erstellen
            Document doc = new Document(PageSize.A4);
            using FileStream stream = new FileStream(filePath, FileMode.Create);
            PdfWriter.GetInstance(doc, stream);
            doc.Open();

            var settings = AppSettings.Instance;

            if (File.Exists(settings.LogoPath))
            {
                iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(settings.LogoPath);
                logo.ScaleToFit(80, 80);
                // doc.Top is the page height minus the top margin, 842 − 36 = 806 on portrait A4,
                // so the logo's lower edge sits at 746.
                logo.SetAbsolutePosition(doc.LeftMargin, doc.Top - 60);
                doc.Add(logo);
            }

            if (File.Exists(settings.RenveTraLogoPath))
            {
                iTextSharp.text.Image renvetraLogo = iTextSharp.text.Image.GetInstance(settings.RenveTraLogoPath);
                renvetraLogo.ScaleToFit(150, 150);
                // The second logo starts 90 points right of the margin, just past the first logo,
                // which is at most 80 points wide.
                renvetraLogo.SetAbsolutePosition(doc.LeftMargin + 90, doc.Top - 30);
                doc.Add(renvetraLogo);
            }

            // Maximale Zeilenbreite ermitteln
            int maxTableWidth = data.Count == 0 ? 1 : data.Max(row => row.Count);
            PdfPTable table = new PdfPTable(maxTableWidth)
            {
                WidthPercentage = 100 // Breite der Tabelle anpassen
            };

            // fillLine marks that the next non-empty row is a comment row. fillLineCounter stores
            // the row index of the heading that set it, which limits how long the flag may wait.
            int rowCounter = 0;
            bool fillLine = false;
            int fillLineCounter = 0;

            // Tabelle mit Daten befüllen
            foreach (var row in data)
            {
                // Rows made only of separators, such as ";;;;;;;", count as empty; rows holding
                // "." do not.
                bool isRowEmpty = row.All(string.IsNullOrWhiteSpace); // Check ob Zeile nur Leerzeichen oder leer ist.

                if (fillLine && !isRowEmpty)
                {
                    // Only the first cell is used, with all quotes removed; any other cells of the
                    // comment row are ignored.
                    string[] parts = row[0].Replace("\"", "").Split(new string[] { "<BR>" }, StringSplitOptions.None);

                    Phrase phrase = new Phrase();
                    Font phraseFont = FontFactory.GetFont("Arial", 8, Font.NORMAL);

                    for (int i = 0; i < parts.Length; i++)
                    {
                        phrase.Add(new Chunk(parts[i], phraseFont));

                        if (i < parts.Length - 1) phrase.Add(Chunk.NEWLINE);
                    }

                    PdfPCell multiLineCell = new PdfPCell(phrase)
                    {
                        Colspan = maxTableWidth,
                        Padding = 2,
                    };

                    table.AddCell(multiLineCell);

                    fillLine = false;
                }
                else
                {
                    int colCounter = 0;
                    List<string> cells = row;
                    for (int col = 0; col < cells.Count; col++)
                    {
                        string cell = cells[col];
                        PdfPCell pdfCell;

                        if (cell == "Belastungsanzeige")
                        {
                            // Belastungsanzeige ist Bold, steht in eigener Zeile und nutzt 2x Zellen
                            Font font = FontFactory.GetFont("Arial", 13, Font.BOLD);
                            PdfPCell merged = new PdfPCell(new Phrase(cell, font)) { Colspan = 2, Padding = 2 };

                            // The list is copied before the last element is removed, so the loaded
                            // data is not altered. Example: "Belastungsanzeige;BA16-5;;;;;;" has 8
                            // cells and becomes a 2-wide heading plus cells 1–6, which fills the 8
                            // columns exactly.
                            cells = cells.ToList();
                            cells.RemoveAt(cells.Count - 1); // letztes Element entfernen, da zwei Zellen belegt werden
                            // Counts the extra column taken by the span, so the padding loop below
                            // does not add one cell too many.
                            colCounter++;

                            table.AddCell(merged);

                            fillLine = true;
                            fillLineCounter = rowCounter;
                        }
                        else if (col == 0 && cell == "Begründung" && cells.Count > 1) // Begründung kann gemerged werden
                        {
                            Font font = FontFactory.GetFont("Arial", 8, Font.BOLD);
                            PdfPCell bold = new PdfPCell(new Phrase(cell, font)) { Padding = 2 };

                            table.AddCell(bold);

                            Font cellFont = FontFactory.GetFont("Arial", 8, Font.NORMAL);
                            PdfPCell cellCell = new PdfPCell(new Phrase(cells[1], cellFont)) { Colspan = cells.Count - 1, Padding = 2 }; // -1 weil der Header eine Zelle für sich hat.

                            table.AddCell(cellCell);

                            break;
                        }
                        else
                        {
                            // Normal alles andere
                            Font font = FontFactory.GetFont("Arial", 8, Font.NORMAL);
                            pdfCell = new PdfPCell(new Phrase(cell, font)) { Padding = 2 };
                            table.AddCell(pdfCell);
                        }
                    }

                    // Tabelle mit leerer Zeile (.) auffüllen, falls Zelle der Zeile nicht ausreicht.
                    for (int i = cells.Count + colCounter; i < maxTableWidth; i++)
                    {
                        Font font = FontFactory.GetFont("Arial", 8, Font.NORMAL);
                        PdfPCell pdfCell = new PdfPCell(new Phrase(".", font)) { Padding = 2 };
                        table.AddCell(pdfCell);
                    }
                }

                // Abbruch falls Leerezeile nach Belastungsanzeige
                if (fillLine && rowCounter - fillLineCounter >= 2) fillLine = false;

                // Nächste Zeile
                rowCounter++;
            }

            // Tabelle zu Dokument hinzufügen
            doc.Add(new Paragraph("\n\n\n"));
            doc.Add(table);
            doc.Close();
        }

        private static string GetPdfFileName(string filename)
        {
            // ChangeExtension replaces only the last extension, so "a.b.csv" becomes "a.b.pdf".
            return Path.ChangeExtension(filename, ".pdf");
        }
    }
}
