/*
 * Shows the Werbeaktion list (the caller's, or one loaded from DatabaseService) and lets the user
 * set the selected item's Status with two checkboxes that exclude each other: 2 for the first, 1
 * for the second, 0 when neither is ticked. Selecting a row copies its Status into the checkboxes,
 * and ticking a box writes Status back and rebuilds the rows. Status changes are made directly on
 * the objects in WerbeAktionList.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Marketing
{
    public partial class WerbeaktionSelectionWindow : Window
    {
        /// <summary>
        /// True while code itself sets the checkboxes, so the Changed handlers skip those changes.
        /// </summary>
        private bool _suppressEvents = false;

        public WerbeaktionSelectionWindow(List<Werbeaktion>? werbeaktionen = null)
        {
            InitializeComponent();
            // A list passed in is used as is, so its caller sees the Status edits.
            WerbeAktionList = werbeaktionen ?? DatabaseService.Instance.GetWerbeaktionen();
            ShowWerbeaktionen();
        }

        public List<Werbeaktion> WerbeAktionList { get; }

        private void ShowWerbeaktionen()
        {
            // Replacing ItemsSource clears the selection, so the index is saved and restored to
            // keep the same row selected.
            var selectedIndex = WerbeaktionListBox.SelectedIndex;
            WerbeaktionListBox.ItemsSource = WerbeAktionList.Select(w => new WerbeaktionRow(w)).ToList();
            WerbeaktionListBox.SelectedIndex = selectedIndex;
        }

        private void WerbeaktionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WerbeaktionListBox.SelectedItem is not WerbeaktionRow row) return;
            _suppressEvents = true;
            // Status 0 leaves both boxes unticked.
            AusgefuehrtCheckBox.IsChecked     = row.Werbeaktion.Status == 2;
            NichtAusgefuehrtCheckBox.IsChecked = row.Werbeaktion.Status == 1;
            _suppressEvents = false;
        }

        private void AusgefuehrtCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            if (WerbeaktionListBox.SelectedItem is not WerbeaktionRow row) return;
            if (AusgefuehrtCheckBox.IsChecked == true)
            {
                _suppressEvents = true;
                // Suppressed so the other handler does not set Status 0 and rebuild the list
                // halfway through this change.
                NichtAusgefuehrtCheckBox.IsChecked = false;
                _suppressEvents = false;
                row.Werbeaktion.Status = 2;
            }
            else
            {
                row.Werbeaktion.Status = 0;
            }
            // Rebuilding the rows makes them show the new Status.
            ShowWerbeaktionen();
        }

        private void NichtAusgefuehrtCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressEvents) return;
            if (WerbeaktionListBox.SelectedItem is not WerbeaktionRow row) return;
            if (NichtAusgefuehrtCheckBox.IsChecked == true)
            {
                _suppressEvents = true;
                AusgefuehrtCheckBox.IsChecked = false;
                _suppressEvents = false;
                row.Werbeaktion.Status = 1;
            }
            else
            {
                row.Werbeaktion.Status = 0;
            }
            ShowWerbeaktionen();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
