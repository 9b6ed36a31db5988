/*
 * Entry point of the stand-in for the vendor's web API server: serves seed.json's data on the
 * prefix given as the first argument (e.g. http://127.0.0.1:8085/api/v1/) until Enter is pressed.
 */
using System;

namespace JallaLor.Stubs.Api
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/api/v1/";
            var server = new ApiServer();
            server.Start(prefix);
            Console.WriteLine("JallaLor API stand-in on " + prefix + ", Enter stops it.");
            Console.ReadLine();
            server.Stop();
        }
    }
}
