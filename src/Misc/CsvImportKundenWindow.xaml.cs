/*
 * Reads customers from a CSV file when the window is created and lists them in a grid.
 * Import_Click then stores them one by one, asking the user through KundenImportAbgleichWindow
 * whenever the database already holds matching customers.
 */
using System.Collections.Generic;
using System.Windows;
using RechnungsManager_V2.Marketing;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Misc;

public partial class CsvImportKundenWindow : Window
{
    private readonly List<Kunde> _kunden;

    public CsvImportKundenWindow(string fileName)
    {
        InitializeComponent();
        _kunden = KundenCsvImportService.ReadKunden(fileName);
        KundenGrid.ItemsSource = _kunden;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var importiert = 0;

        foreach (var kunde in _kunden)
        {
            var matches = DatabaseService.Instance.FindKunde(kunde);

            if (matches.Count > 0)
            {
                var abgleich = new KundenImportAbgleichWindow(kunde, matches)
                {
                    Owner = this
                };

                // Cancelling the comparison skips only this customer. If the dialog reports
                // AbortComplete, the loop stops, so later customers are not imported while earlier
                // ones stay saved.
                if (abgleich.ShowDialog() != true)
                {
                    if (abgleich.AbortComplete)
                        break;
                    continue;
                }
            }

            DatabaseService.Instance.InsertOrUpdateKunde(kunde);
            // Counts only customers actually handed to InsertOrUpdateKunde; skipped ones are not
            // included in the message.
            importiert++;
        }

        MessageBox.Show($"Es wurden {importiert} Kunden importiert.");
        Close();
    }
}
