/*
 * Builds control rows that compare an invoice batch's original total with the edited
 * customer-facing total. AddRohbetragsKontrolle picks a receipt number, sums what the customer
 * sees, adds an optional diesel floater and derives gross profit, margin and markup into a row.
 * CreateXlsx writes every row collected so far into a new workbook and highlights rows below fixed
 * limits. Rows accumulate across calls, so the usual order is several Add calls followed by one
 * CreateXlsx.
 */
using System.Collections.Generic;
using OfficeOpenXml;
using RechnungsManager_V2.Models;
using System.Drawing;
using System.IO;

namespace RechnungsManager_V2.Services;

public class RohbetragsKontrolleService
{
    /// <summary>
    /// Never cleared, so a second CreateXlsx call writes all earlier rows again.
    /// </summary>
    private readonly List<Eintrag> _eintraege = new();

    public void AddRohbetragsKontrolle(List<Rechnung> rechnungen, double gesamtOriginalBetrag, double dieselfloater = 0)
    {
        if (rechnungen.Count == 0)
            return;

        // The first invoice with a date and a non-zero number supplies the number; if none has
        // both, the row shows 0.
        long belegNr = 0;
        foreach (var r in rechnungen)
        {
            if (r.BelegDatum != null && r.BelegNr != 0)
            {
                belegNr = r.BelegNr;
                break;
            }
        }

        // The diesel floater counts as edited amount on top of the invoices.
        double gesamtPreisBearbeitet = CalculateGesamtPreisBearbeitet(rechnungen) + dieselfloater;

        AddEintrag(belegNr, gesamtOriginalBetrag, gesamtPreisBearbeitet);
    }

    private void AddEintrag(long belegNr, double originalBetrag, double bearbeiteterBetrag)
    {
        double differenz = bearbeiteterBetrag - originalBetrag;
        // Zero denominators give 0 instead of an infinite or NaN value. Example: original 100,
        // edited 120 gives profit 20, margin 20/120*100 ≈ 16.67 and markup 20/100*100 = 20.
        double handelsspanne = bearbeiteterBetrag != 0 ? differenz / bearbeiteterBetrag * 100 : 0;
        double zuschlag = originalBetrag != 0 ? differenz / originalBetrag * 100 : 0;
        _eintraege.Add(new Eintrag
        {
            RechnungsNummer = belegNr,
            OriginalBetrag = originalBetrag,
            BearbeiteterBetrag = bearbeiteterBetrag,
            Rohertrag = differenz,
            Handelsspanne = handelsspanne,
            KalkulationsZuschlag = zuschlag
        });
    }

    private static double CalculateGesamtPreisBearbeitet(List<Rechnung> rechnungen)
    {
        double total = 0;
        foreach (var r in rechnungen)
        {
            // Hidden invoices contribute nothing, including their extra services, even visible
            // ones.
            if (!r.KundenRechnungAnzeigen)
                continue;

            total += r.Nettobetrag;
            foreach (var a in r.ZusatzLeistungen)
            {
                if (a.VisibleOnCustomerInvoice)
                    total += a.Preis;
            }
        }
        return total;
    }

    public void CreateXlsx(string outputPath)
    {
        var outputFilePath = System.IO.Path.Combine(outputPath, "RohertragsKontrolle.xlsx");
        int suffix = 1;
        // An existing file is never overwritten: the next free name of "1_...", "2_..." and so on
        // is used.
        while (File.Exists(outputFilePath))
        {
            outputFilePath = System.IO.Path.Combine(outputPath, $"{suffix}_RohertragsKontrolle.xlsx");
            suffix++;
        }

        using var package = new ExcelPackage();
        var worksheet = package.Workbook.Worksheets.Add("RohbetragsKontrollen");

        worksheet.Cells[1, 1].Value = "Rechnungs Nummer";
        worksheet.Cells[1, 2].Value = "Original Betrag";
        worksheet.Cells[1, 3].Value = "Bearbeiteter Betrag";
        worksheet.Cells[1, 4].Value = "Rohertrag in euro";
        worksheet.Cells[1, 5].Value = "Handelsspanne";
        worksheet.Cells[1, 6].Value = "Kalkulations Zuschlag";

        for (int i = 0; i < _eintraege.Count; i++)
        {
            var eintrag = _eintraege[i];
            var row = i + 2;
            worksheet.Cells[row, 1].Value = eintrag.RechnungsNummer;
            worksheet.Cells[row, 2].Value = eintrag.OriginalBetrag;
            worksheet.Cells[row, 3].Value = eintrag.BearbeiteterBetrag;
            worksheet.Cells[row, 4].Value = eintrag.Rohertrag;
            worksheet.Cells[row, 5].Value = eintrag.Handelsspanne;
            worksheet.Cells[row, 6].Value = eintrag.KalkulationsZuschlag;

            // Example: original 100, edited 110 gives margin 9.09 and is marked red; original 100,
            // edited 120 (16.67 and 20) stays white.
            if (eintrag.Handelsspanne < 12 || eintrag.KalkulationsZuschlag < 13.5)
            {
                using var range = worksheet.Cells[row, 1, row, 6];
                range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                range.Style.Fill.BackgroundColor.SetColor(Color.Red);
            }
        }

        package.SaveAs(new FileInfo(outputFilePath));
    }

    private class Eintrag
    {
        public long RechnungsNummer;
        public double OriginalBetrag;
        public double BearbeiteterBetrag;
        public double Rohertrag;
        public double Handelsspanne;
        public double KalkulationsZuschlag;
    }
}
