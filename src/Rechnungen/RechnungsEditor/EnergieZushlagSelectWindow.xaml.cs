/*
 * Offers the positions of a batch, minus the surcharge positions themselves, all checked by
 * default. On OK it sums the net amounts and the BetragAenderung values of the checked positions.
 * The caller reads Summe and SummeBearbeiteteRechnung after DialogResult true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Rechnungen.RechnungsEditor
{
    // Auswahl der Positionen, auf die ein Energiezuschlag / Emergency Fuel berechnet wird.
    public partial class EnergieZushlagSelectWindow : Window
    {
        // Die Zuschlagspositionen selbst werden nicht angeboten.
        private static readonly string[] ZuschlagArtikelNr =
            { RechnungskorrekturWindow.ArtikelNrEnergiezuschlag, RechnungskorrekturWindow.ArtikelNrEmergencyFuel };

        private readonly List<SelectableRechnung> _positionen;

        public double Summe { get; private set; }
        public double SummeBearbeiteteRechnung { get; private set; }

        public EnergieZushlagSelectWindow(List<RechnungKorrekturPosition> batch)
        {
            InitializeComponent();
            _positionen = batch
                .Where(p => !ZuschlagArtikelNr.Contains(p.ArtikelNr))
                .Select(p => new SelectableRechnung(p) { IsSelected = true })
                .ToList();
            PositionenGrid.ItemsSource = _positionen;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var gewaehlt = _positionen.Where(p => p.IsSelected).Select(p => p.Rechnung).ToList();
            // At least one position is required, so the sums never come from an empty selection;
            // the dialog stays open.
            if (gewaehlt.Count == 0)
            {
                MessageBox.Show("Bitte mindestens eine Position auswaehlen.");
                return;
            }

            // Example: checked positions with net 10 and 5.5 and BetragAenderung 8 and 5.5 give
            // Summe 15.5 and SummeBearbeiteteRechnung 13.5.
            Summe = gewaehlt.Sum(p => p.Nettobetrag);
            SummeBearbeiteteRechnung = gewaehlt.Sum(p => p.BetragAenderung);
            DialogResult = true;
        }
    }
}
