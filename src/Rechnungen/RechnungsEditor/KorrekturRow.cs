/*
 * Wraps one correction position for a grid. Its read-only fields pass through unchanged, while
 * edits of the target amount are stored in the position's BetragAenderung and then reported to the
 * owner through the callback.
 */
using System;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Rechnungen.RechnungsEditor
{
    // Zeile der Korrekturtabelle: nur der Soll-Betrag ist bearbeitbar.
    // Belastet wird spaeter Nettobetrag - Soll (BetragAenderung).
    public class KorrekturRow
    {
        private readonly RechnungKorrekturPosition _position;
        private readonly Action<RechnungKorrekturPosition, double> _onSollBetragChanged;

        public KorrekturRow(RechnungKorrekturPosition position, Action<RechnungKorrekturPosition, double> onSollBetragChanged)
        {
            _position = position;
            _onSollBetragChanged = onSollBetragChanged;
        }

        public string Paketnummer => _position.Paketnummer;
        public string ArtikelNr => _position.ArtikelNr;
        public string Bezeichnung => _position.Bezeichnung;
        public double Nettobetrag => _position.Nettobetrag;

        /// <summary>
        /// Every set calls the callback, even when the value is unchanged. The callback receives
        /// the position after it has already been updated, together with the new value.
        /// </summary>
        public double SollBetrag
        {
            get => _position.BetragAenderung;
            set
            {
                _position.BetragAenderung = value;
                _onSollBetragChanged(_position, value);
            }
        }
    }
}
