/*
 * Wraps a campaign so that lists show its name with a status suffix: status 1 adds "(nicht
 * ausgeführt)", status 2 adds "(ausgeführt)", and any other status shows the name alone.
 */
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Marketing;

public class WerbeaktionRow
{
    public WerbeaktionRow(Werbeaktion werbeaktion)
    {
        Werbeaktion = werbeaktion;
    }

    public Werbeaktion Werbeaktion { get; }

    public override string ToString() => Werbeaktion.Status switch
    {
        1 => $"{Werbeaktion.Name} (nicht ausgeführt)",
        2 => $"{Werbeaktion.Name} (ausgeführt)",
        _ => Werbeaktion.Name
    };
}
