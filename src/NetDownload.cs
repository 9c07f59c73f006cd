using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Downloads for the settings page. The button handlers are async void without a try, so no
    /// member lets an exception escape; failures are logged.
    /// </summary>
    internal static class NetDownload
    {
        /// <summary>
        /// The same file name always gives the same path in the user's Downloads folder. Characters
        /// that a file name cannot hold become '_'.
        /// </summary>
        public static string GetSafeSavePath(string fileName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Returns savePath once the whole file is there, or null when the download fails. The
        /// URL may contain spaces; Uri escapes them.
        /// </summary>
        public static async Task<string> DownloadFileAsync(string url, string savePath)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(new Uri(url), savePath).ConfigureAwait(false);
                }
                return savePath;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Syvatia Plugin download failed: " + url + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Opens the file with the program the system associates with it.
        /// </summary>
        public static void RunFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Syvatia Plugin cannot open downloaded file: " + path + " " + ex.Message);
            }
        }
    }
}
