/*
 * Modal dialog that describes a group of parcels with no unique customer match, using the first
 * parcel's sender and recipient, and lets the user pick one candidate account. Picking sets
 * SelectedAccount and closes with DialogResult true; the default button clears it and closes with
 * false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.ConvertRechnungen;

public partial class KundenZuordnungWindow : Window
{
    public RenvetraAccount SelectedAccount { get; private set; }

    public KundenZuordnungWindow(List<Rechnung> pakete, List<KundenKandidat> kandidaten)
    {
        InitializeComponent();

        // An empty list throws here, so callers must pass at least one parcel.
        var erstes = pakete[0];

        InfoText.Text =
            $"{pakete.Count} Paket(e) ohne eindeutige Kundenzuordnung: {erstes.Bezeichnung}";

        // Only five parcel numbers are listed; seven parcels show five followed by " ...".
        DetailText.Text =
            $"Absender: {erstes.SName}, {erstes.SStrasse}, {erstes.SPlz} {erstes.SOrt}\n"
            + $"Empfänger: {erstes.Empfaengername}, {erstes.Strasse}, {erstes.Plz} {erstes.Ort}\n"
            + $"Paketnummern: {string.Join(", ", pakete.Select(p => p.Paketnummer).Take(5))}{(pakete.Count > 5 ? " ..." : "")}";

        KandidatenGrid.ItemsSource = kandidaten;
        if (kandidaten.Count > 0)
            KandidatenGrid.SelectedIndex = 0;
    }

    private void Zuordnen_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, for example an empty candidate list, the dialog stays open.
        if (KandidatenGrid.SelectedItem is not KundenKandidat kandidat)
        {
            MessageBox.Show("Bitte einen Kunden auswählen.");
            return;
        }

        SelectedAccount = kandidat.Account;
        DialogResult = true;
    }

    private void Standard_Click(object sender, RoutedEventArgs e)
    {
        // Null tells the caller that no account was chosen.
        SelectedAccount = null;
        DialogResult = false;
    }
}
