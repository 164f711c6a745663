/*
 * Puts all database access of the application behind one lazily created singleton that holds a
 * single shared MySqlConnection. Most methods first call EnsureOpen, then build a parameterized
 * MySqlCommand on that connection, run it, and map the rows to model objects, plain lists and
 * dictionaries, or sentinel values such as -1. At startup StartMariaDb connects, starting the
 * MariaDB Windows service if needed, and then UpdateDbStructure adds missing columns and tables
 * that the later price and settings queries name in their SQL. Several methods call other reads of
 * this class one after another, so each data reader is disposed before the next command runs on
 * the shared connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.Models;
using RechnungsManager_V2.PricingDialogs;

namespace RechnungsManager_V2.Services;

/// <summary>
/// Singleton service that manages the MySQL/MariaDB connection.
/// Use <c>DatabaseService.Instance</c> to obtain the shared instance.
/// </summary>
public class DatabaseService
{
    // ---------------------------------------------------------------
    // Singleton
    // ---------------------------------------------------------------

    private static readonly Lazy<DatabaseService> LazyInstance =
        new(() => new DatabaseService());

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the factory once even when several threads ask at the
    /// same moment. Because the constructor is private, this property is the only way to get an
    /// instance.
    /// </summary>
    public static DatabaseService Instance => LazyInstance.Value;

    private DatabaseService() { }

    // ---------------------------------------------------------------
    // Connection
    // ---------------------------------------------------------------

    private MySqlConnection _connection;

    /// <summary>
    /// The connection is created on first access from the connection string in AppSettings and then
    /// kept for the life of the singleton. DisconnectDatabase only closes it, so a later EnsureOpen
    /// reopens the same object with the same connection string.
    /// </summary>
    private MySqlConnection Connection =>
        _connection ??= new MySqlConnection(AppSettings.Instance.ConnectionString);

    /// <summary>
    /// Every query path goes through here. It opens the connection only when the state is not Open,
    /// so calling it before each command costs little. A failure to open surfaces as MySqlException
    /// to the caller; TryConnectWithRetries catches it.
    /// </summary>
    private void EnsureOpen()
    {
        if (Connection.State != System.Data.ConnectionState.Open)
            Connection.Open();
    }

    // ---------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------

    /// <summary>
    /// Tries to connect; if that fails it attempts to start MariaDB first,
    /// then retries. Also runs lightweight schema migrations.
    /// </summary>
    public void StartMariaDb()
    {
        // Fast path: two attempts 300 ms apart cover the case where the server is already running,
        // and the schema update runs right away.
        try
        {
            if (TryConnectWithRetries(maxRetries: 2, delayMs: 300))
            {
                UpdateDbStructure();
                return;
            }

            // UseShellExecute with the runas verb makes Windows show an elevation prompt, because
            // starting a service needs administrator rights. Declining the prompt throws
            // Win32Exception, which is caught below.
            var psi = new ProcessStartInfo
            {
                FileName = "net",
                Arguments = "start MariaDB",
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = false,
            };

            // Blocks until net.exe returns, so the retry loop below only starts after the service
            // start command has finished.
            using (var process = Process.Start(psi))
                process?.WaitForExit();

            // Up to 15 attempts with 1 s pauses between them (14 pauses, about 14 s plus connect
            // time) give the service time to accept connections. If all attempts fail, the method
            // returns without migrating.
            if (!TryConnectWithRetries(maxRetries: 15, delayMs: 1000))
                return;

            UpdateDbStructure();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC cancelled – just proceed without the service running.
        }
        catch (MySqlException)
        {
            // Cannot reach DB even after starting the service;
            // the app will show connection errors on first real query.
        }
    }

    /// <summary>Tries to gracefully shut down MariaDB via the XAMPP CLI.</summary>
    public void StopMariaDb()
    {
        // Asks the server to shut down through mysqladmin as root. The relative path resolves
        // under WorkingDirectory to the mysql\bin folder of the XAMPP install. This path uses the
        // XAMPP binaries, while StartMariaDb goes through the Windows service.
        var psi = new ProcessStartInfo
        {
            WorkingDirectory = @"C:\xampp",
            FileName = "cmd.exe",
            Arguments = @"/c mysql\bin\mysqladmin.exe -u root shutdown",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };

        try
        {
            // Waits for mysqladmin to exit, so the shutdown request has been sent before the
            // caller continues. Any failure, including a missing executable, is swallowed.
            using var process = Process.Start(psi);
            process?.WaitForExit();
        }
        catch (Exception)
        {
            // If shutdown fails we just exit anyway.
        }
    }

    /// <summary>Opens the shared connection.</summary>
    public void ConnectDatabase() => EnsureOpen();

    /// <summary>Closes the shared connection.</summary>
    public void DisconnectDatabase() => _connection?.Close();

    /// <summary>
    /// Returns true as soon as one attempt leaves the connection Open. A MySqlException counts as a
    /// failed attempt; any other exception propagates. The sleep happens only between attempts, so
    /// maxRetries 2 with delayMs 300 waits at most once for 300 ms.
    /// </summary>
    private bool TryConnectWithRetries(int maxRetries, int delayMs)
    {
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                EnsureOpen();
                if (Connection.State == System.Data.ConnectionState.Open)
                    return true;
            }
            catch (MySqlException)
            {
                // retry
            }

            if (attempt < maxRetries)
                Thread.Sleep(delayMs);
        }

        return false;
    }

    // ---------------------------------------------------------------
    // Schema migrations
    // ---------------------------------------------------------------

    private void UpdateDbStructure()
    {
        // Each step checks before it changes anything, so the whole sequence can run on every
        // start. The zoneprice weight and country columns must exist before GetPriceRowsFromZone
        // or GetZonePrice run. Their NOT NULL defaults give existing price rows usingWeight 0 and
        // usingSCountry 0, which makes them general prices.
        EnsureJahrColumnExists("landzone");
        EnsureJahrColumnExists("zoneprice");
        EnsureJahrColumnExists("zusatzpreis");
        EnsureColumnExists("zoneprice", "usingWeight", "TINYINT(1) NOT NULL DEFAULT 0");
        EnsureColumnExists("zoneprice", "weightFrom", "DOUBLE NOT NULL DEFAULT 0");
        EnsureColumnExists("zoneprice", "weightTo", "DOUBLE NOT NULL DEFAULT 0");
        EnsureColumnExists("zoneprice", "usingSCountry", "TINYINT(1) NOT NULL DEFAULT 0");
        EnsureColumnExists("zoneprice", "sCountry", "VARCHAR(255) NOT NULL DEFAULT ''");
        // Creates and seeds the number range table read by GetNumberBelastungsanzeige.
        EnsureNummernkreisTable();
        EnsureUserSettingsTable();
    }

    /// <summary>
    /// Adds one column only when INFORMATION_SCHEMA lists no column of that name for the table in
    /// the current database (DATABASE()). Table and column names cannot be SQL parameters, so they
    /// go into the ALTER text in backticks, and definition is appended as given.
    /// </summary>
    private void EnsureColumnExists(string tableName, string columnName, string definition)
    {
        EnsureOpen();
        const string check = @"SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME   = @table
  AND COLUMN_NAME  = @column";

        using var cmd = new MySqlCommand(check, Connection);
        cmd.Parameters.AddWithValue("@table", tableName);
        cmd.Parameters.AddWithValue("@column", columnName);

        // COUNT(*) arrives as a 64-bit number; Convert.ToInt32 turns it into an int for the zero
        // check.
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
        {
            using var alter = new MySqlCommand(
                $"ALTER TABLE `{tableName}` ADD COLUMN `{columnName}` {definition}",
                Connection);
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same check-then-alter pattern for the Jahr column. Rows already in the table take the column
    /// default as their Jahr, so queries that filter by that year find them.
    /// </summary>
    private void EnsureJahrColumnExists(string tableName)
    {
        EnsureOpen();
        const string check = @"SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = @tableName AND COLUMN_NAME = 'Jahr'";

        using var cmd = new MySqlCommand(check, Connection);
        cmd.Parameters.AddWithValue("@tableName", tableName);

        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
        {
            using var alter = new MySqlCommand(
                $"ALTER TABLE {tableName} ADD COLUMN Jahr VARCHAR(255) DEFAULT 2024 NOT NULL",
                Connection);
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS makes the step repeatable. The belastungsanzeige row starts the
    /// counter at 2000 and is inserted only when it is absent, so a counter already advanced by
    /// SetNumberBelastungsanzeige is not reset here.
    /// </summary>
    private void EnsureNummernkreisTable()
    {
        EnsureOpen();
        using var create = new MySqlCommand(
            "CREATE TABLE IF NOT EXISTS nummernkreis (name VARCHAR(50) PRIMARY KEY, wert INT NOT NULL);",
            Connection);
        create.ExecuteNonQuery();

        using var check = new MySqlCommand(
            "SELECT COUNT(*) FROM nummernkreis WHERE name = 'belastungsanzeige';",
            Connection);

        if (Convert.ToInt32(check.ExecuteScalar()) == 0)
        {
            using var insert = new MySqlCommand(
                "INSERT INTO nummernkreis (name, wert) VALUES ('belastungsanzeige', 2000);",
                Connection);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Creates the key/value table behind GetUserSetting, GetUserSettings and SetUserSetting.
    /// settings_key is nullable, so rows written without a key hold NULL there.
    /// </summary>
    private void EnsureUserSettingsTable()
    {
        EnsureOpen();
        using var cmd = new MySqlCommand(
            "CREATE TABLE IF NOT EXISTS user_settings (id INT PRIMARY KEY AUTO_INCREMENT, setting_name VARCHAR(255) NOT NULL, setting_value VARCHAR(255) NOT NULL, settings_key VARCHAR(255));",
            Connection);
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------
    // User settings
    // ---------------------------------------------------------------

    public T GetUserSetting<T>(string settingName, T defaultValue = default, string key = "")
    {
        // With an empty key, only setting_name filters the lookup; with a key, both must match.
        // Only the first returned row is read. A missing row or a NULL value yields defaultValue.
        // Otherwise the stored text is converted with invariant culture, e.g. "1.5" read as double
        // gives 1.5 and "True" read as bool gives true. Text that cannot be converted to T throws
        // from Convert.ChangeType.
        EnsureOpen();
        var sql = string.IsNullOrEmpty(key)
            ? "SELECT setting_value FROM user_settings WHERE setting_name = @settingName;"
            : "SELECT setting_value FROM user_settings WHERE setting_name = @settingName AND settings_key = @key;";

        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@settingName", settingName);
        if (!string.IsNullOrEmpty(key))
            cmd.Parameters.AddWithValue("@key", key);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read() || reader["setting_value"] is DBNull)
            return defaultValue;

        return (T)Convert.ChangeType(reader["setting_value"], typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    public Dictionary<string, T> GetUserSettings<T>(string key, T defaultValue = default)
    {
        // Collects every setting stored under one settings_key into a dictionary keyed by
        // setting_name. If two rows share a name, the later row read overwrites the earlier. NULL
        // values become defaultValue. No match returns an empty dictionary, not null.
        EnsureOpen();
        const string sql = @"SELECT setting_name, setting_value FROM user_settings WHERE settings_key = @key;";

        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@key", key);

        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<string, T>();

        while (reader.Read())
        {
            var name = reader["setting_name"].ToString();
            var value = reader["setting_value"] is DBNull
                ? defaultValue
                : (T)Convert.ChangeType(reader["setting_value"], typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            result[name] = value;
        }

        return result;
    }

    public bool UserSettingExists(string settingName)
    {
        // Looks only at setting_name, whatever settings_key a row carries. SetUserSetting relies
        // on this result to choose between INSERT and UPDATE.
        EnsureOpen();
        const string sql = "SELECT COUNT(*) FROM user_settings WHERE setting_name = @settingName;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@settingName", settingName);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    public void SetUserSetting<T>(string settingName, T value, string key = "")
    {
        // A null value writes nothing and leaves any stored value in place. The value is stored as
        // invariant text so GetUserSetting can convert it back, e.g. 0.25 is saved as "0.25"
        // whatever the current culture.
        EnsureOpen();
        if (value is null)
            return;

        string settingValue = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        // The existence check uses the name alone. New rows get a settings_key only when a key is
        // passed. An update with an empty key changes only setting_value. An update with a key
        // also overwrites settings_key on every row of that name.
        if (!UserSettingExists(settingName))
        {
            const string insert = @"INSERT INTO user_settings (setting_name, setting_value) VALUES (@settingName, @settingValue);";
            const string insert2 = @"INSERT INTO user_settings (setting_name, setting_value, settings_key) VALUES (@settingName, @settingValue, @settingsKey);";
            using var cmd = new MySqlCommand(string.IsNullOrEmpty(key) ? insert : insert2, Connection);
            cmd.Parameters.AddWithValue("@settingName", settingName);
            cmd.Parameters.AddWithValue("@settingValue", settingValue);
            if (!string.IsNullOrEmpty(key))
                cmd.Parameters.AddWithValue("@settingsKey", key);
            cmd.ExecuteNonQuery();
        }
        else
        {
            const string update = @"UPDATE user_settings SET setting_value = @settingValue WHERE setting_name = @settingName;";
            const string update2 = @"UPDATE user_settings SET setting_value = @settingValue, settings_key = @settingsKey WHERE setting_name = @settingName;";
            using var cmd = new MySqlCommand(string.IsNullOrEmpty(key) ? update : update2, Connection);
            cmd.Parameters.AddWithValue("@settingName", settingName);
            cmd.Parameters.AddWithValue("@settingValue", settingValue);
            if (!string.IsNullOrEmpty(key))
                cmd.Parameters.AddWithValue("@settingsKey", key);
            cmd.ExecuteNonQuery();
        }
    }

    // ---------------------------------------------------------------
    // OriginalRechnung
    // ---------------------------------------------------------------

    public OriginalRechnung GetRechnungById(int id)
    {
        // Returns null when no invoice has this ID. ImportRechnung uses that null to choose
        // between UPDATE and INSERT.
        EnsureOpen();
        const string sql = "SELECT * FROM rechnungen WHERE ID = @id;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadRechnung(reader) : null;
    }

    public List<OriginalRechnung> SearchRechnungen(
        string searchKey = "",
        int paketServiceId = 0,
        string startDatum = "",
        string endDatum = "",
        bool nettobetragBox = false,
        bool kundennummerBox = false,
        bool belegnummerBox = false,
        bool paketnummerBox = false,
        bool plzBox = false,
        bool landBox = false)
    {
        EnsureOpen();

        // The WHERE clause is built from pieces joined with AND and always starts with the parcel
        // service filter. Every user value is bound as a parameter.
        var conditions = new List<string> { "paketServiceID = @paketServiceId" };
        using var cmd = new MySqlCommand { Connection = Connection };
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);

        // The search text is wrapped in % for a contains match. When no column checkbox is set,
        // all six columns are searched; otherwise only the checked ones, OR-ed inside one bracket.
        // Example: searchKey "123" with only plzBox set adds "(plz LIKE @searchKey)" with the
        // value "%123%".
        if (!string.IsNullOrEmpty(searchKey))
        {
            cmd.Parameters.AddWithValue("@searchKey", $"%{searchKey}%");
            bool anyChecked = nettobetragBox || kundennummerBox || belegnummerBox || paketnummerBox || plzBox || landBox;
            var searchConditions = new List<string>();
            if (!anyChecked || nettobetragBox) searchConditions.Add("nettobetrag LIKE @searchKey");
            if (!anyChecked || kundennummerBox) searchConditions.Add("gepardKundennummer LIKE @searchKey");
            if (!anyChecked || belegnummerBox) searchConditions.Add("belegNr LIKE @searchKey");
            if (!anyChecked || paketnummerBox) searchConditions.Add("paketnummer LIKE @searchKey");
            if (!anyChecked || plzBox) searchConditions.Add("plz LIKE @searchKey");
            if (!anyChecked || landBox) searchConditions.Add("land LIKE @searchKey");
            conditions.Add("(" + string.Join(" OR ", searchConditions) + ")");
        }

        // Both dates give an inclusive BETWEEN range; a single date gives a one-sided bound. The
        // strings are passed to MySQL unchanged and compared with belegDatum there.
        if (!string.IsNullOrEmpty(startDatum) && !string.IsNullOrEmpty(endDatum))
        {
            conditions.Add("belegDatum BETWEEN @startDatum AND @endDatum");
            cmd.Parameters.AddWithValue("@startDatum", startDatum);
            cmd.Parameters.AddWithValue("@endDatum", endDatum);
        }
        else if (!string.IsNullOrEmpty(startDatum))
        {
            conditions.Add("belegDatum >= @startDatum");
            cmd.Parameters.AddWithValue("@startDatum", startDatum);
        }
        else if (!string.IsNullOrEmpty(endDatum))
        {
            conditions.Add("belegDatum <= @endDatum");
            cmd.Parameters.AddWithValue("@endDatum", endDatum);
        }

        // With no search text and no dates, the paketServiceID condition still stands, so the
        // WHERE clause is never empty.
        cmd.CommandText = "SELECT * FROM rechnungen WHERE " + string.Join(" AND ", conditions) + ";";

        var results = new List<OriginalRechnung>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            results.Add(ReadRechnung(reader));

        return results;
    }

    /// <summary>
    /// Maps one rechnungen row by column name: abrGewicht becomes Gewicht and name becomes
    /// Empfaengername. NULL text columns become empty strings through DBNull.ToString. NULL in ID,
    /// belegNr, abrGewicht or nettobetrag makes the Convert call throw. Both dates go through
    /// ConvertDate, so an unparsable date becomes an empty string.
    /// </summary>
    private static OriginalRechnung ReadRechnung(MySqlDataReader reader) => new()
    {
        Id = Convert.ToInt32(reader["ID"]),
        ContactId = reader["contactID"].ToString(),
        GepardKundennummer = reader["gepardKundennummer"].ToString(),
        BelegNr = Convert.ToInt64(reader["belegNr"]),
        BelegDatum = ConvertDate(reader["belegDatum"].ToString()),
        Paketnummer = reader["paketnummer"].ToString(),
        Datum = ConvertDate(reader["datum"].ToString()),
        Gewicht = Convert.ToDouble(reader["abrGewicht"]),
        Nettobetrag = Convert.ToDouble(reader["nettobetrag"]),
        Steuer = reader["steuer"].ToString(),
        ArtikelNr = reader["artikelNr"].ToString(),
        Bezeichnung = reader["bezeichnung"].ToString(),
        Referenz = reader["referenz"].ToString(),
        Frankatur = reader["frankatur"].ToString(),
        Land = reader["land"].ToString(),
        Plz = reader["plz"].ToString(),
        Ort = reader["ort"].ToString(),
        Strasse = reader["strasse"].ToString(),
        Hausnummer = reader["hausnummer"].ToString(),
        Empfaengername = reader["name"].ToString(),
        Dateiname = reader["dateiname"].ToString(),
    };

    /// <summary>
    /// Accepts exactly two input shapes, parsed with invariant culture. Text in the form dd.MM.yyyy
    /// HH:mm:ss comes back as dd.MM.yyyy without the time. Text in the form dd.MM.yyyy comes back
    /// as yyyy-MM-dd. Anything else, including an empty string, returns an empty string.
    /// </summary>
    public static string ConvertDate(string inputDate)
    {
        const string format = "dd.MM.yyyy HH:mm:ss";
        const string format2 = "dd.MM.yyyy";

        if (DateTime.TryParseExact(inputDate, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return parsed.ToString("dd.MM.yyyy");
        if (DateTime.TryParseExact(inputDate, format2, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return parsed.ToString("yyyy-MM-dd");

        return "";
    }

    // ---------------------------------------------------------------
    // Nummernkreis
    // ---------------------------------------------------------------

    public int GetNumberBelastungsanzeige()
    {
        // Reads the counter row seeded by EnsureNummernkreisTable. If that row is missing,
        // ExecuteScalar returns null and Convert.ToInt32 turns it into 0.
        EnsureOpen();
        using var cmd = new MySqlCommand("SELECT wert FROM nummernkreis WHERE name = 'belastungsanzeige';", Connection);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void SetNumberBelastungsanzeige(int nummer)
    {
        // Overwrites the counter with the given value; the caller decides the next number. If the
        // seed row is absent, the update touches nothing.
        EnsureOpen();
        using var cmd = new MySqlCommand("UPDATE nummernkreis SET wert = @wert WHERE name = 'belastungsanzeige';", Connection);
        cmd.Parameters.AddWithValue("@wert", nummer);
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------
    // Price Years
    // ---------------------------------------------------------------

    public List<string> LoadPriceYears(int paketServiceId)
    {
        // Years are derived from landzone only. A year is listed as long as at least one zone
        // assignment exists for it in this parcel service; zoneprice or zusatzpreis rows alone do
        // not make a year appear. Values come back as the stored text.
        EnsureOpen();
        var results = new List<string>();
        const string sql = "SELECT DISTINCT Jahr FROM landzone WHERE paketServiceID = @paketServiceId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            results.Add(reader["Jahr"].ToString());
        return results;
    }

    public void AddYear(string year, int paketServiceId)
    {
        EnsureOpen();
        // A year has no table of its own, so it is created by inserting a placeholder row: country
        // DE in zone 1. That row makes LoadPriceYears list the year and stays afterwards as an
        // ordinary zone assignment.
        const string sql = "INSERT INTO landzone (Jahr, Zone, Land, paketServiceID) VALUES (@year, 1, 'DE', @paketServiceId);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------
    // Land / Zone
    // ---------------------------------------------------------------

    public List<List<string>> GetAllLandZones(int paketServiceId, string year)
    {
        // Returns countries grouped by zone. The outer list is indexed by zone number, so
        // zones[zone] holds that zone's countries, and indexes without countries hold empty lists.
        // ORDER BY Zone keeps each zone's rows together. New lists are appended only when the zone
        // number changes, before zones[zone] is accessed.
        EnsureOpen();
        var zones = new List<List<string>>();
        const string sql = "SELECT * FROM landzone WHERE paketServiceID = @paketServiceId AND Jahr = @year ORDER BY Zone;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        using var reader = cmd.ExecuteReader();
        int last = 0;
        while (reader.Read())
        {
            short zone = Convert.ToInt16(reader["Zone"]);
            if (zone != last)
                for (int i = 0; i <= zone - last; i++)
                    zones.Add(new List<string>());
            last = zone;
            zones[zone].Add(reader["Land"].ToString());
        }
        return zones;
    }

    public void AddLandToZone(string year, int zone, string land, int paketServiceId)
    {
        // Plain insert with no duplicate check. The same country can be added twice or to several
        // zones, and GetLandZone then returns whichever row MySQL reads first.
        EnsureOpen();
        const string sql = "INSERT INTO landzone (Jahr, Zone, Land, paketServiceID) VALUES (@year, @zone, @land, @paketServiceId);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@land", land);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.ExecuteNonQuery();
    }

    public void DeleteZone(string year, int zone, int paketServiceId)
    {
        EnsureOpen();
        // This multi-table DELETE removes the zone's country rows in one statement. Through the
        // LEFT JOIN on zone, service and year, it also removes the matching zoneprice rows. The
        // LEFT JOIN lets a zone without prices be deleted as well. Prices of a zone that has no
        // landzone row stay, because the WHERE clause filters on landzone columns.
        const string sql = "DELETE landzone, zoneprice FROM landzone LEFT JOIN zoneprice ON landzone.Zone = zoneprice.Zone AND landzone.paketServiceID = zoneprice.paketServiceID AND landzone.Jahr = zoneprice.Jahr WHERE landzone.Zone = @zone AND landzone.paketServiceID = @paketServiceId AND landzone.Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------
    // Prices (zone)
    // ---------------------------------------------------------------

    public List<List<double>> GetPricesFromZone(int zone, int paketServiceId, string year)
    {
        // Each inner list holds three numbers in fixed order: Gewicht, OriginalPrice, Price. The
        // lists are sorted by Gewicht ascending. Weight-range and country columns are not read
        // here; GetPriceRowsFromZone returns those.
        EnsureOpen();
        var prices = new List<List<double>>();
        const string sql = "SELECT * FROM zoneprice WHERE Zone = @zone AND paketServiceID = @paketServiceId AND Jahr = @year ORDER BY Gewicht;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            prices.Add([
                Convert.ToDouble(reader["Gewicht"]),
                Convert.ToDouble(reader["OriginalPrice"]),
                Convert.ToDouble(reader["Price"])
            ]);
        }
        return prices;
    }

    public List<PriceRow> GetPriceRowsFromZone(int zone, int paketServiceID, string year)
    {
        // Loads full price rows, including the weight-range and country columns added by
        // UpdateDbStructure; without that migration the SELECT names unknown columns and fails.
        // Gewicht maps to Beschreibung, OriginalPrice to Ek and Price to Vk.
        EnsureOpen();

        const string sql = @"SELECT ID, Gewicht, OriginalPrice, Price, usingWeight, weightFrom, weightTo, usingSCountry, sCountry
FROM zoneprice
WHERE Zone = @zone AND paketServiceID = @paketServiceID AND Jahr = @year
ORDER BY Gewicht ASC;";

        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@paketServiceID", paketServiceID);
        cmd.Parameters.AddWithValue("@year", year);

        var rows = new List<PriceRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var row = new PriceRow
            {
                Id = reader.GetInt32("ID"),
                Beschreibung = reader.GetDouble("Gewicht"),
                Ek = reader.GetDouble("OriginalPrice"),
                Vk = reader.GetDouble("Price"),
                UsingWeight = reader.GetBoolean("usingWeight"),
                WeightFrom = reader.GetDouble("weightFrom"),
                WeightTo = reader.GetDouble("weightTo"),
                UsingSCountry = reader.GetBoolean("usingSCountry"),
                SCountry = reader.GetString("sCountry"),
            };
            // AcceptChanges runs once every property has been set from the database, before the
            // row is added to the result.
            row.AcceptChanges();
            rows.Add(row);
        }

        return rows;
    }

    public int addPriceRow(int zone, int paketServiceId, string year, PricingDialogs.PriceRow row)
    {
        try
        {
            // Inserts one PriceRow with its weight-range fields. usingSCountry and sCountry are
            // not in the column list, so the new row gets their defaults (0 and empty) and applies
            // to any sending country. Returns the new auto-increment ID cast to int, or -1 when no
            // row was inserted or any exception occurred, including a failed connection.
            EnsureOpen();

            const string sql = @"INSERT INTO zoneprice
(Jahr, Zone, Gewicht, OriginalPrice, Price, paketServiceID, usingWeight, weightFrom, weightTo)
VALUES (@year, @zone, @gewicht, @originalPrice, @price, @paketServiceId, @usingWeight, @weightFrom, @weightTo);";

            using var cmd = new MySqlCommand(sql, Connection);
            cmd.Parameters.AddWithValue("@year", year);
            cmd.Parameters.AddWithValue("@zone", zone);
            cmd.Parameters.AddWithValue("@gewicht", row.Beschreibung);
            cmd.Parameters.AddWithValue("@originalPrice", row.Ek);
            cmd.Parameters.AddWithValue("@price", row.Vk);
            cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
            cmd.Parameters.AddWithValue("@usingWeight", row.UsingWeight);
            cmd.Parameters.AddWithValue("@weightFrom", row.WeightFrom);
            cmd.Parameters.AddWithValue("@weightTo", row.WeightTo);

            return cmd.ExecuteNonQuery() > 0 ? (int)cmd.LastInsertedId : -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    public bool updateRow(int id, string table, string column, object value)
    {
        try
        {
            // Writes one column of one row, identified by its ID column. Table and column names
            // cannot be parameters and go into the SQL text in backticks, so they are first
            // limited to letters, digits and underscores. "zoneprice" and "Price" pass; "Price;x"
            // or an empty name returns false before any SQL runs. Any exception also yields false.
            if (!IsSafeIdentifier(table) || !IsSafeIdentifier(column))
                return false;

            EnsureOpen();
            string sql = $"UPDATE `{table}` SET `{column}` = @value WHERE ID = @id;";
            using var cmd = new MySqlCommand(sql, Connection);
            cmd.Parameters.AddWithValue("@value", value);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters such as umlauts and digits from other
    /// scripts.
    /// </summary>
    private static bool IsSafeIdentifier(string name) =>
        !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    public void DeletePriceFromZone(string year, int zone, double originalPrice, int paketServiceId)
    {
        // Prices are identified by OriginalPrice within zone, service and year, not by ID. Every
        // row with that purchase price is removed, including weight-range and country variants
        // that share it.
        EnsureOpen();
        const string sql = "DELETE FROM zoneprice WHERE Zone = @zone AND OriginalPrice = @originalPrice AND paketServiceID = @paketServiceId AND Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@originalPrice", originalPrice);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.ExecuteNonQuery();
    }

    public void AddPriceToZone(string year, int zone, double gewicht, double originalPrice, double price, int paketServiceId)
    {
        // Inserts a general price row. The weight and country columns take the defaults from
        // UpdateDbStructure, so GetZonePrice treats this row as valid for any weight and any
        // sending country.
        EnsureOpen();
        const string sql = "INSERT INTO zoneprice (Jahr, Zone, Gewicht, OriginalPrice, Price, paketServiceID) VALUES (@year, @zone, @gewicht, @originalPrice, @price, @paketServiceId);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@gewicht", gewicht);
        cmd.Parameters.AddWithValue("@originalPrice", originalPrice);
        cmd.Parameters.AddWithValue("@price", price);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.ExecuteNonQuery();
    }

    public void DeleteLandFromZone(string year, int zone, string land, int paketServiceId)
    {
        // Removes one country from one zone. Unlike DeleteZone, the zone's prices stay.
        EnsureOpen();
        const string sql = "DELETE FROM landzone WHERE Zone = @zone AND Land = @land AND paketServiceID = @paketServiceId AND Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@zone", zone);
        cmd.Parameters.AddWithValue("@land", land);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.ExecuteNonQuery();
    }

    public int GetLandZone(string land, int paketServiceId, string year)
    {
        // Returns the zone of a country for the given service and year, or -1 when the country is
        // not assigned. If the country appears in several zones, the first row read wins.
        EnsureOpen();
        const string sql = "SELECT Zone FROM landzone WHERE Land = @land AND paketServiceID = @paketServiceId AND Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@land", land);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Convert.ToInt32(reader["Zone"]) : -1;
    }

    public double GetZonePrice(int zone, double originalPrice, int paketServiceId, string year, double weight = 0, string SLand = "")
    {
        try
        {
            // Turns a purchase price into the sale price. A row must match zone, service, year and
            // the exact OriginalPrice. A weight-range row qualifies only when weight is above 0
            // and lies within weightFrom to weightTo, both inclusive. A country row qualifies only
            // when SLand is non-empty and equals sCountry. General rows, with both flags 0, always
            // qualify.
            EnsureOpen();
            const string sql = @"
            SELECT Price
            FROM zoneprice
            WHERE Zone = @zone
                AND OriginalPrice = @originalPrice
                AND paketServiceID = @paketServiceId
                AND Jahr = @year
                AND (
                    usingWeight = 0
                    OR (@weight > 0 AND usingWeight = 1
                        AND weightFrom <= @weight AND weightTo >= @weight)
                    )
                AND (
                    usingSCountry = 0
                    OR (@SLand <> '' AND usingSCountry = 1
                        AND sCountry = @SLand)
                    )
            ORDER BY usingSCountry DESC, usingWeight DESC
            LIMIT 1;";

            // ORDER BY usingSCountry DESC, usingWeight DESC with LIMIT 1 picks the most specific
            // match: country rows first, then weight rows, then general rows. Example:
            // OriginalPrice 4.5 with a general row at 6.0, a 0–10 weight row at 6.5 and an AT row
            // at 7.0. Weight 5 with SLand "AT" returns 7.0, weight 5 with SLand "" returns 6.5,
            // and weight 12 with SLand "" returns 6.0.
            using var cmd = new MySqlCommand(sql, Connection);
            cmd.Parameters.AddWithValue("@zone", zone);
            cmd.Parameters.AddWithValue("@originalPrice", originalPrice);
            cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
            cmd.Parameters.AddWithValue("@year", year);
            cmd.Parameters.AddWithValue("@weight", weight);
            cmd.Parameters.AddWithValue("@SLand", SLand);

            using var reader = cmd.ExecuteReader();
            // When no row matches, originalPrice is returned unchanged, so an unpriced entry is
            // billed at its purchase price.
            return reader.Read() ? Convert.ToDouble(reader["Price"]) : originalPrice;
        }
        catch (Exception ex)
        {
            // The error is written to the console and rethrown, so the caller still receives the
            // exception.
            Console.WriteLine("Fehler beim Lesen des Zonenpreises: " + ex.Message);
            throw;
        }
    }

    // ---------------------------------------------------------------
    // Zusatzleistungen
    // ---------------------------------------------------------------

    public List<Zusatzleistung> GetAllZusatzleistungen(int paketServiceId, string year)
    {
        // Loads the surcharges for one service and year. The constructor receives ID, bezeichnung,
        // price and productNumber in that order.
        EnsureOpen();
        var list = new List<Zusatzleistung>();
        const string sql = "SELECT * FROM zusatzpreis WHERE paketServiceID = @paketServiceId AND Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new Zusatzleistung(
                Convert.ToInt32(reader["ID"]),
                reader["bezeichnung"].ToString(),
                Convert.ToDouble(reader["price"]),
                Convert.ToInt64(reader["productNumber"])));
        return list;
    }

    public void AddZusatzleistung(Zusatzleistung zusatzleistung, int paketServiceId, string year)
    {
        EnsureOpen();
        // Name is stored as bezeichnung, Preis as price and ProductNo as productNumber. The ID is
        // assigned by the database and not read back into the object.
        const string sql = "INSERT INTO zusatzpreis (Jahr, bezeichnung, price, productNumber, paketServiceID) VALUES (@year, @bezeichnung, @price, @productNumber, @paketServiceId);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.Parameters.AddWithValue("@bezeichnung", zusatzleistung.Name);
        cmd.Parameters.AddWithValue("@price", zusatzleistung.Preis);
        cmd.Parameters.AddWithValue("@productNumber", zusatzleistung.ProductNo);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.ExecuteNonQuery();
    }

    public void DeleteZusatzleistung(string year, long productNo, int paketServiceId)
    {
        // Deletes by product number within service and year, so every row with that number there
        // is removed.
        EnsureOpen();
        const string sql = "DELETE FROM zusatzpreis WHERE productNumber = @productNumber AND paketServiceID = @paketServiceId AND Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@productNumber", productNo);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        cmd.ExecuteNonQuery();
    }

    public double GetVerkaufsPreis(long productNo, int paketServiceId, string year)
    {
        // Returns the surcharge's sale price, or -1 when the product number has no entry for that
        // service and year. Callers tell "not found" apart from a real price of 0 by checking for
        // -1.
        EnsureOpen();
        const string sql = "SELECT price FROM zusatzpreis WHERE productNumber = @productNumber AND paketServiceID = @paketServiceId AND Jahr = @year;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@productNumber", productNo);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.Parameters.AddWithValue("@year", year);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Convert.ToDouble(reader["price"]) : -1;
    }

    // ---------------------------------------------------------------
    // Kundennummern (paket service level)
    // ---------------------------------------------------------------

    public List<Kundennummer> GetAllKundennummern(int paketServiceId)
    {
        EnsureOpen();
        var list = new List<Kundennummer>();
        const string sql = "SELECT * FROM kundennummer WHERE paketServiceID = @paketServiceId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(ReadKundennummer(reader));
        return list;
    }

    public void AddKundennummer(long kundennummerOriginal, int kundennummerMerk, string beschreibung, int paketServiceId)
    {
        // Stores the carrier-side number (kundennummerLieferdienst) together with kundennummerMerk
        // and a description, with no duplicate check.
        EnsureOpen();
        const string sql = "INSERT INTO kundennummer (kundennummerLieferdienst, kundennummerMerk, beschreibung, paketServiceID) VALUES (@kundennummerLieferdienst, @kundennummerMerk, @beschreibung, @paketServiceId);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundennummerLieferdienst", kundennummerOriginal);
        cmd.Parameters.AddWithValue("@kundennummerMerk", kundennummerMerk);
        cmd.Parameters.AddWithValue("@beschreibung", beschreibung);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.ExecuteNonQuery();
    }

    public void DeleteKundennummer(long kundennummerOriginal, int paketServiceId)
    {
        EnsureOpen();
        const string sql = "DELETE FROM kundennummer WHERE kundennummerLieferdienst = @kundennummerLieferdienst AND paketServiceID = @paketServiceId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundennummerLieferdienst", kundennummerOriginal);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        cmd.ExecuteNonQuery();
    }

    public List<Kundennummer> GetKundennummer(long kundennummer, int paketServiceId)
    {
        // Searches both number columns by substring: the long becomes "%123%", so 123 also matches
        // 41234 or 1230. MySQL compares the numeric columns as text for LIKE.
        EnsureOpen();
        var result = new List<Kundennummer>();
        const string sql = "SELECT * FROM kundennummer WHERE (kundennummerLieferdienst LIKE @kundennummer OR kundennummerMerk LIKE @kundennummer) AND paketServiceID = @paketServiceId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundennummer", $"%{kundennummer}%");
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(ReadKundennummer(reader));
        return result;
    }

    public long GetKundennummerMerk(long kundennummerLieferdienst, int paketServiceId)
    {
        // Exact lookup of kundennummerMerk for a carrier-side number. Returns -1 when nothing is
        // mapped; with several mappings, the first row read wins.
        EnsureOpen();
        const string sql = "SELECT kundennummerMerk FROM kundennummer WHERE kundennummerLieferdienst = @kundennummer AND paketServiceID = @paketServiceId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundennummer", kundennummerLieferdienst);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Convert.ToInt64(reader["kundennummerMerk"]) : -1;
    }

    /// <summary>
    /// The constructor order is ID, kundennummerLieferdienst, kundennummerMerk, beschreibung. A
    /// NULL in one of the three numeric columns throws.
    /// </summary>
    private static Kundennummer ReadKundennummer(MySqlDataReader reader) => new(
        Convert.ToInt32(reader["ID"]),
        Convert.ToInt64(reader["kundennummerLieferdienst"]),
        Convert.ToInt32(reader["kundennummerMerk"]),
        reader["beschreibung"].ToString());

    // ---------------------------------------------------------------
    // Rechnungen
    // ---------------------------------------------------------------

    public void UpdateRechnung(OriginalRechnung rechnung, int paketServiceId) =>
        ImportRechnung(rechnung, paketServiceId);

    /// <summary>
    /// Upsert keyed by rechnung.Id. An existing row is updated in place; otherwise a new row is
    /// inserted and the database assigns its ID. The UPDATE leaves contactID, artikelNr, referenz,
    /// frankatur, dateiname and paketServiceID as they were. The INSERT leaves contactID,
    /// artikelNr, referenz and frankatur to the table. Returns 1 on success and -2 on a
    /// MySqlException. A FormatException from ConvertDateOrNull is raised before the try and
    /// reaches the caller.
    /// </summary>
    public int ImportRechnung(OriginalRechnung rechnung, int paketServiceId)
    {
        EnsureOpen();

        bool exists = GetRechnungById(rechnung.Id) != null;
        string sql = exists
            ? @"UPDATE rechnungen SET
gepardKundennummer = @gepardKundennummer, belegNr = @belegNr, belegDatum = @belegDatum,
paketnummer = @paketnummer, datum = @datum, abrGewicht = @gewicht, nettobetrag = @nettobetrag,
steuer = @steuer, bezeichnung = @bezeichnung, land = @land, plz = @plz, ort = @ort,
strasse = @strasse, hausnummer = @hausnummer, name = @empfaengername
WHERE ID = @id;"
            : @"INSERT INTO rechnungen
(gepardKundennummer, belegNr, belegDatum, paketnummer, datum, abrGewicht, nettobetrag, steuer, bezeichnung, land, plz, ort, strasse, hausnummer, name, dateiname, paketServiceID)
VALUES (@gepardKundennummer, @belegNr, @belegDatum, @paketnummer, @datum, @gewicht, @nettobetrag, @steuer, @bezeichnung, @land, @plz, @ort, @strasse, @hausnummer, @empfaengername, @dateiname, @paketServiceId);";

        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@id", rechnung.Id);
        cmd.Parameters.AddWithValue("@gepardKundennummer", rechnung.GepardKundennummer);
        cmd.Parameters.AddWithValue("@belegNr", rechnung.BelegNr);
        cmd.Parameters.Add("@belegDatum", MySqlDbType.DateTime).Value = ConvertDateOrNull(rechnung.BelegDatum);
        cmd.Parameters.AddWithValue("@paketnummer", rechnung.Paketnummer);
        cmd.Parameters.Add("@datum", MySqlDbType.DateTime).Value = ConvertDateOrNull(rechnung.Datum);
        // Weight and net amount are sent as invariant text, e.g. 12.5 becomes "12.5", so the
        // decimal point never turns into a comma under a German culture.
        cmd.Parameters.AddWithValue("@gewicht", rechnung.Gewicht.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@nettobetrag", rechnung.Nettobetrag.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@steuer", rechnung.Steuer);
        cmd.Parameters.AddWithValue("@bezeichnung", rechnung.Bezeichnung);
        cmd.Parameters.AddWithValue("@land", rechnung.Land);
        cmd.Parameters.AddWithValue("@plz", rechnung.Plz);
        cmd.Parameters.AddWithValue("@ort", rechnung.Ort);
        cmd.Parameters.AddWithValue("@strasse", rechnung.Strasse);
        cmd.Parameters.AddWithValue("@hausnummer", rechnung.Hausnummer);
        cmd.Parameters.AddWithValue("@empfaengername", rechnung.Empfaengername);
        cmd.Parameters.AddWithValue("@dateiname", rechnung.Dateiname);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);

        try
        {
            cmd.ExecuteNonQuery();
            return 1;
        }
        catch (MySqlException)
        {
            return -2;
        }
    }

    public void ImportOriginalRechnung(List<OriginalRechnung> originalRechnungen, int paketServiceId)
    {
        EnsureOpen();
        // All inserts share one transaction. Either every new invoice of the list is committed, or
        // on the first error none is, and the exception is rethrown.
        using var transaction = Connection.BeginTransaction();
        try
        {
            foreach (var r in originalRechnungen)
            {
                // A row counts as already imported when paketnummer, nettobetrag and service
                // match. The check runs in the same session, so rows inserted earlier in this
                // batch are visible to it, and duplicates within the list are skipped too.
                if (RechnungExists(r.Paketnummer, r.Nettobetrag, paketServiceId))
                    continue;

                const string sql = @"INSERT INTO `rechnungen`
(`contactID`, `gepardKundennummer`, `belegNr`, `belegDatum`, `paketnummer`, `datum`,
 `abrGewicht`, `nettobetrag`, `steuer`, `artikelNr`, `bezeichnung`, `referenz`,
 `frankatur`, `land`, `plz`, `ort`, `strasse`, `hausnummer`, `name`, `dateiname`, `paketServiceID`)
VALUES
(@contactID, @gepardKundennummer, @belegNr, @belegDatum, @paketnummer, @datum,
 @abrGewicht, @nettobetrag, @steuer, @artikelNr, @bezeichnung, @referenz,
 @frankatur, @land, @plz, @ort, @strasse, @hausnummer, @name, @dateiname, @paketServiceId);";

                using var cmd = new MySqlCommand(sql, Connection, transaction);
                cmd.Parameters.AddWithValue("@contactID", r.ContactId);
                cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
                // OrBlank stores a single space instead of null or blank text, so every text
                // column receives a value even when the import left the field empty.
                cmd.Parameters.AddWithValue("@gepardKundennummer", OrBlank(r.GepardKundennummer));
                cmd.Parameters.AddWithValue("@belegNr", r.BelegNr);
                cmd.Parameters.AddWithValue("@paketnummer", OrBlank(r.Paketnummer));
                // artikelNr is parsed into a number or NULL. An unparsable value throws
                // FormatException and rolls back the whole batch.
                cmd.Parameters.AddWithValue("@artikelNr", ToNumberOrNull(r.ArtikelNr));
                cmd.Parameters.AddWithValue("@bezeichnung", OrBlank(r.Bezeichnung));
                cmd.Parameters.AddWithValue("@referenz", OrBlank(r.Referenz));
                cmd.Parameters.AddWithValue("@frankatur", OrBlank(r.Frankatur));
                cmd.Parameters.AddWithValue("@land", OrBlank(r.Land));
                cmd.Parameters.AddWithValue("@plz", OrBlank(r.Plz));
                cmd.Parameters.AddWithValue("@ort", OrBlank(r.Ort));
                cmd.Parameters.AddWithValue("@strasse", OrBlank(r.Strasse));
                cmd.Parameters.AddWithValue("@hausnummer", OrBlank(r.Hausnummer));
                cmd.Parameters.AddWithValue("@name", OrBlank(r.Empfaengername));
                cmd.Parameters.AddWithValue("@dateiname", OrBlank(r.Dateiname));
                // Weight and amount go through ToDecimalOrNull, which formats the double with
                // German culture and parses it back as a decimal.
                cmd.Parameters.AddWithValue("@abrGewicht", ToDecimalOrNull(r.Gewicht));
                cmd.Parameters.AddWithValue("@nettobetrag", ToDecimalOrNull(r.Nettobetrag));
                cmd.Parameters.AddWithValue("@steuer", OrBlank(r.Steuer));
                // Dates accept German or ISO forms. Blank or zero dates become NULL; anything
                // unparsable throws and rolls back the batch.
                cmd.Parameters.Add("@belegDatum", MySqlDbType.DateTime).Value = ConvertDateOrNull(r.BelegDatum);
                cmd.Parameters.Add("@datum", MySqlDbType.DateTime).Value = ConvertDateOrNull(r.Datum);
                cmd.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    private bool RechnungExists(string paketnummer, double price, int paketServiceId)
    {
        EnsureOpen();
        // Exact match on paketnummer, nettobetrag and service. LIMIT 1 stops at the first hit, and
        // reader.Read() reports whether one exists.
        const string sql = "SELECT 1 FROM rechnungen WHERE paketnummer = @paketnummer AND nettobetrag = @price AND paketServiceID = @paketServiceId LIMIT 1;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@paketnummer", paketnummer);
        cmd.Parameters.AddWithValue("@price", price);
        cmd.Parameters.AddWithValue("@paketServiceId", paketServiceId);
        using var reader = cmd.ExecuteReader();
        return reader.Read();
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes one space. Any other text passes through
    /// untouched, including surrounding spaces.
    /// </summary>
    private static string OrBlank(string value) => string.IsNullOrWhiteSpace(value) ? " " : value;

    /// <summary>
    /// Trims the input, then tries integer parsing before decimal parsing, and invariant culture
    /// before de-DE. "42" becomes long 42, and " 3.75 " becomes decimal 3.75 on the invariant pass.
    /// Null, empty or whitespace yields DBNull.
    /// </summary>
    private static object ToNumberOrNull(string value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return DBNull.Value;
        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
        if (long.TryParse(trimmed, NumberStyles.Integer, new CultureInfo("de-DE"), out i)) return i;
        if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
        if (decimal.TryParse(trimmed, NumberStyles.Number, new CultureInfo("de-DE"), out d)) return d;
        throw new FormatException($"Ungueltiger numerischer Wert: '{trimmed}'.");
    }

    private static object ToDecimalOrNull(object value)
    {
        // Formats the value with de-DE first, so a double 12.5 becomes "12,5" and the de-DE parse
        // turns it back into decimal 12.5. The invariant parse only runs if that fails. A null
        // value gives empty text and therefore DBNull.
        var trimmed = Convert.ToString(value, new CultureInfo("de-DE"))?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return DBNull.Value;
        if (decimal.TryParse(trimmed, NumberStyles.Number, new CultureInfo("de-DE"), out var dDe)) return dDe;
        if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var dInv)) return dInv;
        throw new FormatException($"Dezimalwert ungueltig: '{trimmed}'.");
    }

    // ---------------------------------------------------------------
    // Kunde
    // ---------------------------------------------------------------

    public string InsertOrUpdateKunde(Kunde kunde)
    {
        // Id 0 means a new customer; any other Id updates the row with that kundenID. After an
        // insert, the new kundenID is written back to kunde.Id, which SaveKunden needs before it
        // writes the campaign links.
        EnsureOpen();

        // The date column is in neither statement: an insert leaves it to the table, and an update
        // keeps it.
        string sql = kunde.Id != 0
            ? @"UPDATE kunden SET kundennummer = @kundennummer, firmenname = @firmenname, anrede = @anrede, titel = @titel, vorname = @vorname, nachname = @nachname, hausnummer = @hausnummer, strasse = @strasse, pLZ = @plz, ort = @ort, land = @land, email = @email, telefon = @telefon, homepage = @homepage, typ = @typ, bemerkung = @bemerkung, status = @status WHERE kundenID = @kundenId;"
            : @"INSERT INTO kunden (kundennummer, firmenname, anrede, titel, vorname, nachname, hausnummer, strasse, pLZ, ort, land, email, telefon, homepage, typ, bemerkung, status) VALUES (@kundennummer, @firmenname, @anrede, @titel, @vorname, @nachname, @hausnummer, @strasse, @plz, @ort, @land, @email, @telefon, @homepage, @typ, @bemerkung, @status);";

        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundennummer", kunde.Kundennummer);
        cmd.Parameters.AddWithValue("@firmenname", kunde.Firmenname);
        cmd.Parameters.AddWithValue("@anrede", kunde.Anrede);
        cmd.Parameters.AddWithValue("@titel", kunde.Titel);
        cmd.Parameters.AddWithValue("@vorname", kunde.Vorname);
        cmd.Parameters.AddWithValue("@nachname", kunde.Nachname);
        cmd.Parameters.AddWithValue("@hausnummer", kunde.Hausnummer);
        cmd.Parameters.AddWithValue("@strasse", kunde.Strasse);
        cmd.Parameters.AddWithValue("@plz", kunde.Plz);
        cmd.Parameters.AddWithValue("@ort", kunde.Ort);
        cmd.Parameters.AddWithValue("@land", kunde.Land);
        cmd.Parameters.AddWithValue("@email", kunde.Email);
        cmd.Parameters.AddWithValue("@telefon", kunde.Telefon);
        cmd.Parameters.AddWithValue("@homepage", kunde.Homepage);
        cmd.Parameters.AddWithValue("@typ", kunde.Typ);
        cmd.Parameters.AddWithValue("@bemerkung", kunde.Bemerkung);
        cmd.Parameters.AddWithValue("@status", kunde.Status);
        if (kunde.Id != 0)
            cmd.Parameters.AddWithValue("@kundenId", kunde.Id);

        try
        {
            cmd.ExecuteNonQuery();
            if (kunde.Id == 0)
                kunde.Id = (int)cmd.LastInsertedId;
            // SaveKunden compares this exact text to detect success, so changing the wording
            // changes that check.
            return "Kunde erfolgreich in DB eingetragen";
        }
        catch (MySqlException)
        {
            return "Fehler beim Eintragen in die DB";
        }
    }

    public void DeleteKunde(int kundenId)
    {
        // Deletes only the kunden row. Rows in kunden_werbeaktionen for this customer are not part
        // of this statement.
        EnsureOpen();
        const string sql = "DELETE FROM kunden WHERE kundenID = @kundenId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundenId", kundenId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reuses SearchKunden with specificKunde, which swaps the text search for an exact kundenID
    /// match and skips the status, type, country, date and email filters. Returns null when nothing
    /// matches. Unlike ReadKundeBasic, this path fills Werbeaktionen.
    /// </summary>
    public Kunde GetKunde(int kundenId) =>
        SearchKunden(kundenId.ToString(), kundenStatus: 3, aktivitaetsStatus: 3, kundenTypes: ["Alle"], specificKunde: true).FirstOrDefault();

    public List<Kunde> GetAllKunden()
    {
        // Unfiltered read of every customer, without campaign data.
        EnsureOpen();
        var list = new List<Kunde>();
        using var cmd = new MySqlCommand("SELECT * FROM kunden", Connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(ReadKundeBasic(reader));
        return list;
    }

    public bool CheckKundeExisting(int kundenId)
    {
        EnsureOpen();
        const string sql = "SELECT 1 FROM kunden WHERE kundenID = @kundenId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundenId", kundenId);
        using var reader = cmd.ExecuteReader();
        return reader.Read();
    }

    /// <summary>
    /// Turns free text into a loose LIKE pattern that ignores case, punctuation and word gaps. It
    /// lowercases, splits on space, hyphen and semicolon, drops tokens with no letter or digit,
    /// strips the rest to letters and digits, and joins with %. Example: "Foo-Bar &amp; Co." gives
    /// "%foo%bar%co%", which also matches "Foo Bar Co". Empty input gives "%%", which matches any
    /// non-null value.
    /// </summary>
    private static string ModifyInput(string input)
    {
        var words = input.ToLower()
            .Split([' ', '-', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Any(char.IsLetterOrDigit))
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()));
        return "%" + string.Join("%", words) + "%";
    }

    public List<Kunde> FindKunde(Kunde kunde)
    {
        // Looks for customers resembling the given one, using only the fields that are filled in.
        // The always-true kundenID != 0 start lets every further condition join with AND. When no
        // field is set, all customers except kundenID 0 are returned.
        EnsureOpen();

        var conditions = new List<string> { "kundenID != 0" };
        using var cmd = new MySqlCommand { Connection = Connection };

        // Kundennummer 0 counts as unset and adds no filter.
        if (kunde.Kundennummer != 0)
        {
            conditions.Add("kunden.kundennummer = @kundennummer");
            cmd.Parameters.AddWithValue("@kundennummer", kunde.Kundennummer);
        }
        // Firmenname uses the word-loose pattern of ModifyInput; the other fields use a plain
        // contains match on the raw text.
        if (!string.IsNullOrEmpty(kunde.Firmenname))
        {
            conditions.Add("kunden.firmenname LIKE @firmenname");
            cmd.Parameters.AddWithValue("@firmenname", ModifyInput(kunde.Firmenname));
        }
        if (!string.IsNullOrEmpty(kunde.Strasse))
        {
            conditions.Add("kunden.strasse LIKE @strasse");
            cmd.Parameters.AddWithValue("@strasse", $"%{kunde.Strasse}%");
            // Hausnummer is only considered together with Strasse.
            if (!string.IsNullOrEmpty(kunde.Hausnummer))
            {
                conditions.Add("kunden.hausnummer LIKE @hausnummer");
                cmd.Parameters.AddWithValue("@hausnummer", $"%{kunde.Hausnummer}%");
            }
        }
        if (!string.IsNullOrEmpty(kunde.Plz))
        {
            conditions.Add("kunden.plz LIKE @plz");
            cmd.Parameters.AddWithValue("@plz", $"%{kunde.Plz}%");
        }
        if (!string.IsNullOrEmpty(kunde.Ort))
        {
            conditions.Add("kunden.ort LIKE @ort");
            cmd.Parameters.AddWithValue("@ort", $"%{kunde.Ort}%");
        }
        if (!string.IsNullOrEmpty(kunde.Land))
        {
            conditions.Add("kunden.land LIKE @land");
            cmd.Parameters.AddWithValue("@land", $"%{kunde.Land}%");
        }
        if (!string.IsNullOrEmpty(kunde.Email))
        {
            conditions.Add("kunden.email LIKE @email");
            cmd.Parameters.AddWithValue("@email", $"%{kunde.Email}%");
        }
        if (!string.IsNullOrEmpty(kunde.Telefon))
        {
            conditions.Add("kunden.telefon LIKE @telefon");
            cmd.Parameters.AddWithValue("@telefon", $"%{kunde.Telefon}%");
        }

        cmd.CommandText = "SELECT * FROM kunden WHERE " + string.Join(" AND ", conditions) + ";";

        var list = new List<Kunde>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(ReadKundeBasic(reader));
        return list;
    }

    /// <summary>
    /// Maps one kunden row without campaigns. date goes through ConvertDate, so an unparsable value
    /// becomes an empty string. NULL in kundenID, kundennummer or status throws.
    /// </summary>
    private static Kunde ReadKundeBasic(MySqlDataReader reader) => new()
    {
        Id = Convert.ToInt32(reader["kundenID"]),
        Kundennummer = Convert.ToInt32(reader["kundennummer"]),
        Firmenname = reader["firmenname"].ToString(),
        Anrede = reader["anrede"].ToString(),
        Titel = reader["titel"].ToString(),
        Vorname = reader["vorname"].ToString(),
        Nachname = reader["nachname"].ToString(),
        Hausnummer = reader["hausnummer"].ToString(),
        Strasse = reader["strasse"].ToString(),
        Plz = reader["plz"].ToString(),
        Ort = reader["ort"].ToString(),
        Land = reader["land"].ToString(),
        Email = reader["email"].ToString(),
        Telefon = reader["telefon"].ToString(),
        Homepage = reader["homepage"].ToString(),
        Typ = reader["typ"].ToString(),
        Bemerkung = reader["bemerkung"].ToString(),
        Date = ConvertDate(reader["date"].ToString()),
        Status = Convert.ToInt32(reader["status"]),
    };

    // ---------------------------------------------------------------
    // KundenTypes / Werbeaktionen
    // ---------------------------------------------------------------

    public List<string> GetKundenTypes()
    {
        // Returns the Typ column of every kundentypen row, in the order MySQL delivers them.
        EnsureOpen();
        var retVal = new List<string>();
        using var cmd = new MySqlCommand("SELECT * FROM kundentypen;", Connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            retVal.Add(reader["Typ"].ToString());
        return retVal;
    }

    public List<Werbeaktion> GetWerbeaktionen()
    {
        // Id and WerbeaktionId are both filled from werbeaktionenID here. Datum is not set,
        // because no customer link is read.
        EnsureOpen();
        var list = new List<Werbeaktion>();
        using var cmd = new MySqlCommand("SELECT * FROM werbeaktionen;", Connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new Werbeaktion
            {
                Id = Convert.ToInt32(reader["werbeaktionenID"]),
                Name = reader["aktion"].ToString(),
                Beschreibung = reader["beschreibung"].ToString(),
                Visible = Convert.ToBoolean(reader["visible"]),
                WerbeaktionId = Convert.ToInt32(reader["werbeaktionenID"]),
            });
        return list;
    }

    public string InsertKundeWerbeaktion(int kundenId, int werbeaktionId, string datum)
    {
        // Links a customer to a campaign. The date string is passed to MySQL as given. Only a
        // MySqlException is turned into the error text; other exceptions propagate.
        EnsureOpen();
        const string sql = "INSERT INTO kunden_werbeaktionen (kunden_ID, werbeaktion_ID, datum) VALUES (@kundenId, @werbeaktionId, @datum);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundenId", kundenId);
        cmd.Parameters.AddWithValue("@werbeaktionId", werbeaktionId);
        cmd.Parameters.AddWithValue("@datum", datum);
        try { cmd.ExecuteNonQuery(); return "Kunde_Werbeaktion erfolgreich in DB eingetragen"; }
        catch (MySqlException) { return "Fehler beim Eintragen in die DB"; }
    }

    public string UpdateKundeWerbeaktion(Werbeaktion werbeaktion, int kundenId)
    {
        // Changes the date on every link between this customer and this campaign.
        // werbeaktion.Datum is sent as the string it holds.
        EnsureOpen();
        const string sql = "UPDATE kunden_werbeaktionen SET datum = @datum WHERE kunden_ID = @kundenId AND werbeaktion_ID = @werbeaktionId";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@datum", werbeaktion.Datum);
        cmd.Parameters.AddWithValue("@kundenId", kundenId);
        cmd.Parameters.AddWithValue("@werbeaktionId", werbeaktion.WerbeaktionId);
        try { cmd.ExecuteNonQuery(); return "Kunde_Werbeaktion erfolgreich in DB geupdated"; }
        catch (MySqlException) { return "Fehler beim Eintragen in die DB"; }
    }

    public string DeleteKundeWerbeaktion(int kundenId, int werbeaktionId)
    {
        // Removes every link between this customer and this campaign; the campaign itself stays.
        EnsureOpen();
        const string sql = "DELETE FROM kunden_werbeaktionen WHERE kunden_ID = @kundenId AND werbeaktion_ID = @werbeaktionId;";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@kundenId", kundenId);
        cmd.Parameters.AddWithValue("@werbeaktionId", werbeaktionId);
        try { cmd.ExecuteNonQuery(); return "Kunde_Werbeaktion erfolgreich aus DB geloescht"; }
        catch (MySqlException) { return "Fehler beim Eintragen in die DB"; }
    }

    // Gibt null zurueck, wenn alle Kunden gespeichert sind, sonst die Fehlermeldung.
    public string SaveKunden(List<Kunde> kunden)
    {
        // Saves customers in list order and stops at the first one whose insert or update fails,
        // returning that message. Customers saved before it stay saved, since no transaction spans
        // the loop.
        foreach (var k in kunden)
        {
            var meldung = InsertOrUpdateKunde(k);
            if (meldung != "Kunde erfolgreich in DB eingetragen")
                return meldung;
            // For each campaign, the first true flag decides. Deletet removes the link, Edit
            // updates its date, and Id 0 inserts a new link. Items matching none of these are left
            // alone, and a Deletet item is never updated or inserted.
            foreach (var w in k.Werbeaktionen)
            {
                if (w.Deletet)
                    DeleteKundeWerbeaktion(k.Id, w.WerbeaktionId);
                else if (w.Edit)
                    UpdateKundeWerbeaktion(w, k.Id);
                else if (w.Id == 0)
                    InsertKundeWerbeaktion(k.Id, w.WerbeaktionId, w.Datum);
            }
        }
        // null signals that every customer in the list was saved.
        return null;
    }

    public void DeactivateKunden(List<int> kundenIds)
    {
        // One command is reused for every ID. Clearing the parameters first keeps exactly one
        // @kundenId bound per run. Each update stands alone, so an error partway leaves the
        // earlier customers at status 0, which the default aktivitaetsStatus 1 of SearchKunden
        // then leaves out.
        EnsureOpen();
        const string sql = "UPDATE kunden SET status = 0 WHERE kundenID = @kundenId;";
        using var cmd = new MySqlCommand(sql, Connection);
        foreach (var id in kundenIds)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@kundenId", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void ActivateKunden(List<int> kundenIds)
    {
        // Same pattern as DeactivateKunden, setting status 1, the value the default SearchKunden
        // filter returns.
        EnsureOpen();
        const string sql = "UPDATE kunden SET status = 1 WHERE kundenID = @kundenId;";
        using var cmd = new MySqlCommand(sql, Connection);
        foreach (var id in kundenIds)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@kundenId", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void DeleteWerbeaktionen(List<int> werbeaktionenIds)
    {
        // Removes campaign definitions by ID. Links in kunden_werbeaktionen are not part of this
        // statement. In SearchKunden, such a link joins to a NULL werbeaktionenID and is skipped.
        EnsureOpen();
        const string sql = "DELETE FROM werbeaktionen WHERE werbeaktionenID = @id;";
        using var cmd = new MySqlCommand(sql, Connection);
        foreach (var id in werbeaktionenIds)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void SetWerbeaktionenVisible(List<int> werbeaktionenIds, bool visible)
    {
        // Reuses one command per call. The parameters are rebuilt for each ID so @visible and @id
        // are bound once per execution.
        EnsureOpen();
        const string sql = "UPDATE werbeaktionen SET visible = @visible WHERE werbeaktionenID = @id;";
        using var cmd = new MySqlCommand(sql, Connection);
        foreach (var id in werbeaktionenIds)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@visible", visible);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void InsertWerbeaktion(Werbeaktion werbeaktion)
    {
        // The database assigns the campaign ID, and it is not read back into werbeaktion.
        EnsureOpen();
        const string sql = "INSERT INTO werbeaktionen (aktion, beschreibung, visible) VALUES (@aktion, @beschreibung, @visible);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@aktion", werbeaktion.Name);
        cmd.Parameters.AddWithValue("@beschreibung", werbeaktion.Beschreibung);
        cmd.Parameters.AddWithValue("@visible", werbeaktion.Visible);
        cmd.ExecuteNonQuery();
    }

    public void DeleteKundenTypes(List<string> kundenTypes)
    {
        // Removes types by name. Customers whose typ holds a removed name keep that text.
        EnsureOpen();
        const string sql = "DELETE FROM kundentypen WHERE Typ = @typ;";
        using var cmd = new MySqlCommand(sql, Connection);
        foreach (var t in kundenTypes)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@typ", t);
            cmd.ExecuteNonQuery();
        }
    }

    public void InsertKundenType(string kundenType)
    {
        // Plain insert with no duplicate check, so the same type name can exist more than once.
        EnsureOpen();
        const string sql = "INSERT INTO kundentypen (Typ) VALUES (@typ);";
        using var cmd = new MySqlCommand(sql, Connection);
        cmd.Parameters.AddWithValue("@typ", kundenType);
        cmd.ExecuteNonQuery();
    }

    public List<Kunde> SearchKunden(
        string queryKey,
        int kundenStatus = 3,
        int aktivitaetsStatus = 1,
        List<Werbeaktion> werbeaktionen = null,
        List<string> kundenTypes = null,
        bool specificKunde = false,
        string country = "",
        string erstelldatum = "",
        int emailStatus = -1)
    {
        // Joins every customer with its campaign links and campaigns in one query, then folds the
        // rows back into one Kunde per kundenID with its Werbeaktionen list. The filters sit
        // inside the subquery and rn = 1 outside, because a window function result cannot be
        // filtered in the WHERE of its own SELECT.
        EnsureOpen();
        // A null campaign list means no campaign filter. A null or empty type list is treated as
        // ["Alle"], which stands for every type.
        werbeaktionen ??= [];
        kundenTypes = kundenTypes == null || kundenTypes.Count == 0 ? ["Alle"] : kundenTypes;

        var sb = new StringBuilder("SELECT * FROM (");
        sb.Append("SELECT k.*, w.*, kw.*, ");
        // ROW_NUMBER counts rows per customer and campaign, newest link date first. Keeping rn = 1
        // leaves only the latest link when a customer took part in the same campaign several
        // times. Customers without links keep one row with NULL campaign columns.
        sb.Append("ROW_NUMBER() OVER (PARTITION BY k.kundenID, w.werbeaktionenID ORDER BY kw.datum DESC) AS rn ");
        sb.Append("FROM kunden k ");
        sb.Append("LEFT JOIN kunden_werbeaktionen kw ON k.kundenID = kw.kunden_ID ");
        sb.Append("LEFT JOIN werbeaktionen w ON w.werbeaktionenID = kw.werbeaktion_ID ");

        var conditions = new List<string>();
        var parameters = new List<MySqlParameter>();

        // specificKunde matches queryKey exactly against kundenID and skips the status, type,
        // country, date and email filters. The campaign filters further down still apply.
        if (specificKunde)
        {
            conditions.Add("k.kundenID = @queryKey");
            parameters.Add(new MySqlParameter("@queryKey", queryKey));
        }
        else
        {
            // Firmenname uses the word-loose pattern from ModifyInput; every other column uses a
            // plain contains match on the raw text.
            conditions.Add(@"(k.kundennummer LIKE @queryKey OR k.firmenname LIKE @modifyInput OR k.vorname LIKE @queryKey OR k.nachname LIKE @queryKey OR k.hausnummer LIKE @queryKey OR k.strasse LIKE @queryKey OR k.ort LIKE @queryKey OR k.email LIKE @queryKey OR k.telefon LIKE @queryKey OR k.typ LIKE @queryKey)");
            parameters.Add(new MySqlParameter("@queryKey", $"%{queryKey}%"));
            parameters.Add(new MySqlParameter("@modifyInput", ModifyInput(queryKey)));

            // kundenStatus 0 keeps customers whose number is 0, and 1 keeps those with a number
            // above 0. Any other value, such as the default 3, adds no filter.
            if (kundenStatus == 0)
                conditions.Add("k.kundennummer = 0");
            else if (kundenStatus == 1)
                conditions.Add("k.kundennummer > 0");

            // aktivitaetsStatus 3 means any status. Otherwise status must equal the given value,
            // so the default 1 returns only customers set active by ActivateKunden.
            if (aktivitaetsStatus != 3)
            {
                conditions.Add("k.status = @aktivitaetsStatus");
                parameters.Add(new MySqlParameter("@aktivitaetsStatus", aktivitaetsStatus));
            }

            // Each selected type gets its own numbered parameter. Example: two types give (k.typ =
            // @kundenType0 OR k.typ = @kundenType1).
            if (!kundenTypes.Contains("Alle"))
            {
                var typeConditions = new List<string>();
                for (int i = 0; i < kundenTypes.Count; i++)
                {
                    typeConditions.Add($"k.typ = @kundenType{i}");
                    parameters.Add(new MySqlParameter($"@kundenType{i}", kundenTypes[i]));
                }
                conditions.Add("(" + string.Join(" OR ", typeConditions) + ")");
            }

            if (!string.IsNullOrEmpty(country))
            {
                conditions.Add("k.land LIKE @country");
                parameters.Add(new MySqlParameter("@country", $"%{country}%"));
            }

            if (!string.IsNullOrEmpty(erstelldatum))
            {
                conditions.Add("k.date = @erstelldatum");
                parameters.Add(new MySqlParameter("@erstelldatum", erstelldatum));
            }

            // emailStatus 0 keeps customers without an e-mail address and 1 those with one. The
            // default -1 ignores e-mail.
            if (emailStatus == 0)
                conditions.Add("(k.email IS NULL OR k.email = '')");
            else if (emailStatus == 1)
                conditions.Add("(k.email IS NOT NULL AND k.email != '')");
        }

        // Campaign Status 1 excludes customers linked to that campaign, and 2 requires a link;
        // other values add nothing. The parameter name carries the campaign ID, so several
        // campaigns can be filtered at once.
        foreach (var w in werbeaktionen)
        {
            if (w.Status == 1)
            {
                conditions.Add($"k.kundenID NOT IN (SELECT kw2.kunden_ID FROM kunden_werbeaktionen kw2 WHERE kw2.werbeaktion_ID = @werbeaktionID_{w.WerbeaktionId})");
                parameters.Add(new MySqlParameter($"@werbeaktionID_{w.WerbeaktionId}", w.WerbeaktionId));
            }
            else if (w.Status == 2)
            {
                conditions.Add($"k.kundenID IN (SELECT kw2.kunden_ID FROM kunden_werbeaktionen kw2 WHERE kw2.werbeaktion_ID = @werbeaktionID_{w.WerbeaktionId})");
                parameters.Add(new MySqlParameter($"@werbeaktionID_{w.WerbeaktionId}", w.WerbeaktionId));
            }
        }

        if (conditions.Count > 0)
            sb.Append(" WHERE " + string.Join(" AND ", conditions));

        sb.Append(" ) AS sub WHERE sub.rn = 1;");

        // Allows up to 120 seconds for the join, window function and subqueries, instead of the
        // driver's default timeout.
        using var cmd = new MySqlCommand(sb.ToString(), Connection) { CommandTimeout = 120 };
        cmd.Parameters.AddRange(parameters.ToArray());

        var resultList = new List<Kunde>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows of one customer are not guaranteed to arrive next to each other, so the
            // customer is looked up in the list built so far. Comparing only with the previous row
            // could create the same customer twice.
            int kundeId = Convert.ToInt32(reader["kundenID"]);
            var existing = resultList.Find(k => k.Id == kundeId);

            if (existing is null)
            {
                existing = new Kunde
                {
                    Id = kundeId,
                    Kundennummer = Convert.ToInt32(reader["kundennummer"]),
                    Firmenname = reader["firmenname"].ToString(),
                    Anrede = reader["anrede"].ToString(),
                    Titel = reader["titel"].ToString(),
                    Vorname = reader["vorname"].ToString(),
                    Nachname = reader["nachname"].ToString(),
                    Hausnummer = reader["hausnummer"].ToString(),
                    Strasse = reader["strasse"].ToString(),
                    Plz = reader["plz"].ToString(),
                    Ort = reader["ort"].ToString(),
                    Land = reader["land"].ToString(),
                    Email = reader["email"].ToString(),
                    Telefon = reader["telefon"].ToString(),
                    Homepage = reader["homepage"].ToString(),
                    Typ = reader["typ"].ToString(),
                    Bemerkung = reader["bemerkung"].ToString(),
                    Date = ConvertDate(reader["date"].ToString()),
                    Status = Convert.ToInt32(reader["status"]),
                    Werbeaktionen = [],
                };
                resultList.Add(existing);
            }

            // Customers without campaign links have a NULL werbeaktionenID and end up with an
            // empty Werbeaktionen list.
            if (reader["werbeaktionenID"] != DBNull.Value)
            {
                // Through the join, werbeaktionenID equals werbeaktion_ID, so Id and WerbeaktionId
                // both hold the campaign ID. Datum is the link date, passed through ConvertDate.
                existing.Werbeaktionen.Add(new Werbeaktion
                {
                    Id = Convert.ToInt32(reader["werbeaktionenID"]),
                    WerbeaktionId = Convert.ToInt32(reader["werbeaktion_ID"]),
                    Beschreibung = reader["beschreibung"].ToString(),
                    Name = reader["aktion"].ToString(),
                    Datum = ConvertDate(reader["datum"].ToString()),
                });
            }
        }

        return resultList;
    }

    /// <summary>
    /// Turns date text into a DateTime for a MySqlDbType.DateTime parameter. Blank text and MySQL
    /// zero dates become DBNull.
    /// </summary>
    private static object ConvertDateOrNull(string dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
            return DBNull.Value;

        string[] formats = ["dd.MM.yyyy", "dd.MM.yyyy HH:mm", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"];
        var trimmed = dateStr.Trim();

        if (trimmed == "0000-00-00" || trimmed == "0000-00-00 00:00:00")
            return DBNull.Value;

        // Tries the exact German and ISO forms, with or without a time, first, then a general
        // de-DE parse. Text that neither accepts throws a FormatException carrying the original
        // input, which aborts the caller's insert or update.
        if (DateTime.TryParseExact(trimmed, formats, new CultureInfo("de-DE"), DateTimeStyles.None, out var parsed))
            return parsed;
        if (DateTime.TryParse(trimmed, new CultureInfo("de-DE"), DateTimeStyles.None, out parsed))
            return parsed;

        throw new FormatException($"Ungueltiges Datum: '{dateStr}'");
    }
}
