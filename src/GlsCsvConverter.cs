/*
 * Converts a parcel invoice CSV whose rows use German column names into Rechnung objects and
 * writes a single customer CSV with a Dieselfloater footer. EditFile prepares the rows, builds
 * _rechnungen, replaces prices with zone prices, optionally opens the live editor, then computes
 * the Dieselfloater from the edited totals before handing them to the Rohbetragskontrolle.
 * Customer numbers are rewritten to a five-digit form only after that control step and just before
 * writing. The field _dieselfloaterBetrag is shared between CalculateDieselFloater and the footer
 * overrides, so it is only meaningful once EditFile has reached that step.
 */
using System.Collections.ObjectModel;
using RechnungsManager_V2.ConvertRechnungen;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.DimensionenManager;

namespace RechnungsManager_V2.Services;

public class GlsCsvConverter(
    string year,
    ObservableCollection<CSVFile> files,
    string outputPath,
    bool insertDatabase,
    bool editPriceManually,
    Action<int>? progressCallback = null,
    bool editData = true,
    double dieselFloater = 0)
    : PaketCsvConverterBase(year, files, outputPath, insertDatabase, editPriceManually, progressCallback, editData)
{
    private readonly double _dieselFloater = dieselFloater;

    /// <summary>
    /// Stays 0 until CalculateDieselFloater runs; the footer overrides read it.
    /// </summary>
    private double _dieselfloaterBetrag;

    /// <summary>
    /// Product numbers treated as neither parcels nor visible positions.
    /// </summary>
    private static readonly int[] PriceLineOutValue =
        [31200, 31159, 30200, 30159, 30236, 31236, 33200, 33159];

    private static readonly long[] VorfinanzierungsKostenValue = [34220];

    protected override int PaketServiceId => 0;

    protected override string ProductNoColumn => "Artikel-Nr.";

    protected override string ParcelNoColumn => "Paketnummer";

    protected override long[] VorfinanzierungsKosten => VorfinanzierungsKostenValue;

    protected override void EditFile()
    {
        if (!PrepareEditedData())
            return;

        BuildRechnungen();

        // Captured before EditPrice changes any Nettobetrag.
        var gesamtBetragOriginal = GetGesamtBetragOriginal();

        EditPrice();

        if (editPriceManually)
        {
            LiveRechnungsEditor();
        }

        // Computed after the manual editor, so edited prices and visible Zusatzleistungen are
        // included.
        CalculateDieselFloater();
        
        _rohbetragsKontrolle.AddRohbetragsKontrolle(_rechnungen, gesamtBetragOriginal, _dieselfloaterBetrag);

        // Runs after the Rohbetragskontrolle, so that control still sees the unconverted customer
        // numbers.
        ConvertKundennummer();

        WriteCsv(_rechnungen, -1);
    }

    private void LiveRechnungsEditor()
    {
        var editor = new LiveRechnungsEditor(_rechnungen, this);
        ShowLiveRechnungsEditor(editor);
    }

    private void CalculateDieselFloater()
    {
        _dieselfloaterBetrag = GetSumme() * _dieselFloater;
    }

    protected override bool IsPaket(int artikelnummer, string paketnummer)
    {
        // Parcel numbers of two characters or fewer never count as parcels.
        if (paketnummer.Count() <= 2) return false;
        if (PriceLineOutValue.Contains(artikelnummer)) return false;
        if (VorfinanzierungsKosten.Contains(artikelnummer)) return false;
        // Depends on the Rechnungen built so far: once a parcel number appears with another
        // product number, later rows with that parcel number are not parcels.
        foreach (var r in _rechnungen)
            if (r.Paketnummer == paketnummer && r.ProductNo != artikelnummer)
                return false;
        return true;
    }

    protected override Rechnung CreateRechnungFromRow(int index)
    {
        var row = _editedData[index];
        var kontaktId = row[_columnNames.IndexOf("Kontakt-ID")];
        // Vertrag and Vertragskonto both take the Kontakt-ID column.
        return new Rechnung
        {
            Id = index,
            GepardKundennummer = Parser.ParseLong(row[_columnNames.IndexOf("Gepard Kundennr.")]),
            BelegNr = Parser.ParseLong(row[_columnNames.IndexOf("Beleg-Nr.")]),
            BelegDatum = row[_columnNames.IndexOf("Beleg-Datum")],
            Vertrag = kontaktId,
            Vertragskonto = kontaktId,
            Paketnummer = row[_columnNames.IndexOf("Paketnummer")],
            ProductNo = Parser.ParseLong(row[_columnNames.IndexOf("Artikel-Nr.")]),
            OriginalBetrag = Parser.ParseDouble(row[_columnNames.IndexOf("Nettobetrag")]),
            Nettobetrag = Parser.ParseDouble(row[_columnNames.IndexOf("Nettobetrag")]),
            Datum = row[_columnNames.IndexOf("Datum")],
            Gewicht = Parser.ParseDouble(row[_columnNames.IndexOf("Abr.- Gewicht kg")]),
            Steuer = row[_columnNames.IndexOf("Steuer")],
            Bezeichnung = row[_columnNames.IndexOf("Bezeichnung")],
            Land = row[_columnNames.IndexOf("Empfänger Land")],
            Plz = row[_columnNames.IndexOf("Empfänger PLZ")],
            Ort = row[_columnNames.IndexOf("Empfänger Ort")],
            Strasse = row[_columnNames.IndexOf("Empfänger Straße 1")],
            Hausnummer = row[_columnNames.IndexOf("Empfänger Hausnummer 1")],
            Empfaengername = row[_columnNames.IndexOf("Empfängername")],
            Dateiname = ""
        };
    }

    protected override Zusatzleistung CreateZusatzleistungFromRow(int index)
    {
        var row = _editedData[index];
        return new Zusatzleistung
        {
            Name = row[_columnNames.IndexOf("Bezeichnung")],
            Preis = System.Convert.ToDouble(row[_columnNames.IndexOf("Nettobetrag")]),
            OriginalPreis = System.Convert.ToDouble(row[_columnNames.IndexOf("Nettobetrag")]),
            ProductNo = System.Convert.ToInt64(row[_columnNames.IndexOf("Artikel-Nr.")])
        };
    }

    protected override bool PositionIsVisible(int artikelnummer)
    {
        // Checked before the hidden list, so a Vorfinanzierung number is visible even if it also
        // appears there.
        if (VorfinanzierungsKostenValue.Contains(artikelnummer)) return true;
        if (PriceLineOutValue.Contains(artikelnummer)) return false;
        return true;
    }

    private void RemoveEmptyRows()
    {
        var paketnummerIndex = _columnNames.IndexOf("Paketnummer");
        for (var i = 0; i < _editedData.Count; i++)
            if (_editedData[i].Count == 0 || _editedData[i][paketnummerIndex] == "-")
            {
                _editedData.RemoveAt(i);
                i--;
            }
    }

    private void EditPrice()
    {
        foreach (var rechnung in _rechnungen)
        {
            // Passes weight 0 and an empty sender country, so the zone price depends only on the
            // receiving country, the original amount and the year.
            var zonePreis = GetZonePrice(rechnung.Land, rechnung.OriginalBetrag, year, 0, "");
            // A zone price equal to OriginalBetrag is treated as no zone found and flags the
            // Rechnung instead of changing it.
            if (Math.Abs(zonePreis - rechnung.OriginalBetrag) > 0.0001)
                rechnung.Nettobetrag = zonePreis;
            else
            {
                Console.WriteLine("Land/Zone nicht gefunden fuer '" + rechnung.Land + "'");
                rechnung.manualChangeNecessary = true;
            }

            // Any visible Zusatzleistung flags the Rechnung for a manual check.
            foreach (var z in rechnung.ZusatzLeistungen)
                if (z.VisibleOnCustomerInvoice) rechnung.manualChangeNecessary = true;
        }
    }

    protected override string[] OutputColumnNames =>
        ["Gepard Kundennr.", "Beleg-Datum", "Paketnummer", "Datum", "Gewicht", "Nettobetrag", "Steuer", "Bezeichnung", "Land", "PLZ", "Ort", "Strasse", "Empfängername"];

    protected override string FormatOutputLine(long kundennummer, Rechnung rechnung, string bezeichnung, double preis)
    {
        string nettopreis = FormatBetrag(preis);
        return $"{kundennummer};{rechnung.BelegDatum};{rechnung.Paketnummer};{rechnung.Datum};{rechnung.Gewicht};{nettopreis};{rechnung.Steuer};{bezeichnung};{rechnung.Land};{rechnung.Plz};{rechnung.Ort};{rechnung.Strasse};{rechnung.Empfaengername}";
    }

    protected override double GetGesamtBetragZuschlag()
    {
        return _dieselfloaterBetrag;
    }

    protected override string BuildZuschlagFooterLine()
    {
        // Shows the fraction as a percentage with two decimals in the current culture, so 0.05
        // appears as 5.00 or 5,00.
        var percent = (_dieselFloater * 100).ToString("F2");
        return $";;;;Dieselfloater {percent}%;{FormatBetrag(_dieselfloaterBetrag)}";
    }

    private double GetSumme()
    {
        double summe = 0;
        // Sums Nettobetrag plus visible Zusatzleistungen; a sum of 1000 at a floater of 0.05 gives
        // a Dieselfloater of 50.
        foreach (var r in _rechnungen)
        {
            summe += r.Nettobetrag;
            foreach (var z in r.ZusatzLeistungen)
                if (z.VisibleOnCustomerInvoice)
                    summe += z.Preis;
        }

        return summe;
    }

    private void ConvertKundennummer()
    {
        foreach (var r in _rechnungen)
        {
            var kundennummerString = r.GepardKundennummer.ToString();
            // Longer than five digits keeps a leading 1 and the last four digits, so 1234567
            // becomes 14567; five digits stay unchanged.
            if (kundennummerString.Length > 5)
            {
                kundennummerString = "1" + kundennummerString.Substring(kundennummerString.Length - 4);
            }
            else if (kundennummerString.Length > 0)
            {
                // Shorter numbers are padded to five digits behind a leading 1, so 123 becomes
                // 10123 and 7 becomes 10007.
                var addString = kundennummerString.Length switch
                {
                    4 => "1",
                    3 => "10",
                    2 => "100",
                    1 => "1000",
                    _ => ""
                };
                kundennummerString = addString + kundennummerString;
            }
            r.GepardKundennummer = System.Convert.ToInt64(kundennummerString);
        }
    }

    protected override OriginalRechnung CreateOriginalRechnungFromRow(int index)
    {
        // Empty weight becomes 0 and an empty article number becomes an empty ArtikelNr; other
        // numeric fields throw on bad input.
        var weightRaw = ValueAt("Abr.- Gewicht kg", index);
        var productNoRaw = ValueAt("Artikel-Nr.", index);
        return new OriginalRechnung
        {
            ContactId = ValueAt("Kontakt-ID", index),
            GepardKundennummer = ValueAt("Gepard Kundennr.", index),
            BelegNr = System.Convert.ToInt64(ValueAt("Beleg-Nr.", index)),
            BelegDatum = ValueAt("Beleg-Datum", index),
            Paketnummer = ValueAt("Paketnummer", index),
            Datum = ValueAt("Datum", index),
            Gewicht = string.IsNullOrEmpty(weightRaw) ? 0 : System.Convert.ToDouble(weightRaw),
            Nettobetrag = System.Convert.ToDouble(ValueAt("Nettobetrag", index)),
            Steuer = ValueAt("Steuer", index),
            ArtikelNr = string.IsNullOrEmpty(productNoRaw) ? "" : productNoRaw,
            Bezeichnung = ValueAt("Bezeichnung", index),
            Referenz = ValueAt("Referenz (en) pro Paket", index),
            Frankatur = ValueAt("Frankatur", index),
            Land = ValueAt("Empfänger Land", index),
            Plz = ValueAt("Empfänger PLZ", index),
            Ort = ValueAt("Empfänger Ort", index),
            Strasse = ValueAt("Empfänger Straße 1", index),
            Hausnummer = ValueAt("Empfänger Hausnummer 1", index),
            Empfaengername = ValueAt("Empfängername", index),
            Dateiname = ""
        };
    }
}
