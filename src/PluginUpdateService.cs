/*
 * Checks a remote update service for a newer build of the plugin, then downloads it, verifies it,
 * and launches its installer with elevation into SimHub's folder. CheckAsync builds the query from
 * the current version and turns the JSON reply into a PluginUpdateInfo.
 * DownloadAndStartInstallerAsync takes that info and downloads into a fresh temp folder.
 * PrepareInstaller then either renames the download or extracts it, and checks it with
 * IsWindowsExecutable and the optional SHA-1 hash. RequestSimHubShutdown is separate, so callers
 * can close SimHub after the installer starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Syvatia.Plugin
{
    internal static class PluginUpdateService
    {
        /// <summary>
        /// Placeholder {0} receives the escaped, V-prefixed version and {1} the current Unix time
        /// in seconds.
        /// </summary>
        private const string CheckUrlFormat =
            "https://api.updates.example/pcshop/daf/updates/check?type=5&device_name=SIPI&version={0}&timestamp={1}&lang=en";
        /// <summary>
        /// Wildcard used to find the single installer inside an extracted ZIP; any subfolder depth
        /// is searched.
        /// </summary>
        private const string InstallerPattern = "SYVATIA-SimHub-Plugin-Setup-*.exe";

        public static async Task<PluginUpdateInfo> CheckAsync(string currentVersion)
        {
            // OR-ing keeps any protocols already enabled while making sure TLS 1.2 is available
            // for the HTTPS request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A null version becomes "V"; "1.2.3" becomes "V1.2.3", while "v1.2.3" is kept as is
            // because the check ignores case.
            var normalizedVersion = currentVersion ?? string.Empty;
            if (!normalizedVersion.StartsWith("V", StringComparison.OrdinalIgnoreCase))
            {
                normalizedVersion = "V" + normalizedVersion;
            }
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var url = string.Format(CheckUrlFormat, Uri.EscapeDataString(normalizedVersion), timestamp);

            using (var client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                var json = await client.DownloadStringTaskAsync(url).ConfigureAwait(false);
                var root = JObject.Parse(json);
                // A missing or non-numeric-null code gives null, which is not 200, so it is
                // treated as a failure too.
                var code = (int?)root["code"];
                if (code != 200)
                {
                    throw new InvalidOperationException((string)root["msg"] ?? "Update check failed");
                }

                var data = root["data"] as JObject;
                if (data == null)
                {
                    throw new InvalidOperationException("Update response missing data");
                }

                // HasUpdate is true only when is_newest is exactly 0 and a download path exists; a
                // missing is_newest reads as null and yields false.
                return new PluginUpdateInfo
                {
                    Version = (string)data["version"],
                    Hash = (string)data["hash"],
                    DownloadPath = (string)data["download_path"],
                    HasUpdate = (int?)data["is_newest"] == 0
                                && !string.IsNullOrWhiteSpace((string)data["download_path"])
                };
            }
        }

        public static async Task DownloadAndStartInstallerAsync(PluginUpdateInfo updateInfo)
        {
            // Repeated here because this method can be called without CheckAsync having run first.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (updateInfo == null || string.IsNullOrWhiteSpace(updateInfo.DownloadPath))
            {
                throw new InvalidOperationException("Update download path is empty");
            }
            // Throws UriFormatException for relative or malformed paths, before any folder is
            // created.
            var downloadUri = new Uri(updateInfo.DownloadPath, UriKind.Absolute);
            if (downloadUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("The update installer must be downloaded over HTTPS.");
            }
            var simHubExe = GetSimHubExePath();
            if (string.IsNullOrWhiteSpace(simHubExe))
            {
                throw new FileNotFoundException("Cannot locate SimHubWPF.exe for the update installer.");
            }
            // A new GUID subfolder per attempt keeps concurrent or repeated downloads from
            // colliding.
            var tempRoot = Path.Combine(Path.GetTempPath(), "Syvatia.Plugin.Update", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            try
            {
                // Neutral name, because the payload may be either an executable or a ZIP until
                // PrepareInstaller inspects it.
                var packagePath = Path.Combine(tempRoot, "update.download");
                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(downloadUri, packagePath).ConfigureAwait(false);
                }
                var installerPath = PrepareInstaller(packagePath, tempRoot, updateInfo.Hash);
                // Verb "runas" asks Windows for elevation and only works with UseShellExecute set;
                // /D= passes SimHub's folder as the install target.
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/D=" + Path.GetDirectoryName(simHubExe),
                    WorkingDirectory = tempRoot,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // The process handle is released right away; the installer is not awaited and
                // keeps running on its own.
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        throw new InvalidOperationException("The update installer could not be started.");
                    }
                }
            }
            catch
            {
                // Cleanup runs only on failure, which includes a declined elevation prompt; on
                // success the folder stays because the installer runs from it.
                try
                {
                    Directory.Delete(tempRoot, recursive: true);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error("Syvatia Plugin update cleanup failed: " + ex);
                }
                // Rethrows the original exception, so a cleanup error is only logged and never
                // hides the real cause.
                throw;
            }
        }

        private static string PrepareInstaller(string packagePath, string tempRoot, string expectedHash)
        {
            string installerPath;
            // A raw executable is renamed in place; packagePath is updated so the hash check reads
            // the moved file rather than a path that no longer exists.
            if (IsWindowsExecutable(packagePath))
            {
                installerPath = Path.Combine(tempRoot, "SYVATIA-SimHub-Plugin-Setup.exe");
                File.Move(packagePath, installerPath);
                packagePath = installerPath;
            }
            else
            {
                var extractDir = Path.Combine(tempRoot, "extract");
                // Anything that is not an executable is assumed to be a ZIP; a non-archive makes
                // this call throw.
                ZipFile.ExtractToDirectory(packagePath, extractDir);
                var setups = Directory.GetFiles(extractDir, InstallerPattern, SearchOption.AllDirectories);
                if (setups.Length != 1)
                {
                    throw new InvalidOperationException("The update ZIP must contain exactly one SYVATIA-SimHub-Plugin-Setup-*.exe installer. DLL-only updates are no longer supported.");
                }
                installerPath = setups[0];
                if (!IsWindowsExecutable(installerPath))
                {
                    throw new InvalidOperationException("The update installer is not a Windows executable.");
                }
            }
            // When the service sends no hash, the file is accepted without a hash check.
            if (!string.IsNullOrWhiteSpace(expectedHash))
            {
                VerifyPackageHash(packagePath, installerPath, expectedHash);
            }
            return installerPath;
        }

        /// <summary>
        /// Reads the PE headers defined by the Portable Executable format and accepts only files
        /// marked as executable images and not as DLLs.
        /// </summary>
        private static bool IsWindowsExecutable(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
                {
                    return false;
                }

                // Byte 60 of the DOS header holds the offset of the PE header.
                reader.BaseStream.Position = 60;
                var peOffset = reader.ReadInt32();
                // The upper bound leaves room for the 4-byte signature plus the 20-byte file
                // header, which ends 24 bytes after peOffset.
                if (peOffset < 64 || peOffset > reader.BaseStream.Length - 24)
                {
                    return false;
                }
                reader.BaseStream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550)
                {
                    return false;
                }
                // The Characteristics field sits 18 bytes into the file header, which begins after
                // the 4-byte signature, giving offset 22.
                reader.BaseStream.Position = peOffset + 22;
                var characteristics = reader.ReadUInt16();
                return (characteristics & 0x0002) != 0 && (characteristics & 0x2000) == 0;
            }
        }

        public static void RequestSimHubShutdown()
        {
            try
            {
                // CloseMainWindow returns false when there is no main window to signal, so the WPF
                // dispatcher shutdown is queued as a fallback.
                if (!Process.GetCurrentProcess().CloseMainWindow())
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.Shutdown()));
                }
            }
            catch (Exception ex)
            {
                // Failures, such as a missing Application.Current, are logged rather than thrown
                // to the caller.
                SimHub.Logging.Current.Error("Syvatia Plugin updater failed to request SimHub shutdown: " + ex);
            }
        }

        private static void VerifyPackageHash(string packagePath, string installerPath, string expectedHash)
        {
            // Normalising to trimmed lowercase matches the format ComputeSha1 produces.
            var normalizedHash = expectedHash.Trim().ToLowerInvariant();
            // The hash may describe either the downloaded archive or the extracted installer; a
            // match on either is accepted.
            if (string.Equals(ComputeSha1(packagePath), normalizedHash, StringComparison.Ordinal))
            {
                return;
            }
            if (string.Equals(ComputeSha1(installerPath), normalizedHash, StringComparison.Ordinal))
            {
                return;
            }
            throw new InvalidOperationException("Update package hash mismatch");
        }

        private static string ComputeSha1(string filePath)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(filePath))
            {
                // Produces 40 lowercase hex characters without separators.
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string GetSimHubExePath()
        {
            try
            {
                // MainModule can throw, for example when access is denied; that case falls through
                // to the base-directory lookup.
                var processPath = Process.GetCurrentProcess().MainModule.FileName;
                if (string.Equals(Path.GetFileName(processPath), "SimHubWPF.exe", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(processPath))
                {
                    return processPath;
                }
            }
            catch
            {
            }
            var appExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimHubWPF.exe");
            // An empty string signals "not found", which DownloadAndStartInstallerAsync turns into
            // a FileNotFoundException.
            return File.Exists(appExe) ? appExe : string.Empty;
        }
    }
}
