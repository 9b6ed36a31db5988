/*
 * Holds application-wide state: an API connector built from login credentials, the current display
 * language, a VPN connector and a logging event. SetJallaLorApiLogin must run before JallaLorApi
 * is used, because the connector stays null until then. Log formats a timestamped line, adds any
 * exception text and passes it to LogLineAdded subscribers.
 */
using JallaLor.Core.Domain;
using JallaLor.Core.Vpn;
using JallaLor.Core.WebApi;
using System;
using System.Configuration;
using System.Text;

namespace JallaLor
{
    static class Program
    {
        private static string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public static JallaLorApiConnector JallaLorApi { get; set; }

        public static JallaLorApiConnectionParams JallaLorApiConnectionParams { get; set; }

        public static string GetCurrentLanguageString(this MultiLingualString mls)
        {
            // Picks the text for the current Language, which stays Russian until something changes
            // it.
            return mls.Value[Language] ;
        }

        public static void SetJallaLorApiLogin(string login, string password)
        {
            JallaLorApiConnectionParams = new JallaLorApiConnectionParams(new Uri("https://api.service.example/api/v1/"), login, password);
            // Each call replaces both properties, so callers should re-read JallaLorApi after a
            // new login rather than keep an older instance.
            JallaLorApi = new JallaLorApiConnector(JallaLorApiConnectionParams);
        }

        public static Language Language { get; set; } = Language.Russian;

        public static VpnConnector Vpn { get; } = new RasVpnConnector();
        public delegate void LogLineHandler(string logLine);
        public static event LogLineHandler LogLineAdded;
        public static void Log(string message, Exception exception = null)
        {
            var logLine = new StringBuilder();

            // The timestamp is local time to ten-thousandths of a second, followed by its UTC
            // offset.
            logLine.
                Append(DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss.ffff (UTCzzz)] ")).
                Append(message).
                Append(Environment.NewLine);

            if (exception != null)
                logLine.
                    Append(exception.ToString()).
                    Append(Environment.NewLine);

            OnLogLineAdded(logLine.ToString()); 
        }

        private static void OnLogLineAdded(string logLine)
        {
            // With no subscribers, the line is dropped without output.
            LogLineAdded?.Invoke(logLine);
        }
    }
}
