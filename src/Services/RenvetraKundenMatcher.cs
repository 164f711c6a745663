/*
 * Ranks Renvetra accounts by how well they fit an invoice's sender and recipient address. Text is
 * first reduced to comparable keys: lowercase ASCII, alphanumerics only, digits without leading
 * zeros, or name tokens without stop words. ScoreAdresse adds points for postcode, city, street
 * and name against one address of an account. ScoreSeite keeps the best of the master address and
 * all pickup addresses. FindeKandidaten takes the better of the sender and recipient side and
 * filters, sorts and limits the result. IstEindeutig then decides from the top two scores whether
 * the first candidate can be assigned without asking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RechnungsManager_V2.Models;

namespace RechnungsManager_V2.Services;

public class RenvetraAccount
{
    public string AccountId { get; set; } = "";
    public string RenvetraId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string HouseNumber { get; set; } = "";
    public string ZipCode { get; set; } = "";
    public string City { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public List<RenvetraPickupAdresse> PickupAdressen { get; } = new();

    /// <summary>Strasse mit Hausnummer.</summary>
    public string Strasse => $"{Address} {HouseNumber}".Trim();
}

public class RenvetraPickupAdresse
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string HouseNumber { get; set; } = "";
    public string ZipCode { get; set; } = "";
    public string City { get; set; } = "";

    public string Strasse => $"{Address} {HouseNumber}".Trim();
}

/// <summary>
/// Pairs an account with its score; the other properties are read-only shortcuts to the account's
/// fields.
/// </summary>
public class KundenKandidat
{
    public RenvetraAccount Account { get; init; } = new();
    public int Score { get; init; }

    public string RenvetraId => Account.RenvetraId;
    public string Name => Account.Name;
    public string Firma => Account.CompanyName;
    public string Strasse => Account.Strasse;
    public string Plz => Account.ZipCode;
    public string Ort => Account.City;
    public string Email => Account.Email;
}

/// <summary>
/// Ordnet Rechnungen den Renvetra-Konten anhand von Absender- und Empfaengeradresse zu.
/// Bewertet werden PLZ, Ort, Strasse mit Hausnummer und Namensbestandteile; die besser
/// passende der beiden Seiten zaehlt.
/// </summary>
public static class RenvetraKundenMatcher
{
    /// <summary>
    /// Used by IstEindeutig: a top score of 85 against a runner-up of 60 is unique (gap 25), but 85
    /// against 70 is not (gap 15), and a top score of 75 never is.
    /// </summary>
    public const int AutoScore = 80;
    public const int AutoAbstand = 20;
    /// <summary>
    /// Equals the smallest single hit, such as a partial name match or a matching street with a
    /// different house number, so one such hit is enough to stay in the list.
    /// </summary>
    public const int MinScore = 15;

    /// <summary>
    /// Umlauts and ß are replaced before the FormD decomposition because afterwards "ä" would
    /// become "a" plus a combining mark and lose its "e"; remaining accents are then stripped, e.g.
    /// " Müller " gives "mueller" and "Café" gives "cafe".
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var ascii = text.Trim().ToLowerInvariant()
            .Replace("ß", "ss").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
            .Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in ascii)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    // alles Nichtalphanumerische faellt weg, "str." wird "strasse"
    private static string Compact(string? text)
        => new(Normalize(text).Replace("str.", "strasse").Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Strips leading zeros so "01067" and "1067" compare equal; null, text without digits or all
    /// zeros gives "".
    /// </summary>
    private static string Digits(string? text)
        => new string((text ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');

    // Ort ohne Anhaengsel nach dem ersten Komma
    private static string CityKey(string? city)
        => Compact((city ?? "").Split(',')[0]);

    /// <summary>
    /// Splits normalized text at separators and drops stop words and one-letter tokens, e.g.
    /// "Weingut Huber &amp; Co." gives only {"huber"}.
    /// </summary>
    private static HashSet<string> Tokens(string? text)
        => Normalize(text)
            .Split(new[] { ' ', ',', '.', '-', '&', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 2 && !Stopwoerter.Contains(t))
            .ToHashSet();

    /// <summary>
    /// Entries are lowercase because they are compared against normalized tokens.
    /// </summary>
    private static readonly HashSet<string> Stopwoerter = new()
        { "herr", "frau", "hr", "fr", "weingut", "weinbau", "gmbh", "kg", "co", "og", "ag", "und", "the", "dr", "mag", "dipl", "ing" };

    /// <summary>
    /// Compares one account address (address, houseNumber, zip, city) with the invoice side
    /// (strasse, plz, ort, name); at most 110 points. Example: same postcode (30) and city (20),
    /// same street but different number (15) and one of two name tokens found (15) gives 80.
    /// </summary>
    private static int ScoreAdresse(
        HashSet<string> accountTokens, string? address, string? houseNumber, string? zip, string? city,
        string? name, string? strasse, string? plz, string? ort)
    {
        var score = 0;

        var plzA = Digits(zip);
        // An empty account postcode never scores, even when the invoice postcode is empty too.
        if (plzA.Length > 0 && plzA == Digits(plz)) score += 30;

        var cityA = CityKey(city);
        if (cityA.Length > 0 && cityA == CityKey(ort)) score += 20;

        // Compact drops spaces and expands "str.", so "Hauptstr. 5" and "Hauptstrasse" plus "5"
        // both become "hauptstrasse5".
        var strasseA = Compact(address + " " + houseNumber);
        var strasseB = Compact(strasse);
        if (strasseA.Length > 0 && strasseB.Length > 0)
        {
            // Otherwise the account street without number is checked as a prefix, e.g.
            // "hauptstrasse" against "hauptstrasse7".
            if (strasseA == strasseB)
                score += 30;
            else if (Compact(address) is { Length: > 0 } ohneNr && strasseB.StartsWith(ohneNr))
                // Strasse stimmt, die Hausnummer nicht
                score += 15;
        }

        var nameTokens = Tokens(name);
        if (nameTokens.Count > 0)
        {
            // Counts the invoice name tokens found among the account tokens; full credit needs
            // every token and at least two, so a single matching token such as "huber" earns only
            // 15.
            var matched = nameTokens.Count(accountTokens.Contains);
            if (matched == nameTokens.Count && matched >= 2)
                score += 30;
            else if (matched > 0)
                score += 15;
        }

        return score;
    }

    /// <summary>
    /// The account's name and company tokens are the base; each pickup address adds its own name
    /// tokens on top.
    /// </summary>
    private static int ScoreSeite(RenvetraAccount account, string? name, string? strasse, string? plz, string? ort)
    {
        // Stammdaten oder Abholadressen: die beste Uebereinstimmung zaehlt
        var accountTokens = Tokens(account.Name);
        accountTokens.UnionWith(Tokens(account.CompanyName));
        var best = ScoreAdresse(accountTokens, account.Address, account.HouseNumber,
                                account.ZipCode, account.City, name, strasse, plz, ort);

        foreach (var pickup in account.PickupAdressen)
        {
            // A copy per pickup keeps one pickup's name tokens out of the master score and the
            // other pickups.
            var tokens = new HashSet<string>(accountTokens);
            tokens.UnionWith(Tokens(pickup.Name));
            best = Math.Max(best, ScoreAdresse(tokens, pickup.Address, pickup.HouseNumber,
                                               pickup.ZipCode, pickup.City, name, strasse, plz, ort));
        }

        return best;
    }

    /// <summary>
    /// Each account is scored once against the sender and once against the recipient, and the
    /// higher value counts; accounts below MinScore are dropped, the rest sorted by descending
    /// score and cut to max.
    /// </summary>
    public static List<KundenKandidat> FindeKandidaten(Rechnung rechnung, IEnumerable<RenvetraAccount> accounts, int max = 10)
    {
        return accounts
            .Select(a => new KundenKandidat
            {
                Account = a,
                Score = Math.Max(
                    ScoreSeite(a, rechnung.SName, rechnung.SStrasse, rechnung.SPlz, rechnung.SOrt),
                    ScoreSeite(a, rechnung.Empfaengername, rechnung.Strasse, rechnung.Plz, rechnung.Ort))
            })
            .Where(k => k.Score >= MinScore)
            .OrderByDescending(k => k.Score)
            .Take(max)
            .ToList();
    }

    /// <summary>Eindeutig genug, um ohne Rückfrage zuzuordnen.</summary>
    public static bool IstEindeutig(IReadOnlyList<KundenKandidat> kandidaten)
        => kandidaten.Count > 0
           && kandidaten[0].Score >= AutoScore
           && (kandidaten.Count == 1 || kandidaten[0].Score - kandidaten[1].Score >= AutoAbstand);

    /// <summary>Schluessel aus den normalisierten Absender- und Empfaengerdaten, damit
    /// gleiche Adressen einmal entschieden werden, nicht pro Zeile.</summary>
    public static string GruppenSchluessel(Rechnung r)
        => $"{Compact(r.SName)}|{Compact(r.SStrasse)}|{Digits(r.SPlz)}|{Compact(r.Empfaengername)}|{Compact(r.Strasse)}|{Digits(r.Plz)}";
}
