/*
 * Handles the 280 FR wheel for the same plugin class. The scan tick opens its reader and writer
 * and asks for band-switch mode 5, the 30 ms HID tick decodes five band nibbles, and DataUpdate
 * publishes them with popup text for the middle band. Six popup pairs are loaded from JSON at Init
 * (falling back to an older file name), saved from the settings page, or read from the device
 * under _wheel280FrCommandLock, with a depth counter keeping the scan out of the way during a
 * sync.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SimHub;
using SimHub.Plugins;

namespace Syvatia.Plugin {
    public partial class SyvatiaPlugin {
        /// <summary>
        /// Saves always go to this name; the older name is only read.
        /// </summary>
        public const string Wheel280FrConfigPath = "Syvatia.Plugin.280FR.json";
        /// <summary>
        /// Read only when the current file is absent.
        /// </summary>
        private const string LegacyWheel280FrConfigPath = "Syvatia.Plugin.FR280.json";
        /// <summary>
        /// The middle band has six popup positions, so the popup array holds 12 strings: left at
        /// (band-1)*2 and right at the next index.
        /// </summary>
        private const int Wheel280FrMiddleBandCount = 6;

        /// <summary>
        /// Same three constructor values as the reader except the third, with the second written in
        /// hex.
        /// </summary>
        private readonly HidReader _wheel280FrWriter = new HidReader(13588, 0x0014, 0x003a);
        private readonly object _wheel280FrCommandLock = new object();
        /// <summary>
        /// Indices 0 to 3 are up-left, up-right, down-left and down-right; index 4 is the middle
        /// band that selects the popup pair.
        /// </summary>
        private readonly byte[] _wheel280FrBands = new byte[5];
        private readonly string[] _wheel280FrPopup = new string[Wheel280FrMiddleBandCount * 2];
        /// <summary>
        /// A band's text is published only after a load, save or sync has set its flag.
        /// </summary>
        private readonly bool[] _wheel280FrPopupValid = new bool[Wheel280FrMiddleBandCount];
        /// <summary>
        /// Written by the scan and read by DataUpdate, both through Volatile.
        /// </summary>
        private bool _wheel280FrRemapEnabled;
        /// <summary>
        /// Above zero while SyncWheel280FrPopupTexts runs, so the scan skips its mode query.
        /// </summary>
        private int _wheel280FrManualCommandDepth;

        /// <summary>
        /// Registers five band properties and the remap flag with 0, then the two text properties
        /// with empty strings, then loads the saved texts.
        /// </summary>
        private void InitWheel280FrRotary(PluginManager pluginManager) {
            foreach (string name in new[] { "BandUpLeft", "BandUpRight", "BandDownLeft", "BandDownRight", "BandMiddle", "EncoderRemapEnable" }) {
                pluginManager.AddProperty("Syvatia.280FR." + name, GetType(), 0);
            }
            pluginManager.AddProperty("Syvatia.280FR.CurrentPopupLeftText", GetType(), "");
            pluginManager.AddProperty("Syvatia.280FR.CurrentPopupRightText", GetType(), "");
            LoadWheel280FrConfig();
        }

        /// <summary>
        /// Reader presence sets the status. Absence clears the bands and the remap flag, and unless
        /// a sync is active, the mode-5 query runs under the command lock.
        /// </summary>
        private void ScanWheel280FrDevice() {
            if (IsStopping) {
                return;
            }

            if (!_wheel280FrReader.DeviceConnected()) {
                _wheel280FrReader.OpenDevice(_wheel280FrReader.vid, _wheel280FrReader.pid, _wheel280FrReader.usage);
            }
            Wheel280FrStatus = _wheel280FrReader.DeviceConnected() ? "CONNECTED" : "DISCONNECTED";
            // Clearing the bands here keeps DataUpdate from publishing positions from before the
            // disconnect.
            if (!_wheel280FrReader.DeviceConnected()) {
                lock (_dataLock) {
                    Array.Clear(_wheel280FrBands, 0, _wheel280FrBands.Length);
                }
                Volatile.Write(ref _wheel280FrRemapEnabled, false);
            }

            // Returns before the lock so the scan does not wait behind a running sync.
            if (Volatile.Read(ref _wheel280FrManualCommandDepth) > 0) {
                return;
            }

            lock (_wheel280FrCommandLock) {
                // Rechecked under the lock, since a sync or End may have started while this thread
                // waited.
                if (IsStopping || Volatile.Read(ref _wheel280FrManualCommandDepth) > 0) {
                    return;
                }
                if (!_wheel280FrWriter.DeviceConnected()) {
                    _wheel280FrWriter.OpenDevice(_wheel280FrWriter.vid, _wheel280FrWriter.pid, _wheel280FrWriter.usage);
                }
                // Starts false, so a closed writer or failed query turns remap off.
                bool enabled = false;
                if (_wheel280FrWriter.DeviceConnected()) {
                    // Drains at most 64 pending reports, so an old reply is not taken as the
                    // answer to this query.
                    DrainWheel280FrWriterReports();
                    byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get,5");
                    if (_wheel280FrWriter.WriteOutputReport(2, command, 10)) {
                        enabled = IsWheel280FrRemapModeEnabled(_wheel280FrWriter.ReadReport(10));
                    }
                }
                // Written once at the end, so DataUpdate never sees an intermediate value.
                Volatile.Write(ref _wheel280FrRemapEnabled, enabled);
            }
        }

        /// <summary>
        /// Remap is on only for a reply naming mode 5 with a third field of 3.
        /// </summary>
        private static bool IsWheel280FrRemapModeEnabled(byte[] report) {
            int mode;
            bool enabled;
            return TryParseBandSwitchModeResponse(report, out mode, out enabled) && mode == 5 && enabled;
        }

        private void ReadWheel280FrBandData() {
            UpdateWheel280FrBands(_wheel280FrReader.ReadReport(0));
        }

        /// <summary>
        /// Needs at least 37 bytes and a first byte of 1. The five bands are nibbles from bytes 34
        /// to 36, low nibble first.
        /// </summary>
        private void UpdateWheel280FrBands(byte[] report) {
            if (report == null || report.Length < 37 || report[0] != 0x01) {
                return;
            }

            lock (_dataLock) {
                for (int i = 0; i < _wheel280FrBands.Length; i++) {
                    // i/2 picks the byte and i%2 the nibble. Example: i=3 reads the high nibble of
                    // byte 35, and i=4 the low nibble of byte 36, so 0x03 there gives middle band
                    // 3.
                    _wheel280FrBands[i] = (byte)((report[34 + i / 2] >> ((i % 2) * 4)) & 0x0F);
                }
            }
        }

        /// <summary>
        /// Publishes all five bands. Popup text and remap 1 require the remap flag, both the 280 FR
        /// and the CSD Nano status strings reading CONNECTED, and a valid middle band of 1..6.
        /// </summary>
        private void UpdateWheel280FrData(PluginManager pluginManager) {
            string left = "";
            string right = "";
            // The remap flag also requires CSD Nano presence, so the wheel publishes remap 0
            // whenever no CSD Nano is detected.
            bool remapEnabled = Volatile.Read(ref _wheel280FrRemapEnabled)
                && Wheel280FrStatus == "CONNECTED" && CsdNanoGeneralStatus == "CONNECTED";
            byte[] bands;
            lock (_dataLock) {
                // The bands are cloned under the lock, so the properties are set after releasing
                // it.
                bands = (byte[])_wheel280FrBands.Clone();
                int middleBand = _wheel280FrBands[4];
                // Example: middle band 2 uses indices 2 and 3; a middle band of 7 or above
                // publishes empty text.
                if (remapEnabled && middleBand >= 1 && middleBand <= Wheel280FrMiddleBandCount && _wheel280FrPopupValid[middleBand - 1]) {
                    left = _wheel280FrPopup[(middleBand - 1) * 2] ?? "";
                    right = _wheel280FrPopup[(middleBand - 1) * 2 + 1] ?? "";
                }
            }

            pluginManager.SetPropertyValue("Syvatia.280FR.BandUpLeft", GetType(), bands[0]);
            pluginManager.SetPropertyValue("Syvatia.280FR.BandUpRight", GetType(), bands[1]);
            pluginManager.SetPropertyValue("Syvatia.280FR.BandDownLeft", GetType(), bands[2]);
            pluginManager.SetPropertyValue("Syvatia.280FR.BandDownRight", GetType(), bands[3]);
            pluginManager.SetPropertyValue("Syvatia.280FR.BandMiddle", GetType(), bands[4]);
            pluginManager.SetPropertyValue("Syvatia.280FR.CurrentPopupLeftText", GetType(), left);
            pluginManager.SetPropertyValue("Syvatia.280FR.CurrentPopupRightText", GetType(), right);
            pluginManager.SetPropertyValue("Syvatia.280FR.EncoderRemapEnable", GetType(), remapEnabled ? 1 : 0);
        }

        /// <summary>
        /// A clone for the settings page.
        /// </summary>
        internal string[] GetWheel280FrPopupTexts() {
            lock (_dataLock) {
                return (string[])_wheel280FrPopup.Clone();
            }
        }

        /// <summary>
        /// Requires exactly 12 entries. Texts are normalized and trimmed to four characters, and
        /// the file is written before memory is updated, so a failed write leaves the in-memory
        /// texts unchanged.
        /// </summary>
        internal bool SaveWheel280FrPopupTexts(string[] texts) {
            if (texts == null || texts.Length != Wheel280FrMiddleBandCount * 2) {
                return false;
            }

            try {
                string[] normalized = new string[texts.Length];
                JObject json = new JObject();
                for (int band = 1; band <= Wheel280FrMiddleBandCount; band++) {
                    normalized[(band - 1) * 2] = NormalizeFourCharPopupText(texts[(band - 1) * 2]);
                    normalized[(band - 1) * 2 + 1] = NormalizeFourCharPopupText(texts[(band - 1) * 2 + 1]);
                    json["band" + band + " l"] = normalized[(band - 1) * 2];
                    json["band" + band + " r"] = normalized[(band - 1) * 2 + 1];
                }

                // Always written to the current file name, even if the texts were first loaded
                // from the older one.
                File.WriteAllText(Wheel280FrConfigPath, json.ToString());
                // All six bands become valid together, including empty ones.
                lock (_dataLock) {
                    Array.Copy(normalized, _wheel280FrPopup, normalized.Length);
                    for (int i = 0; i < Wheel280FrMiddleBandCount; i++) _wheel280FrPopupValid[i] = true;
                }
                return true;
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 280 FR settings save failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Falls back to the older file name only when the current one is absent; a missing key
        /// loads as an empty, valid band.
        /// </summary>
        private void LoadWheel280FrConfig() {
            // If both files exist, the current one wins.
            string path = File.Exists(Wheel280FrConfigPath) ? Wheel280FrConfigPath : LegacyWheel280FrConfigPath;
            if (!File.Exists(path)) {
                return;
            }

            try {
                JObject json = JObject.Parse(File.ReadAllText(path));
                lock (_dataLock) {
                    for (int band = 1; band <= Wheel280FrMiddleBandCount; band++) {
                        _wheel280FrPopup[(band - 1) * 2] = NormalizeFourCharPopupText((string)json["band" + band + " l"]);
                        _wheel280FrPopup[(band - 1) * 2 + 1] = NormalizeFourCharPopupText((string)json["band" + band + " r"]);
                        _wheel280FrPopupValid[band - 1] = true;
                    }
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 280 FR settings load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads six popup pairs from the wheel with four-character trimming and a band echo check.
        /// It refuses when stopping, when the writer is closed or when either the 280 FR or CSD
        /// Nano status is not CONNECTED, returning the current texts.
        /// </summary>
        internal bool SyncWheel280FrPopupTexts(out string[] texts, out bool[] syncedBands) {
            syncedBands = new bool[Wheel280FrMiddleBandCount];
            bool allSynced = true;
            Interlocked.Increment(ref _wheel280FrManualCommandDepth);
            try {
                lock (_wheel280FrCommandLock) {
                    // The writer is not reopened here; the scan tick handles reopening.
                    if (IsStopping || !_wheel280FrWriter.DeviceConnected() || Wheel280FrStatus != "CONNECTED" || CsdNanoGeneralStatus != "CONNECTED") {
                        texts = GetWheel280FrPopupTexts();
                        return false;
                    }
                    DrainWheel280FrWriterReports();
                    for (int band = 1; band <= Wheel280FrMiddleBandCount; band++) {
                        byte[] command = Encoding.ASCII.GetBytes("$bandsw_charget,2," + band.ToString("D2"));
                        // Once End begins, the remaining bands are skipped and counted as
                        // failures.
                        if (IsStopping || !_wheel280FrWriter.WriteOutputReport(2, command, 100)) {
                            allSynced = false;
                            continue;
                        }
                        byte[] response = _wheel280FrWriter.ReadReport(100);
                        string left, right;
                        // Four-character trimming applies, matching the save and load paths.
                        if (!TryParseBandPopupResponse(band, response, out left, out right, true)) {
                            allSynced = false;
                            Logging.Current.Error("Syvatia Plugin 280 FR sync failed for band " + band);
                            continue;
                        }
                        lock (_dataLock) {
                            _wheel280FrPopup[(band - 1) * 2] = left;
                            _wheel280FrPopup[(band - 1) * 2 + 1] = right;
                            _wheel280FrPopupValid[band - 1] = true;
                        }
                        syncedBands[band - 1] = true;
                    }
                }
            } finally {
                Interlocked.Decrement(ref _wheel280FrManualCommandDepth);
            }
            // Taken after the depth counter drops, so it includes every band stored above.
            texts = GetWheel280FrPopupTexts();
            return allSynced;
        }

        /// <summary>
        /// At most 64 reads with argument 1, stopping at the first empty one; unlike the other
        /// drains, errors are not caught here.
        /// </summary>
        private void DrainWheel280FrWriterReports() {
            for (int i = 0; i < 64 && _wheel280FrWriter.ReadReport(1).Length > 0; i++) {
            }
        }
    }
}
