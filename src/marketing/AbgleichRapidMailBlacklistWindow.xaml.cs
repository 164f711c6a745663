/*
 * Deactivates stored customers whose email appears in a semicolon-separated file. SelectFile_Click
 * stores the path. Import_Click reads every nonblank line, takes its first field as an email,
 * looks each one up through DatabaseService, and passes the ids of the distinct matching records
 * to DeactivateKunden in one call. On success the window closes with a positive DialogResult.
 */
using Microsoft.Win32;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RechnungsManager_V2.Marketing
{
    public partial class AbgleichRapidMailBlacklistWindow : Window
    {
        private string _selectedCsvPath = "";

        public AbgleichRapidMailBlacklistWindow()
        {
            InitializeComponent();
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "CSV-Datei auswählen";
            dialog.Filter = "CSV-Dateien (*.csv)|*.csv";

            if (dialog.ShowDialog() == true)
            {
                _selectedCsvPath = dialog.FileName;
                FilenameLabel.Text = Path.GetFileName(_selectedCsvPath);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedCsvPath))
            {
                MessageBox.Show("Bitte zuerst eine Datei auswählen.");
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            var kunden = new List<Kunde>();

            try
            {
                List<string> emails = new();

                foreach (var line in File.ReadAllLines(_selectedCsvPath))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var parts = line.Split(';');
                        string email = parts[0].Trim();
                        if (!string.IsNullOrWhiteSpace(email)) emails.Add(email);
                    }
                }

                foreach (var email in emails)
                {
                    var search = new Kunde
                    {
                        Email = email
                    };

                    var results = DatabaseService.Instance.FindKunde(search);
                    // Only records whose Id isn't collected yet are added, so a customer matched
                    // by several lines is deactivated and counted once.
                    kunden.AddRange(results.Where(r => !kunden.Any(k => k.Id == r.Id)));
                }

                var ids = kunden.Select(k => k.Id).ToList();

                // Nothing is deactivated if any lookup throws, because this single call comes
                // after all searches finish.
                DatabaseService.Instance.DeactivateKunden(ids);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Fehler beim Abgleich: " + ex.Message);
                return;
            }

            Mouse.OverrideCursor = null;
            MessageBox.Show($"Es wurden {kunden.Count} Kunden deaktiviert.");
            // Reached only on success; the error path returns before this and leaves the window
            // open.
            this.DialogResult = true;
        }
    }
}
