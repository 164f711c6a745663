using RechnungsManager_V2.ConvertRechnungen;
using RechnungsManager_V2.DimensionenManager;
using RechnungsManager_V2.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RechnungsManager_V2.Services
{
    // Basisklasse für den Import von Paketpost- und Parcel-Casa-Rechnungen.
    //
    // Diese Klasse kapselt die gemeinsame Logik beider Dienstleistungen: CSV-Dateien
    // einlesen, die Inhalte aufbereiten und daraus Rechnungen bauen. Die
    // dienstleistungsspezifischen Spalten und Berechnungen liefern die Unterklassen.
    public abstract class PaketCsvConverterBase
    {
        private readonly Action<int>? progressCallback;
        protected readonly string year;
        protected readonly ObservableCollection<CSVFile> files;
        protected readonly string outputPath;

        protected readonly bool insertDatabase;
        protected readonly bool editPriceManually;
        protected readonly bool editData;

        protected List<string> _columnNames = [];
        protected List<List<string>> _data = [];
        protected List<List<string>> _editedData = [];
        protected readonly List<Rechnung> _rechnungen = [];
        protected List<RenvetraKunde> _kunden = [];
        protected List<Zusatzleistung> _zusatzLeistungNichtFuerKunden = [];

        // Wird vom Editor-Fenster gesetzt, sobald der Benutzer den CSV-Import
        // abbricht. Damit werden weitere Dateien nicht mehr verarbeitet.
        protected bool _stopImport = false;

        protected int _fileCounter = 0;

        // Die Abweichungen landen im Abschluss als xlsx-Datei.
        protected readonly RohbetragsKontrolleService _rohbetragsKontrolle = new();

        protected PaketCsvConverterBase(string year, ObservableCollection<CSVFile> files, string outputPath, bool insertDatabase, bool editPriceManually, Action<int>? progressCallback, bool editData)
        {
            this.progressCallback = progressCallback;
            this.year = year;
            this.files = files;
            this.outputPath = outputPath;
            this.insertDatabase = insertDatabase;
            this.editPriceManually = editPriceManually;
            this.editData = editData;
        }

        // Besitzer der Fenster, die über diesen Converter erstellt werden
        // (LiveRechnungsEditor und KundenZuordnungWindow).
        // Ohne gesetztes bzw. geladenes Besitzerfenster werden diese
        // Fenster als eigenständige Top-Level-Fenster angezeigt.
        public Window? OwnerWindow { get; set; }

        protected abstract int PaketServiceId { get; }

        public int getPaketServiceID()
        {
            return PaketServiceId;
        }

        public string getYear()
        {
            return year;
        }

        // Führt die Konvertierung durch.
        // Diese Methode geht alle CSV-Dateien aus "files" durch, liest sie ein und
        // übergibt sie der dienstleistungsspezifischen Bearbeitung.
        public void Convert()
        {
            foreach (var csvFile in files)
            {
                try
                {
                    // The counter is never reset. It also serves as the file-name prefix in
                    // WriteCsv, which separates the output files of different input files.
                    _fileCounter++;
                    LoadCsvData(csvFile);

                    EditFile();

                    // The break comes before the status is set, so a cancelled file stays
                    // unfinished and the remaining files are skipped. The deviation file is still
                    // written after the loop.
                    if (_stopImport)
                        break;

                    csvFile.Status = true;

                    // Example: with 3 files, the second file gives 100 / 3 * 2 = 66.67, which is
                    // rounded to 67. The counter also counts files that failed, so later progress
                    // values stay aligned with the position in the list.
                    short progress = System.Convert.ToInt16((100 / (double)files.Count()) * _fileCounter);

                    // Fortschritt im Hauptformular anzeigen.
                    progressCallback?.Invoke(progress);

                }
                catch
                {
                    // Any exception thrown while handling one file marks only that file as
                    // invalid; the loop then continues with the next file.
                    csvFile.setError(ErrorCode.INVALID_CSV);
                    Console.WriteLine("Fehler beim Verarbeiten der Datei");
                }
            }

            // Schreibt die Rohbetrags-Abweichungsdatei.
            _rohbetragsKontrolle.CreateXlsx(outputPath);
        }

        // Produkt-Datei einlesen.
        //
        // Die Datei wird als Text eingelesen, indem jede Zeile am Semikolon in
        // Spalten geteilt wird — die erste Zeile ist die Kopfzeile mit den
        // Spaltennamen.
        private void LoadCsvData(CSVFile file)
        {
            // These are reset for every file, so a file that fails to load leaves no rows from the
            // previous one.
            _columnNames = [];
            _data = [];

            try
            {
                // Encoding festlegen.
                Encoding encoding = Encoding.GetEncoding("ISO-8859-1");
                using StreamReader reader = new StreamReader(File.OpenRead(file.Path), encoding);

                if (!reader.EndOfStream)
                {
                    string headerLine = reader.ReadLine() ?? "";
                    _columnNames = headerLine.Split(';').ToList();

                    // The data is kept column by column, with one list per header name. An empty
                    // header line still yields one column.
                    foreach (var _ in _columnNames)
                        _data.Add(new List<string>());
                }

                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine() ?? "";
                    string[] values = line.Split(';');

                    if (values.Length != _columnNames.Count)
                    {
                        // Rows shorter than the header are padded with empty strings and longer
                        // rows are cut to the header width. This keeps every column list the same
                        // length, which DatenUmschiften and ValueAt rely on. Example: a 5-column
                        // header and the line "a;b" give a, b, "", "", "".
                        Array.Resize(ref values!, _columnNames.Count);
                        for (int i = 0; i < values.Length; i++)
                            values[i] ??= "";
                    }

                    for (int i = 0; i < values.Length; i++)
                        _data[i].Add(NormalizeScientificNotation(values[i]));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler beim Lesen der Datei: " + ex.Message);
                throw;
            }
        }

        // Excel formatiert sehr lange Zahlen wie Paketnummern beim CSV-Export
        // teils in Exponentialschreibweise (z. B. 2,12006E+17).
        // Die Exponentialschreibweise wird hier auf die ganze Zahl
        // zurückgerechnet.
        private static readonly Regex ScientificNotationRegex = new(
            @"^\s*""?(\d+(?:[,.]\d+)?)[eE]\+?(\d+)""?\s*$",
            RegexOptions.Compiled);

        private static string NormalizeScientificNotation(string value)
        {
            Match match = ScientificNotationRegex.Match(value);
            if (!match.Success)
                return value;

            string mantissaPart = match.Groups[1].Value.Replace(',', '.');
            string exponentPart = match.Groups[2].Value;

            if (!decimal.TryParse(mantissaPart, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal mantissa))
                return value;
            // Example: "2,12006E+17" gives mantissa 2.12006 and exponent 17, so the result is
            // "212006000000000000". Digits that Excel dropped on export come back only as zeros.
            if (!int.TryParse(exponentPart, out int exponent) || exponent > 18)
                return value;

            for (int i = 0; i < exponent; i++)
                mantissa *= 10m;

            // Truncate drops any fraction left when the exponent is smaller than the number of
            // mantissa decimals. Example: "1,25E+1" gives "12".
            return decimal.Truncate(mantissa).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only leading and trailing quotes are removed; quotes inside the value stay.
        /// </summary>
        protected static string CleanString(string input) => input.Trim('"');

        protected void CleanData()
        {
            for (int i = 0; i < _data.Count; i++)
                for (int j = 0; j < _data[i].Count; j++)
                    _data[i][j] = CleanString(_data[i][j]);
        }

        // Die Datenliste drehen.
        // Aus den nach Spalten gruppierten Daten werden Zeilen gemacht, sodass jeder
        // Paketdatensatz in einer eigenen Liste steht und später ein-
        // deutig den Rechnungen zugeordnet werden kann.
        protected void DatenUmschiften()
        {
            // Requires at least one column. All columns have the same length, so the first
            // column's count is the row count. Rows are appended to _editedData.
            for (int j = 0; j < _data[0].Count; j++)
            {
                var row = new List<string>();
                for (int i = 0; i < _data.Count; i++)
                    row.Add(_data[i][j]);
                _editedData.Add(row);
            }
        }

        protected static string GetMonth(string date)
        {
            // Expects "dd.MM.yyyy" and returns the "MM" part; without a dot the result is empty.
            string[] parts = date.Split('.');
            return parts.Length >= 2 ? parts[1] : "";
        }

        protected double GetZonePrice(string land, double nettobetrag, string forYear, double weight = 0, string SLand = "")
        {
            int zoneID = DatabaseService.Instance.GetLandZone(land, PaketServiceId, forYear);

            // Without a zone (-1), the net amount is returned unchanged.
            if (zoneID == -1)
                return nettobetrag;

            return DatabaseService.Instance.GetZonePrice(zoneID, nettobetrag, PaketServiceId, forYear, weight, SLand);
        }

        protected bool PrepareEditedData()
        {
            if (_data.Count == 0)
            {
                Console.WriteLine("Keine Daten vorhanden");
                return false;
            }

            // _rechnungen is readonly and is cleared in place; the other per-file lists start
            // empty for every file.
            _editedData = [];
            _rechnungen.Clear();
            _kunden.Clear();
            _zusatzLeistungNichtFuerKunden.Clear();

            // Quotes are stripped before the database insert, so original invoices are stored
            // without them.
            CleanData();

            // Original invoices are stored even when editData is false. Returning false then tells
            // the caller to skip any further processing.
            if (insertDatabase)
                InsertDatabaseOriginalRechnung();

            if (!editData)
                return false;

            DatenUmschiften();
            return true;
        }

        // Die Summe der urspruenglichen Original-Rechnungsbetraege (ohne Vorfinanzierungskosten).
        protected double GetGesamtBetragOriginal()
        {
            // Placeholders add 0 here. Pre-financing costs are skipped only on parcel-linked
            // add-ons; add-ons without a parcel had them filtered out in BuildRechnungen.
            double gesamtbetrag = 0;
            foreach (var rechnung in _rechnungen)
            {
                gesamtbetrag += rechnung.OriginalBetrag;

                foreach (var zusatzleistung in rechnung.ZusatzLeistungen)
                {
                    if (VorfinanzierungsKosten.Contains(zusatzleistung.ProductNo))
                        continue;

                    gesamtbetrag += zusatzleistung.Preis;
                }
            }

            for (int i = 0; i < _zusatzLeistungNichtFuerKunden.Count; i++)
                gesamtbetrag += _zusatzLeistungNichtFuerKunden[i].Preis;

            return gesamtbetrag;
        }

        // Ob ein Artikel als einzelne Position auf der Kundenrechnung erscheint.
        protected virtual bool PositionIsVisible(int artikelnummer)
        {
            return true;
        }

        protected void AddZusatzleistungToRechnung(string parcelNumber, Zusatzleistung zusatzleistung)
        {
            // Only the first invoice with this parcel number receives the add-on service.
            var rechnung = _rechnungen.FirstOrDefault(r => r.Paketnummer == parcelNumber);
            rechnung?.ZusatzLeistungen.Add(zusatzleistung);
        }

        // Rechnungen und Zusatzleistungen erstellen.
        // Jede Zeile des CSV, die ein Paket enthält, wird als Rechnung gespeichert;
        // Zusatzleistungen werden mit der entsprechenden Rechnung verknüpft.
        protected void BuildRechnungen()
        {
            // Pakete als Rechnungen anlegen (Paketnummer mit mehr als 2 Zeichen).
            int productNrIndex = _columnNames.IndexOf(ProductNoColumn);
            // IndexOf returns -1 if the header lacks the column, and the row access below then
            // throws.
            int parcelIndex = _columnNames.IndexOf(ParcelNoColumn);
            // Every parcel is created before the second pass. This lets add-on services attach to
            // their invoice regardless of row order in the file.
            for (int i = 0; i < _editedData.Count; i++)
            {
                // Convert.ToInt32 throws for empty or non-numeric product numbers and for values
                // outside the Int32 range.
                int artikelnummer = System.Convert.ToInt32(_editedData[i][productNrIndex]);
                string paketnummer = _editedData[i][parcelIndex];
                // Parcel numbers of two characters or fewer count as not linked to a parcel; the
                // third pass handles them.
                if (paketnummer.Count() > 2 && IsPaket(artikelnummer, paketnummer))
                {
                    Rechnung? rechnung = CreateRechnungFromRow(i);
                    if (rechnung != null)
                    {
                        _rechnungen.Add(rechnung);
                    }
                }
            }

            for (int i = 0; i < _editedData.Count; i++)
            {
                string parcelNumber = _editedData[i][parcelIndex];
                int artikelnummer = System.Convert.ToInt32(_editedData[i][productNrIndex]);
                if (parcelNumber.Count() > 2 && !IsPaket(artikelnummer, parcelNumber))
                {
                    Zusatzleistung zusatzleistung = CreateZusatzleistungFromRow(i);
                    zusatzleistung.VisibleOnCustomerInvoice = PositionIsVisible(artikelnummer);

                    // A placeholder is created only once per parcel number. Later add-on rows for
                    // the same number find it and attach to it. If CreateRechnungFromRow returns
                    // null, the add-on service is not attached to any invoice.
                    if (_rechnungen.All(r => r.Paketnummer != parcelNumber))
                    {
                        // Gibt es zur Paketnummer noch keine Rechnung, wird ein
                        // Platzhalter-Rechnung-Eintrag erstellt, um die
                        // Zusatzleistung dennoch zu erfassen. Die Kosten der Rechnung werden auf 0 gesetzt.
                        Rechnung? rechnung = CreateRechnungFromRow(i);
                        if (rechnung != null)
                        {
                            // Both amounts are zero, so the placeholder adds nothing to
                            // GetGesamtBetragOriginal or to the customer total.
                            rechnung.OriginalBetrag = 0;
                            rechnung.Nettobetrag = 0;
                            rechnung.IstPlatzhalter = true;
                            rechnung.Bezeichnung = "Platzhalter-Paket nur zur Erfassung von Zusatzleistungen";
                            _rechnungen.Add(rechnung);
                        }
                    }
                    AddZusatzleistungToRechnung(parcelNumber, zusatzleistung);
                }
            }

            // Zusätzliche Leistung, die nicht an ein Paket geknüpft ist.
            for (int i = 0; i < _editedData.Count; i++)
            {
                string paketnummer = _editedData[i][parcelIndex];
                int artikelnummer = System.Convert.ToInt32(_editedData[i][productNrIndex]);
                if (paketnummer.Count() <= 2)
                {
                    // Rows without a parcel number from any other service are ignored.
                    if (PaketServiceId == (int)PackageProduct.Paketpost)
                    {
                        // VorfinanzierungsKosten werden hier nicht übernommen.
                        if (!VorfinanzierungsKosten.Contains(artikelnummer))
                            _zusatzLeistungNichtFuerKunden.Add(CreateZusatzleistungFromRow(i));
                    }
                    else if (PaketServiceId == (int)PackageProduct.ParcelCasa)
                    {
                        // Artikel 2100088003 wird hier nicht übernommen.
                        if (artikelnummer != 2100088003)
                            _zusatzLeistungNichtFuerKunden.Add(CreateZusatzleistungFromRow(i));
                    }
                }
            }
        }

        protected abstract void EditFile();

        // Wird von BuildRechnungen() aufgerufen, um zu entscheiden, ob eine Zeile in editedData ein Paket darstellt.
        protected abstract bool IsPaket(int artikelnummer, string paketnummer);

        // Erstellt eine Rechnung aus einem Daten-Index (einzelne Zeile im übersetzten Datensatz).
        protected abstract Rechnung? CreateRechnungFromRow(int index);

        // Erstellt eine Zusatzleistung aus einem Daten-Index.
        protected abstract Zusatzleistung CreateZusatzleistungFromRow(int index);

        protected abstract string ProductNoColumn { get; }
        protected abstract string ParcelNoColumn { get; }

        protected abstract long[] VorfinanzierungsKosten { get; }

        protected abstract string[] OutputColumnNames { get; }
        protected abstract string FormatOutputLine(long kundennummer, Rechnung rechnung, string bezeichnung, double preis);

        // Beträge in der Kundenrechnung: auf zwei Stellen gerundet, mit deutschem Dezimalkomma.
        protected static string FormatBetrag(double betrag) =>
            Math.Round(betrag, 2, MidpointRounding.AwayFromZero).ToString("F2", new CultureInfo("de-DE"));

        // Die Summe der Zuschläge, die nicht Teil der ursprünglichen Rechnungsbeträge sind.
        protected virtual double GetGesamtBetragZuschlag() => 0;

        protected virtual string? BuildZuschlagFooterLine() => null;

        // CSV-Datei erstellen und gleich für die Erstellung von PDFs aufrufen.
        // Ist bereits eine Datei mit selbem Namen vorhanden, wird dem Dateinamen
        // ein Zähler vorangestellt.
        protected void WriteCsv(List<Rechnung> rechnungen, long kundennummer = -1)
        {
            if (rechnungen.Count == 0)
            {
                Console.WriteLine("Keine Rechnungen vorhanden");
                return;
            }

            double gesamtbetrag = 0;

            // The total counts exactly what the loop below writes: shown invoices plus their
            // visible add-on services.
            foreach (var r in rechnungen.Where(r => r.KundenRechnungAnzeigen))
            {
                gesamtbetrag += r.Nettobetrag;
                gesamtbetrag += r.ZusatzLeistungen.Where(z => z.VisibleOnCustomerInvoice).Sum(z => z.Preis);
            }

            try
            {
                // -1 means no customer number was passed in. The first invoice then decides the
                // number for the whole file. If the lookup also returns -1, its Gepard customer
                // number is used directly.
                if (kundennummer == -1)
                    kundennummer = DatabaseService.Instance.GetKundennummerMerk(rechnungen[0].GepardKundennummer, PaketServiceId);

                if (kundennummer == -1)
                {
                    Console.WriteLine("Kundennummer nicht gefunden");
                    kundennummer = rechnungen[0].GepardKundennummer;
                }

                string month = GetMonth(rechnungen[0].BelegDatum);
                // Example: "2_03_12345.csv". If it exists, the name becomes "1_2_03_12345.csv",
                // then "2_2_03_12345.csv", and so on.
                string csvDatei = Path.Combine(outputPath, $"{_fileCounter}_{month}_{kundennummer}.csv");
                int suffix = 1;
                while (File.Exists(csvDatei))
                {
                    csvDatei = Path.Combine(outputPath, $"{suffix}_{_fileCounter}_{month}_{kundennummer}.csv");
                    suffix++;
                }

                // UTF-8 is written with a byte order mark, while the input is read as ISO-8859-1.
                using (StreamWriter writer = new StreamWriter(csvDatei, false, new UTF8Encoding(true)))
                {
                    writer.WriteLine(string.Join(";", OutputColumnNames));

                    foreach (Rechnung rechnung in rechnungen)
                    {
                        if (!rechnung.KundenRechnungAnzeigen)
                            continue;

                        // A placeholder line is left out only if its net amount is still
                        // practically zero. The 0.0001 tolerance absorbs double rounding, so a
                        // placeholder whose amount was changed is still printed.
                        if (!rechnung.IstPlatzhalter || !(Math.Abs(rechnung.Nettobetrag) < 0.0001))
                            writer.WriteLine(FormatOutputLine(kundennummer, rechnung, rechnung.Bezeichnung, rechnung.Nettobetrag));

                        foreach (Zusatzleistung zusatzleistung in rechnung.ZusatzLeistungen.Where(z => z.VisibleOnCustomerInvoice))
                            writer.WriteLine(FormatOutputLine(kundennummer, rechnung, zusatzleistung.Name, zusatzleistung.Preis));
                    }

                    string? zuschlagLine = BuildZuschlagFooterLine();
                    if (zuschlagLine != null)
                        writer.WriteLine(zuschlagLine);

                    writer.WriteLine();
                    // Five empty fields put the total in the sixth column. Surcharges are added
                    // here even though their footer line is optional.
                    writer.WriteLine($";;;;;{FormatBetrag(gesamtbetrag + GetGesamtBetragZuschlag())}");
                }

                // The PDF is built only after the using block has closed the writer, so the file
                // is complete on disk.
                PdfConverter pdfCsv = new(csvDatei, outputPath, null);
                pdfCsv.ProcessAllPdf();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler beim Schreiben der Datei: " + ex.Message);
                throw;
            }
        }

        // Die Daten in der Datenbank speichern.
        // Hier werden für jede Zeile in der CSV-Datei eine OriginalRechnung erstellt
        // und in der Datenbank gespeichert.
        private void InsertDatabaseOriginalRechnung()
        {
            if (_data.Count == 0)
            {
                Console.WriteLine("Keine Daten vorhanden");
                return;
            }

            List<OriginalRechnung> originalRechnungen = new List<OriginalRechnung>();

            // A row that fails is logged and skipped; all other rows are still imported.
            for (int i = 0; i < _data[0].Count; i++)
            {
                try
                {
                    OriginalRechnung o = CreateOriginalRechnungFromRow(i);
                    originalRechnungen.Add(o);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Fehler beim Importieren der Originalrechnung in Zeile {i}: {ex.Message}");
                }

            }

            DatabaseService.Instance.ImportOriginalRechnung(originalRechnungen, PaketServiceId);
        }

        protected abstract OriginalRechnung CreateOriginalRechnungFromRow(int index);

        protected string ValueAt(string column, int row)
        {
            int idx = _columnNames.IndexOf(column);
            // Throws for an unknown column or for a row past the end of that column.
            if (idx < 0 || row >= _data[idx].Count)
                throw new IndexOutOfRangeException(column + " Index ausserhalb des Bereichs");
            return _data[idx][row];
        }

        // Zeigt den LiveRechnungsEditor an und wartet, bis er geschlossen wird.
        protected void ShowLiveRechnungsEditor(LiveRechnungsEditor editor)
        {
            // The override cursor, for example a wait cursor, is cleared while the editor is open
            // and restored afterwards.
            Cursor? previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = null;
            if (editor.TryStart())
            {
                // PushFrame runs a nested message loop. Convert waits here until the editor
                // closes, while the UI keeps handling input. If TryStart fails, the method returns
                // without stopping the import.
                DispatcherFrame frame = new();
                // The handler is attached before Show so no close event is missed. It is the only
                // place that ends the nested frame.
                editor.Closed += (sender, e) =>
                {
                    // Abbrechen und Fehler in den Rechnungen stoppen den gesamten Import.
                    if (editor.HasError || editor.ClosedByUser)
                        _stopImport = true;

                    frame.Continue = false;
                };

                // Das Hauptfenster wird nur als Besitzer gesetzt, wenn es geladen ist;
                // sonst erscheint der Editor als eigenständiges Top-Level-Fenster.
                if (OwnerWindow != null && OwnerWindow.IsLoaded)
                    editor.Owner = OwnerWindow;

                editor.Show();
                Dispatcher.PushFrame(frame);
            }

            Mouse.OverrideCursor = previousCursor;
        }

        protected void createKunden()
        {
            List<Rechnung> nichtGefunden = [];

            // Standardkunde für Pakete, die keinem Kunden zugeordnet werden.
            RenvetraKunde standartKunde = new("0", "-1");
            _kunden.Add(standartKunde);

            // Parcel numbers that do not parse as long are left out of the server query. Their
            // invoices fail TryParse below and take the fallback path.
            var paketnummern = _rechnungen
                .Select(r => long.TryParse(r.Paketnummer?.Trim(), out long nr) ? nr : (long?)null)
                .Where(nr => nr.HasValue)
                .Select(nr => nr!.Value);

            var mapping = ServerDatabaseService.Instance.GetKundenFromPaketnummern(paketnummern);

            foreach (var rechnung in _rechnungen)
            {
                // A mapping entry counts only if its second value parses as long; otherwise the
                // invoice is treated as not found.
                if (!long.TryParse(rechnung.Paketnummer?.Trim(), out long paketnummer) ||
                    !mapping.TryGetValue(paketnummer, out var kunde) ||
                    !long.TryParse(kunde.Item2, out _))
                {
                    // Das Paket wurde nicht gefunden oder ist keinem Kunden zugeordnet.
                    // Pakete, deren custref_2 mit '#' beginnt, kommen direkt zum
                    // Standardkunden; alle anderen werden anschliessend zugeordnet.
                    if (rechnung.CustRef2.Trim().StartsWith('#'))
                    {
                        standartKunde.AddRechnung(rechnung);
                    }
                    else
                    {
                        nichtGefunden.Add(rechnung);
                    }
                }
                else
                {
                    AddRechnungToKunde(kunde.Item1, kunde.Item2, rechnung);
                }
            }

            ZuordnenNichtGefundene(nichtGefunden, standartKunde);
        }

        // Fügt für einen (oder erstellt diesen zuerst) Kunden anhand der Account ID
        // eine Rechnung hinzu.
        private void AddRechnungToKunde(string accountId, string renvetraId, Rechnung rechnung)
        {
            RenvetraKunde? kunde = getKunde(accountId);
            // The search matches by account ID, so each account ID maps to at most one customer in
            // _kunden.
            if (kunde == null)
            {
                kunde = new RenvetraKunde(accountId, renvetraId);
                _kunden.Add(kunde);
            }
            kunde.AddRechnung(rechnung);
        }

        // Ordnet die Rechnungen zu, die niemandem zugeordnet sind. Zuerst ueber die
        // Referenzen custref_2 und custref_1, danach ueber die Kandidatensuche
        // (RenvetraKundenMatcher). Bei mehreren Kandidaten entscheidet der Benutzer;
        // ohne Kandidaten gehen die Pakete an den Standardkunden.
        private void ZuordnenNichtGefundene(
            List<Rechnung> nichtGefunden, RenvetraKunde standartKunde)
        {
            // Returning early avoids loading the accounts from the server when nothing needs to be
            // assigned.
            if (nichtGefunden.Count == 0)
                return;

            List<RenvetraAccount> accounts;
            try
            {
                accounts = ServerDatabaseService.Instance.GetAccounts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Accounts konnten nicht geladen werden: " + ex.Message);
                // If the accounts cannot be loaded, every unassigned invoice goes to the standard
                // customer instead of the import failing.
                nichtGefunden.ForEach(standartKunde.AddRechnung);
                return;
            }

            List<Rechnung> ohneAusschluss = new();

            foreach (var rechnung in nichtGefunden)
            {
                // CustRef2 is checked before CustRef1. The first non-empty reference that exactly
                // matches a RenvetraId wins.
                RenvetraAccount? entschieden = new[] { rechnung.CustRef2, rechnung.CustRef1 }
                    .Select(r => r.Trim())
                    .Where(r => r.Length > 0)
                    .Select(r => accounts.FirstOrDefault(a => a.RenvetraId == r))
                    .FirstOrDefault(a => a != null);

                if (entschieden != null)
                {
                    AddRechnungToKunde(entschieden.AccountId, entschieden.RenvetraId, rechnung);
                }
                else
                {
                    ohneAusschluss.Add(rechnung);
                }
            }

            // Candidates are searched once per group, using the first invoice of the group. The
            // result, or the user's choice, then applies to every invoice in that group.
            foreach (var gruppe in ohneAusschluss.GroupBy(RenvetraKundenMatcher.GruppenSchluessel))
            {
                var pakete = gruppe.ToList();
                List<KundenKandidat> kandidaten = RenvetraKundenMatcher.FindeKandidaten(pakete[0], accounts, 10);

                RenvetraAccount? aktiverAccount = null;
                if (RenvetraKundenMatcher.IstEindeutig(kandidaten))
                {
                    // Ein eindeutiger Kandidat wird direkt uebernommen.
                    aktiverAccount = kandidaten[0].Account;
                }
                else if (kandidaten.Count > 0)
                {
                    // If the dialog is cancelled, null is returned and the whole group goes to the
                    // standard customer.
                    aktiverAccount = AskKundenZuordnung(pakete, kandidaten);
                }

                foreach (var rechnung in pakete)
                {
                    if (aktiverAccount != null)
                    {
                        AddRechnungToKunde(aktiverAccount.AccountId, aktiverAccount.RenvetraId, rechnung);
                    }
                    else
                    {
                        standartKunde.AddRechnung(rechnung);
                    }
                }
            }
        }

        private RenvetraAccount? AskKundenZuordnung(List<Rechnung> pakete, List<KundenKandidat> kandidaten)
        {
            // Das Auswahlfenster wird auf dem UI-Thread modal geoeffnet.
            Cursor? previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = null;
            RenvetraAccount? gewaehlt = null;

            // Invoke runs synchronously, so gewaehlt is set before the call returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                KundenZuordnungWindow fenster = new(pakete, kandidaten);
                // Das Hauptfenster wird nur als Besitzer gesetzt, wenn es geladen ist.
                if (OwnerWindow != null && OwnerWindow.IsLoaded)
                    fenster.Owner = OwnerWindow;

                if (fenster.ShowDialog() == true)
                    gewaehlt = fenster.SelectedAccount;
            });

            Mouse.OverrideCursor = previousCursor;
            return gewaehlt;
        }

        // Hilfsfunktion, um die RenvetraKunde für eine gegebene Account ID zu bekommen.
        protected RenvetraKunde? getKunde(string accountID)
        {
            foreach (RenvetraKunde kunde in _kunden)
            {
                if (accountID == kunde.GetAccountID())
                    return kunde;
            }

            return null;
        }
    }

    // Parst Zahlen aus Texten.
    internal static class Parser
    {
        public static long ParseLong(string value, long defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            return long.TryParse(value.Trim(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out long result) ? result : defaultValue;
        }

        public static double ParseDouble(string value, double defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            var normalized = Normalize(value.Trim());

            return double.TryParse(normalized, NumberStyles.Any,
                CultureInfo.InvariantCulture, out double result) ? result : defaultValue;
        }

        public static int ParseInt(string value, int defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            return int.TryParse(value.Trim(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }

        private static string Normalize(string value)
        {
            bool hasComma = value.Contains(',');
            bool hasDot = value.Contains('.');

            // When both separators appear, the dot is taken as the thousands separator and the
            // comma as the decimal separator. Example: "1.234,56" becomes "1234.56" and "12,5"
            // becomes "12.5". A value with only a dot stays as it is, so "1.234" parses as 1.234.
            if (hasComma && hasDot)
                return value.Replace(".", "").Replace(",", ".");

            if (hasComma)
                return value.Replace(",", ".");

            return value;
        }
    }
}
