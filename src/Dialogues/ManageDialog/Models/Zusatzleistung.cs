/*
 * Extra service with a price, its original price and a product number.
 */
namespace RechnungsManager_V2.Models
{
    public class Zusatzleistung
    {
        /// <summary>
        /// A public field that no constructor sets, so it starts at 0.0.
        /// </summary>
        public double VorschlagPreis;
        public Zusatzleistung() { }
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public double Preis { get; set; } = 0.0;
        public double OriginalPreis {  get; set; } = 0.0;
        public long ProductNo { get; set; } = 0;
        public bool EnergieEmergencyFuelCalculated { get; set; } = false;
        public double BetragBeforeEmergencyFuelSurcharge {  get; set; } = 0.0;
        public bool VisibleOnCustomerInvoice { get; set; } = true;
        public string Paketnummer { get; set; } = "";

        /// <summary>
        /// OriginalPreis starts equal to Preis, so a later price change keeps the first value. Id
        /// stays 0.
        /// </summary>
        public Zusatzleistung(string name, double preis, long productNo)
        {
            Name = name;
            Preis = preis;
            OriginalPreis = preis;
            ProductNo = productNo;
        }

        public Zusatzleistung(int id, string name, double preis, long productNo)
        {
            Id = id;
            Name = name;
            OriginalPreis = preis;
            Preis = preis;
            ProductNo = productNo;
        }
    }
}
