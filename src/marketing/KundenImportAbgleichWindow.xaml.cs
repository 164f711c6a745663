/*
 * Shows existing customers beside an optional customer being imported so the user can compare
 * them; the caller reads DialogResult for import (true) or skip (false), and AbortComplete for
 * stopping the whole import. The one-argument constructor hides the new-customer parts and
 * relabels Cancel to "Weiter", leaving only the list.
 */
using System.Collections.Generic;
using System.Windows;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Marketing
{
    /// <summary>
    /// Interaction logic for KundenImportAbgleichWindow.xaml
    /// </summary>
    public partial class KundenImportAbgleichWindow : Window
    {
        private readonly List<Kunde> _kunden;
        
        private readonly Kunde? _newKunde;

        public KundenImportAbgleichWindow(Kunde newKunde ,List<Kunde> kunden)
        {
            InitializeComponent();
            // The caller's list is stored, not copied, so changes made in EditKunden_Click reach
            // the caller too.
            _kunden = kunden;
            _newKunde = newKunde;
            
            Left = 100;
            Top = 100;
            
            ShowNewKunde();
            ShowKunden();
        }
        
        public KundenImportAbgleichWindow(List<Kunde> kunden)
        {
            InitializeComponent();
            _kunden = kunden;
            
            Left = 100;
            Top = 100;
            
            //hide newKunde stuff
            NewKundeHeader.Visibility = Visibility.Collapsed;
            NewKundenGrid.Visibility = Visibility.Collapsed;
            ImportButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Weiter";
            
            ShowKunden();
        }

        private void ShowKunden()
        {
            // A fresh copy is bound each time so the grid shows the changed contents after edits.
            KundenGrid.ItemsSource = _kunden.ToList();
        }

        private void ShowNewKunde()
        {
            if (_newKunde != null)
                NewKundenGrid.ItemsSource = new[]{_newKunde};
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public bool AbortComplete {get; private set;}
        
        private void CancelCompleteImport_Click(object sender, RoutedEventArgs e)
        {
            // Also closes the dialog with false; AbortComplete tells this apart from a plain
            // cancel.
            AbortComplete = true;
            DialogResult = false;
        }

        private void EditKunden_Click(object sender, RoutedEventArgs e)
        {
            if (KundenGrid.SelectedItem is not Kunde kunde)
            {
                MessageBox.Show("Bitte Kunde auswählen");
                return;
            }
            
            var bearbeitenWindow = new KundenBearbeitenWindow(kunde.Id)
            {
                Owner = this
            };
            bearbeitenWindow.ShowDialog();
            
            //refresh Grid
            _kunden[_kunden.IndexOf(kunde)] = DatabaseService.Instance.GetKunde(kunde.Id) ?? kunde;
            _kunden.RemoveAll(k => !DatabaseService.Instance.CheckKundeExisting(k.Id));
            ShowKunden();
        }
    }
}
