/*
 * Maps a delivery service's customer number to an own customer number for the paket service id
 * given at construction. The pair is stored with a trimmed description once both numbers parse and
 * the original number is not yet present. DialogResult true tells the caller that a row was added.
 */
using System.Windows;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.PricingDialogs
{
    public partial class AddKundennummerWindow : Window
    {
        private readonly int _paketServiceId;

        public AddKundennummerWindow(int paketServiceId)
        {
            InitializeComponent();
            _paketServiceId = paketServiceId;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The service's number is parsed as a long, but the own number only as an int, so an
            // own number beyond int range is rejected with the second message.
            if (!long.TryParse(OriginalTextBox.Text, out var original))
            {
                MessageBox.Show("Bitte eine gültige Kundennummer des Lieferdienstes eingeben.");
                return;
            }

            if (!int.TryParse(MerkTextBox.Text, out var merk))
            {
                MessageBox.Show("Bitte eine gültige eigene Kundennummer eingeben.");
                return;
            }

            // GetKundennummer sucht per LIKE: nur ein genauer Treffer zaehlt als vorhanden.
            if (DatabaseService.Instance.GetKundennummer(original, _paketServiceId).Any(k => k.KundennummerOriginal == original))
            {
                MessageBox.Show($"Die Kundennummer {original} ist bereits eingetragen.");
                return;
            }

            DatabaseService.Instance.AddKundennummer(original, merk, BeschreibungTextBox.Text.Trim(), _paketServiceId);
            DialogResult = true;
        }
    }
}
