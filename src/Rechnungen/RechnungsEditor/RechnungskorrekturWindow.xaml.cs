/*
 * Builds one or more invoice correction batches for the parcel service selected by the constructor
 * argument, and sends them to RechnungsKorrekturService for output or preview. Searching by parcel
 * number fills the search grid, and ticking a row copies its position into the batch currently
 * being edited. Surcharge and return options add positions to that batch, and they are computed
 * from the batch's current contents. The batch list and the correction grid are redrawn from the
 * shared fields _batches and currentRechnungsKorrektur after every change. Checkbox handlers are
 * muted while the grid is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Rechnungen.RechnungsEditor
{
    public partial class RechnungskorrekturWindow : Window
    {
        /// <summary>
        /// Article numbers that mark surcharge positions inside a batch; the grid refresh and the
        /// uncheck handlers find surcharge rows only by these values.
        /// </summary>
        internal const string ArtikelNrEnergiezuschlag = "1000";
        internal const string ArtikelNrEmergencyFuel = "2100000846";

        private readonly int _paketServiceId;
        /// <summary>
        /// Every correction batch in the window, in display order; an index into BatchGrid is an
        /// index into this list.
        /// </summary>
        private readonly List<RechnungsKorrektur> _batches = new();
        /// <summary>
        /// The batch being edited; it is either an element of _batches or null when nothing valid
        /// is selected in BatchGrid.
        /// </summary>
        private RechnungsKorrektur currentRechnungsKorrektur = new RechnungsKorrektur();
        public List<RechnungKorrekturPosition> _lastSearchResults = new();
        /// <summary>
        /// Set while ShowKorrekturGrid writes batch state into the controls, so that the checkbox
        /// and comment handlers do not treat that redisplay as a user edit.
        /// </summary>
        private bool _suppressCheckboxEvents = false;

        public RechnungskorrekturWindow(int paketServiceId)
        {
            _paketServiceId = paketServiceId;
            InitializeComponent();

            // Only ids 0 and 1 are supported; any other id shows a message and closes the window
            // before any state is set up.
            if (paketServiceId is not (0 or 1))
            {
                MessageBox.Show("Rechnungskorrektur fuer UPS ist hier noch nicht verfuegbar.");
                Close();
                return;
            }

            Title = _paketServiceId == 0 ? "Rechnungskorrektur GLS" : "Rechnungskorrektur DPD";

            if (_paketServiceId == 0)
            {
                EmergencyFuelPanel.Visibility = Visibility.Collapsed;
                // Surcharge percentages are restored from the values that the input TextChanged
                // handlers below stored earlier.
                EnergieZuschlagInput.Value = UserSettings.getDBValue("energiezuschlag", 0.0);
            }
            else
            {
                EnergieZuschlagPanel.Visibility = Visibility.Visible;
                EmergencyFuelSurchargeInput.Value = UserSettings.getDBValue("efs", 0.0);
                EnergieZuschlagInput.Value = UserSettings.getDBValue("energiezuschlag", 0.0);
            }

            // The window starts with one empty batch that is already selected, so the checkbox
            // handlers have a current batch to work on.
            _batches.Add(currentRechnungsKorrektur);
            ShowKorrekturGrid();
            ShowBatchSummary(_batches.Count - 1);
        }

        private static double ParsePercent(string text)
        {
            // Divides a percentage by 100, so "19.5" gives 0.195; text that cannot be parsed gives
            // 0. Parsing uses the invariant culture, so a decimal point is expected.
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p / 100 : 0;
        }

        private static double ParsePercent(double value)
        {
            // Turns a percent value into a factor, so 7.5 gives 0.075.
            return value / 100;
        }

        private void SearchPackage_Click(object sender, RoutedEventArgs e)
        {
            var paketnummer = PaketnummerInput.Text;
            var resultRechnungen = DatabaseService.Instance.SearchRechnungen(paketnummer, _paketServiceId, paketnummerBox: true);
            // Each search hit is wrapped as a correction position, and the ticked rows later add
            // these same objects to a batch.
            _lastSearchResults = resultRechnungen.Select(o => new RechnungKorrekturPosition(o)).ToList();
            ShowSearchGrid();
            ShowKorrekturGrid();
        }

        private void ShowSearchGrid()
        {
            // Without a current batch an empty list is used, so no search row is shown as ticked.
            var batch = currentRechnungsKorrektur?.positions ?? (new RechnungsKorrektur()).positions;
            // A search row is shown as ticked when the current batch already holds a position with
            // the same Paketnummer and ArtikelNr; this pair is the identity key used throughout
            // the window.
            var list = _lastSearchResults
                .Select(r => new SelectableRechnung(r)
                {
                    IsSelected = batch.Any(b => b.Paketnummer == r.Paketnummer && b.ArtikelNr == r.ArtikelNr)
                })
                .ToList();
            SearchGrid.ItemsSource = list;
        }

        private void ShowKorrekturGrid()
        {
            if (currentRechnungsKorrektur == null)
            {
                KorrekturGrid.ItemsSource = null;
                KundennummerBox.Text = "";
                BelegnummerBox.Text = "";
                return;
            }

            var batch = currentRechnungsKorrektur?.positions;
            // Each row gets onSollBetragChanged, so editing a target amount can invalidate the
            // surcharges.
            KorrekturGrid.ItemsSource = batch
                .Select(r => new KorrekturRow(r, onSollBetragChanged))
                .ToList();

            if (batch.Count > 0)
            {
                // Customer and document number are shown from the first position only.
                KundennummerBox.Text = batch[0].GepardKundennummer;
                BelegnummerBox.Text = batch[0].BelegNr.ToString();
            }
            else
            {
                KundennummerBox.Text = "";
                BelegnummerBox.Text = "";
            }

            _suppressCheckboxEvents = true;
            // The surcharge boxes reflect whether the batch holds a position with the matching
            // article number, not a separate flag.
            EnergiezuschlagCheckBox.IsChecked = batch.Any(r => r.ArtikelNr == ArtikelNrEnergiezuschlag);
            EmergencyFuelCheckBox.IsChecked = batch.Any(r => r.ArtikelNr == ArtikelNrEmergencyFuel);
            RuecksendungCheckBox.IsChecked = currentRechnungsKorrektur.Ruecksendung;
            GrundInput.Text = currentRechnungsKorrektur.kommentar ?? "";
            _suppressCheckboxEvents = false;
        }

        private void Korrektur_CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.DataContext is SelectableRechnung row)
            {
                if (currentRechnungsKorrektur == null)
                {
                    MessageBox.Show("Bitte zuerst eine Rechnung auswaehlen.");
                    ShowSearchGrid();
                    return;
                }
                var batch = currentRechnungsKorrektur.positions;
                if (row.IsSelected)
                {
                    // The key check keeps a position from being added twice when the checkbox
                    // event fires again for a row that is already in the batch.
                    if (!batch.Any(b => b.Paketnummer == row.Rechnung.Paketnummer && b.ArtikelNr == row.Rechnung.ArtikelNr))
                        batch.Add(row.Rechnung);
                }
                else
                {
                    batch.RemoveAll(b => b.Paketnummer == row.Rechnung.Paketnummer && b.ArtikelNr == row.Rechnung.ArtikelNr);
                }
                // The label in the batch list is the first position's Paketnummer, so it is
                // refreshed after the batch changes.
                ShowBatchSummary(_batches.IndexOf(currentRechnungsKorrektur));
            }
            ShowKorrekturGrid();
        }

        public void onSollBetragChanged(RechnungKorrekturPosition position, double newBetrag)
        {
            // Surcharges were calculated from the old amounts, so both boxes are cleared when an
            // amount changes.
            EnergiezuschlagCheckBox.IsChecked = false;
            EmergencyFuelCheckBox.IsChecked = false;
        }

        private void EnergiezuschlagCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckboxEvents) return;
            var batch = currentRechnungsKorrektur?.positions ?? (new RechnungsKorrektur()).positions;
            if (EnergiezuschlagCheckBox.IsChecked == true)
            {
                // The surcharge needs at least one position, because its parcel and document
                // numbers come from batch[0].
                if (batch.Count == 0)
                {
                    MessageBox.Show("Bitte zuerst Positionen hinzufuegen.");
                    EnergiezuschlagCheckBox.IsChecked = false;
                    return;
                }
                var prozent = ParsePercent(EnergieZuschlagInput.Value.GetValueOrDefault());
                var dialog = new EnergieZushlagSelectWindow(batch)
                {
                    Owner = this
                };
                if (dialog.ShowDialog() == true)
                {
                    double summe = dialog.Summe;
                    // A value of -1 means the dialog's edited sum equals its full sum, so no
                    // amount change is recorded.
                    var summeBearbeitet = summe == dialog.SummeBearbeiteteRechnung ? -1 : dialog.SummeBearbeiteteRechnung;
                    // For example, with Summe 200 and 10 percent, Nettobetrag is 20; if the edited
                    // sum is 150, BetragAenderung becomes 15.
                    var position = new RechnungKorrekturPosition
                    {
                        ArtikelNr = ArtikelNrEnergiezuschlag,
                        Bezeichnung = "Energiezuschlag",
                        Nettobetrag = summe * prozent,
                        Paketnummer = batch[0].Paketnummer,
                        BelegNr = batch[0].BelegNr
                    };
                    if (summeBearbeitet != -1)
                        position.BetragAenderung = summeBearbeitet * prozent;
                    batch.Add(position);
                }
                else
                {
                    // A cancelled dialog unticks the box, so the box does not show a surcharge
                    // that was never added.
                    EnergiezuschlagCheckBox.IsChecked = false;
                    return;
                }
            }
            else
            {
                // Unticking removes every position with the surcharge article number, whatever
                // parcel it was copied from.
                batch.RemoveAll(r => r.ArtikelNr == ArtikelNrEnergiezuschlag);
            }
            ShowKorrekturGrid();
        }

        /// <summary>
        /// This handler does the same as the energy surcharge handler, but uses the emergency fuel
        /// percentage and its own article number.
        /// </summary>
        private void EmergencyFuelCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckboxEvents) return;
            var batch = currentRechnungsKorrektur?.positions ?? (new RechnungsKorrektur()).positions;
            if (EmergencyFuelCheckBox.IsChecked == true)
            {
                if (batch.Count == 0)
                {
                    MessageBox.Show("Bitte zuerst Positionen hinzufuegen.");
                    EmergencyFuelCheckBox.IsChecked = false;
                    return;
                }
                var prozent = ParsePercent(EmergencyFuelSurchargeInput.Value.GetValueOrDefault());
                var dialog = new EnergieZushlagSelectWindow(batch)
                {
                    Owner = this
                };
                if (dialog.ShowDialog() == true)
                {
                    double summe = dialog.Summe;
                    var summeBearbeitet = summe == dialog.SummeBearbeiteteRechnung ? -1 : dialog.SummeBearbeiteteRechnung;
                    var position = new RechnungKorrekturPosition
                    {
                        ArtikelNr = ArtikelNrEmergencyFuel,
                        Bezeichnung = "Emergency Fuel",
                        Nettobetrag = summe * prozent,
                        Paketnummer = batch[0].Paketnummer,
                        BelegNr = batch[0].BelegNr
                    };
                    if (summeBearbeitet != -1)
                        position.BetragAenderung = summeBearbeitet * prozent;
                    batch.Add(position);
                }
                else
                {
                    EmergencyFuelCheckBox.IsChecked = false;
                    return;
                }
            }
            else
            {
                batch.RemoveAll(r => r.ArtikelNr == ArtikelNrEmergencyFuel);
            }
            ShowKorrekturGrid();
        }

        private void EnergieZuschlagInput_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A cleared input is not saved, so the last stored percentage stays in the settings.
            if (e.NewValue == null) return;
            if (EnergieZuschlagInput.Value != null)
                UserSettings.setDBValue("energiezuschlag", EnergieZuschlagInput.Value.GetValueOrDefault());
        }

        private void EmergencyFuelSurchargeInput_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue == null) return;
            if (EmergencyFuelSurchargeInput.Value != null)
                UserSettings.setDBValue("efs", EmergencyFuelSurchargeInput.Value.GetValueOrDefault());
        }

        private void AddRechnung_Click(object sender, RoutedEventArgs e)
        {
            // The new empty batch becomes current and is selected, so later search ticks go into
            // it.
            _batches.Add(new RechnungsKorrektur());
            currentRechnungsKorrektur = _batches.Last();
            ShowKorrekturGrid();
            ShowSearchGrid();
            ShowBatchSummary(_batches.Count - 1);
        }

        private void ShowBatchSummary(int selectIndex = -1)
        {
            var summary = new List<string>();
            foreach (var batch in _batches)
            {
                // Empty batches are listed as "Neu"; the others are listed by their first
                // position's parcel number.
                if (batch.positions.Count > 0)
                    summary.Add(batch.positions[0].Paketnummer);
                else
                    summary.Add("Neu");
            }
            BatchGrid.ItemsSource = summary;
            // An index outside the list leaves the selection unchanged.
            if (selectIndex >= 0 && selectIndex < summary.Count)
                BatchGrid.SelectedIndex = selectIndex;
        }

        private void BatchGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_batches == null || _batches.Count == 0)
            {
                currentRechnungsKorrektur = null;
                ShowKorrekturGrid();
                ShowSearchGrid();
                return;
            }

            var selectedIndex = BatchGrid.SelectedIndex;
            // A selection outside the list, such as -1, sets the current batch to null, and the
            // redraw below then blanks the editor fields.
            currentRechnungsKorrektur = (selectedIndex >= 0 && selectedIndex < _batches.Count)
                ? _batches[selectedIndex]
                : null;
            ShowKorrekturGrid();
            ShowSearchGrid();
        }

        private void CreateRechnungskontrolle_Click(object sender, RoutedEventArgs e)
        {
            var service = new RechnungsKorrekturService(_paketServiceId);
            // Every batch is passed on, including empty ones, and a PDF is requested only when its
            // checkbox is ticked.
            service.createRechnungsKorrektur(_batches, createPdf: CreatePdfCheckBox.IsChecked == true);
        }

        private void UpdatePreview_Click(object sender, RoutedEventArgs e)
        {
            var service = new RechnungsKorrekturService(_paketServiceId);
            // The same service call runs in preview mode, and only the last preview entry is
            // shown.
            service.createRechnungsKorrektur(_batches, previewData: true);
            var latest = service.previewList.LastOrDefault();
            PreviewGrid.ItemsSource = BuildPreviewTable(latest?.Content).DefaultView;
        }

        private void GrundInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Comment edits are written straight into the current batch, but not while the grid is
            // being redrawn.
            if (_suppressCheckboxEvents || currentRechnungsKorrektur == null) return;
            currentRechnungsKorrektur.kommentar = GrundInput.Text;
        }

        private void RuecksendungCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckboxEvents || currentRechnungsKorrektur == null) return;
            currentRechnungsKorrektur.Ruecksendung = RuecksendungCheckBox.IsChecked == true;

            if (currentRechnungsKorrektur.Ruecksendung)
            {
                // Ticking doubles the batch: each position gets a Clone() result marked
                // isRuecksendung, so 3 positions become 6.
                List<RechnungKorrekturPosition> positions = currentRechnungsKorrektur.positions.Select(p => p.Clone()).ToList();
                positions.ForEach(p => p.isRuecksendung = true);
                currentRechnungsKorrektur.positions.AddRange(positions);
            }
            else
            {
                // The loop runs over a snapshot copy, because removing items from the list it is
                // iterating would make the enumeration fail.
                foreach (RechnungKorrekturPosition position in currentRechnungsKorrektur.positions.ToList())
                {
                    if (position.isRuecksendung) currentRechnungsKorrektur.positions.Remove(position);
                }
            }

            ShowKorrekturGrid();
        }


        /// <summary>
        /// Shows semicolon-separated text as a string table whose columns are named Col0, Col1 and
        /// so on. The first line is treated as an ordinary data row.
        /// </summary>
        private DataTable BuildPreviewTable(string? csvContent)
        {
            var table = new DataTable();
            if (string.IsNullOrEmpty(csvContent))
                return table;

            // CRLF is reduced to LF before splitting, and blank lines are dropped.
            var lines = csvContent
                .Replace("\r\n", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(SplitCsvLine)
                .ToList();

            // The widest line sets the column count, so "a;b" followed by "c" gives two columns,
            // and the second row's Col1 is left unset.
            var columnCount = lines.Count > 0 ? lines.Max(r => r.Length) : 0;
            for (var i = 0; i < columnCount; i++)
                table.Columns.Add("Col" + i, typeof(string));

            foreach (var parts in lines)
            {
                var row = table.NewRow();
                for (var i = 0; i < parts.Length; i++)
                    row[i] = parts[i];
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Splits a line at semicolons that are outside double quotes. The quote marks are dropped,
        /// and a doubled quote inside quotes gives one literal quote. For example, "x;y";"a""b"
        /// gives the two fields x;y and a"b.
        /// </summary>
        private static string[] SplitCsvLine(string line)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                        continue;
                    }
                    inQuotes = !inQuotes;
                    continue;
                }
                if (c == ';' && !inQuotes)
                {
                    parts.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }
                sb.Append(c);
            }
            // The last field is always added, so a trailing semicolon gives an empty last field.
            parts.Add(sb.ToString());
            return parts.ToArray();
        }

        private void KorrekturGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
