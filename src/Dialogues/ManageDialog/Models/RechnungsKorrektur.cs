/*
 * Models an invoice correction: a RechnungsKorrektur header with a comment and a list of
 * RechnungKorrekturPosition lines. Each line is an OriginalRechnung plus an amount change and a
 * return flag. Lines are built from an original invoice line through the copy constructor, and
 * Clone gives an independent copy for editing.
 */
using System.Collections.Generic;

namespace RechnungsManager_V2.Models
{
    public class RechnungKorrekturPosition : OriginalRechnung
    {
        public double BetragAenderung { get; set; } = 0.0;
        public bool isRuecksendung = false;

        public RechnungKorrekturPosition() { }

        /// <summary>
        /// Copies every OriginalRechnung property except Status, which stays at its default 0.
        /// BetragAenderung starts at 0.0 and isRuecksendung at false.
        /// </summary>
        public RechnungKorrekturPosition(OriginalRechnung originalRechnung)
        {
            Id = originalRechnung.Id;
            ContactId = originalRechnung.ContactId;
            GepardKundennummer = originalRechnung.GepardKundennummer;
            BelegNr = originalRechnung.BelegNr;
            BelegDatum = originalRechnung.BelegDatum;
            Paketnummer = originalRechnung.Paketnummer;
            Datum = originalRechnung.Datum;
            Gewicht = originalRechnung.Gewicht;
            Nettobetrag = originalRechnung.Nettobetrag;
            Steuer = originalRechnung.Steuer;
            ArtikelNr = originalRechnung.ArtikelNr;
            Bezeichnung = originalRechnung.Bezeichnung;
            Referenz = originalRechnung.Referenz;
            Frankatur = originalRechnung.Frankatur;
            Land = originalRechnung.Land;
            Plz = originalRechnung.Plz;
            Ort = originalRechnung.Ort;
            Strasse = originalRechnung.Strasse;
            Hausnummer = originalRechnung.Hausnummer;
            Empfaengername = originalRechnung.Empfaengername;
            Dateiname = originalRechnung.Dateiname;
        }

        /// <summary>
        /// All copied members are strings or value types, so editing the clone never changes this
        /// instance. Unlike the copy constructor, Clone also copies Status.
        /// </summary>
        public RechnungKorrekturPosition Clone()
        {
            return new RechnungKorrekturPosition
            {
                Id = this.Id,
                ContactId = this.ContactId,
                GepardKundennummer = this.GepardKundennummer,
                BelegNr = this.BelegNr,
                BelegDatum = this.BelegDatum,
                Paketnummer = this.Paketnummer,
                Datum = this.Datum,
                Gewicht = this.Gewicht,
                Nettobetrag = this.Nettobetrag,
                Steuer = this.Steuer,
                ArtikelNr = this.ArtikelNr,
                Bezeichnung = this.Bezeichnung,
                Referenz = this.Referenz,
                Frankatur = this.Frankatur,
                Land = this.Land,
                Plz = this.Plz,
                Ort = this.Ort,
                Strasse = this.Strasse,
                Hausnummer = this.Hausnummer,
                Empfaengername = this.Empfaengername,
                Dateiname = this.Dateiname,
                Status = this.Status,
                BetragAenderung = this.BetragAenderung,
                isRuecksendung = this.isRuecksendung
            };
        }
    }

    public class RechnungsKorrektur
    {
        public bool Ruecksendung = false;
        public long BelegNr = 0;
        /// <summary>
        /// Starts empty; callers add the corrected lines.
        /// </summary>
        public List<RechnungKorrekturPosition> positions = new List<RechnungKorrekturPosition>();
        public string kommentar = "";
        public string GepardKundennummer = "";
        public string ContactId = "";
        public string BelegDatum = "";
    }
}
