/*
 * Holds one bookkeeping record built from an imported file. The constants give the column indexes
 * for contact id, document number, document date and amount. The account and tax-key properties
 * carry fixed defaults unless they are set.
 */
namespace RechnungsManager_V2.Models
{
    public class BuchhaltungsDatei
    {
        public const int KontaktIdSpalte = 0;
        public const int BetragSpalte = 7;
        public const int BelegDatumSpalte = 3;
        public const int BelegNummerSpalte = 2;
        public string Dateiname { get; set; } = "";
        public string BelegDatum { get; set; } = "";
        public string BelegNummer { get; set; } = "";
        public double Summe { get; set; }
        public string KontaktId { get; set; } = "";
        public string BuchungsText { get; set; } = "";
        public string Konto { get; set; } = "90601";
        public string GegenKonto { get; set; } = "3123";
        public string SollHaben { get; set; } = "H";
        public string UstSchluessel { get; set; } = "94";
    }
}
