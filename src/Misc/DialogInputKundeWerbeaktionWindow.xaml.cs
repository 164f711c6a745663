/*
 * Dialog that either lets the user pick a new campaign for a customer from the visible ones (neu
 * true) or shows an existing assignment, where only the date can be changed. In both modes
 * Ok_Click stores the picked date. In new mode it also stores the chosen campaign with its name
 * and description, then closes with DialogResult true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Misc;

public partial class DialogInputKundeWerbeaktionWindow : Window
{
    private readonly bool _neu;

    public Werbeaktion SelectedWerbeaktion { get; private set; }
    public DateTime? SelectedDatum { get; private set; }
    public string WerbeaktionName { get; private set; }
    public string Beschreibung { get; private set; }

    public DialogInputKundeWerbeaktionWindow(string name, string beschreibung, string datum, bool neu)
    {
        InitializeComponent();
        _neu = neu;
        WerbeaktionName = name;
        Beschreibung = beschreibung;

        if (neu)
        {
            // Only campaigns marked Visible are offered.
            WerbeaktionComboBox.ItemsSource = DatabaseService.Instance.GetWerbeaktionen().Where(w => w.Visible).ToList();
        }
        else
        {
            WerbeaktionComboBox.Visibility = Visibility.Collapsed;
            NameLabel.Visibility = Visibility.Visible;
            NameLabel.Text = name;
            BeschreibungLabel.Text = beschreibung;

            // Text that does not match dd.MM.yyyy leaves the picker empty, so SelectedDatum ends
            // up null unless the user picks a date.
            if (DateTime.TryParseExact(datum, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDatum))
                DatumPicker.SelectedDate = parsedDatum;
        }
    }

    private void WerbeaktionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Follows the selection; with nothing selected, the description is cleared.
        BeschreibungLabel.Text = (WerbeaktionComboBox.SelectedItem as Werbeaktion)?.Beschreibung;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_neu)
        {
            // With nothing selected, SelectedWerbeaktion, WerbeaktionName and Beschreibung all
            // become null, and the dialog still returns true.
            SelectedWerbeaktion = WerbeaktionComboBox.SelectedItem as Werbeaktion;
            WerbeaktionName = SelectedWerbeaktion?.Name;
            Beschreibung = SelectedWerbeaktion?.Beschreibung;
        }

        SelectedDatum = DatumPicker.SelectedDate;
        DialogResult = true;
    }
}
