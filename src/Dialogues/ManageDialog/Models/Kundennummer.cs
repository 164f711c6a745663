/*
 * Holds one customer-number entry: a long original number, an int number, a description and an id,
 * all set by the constructor.
 */
namespace RechnungsManager_V2.Models
{
    public class Kundennummer
    {
        public Kundennummer(int id, long kundennummerOriginal, int kundennummerMerk, string beschreibung)
        {
            Id = id;
            KundennummerOriginal = kundennummerOriginal;
            KundennummerMerk = kundennummerMerk;
            Beschreibung = beschreibung;
        }

        public int Id { get; set; }
        public long KundennummerOriginal { get; set; }
        public int KundennummerMerk { get; set; }
        public string Beschreibung { get; set; }
    }
}
