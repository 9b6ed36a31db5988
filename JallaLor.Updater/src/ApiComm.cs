/*
 * Keeps one static API connector for the updater and fetches the update download address through
 * it. The static constructor builds the first connector on a fixed https base URL.
 * GetApiAltAddress resolves the API host name and, when that succeeds, makes the first resolved
 * address the host that SetBaseUrlHttps puts into every later base URL. GetUpdateUrlAsync retries
 * in two rounds and reports failure with the string "error" rather than throwing.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using JallaLor.Core.WebApi;

namespace JallaLor.Updater
{
    public class ApiComm
    {
        /// <summary>
        /// Each round makes Retrycount + 1 attempts, with currentTry running from 0 to 3.
        /// </summary>
        private const int Retrycount = 3;

        private static string _apiMainAddress = "api.service-host.example";
        public static string ApiAltAddress;
        private static string _apiAddress = _apiMainAddress;
        private static string _localAddress;

        public static JallaLorApiConnector JallaLorApi { get; set; }
        public static JallaLorApiConnectionParams JallaLorApiConnectionParams { get; set; }

        static ApiComm()
        {   
            JallaLorApiConnectionParams = new JallaLorApiConnectionParams(
                new Uri("https://api.service-host.example/api/v1/"),
                "",
                "");

            JallaLorApi = new JallaLorApiConnector(JallaLorApiConnectionParams);
        }

        public static void GetApiAltAddress()
        {
            try
            {
                // Takes the first resolved address. The switch takes effect only when
                // SetBaseUrlHttps next rebuilds the connector, and any DNS exception keeps the
                // host name.
                ApiAltAddress = Dns.GetHostEntry(_apiMainAddress).AddressList.FirstOrDefault()?.ToString();
                _apiAddress = ApiAltAddress;
            }
            catch
            {
                _apiAddress = _apiMainAddress;
                Logger.Log("Couldn't get API address by name!");
            }
        }

        //The retries of the second round stay on https too: a network that blocks https gets nothing in clear
        private static void SetBaseUrlHttps()
        {
            JallaLorApiConnectionParams = new JallaLorApiConnectionParams(
                new Uri("https://" + _apiAddress + "/api/v1/"),
                "",
                "");

            JallaLorApi = new JallaLorApiConnector(JallaLorApiConnectionParams);
        }

        /// <summary>
        /// Returns the update URL, or "error" when there is no connector or eight attempts fail:
        /// four on the current connector, then four more after SetBaseUrlHttps rebuilds it.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> GetUpdateUrlAsync(int currentTry = 0, bool secondRound = false)
        {
            if (JallaLorApi == null)
            {
                return "error";
            }
            
            try
            {
                Logger.Log("UpdateUrl API Request");
                var response = await JallaLorApi.DataUpdateUrlAsync();
                Logger.Log("UpdateUrl API success");
                // The connector is rebuilt on success too, so a host switched by GetApiAltAddress
                // applies to later calls.
                SetBaseUrlHttps();
                return response;
            }
            catch (Exception ex)
            {
                if (currentTry < Retrycount && !secondRound)
                {
                    return await GetUpdateUrlAsync(++currentTry);
                }

                if (secondRound == false)
                {
                    SetBaseUrlHttps();
                    return await GetUpdateUrlAsync(0, true);
                }
                if (currentTry < Retrycount)
                {
                    return await GetUpdateUrlAsync(++currentTry, true);
                }

                Logger.Log("ClientLogOut API error", ex);
                SetBaseUrlHttps();
                return "error";
            }
        }
    }
}
