/*
 * Maps each data line of a semicolon-separated CSV onto a new Kunde by matching the header names
 * to Kunde property names through reflection.
 */
using System.IO;
using System.Text;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Services;

public static class KundenCsvImportService
{
    // Erste Zeile = Header mit den Feldnamen von Kunde, z.B. Firmenname;Vorname;Nachname;Email
    public static List<Kunde> ReadKunden(string fileName)
    {
        var lines = File.ReadAllLines(fileName, Encoding.GetEncoding("ISO-8859-1"));
        var kunden = new List<Kunde>();
        if (lines.Length == 0)
            return kunden;

        // GetProperty matches exactly and case-sensitively; an unknown header gives null, and that
        // column is ignored for every line.
        var properties = lines[0].Split(';').Select(header => typeof(Kunde).GetProperty(header)).ToArray();

        foreach (var line in lines.Skip(1).Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            var values = line.Split(';');
            var kunde = new Kunde();

            // Stops at the shorter of header and line, so missing trailing values keep the Kunde
            // defaults. Only string and int properties are filled, and an int cell that does not
            // parse is skipped.
            for (int i = 0; i < properties.Length && i < values.Length; i++)
            {
                if (properties[i]?.PropertyType == typeof(string))
                    properties[i].SetValue(kunde, values[i]);
                else if (properties[i]?.PropertyType == typeof(int) && int.TryParse(values[i], out var number))
                    properties[i].SetValue(kunde, number);
            }

            kunden.Add(kunde);
        }

        return kunden;
    }
}
