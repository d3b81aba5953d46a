/*
 * Holds the patcher's shared settings as static fields and chooses which patch host to use.
 * StartGenWebSiteAsync tries candidate hosts in order and stores the first one that serves the
 * checksum list in currentWeb. ListWebSite, UpdateWebSite and DelWebSite read currentWeb on each
 * access, so they point at the chosen host only after that probe finishes. The probe also sets a
 * status label and colour for the interface.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Configure
{
    internal class Config
    {
        public static string currentWeb = "https://game-server.example/";
        /// <summary>
        /// Created once in the static constructor and shared by the probe here and by Funct's
        /// downloads.
        /// </summary>
        public static readonly HttpClient Client;
        public static string AppTitle = "LorleTec";
        public static string ServerName = "LorleTec";
        /// <summary>
        /// Built on each read, so changing currentWeb also changes this and the two properties
        /// below.
        /// </summary>
        public static string ListWebSite { get => currentWeb + "patch_lorletec/md5_lista.txt"; }
        public static string UpdateWebSite { get => currentWeb + "patch_lorletec/"; }
        public static string DelWebSite { get => currentWeb + "patch_lorletec/del_list.txt"; }
        public static string Facebook = "https://game-server.example/facebook";
        public static string Instagram = "http://game-server.example/instagram";
        public static string Discord1 = "https://game-server.example/discord";
        public static string Website = "https://game-server.example/registration/";
        public static string Discord2 = "http://game-server.example/discord";
        public static string TikTok = "http://game-server.example/tiktok";
        public static string ConfigureClientPath = "LorleTec_Config.exe";
        /// <summary>
        /// Funct starts index 0 as the executable and passes index 1 as its argument string.
        /// </summary>
        public static string[] Launcher = { "LorleTec_eu.exe", "<LAUNCHER_KEY_PLACEHOLDER>" };
        public static string MessageBoxErrorTitle = "LorleTec {PATCHER} --- ERROR";
        public static string MessageBoxErrorWebSiteOffline = "ERROR! Can't reach the patch server!\nDo you want to start without patcher?";

        public static string ActiveServerName = "Patch Server: Checking...";
        public static string ActiveServerColor = "#d4af37"; // Gold (Verificare)

        static Config()
        {
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            // Each probe is limited to 15 seconds, so if every host hangs, the scan waits up to
            // that long for each entry.
            Client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        public static async Task StartGenWebSiteAsync()
        {
            List<string> mainWS = new List<string>
    {
        "https://game-server.example/",
        "https://mirror-one.example/",
        "https://mirror-two.example/",
        "https://mirror-three.example/",
        "https://mirror-one.example/",
        "https://mirror-two.example/",
        "https://mirror-three.example/"
    };

            int index = 1; // Pornim numerotarea de la Patch Server #1

            foreach (var webCurrent in mainWS)
            {
                try
                {
                    // Requests the same path that ListWebSite builds, so a host is accepted only
                    // if its checksum list answers with a 2xx status.
                    var webTest = await Client.GetAsync(webCurrent + "patch_lorletec/md5_lista.txt");

                    if (webTest.IsSuccessStatusCode)
                    {
                        currentWeb = webCurrent;

                        ActiveServerName = $"Patch Server: #{index}";
                        ActiveServerColor = "#4ecc33"; // Verde (Online)

                        return;
                    }
                }
                catch { }
                // Reached after a non-success status or an exception, timeouts included. The
                // number shown for a hit is its 1-based list position, so the third entry shows
                // "#3".
                index++;
            }

            // Dacă ajungem aici, TOATE domeniile oficiale au căzut
            ActiveServerName = "Patch Server: Offline";
            ActiveServerColor = "#e03131"; // Roșu (Offline)
        }
    }
}
