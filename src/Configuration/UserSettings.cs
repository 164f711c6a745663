/*
 * Gives the rest of the program static shortcuts to user settings: each method hands its arguments
 * unchanged to the shared DatabaseService instance, which does the reading and writing.
 */
using System.Collections.Generic;
using RechnungsManager_V2.Services;

namespace RechnungsManager_V2.Configuration
{
    // Benutzereinstellungen in der Tabelle user_settings.
    public static class UserSettings
    {
        public static T getDBValue<T>(string name, T defaultValue) =>
            DatabaseService.Instance.GetUserSetting(name, defaultValue);

        public static Dictionary<string, T> getDBValues<T>(string key, T defaultValue) =>
            DatabaseService.Instance.GetUserSettings(key, defaultValue);

        public static void setDBValue<T>(string name, T value) =>
            DatabaseService.Instance.SetUserSetting(name, value);
    }
}
