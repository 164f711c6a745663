/*
 * One shared instance holds one MySQL connection, built on first use from the application settings
 * and reopened by each query when not open. GetKundenFromPaketnummern resolves parcel or tracking
 * numbers to account keys in batches; GetAccounts loads all accounts with a Renvetra ID and then
 * attaches their pickup addresses in a second query, giving the input RenvetraKundenMatcher
 * scores. The connection stays open after a query until DisconnectDatabase closes it. SQL errors
 * are written to the console and rethrown.
 */
using RechnungsManager_V2.Configuration;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace RechnungsManager_V2.Services;

/// <summary>
/// Lesender Zugriff auf den Renvetra-Server mit eigener Verbindung.
/// </summary>
public class ServerDatabaseService
{
    // Lazy-Singleton: entsteht beim ersten Zugriff.
    private static readonly Lazy<ServerDatabaseService> LazyInstance = new(() => new ServerDatabaseService());

    private MySqlConnection? _connection;
    private const int BatchSize = 500;

    public static ServerDatabaseService Instance => LazyInstance.Value;

    private ServerDatabaseService() { }

    /// <summary>
    /// The connection string is read once, on first access; changing the settings later does not
    /// affect this connection.
    /// </summary>
    private MySqlConnection Connection => _connection ??= new MySqlConnection(AppSettings.Instance.ServerConnectionString);

    /// <summary>
    /// Each public query calls this, so a connection closed by DisconnectDatabase is opened again
    /// on the next query.
    /// </summary>
    private void EnsureOpen()
    {
        if (Connection.State != ConnectionState.Open)
            Connection.Open();
    }

    public void ConnectDatabase() => EnsureOpen();

    public void DisconnectDatabase() => _connection?.Close();

    /// <summary>
    /// With maxRetries 3 and delayMs 1000 there are up to three attempts and two pauses, with no
    /// pause after the last; only MySqlException is swallowed, other exceptions propagate.
    /// </summary>
    private bool TryConnectWithRetries(int maxRetries, int delayMs)
    {
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                EnsureOpen();
                if (Connection.State == ConnectionState.Open)
                    return true;
            }
            catch (MySqlException)
            {
            }

