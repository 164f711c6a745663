/*
 * Returns -1 as the price suggestion for any Zusatzleistung passed in.
 */
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Services
{
    public class RechnungVorschlagService
    {
        public double getPreisVorschlag(Zusatzleistung zusatzleistung)
        {
            return -1;
        }
    }
}
