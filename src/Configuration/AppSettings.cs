/*
 * Holds the program settings as a process-wide singleton. The first access to Instance runs Load
 * once through Lazy, which deserializes appsettings.json from the program folder and turns the
 * three path settings into absolute paths. Every later read sees that same object, so changes to
 * the file take effect only after a restart.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace RechnungsManager_V2.Configuration
{
    // Einstellungen des Programms, einmal aus appsettings.json neben dem Programm gelesen.
    public class AppSettings
    {
        /// <summary>
        /// Lazy in its default mode lets concurrent first accesses run Load only once; an exception
        /// thrown by Load is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<AppSettings> LazyInstance = new(Load);

        public static AppSettings Instance => LazyInstance.Value;

        /// <summary>
        /// Get-only, so the JSON cannot set it; ToString(3) gives major.minor.build, e.g. 2.4.1 for
        /// assembly version 2.4.1.0.
        /// </summary>
        public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        public List<string> PaketServiceNames { get; set; } = new();
        public string DocuPath { get; set; } = "";
        public string ConnectionString { get; set; } = "";
        public string ServerConnectionString { get; set; } = "";
        public string LogoPath { get; set; } = "";
        public string RenveTraLogoPath { get; set; } = "";

        private static AppSettings Load()
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

            // Relative Pfade gelten ab dem Programmordner.
            settings.DocuPath = Path.Combine(AppContext.BaseDirectory, settings.DocuPath);
            // Path.Combine returns the second part unchanged when it is already rooted, so
            // absolute paths stay as written; an empty value yields the program folder itself.
            settings.LogoPath = Path.Combine(AppContext.BaseDirectory, settings.LogoPath);
            settings.RenveTraLogoPath = Path.Combine(AppContext.BaseDirectory, settings.RenveTraLogoPath);
            return settings;
        }
    }
}
