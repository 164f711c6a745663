/*
 * Matches customer numbers from an .xls sheet onto stored customers by email address.
 * SelectFile_Click remembers the chosen path. Import_Click then calls ReadExcelFile, which refills
 * the shared _headers and _data fields from that path, and turns the rows into email and number
 * pairs. Each pair is looked up by email through DatabaseService, and every matching record gets
 * the number and is saved back.
 */
using Microsoft.Win32;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace RechnungsManager_V2.Marketing
{
    public partial class AbgleichKundenFakturierungsProgrammWindow : Window
    {
        private string _selectedPath = "";
        private List<string> _headers = new List<string>();
        private List<List<string>> _data = new List<List<string>>();

        public AbgleichKundenFakturierungsProgrammWindow()
        {
            InitializeComponent();

            // Makes legacy code-page encodings available, which the binary .xls format can use for
            // its text. It runs once when the window is built, before any file is read.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "XLS-Datei auswählen";
            dialog.Filter = "XLS-Dateien (*.xls)|*.xls";

            if (dialog.ShowDialog() == true)
            {
                _selectedPath = dialog.FileName;
                FilenameLabel.Text = Path.GetFileName(_selectedPath);
            }
        }

        /// <summary>
        /// Reads only the first worksheet. Its first row becomes _headers and each later row
        /// becomes a list of cell texts in _data, with empty cells as empty strings. Both fields
        /// are replaced on each call, so a second import does not mix in rows from an earlier file.
        /// </summary>
        private void ReadExcelFile()
        {
            _headers = new List<string>();
            _data = new List<List<string>>();

            using (var stream = File.Open(_selectedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
                {
                    bool first = true;

                    while (reader.Read())
                    {
                        var row = new List<string>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row.Add(reader.GetValue(i)?.ToString() ?? "");
                        }

                        if (first)
                        {
                            _headers = row;
                            first = false;
                        }
                        else
                        {
                            _data.Add(row);
                        }
                    }
                }
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedPath))
            {
                MessageBox.Show("Bitte zuerst eine Datei auswählen.");
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            var kunden = new List<Kunde>();

            try
            {
                ReadExcelFile();

                // Header names are matched exactly and case-sensitively. If EMAIL or KUNDENNR is
                // absent, no row qualifies and the import reports 0; a missing Kategorien column
                // only turns off the supplier filter.
                int emailIdx = _headers.IndexOf("EMAIL");
                int knrIdx = _headers.IndexOf("KUNDENNR");
                int katIdx = _headers.IndexOf("Kategorien");

                foreach (var row in _data)
                {
                    if (emailIdx >= 0 && knrIdx >= 0 && !string.IsNullOrWhiteSpace(row[knrIdx]))
                    {
                        string kat = katIdx >= 0 ? row[katIdx] : "";
                        if (kat == "Lieferant") continue;

                        string email = row[emailIdx];
                        if (string.IsNullOrWhiteSpace(email)) continue;

                        // A value such as "10023" is kept as 10023, while text like "K-17" fails
                        // to parse and the row is skipped.
                        if (!int.TryParse(row[knrIdx], out int knr))
                            continue;

                        kunden.Add(new Kunde
                        {
                            Email = email,
                            Kundennummer = knr
                        });
                    }
                }

                foreach (var kunde in kunden)
                {
                    var search = new Kunde
                    {
                        Email = kunde.Email
                    };

                    // Every record with this email is updated, so one file row can renumber
                    // several stored customers.
                    var results = DatabaseService.Instance.FindKunde(search);

                    foreach(var res in results)
                    {
                        res.Kundennummer = kunde.Kundennummer;
                        DatabaseService.Instance.InsertOrUpdateKunde(res);
                    }
                }
            }
            catch (Exception ex)
            {
                // Updates saved before the failure stay in the database. The cursor is reset here
                // because the return skips the reset below.
                Mouse.OverrideCursor = null;
                MessageBox.Show("Fehler beim Abgleich: " + ex.Message);
                return;
            }

            Mouse.OverrideCursor = null;
            // The count is of file rows accepted above, not of database records changed.
            MessageBox.Show($"Import abgeschlossen. {kunden.Count} Kunden wurden aktualisiert.");
        }
    }
}
