/*
 * Mutable model of one invoice position with amounts, recipient and S-prefixed address fields, and
 * a list of extra services. Most strings default to empty and numbers to zero. Vertrag and
 * Vertragskonto have no initializer and start null.
 */
using System.Collections.Generic;

namespace RechnungsManager_V2.Models
{
    public class Rechnung
    {
        public bool manualChangeNecessary = false;
        public int Id { get; set; }
        public string BelegDatum { get; set; } = "";
        public long GepardKundennummer { get; set; } = 0;
        public long BelegNr { get; set; } = 0;
        public string Paketnummer { get; set; } = "";
        public string Datum { get; set; } = "";
        public double Gewicht {  get; set; } = 0.0;
        public double Nettobetrag {  get; set; } = 0.0;
        /// <summary>
        /// Kept next to Nettobetrag so the amount can be changed while the starting value stays
        /// available.
        /// </summary>
        public double OriginalBetrag {  get; set; } = 0.0;
        public bool Maut {  get; set; } = false;
        /// <summary>
        /// Stored independently of the Maut flag. Nothing here keeps the two consistent.
        /// </summary>
        public double MautPrice {  get; set; } = 0.0;
        public bool Privatadresse { get; set; } = false;
        public string Steuer {  get; set; } = ""; 
        public long ProductNo { get; set; } = 0;
        public string Bezeichnung { get; set; } = "";
        public double GesamtBetrag { get; set; } = 0.0;
        public bool IsPackage {  get; set; } = false;
        public string Vertrag { get; set; }
        public string Vertragskonto { get; set; }
        public bool IstPlatzhalter { get; set; } = false;

        public string Land { get; set; } = "";
        public string SLand { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Hausnummer { get; set; } = "";
        public string Empfaengername { get; set; } = "";
        public string SName {  get; set; } = "";
        public string SStrasse { get; set; } = "";
        public string SPlz {  get; set; } = "";
        public string SOrt {  get; set; } = "";
        public string CustRef1 { get; set; } = "";
        public string CustRef2 { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so callers can add without a null check.
        /// </summary>
        public List<Zusatzleistung> ZusatzLeistungen { get; set; } = new List<Zusatzleistung>();

        public bool EnergieEmergencyFuelCalculated { get; set; } = false;
        /// <summary>
        /// Paired with EnergieEmergencyFuelCalculated. It holds the amount before the surcharge;
        /// the same pair exists on Zusatzleistung.
        /// </summary>
        public double BetragBeforeEmergencyFuelSurcharge {  get; set; } = 0.0;
        public bool KundenRechnungAnzeigen { get; set; } = true;
        public string Dateiname { get; set; } = "";
    }
}
