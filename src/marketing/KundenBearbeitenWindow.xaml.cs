/*
 * Edits one customer: the constructor loads it by id, or starts a blank one with that id, fills
 * the form and lists its Werbeaktionen in a grid. Changes to Werbeaktionen and status stay on the
 * in-memory customer until Save copies the form back and hands everything to SaveKunden in one
 * call. Removed Werbeaktionen are kept in a side list so Save can still send them, flagged, to the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using RechnungsManager_V2.Misc;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Marketing;

/// <summary>
/// Interaction logic for KundenBearbeitenWindow.xaml
/// </summary>
public partial class KundenBearbeitenWindow : Window
{
    /// <summary>
    /// Set after a successful save or a deletion, so the opener can tell after ShowDialog whether
    /// to reload.
    /// </summary>
    public bool KundeGeaendert { get; private set; }
    
    private readonly Kunde _kunde;

    /// <summary>
    /// Werbeaktionen removed since the last successful save; keeping them out of
    /// _kunde.Werbeaktionen keeps grid rows aligned with list indexes.
    /// </summary>
    private readonly List<Werbeaktion> _deletetWerbeaktionen = [];

    public KundenBearbeitenWindow(int kundeId)
    {
        InitializeComponent();

        // With no stored record, a blank customer carrying only the requested id is edited, so
        // _kunde is never null.
        _kunde = DatabaseService.Instance.GetKunde(kundeId) ?? new Kunde {Id = kundeId};

        // Load data to form
        LoadKunde();
    }

    private void LoadKunde()
    {
        KundennummerInput.Text = _kunde.Kundennummer.ToString();
        FirmennameInput.Text = _kunde.Firmenname;
        AnredeInput.Text = _kunde.Anrede;
        TitelInput.Text = _kunde.Titel;
        VornameInput.Text = _kunde.Vorname;
        NachnameInput.Text = _kunde.Nachname;
        StrasseInput.Text = _kunde.Strasse;
        HausnummerInput.Text = _kunde.Hausnummer;
        PlzInput.Text = _kunde.Plz;
        OrtInput.Text = _kunde.Ort;
        LandInput.Text = _kunde.Land;
        TelefonInput.Text = _kunde.Telefon;
        EmailInput.Text = _kunde.Email;
        HomepageInput.Text = _kunde.Homepage;
        BemerkungInput.Text = _kunde.Bemerkung;
        ErstelldatumLabel.Text = _kunde.Date;
        KundenTypInput.Text = _kunde.Typ;
        KundenTypInput.ItemsSource = DatabaseService.Instance.GetKundenTypes();

        StatusButton.Content = _kunde.Status == 1 ? "Kunde Deaktivieren" : "Kunde Aktivieren";

        ShowWerbeaktionen();
    }

    /// <summary>
    /// Turns "yyyy-MM-dd" into "dd.MM.yyyy", e.g. "2023-07-04" becomes "04.07.2023"; any string not
    /// matching exactly comes back unchanged.
    /// </summary>
    private static string FormatDatumForDisplay(string datum)
    {
        if (System.DateTime.TryParseExact(datum, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDatum))
        {
            return parsedDatum.ToString("dd.MM.yyyy");
        }
        else
        {
            return datum;
        }
    }

    private void ShowWerbeaktionen()
    {
        // Sorting the list itself keeps grid row i pointing at _kunde.Werbeaktionen[i], which
        // GetSelectedWerbeaktion depends on; ordinal order of "yyyy-MM-dd" strings is
        // chronological.
        _kunde.Werbeaktionen.Sort((a, b) => string.CompareOrdinal(a.Datum, b.Datum));

        // The grid gets display-only projections, so its SelectedItem is not a Werbeaktion and
        // selection is resolved by index.
        WerbeaktionenGrid.ItemsSource = _kunde.Werbeaktionen
            .Select(w => new
            {
                w.Name,
                w.Beschreibung,
                Datum = FormatDatumForDisplay(w.Datum)
            })
            .ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Non-numeric input leaves kundennummer at 0, which is then stored.
        int.TryParse(KundennummerInput.Text, out var kundennummer);

        _kunde.Kundennummer = kundennummer;
        _kunde.Firmenname = FirmennameInput.Text;
        _kunde.Anrede = AnredeInput.Text;
        _kunde.Titel = TitelInput.Text;
        _kunde.Vorname = VornameInput.Text;
        _kunde.Nachname = NachnameInput.Text;
        _kunde.Hausnummer = HausnummerInput.Text;
        _kunde.Strasse = StrasseInput.Text;
        _kunde.Plz = PlzInput.Text;
        _kunde.Ort = OrtInput.Text;
        _kunde.Land = LandInput.Text;
        _kunde.Email = EmailInput.Text;
        _kunde.Telefon = TelefonInput.Text;
        _kunde.Homepage = HomepageInput.Text;
        _kunde.Typ = KundenTypInput.Text;
        _kunde.Bemerkung = BemerkungInput.Text;

        // Removed entries are put back so SaveKunden receives them with Deletet set.
        _kunde.Werbeaktionen.AddRange(_deletetWerbeaktionen);
        // Entries lacking a name or date are dropped before saving, removed ones included.
        _kunde.Werbeaktionen.RemoveAll(w => string.IsNullOrEmpty(w.Name) || string.IsNullOrEmpty(w.Datum));

        var fehler = DatabaseService.Instance.SaveKunden([_kunde]);
        // Runs even when saving failed, so the list again holds only live entries; removed ones
        // stay in _deletetWerbeaktionen and are re-added on the next attempt, since that list is
        // cleared only after success.
        _kunde.Werbeaktionen.RemoveAll(w => w.Deletet);
        if (fehler != null)
        {
            MessageBox.Show(fehler);
            return;
        }

        KundeGeaendert = true;
        
        _deletetWerbeaktionen.Clear();
        
        MessageBox.Show("Gespeichert");
    }

    private void NewWerbeaktion_Click(object sender, RoutedEventArgs e)
    {
        var win = new DialogInputKundeWerbeaktionWindow("", "", "", true)
        {
            Owner = this
        };
        if (win.ShowDialog() == true)
        {
            if (win.SelectedWerbeaktion == null || win.SelectedDatum == null)
            {
                MessageBox.Show("Bitte Werbeaktion und Datum auswaehlen.");
                return;
            }
            // The "yyyy-MM-dd" format keeps the ordinal sort and FormatDatumForDisplay working.
            _kunde.Werbeaktionen.Add(new Werbeaktion
            {
                Id = 0,
                WerbeaktionId = win.SelectedWerbeaktion.WerbeaktionId,
                Name = win.WerbeaktionName,
                Beschreibung = win.Beschreibung,
                Datum =  win.SelectedDatum.Value.ToString("yyyy-MM-dd")
            });
            ShowWerbeaktionen();
        }
    }

    private Werbeaktion? GetSelectedWerbeaktion()
    {
        var index = WerbeaktionenGrid.SelectedIndex;

        if (index < 0 || index >= _kunde.Werbeaktionen.Count)
            return null;
        
        return _kunde.Werbeaktionen[index];
    }

    private void EditWerbeaktion_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedWerbeaktion() is not { } werbeaktion)
        {
            MessageBox.Show("Bitte wählen Sie eine Werbeaktion aus");
            return;
        }

        // Only the date is taken back from the dialog; the current date is passed in display
        // format.
        var win = new DialogInputKundeWerbeaktionWindow(werbeaktion.Name, werbeaktion.Beschreibung, FormatDatumForDisplay(werbeaktion.Datum), false)
        {
            Owner = this
        };
        
        if (win.ShowDialog() == true)
        {
            if (win.SelectedDatum != null)
            {
                // The new date can move the row, so the list is re-sorted.
                werbeaktion.Datum = win.SelectedDatum.Value.ToString("yyyy-MM-dd");
                werbeaktion.Edit = true;
                ShowWerbeaktionen();
            }
        }
    }

    private void DeleteWerbeaktion_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedWerbeaktion() is not { } werbeaktion)
        {
            MessageBox.Show("Bitte wählen Sie eine Werbeaktion aus");
            return;
        }
        
        // The flag lets SaveKunden remove it while the grid no longer shows it.
        werbeaktion.Deletet = true;
        
        _deletetWerbeaktionen.Add(werbeaktion);
        _kunde.Werbeaktionen.Remove(werbeaktion);
        
        ShowWerbeaktionen();
    }

    private void DeleteKunde_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("Möchten Sie diesen Kunden wirklich unwiederruflich löschen?", "Kunden löschen", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // Deletion happens at once after confirmation, independent of Save.
            DatabaseService.Instance.DeleteKunde(_kunde.Id);
            KundeGeaendert = true;
            Close();
        }
    }

    private void StatusButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the in-memory customer and button text change; nothing is written until Save passes
        // _kunde to SaveKunden.
        if (_kunde.Status == 1)
        {
            _kunde.Status = 0;
            StatusButton.Content = "Kunde Aktivieren";
        }
        else
        {
            _kunde.Status = 1;
            StatusButton.Content = "Kunde Deaktivieren";
        }
    }

    private void PrintAddress_Click(object sender, RoutedEventArgs e)
    {
        // Prints from _kunde, so unsaved form edits are not included.
        var adressenDruckenService = new AdressenDruckenService();
        adressenDruckenService.DruckeAdressen(_kunde);
    }
}
