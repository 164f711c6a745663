/*
 * Configures the app at startup: WPF formats values with the user's current culture, an optional
 * update check runs, and the MariaDB server starts through the shared DatabaseService, which
 * disconnects again on exit.
 */
using AutoUpdaterDotNET;
using RechnungsManager_V2.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace RechnungsManager_V2
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before any window exists, because elements created earlier would keep the
            // default language.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);

            // Update errors stay silent, the update is optional and the user may postpone it.
            AutoUpdater.ReportErrors = false;
            AutoUpdater.Mandatory = false;
            AutoUpdater.RunUpdateAsAdmin = false;
            AutoUpdater.ShowRemindLaterButton = true;
            AutoUpdater.Start("https://updates.renvetra.fr/update.xml");

            // MariaDB-Server starten
            DatabaseService.Instance.StartMariaDb();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            DatabaseService.Instance.DisconnectDatabase();
            base.OnExit(e);
        }
    }
}
