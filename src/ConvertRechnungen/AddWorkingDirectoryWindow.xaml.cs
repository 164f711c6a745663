/*
 * Lets the user pick a folder and give it a name, then saves the pair as a user setting and closes
 * the window.
 */
using System.Windows;
using Microsoft.Win32;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.ConvertRechnungen
{
    public partial class AddWorkingDirectoryWindow : Window
    {
        public AddWorkingDirectoryWindow()
        {
            InitializeComponent();
        }

        private void SelectFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Arbeitsverzeichnis wählen" };
            // ShowDialog returns a nullable bool, so only an explicit confirm fills the text box;
            // cancel leaves any earlier path as it was.
            if (dialog.ShowDialog(this) == true)
                PathTextBox.Text = dialog.FolderName;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed but the path is not: a name of only blanks counts as empty,
            // while the path is stored exactly as the text box shows it.
            var name = NameTextBox.Text.Trim();
            if (name.Length == 0 || PathTextBox.Text.Length == 0)
            {
                MessageBox.Show("Bitte Name und Ordner angeben.");
                return;
            }

            // ConvertRechnungen liest die Verzeichnisse ueber den Schluessel "workingDirectory".
            DatabaseService.Instance.SetUserSetting(name, PathTextBox.Text, "workingDirectory");
            Close();
        }
    }
}
