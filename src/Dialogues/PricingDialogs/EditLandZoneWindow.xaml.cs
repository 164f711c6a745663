using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.PricingDialogs
{
    public partial class EditLandZoneWindow : Window
    {
        private readonly int _zone;
        private readonly int _paketServiceId;
        private readonly string _year;
        private ObservableCollection<PriceRow> _rows = new();
        private List<PriceRow> _savedRows = new();
        private bool _changed;

        public EditLandZoneWindow(int zone, int paketServiceId, string year)
        {
            InitializeComponent();
            _paketServiceId = paketServiceId;
            _year = year;

            // Zone -1: neue Zone nach der hoechsten vorhandenen.
            _zone = zone == -1
                ? DatabaseService.Instance.GetAllLandZones(paketServiceId, year).FindLastIndex(l => l.Count > 0) + 1
                : zone;

            ZoneText.Text = $"Zone {_zone} ({year})";
            // Any saved change reports true even when closed by the title bar, so the caller
            // refreshes.
            Closing += (_, _) =>
            {
                if (_changed) DialogResult = true;
            };

            LoadLaender();
            LoadPrices();
        }

        private void LoadLaender()
        {
            var zones = DatabaseService.Instance.GetAllLandZones(_paketServiceId, _year);
            // A new zone lies beyond the stored list and starts with no countries.
            LandListBox.ItemsSource = _zone < zones.Count ? zones[_zone] : new List<string>();
        }

        private void LoadPrices()
        {
            _savedRows = DatabaseService.Instance.GetPriceRowsFromZone(_zone, _paketServiceId, _year);
            // _savedRows stays as the snapshot that SavePrices_Click compares against to find
            // deleted rows.
            _rows = new ObservableCollection<PriceRow>(_savedRows);
            PriceGrid.ItemsSource = _rows;
        }

        private void AddLand_Click(object sender, RoutedEventArgs e)
        {
            var land = LandTextBox.Text.Trim();
            if (land.Length == 0)
            {
                MessageBox.Show("Bitte ein Land eingeben.");
                return;
            }

            DatabaseService.Instance.AddLandToZone(_year, _zone, land, _paketServiceId);
            _changed = true;
            LandTextBox.Clear();
            LoadLaender();
        }

        private void DeleteLand_Click(object sender, RoutedEventArgs e)
        {
            if (LandListBox.SelectedItem is not string land)
            {
                MessageBox.Show("Bitte ein Land auswählen.");
                return;
            }

            DatabaseService.Instance.DeleteLandFromZone(_year, _zone, land, _paketServiceId);
            _changed = true;
            LoadLaender();
        }

        private void SavePrices_Click(object sender, RoutedEventArgs e)
        {
            // Commits the row being edited first, so the last typed value is included.
            PriceGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Rows removed in the grid appear in _savedRows but not in _rows. They are deleted by
            // their Ek value.
            foreach (var row in _savedRows.Except(_rows))
                DatabaseService.Instance.DeletePriceFromZone(_year, _zone, row.Ek, _paketServiceId);

            foreach (var row in _rows)
            {
                // Id 0 marks a row that has not been stored yet.
                if (row.Id == 0)
                {
                    // addPriceRow schreibt das Absenderland nicht mit.
                    row.Id = DatabaseService.Instance.addPriceRow(_zone, _paketServiceId, _year, row);
                    DatabaseService.Instance.updateRow(row.Id, "zoneprice", "usingSCountry", row.UsingSCountry);
                    DatabaseService.Instance.updateRow(row.Id, "zoneprice", "sCountry", row.SCountry);
                }
                else
                {
                    // Stored rows write back only the columns changed since the last
                    // AcceptChanges.
                    foreach (var change in row.GetChanges())
                        DatabaseService.Instance.updateRow(row.Id, "zoneprice", change.Key, change.Value);
                }
                // Resets change tracking, so the next save does not write the same values again.
                row.AcceptChanges();
            }

            // New snapshot for the next save's deletion comparison.
            _savedRows = _rows.ToList();
            _changed = true;
        }

        private void DeleteZone_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show($"Zone {_zone} mit allen Ländern und Preisen löschen?", "Zone löschen", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // Runs only after an explicit Yes. Setting DialogResult then closes the window and
            // triggers the caller's refresh.
            DatabaseService.Instance.DeleteZone(_year, _zone, _paketServiceId);
            DialogResult = true;
        }
    }
}
