/*
 * Adds an extra service with name, price and article number to the price list of one paket service
 * and year, both fixed at construction. The window stays open with a message at the first invalid
 * field and sets DialogResult true after saving.
 */
using System.Windows;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.PricingDialogs
{
    public partial class AddZusatzleistungWindow : Window
    {
        private readonly int _paketServiceId;
        private readonly string _year;

        public AddZusatzleistungWindow(int paketServiceId, string year)
        {
            InitializeComponent();
            _paketServiceId = paketServiceId;
            _year = year;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Bitte eine Bezeichnung eingeben.");
                return;
            }

            // double.TryParse without a culture argument follows the current culture, so the
            // decimal separator the user must type depends on it; under a German culture, 4,50
            // reads as 4.5.
            if (!double.TryParse(PreisTextBox.Text, out var preis))
            {
                MessageBox.Show("Bitte einen gültigen Preis eingeben.");
                return;
            }

            if (!long.TryParse(ProductNoTextBox.Text, out var productNo))
            {
                MessageBox.Show("Bitte eine gültige Artikelnummer eingeben.");
                return;
            }

            DatabaseService.Instance.AddZusatzleistung(new Zusatzleistung(name, preis, productNo), _paketServiceId, _year);
            DialogResult = true;
        }
    }
}
