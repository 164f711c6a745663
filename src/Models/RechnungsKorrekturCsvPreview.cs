/*
 * Carries one generated correction CSV text together with the document number, customer number,
 * total, month and invoice number used to build it.
 */
namespace RechnungsManager_V2.Services
{
    public class RechnungsKorrekturCsvPreview
    {
        public string FileName { get; set; }
        public string Content { get; set; }
        public long BelegNr { get; set; }
        public string Kundennummer { get; set; }
        public double Gesamtsumme { get; set; }

        public string RechnungsMonth { get; set; }

        public int Rechnungsnummer { get; set; }
    }
}
