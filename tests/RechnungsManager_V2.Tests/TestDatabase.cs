/*
 * Serves as the xUnit collection fixture for "Datenbank" and is built once for all tests in that
 * collection. Parallel test runs are turned off for the whole assembly, because every test shares
 * DatabaseService.Instance and the same two databases. The constructor recreates both databases
 * from SQL scripts in the output directory, points AppSettings at them and then calls
 * StartMariaDb. A module initializer sets de-DE as the default culture before any test runs.
 */
using System.Globalization;
using MySql.Data.MySqlClient;
using RechnungsManager_V2.Configuration;
using RechnungsManager_V2.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RechnungsManager_V2.Tests;

// Baut vor den Tests frische Testdatenbanken aus schema.sql und renvetra-server.sql
// und startet die Datenbank wie App.OnStartup.
public class TestDatabase
{
    /// <summary>
    /// Connects as root with an empty password, and each use appends Database=... to pick a
    /// database.
    /// </summary>
    public const string Server = "Server=localhost;Port=3306;Uid=root;Pwd=;";
    public const string Name = "rechnungsmanager_test";
    public const string RenvetraName = "renvetra_test";

    // Das Programm laeuft auf deutschem Windows und verlaesst sich darauf.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SetGermanCulture()
    {
        // DefaultThreadCurrentCulture applies to threads that have not set their own culture.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.DefaultThreadCurrentCulture;
    }

    /// <summary>
    /// Both databases must exist and both connection strings must be set before StartMariaDb runs.
    /// </summary>
    public TestDatabase()
    {
        Create(Name, "schema.sql");
        Create(RenvetraName, "renvetra-server.sql");
        AppSettings.Instance.ConnectionString = Server + "Database=" + Name + ";";
        AppSettings.Instance.ServerConnectionString = Server + "Database=" + RenvetraName + ";";
        DatabaseService.Instance.StartMariaDb();
    }

    private static void Create(string database, string script)
    {
        using var connection = new MySqlConnection(Server);
        connection.Open();
        // Dropping and recreating gives each run an empty database, and USE makes the script's
        // statements run inside it.
        new MySqlCommand($"DROP DATABASE IF EXISTS {database}; CREATE DATABASE {database}; USE {database};", connection).ExecuteNonQuery();
        // MySqlScript runs the whole file as a sequence of statements. The script is read from
        // AppContext.BaseDirectory, so it must be copied next to the test binaries.
        new MySqlScript(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, script))).Execute();
    }

    // Fuer Pruefungen und Testdaten direkt in einer der beiden Testdatenbanken.
    public static object Scalar(string sql, string database = Name)
    {
        using var connection = new MySqlConnection(Server + "Database=" + database + ";");
        connection.Open();
        // ExecuteScalar returns the first column of the first row.
        return new MySqlCommand(sql, connection).ExecuteScalar();
    }
}

/// <summary>
/// Binds the collection name used by the test classes to this fixture.
/// </summary>
[CollectionDefinition("Datenbank")]
public class DatenbankCollection : ICollectionFixture<TestDatabase>
{
}
