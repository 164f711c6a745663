/*
 * Dialog that copies all extra services of one package service from a chosen source price year
 * into a fixed target year. The source years are loaded when the window opens and the last one is
 * preselected. Import_Click reads every extra of the source year and adds each one under the
 * target year, then closes with a true result.
 */
using System.Windows;
using RechnungsManager_V2.Services;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.PricingDialogs
{
    public partial class ImportZusatzPreisDataWindow : Window
    {
        private readonly int _paketServiceId;
        private readonly string _targetYear;

        public ImportZusatzPreisDataWindow(int paketServiceId, string targetYear)
        {
            InitializeComponent();
            _paketServiceId = paketServiceId;
            _targetYear = targetYear;

            Loaded += (_, _) =>
            {
                var years = DatabaseService.Instance.LoadPriceYears(paketServiceId);

                SourceYearComboBox.ItemsSource = years;

                // With no years, nothing is selected and Import only shows the prompt.
                if (years.Count > 0)
                    SourceYearComboBox.SelectedIndex = years.Count - 1;
            };
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Also catches a selected item that is not a string.
            if (SourceYearComboBox.SelectedItem is not string sourceYear)
            {
                MessageBox.Show("Bitte ein Quelljahr auswaehlen.");
                return;
            }

            var extras =
                DatabaseService.Instance
                    .GetAllZusatzleistungen(_paketServiceId, sourceYear);

            foreach (var z in extras)
            {
                // Each extra is added separately. A failure partway through leaves the earlier
                // additions in place.
                DatabaseService.Instance
                    .AddZusatzleistung(z,
                                       _paketServiceId,
                                       _targetYear);
            }

            // Closes the dialog. It is reached only after every extra has been added.
            DialogResult = true;
        }
    }
}
