/*
 * Lets the user pick one CSV file or a folder of CSV files, shows what BuchhaltungsDateiService
 * reads from them in DateienGrid, and writes one booking file into a second folder the user
 * chooses. Both pick handlers go through LadeDateien, which replaces _dateien, the list the grid
 * shows and that Erzeugen_Click later writes. Grid edits change those same objects, so they reach
 * the output file.
 */
using Microsoft.Win32;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Models.FolderDialog;
using RechnungsManager_V2.Services;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace RechnungsManager_V2.Buchhaltung
{
    public partial class BuchhaltungsDateienErzeugenWindow : Window
    {
        private readonly BuchhaltungsDateiService _service = new();
        /// <summary>
        /// Starts empty, so Erzeugen_Click refuses to run before anything was loaded. It stays
        /// empty when the chosen files had no data rows, because LeseDateien leaves such files out.
        /// </summary>
        private List<BuchhaltungsDatei> _dateien = new();

        public BuchhaltungsDateienErzeugenWindow()
        {
            InitializeComponent();
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV Files|*.csv",
                Title = "CSV-Datei auswaehlen"
            };

            if (dialog.ShowDialog() == true)
            {
                InputPathLabel.Text = dialog.FileName;
                LadeDateien(new[] { dialog.FileName });
            }
        }

        private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderPickerWindow(null, "*.csv") { Owner = this, Title = "Eingabe-Ordner auswaehlen" };

            if (dialog.ShowDialog() == true && dialog.SelectedPath is { } selected)
            {
                InputPathLabel.Text = selected;
                // Directory.GetFiles without a SearchOption looks only at the top level of the
                // folder, not into subfolders.
                LadeDateien(Directory.GetFiles(selected, "*.csv"));
            }
        }

        private void LadeDateien(IEnumerable<string> pfade)
        {
            _dateien = _service.LeseDateien(pfade);
            DateienGrid.ItemsSource = _dateien;
        }

        private void Erzeugen_Click(object sender, RoutedEventArgs e)
        {
            if (_dateien.Count == 0)
            {
                MessageBox.Show("Bitte Datei oder Ordner auswaehlen.");
                return;
            }

            // Commits a row still in edit mode so its last typed value reaches the object before
            // writing; without this a change in the focused cell would be missing from the file.
            DateienGrid.CommitEdit(DataGridEditingUnit.Row, true);

            var dialog = new OpenFolderDialog { Title = "Speicherort waehlen" };
            if (dialog.ShowDialog() != true)
            {
                MessageBox.Show("Kein Ordner ausgewaehlt.");
                return;
            }

            // The output file name carries the current timestamp. The returned path is not used;
            // the chosen folder itself is opened with the shell afterwards.
            _service.SchreibeBuchungsdatei(_dateien, dialog.FolderName);
            Process.Start(new ProcessStartInfo(dialog.FolderName) { UseShellExecute = true });
        }
    }
}
