/*
 * Converts parcel-carrier invoice CSV files, with the constructor's service id choosing the path:
 * 0 means GLS and any other value means DPD. The constructor shows the surcharge inputs for that
 * carrier and fills them from stored user settings. On Loaded it fills the working directories,
 * the price years and the three pricing grids, and any later year change reloads the zone and
 * extra-service grids. Input is one CSV or every CSV in a folder, kept in the observable list that
 * the grid shows and the converter receives. Convert and import both run through RunConversion,
 * which locks the inputs and blocks closing until the synchronous converter returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Models.FolderDialog;
using RechnungsManager_V2.PricingDialogs;
using RechnungsManager_V2.Rechnungen.RechnungsEditor;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.ConvertRechnungen
{
    public partial class ConvertRechnungen : Window
    {
        /// <summary>
        /// Maps working-directory display names to paths; the keys fill the combo box, and
        /// getSelectedWorkingDirectory turns the selected name back into a path.
        /// </summary>
        private Dictionary<string, string> workingDirectorys = new Dictionary<string, string>();

        /// <summary>
        /// One grid row per zone, with the zone's countries joined into a single comma-separated
        /// string.
        /// </summary>
        private sealed class LandZoneRow
        {
            public int Zone { get; set; }
            public string Laender { get; set; } = "";
        }

        private readonly int _paketServiceId;
        private readonly bool _isGls;

        /// <summary>
        /// Shared by the file grid and the converters; after a conversion, Convert_Click counts the
        /// entries whose HasError is set.
        /// </summary>
        private readonly ObservableCollection<CSVFile> _files = new();

        /// <summary>
        /// _filePath and _folderPath exclude each other, since each selection handler clears the
        /// other, so at most one is non-empty.
        /// </summary>
        private string _filePath = "";
        private string _folderPath = "";
        /// <summary>
        /// Set by SelectOutputFolder, or by ImportOriginalData_Click to the input's own location.
        /// </summary>
        private string _outputPath = "";
        /// <summary>
        /// Read by the Closing handler to keep the window open while a conversion runs.
        /// </summary>
        private bool _isConverting;

        public ConvertRechnungen(int paketServiceId)
        {
            _paketServiceId = paketServiceId;
            // Only id 0 selects GLS; every other id takes the DPD branches here and in
            // RunConversion.
            _isGls = paketServiceId == 0;

            InitializeComponent();
            Closing += ConvertRechnungen_Closing;

            FileListGrid.ItemsSource = _files;

            WindowTitle.Text = _isGls ? "GLS-Rechnungen umwandeln" : "DPD-Rechnungen umwandeln";
            Title = _isGls ? "GLS-Rechnungen umwandeln" : "DPD-Rechnungen umwandeln";

            if (_isGls)
            {
                DieselFloaterPanel.Visibility = Visibility.Visible;
                // The stored value is a percentage with 0 as the default; RunConversion divides it
                // by 100 before use.
                DieselFloaterInput.Value = UserSettings.getDBValue("dieselFloater", 0d);
            }
            else
            {
                EnergieZuschlagPanel.Visibility = Visibility.Visible;
                EmergencyFuelPanel.Visibility = Visibility.Visible;
                UnzipButton.Visibility = Visibility.Visible;
                EmergencyFuelSurchargeInput.Value = UserSettings.getDBValue("efs", 0d);
                EnergieZuschlagInput.Value = UserSettings.getDBValue("energiezuschlag", 0d);
            }

            // LoadYears runs before the grid refreshes so that SelectedYear is already set; with
            // no years, the refreshes clear the zone and extra-service grids.
            Loaded += (_, _) =>
            {
                LoadWorkingDirectorys();
                LoadYears();
                RefreshLandZoneGrid();
                RefreshZusatzPreisGrid();
                RefreshKundennummerGrid();
            };

            // Reload grids whenever the year changes.
            YearComboBox.SelectionChanged += (_, _) =>
            {
                RefreshLandZoneGrid();
                RefreshZusatzPreisGrid();
            };
        }

        // ------------------------------------------------------------------
        // Year/working-directory management
        private string SelectedYear => YearComboBox.SelectedItem as string ?? "";

        private void LoadWorkingDirectorys()
        {
            // The dictionary is replaced, not merged, and the last name is preselected, e.g. three
            // names give index 2.
            workingDirectorys = UserSettings.getDBValues<string>("workingDirectory", "");
            var names = new List<string>(workingDirectorys.Keys);
            WorkingDirectoryComboBox.ItemsSource = names;
            if (names.Count > 0)
            {
                WorkingDirectoryComboBox.SelectedIndex = names.Count - 1;
            }
        }

        /// <summary>
        /// Called when the add-directory window closes, so a newly stored directory appears in the
        /// combo box.
        /// </summary>
        private void ReloadWorkingDirectorys()
        {
            workingDirectorys.Clear();
            LoadWorkingDirectorys();
        }

        private string getSelectedWorkingDirectory()
        {
            // No selection or an unknown name gives "", which the file and folder pickers receive
            // as their starting directory.
            return workingDirectorys.TryGetValue(WorkingDirectoryComboBox.SelectedItem as string ?? "", out var path) ? path : "";
        }


        private void LoadYears()
        {
            var years = DatabaseService.Instance.LoadPriceYears(_paketServiceId);
            YearComboBox.ItemsSource = years;
            if (years.Count > 0)
            {
                // Preselects the last year returned by the service; setting SelectedIndex also
                // fires the SelectionChanged handler attached in the constructor.
                YearComboBox.SelectedIndex = years.Count - 1;
            }
        }

        private void RefreshLandZoneGrid()
        {
            if (string.IsNullOrEmpty(SelectedYear))
            {
                LandZoneGrid.ItemsSource = null;
                return;
            }
            // Select's index overload makes the position in the returned sequence the zone number,
            // and empty zones are filtered out afterwards so numbers keep their positions, e.g.
            // [[DE],[],[AT,CH]] gives rows 0 "DE" and 2 "AT, CH".
            var rows = DatabaseService.Instance.GetAllLandZones(_paketServiceId, SelectedYear)
                .Select((laender, zone) => new LandZoneRow { Zone = zone, Laender = string.Join(", ", laender) })
                .Where(r => r.Laender.Length > 0)
                .ToList();
            LandZoneGrid.ItemsSource = rows;
        }

        private void RefreshZusatzPreisGrid()
        {
            if (string.IsNullOrEmpty(SelectedYear))
            {
                ZusatzPreisGrid.ItemsSource = null;
                return;
            }
            ZusatzPreisGrid.ItemsSource = DatabaseService.Instance.GetAllZusatzleistungen(_paketServiceId, SelectedYear);
        }

        private void RefreshKundennummerGrid()
        {
            KundennummerGrid.ItemsSource = DatabaseService.Instance.GetAllKundennummern(_paketServiceId);
        }

        private void AddYear_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddYearWindow(_paketServiceId) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                LoadYears();
                RefreshLandZoneGrid();
                RefreshZusatzPreisGrid();
            }
        }

        private void AddZone_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(SelectedYear))
            {
                MessageBox.Show("Bitte zuerst ein Jahr auswaehlen.");
                return;
            }
            // Passes -1 as the zone, where EditZone_Click passes the selected row's zone number.
            var editor = new EditLandZoneWindow(-1, _paketServiceId, SelectedYear) { Owner = this };
            if (editor.ShowDialog() == true)
            {
                RefreshLandZoneGrid();
            }
        }

        private void EditZone_Click(object sender, RoutedEventArgs e)
        {
            if (LandZoneGrid.SelectedItem is not LandZoneRow row)
            {
                MessageBox.Show("Bitte waehlen Sie eine Zone aus.");
                return;
            }
            // Unlike the add handlers, this refreshes whatever the dialog returns.
            new EditLandZoneWindow(row.Zone, _paketServiceId, SelectedYear) { Owner = this }.ShowDialog();
            RefreshLandZoneGrid();
        }

        private void AddZusatzleistung_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(SelectedYear))
            {
                MessageBox.Show("Bitte zuerst ein Jahr auswaehlen.");
                return;
            }
            var dialog = new AddZusatzleistungWindow(_paketServiceId, SelectedYear) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                RefreshZusatzPreisGrid();
            }
        }

        private void DeleteZusatzleistung_Click(object sender, RoutedEventArgs e)
        {
            if (ZusatzPreisGrid.SelectedItem is not Zusatzleistung zusatz)
            {
                MessageBox.Show("Bitte waehlen Sie eine Zusatzleistung aus.");
                return;
            }
            // Deletes by year, product number and service id right away, with no confirmation.
            DatabaseService.Instance.DeleteZusatzleistung(SelectedYear, zusatz.ProductNo, _paketServiceId);
            RefreshZusatzPreisGrid();
        }

        private void ImportZusatzPreisData_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(SelectedYear))
            {
                MessageBox.Show("Bitte zuerst ein Jahr auswaehlen.");
                return;
            }
            var importer = new ImportZusatzPreisDataWindow(_paketServiceId, SelectedYear) { Owner = this };
            if (importer.ShowDialog() == true)
            {
                RefreshZusatzPreisGrid();
            }
        }

        private void AddKundennummer_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddKundennummerWindow(_paketServiceId) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                RefreshKundennummerGrid();
            }
        }

        private void DeleteKundennummer_Click(object sender, RoutedEventArgs e)
        {
            if (KundennummerGrid.SelectedItem is not Kundennummer kundennummer)
            {
                MessageBox.Show("Bitte waehlen Sie eine Kundennummer aus.");
                return;
            }
            // Deletes by the stored original number for this service; this grid does not depend on
            // the year.
            DatabaseService.Instance.DeleteKundennummer(kundennummer.KundennummerOriginal, _paketServiceId);
            RefreshKundennummerGrid();
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV Files|*.csv",
                Title = "CSV-Datei auswaehlen",
                InitialDirectory = getSelectedWorkingDirectory()
            };

            if (dialog.ShowDialog() == true)
            {
                // Choosing a single file replaces the list with one entry whose size comes from
                // FileInfo.
                _filePath = dialog.FileName;
                _folderPath = "";
                InputPathLabel.Text = _filePath;

                _files.Clear();
                _files.Add(new CSVFile(Path.GetFileName(_filePath), _filePath, new FileInfo(_filePath).Length));
            }
        }

        private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderPickerWindow(getSelectedWorkingDirectory(), "*.csv") { Owner = this, Title = "Eingabe-Ordner auswaehlen" };

            if (dialog.ShowDialog() == true)
            {
                if (dialog.SelectedPath is { } selected)
                {
                    _folderPath = selected;
                    _filePath = "";
                    InputPathLabel.Text = _folderPath;
                    _files.Clear();
                    // GetFiles without a SearchOption reads only the top level, so CSVs in
                    // subfolders are not listed.
                    foreach (var file in Directory.GetFiles(_folderPath, "*.csv"))
                    {
                        _files.Add(new CSVFile(Path.GetFileName(file), file, new FileInfo(file).Length));
                    }
                }
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Opens the item's CSV with its associated application.
            if ((sender as FrameworkElement)?.DataContext is not CSVFile file) return;
            // Checks the file, because it may have been moved or deleted since it was listed.
            if (!File.Exists(file.Path))
            {
                MessageBox.Show("Datei nicht gefunden:\n" + file.Path);
                return;
            }
            // UseShellExecute makes the shell open the file with its associated application
            // instead of starting it as a program.
            Process.Start(new ProcessStartInfo(file.Path) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns false, leaving _outputPath unchanged, when no input is chosen or the folder
        /// dialog is cancelled.
        /// </summary>
        private bool SelectOutputFolder()
        {
            if (string.IsNullOrEmpty(_filePath) && string.IsNullOrEmpty(_folderPath))
            {
                MessageBox.Show("Bitte Datei oder Ordner auswaehlen.");
                return false;
            }

            var dialog = new OpenFolderDialog { Title = "Speicherort waehlen" };
            if (dialog.ShowDialog() == true)
            {
                _outputPath = dialog.FolderName;
                return true;
            }

            MessageBox.Show("Kein Ordner ausgewaehlt.");
            return false;
        }

        private double ParsePercent(string text)
        {
            // Parses invariant-culture text and turns a percentage into a fraction, e.g. "12.5"
            // gives 0.125; unparseable text gives 0.
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value / 100.0 : 0.0;
        }

        private double ParsePercent(double value)
        {
            // Turns a percentage into a fraction, e.g. 7.5 gives 0.075.
            return value / 100.0;
        }

        private void UpdateProgress(int percent)
        {
            // Invoke waits until the UI thread has applied the update, so the converter can report
            // from any thread.
            Dispatcher.Invoke(() =>
            {
                ConvertProgressBar.Value = percent;
                ProgressLabel.Text = $"{percent}%";
            });
        }

        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(SelectedYear))
            {
                MessageBox.Show("Bitte zuerst ein Jahr auswaehlen.");
                return;
            }
            // The output folder is chosen before conversion; if no input is chosen or the dialog
            // is cancelled, nothing runs.
            if (!SelectOutputFolder()) return;
            RunConversion(editData: true);
            var errorCount = _files.Count(f => f.HasError);
            if (errorCount > 0)
            {
                // The success message and the opened output folder follow even when errors were
                // counted.
                MessageBox.Show($"Es traten {errorCount} Fehler auf. \n Fehler unten in Liste angezeigt.");
            }
            MessageBox.Show("Daten erfolgreich konvertiert");
            Process.Start(new ProcessStartInfo(_outputPath) { UseShellExecute = true });
        }

        private void ImportOriginalData_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_filePath) && string.IsNullOrEmpty(_folderPath))
            {
                MessageBox.Show("Bitte Datei oder Ordner auswaehlen.");
                return;
            }
            // Import writes beside the input: the chosen file's directory, or the chosen folder
            // itself.
            _outputPath = !string.IsNullOrEmpty(_filePath) ? Path.GetDirectoryName(_filePath) ?? "" : _folderPath;
            RunConversion(editData: false);
            MessageBox.Show("Daten erfolgreich importiert");
        }

        private void SetConvertingState(bool converting)
        {
            // The flag and the button states change together, so closing and new starts are
            // blocked for the same period.
            _isConverting = converting;
            ConvertButton.IsEnabled = !converting;
            ImportOriginalDataButton.IsEnabled = !converting;
            UnzipButton.IsEnabled = !converting;
            SelectFileButton.IsEnabled = !converting;
            SelectFolderButton.IsEnabled = !converting;
        }

        private void ConvertRechnungen_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isConverting)
            {
                MessageBox.Show("Die Konvertierung läuft noch. Bitte zuerst den Live-Editor abschließen.");
                // Cancelling the event keeps the window open until RunConversion's finally block
                // clears the flag.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs the converter synchronously on the calling thread; the finally block resets the
        /// cursor and unlocks the inputs even when the GLS branch returns early or a converter
        /// throws, and exceptions still reach the click handler.
        /// </summary>
        private void RunConversion(bool editData)
        {
            SetConvertingState(true);
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (_isGls)
                {
                    // An empty input counts as 0 percent, so no diesel surcharge is passed.
                    var dieselFloater = ParsePercent(DieselFloaterInput.Value ?? 0);
                    // Unset checkboxes count as false, so database insertion and live editing stay
                    // off.
                    new GlsCsvConverter(SelectedYear, _files, _outputPath, InsertIntoDatabaseCheckBox.IsChecked ?? false, LiveEditingCheckBox.IsChecked ?? false, UpdateProgress, editData, dieselFloater)
                    { OwnerWindow = this }.Convert();
                    return;
                }

                // Both DPD surcharges are converted from percentages to fractions, with an empty
                // input giving 0.
                var energieZuschlag = ParsePercent(EnergieZuschlagInput.Value ?? 0);
                var emergencyFuelSurcharge = ParsePercent(EmergencyFuelSurchargeInput.Value ?? 0);
                new DpdCsvConverter(
                    SelectedYear, _files, _outputPath,
                    energieZuschlag, emergencyFuelSurcharge,
                    InsertIntoDatabaseCheckBox.IsChecked ?? false, LiveEditingCheckBox.IsChecked ?? false, UpdateProgress, editData)
                {
                    OwnerWindow = this
                }.Convert();
            }
            finally
            {
                Mouse.OverrideCursor = null;
                SetConvertingState(false);
            }
        }

        private void Unzip_Click(object sender, RoutedEventArgs e)
        {
            if (!SelectOutputFolder()) return;

            // The single file wins; SelectOutputFolder has already made sure that one of the two
            // paths is set.
            string inputPath = string.IsNullOrEmpty(_filePath) ? _folderPath : _filePath;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Has no catch, so an exception from unpacking propagates after the cursor is
                // reset.
                new ZipUnpackService().UnpackZipFile(inputPath, _outputPath);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_outputPath) && Directory.Exists(_outputPath))
            {
                Process.Start(new ProcessStartInfo(_outputPath) { UseShellExecute = true });
            }
        }

        private void NeueRechnungskorrektur_Click(object sender, RoutedEventArgs e)
        {
            new RechnungskorrekturWindow(_paketServiceId) { Owner = this }.ShowDialog();
        }

        private void RechnungskontrolleToPdf_Click(object sender, RoutedEventArgs e)
        {
            if (!SelectOutputFolder()) return;

            string inputPath = string.IsNullOrEmpty(_filePath) ? _folderPath : _filePath;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The same input path goes to the PDF service; unlike unzipping, failures here are
                // shown in a message box.
                new PdfRechnungskontrolleService().ProcessAllPdf(inputPath, _outputPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Erstellen der PDF: " + ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void EnergieZuschlagInput_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only non-null values are stored, so clearing the input keeps the last saved
            // percentage.
            if (e.NewValue == null) return;

            if (EnergieZuschlagInput.Value != null)
            {
                UserSettings.setDBValue("energiezuschlag", EnergieZuschlagInput.Value??0);
            }
        }

        private void EmergencyFuelSurchargeInput_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Same persistence rule as the energy surcharge, under the "efs" key that the
            // constructor reads.
            if (e.NewValue == null) return;

            if (EmergencyFuelSurchargeInput.Value != null)
            {
                UserSettings.setDBValue("efs", EmergencyFuelSurchargeInput.Value??0);
            }
        }

        private void DieselFloaterInput_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Same rule for the GLS diesel floater, under the key the constructor reads.
            if (e.NewValue == null) return;

            if (DieselFloaterInput.Value != null)
            {
                UserSettings.setDBValue("dieselFloater", DieselFloaterInput.Value??0);
            }
        }

        private void AddArbeitsverzeichnis_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddWorkingDirectoryWindow();
            // The window is non-modal, so the Closed handler reloads the directory list once it
            // closes, whether or not anything was added.
            dialog.Show();

            dialog.Closed += (_, _) =>
            {
                ReloadWorkingDirectorys();
            };
        }
    }
}
