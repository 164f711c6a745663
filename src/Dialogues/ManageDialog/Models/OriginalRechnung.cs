/*
 * Plain record for one line of an original invoice as imported. Strings default to empty, except
 * ArtikelNr, which defaults to "0". Numbers default to zero, and Status defaults to 0.
 * RechnungKorrekturPosition extends this type.
 */
namespace RechnungsManager_V2.Models
{
    public class OriginalRechnung
    {
        public int Id { get; set; }
        public string ContactId { get; set; } = "";
        public string GepardKundennummer { get; set; } = "";
        public long BelegNr { get; set; } = 0;
        public string BelegDatum { get; set; } = "";
        public string Paketnummer { get; set; } = "";
        public string Datum { get; set; } = "";
        public double Gewicht { get; set; } = 0.0;
        public double Nettobetrag {  get; set; } = 0.0;
        public string Steuer { get; set; } = "";
        public string ArtikelNr { get; set; } = "0";
        public string Bezeichnung { get; set; } = "";
        public string Referenz { get; set; } = "";
        public string Frankatur { get; set; } = "";
        public string Land { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Hausnummer { get; set; } = "";
        public string Empfaengername { get; set; } = "";
        public string Dateiname { get; set; } = "";
        public int Status { get; set; } = 0;
    }
}
