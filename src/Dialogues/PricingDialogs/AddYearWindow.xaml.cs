/*
 * Adds a price year for the paket service id given at construction, after checking that the
 * trimmed text is not empty and not yet among the loaded years.
 */
using System.Windows;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.PricingDialogs
{
    public partial class AddYearWindow : Window
    {
        private readonly int _paketServiceId;

        public AddYearWindow(int paketServiceId)
        {
            InitializeComponent();
            _paketServiceId = paketServiceId;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var year = YearTextBox.Text.Trim();
            if (year.Length == 0)
            {
                MessageBox.Show("Bitte ein Jahr eingeben.");
                return;
            }

            // The year stays text and is never parsed, so any non-empty input passes, and the
            // duplicate check is an exact string comparison after trimming.
            if (DatabaseService.Instance.LoadPriceYears(_paketServiceId).Contains(year))
            {
                MessageBox.Show($"Das Jahr {year} ist bereits angelegt.");
                return;
            }

            // Legt das Jahr mit Zone 1 (DE) an.
            DatabaseService.Instance.AddYear(year, _paketServiceId);
            DialogResult = true;
        }
    }
}
