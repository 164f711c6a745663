/*
 * Shows the invoices of one file in two grids so the user can check and change net amounts and the
 * prices of extra services before the conversion goes on. TryStart fills in suggested prices and
 * wraps each Rechnung in a RechnungsZeile. Its ZusatzleistungsZeile children write valid text
 * input straight into the model objects and then call back BetragGeaendert, which for DPD
 * converters recomputes the emergency fuel position of the edited invoice. After the window
 * closes, the caller reads HasError and ClosedByUser to decide whether to continue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.DimensionenManager
{
    // Live-Editor: Nach dem Anwenden der Zonenpreise und vor dem Schreiben der CSV-Dateien
    // prueft und aendert der Benutzer die Rechnungen der Datei.
    public partial class LiveRechnungsEditor : Window
    {
        private readonly List<Rechnung> _rechnungen;
        private readonly PaketCsvConverterBase _converter;
        /// <summary>
        /// Null unless the converter is a DpdCsvConverter. EmergencyFuel_Click uses it without a
        /// check, which relies on its button being made visible only when this is set.
        /// </summary>
        private readonly DpdCsvConverter _dpdConverter;
        /// <summary>
        /// One row per Rechnung, in the order of _rechnungen; only TryStart fills it, so the grids
        /// stay empty if TryStart was not called.
        /// </summary>
        private readonly List<RechnungsZeile> _zeilen = new();

        // Gesetzt, wenn der Editor selbst schliesst (Übernehmen oder Fehler).
        private bool _beendet;

        /// <summary>
        /// HasError is set when Übernehmen finds an invalid amount; ClosedByUser is set when the
        /// window closes in any other way. Both stay false only after a clean Übernehmen.
        /// </summary>
        public bool HasError { get; private set; }
        public bool ClosedByUser { get; private set; }

        public LiveRechnungsEditor(List<Rechnung> rechnungen, PaketCsvConverterBase converter)
        {
            InitializeComponent();
            _rechnungen = rechnungen;
            _converter = converter;
            _dpdConverter = converter as DpdCsvConverter;

            if (_dpdConverter != null)
                EmergencyFuelButton.Visibility = Visibility.Visible;
        }

        // Fuellt den Editor mit den Rechnungen der Datei; ohne Rechnungen geht die
        // Konvertierung ohne Editor weiter.
        public bool TryStart()
        {
            // No invoices: nothing is filled, and the false result tells the caller to continue
            // without showing the editor.
            if (_rechnungen.Count == 0)
                return false;

            RechnungVorschlagService vorschlagService = new();
            foreach (Rechnung rechnung in _rechnungen)
            {
                foreach (Zusatzleistung zusatzleistung in rechnung.ZusatzLeistungen)
                {
                    zusatzleistung.VorschlagPreis = vorschlagService.getPreisVorschlag(zusatzleistung);
                    // getPreisVorschlag signals "no suggestion" with -1; the selling price stored
                    // for this product number, parcel service and year is used instead.
                    if (zusatzleistung.VorschlagPreis == -1)
                        zusatzleistung.VorschlagPreis = DatabaseService.Instance.GetVerkaufsPreis(
                            zusatzleistung.ProductNo, _converter.getPaketServiceID(), _converter.getYear());
                }

                // Binds the callback here, so every later amount change in this row or its
                // services goes through BetragGeaendert.
                _zeilen.Add(new RechnungsZeile(rechnung, BetragGeaendert));
            }

            RechnungenGrid.ItemsSource = _zeilen;
            RechnungenGrid.SelectedIndex = 0;
            return true;
        }

        // Bei DPD folgt die Emergency-Fuel-Position den geaenderten Betraegen.
        private void BetragGeaendert(RechnungsZeile zeile)
        {
            // For non-DPD converters _dpdConverter is null, the null-conditional yields null and
            // the method ends; it also ends when the invoice has no such position.
            Zusatzleistung position = _dpdConverter?.GetEmergencyFuelPosition(zeile.Rechnung);
            if (position == null)
                return;

            position.Preis = _dpdConverter.CalculateEmergencyFuelSurcharge(zeile.Rechnung);
            // Setting Preis directly leaves the row's text stale, so the row is refreshed.
            // Aktualisieren is used rather than SetzePreis, because SetzePreis would call this
            // method again and recurse.
            zeile.Zusatzleistungen.First(z => z.Zusatzleistung == position).Aktualisieren();
        }

        private void EingabenAbschliessen()
        {
            // Commits pending cell edits in both grids so typed text has passed through the
            // PreisText and NettobetragText setters before the handlers read any values.
            RechnungenGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ZusatzleistungenGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void VorschlaegeUebernehmen_Click(object sender, RoutedEventArgs e)
        {
            EingabenAbschliessen();
            // Only suggestions of zero or more are applied, so a remaining -1 leaves the price
            // untouched.
            foreach (RechnungsZeile zeile in _zeilen)
                foreach (ZusatzleistungsZeile z in zeile.Zusatzleistungen.Where(z => z.VorschlagPreis >= 0))
                    z.SetzePreis(z.VorschlagPreis);
        }

        // Rechnet die Zuschlaege auf die ausgewaehlte Zusatzleistung auf bzw. nimmt sie zurueck.
        private void EmergencyFuel_Click(object sender, RoutedEventArgs e)
        {
            EingabenAbschliessen();
            if (ZusatzleistungenGrid.SelectedItem is not ZusatzleistungsZeile zeile)
            {
                MessageBox.Show("Bitte eine Zusatzleistung auswählen.");
                return;
            }

            Zusatzleistung zusatzleistung = zeile.Zusatzleistung;
            // Toggles the surcharge. The first click stores the current price and adds the
            // surcharge; the next click restores exactly the stored price. Example: price 10.00
            // with a surcharge of 0.50 becomes 10.50, and the next click returns it to 10.00.
            if (zusatzleistung.EnergieEmergencyFuelCalculated)
            {
                zusatzleistung.EnergieEmergencyFuelCalculated = false;
                zeile.SetzePreis(zusatzleistung.BetragBeforeEmergencyFuelSurcharge);
            }
            else
            {
                zusatzleistung.BetragBeforeEmergencyFuelSurcharge = zusatzleistung.Preis;
                zusatzleistung.EnergieEmergencyFuelCalculated = true;
                // Uses the overload that takes a single Zusatzleistung, not the whole-invoice one
                // used in BetragGeaendert.
                zeile.SetzePreis(zusatzleistung.Preis + _dpdConverter.CalculateEmergencyFuelSurcharge(zusatzleistung));
            }
        }

        private void Uebernehmen_Click(object sender, RoutedEventArgs e)
        {
            EingabenAbschliessen();
            // Set before the check and Close, so Window_Closing does not count this as a user
            // close, even when an error is found.
            _beendet = true;

            // Checks the texts, not the model, because unparsable text never reaches the model.
            // Example: "12x" fails to parse, and "-3" parses but is negative; either one marks the
            // invoice.
            RechnungsZeile fehlerhaft = _zeilen.FirstOrDefault(r =>
                !IstGueltigerBetrag(r.NettobetragText) || r.Zusatzleistungen.Any(z => !IstGueltigerBetrag(z.PreisText)));
            if (fehlerhaft != null)
            {
                // The window still closes; the caller is expected to read HasError and abort.
                HasError = true;
                MessageBox.Show($"Ungültiger Betrag in der Rechnung mit Paketnummer {fehlerhaft.Rechnung.Paketnummer}. Der Import wird abgebrochen.");
            }

            Close();
        }

        // Ein Betrag muss eine Zahl und darf nicht negativ sein.
        private static bool IstGueltigerBetrag(string text)
        {
            // Parsed with the current culture, the same way the row setters parse, so any text
            // that passes here has also been written to the model.
            return double.TryParse(text, out double betrag) && betrag >= 0;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Any close not started by Uebernehmen_Click, such as the title-bar button, counts as
            // closed by the user.
            if (!_beendet)
                ClosedByUser = true;
        }
    }

    // Eine Rechnung im Editor. Der Nettobetrag wird als Text bearbeitet, damit eine
    // ungueltige Eingabe bis zum Übernehmen erhalten bleibt.
    public class RechnungsZeile
    {
        private readonly Action<RechnungsZeile> _betragGeaendert;
        private string _nettobetragText;

        public Rechnung Rechnung { get; }
        public List<ZusatzleistungsZeile> Zusatzleistungen { get; }
        public bool ManuelleAenderungNoetig => Rechnung.manualChangeNecessary;

        public RechnungsZeile(Rechnung rechnung, Action<RechnungsZeile> betragGeaendert)
        {
            Rechnung = rechnung;
            _betragGeaendert = betragGeaendert;
            // Two decimals in the current culture, e.g. 7.5 shows as "7.50" or "7,50" depending on
            // the culture.
            _nettobetragText = rechnung.Nettobetrag.ToString("0.00");
            // Each service row gets a closure that reports this invoice row, so a price change in
            // a service triggers the recomputation for its own invoice.
            Zusatzleistungen = rechnung.ZusatzLeistungen.Select(z => new ZusatzleistungsZeile(z, () => _betragGeaendert(this))).ToList();
        }

        public string NettobetragText
        {
            get => _nettobetragText;
            set
            {
                _nettobetragText = value;
                // Unparsable text keeps the previous Nettobetrag in the model, but the callback
                // still runs; negative values are written and only rejected at Übernehmen.
                if (double.TryParse(value, out double betrag))
                    Rechnung.Nettobetrag = betrag;
                _betragGeaendert(this);
            }
        }
    }

    // Eine Zusatzleistung im Editor; der Preis wird wie der Nettobetrag als Text bearbeitet.
    public class ZusatzleistungsZeile : INotifyPropertyChanged
    {
        private readonly Action _betragGeaendert;
        private string _preisText;

        /// <summary>
        /// Raised only by Aktualisieren, for PreisText, so prices set in code become visible in the
        /// grid.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public Zusatzleistung Zusatzleistung { get; }
        /// <summary>
        /// Filled by the editor's TryStart; -1 means no suggestion exists.
        /// </summary>
        public double VorschlagPreis => Zusatzleistung.VorschlagPreis;

        public ZusatzleistungsZeile(Zusatzleistung zusatzleistung, Action betragGeaendert)
        {
            Zusatzleistung = zusatzleistung;
            _betragGeaendert = betragGeaendert;
            _preisText = zusatzleistung.Preis.ToString("0.00");
        }

        public string PreisText
        {
            get => _preisText;
            set
            {
                _preisText = value;
                if (double.TryParse(value, out double preis))
                    Zusatzleistung.Preis = preis;
                _betragGeaendert();
            }
        }

        public bool VisibleOnCustomerInvoice
        {
            get => Zusatzleistung.VisibleOnCustomerInvoice;
            set
            {
                Zusatzleistung.VisibleOnCustomerInvoice = value;
                // A change of this flag also triggers the callback, so the editor's recomputation
                // runs for it as well.
                _betragGeaendert();
            }
        }

        /// <summary>
        /// Used for prices set in code. It writes the model, refreshes the shown text and then
        /// reports the change; the callback reads the model, so it must come last.
        /// </summary>
        public void SetzePreis(double preis)
        {
            Zusatzleistung.Preis = preis;
            Aktualisieren();
            _betragGeaendert();
        }

        // Zeigt den aktuellen Preis der Zusatzleistung an.
        public void Aktualisieren()
        {
            // Writes the backing field rather than PreisText, so the setter's callback does not
            // fire from here.
            _preisText = Zusatzleistung.Preis.ToString("0.00");
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreisText)));
        }
    }
}
