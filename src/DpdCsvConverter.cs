/*
 * Turns the rows of one parcel invoice CSV export into Rechnung objects and writes customer CSV
 * files plus a Rechnungskontrolle correction sheet. EditFile drives the fixed sequence: the base
 * class prepares rows and builds _rechnungen, this class re-checks the Energiezuschlag, replaces
 * prices with zone prices, optionally opens the live editor, recomputes the emergency fuel
 * surcharge, moves BelegDatum to the previous month's last day, then writes one file per Kunde and
 * the control sheet. All steps mutate the shared _rechnungen list and its Zusatzleistung objects
 * in place, so each step sees the edits of the steps before it.
 */
using System.IO;
using System.Collections.ObjectModel;
using RechnungsManager_V2.ConvertRechnungen;
using RechnungsManager_V2.DimensionenManager;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Services;

public class DpdCsvConverter(
    string year,
    ObservableCollection<CSVFile> files,
    string outputPath,
    double energieZuschlagProzentsatz,
    double emergencyFuelSurchargeProzentsatz,
    bool insertDatabase,
    bool editPriceManually,
    Action<int>? progressCallback = null,
    bool editData = true)
    : PaketCsvConverterBase(year, files, outputPath, insertDatabase, editPriceManually, progressCallback, editData)
{
    /// <summary>
    /// Fraction multiplied directly onto a base amount in CalculateEnergiezuschlag and in the
    /// Zusatzleistung overload of CalculateEmergencyFuelSurcharge.
    /// </summary>
    private readonly double _energieZuschlagProzentsatz = energieZuschlagProzentsatz;
    private readonly double _emergencyFuelSurchargeProzentsatz = emergencyFuelSurchargeProzentsatz;

    /// <summary>
    /// The same product number is compared as the string "2100088003" in WriteCsvZusatzleistungen
    /// when it splits raw rows into its two tax bases.
    /// </summary>
    private static readonly long[] VorfinanzierungsKostenValue = [2100088003];

    public static readonly long[] EmergencyFuelSurchargeProductNos = [2100000846];

    private static readonly long[] EnergieZuschlagProductNos = [2100000379];

    protected override int PaketServiceId => 1;

    protected override string ProductNoColumn => "PRODUCTNO";

    protected override string ParcelNoColumn => "PARCELNO";

    protected override long[] VorfinanzierungsKosten => VorfinanzierungsKostenValue;

    protected override void EditFile()
    {
        // A false result from the base preparation ends the run before any Rechnung is built or
        // any file is written.
        if (!PrepareEditedData())
            return;

        BuildRechnungen();
        // The Rechnungskontrolle sheet reads _rechnungen[0], so an empty result must stop here.
        if (_rechnungen.Count == 0)
            return;

        // Taken before any price or surcharge is changed, so the Rohbetragskontrolle compares the
        // edited totals against the untouched input amounts.
        var gesamtBetragOriginal = GetGesamtBetragOriginal();

        // Runs before UpdatePrice because CalculateEnergiezuschlag is based on OriginalBetrag, not
        // on the zone price that UpdatePrice writes into Nettobetrag.
        CheckEnergiezuschlag();
        UpdatePrice();

        if (editPriceManually)
        {
            LiveRechnungsEditor();
        }

        // Runs after the manual editor, so the surcharge reflects any Nettobetrag or
        // Zusatzleistung price changed there.
        UpdateEmergencyFuelPosition();
        // Must precede createKunden and all writes, so both the customer files and the
        // Rechnungskontrolle file name use the shifted date.
        UpdateRechnungsDate();
        createKunden();
        
        foreach (var kunde in _kunden)
        {
            // A Renvetra ID that does not parse as a number is passed on as -1.
            long kundennummer = long.TryParse(kunde.GetRenvetraID(), out var id) ? id : -1;
            WriteCsv(kunde.GetRechnungen(), kundennummer);
        }
        
        WriteCsvZusatzleistungen();

        // The third argument is the extra surcharge total; this converter adds none.
        _rohbetragsKontrolle.AddRohbetragsKontrolle(_rechnungen, gesamtBetragOriginal, 0);
    }

    private void LiveRechnungsEditor()
    {
        var editor = new LiveRechnungsEditor(_rechnungen, this);
        ShowLiveRechnungsEditor(editor);
    }

    protected override bool IsPaket(int artikelnummer, string paketnummer)
    {
        // True when the number is below 2100000100, strictly between 2100000380 and 2100000400,
        // strictly between 2100007000 and 2100007020, or exactly 2100000823; the parcel number is
        // not used here.
        return artikelnummer < 2100000100 ||
               artikelnummer < 2100000400 && artikelnummer > 2100000380 ||
               artikelnummer < 2100007020 && artikelnummer > 2100007000 ||
               artikelnummer == 2100000823;
    }

    protected override Rechnung? CreateRechnungFromRow(int index)
    {
        var row = _editedData[index];
        var vertragskonto = row[_columnNames.IndexOf("CONTRACT")];
        Rechnung? rechnung = null;
        // Any failed number conversion or column lookup inside the initializer is caught, logged,
        // and turns the row into a null result instead of stopping the run.
        try
        {
            // OriginalBetrag and Nettobetrag both start as AMOUNT; later steps change only
            // Nettobetrag, so the original stays available for comparison.
            rechnung = new Rechnung
            {
                Id = index,
                GepardKundennummer = System.Convert.ToInt64(vertragskonto),
                BelegNr = System.Convert.ToInt64(row[_columnNames.IndexOf("INVOICENO")]),
                BelegDatum = row[_columnNames.IndexOf("INVOICEDATE")],
                Vertrag = vertragskonto,
                Vertragskonto = row[_columnNames.IndexOf("CONTRACT_ACCOUNT")],
                Paketnummer = row[_columnNames.IndexOf("PARCELNO")],
                ProductNo = System.Convert.ToInt64(row[_columnNames.IndexOf("PRODUCTNO")]),
                OriginalBetrag = System.Convert.ToDouble(row[_columnNames.IndexOf("AMOUNT")]),
                Nettobetrag = System.Convert.ToDouble(row[_columnNames.IndexOf("AMOUNT")]),
                Datum = row[_columnNames.IndexOf("ISCANDATE")],
                Gewicht = System.Convert.ToDouble(row[_columnNames.IndexOf("WEIGHT")]),
                Steuer = "",
                Bezeichnung = row[_columnNames.IndexOf("PRODUCTTEXT")],
                Land = row[_columnNames.IndexOf("RCOUNTRY")],
                SLand = row[_columnNames.IndexOf("SCOUNTRY")],
                Plz = row[_columnNames.IndexOf("RPOSTCODE")],
                Ort = row[_columnNames.IndexOf("RCITY")],
                Strasse = row[_columnNames.IndexOf("RSTREETHOUSENO")],
                Hausnummer = "",
                Empfaengername = row[_columnNames.IndexOf("RNAME1")],
                SName = row[_columnNames.IndexOf("SNAME1")],
                SStrasse = row[_columnNames.IndexOf("SSTREETHOUSNO")],
                SPlz = row[_columnNames.IndexOf("SPOSTCODE")],
                SOrt = row[_columnNames.IndexOf("SCITY")],
                CustRef1 = row[_columnNames.IndexOf("CUSTREF1")],
                CustRef2 = row[_columnNames.IndexOf("CUSTREF2")],
                Dateiname = ""
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fehler beim Erstellen der Rechnung aus Zeile {index}: {ex.Message}");
            return null;
        }

        return rechnung;
    }

    protected override Zusatzleistung? CreateZusatzleistungFromRow(int index)
    {
        var row = _editedData[index];
        // Unlike CreateRechnungFromRow, this has no try block, so a conversion error propagates to
        // the caller.
        return new Zusatzleistung
        {
            Name = row[_columnNames.IndexOf("PRODUCTTEXT")],
            Preis = System.Convert.ToDouble(row[_columnNames.IndexOf("AMOUNT")]),
            OriginalPreis = System.Convert.ToDouble(row[_columnNames.IndexOf("AMOUNT")]),
            ProductNo = System.Convert.ToInt64(row[_columnNames.IndexOf("PRODUCTNO")])
        };
    }

    protected override bool PositionIsVisible(int artikelnummer)
    {
        // Three product numbers are hidden on the customer invoice; every other number is visible.
        return artikelnummer switch
        {
            2100000302 => false,
            2100000379 => false,
            2100000470 => false,
            _ => true
        };
    }

    /// <summary>
    /// Adds OriginalBetrag to the Preis of each Zusatzleistung not in the excluded set and
    /// multiplies by the rate; for example 5.00 plus one included 1.00 at a rate of 0.1 gives 0.60.
    /// </summary>
    private double CalculateEnergiezuschlag(Rechnung rechnung)
    {
        // Exclude specific Artikel-Nr from the calculation!
        HashSet<long>? excludedArtikelNr = [2100005002, 2100000379, 2100000846];
        var preis = rechnung.OriginalBetrag;
        foreach (var z in rechnung.ZusatzLeistungen)
            if (!excludedArtikelNr.Contains(z.ProductNo))
                preis += z.Preis;

        return preis * _energieZuschlagProzentsatz;
    }

    private void CheckEnergiezuschlag()
    {
        foreach (var rechnung in _rechnungen)
        {
            // A Rechnung without an Energiezuschlag position counts as an existing value of 0.
            var vorhandenerEnergiezuschlag =
                rechnung.ZusatzLeistungen.Find(z => EnergieZuschlagProductNos.Contains(z.ProductNo))
                    ?.Preis ?? 0;

            var neuerEnergiezuschlag = CalculateEnergiezuschlag(rechnung);

            // On a mismatch the position is overwritten with the computed value; if no such
            // position exists, the mismatch is only logged.
            if (Math.Abs(vorhandenerEnergiezuschlag - neuerEnergiezuschlag) > 0.0001)
            {
                Console.WriteLine("Energiezuschlag stimmt nicht ueberein: " + rechnung.Paketnummer);
                var energiezuschlag =
                    rechnung.ZusatzLeistungen.Find(z => EnergieZuschlagProductNos.Contains(z.ProductNo));
                if (energiezuschlag != null)
                    energiezuschlag.Preis = neuerEnergiezuschlag;
            }
        }
    }

    private void UpdatePrice()
    {
        foreach (var rechnung in _rechnungen)
        {
            // If GetZonePrice returns a price equal to OriginalBetrag within 0.0001, that is
            // treated as no zone found and the Rechnung keeps its amount but is flagged.
            var neuePreis = GetZonePrice(rechnung.Land, rechnung.OriginalBetrag, year, rechnung.Gewicht, rechnung.SLand);
            if (Math.Abs(neuePreis - rechnung.OriginalBetrag) > 0.0001)
                rechnung.Nettobetrag = neuePreis;
            else
            {
                Console.WriteLine("Land/Zone nicht gefunden fuer '" + rechnung.Land + "'");
                rechnung.manualChangeNecessary = true;
            }
            // OR-combined so a flag already set by the zone check is never cleared.
            rechnung.manualChangeNecessary = NeedManualChange(rechnung) || rechnung.manualChangeNecessary;
        }
    }

    private static bool NeedManualChange(Rechnung rechnung)
    {
        // Any Zusatzleistung visible on the customer invoice other than the emergency fuel
        // surcharge needs a manual check.
        foreach (var z in rechnung.ZusatzLeistungen)
            if (z.VisibleOnCustomerInvoice && !EmergencyFuelSurchargeProductNos.Contains(z.ProductNo))
                return true;
        return false;
    }

    private void UpdateEmergencyFuelPosition()
    {
        foreach (var rechnung in _rechnungen)
        {
            // Rechnungen without an emergency fuel position are left unchanged; no new position is
            // added.
            var emergencyFuelZusatzleistung = GetEmergencyFuelPosition(rechnung);
            if (emergencyFuelZusatzleistung != null)
                emergencyFuelZusatzleistung.Preis = CalculateEmergencyFuelSurcharge(rechnung);
        }
    }

    /// <summary>
    /// Sums Nettobetrag and all visible Zusatzleistungen except the surcharge itself, then applies
    /// the rate; Nettobetrag 10, one visible 2 and a rate of 0.05 give 0.60.
    /// </summary>
    public double CalculateEmergencyFuelSurcharge(Rechnung rechnung)
    {
        var summe = rechnung.Nettobetrag;
        foreach (var z in rechnung.ZusatzLeistungen)
            // Exclude the emergency fuel surcharge itself from the calculation!
            if (!EmergencyFuelSurchargeProductNos.Contains(z.ProductNo) && z.VisibleOnCustomerInvoice)
                summe += z.Preis;
        return summe * _emergencyFuelSurchargeProzentsatz;
    }

    public double CalculateEmergencyFuelSurcharge(Zusatzleistung zusatzleistung)
    {
        // Example with preis 10, Energiezuschlag rate 0.1 and emergency rate 0.05: (10 + 1 + 0.5)
        // * 0.015 = 0.1725.
        var preis = zusatzleistung.Preis;
        var energiezuschlag = preis * _energieZuschlagProzentsatz;
        var emergencyFuelSurcharge = preis * _emergencyFuelSurchargeProzentsatz;
        var kraftstoffzuschlag = (preis + energiezuschlag + emergencyFuelSurcharge) * 0.015;
        return kraftstoffzuschlag;
    }

    public Zusatzleistung? GetEmergencyFuelPosition(Rechnung rechnung)
    {
        if (rechnung == null) return null;
        try
        {
            // Returns the first matching position if several exist; a null rechnung or any
            // exception during the search gives null.
            return rechnung.ZusatzLeistungen.FirstOrDefault(z =>
                EmergencyFuelSurchargeProductNos.Contains(z.ProductNo));
        }
        catch (Exception)
        {
            return null;
        }
    }

    protected override string[] OutputColumnNames =>
        ["Kundennummer", "BelegDatum", "Paketnummer", "Datum", "Gewicht", "Nettobetrag", "Bezeichnung", "Land", "PLZ", "Ort", "Strasse", "Empfängername"];

    protected override string FormatOutputLine(long kundennummer, Rechnung rechnung, string bezeichnung, double preis)
    {
        string nettopreis = FormatBetrag(preis);
        // Field order matches OutputColumnNames, all separated by semicolons.
        return $"{kundennummer};{rechnung.BelegDatum};{rechnung.Paketnummer};{rechnung.Datum};{rechnung.Gewicht};{nettopreis};{bezeichnung};{rechnung.Land};{rechnung.Plz};{rechnung.Ort};{rechnung.Strasse};{rechnung.Empfaengername}";
    }
    
    private void WriteCsvZusatzleistungen()
    {
        if (_rechnungen.Count == 0) return;
        var erweiterteZusatzleistungen = new List<List<Zusatzleistung>>();
        foreach (var r in _rechnungen)
        foreach (var zusatzleistung in r.ZusatzLeistungen)
        {
            // Every Zusatzleistung gets its Rechnung's Paketnummer, including unchanged ones that
            // are skipped next.
            zusatzleistung.Paketnummer = r.Paketnummer;
            // Only positions whose Preis differs from OriginalPreis go into the correction list.
            if (Math.Abs(zusatzleistung.Preis - zusatzleistung.OriginalPreis) < 0.0001) continue;
            var added = false;
            // Groups changed positions by ProductNo: each inner list holds one product number, in
            // first-seen order.
            foreach (var einträge in erweiterteZusatzleistungen)
            {
                if (!einträge.Any(z => z.ProductNo == zusatzleistung.ProductNo)) continue;
                einträge.Add(zusatzleistung);
                added = true;
                break;
            }
            if (!added)
            {
                erweiterteZusatzleistungen.Add([zusatzleistung]);
            }
        }
        
        long[] combineIntoFirst = [2100000379, 2100088003, 2100000740, 2100088006];
        // For these product numbers each group is folded into its first element, which keeps that
        // element's name and Paketnummer and carries the summed Preis and OriginalPreis; this
        // changes the object still attached to its Rechnung.
        foreach (var einträge in erweiterteZusatzleistungen.Where(einträge => combineIntoFirst.Contains(einträge[0].ProductNo)))
        {
            for (var i = einträge.Count - 1; i > 0; i--)
            {
                einträge[0].OriginalPreis += einträge[i].OriginalPreis;
                einträge[0].Preis += einträge[i].Preis;
                einträge.RemoveAt(i);
            }
        }
        
        // MWSt
        double nettoWithoutMwst = 0;
        double nettoWithMwst = 0;
        
        var productNoColumnIndex = _columnNames.IndexOf("PRODUCTNO");
        var amountColumnIndex = _columnNames.IndexOf("AMOUNT");
        // Totals come from the raw edited rows, not from the edited Rechnungen, so they show the
        // amounts as invoiced.
        foreach (var row in _editedData)
        {
            if (row[productNoColumnIndex] != "2100088003")
                nettoWithoutMwst += System.Convert.ToDouble(row[amountColumnIndex]);
            else
                nettoWithMwst += System.Convert.ToDouble(row[amountColumnIndex]);
        }

        // Both bases are taxed at 19%, so gesamtBetrag is the sum of both nets times 1.19; the
        // Endbetrag line shows only the first base and its tax next to this combined gross.
        var mwstWithVorfinanzierung = nettoWithMwst * 0.19;
        var mwstWithoutVorfinanzierung = nettoWithoutMwst * 0.19;
        var gesamtBetrag = nettoWithoutMwst + mwstWithoutVorfinanzierung;
        gesamtBetrag += nettoWithMwst + mwstWithVorfinanzierung;


        var csvFilePath = Path.Combine(outputPath, "Rechnungskontrolle");
        Directory.CreateDirectory(csvFilePath);

        // A -1 from the database lookup means no stored number, so the first Rechnung's
        // GepardKundennummer is used.
        var kundennummerMerk = DatabaseService.Instance.GetKundennummerMerk(_rechnungen[0].GepardKundennummer, PaketServiceId);
        if (kundennummerMerk == -1)
            kundennummerMerk = _rechnungen[0].GepardKundennummer;
        var month = GetMonth(_rechnungen[0].BelegDatum);

        // Opens for overwrite with a UTF-8 byte order mark; the file name combines _fileCounter,
        // the month of the first BelegDatum and the customer number.
        using var writer = new StreamWriter(Path.Combine(csvFilePath, $"Rechnungskontrolle_{_fileCounter}_{month}_{kundennummerMerk}.csv"), 
            false, new System.Text.UTF8Encoding(true));
        
        writer.WriteLine();
        writer.WriteLine($";;;;;;Kd.-Nr.;{kundennummerMerk}");
        writer.WriteLine($";;;;;;Beleg;{_rechnungen[0].BelegNr}");
        writer.WriteLine($";;;;;;Belegdatum;{_rechnungen[0].BelegDatum}");
        writer.WriteLine($";;;;;;Geschäftspartner;");
        writer.WriteLine($";;;;;;Vertragskonto;{_rechnungen[0].Vertragskonto}");
        writer.WriteLine();
        writer.WriteLine($"Vertrag:;{_rechnungen[0].Vertrag}");
        writer.WriteLine();
        writer.WriteLine("Bezeichnung;Paketnummer;Artikelnummer;;St.-Basis;St.%;;brutto EUR");
        writer.WriteLine();
        writer.WriteLine($"Endbetrag;;;;{Math.Round(nettoWithoutMwst, 2)};19%;{Math.Round(mwstWithoutVorfinanzierung, 2)};" +
                         $"{Math.Round(gesamtBetrag, 2)}");
        writer.WriteLine();
        writer.WriteLine($"Korrekturbeträge");

        var zahlbetrag = gesamtBetrag;
        foreach (var einträge in erweiterteZusatzleistungen)
        foreach (var zus in einträge)
        {
            // A difference of 2.00 gives tax 0.38 and an Endbetrag of -2.38, which lowers
            // zahlbetrag; price increases are skipped.
            var preisDifferenz = Math.Round(zus.OriginalPreis - zus.Preis, 2);
            if (preisDifferenz < 0) continue;
            var locMwst = Math.Round(preisDifferenz * 0.19, 2);
            var endbetrag = (preisDifferenz + locMwst) * -1;
            zahlbetrag += endbetrag;
            // This product number is written without a Paketnummer because its group was merged
            // across parcels above.
            if (zus.ProductNo == 2100000379)
            {
                writer.WriteLine($"{zus.Name};;{zus.ProductNo};;{preisDifferenz};19%;{locMwst};{endbetrag}");
            }
            else
            {
                writer.WriteLine($"{zus.Name};{zus.Paketnummer};{zus.ProductNo};;{preisDifferenz};19%;{locMwst};{endbetrag}");
            }
            
        }
        writer.WriteLine();
        writer.WriteLine($"Zahlbetrag;;;;;;;{Math.Round(zahlbetrag, 2)}");
    }

    protected override OriginalRechnung CreateOriginalRechnungFromRow(int index)
    {
        // Empty WEIGHT becomes 0 and empty PRODUCTNO becomes an empty ArtikelNr; every other
        // numeric field must convert or an exception propagates.
        var weightRaw = ValueAt("WEIGHT", index);
        var productNoRaw = ValueAt("PRODUCTNO", index);
        return new OriginalRechnung
        {
            ContactId = "0",
            GepardKundennummer = ValueAt("CONTRACT", index),
            BelegNr = System.Convert.ToInt64(ValueAt("INVOICENO", index)),
            BelegDatum = ValueAt("INVOICEDATE", index),
            Paketnummer = ValueAt("PARCELNO", index),
            Datum = ValueAt("ISCANDATE", index),
            Gewicht = string.IsNullOrEmpty(weightRaw) ? 0 : System.Convert.ToDouble(weightRaw),
            Nettobetrag = System.Convert.ToDouble(ValueAt("AMOUNT", index)),
            Steuer = "J",
            ArtikelNr = string.IsNullOrEmpty(productNoRaw) ? "" : productNoRaw,
            Bezeichnung = ValueAt("PRODUCTTEXT", index),
            Land = ValueAt("RCOUNTRY", index),
            Plz = ValueAt("RPOSTCODE", index),
            Ort = ValueAt("RCITY", index),
            Strasse = ValueAt("RSTREETHOUSENO", index),
            Empfaengername = ValueAt("RNAME1", index),
            Referenz = "",
            Frankatur = "",
            Hausnummer = "",
            Dateiname = ""
        };
    }

    /// <summary>
    /// Die Rechnunge, die gerade abgeschlossen sind, gehören eigentlich dem letzten Monat.
    /// Also wird dem belegDatum der Rechung der letzen Tag des Monats vor dem aktuellen zugesprochen
    /// </summary>
    private void UpdateRechnungsDate()
    {
        foreach (var r in _rechnungen)
        {
            // Depends on BelegDatum being dot-separated with the year as the third part.
            int monat = System.Convert.ToInt32(GetMonth(r.BelegDatum));
            int jahr = System.Convert.ToInt32(r.BelegDatum.Split('.')[2]);
            // January wraps to December of the previous year; any other month just steps back by
            // one.
            if (monat == 1)
            {
                monat = 12;
                jahr--;
            }
            else
            {
                monat--;
            }

            // For a target month of 2, DaysInMonth yields 28 or 29 depending on the year, so the
            // result is always a real last day.
            int lastDay = DateTime.DaysInMonth(jahr, monat);
            // Months below 10 are zero-padded so the month keeps two digits.
            if (monat < 10)
                r.BelegDatum = $"{lastDay}.0{monat}.{jahr}";
            else
                r.BelegDatum = $"{lastDay}.{monat}.{jahr}";
        }
    }
}
