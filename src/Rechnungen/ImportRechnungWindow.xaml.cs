/*
 * Edits one stored invoice. The constructor loads it by id and copies every field into a text box.
 * Save_Click checks the three numeric boxes, writes all boxes back into the same object and passes
 * it with the parcel service id to DatabaseService.UpdateRechnung. RechnungGeaendert tells the
 * opener whether a save went through.
 */
using System.Windows;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Rechnungen
{
    public partial class ImportRechnungWindow : Window
    {
        public bool RechnungGeaendert { get; private set; }

        private readonly OriginalRechnung _rechnung;
        private readonly int _paketServiceId;

        public ImportRechnungWindow(int rechnungId, int paketServiceId)
        {
            InitializeComponent();
            _paketServiceId = paketServiceId;
            // Numbers are shown with ToString in the current culture and read back with TryParse
            // in the same culture, so unchanged values survive the round trip.
            _rechnung = DatabaseService.Instance.GetRechnungById(rechnungId);

            GepardKundennummerInput.Text = _rechnung.GepardKundennummer;
            BelegNrInput.Text = _rechnung.BelegNr.ToString();
            BelegDatumInput.Text = _rechnung.BelegDatum;
            PaketnummerInput.Text = _rechnung.Paketnummer;
            DatumInput.Text = _rechnung.Datum;
            GewichtInput.Text = _rechnung.Gewicht.ToString();
            NettobetragInput.Text = _rechnung.Nettobetrag.ToString();
            SteuerInput.Text = _rechnung.Steuer;
            BezeichnungInput.Text = _rechnung.Bezeichnung;
            LandInput.Text = _rechnung.Land;
            PlzInput.Text = _rechnung.Plz;
            OrtInput.Text = _rechnung.Ort;
            StrasseInput.Text = _rechnung.Strasse;
            HausnummerInput.Text = _rechnung.Hausnummer;
            EmpfaengernameInput.Text = _rechnung.Empfaengername;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // All three numbers are checked before any field is assigned, so a bad entry leaves
            // the object unchanged and the window open.
            if (!long.TryParse(BelegNrInput.Text, out var belegNr)
                || !double.TryParse(GewichtInput.Text, out var gewicht)
                || !double.TryParse(NettobetragInput.Text, out var nettobetrag))
            {
                MessageBox.Show("Bitte gültige Zahlen für Beleg-Nr., Gewicht und Nettobetrag eingeben.");
                return;
            }

            _rechnung.GepardKundennummer = GepardKundennummerInput.Text;
            _rechnung.BelegNr = belegNr;
            _rechnung.BelegDatum = BelegDatumInput.Text;
            _rechnung.Paketnummer = PaketnummerInput.Text;
            _rechnung.Datum = DatumInput.Text;
            _rechnung.Gewicht = gewicht;
            _rechnung.Nettobetrag = nettobetrag;
            _rechnung.Steuer = SteuerInput.Text;
            _rechnung.Bezeichnung = BezeichnungInput.Text;
            _rechnung.Land = LandInput.Text;
            _rechnung.Plz = PlzInput.Text;
            _rechnung.Ort = OrtInput.Text;
            _rechnung.Strasse = StrasseInput.Text;
            _rechnung.Hausnummer = HausnummerInput.Text;
            _rechnung.Empfaengername = EmpfaengernameInput.Text;

            // Dates stay text in the object; a FormatException from the update is taken to mean an
            // unreadable date.
            try
            {
                DatabaseService.Instance.UpdateRechnung(_rechnung, _paketServiceId);
            }
            catch (FormatException)
            {
                // The object already holds the new values at this point; the window stays open so
                // the user can correct the date and save again.
                MessageBox.Show("Bitte ein gültiges Datum für Beleg-Datum und Datum eingeben.");
                return;
            }
            // Set only after the update succeeded; closing the window any other way leaves it
            // false.
            RechnungGeaendert = true;
            Close();
        }
    }
}
