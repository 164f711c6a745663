/*
 * Main window for searching invoices of one parcel service. The search takes the text, optional
 * date bounds and field checkboxes, queries DatabaseService, and keeps the whole result in memory.
 * RenderCurrentPage then shows it 30 rows at a time. Editing opens a modal dialog and reloads only
 * the edited invoice. The toolbar opens the conversion, accounting and marketing windows and the
 * help document.
 */
using Microsoft.Win32;
using RechnungsManager_V2.Buchhaltung;
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.ConvertRechnungen;
using RechnungsManager_V2.Marketing;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Rechnungen;
using RechnungsManager_V2.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RechnungsManager_V2
{
    public partial class MainWindow : Window
    {
        private const int TabSize = 30;
        /// <summary>
        /// Zero-based page index. Only a new search resets it to 0.
        /// </summary>
        private int _currentTab;
        /// <summary>
        /// Equals the combo box index, so the order of PaketServiceNames decides which id is sent
        /// to the search and the edit dialog.
        /// </summary>
        private int _paketServiceId;
        /// <summary>
        /// The full search result; the grid only ever gets a slice of it.
        /// </summary>
        private List<OriginalRechnung> _rechnungen = new List<OriginalRechnung>();
        /// <summary>
        /// Static, so every MainWindow shares one marketing window. It is null while none is open.
        /// </summary>
        private static MarketingWindow? _marketingWindow;

        public MainWindow()
        {
            InitializeComponent();
            Title = "Rechnungstool v" + AppSettings.Instance.Version;

            foreach (var name in AppSettings.Instance.PaketServiceNames)
            {
                PaketServiceComboBox.Items.Add(name);
            }
            PaketServiceComboBox.SelectedIndex = 0;

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region Search

        private void RechnungSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SearchRechnungen();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchRechnungen();
        }

        private void PaketServiceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Can be -1 when nothing is selected.
            _paketServiceId = PaketServiceComboBox.SelectedIndex;

            // Die gelisteten Rechnungen gehoeren zum vorher gewaehlten Paketdienst.
            _rechnungen = new List<OriginalRechnung>();
            // With the list cleared, the grid empties and the page count falls back to 1.
            RenderCurrentPage();
        }

        private void SearchRechnungen()
        {
            // The finally block restores the cursor even if the database search throws.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                _currentTab = 0;
                _paketServiceId = PaketServiceComboBox.SelectedIndex;

                // An unchecked box or an empty picker gives an empty string, meaning no lower
                // bound. Set dates are sent as yyyy-MM-dd.
                var startDatum = StartDatumCheckBox.IsChecked == true && StartDatumPicker.SelectedDate.HasValue
                    ? StartDatumPicker.SelectedDate.Value.ToString("yyyy-MM-dd")
                    : "";

                var endDatum = EndDatumCheckBox.IsChecked == true && EndDatumPicker.SelectedDate.HasValue
                    ? EndDatumPicker.SelectedDate.Value.ToString("yyyy-MM-dd")
                    : "";

                // The six checkbox flags are positional bool arguments, so their order must match
                // the service method's parameters.
                _rechnungen = DatabaseService.Instance.SearchRechnungen(
                    RechnungSearchBox.Text,
                    _paketServiceId,
                    startDatum,
                    endDatum,
                    SearchBoxNettobetrag.IsChecked == true,
                    SearchBoxKundennummer.IsChecked == true,
                    SearchBoxBelegNummer.IsChecked == true,
                    SearchBoxPaketnummer.IsChecked == true,
                    SearchBoxPLZ.IsChecked == true,
                    SearchBoxLand.IsChecked == true
                );

                RenderCurrentPage();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void RenderCurrentPage()
        {
            // Ceiling division: 61 results give (61+29)/30 = 3 pages. Zero results give 0, which
            // Math.Max raises to 1, so the label reads "1/1".
            var maxTabs = Math.Max(1, (_rechnungen.Count + TabSize - 1) / TabSize);
            CurrentTabLabel.Text = $"{_currentTab + 1}/{maxTabs}";

            // The last page may hold fewer than 30 rows. ToList hands the grid a fixed list.
            RechnungenGrid.ItemsSource = _rechnungen
                .Skip(_currentTab * TabSize)
                .Take(TabSize)
                .ToList();
        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTab > 0)
            {
                _currentTab--;
                RenderCurrentPage();
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            // The last page index is (Count-1)/30: 61 results give 2, 60 give 1. With no results,
            // -1/30 truncates to 0, so the page never advances.
            if (_currentTab < (_rechnungen.Count - 1) / TabSize)
            {
                _currentTab++;
                RenderCurrentPage();
            }
        }

        private void EditRechnungButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern also rejects a null selection.
            if (RechnungenGrid.SelectedItem is not OriginalRechnung selectedRechnung)
            {
                MessageBox.Show("Bitte wählen Sie eine Rechnung aus.");
                return;
            }

            var window = new ImportRechnungWindow(selectedRechnung.Id, _paketServiceId)
            {
                Owner = this
            };
            window.ShowDialog();

            // Nur neu laden, wenn tatsächlich gespeichert wurde
            if (window.RechnungGeaendert)
            {
                // The reloaded invoice replaces the selected object at its index, so the order and
                // the current page stay unchanged.
                _rechnungen[_rechnungen.IndexOf(selectedRechnung)] = DatabaseService.Instance.GetRechnungById(selectedRechnung.Id);
                RenderCurrentPage();
            }
        }

        #endregion

        #region Toolbar Handlers

        private void ConvertGls_Click(object sender, RoutedEventArgs e)
        {
            var window = new ConvertRechnungen.ConvertRechnungen(0)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void ConvertDpd_Click(object sender, RoutedEventArgs e)
        {
            var window = new ConvertRechnungen.ConvertRechnungen(1)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void ConvertUps_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("UPS-Rechnungsimport folgt in einem spaeteren Schritt.");
        }

        private void ConvertUpsDe_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("UPS_DE-Rechnungsimport folgt in einem spaeteren Schritt.");
        }

        private void Marketing_Click(object sender, RoutedEventArgs e)
        {
            // A closed window is no longer loaded, so a new one is created. The Closed handler
            // clears the static field. The window has no Owner and is shown modeless.
            if (_marketingWindow == null || !_marketingWindow.IsLoaded)
            {
                _marketingWindow = new MarketingWindow();
                _marketingWindow.Closed += (_, _) => _marketingWindow = null;
                _marketingWindow.Show();
            }
            else
            {
                // An already open window is only brought to the front.
                _marketingWindow.Activate();
            }
        }

        private void Buchhaltung_Click(object sender, RoutedEventArgs e)
        {
            var window = new BuchhaltungsDateienErzeugenWindow()
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void Hilfe_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the configured path with its associated
                // program. A missing file or a failed launch ends in the catch and is reported.
                Process.Start(new ProcessStartInfo(AppSettings.Instance.DocuPath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dokumentation konnte nicht geöffnet werden: " + ex.Message);
            }
        }

        #endregion
    }
}
