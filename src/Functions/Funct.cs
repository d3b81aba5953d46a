/*
 * Checks file checksums and downloads text for the patcher. GetMD5HashFromFile hashes a file as
 * lowercase hex, and Md5FileCompare matches that against an expected value, ignoring case.
 * UrlGetContentsAsync fetches text through Config's shared client. On any failure it logs the
 * error, warns the user, starts the game launcher if it exists and shuts the WPF application down.
 */
using Configure;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Functions
{
    internal class Funct
    {
        public bool Downloading = false;

        public static string GetMD5HashFromFile(string fileName)
        {
            // A missing or unreadable file gives an empty string instead of an exception.
            if (!File.Exists(fileName)) return "";

            try
            {
                // FileShare.ReadWrite lets the file be hashed while another process has it open
                // for writing.
                using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(stream);
                    // BitConverter gives uppercase pairs with dashes, such as "0A-FF". Removing
                    // the dashes and lowercasing turns that into "0aff".
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return ""; }
        }

        public bool Md5FileCompare(string filename, string expectedMd5)
        {
            return string.Equals(GetMD5HashFromFile(filename), expectedMd5, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<string> UrlGetContentsAsync(string url)
        {
            try
            {
                var response = await Config.Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStringAsync();

                // Turning a non-2xx status into an exception sends it through the same logging and
                // offline path as a network error.
                throw new Exception("Server returned status: " + response.StatusCode.ToString());
            }
            catch (Exception e)
            {
                // Log eroare pentru debug
                File.AppendAllText("patch_error.txt", $"[Web Error] Could not fetch {url}. Exception: {e.Message}\n");

                // Afișare pop-up eroare
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke runs this on the UI thread and blocks until the user
                    // closes the box.
                    System.Windows.MessageBox.Show(
                        "Failed to connect to the update server.\nThe game will automatically start in offline mode.",
                        Config.MessageBoxErrorTitle,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                });

                // Lansare Client
                if (File.Exists(Config.Launcher[0]))
                    System.Diagnostics.Process.Start(Config.Launcher[0], Config.Launcher[1]);

                // ÎNCHIDERE TOTALĂ PATCHER WPF
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                });

                // The empty string is the only failure signal the caller receives.
                return ""; // Returnează gol, dar aplicația va fi deja închisă
            }
        }
    }
}
