/*
 * Keeps one customer's account ID and Renvetra ID together with a list of invoices that starts
 * empty, grows through AddRechnung and is read back through GetRechnungen.
 */
using System.Collections.Generic;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Services;

public class RenvetraKunde
{
    protected List<Rechnung> rechnungen { get; }
    protected string accountID { get; }
    protected string RenvetraID { get; }

    public RenvetraKunde(string accountID, string renvetraID)
    {
        this.rechnungen = new List<Rechnung>();
        this.accountID = accountID;
        this.RenvetraID = renvetraID;
    }

    public void AddRechnung(Rechnung rechnung)
    {
        this.rechnungen.Add(rechnung);
    }

    public List<Rechnung> GetRechnungen()
    {
        // Returns the stored list itself, not a copy, so a caller that adds or removes items
        // changes this customer's invoices.
        return this.rechnungen;
    }

    public string GetAccountID()
    {
        return this.accountID;
    }

    public string GetRenvetraID()
    {
        return this.RenvetraID;
    }
}
