/*
 * Holds a web API base URL and credentials, converted by inherited helpers, and builds an HTTP
 * Basic authorization header from the plain login and password.
 */
using JallaLor.Core.Domain;
using System;
using System.Text;

namespace JallaLor.Core.WebApi
{
    public class JallaLorApiConnectionParams : Credentials
    {
        public Uri BaseUrl { get; }
        public string Authorization { get; }

        public JallaLorApiConnectionParams(Uri baseUrl, string login, string password)
        {
            BaseUrl = baseUrl;

            SecureLogin = ConvertToSecureLogin(login);
            SecurePassword = ConvertToSecurePassword(password);
            // For example, login "a" and password "b" encode "a:b" as "YTpi", giving "Basic YTpi".
            Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
        }
    }
}
