/*
 * Pairs a correction position with a checkbox state for selection grids; IsSelected starts false
 * unless the creator sets it, as EnergieZushlagSelectWindow does.
 */
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Rechnungen.RechnungsEditor
{
    // Zeile der Suchergebnisse: eine Rechnungsposition mit Auswahl-Haken.
    public class SelectableRechnung
    {
        public SelectableRechnung(RechnungKorrekturPosition rechnung)
        {
            Rechnung = rechnung;
        }

        public RechnungKorrekturPosition Rechnung { get; }

        public bool IsSelected { get; set; }
    }
}
