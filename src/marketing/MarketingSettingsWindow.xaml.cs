/*
 * Lets the user manage promotional campaigns and customer types in two grids. Each action reads
 * the selected rows or an input box, calls the shared database service, then reloads the affected
 * grid from the database so the display shows stored state. Campaign rows are wrapped in a small
 * view type that supplies display text, including a marker for visible campaigns.
 */
using System.Windows;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using System.Linq;
using System.Collections.Generic;

namespace RechnungsManager_V2.Marketing;

/// <summary>
/// Read-only adapter over one campaign; its text properties read through to the wrapped object,
/// which is kept so selected rows can be mapped back to campaign Ids.
/// </summary>
public class WerbeaktionSettingsRow
{
    public WerbeaktionSettingsRow(Werbeaktion werbeaktion)
    {
        Werbeaktion = werbeaktion;
    }

    public Werbeaktion Werbeaktion { get; }
    public string Name => Werbeaktion.Name;
    public string Beschreibung => Werbeaktion.Beschreibung;
    /// <summary>
    /// Visible campaigns show "X", hidden ones an empty cell.
    /// </summary>
    public string SichtbarText => Werbeaktion.Visible ? "X" : "";
}

public partial class MarketingSettingsWindow : Window
{
    private List<Werbeaktion> _werbeaktionen = new List<Werbeaktion>();
    private List<string> _kundenTypes = new List<string>();

    public MarketingSettingsWindow()
    {
        InitializeComponent();
        RefreshWerbeaktionen();
        RefreshKundenTypen();
    }

    private void RefreshWerbeaktionen()
    {
        _werbeaktionen = DatabaseService.Instance.GetWerbeaktionen();
        WerbeaktionenGrid.ItemsSource = _werbeaktionen.Select(w => new WerbeaktionSettingsRow(w)).ToList();
    }

    private void RefreshKundenTypen()
    {
        _kundenTypes = DatabaseService.Instance.GetKundenTypes();
        KundenTypenGrid.ItemsSource = _kundenTypes;
    }

    private List<int> GetSelectedWerbeaktionIds()
    {
        // Every grid item is a campaign row, so each selection maps back to its campaign Id.
        return WerbeaktionenGrid.SelectedItems.Cast<WerbeaktionSettingsRow>().Select(r => r.Werbeaktion.Id).ToList();
    }

    private void DeleteWerbeaktionen_Click(object sender, RoutedEventArgs e)
    {
        var ids = GetSelectedWerbeaktionIds();
        // With nothing selected there is no database call and no refresh; hide and show use the
        // same guard.
        if (ids.Count == 0)
            return;

        DatabaseService.Instance.DeleteWerbeaktionen(ids);
        RefreshWerbeaktionen();
    }

    private void HideWerbeaktionen_Click(object sender, RoutedEventArgs e)
    {
        var ids = GetSelectedWerbeaktionIds();
        if (ids.Count == 0)
            return;

        DatabaseService.Instance.SetWerbeaktionenVisible(ids, false);
        RefreshWerbeaktionen();
    }

    private void ShowWerbeaktionen_Click(object sender, RoutedEventArgs e)
    {
        var ids = GetSelectedWerbeaktionIds();
        if (ids.Count == 0)
            return;

        DatabaseService.Instance.SetWerbeaktionenVisible(ids, true);
        RefreshWerbeaktionen();
    }

    private void InsertWerbeaktion_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only names are rejected with a message; the description may be
        // empty.
        if (string.IsNullOrWhiteSpace(NewWerbeaktionName.Text))
        {
            MessageBox.Show("Bitte vergeben sie der Aktion einen Namen");
            return;
        }

        DatabaseService.Instance.InsertWerbeaktion(new Werbeaktion
        {
            Name = NewWerbeaktionName.Text,
            Beschreibung = NewWerbeaktionBeschreibung.Text,
            Visible = true
        });

        // Inputs are cleared only after an insert, so a rejected entry stays in place for
        // correction.
        NewWerbeaktionName.Text = "";
        NewWerbeaktionBeschreibung.Text = "";

        RefreshWerbeaktionen();
    }

    private void DeleteKundenTypen_Click(object sender, RoutedEventArgs e)
    {
        // Customer types are plain strings, so the selection is deleted by name.
        var selectedTypes = KundenTypenGrid.SelectedItems.Cast<string>().ToList();

        if (selectedTypes.Count == 0)
            return;

        DatabaseService.Instance.DeleteKundenTypes(selectedTypes);
        RefreshKundenTypen();
    }

    private void InsertKundenType_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewKundenTypInput.Text))
        {
            MessageBox.Show("Bitte vergeben sie dem Typen einen Namen");
            return;
        }
            
        // The text is stored as typed, without trimming.
        DatabaseService.Instance.InsertKundenType(NewKundenTypInput.Text);
        NewKundenTypInput.Text = "";
        RefreshKundenTypen();
    }
}