            if (attempt < maxRetries)
                Thread.Sleep(delayMs);
        }

        return false;
    }

    /// <summary>
    /// Auflöst Paketnummer bzw. SendungsNr (tracking_id) auf die Renvetra-Kundendaten.
    /// Liefert pro Treffer das zugehörige Konto (accounts.renvetraID und den Mandanten-
    /// schlüssel accounts.account_id); nicht auffindbare Nummern fehlen im Ergebnis.
    /// </summary>
    public Dictionary<long, (string AccountId, string RenvetraId)> GetKundenFromPaketnummern(IEnumerable<long> paketnummern)
    {
        var result = new Dictionary<long, (string AccountId, string RenvetraId)>();
        // Duplicates are removed so each number is sent once and batch sizes count distinct
        // numbers.
        var distinctList = paketnummern.Distinct().ToList();

        if (distinctList.Count == 0)
            return result;

        EnsureOpen();

        try
        {
            // Die Parameternamen werden indexbasiert fuer die IN-Klausel erzeugt.
            for (int offset = 0; offset < distinctList.Count; offset += BatchSize)
            {
                // For 1200 numbers the batches hold 500, 500 and 200.
                var batch = distinctList.Skip(offset).Take(BatchSize).ToList();
                // The same names @p0, @p1 and so on appear in both IN lists and are bound once;
                // each batch has its own command, so the names start at @p0 again.
                var paramNames = string.Join(",", batch.Select((_, i) => $"@p{i}"));

                // Gesucht wird ueber `packageNumber` und `tracking_id`;
                // shipping.account_id verweist direkt auf accounts.account_id.
                using var cmd = new MySqlCommand(
                    "SELECT s.packageNumber, s.tracking_id, a.account_id, a.renvetraID " +
                    "FROM accounts a JOIN shipping s ON a.account_id = s.account_id " +
                    $"WHERE s.packageNumber IN ({paramNames}) OR s.tracking_id IN ({paramNames})",
                    Connection);

                for (int i = 0; i < batch.Count; i++)
                {
                    cmd.Parameters.Add($"@p{i}", MySqlDbType.Int64).Value = batch[i];
                }

                // Nur die per Parameter uebergebenen Nummern zaehlen, nicht jeden
                // im Ergebnis gefundenen Schluessel.
                var requested = batch.ToHashSet();
                // The reader is disposed at the end of each loop pass, which must happen before
                // the next batch's command runs on the same connection.
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    long? matchedKey = null;
                    // A row may have been found through either column, so the key must be one of
                    // the requested numbers; packageNumber is checked first, and values that are
                    // not numeric are skipped.
                    if (long.TryParse(reader["packageNumber"]?.ToString()?.Trim(), out var packageKey) && requested.Contains(packageKey))
                    {
                        matchedKey = packageKey;
                    }
                    else if (long.TryParse(reader["tracking_id"]?.ToString()?.Trim(), out var trackingKey) && requested.Contains(trackingKey))
                    {
                        matchedKey = trackingKey;
                    }

                    if (matchedKey != null)
                    {
                        // When several rows match one number, the last row read wins.
                        result[matchedKey.Value] =
                            (AccountId: reader["account_id"]?.ToString() ?? "",
                             RenvetraId: reader["renvetraID"]?.ToString() ?? "");
                    }
                }
            }
        }
        catch (MySqlException ex)
        {
            Console.WriteLine($"SQL-Fehler {ex.Number}: {ex.Message}");
            throw;
        }

        return result;
    }

    /// <summary>Liest alle Renvetra-Konten samt Pickup-Adressen (Sender-Seite).</summary>
    public List<RenvetraAccount> GetAccounts()
    {
        var result = new List<RenvetraAccount>();

        EnsureOpen();

        try
        {
            using var cmd = new MySqlCommand(
                "SELECT account_id, renvetraID, name, companyName, email, address, houseNumber, zipCode, city, countryCode " +
                "FROM accounts WHERE renvetraID IS NOT NULL",
                Connection);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new RenvetraAccount
                {
                    AccountId = Get(reader, "account_id"),
                    RenvetraId = Get(reader, "renvetraID"),
                    Name = Get(reader, "name"),
                    CompanyName = Get(reader, "companyName"),
                    Email = Get(reader, "email"),
                    Address = Get(reader, "address"),
                    HouseNumber = Get(reader, "houseNumber"),
                    ZipCode = Get(reader, "zipCode"),
                    City = Get(reader, "city"),
                    CountryCode = Get(reader, "countryCode")
                });
            }
        }
        catch (MySqlException ex)
        {
            Console.WriteLine($"SQL-Fehler {ex.Number}: {ex.Message}");
            throw;
        }

        // The first reader is already disposed at this point, which the second command on the same
        // connection needs.
        try
        {
            // Accounts sharing an account_id keep only the first, so pickups attach to that one
            // only.
            var byId = result.GroupBy(a => a.AccountId).ToDictionary(g => g.Key, g => g.First());
            using var cmd = new MySqlCommand(
                "SELECT account_id, name, address, houseNumber, zipCode, city FROM pickupAddress",
                Connection);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Pickups whose account was not loaded, for example one without a Renvetra ID, are
                // dropped.
                if (byId.TryGetValue(Get(reader, "account_id"), out var account))
                {
                    account.PickupAdressen.Add(new RenvetraPickupAdresse
                    {
                        Name = Get(reader, "name"),
                        Address = Get(reader, "address"),
                        HouseNumber = Get(reader, "houseNumber"),
                        ZipCode = Get(reader, "zipCode"),
                        City = Get(reader, "city")
                    });
                }
            }
        }
        catch (MySqlException ex)
        {
            Console.WriteLine($"SQL-Fehler {ex.Number}: {ex.Message}");
            throw;
        }

        return result;
    }

    /// <summary>
    /// A database NULL gives "" because DBNull's ToString returns an empty string; other values are
    /// trimmed.
    /// </summary>
    private static string Get(MySqlDataReader reader, string column)
    {
        return reader[column]?.ToString()?.Trim() ?? "";
    }
}
