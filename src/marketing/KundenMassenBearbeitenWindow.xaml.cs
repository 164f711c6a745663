/*
 * Applies one country and one company type from the dialog to every customer in the list given to
 * the constructor, then saves each customer through the database service and closes with a
 * positive result.
 */
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using System;
using System.Collections.Generic;
using System.Windows;

namespace RechnungsManager_V2.Marketing;

public partial class KundenMassenBearbeitenWindow : Window
{
    private readonly List<Kunde> _kunden;

    public KundenMassenBearbeitenWindow(List<Kunde> kunden)
    {
        InitializeComponent();
        _kunden = kunden;
        FirmenartInput.ItemsSource = DatabaseService.Instance.GetKundenTypes();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var land = LandInput.Text;
        var typ = FirmenartInput.Text;

        foreach (var kunde in _kunden)
        {
            // An empty country is always overwritten with the input; a filled one only when the
            // overwrite box is ticked.
            if (String.IsNullOrEmpty(kunde.Land) || LandUeberschreibenCheckBox.IsChecked == true)
                kunde.Land = land;

            if (!String.IsNullOrEmpty(kunde.Typ) && FirmenartUeberschreibenCheckBox.IsChecked != true)
                continue;

            kunde.Typ = typ;
        }

        foreach (var liveKunde in _kunden)
        {
            DatabaseService.Instance.InsertOrUpdateKunde(liveKunde);
        }

        DialogResult = true;
    }
}
