// Stand-in for AutoUpdater.NET (not served by any registry): the update check that App.OnStartup starts.
// It reads the update XML (item/version, item/url) in the background and offers the download when it is newer.
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static bool ReportErrors { get; set; }
        public static bool Mandatory { get; set; }
        public static bool RunUpdateAsAdmin { get; set; }
        public static bool ShowRemindLaterButton { get; set; }

        public static void Start(string appCastUrl)
        {
            var installed = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            var dispatcher = Application.Current?.Dispatcher;

            Task.Run(async () =>
            {
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var item = XDocument.Parse(await client.GetStringAsync(appCastUrl)).Descendants("item").First();
                    var available = Version.Parse(item.Element("version")!.Value.Trim());
                    var downloadUrl = item.Element("url")!.Value.Trim();

                    if (available > installed)
                        dispatcher?.Invoke(() => OfferUpdate(available, installed, downloadUrl));
                }
                catch (Exception ex)
                {
                    if (ReportErrors)
                        dispatcher?.Invoke(() => MessageBox.Show("Die Suche nach Updates ist fehlgeschlagen: " + ex.Message));
                }
            });
        }

        private static void OfferUpdate(Version available, Version installed, string downloadUrl)
        {
            var text = $"Version {available} ist verfügbar (installiert: {installed}).";
            // A plain message box replaces the library's own update form here.
            var buttons = Mandatory || !ShowRemindLaterButton ? MessageBoxButton.OK : MessageBoxButton.YesNo;
            var answer = MessageBox.Show(text + (buttons == MessageBoxButton.OK ? "" : "\nJetzt aktualisieren? (Nein: später erinnern)"),
                "Update", buttons);
            if (answer == MessageBoxResult.No)
                return;

            // This stub only opens the download URL with the shell; AutoUpdater.NET itself
            // downloads the update in its own dialog and starts it.
            Process.Start(new ProcessStartInfo(downloadUrl)
            {
                UseShellExecute = true,
                Verb = RunUpdateAsAdmin ? "runas" : ""
            });
        }
    }
}
