/*
 * Converts semicolon-separated CSV files into landscape A4 PDF tables with iTextSharp, handling
 * either a single file or every *.csv in a directory. For each file, ProcessAllPdf calls
 * LoadCsvData and then GeneratePdf. LoadCsvData fills the shared fields _columnNames and _data,
 * and GeneratePdf reads them, so the two calls must stay in that order and be paired per file.
 * GeneratePdf works on copies of those fields: it removes the "Beleg-Nr." column, weights some
 * column widths, reformats net amounts and registers CustomPageEventHelper. That helper repeats
 * the header row at page starts and writes "Seite n von m" footers, filling in the total page
 * count only when the document closes.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RechnungsManager_V2.Services
{
    /// <summary>
    /// An instance is bound to one input and output path, and its two data fields always describe
    /// only the most recently loaded CSV.
    /// </summary>
    public class PdfConverter
    {
        private string inputPath;
        private string outputPath;
        /// <summary>
        /// Receives a percentage between 0 and 100 after each converted file; it may be null, in
        /// which case nothing is reported.
        /// </summary>
        private Action<int> progressCallback;

        private List<string> _columnNames;
        /// <summary>
        /// Filled by LoadCsvData with quote-trimmed cells, every row padded or cut to the header's
        /// length; GeneratePdf copies it before removing anything.
        /// </summary>
        private List<List<string>> _data; // Zeilen als Liste von Listen

        /// <summary>
        /// outputPath is treated as a directory and combined with a name derived from each input
        /// file.
        /// </summary>
        public PdfConverter(string inputPath, string outputPath, Action<int> progressCallback = null)
        {
            this.inputPath = inputPath;
            this.outputPath = outputPath;
            this.progressCallback = progressCallback;

            _columnNames = new List<string>();
            _data = new List<List<string>>();
        }

        /// <summary>
        /// Directory mode is tested first, so a path that exists as a folder is never treated as a
        /// file; a path that is neither only writes a console message and returns without an
        /// exception.
        /// </summary>
        public void ProcessAllPdf()
        {
            // Directory -> alle Files umwandeln
            if (System.IO.Directory.Exists(inputPath))
            {
                int i = 0;

                // Only files directly inside the folder are matched; subfolders are not searched.
                string[] files = Directory.GetFiles(inputPath, "*.csv");
                foreach (string filePath in files) 
                {
                    i++;

                    LoadCsvData(filePath);
                    // The PDF keeps the CSV's base name, and because GeneratePdf opens it with
                    // FileMode.Create, an existing PDF of that name is overwritten.
                    string fileName = GetPdfFileName(Path.GetFileName(filePath));
                    string outputFilePath = Path.Combine(outputPath, fileName);

                    GeneratePdf(outputFilePath);
                
                    // Example with 3 files: 100/3 × 1 = 33.3 rounds to 33, then 66.7 rounds to 67,
                    // then exactly 100. An empty folder runs no iteration and reports nothing.
                    short prozent = Convert.ToInt16((100.0/files.Length) * i);
                    progressCallback?.Invoke(prozent);
                }
            }

            // File -> einzelne Datei umwandeln
            else if (System.IO.File.Exists(inputPath))
            {
                LoadCsvData(inputPath);
                string fileName = GetPdfFileName(Path.GetFileName(inputPath));
                string outputFilePath = Path.Combine(outputPath, fileName);

                GeneratePdf(outputFilePath);

                // A single file counts as the whole job, so progress jumps straight to 100.
                progressCallback?.Invoke(100);
            }

            else Console.WriteLine("Ungueltiger Pfad");
        }

        /// <summary>
        /// Cuts at the last dot only, so "a.b.csv" becomes "a.b.pdf", "data" becomes "data.pdf" and
        /// ".csv" becomes ".pdf".
        /// </summary>
        private static string GetPdfFileName(string filename)
        {
            int lastDotIndex = filename.LastIndexOf('.');
            if (lastDotIndex != -1) filename = filename.Substring(0, lastDotIndex);

            return filename + ".pdf";
        }

        /// <summary>
        /// Reads the file column by column into temporary lists and then transposes them into rows
        /// in _data. An empty file leaves both the header list and _data empty.
        /// </summary>
        private void LoadCsvData(string filePath)
        {
            _columnNames = new List<string>();
            List<List<string>> columns = new List<List<string>>(); // Spalten-basierte Datenstruktur

            try
            {
                // ISO-8859-1 maps each byte to one character, so bytes from any other encoding
                // still decode without errors but may show the wrong letters.
                Encoding encoding = Encoding.GetEncoding("ISO-8859-1");

                using (StreamReader sr = new StreamReader(File.OpenRead(filePath), encoding))
                {
                    if (!sr.EndOfStream)
                    {
                        // Erste Zeile = Header
                        var headerLine = sr.ReadLine() ?? "";
                        // Header names are split but never passed through CleanString, so the
                        // later lookups such as "Nettobetrag" only match headers written without
                        // quotes.
                        _columnNames = headerLine.Split(';').ToList();

                        // Spalten-Listen für jede Spalte vorbereiten
                        foreach (var _ in _columnNames)
                            columns.Add(new List<string>());
                    }

                    while (!sr.EndOfStream)
                    {
                        var row = sr.ReadLine() ?? "";
                        var columnsInRow = row.Split(';');

                        // Falls eine Zeile weniger Spalten hat → auffüllen
                        if (columnsInRow.Length != _columnNames.Count)
                        {
                            // Resize pads short rows with nulls that the loop turns into "", and
                            // cuts long rows. Example: a 5-column header and the row "a;b" give a,
                            // b, "", "", "".
                            Array.Resize(ref columnsInRow, _columnNames.Count);
                            for (int i = 0; i < columnsInRow.Length; i++)
                                columnsInRow[i] ??= "";
                        }

                        // Spaltenweise einsortieren
                        for (int i = 0; i < columnsInRow.Length; i++)
                            columns[i].Add(columnsInRow[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so in directory mode the first unreadable file ends
                // the whole run and no later files are converted.
                Console.WriteLine("Fehler beim Lesen der Datei: " + ex.Message);
                throw;
            }

            // Daten im Row-Format speichern
            _data = new List<List<string>>();
            // Because of the padding, every column list has the same length, so the first column's
            // count is the number of data rows.
            if (columns.Count > 0)
            {
                for (int rowIndex = 0; rowIndex < columns[0].Count; rowIndex++)
                {
                    var row = new List<string>();
                    for (int colIndex = 0; colIndex < columns.Count; colIndex++)
                    {
                        // feste Anführungszeichen am String entfernen am Start und Ende
                        string cleanedValue = CleanString(columns[colIndex][rowIndex]);
                        row.Add(cleanedValue);
                    }
                    _data.Add(row);
                }
            }
        }

        /// <summary>
        /// Trim removes every leading and trailing double quote but keeps inner ones: "\"12,50\""
        /// becomes 12,50.
        /// </summary>
        private static string CleanString(string input)
        {
            return input.Trim('"');
        }

        /// <summary>
        /// Builds one PDF from the current _columnNames and _data. Removals are applied to local
        /// copies, so the loaded data stays intact.
        /// </summary>
        private void GeneratePdf(string path)
        {
            List<string> headers = new List<string>(_columnNames);   // Header (Spaltennamen)
            List<List<string>> rows = _data.Select(row => new List<string>(row)).ToList();  // Kopie der Zeilen

            // The Arial file must exist at this fixed Windows path; it is referenced with CP1252
            // encoding and not embedded in the PDF.
            BaseFont baseFont = BaseFont.CreateFont(@"c:\windows\fonts\arial.ttf", BaseFont.CP1252, BaseFont.NOT_EMBEDDED); // Arial statt Helvetica, da Helvetica keine € unterstuetzt.  

            Font headerFont = new Font(baseFont, 8, Font.BOLD);
            Font cellFont = new Font(baseFont, 6, Font.NORMAL);

            // Rotating A4 gives a landscape page, which leaves room for many CSV columns.
            Document doc = new Document(PageSize.A4.Rotate());

            using FileStream stream = new FileStream(path, FileMode.Create);
            PdfWriter writer = PdfWriter.GetInstance(doc, stream);
            doc.Open();

            string logoPath = RechnungsManager_V2.Configuration.AppSettings.Instance.LogoPath;

            if (System.IO.File.Exists(logoPath)) {
                iTextSharp.text.Image logo = iTextSharp.text.Image.GetInstance(logoPath);
                logo.ScaleToFit(80, 80);
                // The image is placed at an absolute position 1.3 times its scaled height below
                // the top edge, for example 104 points for an 80-point logo, so it does not push
                // the flowing content.
                logo.SetAbsolutePosition(doc.LeftMargin, doc.PageSize.Height - Convert.ToInt32(logo.ScaledHeight * 1.3));
                doc.Add(logo);
            }

            // Titeldruck
            Font font = new Font(Font.FontFamily.TIMES_ROMAN, 22);
            Paragraph title = new Paragraph("Anhang zur Rechnung", font) { Alignment = Element.ALIGN_CENTER };
            doc.Add(title);
            doc.Add(new Paragraph(" "));
            doc.Add(new Paragraph(" "));

            int issueMarkerIndex = headers.IndexOf("Issue Marker");
            if (issueMarkerIndex != -1) headers.RemoveAt(issueMarkerIndex);
            
            int belegNrIndex = headers.IndexOf("Beleg-Nr.");
            // The Beleg-Nr. cell is removed from every row copy and from the header list at the
            // same index, which keeps the data aligned with the headers; rows too short to have
            // that cell are left alone.
            if (belegNrIndex != -1)
            {
                foreach (var row in rows)
                {
                    if (belegNrIndex < row.Count)
                        row.RemoveAt(belegNrIndex);
                }

                headers.RemoveAt(belegNrIndex);
            }

            // The column count comes from the header list after the removals.
            PdfPTable table = new PdfPTable(headers.Count) { WidthPercentage = 100 };

            // The widths are relative weights. Example: with four columns where one is "Land" at
            // 0.4, that column gets 0.4/3.4 of the table width.
            float[] columnWidths = new float[headers.Count];
            for (int i = 0; i < headers.Count; i++)
                columnWidths[i] = 1f;

            SetColumnWidthIfPresent(headers, columnWidths, "Gewicht", 0.65f);
            SetColumnWidthIfPresent(headers, columnWidths, "Rechnungsdatum", 1.1f);
            SetColumnWidthIfPresent(headers, columnWidths, "Nettobetrag", 0.8f);
            SetColumnWidthIfPresent(headers, columnWidths, "Land", 0.4f);

            // SetWidths needs exactly one entry per table column; this holds because both the
            // array and the table are sized from headers.Count.
            table.SetWidths(columnWidths);

            // The header cells must be the table's first row before CustomPageEventHelper is
            // built, because its constructor copies table.Rows[0].
            foreach (var header in headers)
                table.AddCell(new PdfPCell(new Phrase(header, headerFont)));

            writer.PageEvent = new CustomPageEventHelper(table, headerFont, columnWidths);


            // These indexes refer to the reduced header list; -1 for a missing header never equals
            // a loop index, so no cell is right-aligned for it.
            int nettobetragIndex = headers.IndexOf("Nettobetrag");
            int abrGewichtIndex = headers.IndexOf("Abr.- Gewicht kg");
            foreach (var row in rows)
            {
                // Cells beyond the header count are not added, so each row contributes at most one
                // cell per column.
                for (int i = 0; i < row.Count && i < headers.Count; i++)
                {
                    string cellContent = row[i];
                    if (i == nettobetragIndex)
                    {
                        // Net amounts are normalised and right-aligned, and weight cells are
                        // right-aligned as well, so numbers line up in their columns.
                        cellContent = EditNettobetrag(cellContent);
                        PdfPCell nettoCell = new PdfPCell(new Phrase(cellContent, cellFont)) { HorizontalAlignment = Element.ALIGN_RIGHT };
                        table.AddCell(nettoCell);
                    }

                    else if (i == abrGewichtIndex)
                    {
                        PdfPCell abrGewichtCell = new PdfPCell(new Phrase(cellContent, cellFont)) { HorizontalAlignment = Element.ALIGN_RIGHT };
                        table.AddCell(abrGewichtCell);
                    }
                    else
                    {
                        table.AddCell(new PdfPCell(new Phrase(cellContent, cellFont)));
                    }
                }
            }

            // Closing the document fires OnCloseDocument, which writes the final page count into
            // the footer template.
            doc.Add(table);
            doc.Close();
        }

        /// <summary>
        /// Changes only the first column whose name matches exactly; if the name is absent, the
        /// default weight of 1 stays.
        /// </summary>
        private static void SetColumnWidthIfPresent(List<string> columnNames, float[] columnWidths, string columnName, float width)
        {
            int index = columnNames.IndexOf(columnName);

            if (index != -1) columnWidths[index] = width;
        }

        /// <summary>
        /// Drops one trailing €, parses the rest with the current culture and formats it with two
        /// decimals plus " €". Under a German culture, "12,5€" becomes "12,50 €". Text that does
        /// not parse is returned without its €.
        /// </summary>
        private static string EditNettobetrag(string cellContent)
        {
            // Euro Zeichen weg
            if (!string.IsNullOrEmpty(cellContent) && cellContent.EndsWith('€')) cellContent = cellContent[..^1];

            if (double.TryParse(cellContent, out double result))
            {
                cellContent = result.ToString("0.00") + " €";
            }

            return cellContent;
        }
    }

    /// <summary>
    /// Draws on each page that iTextSharp reports: a copy of the header row at the page start, and
    /// a right-aligned page counter at the page end.
    /// </summary>
    class CustomPageEventHelper : PdfPageEventHelper
    {
        private readonly PdfPTable _headerTable;
        private readonly BaseFont _footerBaseFont;
        private PdfTemplate _totalPagesTemplate; // Platzhalter für die Gesamtseitenzahl
        private int _lastPageNumber; // Speichert die letzte Seitenzahl

        /// <summary>
        /// Fixed width in points reserved for the total page number.
        /// </summary>
        private const float TemplateWidth = 30f;

        /// <summary>
        /// Rebuilds the header row from the body table's first row as plain text cells in the given
        /// font, using the same width array. Only the cell text is copied.
        /// </summary>
        public CustomPageEventHelper(PdfPTable table, Font font, float[] columnWidths)
        {
            _headerTable = new PdfPTable(table.NumberOfColumns)
            {
                WidthPercentage = table.WidthPercentage,
                LockedWidth = table.LockedWidth
            };

            _headerTable.SetTotalWidth(columnWidths);

            foreach (PdfPCell cell in table.Rows[0].GetCells())
            {
                _headerTable.AddCell(new PdfPCell(new Phrase(cell.Phrase.Content, font)));
            }

            _footerBaseFont = font.BaseFont;
        }

        /// <summary>
        /// Adds the header copy as the first content of every page that starts while this handler
        /// is registered.
        /// </summary>
        public override void OnStartPage(PdfWriter writer, Document document)
        {
            document.Add(_headerTable);
        }

        /// <summary>
        /// A single shared template is created on the first page end and placed on every page, so
        /// filling it once at close shows the total everywhere.
        /// </summary>
        public override void OnEndPage(PdfWriter writer, Document document)
        {
            Font footerFont = new Font(_footerBaseFont, 8, Font.NORMAL);

            if (_totalPagesTemplate == null)
            {
                // Vorab-Template für die Gesamtseitenzahl erstellen (reserviert feste Breite)
                _totalPagesTemplate = writer.DirectContent.CreateTemplate(TemplateWidth, 12f);
            }

            // On landscape A4 (842 × 595) with 36-point margins, the footer is at x = 842 − 36 −
            // 30 = 776 and y = 26.
            float xPosition = document.PageSize.Width - document.RightMargin - TemplateWidth;
            float yPosition = document.BottomMargin - 10;

            // Seitenzahl einfügen
            ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_RIGHT,
                new Phrase($"Seite {writer.PageNumber} von", footerFont), xPosition, yPosition, 0);

            // Template für die Gesamtseitenzahl an derselben Stelle einfügen
            writer.DirectContent.AddTemplate(_totalPagesTemplate, xPosition, yPosition);

            // Speicher die letzte Seitenzahl
            _lastPageNumber = writer.PageNumber;
        }

        /// <summary>
        /// Writes the stored total into the shared template once; if no page end ever occurred, the
        /// template is null and nothing is written.
        /// </summary>
        public override void OnCloseDocument(PdfWriter writer, Document document)
        {
            // Fügt die Gesamtseitenzahl am Ende bei der entsprechenden Seite ein
            if (_totalPagesTemplate != null)
            {
                Font footerFont = new Font(_footerBaseFont, 8, Font.NORMAL);
                ColumnText.ShowTextAligned(_totalPagesTemplate, Element.ALIGN_LEFT,
                    new Phrase(" " + _lastPageNumber.ToString(), footerFont), 0, 0, 0);
            }
        }
    }
}
