/*
 * Manual entry form with live duplicate search: each text change builds a Kunde from the form,
 * asks FindKunde for matches and binds them to the grid. The customer type box searches only when
 * it loses focus. Entering a customer hands the form to InsertOrUpdateKunde and resets it; a match
 * can be opened in the editor, after which the search is repeated with the current form. A CSV
 * file can also be passed to a separate import window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Misc;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Marketing
{
    /// <summary>
    /// Interaction logic for KundenImportWindow.xaml
    /// </summary>
    public partial class KundenImportWindow : Window
    {
        /// <summary>
        /// Set as the last constructor step; until then TextBox_TextChanged does nothing.
        /// </summary>
        private bool _initialized;

        private List<Kunde> _kunden = [];

        public KundenImportWindow()
        {
            InitializeComponent();

            KundenTypInput.ItemsSource = DatabaseService.Instance.GetKundenTypes();
            
            TextBox[] textBoxes = [KundennummerInput, FirmennameInput, AnredeInput, TitelInput, VornameInput, NachnameInput, StrasseInput, HausnummerInput, PlzInput, OrtInput, LandInput, EmailInput, TelefonInput, HomepageInput, BemerkungInput];
            
            foreach (var textBox in textBoxes)
            {
                textBox.TextChanged += TextBox_TextChanged;
            }
            
            // The type box is not in the list above; it searches on leaving the box rather than on
            // each change.
            KundenTypInput.LostFocus += (_, _) => TextBox_TextChanged(KundenTypInput, EventArgs.Empty);
            _initialized = true;
        }

        private Kunde GetKundeFromForm()
        {
            // Text that is not a whole number gives Kundennummer 0.
            int.TryParse(KundennummerInput.Text, out var kundennummer);

            return new Kunde
            {
                Kundennummer = kundennummer,
                Firmenname = FirmennameInput.Text,
                Anrede = AnredeInput.Text,
                Titel = TitelInput.Text,
                Vorname = VornameInput.Text,
                Nachname = NachnameInput.Text,
                Hausnummer = HausnummerInput.Text,
                Strasse = StrasseInput.Text,
                Plz = PlzInput.Text,
                Ort = OrtInput.Text,
                Land = LandInput.Text,
                Email = EmailInput.Text,
                Telefon = TelefonInput.Text,
                Homepage = HomepageInput.Text,
                Typ = KundenTypInput.Text,
                Bemerkung = BemerkungInput.Text,
            };
        }

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            if(!_initialized)
                return;

            var enteredKunde = GetKundeFromForm();
            
            // _kunden is replaced with the result so EditKunden_Click sees the same matches the
            // grid shows.
            _kunden = DatabaseService.Instance.FindKunde(enteredKunde);
            KundenGrid.ItemsSource = _kunden;
        }

        private void InputKunde_Click(object sender, RoutedEventArgs e)
        {
            var kunde = GetKundeFromForm();

            // The returned text is shown as is, and the form is cleared without checking it.
            MessageBox.Show(DatabaseService.Instance.InsertOrUpdateKunde(kunde));
            ClearForm();
        }

        private void ClearForm()
        {
            // Each assignment that changes a text box fires TextChanged and thus a new search; the
            // type box does not, as it only searches on lost focus.
            KundennummerInput.Text = "0";
            FirmennameInput.Text = "";
            AnredeInput.Text = "";
            TitelInput.Text = "";
            VornameInput.Text = "";
            NachnameInput.Text = "";
            StrasseInput.Text = "";
            HausnummerInput.Text = "";
            PlzInput.Text = "";
            OrtInput.Text = "";
            LandInput.Text = "";
            EmailInput.Text = "";
            TelefonInput.Text = "";
            HomepageInput.Text = "";
            KundenTypInput.Text = "";
            BemerkungInput.Text = "";
            
            FirmennameInput.Focus();
        }

        private void ImportKundeCsv_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "csv files (*.csv)|*.csv"
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            var win = new CsvImportKundenWindow(openFileDialog.FileName)
            {
                Owner = this
            };
            win.ShowDialog();
        }

        private void EditKunden_Click(object sender, RoutedEventArgs e)
        {
            // With no matches listed there is nothing to select.
            if (_kunden.Count == 0)
            {
                MessageBox.Show("Keinen Kunden zum bearbeiten ausgewählt");
                return;
            }
            
            if (KundenGrid.SelectedItem is not Kunde kunde)
            {
                MessageBox.Show("Keinen Kunden zum bearbeiten ausgewählt");
                return;
            }
            
            var bearbeitenWindow = new KundenBearbeitenWindow(kunde.Id)
            {
                Owner = this
            };
            bearbeitenWindow.ShowDialog();
            
            // The search is repeated from the current form so edits or a deletion made in the
            // editor show up.
            var enteredKunde = GetKundeFromForm();

            _kunden = DatabaseService.Instance.FindKunde(enteredKunde);
            KundenGrid.ItemsSource = _kunden;
        }

        private void PrintAddress_Click(object sender, RoutedEventArgs e)
        {
            var adressenDruckenService = new AdressenDruckenService();
            // Prints a customer built from the current form contents, not a stored record.
            adressenDruckenService.DruckeAdressen(GetKundeFromForm());
        }
    }
}
