/*
 * Main customer list for marketing. It loads all customers on open, filters them through
 * DatabaseService.SearchKunden using the text box and combo boxes, and opens dialogs for editing,
 * bulk changes, imports and matching. Actions that can change data run Search afterwards so the
 * grid reflects the database. The chosen campaigns are kept in _werbeaktionen between searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Marketing;

public partial class MarketingWindow : Window
{
    /// <summary>
    /// Null until campaigns are chosen, and reset to null after the settings dialog; passed to the
    /// search as it is.
    /// </summary>
    private List<Werbeaktion> _werbeaktionen;

    public MarketingWindow()
    {
        InitializeComponent();
        LoadKundenTypen();
        KundenGrid.ItemsSource = DatabaseService.Instance.GetAllKunden();
    }

    private void LoadKundenTypen()
    {
        // "Alle" is prepended and selected, and it is also the value the search receives when
        // nothing is selected.
        KundenTypComboBox.ItemsSource = new List<string> { "Alle" }.Concat(DatabaseService.Instance.GetKundenTypes()).ToList();
        KundenTypComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Each filter ComboBox holds ComboBoxItems whose Tag carries the numeric filter code;
    /// Convert.ToInt32 also accepts a string Tag, e.g. "2" gives 2.
    /// </summary>
    private static int GetTag(ComboBox comboBox) => Convert.ToInt32(((ComboBoxItem)comboBox.SelectedItem).Tag);

    private void Search()
    {
        KundenGrid.ItemsSource = DatabaseService.Instance.SearchKunden(
            SearchBox.Text,
            kundenStatus: GetTag(KundenStatusComboBox),
            aktivitaetsStatus: GetTag(AktivitaetComboBox),
            werbeaktionen: _werbeaktionen,
            kundenTypes: [KundenTypComboBox.SelectedItem as string ?? "Alle"],
            country: LandInput.Text,
            erstelldatum: ErstelldatumPicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
            emailStatus: GetTag(EmailComboBox));
    }

    private void Search_Click(object sender, RoutedEventArgs e) => Search();

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Search();
    }

    private void Werbeaktionen_Click(object sender, RoutedEventArgs e)
    {
        var win = new WerbeaktionSelectionWindow(_werbeaktionen) { Owner = this };
        if (win.ShowDialog() == true)
        {
            _werbeaktionen = win.WerbeAktionList;
            Search();
        }
    }

    /// <summary>
    /// Shows the hint itself, so callers only need to return on an empty list.
    /// </summary>
    private List<Kunde> GetSelectedKunden()
    {
        var kunden = KundenGrid.SelectedItems.Cast<Kunde>().ToList();
        if (kunden.Count == 0)
            MessageBox.Show("Bitte Kunden auswählen");
        return kunden;
    }

    private void Bearbeiten_Click(object sender, RoutedEventArgs e)
    {
        if (KundenGrid.SelectedItem is not Kunde kunde)
        {
            MessageBox.Show("Bitte Kunde auswählen");
            return;
        }

        var win = new KundenBearbeitenWindow(kunde.Id) { Owner = this };
        win.ShowDialog();
        // The dialog reports whether anything was saved; the list is searched again only then.
        if (win.KundeGeaendert)
            Search();
    }

    private void Massenbearbeitung_Click(object sender, RoutedEventArgs e)
    {
        var kunden = GetSelectedKunden();
        if (kunden.Count == 0)
            return;

        if (new KundenMassenBearbeitenWindow(kunden) { Owner = this }.ShowDialog() == true)
            Search();
    }

    private void Aktivieren_Click(object sender, RoutedEventArgs e)
    {
        var kunden = GetSelectedKunden();
        if (kunden.Count == 0)
            return;

        DatabaseService.Instance.ActivateKunden(kunden.Select(k => k.Id).ToList());
        Search();
    }

    private void Deaktivieren_Click(object sender, RoutedEventArgs e)
    {
        var kunden = GetSelectedKunden();
        if (kunden.Count == 0)
            return;

        DatabaseService.Instance.DeactivateKunden(kunden.Select(k => k.Id).ToList());
        Search();
    }

    private void AdressenDrucken_Click(object sender, RoutedEventArgs e)
    {
        var kunden = GetSelectedKunden();
        if (kunden.Count == 0)
            return;

        new AdressenDruckenService().DruckeAdressen(kunden);
    }

    private void KundenErfassen_Click(object sender, RoutedEventArgs e)
    {
        new KundenImportWindow { Owner = this }.ShowDialog();
        // Runs whatever the dialog result was, since an import may have added customers.
        Search();
    }

    private void Einstellungen_Click(object sender, RoutedEventArgs e)
    {
        new MarketingSettingsWindow { Owner = this }.ShowDialog();
        // The settings may change campaigns and customer types, so the chosen campaigns are
        // dropped and the type list is rebuilt, which resets it to "Alle"; no new search runs
        // here.
        _werbeaktionen = null;
        LoadKundenTypen();
    }

    private void AbgleichRapidMailBlacklist_Click(object sender, RoutedEventArgs e)
    {
        new AbgleichRapidMailBlacklistWindow { Owner = this }.ShowDialog();
        Search();
    }

    private void AbgleichFakturierungsProgramm_Click(object sender, RoutedEventArgs e)
    {
        new AbgleichKundenFakturierungsProgrammWindow { Owner = this }.ShowDialog();
        Search();
    }
}
