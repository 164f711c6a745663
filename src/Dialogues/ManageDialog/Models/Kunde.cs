/*
 * Plain customer record with address, contact and status fields. String fields default to empty
 * and Werbeaktionen to an empty list, so none of them starts null.
 */
using System.Collections.Generic;

namespace RechnungsManager_V2.Models
{
    public class Kunde
    {
        public int Id { get; set; }
        public int Kundennummer { get; set; }
        public string Firmenname { get; set; } = "";
        public string Anrede { get; set; } = "";
        public string Titel { get; set; } = "";
        public string Vorname { get; set; } = "";
        public string Nachname { get; set; } = "";
        public string Hausnummer { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Land { get; set; } = "";
        public string Email { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Homepage { get; set; } = "";
        public string Typ { get; set; } = "";
        public string Bemerkung { get; set; } = "";
        public string Date { get; set; } = "";
        /// <summary>
        /// Starts at 1 for new customers. Other values are not interpreted here.
        /// </summary>
        public int Status { get; set; } = 1;
        public List<Werbeaktion> Werbeaktionen { get; set; } = new List<Werbeaktion>();
    }
}
