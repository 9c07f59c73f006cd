/*
 * Polls a family of HID devices for rotary band positions and popup texts, publishes them as
 * SimHub properties, and manages display-forwarding services that a shared-memory cooperation
 * object arbitrates. Init starts four System.Threading timers. A 1 s scan opens HID handles and
 * queries each device's band-switch mode. A 30 ms read decodes band nibbles into fields guarded by
 * _dataLock. A 500 ms heartbeat runs, and a 100 ms link tick under _syvatiaLinkLock registers
 * connected display devices, reads their switches, and creates or releases display services.
 * DataUpdate only copies the snapshot fields into properties. Settings live in JSON files in the
 * current directory. End sets _isStopping before anything else, so every callback that checks
 * IsStopping bails out during teardown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub;
using SimHub.Plugins;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using Syvatia.Plugin.Properties;

namespace Syvatia.Plugin {
    [PluginDescription("Syvatia Plugin"), PluginAuthor("Syvatia"), PluginName("Syvatia Plugin")]
    public partial class SyvatiaPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, INotifyPropertyChanged {
        public PluginManager PluginManager { get; set; }
        /// <summary>
        /// Converted from the embedded resource on every read; the result is not cached.
        /// </summary>
        public ImageSource PictureIcon {
            get { return this.ToIcon(Resources.syvatia_icon); }
        }

        /// <summary>
        /// Text of the entry SimHub shows in its left menu for this plugin.
        /// </summary>
        public string LeftMenuTitle {
            get { return "Syvatia Plugin"; }
        }

        /// <summary>
        /// Bound by the settings page. The collection is only changed through RunOnUiThread
        /// helpers, so WPF observers see changes on the dispatcher thread even though the link tick
        /// runs on the thread pool.
        /// </summary>
        public ObservableCollection<CsdNanoDeviceItem> CsdNanoDevices {
            get { return _csdNanoDevices; }
        }

        /// <summary>
        /// Turning the page off releases every display service and clears the CSD Nano rows.
        /// Turning it back on only resets statuses, and the next link tick recreates services as
        /// switches allow.
        /// </summary>
        public bool ShowMmfDevicePage {
            get { return _showMmfDevicePage; }
            set {
                if (_showMmfDevicePage == value) {
                    return;
                }

                _showMmfDevicePage = value;
                OnPropertyChanged("ShowMmfDevicePage");
                // The lock keeps this release or reset from interleaving with a link tick that is
                // creating or connecting the same services. The property setter usually runs on
                // the UI thread, so it blocks until a running tick finishes.
                lock (_syvatiaLinkLock) {
                    ApplyMmfDeviceEnabled();
                }
            }
        }

        /// <summary>
        /// These visibility flags raise no change notification and are read on every link tick.
        /// ShowHyperPoleMmfDevice and the other flags without an initializer start false, so the
        /// HyperPole row reports HIDDEN unless something sets the flag.
        /// </summary>
        public bool ShowHyperPoleMmfDevice { get; set; }
        public bool ShowCsdNanoReverseDisplaySetting { get; set; }
        public bool ShowCsdNanoMaxJpegBytesSetting { get; set; }
        public bool ShowCsdNanoJpegQualitySetting { get; set; }
        public bool ShowCsdNanoFrameRateSetting { get; set; }
        public bool ShowCsdV2MmfDevice { get; set; }

        /// <summary>
        /// Published once as Syvatia.Plugin.Version in Init.
        /// </summary>
        public string version = "1.2.3";

        /// <summary>
        /// _hidDataLock only keeps the 30 ms HID read ticks from overlapping. _syvatiaLinkLock
        /// serializes the 100 ms cooperation tick with device-disconnect callbacks, USB presence
        /// changes, the MMF page switch and the JPEG settings pushed to running services.
        /// </summary>
        private readonly object _hidDataLock = new object();
        /// <summary>
        /// The link tick takes this lock with TryEnter, so an overlapping tick is skipped instead
        /// of queued. Disconnect handlers, the presence refresh and settings pushes wait on it with
        /// a blocking lock.
        /// </summary>
        private readonly object _syvatiaLinkLock = new object();
        /// <summary>
        /// Keyed by the normalized device id. Each runtime keeps the raw id for shared-memory and
        /// USB calls. Entries are added and removed by the link tick and read by disconnect
        /// callbacks holding _syvatiaLinkLock.
        /// </summary>
        private readonly Dictionary<string, CsdNanoRuntime> _csdNanoRuntimes = new Dictionary<string, CsdNanoRuntime>(StringComparer.Ordinal);
        /// <summary>
        /// Guards both _csdNanoDeviceStates and _restoredCsdNanoDeviceStates, which the UI thread
        /// (row checkbox) and the link tick both touch.
        /// </summary>
        private readonly object _csdNanoDeviceStatesLock = new object();
        /// <summary>
        /// Serializes whole-file rewrites of the MMF config, because UI setters and the link tick
        /// can both call SaveMmfDeviceConfig at the same moment.
        /// </summary>
        private readonly object _mmfDeviceConfigWriteLock = new object();
        /// <summary>
        /// Desired enabled state per CSD Nano device, keyed by normalized id and persisted under
        /// CsdNanoDeviceStates. It is pushed into shared memory whenever the other side of the
        /// cooperation is not alive.
        /// </summary>
        private readonly Dictionary<string, bool> _csdNanoDeviceStates = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Ids whose desired state has already been written into shared memory this session.
        /// Membership stops RestoreCsdNanoDeviceState from rewriting the switch on every 100 ms
        /// tick, and removal forces one more write.
        /// </summary>
        private readonly HashSet<string> _restoredCsdNanoDeviceStates = new HashSet<string>(StringComparer.Ordinal);
        private readonly ObservableCollection<CsdNanoDeviceItem> _csdNanoDevices = new ObservableCollection<CsdNanoDeviceItem>();
        /// <summary>
        /// The three JPEG settings are shared by every CSD Nano runtime and also by the 310 APEX
        /// and 300 GT JPEG services. The setters and the loader clamp them to 1..81920 bytes,
        /// 1..100 quality and 1..24 fps.
        /// </summary>
        private int _csdNanoMaxJpegBytes = 38912;
        private int _csdNanoJpegQuality = 80;
        private int _csdNanoFrameRateFps = 20;
        /// <summary>
        /// Both start true. LoadMmfDeviceConfig forces them back to true, and their setters ignore
        /// false, so in practice they stay set.
        /// </summary>
        private bool _gp290V2Enabled = true;
        private bool _max01V2Enabled = true;
        /// <summary>
        /// Timestamp for LogCsdNanoCooperationThrottled; messages arriving within 2 s of the last
        /// logged one are dropped.
        /// </summary>
        private DateTime _lastCsdNanoCooperationLog = DateTime.MinValue;
        /// <summary>
        /// Per-device registration deadlines. DateTime.MinValue means due on the next tick; each
        /// handler moves its deadline one second ahead before enumerating, so USB enumeration
        /// happens at most once per second per device family.
        /// </summary>
        private DateTime _nextCsdNanoRegistrationUtc = DateTime.MinValue;
        private DateTime _nextHyperpoleRegistrationUtc = DateTime.MinValue;
        private DateTime _nextMax01V2RegistrationUtc = DateTime.MinValue;
        private DateTime _nextGp290V2RegistrationUtc = DateTime.MinValue;
        private DateTime _nextApex310RegistrationUtc = DateTime.MinValue;
        private DateTime _nextGt300RegistrationUtc = DateTime.MinValue;
        private bool _csdWideEnabled = true;
        /// <summary>
        /// Earliest time for the next CSD X connect attempt. MinValue means try now. After a
        /// failure it is pushed 1 s ahead when the device is absent, 2.5 s for other open failures
        /// or a disconnect, and 5 s after an exception.
        /// </summary>
        private DateTime _nextCsdWideConnectAttemptUtc = DateTime.MinValue;
        /// <summary>
        /// Timestamp used by LogCsdWideError to allow at most one error line every 2 s.
        /// </summary>
        private DateTime _lastCsdWideErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// Last write time of the MAX01 JSON seen by the plugin. ReloadMax01ConfigIfChanged
        /// reparses the file only when the timestamp on disk differs.
        /// </summary>
        private DateTime _max01ConfigLastTime;
        private Timer _scanTimer;
        private Timer _hidDataTimer;
        private Timer _syvatiaLinkHeartbeatTimer;
        private Timer _syvatiaLinkTimer;
        private MmfRgb565DisplayService _hyperpoleDisplayService;
        private MmfRgb565DisplayService _max01V2DisplayService;
        private MmfRgb565DisplayService _gp290V2DisplayService;
        private UsbDeviceWatcher _usbDeviceWatcher;
        private SyvatiaSimhubPluginCooperation _syvatiaLinkCooperation;
        /// <summary>
        /// Kept as an int so End can set it with Interlocked.Exchange and IsStopping can read it
        /// with Volatile.Read from any timer thread. It becomes 1 and never returns to 0.
        /// </summary>
        private int _isStopping;
        private bool _hyperpoleEnabled;
        private bool _hyperpolePartialDrawEnabled;
        private bool _csdNanoReverseDisplayEnabled;
        private bool _csdV2Enabled;
        /// <summary>
        /// Until the first successful presence check, _csdNanoUsbPresenceKnown is false, so that
        /// first result always counts as a change in RefreshCsdNanoUsbPresence.
        /// </summary>
        private bool _csdNanoUsbPresenceKnown;
        private bool _csdNanoUsbPresent;
        /// <summary>
        /// The exact delegate instance subscribed to DeviceDisconnected, stored so the release
        /// method can unsubscribe that same instance.
        /// </summary>
        private Action _hyperpoleDisconnectedHandler;
        /// <summary>
        /// Generation counters are bumped on service creation and on release. Each disconnect
        /// handler captures the value at creation and ignores the event if it no longer matches.
        /// Example: create makes 1, release makes 2, a new service makes 3; a late event carrying 1
        /// then returns without touching the new service.
        /// </summary>
        private int _hyperpoleDisplayServiceGeneration;
        private Action _max01V2DisconnectedHandler;
        private int _max01V2DisplayServiceGeneration;
        private Action _gp290V2DisconnectedHandler;
        private int _gp290V2DisplayServiceGeneration;
        private MmfJpegDisplayService _apex310DisplayService;
        private bool _apex310Enabled;
        private MmfJpegDisplayService _gt300DisplayService;
        private bool _gt300Enabled;
        private CsdWideDisplayService _csdWideDisplayService;
        private Action _csdWideDisconnectedHandler;
        private int _csdWideDisplayServiceGeneration;
        /// <summary>
        /// Set by the scan to 0, 2 or 3 from the $bandsw_mode_get queries; UpdateMax01Data uses it
        /// to pick which lower band drives the popup text.
        /// </summary>
        private int _max01BandSel;
        /// <summary>
        /// Manual-command depth counters are above zero while a settings-page sync or apply runs.
        /// The scan timer checks them so it does not interleave its mode queries with the manual
        /// command sequence on the same writer handle.
        /// </summary>
        private int _max01ManualCommandDepth;
        /// <summary>
        /// 1 only when the last GT 300 mode query returned mode 2 enabled; reset to 0 whenever the
        /// writer is disconnected.
        /// </summary>
        private int _gt300RemapEnable;
        private int _gt300ManualCommandDepth;
        private int _max01V2BandSel;
        private int _max01V2ManualCommandDepth;
        private int _gp290V2ManualCommandDepth;
        /// <summary>
        /// Written and read with Volatile because the scan timer sets it and DataUpdate reads it on
        /// another thread without a lock.
        /// </summary>
        private bool _gp290V2RemapEnabled;
        private int _apex310ManualCommandDepth;
        /// <summary>
        /// 0, 1 or 2 from the scan; for the 310 APEX, 1 selects the left band and 2 the right band
        /// as the popup source.
        /// </summary>
        private int _apex310BandSel;
        private int _haoBandSel;
        /// <summary>
        /// Band positions are 4-bit values taken from HID report nibbles, so each lies in 0..15;
        /// the popup logic only uses 1..12.
        /// </summary>
        private byte _gt300BandLeft;
        private byte _gt300BandMiddle;
        private byte _gt300BandRight;
        private byte _max01BandUpLeft;
        private byte _max01BandUpRight;
        private byte _max01BandDownLeft;
        private byte _max01BandDownRight;
        private byte _apex310BandLeft;
        private byte _apex310BandRight;
        private byte _gp290V2BandLeft;
        private byte _gp290V2BandMiddle;
        private byte _gp290V2BandRight;
        private byte _haoBandLeft;
        private byte _haoBandRight;

        /// <summary>
        /// The MMF page starts shown, and LoadMmfDeviceConfig does not read this flag from disk.
        /// </summary>
        private bool _showMmfDevicePage = true;
        public bool ShowCsdNanoMmfDevice { get; set; } = true;
        public bool ShowApex310MmfDevice { get; set; } = true;
        public bool ShowGt300MmfDevice { get; set; } = true;
        public bool ShowCsdWideMmfDevice { get; set; } = true;
        public bool ShowGp290V2MmfDevice { get; set; } = true;
        public bool ShowMax01V2MmfDevice { get; set; } = true;

        /// <summary>
        /// Each device uses a reader and a writer HidReader that share the first two constructor
        /// values and differ in the third. The scan passes the stored vid, pid and usage back into
        /// OpenDevice when a handle is lost.
        /// </summary>
        private readonly HidReader _gt300Reader = new HidReader(13588, 14, 0x0004);
        private readonly HidReader _gt300Writer = new HidReader(13588, 14, 0x003a);

        private readonly HidReader _max01Reader = new HidReader(13588, 15, 0x0004);
        private readonly HidReader _max01Writer = new HidReader(13588, 15, 0x003a);

        private readonly HidReader _max01V2Writer = new HidReader(13588, 22, 0x003a);
        private readonly HidReader _max01V2Reader = new HidReader(13588, 22, 0x0004);

        private readonly HidReader _gp290V2Writer = new HidReader(13588, 21, 0x003a);
        private readonly HidReader _gp290V2Reader = new HidReader(13588, 21, 0x0004);

        private readonly HidReader _gp290Reader = new HidReader(13588, 513, 0x0004);
        private readonly HidReader _gp290Writer = new HidReader(13588, 513, 0x003a);

        private readonly HidReader _pw1Reader = new HidReader(13588, 514, 0x0004);
        private readonly HidReader _pw1Writer = new HidReader(13588, 514, 0x003a);

        private readonly HidReader _apex310Reader = new HidReader(13588, 16, 0x0004);
        private readonly HidReader _apex310Writer = new HidReader(13588, 16, 0x003a);

        private readonly HidReader _haoReader = new HidReader(13588, 7, 0x0004);
        private readonly HidReader _haoWriter = new HidReader(13588, 7, 0x003a);

        /// <summary>
        /// The CSD and CHS readers have no writer here; the 280 FR writer is declared alongside the
        /// rest of the 280 FR code.
        /// </summary>
        private readonly HidReader _csdReader = new HidReader(13588, 1537, 0x0004);
        private readonly HidReader _wheel280FrReader = new HidReader(13588, 20, 0x0004);

        private readonly HidReader _chsReader = new HidReader(13588, 13, 0x0004);

        /// <summary>
        /// 24 null entries for 12 bands: index (band-1)*2 holds the left text and the next index
        /// the right text. Example: band 3 uses indices 4 and 5.
        /// </summary>
        private List<string> _max01Popup = new List<string>(new string[24]);
        /// <summary>
        /// Order is up-left, down-left, down-right, up-right, which differs from the MAX01R array;
        /// UpdateMax01Data reads index 1 and 2 as the lower bands.
        /// </summary>
        private int[] _max01Bands = new int[4];
        private readonly object _max01CommandLock = new object();
        private readonly object _gt300CommandLock = new object();
        private readonly string[] _gt300Popup = new string[24];
        /// <summary>
        /// One flag per band; popup text is published only for bands whose flag is true, and a flag
        /// is set only after a load, save, sync or apply has filled that band.
        /// </summary>
        private readonly bool[] _gt300PopupValid = new bool[12];
        private readonly object _max01V2CommandLock = new object();
        private readonly string[] _max01V2Popup = new string[24];
        /// <summary>
        /// Order is up-left, up-right, down-left, down-right, matching the nibble order in
        /// UpdateMax01V2Bands.
        /// </summary>
        private readonly byte[] _max01V2Bands = new byte[4];
        /// <summary>
        /// Throttles reopen attempts made by the brightness callback to one per second while the
        /// MAX 01R writer is closed.
        /// </summary>
        private DateTime _nextMax01V2BrightnessOpenUtc = DateTime.MinValue;
        private readonly object _gp290V2CommandLock = new object();
        private DateTime _nextGp290V2BrightnessOpenUtc = DateTime.MinValue;
        private readonly string[] _gp290V2Popup = new string[24];
        private readonly bool[] _gp290V2PopupValid = new bool[12];
        private readonly object _apex310CommandLock = new object();
        private readonly string[] _apex310Popup = new string[24];
        private readonly bool[] _apex310PopupValid = new bool[12];
        /// <summary>
        /// Guards band bytes, band arrays and popup arrays shared by the 30 ms HID thread, the scan
        /// thread, settings-page calls and DataUpdate.
        /// </summary>
        private readonly object _dataLock = new object();

        /// <summary>
        /// HID connection statuses start as DISCONNECTED; the MMF forwarding statuses below start
        /// as DISABLED until ApplyMmfDeviceEnabled or a link tick sets them.
        /// </summary>
        private string _max01Status = "DISCONNECTED";
        private string _max01V2GeneralStatus = "DISCONNECTED";
        private string _gp290V2GeneralStatus = "DISCONNECTED";
        private string _gt300Status = "DISCONNECTED";
        private string _gp290Status = "DISCONNECTED";
        private string _pw1Status = "DISCONNECTED";
        private string _apex310Status = "DISCONNECTED";
        private string _haoStatus = "DISCONNECTED";
        private string _csdStatus = "DISCONNECTED";
        private string _wheel280FrStatus = "DISCONNECTED";
        private string _chsStatus = "DISCONNECTED";
        private string _csdNanoGeneralStatus = "DISCONNECTED";
        private string _csdWideGeneralStatus = "DISCONNECTED";
        private string _hyperpoleStatus = "DISABLED";
        private string _max01V2Status = "DISABLED";
        private string _gp290V2Status = "DISABLED";
        private string _csdNanoStatus = "DISABLED";
        private string _apex310MmfStatus = "DISABLED";
        private string _gt300MmfStatus = "DISABLED";
        private string _csdWideStatus = "DISABLED";
        /// <summary>
        /// Each status setter raises PropertyChanged only on a real change, synchronously on the
        /// calling thread, which is often a timer thread.
        /// </summary>
        public string Max01Status {
            get { return _max01Status; }
            set { if (_max01Status != value) { _max01Status = value; OnPropertyChanged("Max01Status"); } }
        }

        public string Max01V2GeneralStatus {
            get { return _max01V2GeneralStatus; }
            set { if (_max01V2GeneralStatus != value) { _max01V2GeneralStatus = value; OnPropertyChanged("Max01V2GeneralStatus"); } }
        }

        public string Gp290V2GeneralStatus {
            get { return _gp290V2GeneralStatus; }
            set { if (_gp290V2GeneralStatus != value) { _gp290V2GeneralStatus = value; OnPropertyChanged("Gp290V2GeneralStatus"); } }
        }

        public string Gt300Status {
            get { return _gt300Status; }
            set { if (_gt300Status != value) { _gt300Status = value; OnPropertyChanged("Gt300Status"); } }
        }

        public string Gp290Status {
            get { return _gp290Status; }
            set { if (_gp290Status != value) { _gp290Status = value; OnPropertyChanged("Gp290Status"); } }
        }

        public string Pw1Status {
            get { return _pw1Status; }
            set { if (_pw1Status != value) { _pw1Status = value; OnPropertyChanged("Pw1Status"); } }
        }

        public string Apex310Status {
            get { return _apex310Status; }
            set { if (_apex310Status != value) { _apex310Status = value; OnPropertyChanged("Apex310Status"); } }
        }

        public string HaoStatus {
            get { return _haoStatus; }
            set { if (_haoStatus != value) { _haoStatus = value; OnPropertyChanged("HaoStatus"); } }
        }

        public string CsdStatus {
            get { return _csdStatus; }
            set { if (_csdStatus != value) { _csdStatus = value; OnPropertyChanged("CsdStatus"); } }
        }

        public string Wheel280FrStatus {
            get { return _wheel280FrStatus; }
            set { if (_wheel280FrStatus != value) { _wheel280FrStatus = value; OnPropertyChanged("Wheel280FrStatus"); } }
        }

        public string ChsStatus {
            get { return _chsStatus; }
            set { if (_chsStatus != value) { _chsStatus = value; OnPropertyChanged("ChsStatus"); } }
        }

        public string CsdNanoGeneralStatus {
            get { return _csdNanoGeneralStatus; }
            set { if (_csdNanoGeneralStatus != value) { _csdNanoGeneralStatus = value; OnPropertyChanged("CsdNanoGeneralStatus"); } }
        }

        public string CsdWideGeneralStatus {
            get { return _csdWideGeneralStatus; }
            set { if (_csdWideGeneralStatus != value) { _csdWideGeneralStatus = value; OnPropertyChanged("CsdWideGeneralStatus"); } }
        }

        public string HyperPoleStatus {
            get { return _hyperpoleStatus; }
            set { if (_hyperpoleStatus != value) { _hyperpoleStatus = value; OnPropertyChanged("HyperPoleStatus"); } }
        }

        public string Max01V2Status {
            get { return _max01V2Status; }
            set { if (_max01V2Status != value) { _max01V2Status = value; OnPropertyChanged("Max01V2Status"); } }
        }

        public string Gp290V2Status {
            get { return _gp290V2Status; }
            set { if (_gp290V2Status != value) { _gp290V2Status = value; OnPropertyChanged("Gp290V2Status"); } }
        }

        public string CsdNanoStatus {
            get { return _csdNanoStatus; }
            set { if (_csdNanoStatus != value) { _csdNanoStatus = value; OnPropertyChanged("CsdNanoStatus"); } }
        }

        public string Apex310MmfStatus {
            get { return _apex310MmfStatus; }
            set { if (_apex310MmfStatus != value) { _apex310MmfStatus = value; OnPropertyChanged("Apex310MmfStatus"); } }
        }

        /// <summary>
        /// The setter saves the config and then mirrors the value into the shared switch if
        /// cooperation is open. If it is not open, the next link tick pushes the local value when
        /// the other side is not alive.
        /// </summary>
        public bool Apex310Enabled {
            get { return _apex310Enabled; }
            set {
                if (_apex310Enabled == value) {
                    return;
                }

                _apex310Enabled = value;
                OnPropertyChanged("Apex310Enabled");
                SaveMmfDeviceConfig();
                var cooperation = _syvatiaLinkCooperation;
                if (cooperation != null && cooperation.IsReady) {
                    cooperation.SetApex310SwitchState(value ? 1 : 0);
                }
            }
        }

        public string Gt300MmfStatus {
            get { return _gt300MmfStatus; }
            set { if (_gt300MmfStatus != value) { _gt300MmfStatus = value; OnPropertyChanged("Gt300MmfStatus"); } }
        }

        public bool Gt300Enabled {
            get { return _gt300Enabled; }
            set {
                if (_gt300Enabled == value) {
                    return;
                }

                _gt300Enabled = value;
                OnPropertyChanged("Gt300Enabled");
                SaveMmfDeviceConfig();
                var cooperation = _syvatiaLinkCooperation;
                if (cooperation != null && cooperation.IsReady) {
                    cooperation.SetGt300SwitchState(value ? 1 : 0);
                }
            }
        }

        public string CsdWideStatus {
            get { return _csdWideStatus; }
            set { if (_csdWideStatus != value) { _csdWideStatus = value; OnPropertyChanged("CsdWideStatus"); } }
        }

        /// <summary>
        /// Only a change to true is stored; assigning false returns at once, so the flag stays set
        /// and no config save happens.
        /// </summary>
        public bool CsdWideEnabled {
            get { return _csdWideEnabled; }
            set {
                // Example: with the flag already true, both false and true return here, so only a
                // false-to-true change reaches the save below.
                if (!value || _csdWideEnabled == value) {
                    return;
                }

                _csdWideEnabled = value;
                OnPropertyChanged("CsdWideEnabled");
                SaveMmfDeviceConfig();
            }
        }

        public bool HyperPoleEnabled {
            get { return _hyperpoleEnabled; }
            set {
                if (_hyperpoleEnabled == value) {
                    return;
                }

                _hyperpoleEnabled = value;
                OnPropertyChanged("HyperPoleEnabled");
                SaveMmfDeviceConfig();
                var cooperation = _syvatiaLinkCooperation;
                if (cooperation != null && cooperation.IsReady) {
                    cooperation.SetHyperpoleSwitchState(value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// The new value is saved and applied to a live HyperPole service at once; a service
        /// created later picks it up in HandleHyperpoleCooperation.
        /// </summary>
        public bool HyperPolePartialDrawEnabled {
            get { return _hyperpolePartialDrawEnabled; }
            set {
                if (_hyperpolePartialDrawEnabled == value) {
                    return;
                }

                _hyperpolePartialDrawEnabled = value;
                OnPropertyChanged("HyperPolePartialDrawEnabled");
                SaveMmfDeviceConfig();
                var service = _hyperpoleDisplayService;
                if (service != null) {
                    service.PartialDrawEnabled = _hyperpolePartialDrawEnabled;
                }
            }
        }

        /// <summary>
        /// Values are clamped before comparing, so an out-of-range assignment that clamps to the
        /// current value does nothing. Example: with 81920 stored, setting 100000 clamps to 81920
        /// and returns without saving.
        /// </summary>
        public int CsdNanoMaxJpegBytes {
            get { return _csdNanoMaxJpegBytes; }
            set {
                int normalized = Math.Max(1, Math.Min(81920, value));
                if (_csdNanoMaxJpegBytes == normalized) {
                    return;
                }

                _csdNanoMaxJpegBytes = normalized;
                OnPropertyChanged("CsdNanoMaxJpegBytes");
                SaveMmfDeviceConfig();
                // Pushes the new value into every running CSD Nano, 310 APEX and 300 GT JPEG
                // service under _syvatiaLinkLock.
                ApplyCsdNanoSettingsToActiveServices();
            }
        }

        public int CsdNanoJpegQuality {
            get { return _csdNanoJpegQuality; }
            set {
                // Example: 0 becomes 1 and 150 becomes 100.
                int normalized = Math.Max(1, Math.Min(100, value));
                if (_csdNanoJpegQuality == normalized) {
                    return;
                }

                _csdNanoJpegQuality = normalized;
                OnPropertyChanged("CsdNanoJpegQuality");
                SaveMmfDeviceConfig();
                ApplyCsdNanoSettingsToActiveServices();
            }
        }

        public int CsdNanoFrameRateFps {
            get { return _csdNanoFrameRateFps; }
            set {
                // Example: 30 becomes 24 and -5 becomes 1.
                int normalized = Math.Max(1, Math.Min(24, value));
                if (_csdNanoFrameRateFps == normalized) {
                    return;
                }

                _csdNanoFrameRateFps = normalized;
                OnPropertyChanged("CsdNanoFrameRateFps");
                SaveMmfDeviceConfig();
                ApplyCsdNanoSettingsToActiveServices();
            }
        }

        /// <summary>
        /// Saved and pushed to all running JPEG services, including the 310 APEX and 300 GT ones.
        /// </summary>
        public bool CsdNanoReverseDisplayEnabled {
            get { return _csdNanoReverseDisplayEnabled; }
            set {
                if (_csdNanoReverseDisplayEnabled == value) {
                    return;
                }

                _csdNanoReverseDisplayEnabled = value;
                OnPropertyChanged("CsdNanoReverseDisplayEnabled");
                SaveMmfDeviceConfig();
                ApplyCsdNanoSettingsToActiveServices();
            }
        }

        /// <summary>
        /// CsdV2Status is derived from this flag, so both names are raised; no service is started
        /// or stopped by this switch.
        /// </summary>
        public bool CsdV2Enabled {
            get { return _csdV2Enabled; }
            set {
                if (_csdV2Enabled == value) {
                    return;
                }

                _csdV2Enabled = value;
                OnPropertyChanged("CsdV2Enabled");
                OnPropertyChanged("CsdV2Status");
                SaveMmfDeviceConfig();
            }
        }

        public bool Gp290V2Enabled {
            get { return _gp290V2Enabled; }
            set {
                // As with the other forced flags, false is ignored, so this only runs on a
                // false-to-true change.
                if (!value || _gp290V2Enabled == value) {
                    return;
                }

                _gp290V2Enabled = value;
                OnPropertyChanged("Gp290V2Enabled");
                SaveMmfDeviceConfig();
                var cooperation = _syvatiaLinkCooperation;
                if (cooperation != null && cooperation.IsReady) {
                    cooperation.SetGp290V2SwitchState(value ? 1 : 0);
                }
            }
        }

        public bool Max01V2Enabled {
            get { return _max01V2Enabled; }
            set {
                if (!value || _max01V2Enabled == value) {
                    return;
                }

                _max01V2Enabled = value;
                OnPropertyChanged("Max01V2Enabled");
                SaveMmfDeviceConfig();
                var cooperation = _syvatiaLinkCooperation;
                if (cooperation != null && cooperation.IsReady) {
                    cooperation.SetMax01V2SwitchState(value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Computed on each read from _csdV2Enabled, with no backing field.
        /// </summary>
        public string CsdV2Status {
            get { return _csdV2Enabled ? "NOT IMPLEMENTED" : "DISABLED"; }
        }

        /// <summary>
        /// Called by SimHub for each data update. It only copies snapshots taken under _dataLock
        /// into properties; all HID I/O happens on timer threads, so this stays free of device
        /// waits.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data) {
            Update300GtData(pluginManager);
            UpdateMax01Data(pluginManager);
            UpdateMax01V2Data(pluginManager);
            Update310ApexData(pluginManager);
            UpdateGp290V2Data(pluginManager);
            UpdateWheel280FrData(pluginManager);
            UpdateHaoData(pluginManager);
        }

        public void End(PluginManager pluginManager) {
            // Set first so every timer callback, disconnect handler and CSD Nano open that checks
            // IsStopping returns early while teardown proceeds.
            Interlocked.Exchange(ref _isStopping, 1);

            // Timer.Dispose without a wait handle does not wait for a callback already running, so
            // a tick can still be finishing; the repeated IsStopping checks inside the tick limit
            // what it does after this point.
            if (_syvatiaLinkHeartbeatTimer != null) {
                _syvatiaLinkHeartbeatTimer.Dispose();
                _syvatiaLinkHeartbeatTimer = null;
            }

            if (_syvatiaLinkTimer != null) {
                _syvatiaLinkTimer.Dispose();
                _syvatiaLinkTimer = null;
            }

            // Display services are released while the cooperation object still exists; these calls
            // run without _syvatiaLinkLock.
            ReleaseAllCsdNanoRuntimes("plugin end");
            ReleaseHyperpoleDisplayService();
            ReleaseMax01V2DisplayService();
            ReleaseGp290V2DisplayService();
            ReleaseApex310DisplayService();
            ReleaseGt300DisplayService();
            ReleaseCsdWideDisplayService();
            // The watcher is disposed before the HID timers, so no further presence callbacks
            // queue new link ticks during the rest of teardown.
            if (_usbDeviceWatcher != null) {
                _usbDeviceWatcher.Dispose();
                _usbDeviceWatcher = null;
            }
            if (_scanTimer != null) {
                _scanTimer.Dispose();
                _scanTimer = null;
            }

            if (_hidDataTimer != null) {
                _hidDataTimer.Dispose();
                _hidDataTimer = null;
            }

            if (_syvatiaLinkCooperation != null) {
                _syvatiaLinkCooperation.Dispose();
                _syvatiaLinkCooperation = null;
            }

            // Every HID handle is disposed, including the 280 FR writer declared with the other
            // 280 FR members.
            _gt300Reader.Dispose();
            _gt300Writer.Dispose();
            _max01Reader.Dispose();
            _max01Writer.Dispose();
            _max01V2Writer.Dispose();
            _max01V2Reader.Dispose();
            _gp290V2Writer.Dispose();
            _gp290V2Reader.Dispose();
            _gp290Reader.Dispose();
            _gp290Writer.Dispose();
            _pw1Reader.Dispose();
            _pw1Writer.Dispose();
            _apex310Reader.Dispose();
            _apex310Writer.Dispose();
            _haoReader.Dispose();
            _haoWriter.Dispose();
            _csdReader.Dispose();
            _wheel280FrReader.Dispose();
            _wheel280FrWriter.Dispose();
        }

        /// <summary>
        /// Timers begin on thread-pool threads while Init is still running. The scan and HID timers
        /// first fire after one second, the heartbeat fires at once, and the link tick starts after
        /// one second.
        /// </summary>
        public void Init(PluginManager pluginManager) {
            Logging.Current.Info("Starting Syvatia Plugin");

            // Scan tick every 1000 ms: opens lost handles, queries band-switch modes, reloads the
            // MAX01 JSON if changed and refreshes connection statuses.
            _scanTimer = new Timer(ScanTimerCallback, null, 1000, 1000);
            // 30 ms period for band reads; HidDataTimerCallback skips a tick if the previous one
            // is still running.
            _hidDataTimer = new Timer(HidDataTimerCallback, null, 1000, 30);

            // Loads the MMF flags before cooperation opens, so the first switch writes and
            // restores use the persisted values.
            LoadMmfDeviceConfig();
            InitSyvatiaLinkCooperation();
            // Due time 0 makes the first heartbeat fire immediately, then every 500 ms,
            // independent of the link tick.
            _syvatiaLinkHeartbeatTimer = new Timer(SyvatiaLinkHeartbeatTimerCallback, null, 0, 500);
            // Records the initial CSD Nano presence before the first link tick.
            InitUsbDeviceWatcher();
            // 100 ms cooperation tick, first fired after one second.
            _syvatiaLinkTimer = new Timer(SyvatiaLinkTimerCallback, null, 1000, 100);
            // Runs outside _syvatiaLinkLock, before the first link tick is due, to set the initial
            // per-device statuses.
            ApplyMmfDeviceEnabled();

            // Properties are registered with defaults; DataUpdate overwrites each of them on every
            // update.
            pluginManager.AddProperty("Syvatia.300GT.BandLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.300GT.BandMiddle", GetType(), 0);
            pluginManager.AddProperty("Syvatia.300GT.BandRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.300GT.CurrentPopupLeftText", GetType(), "");
            pluginManager.AddProperty("Syvatia.300GT.CurrentPopupRightText", GetType(), "");
            pluginManager.AddProperty("Syvatia.300GT.EncoderRemapEnable", GetType(), 0);

            pluginManager.AddProperty("Syvatia.310APEX.BandLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.310APEX.BandRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.310APEX.CurrentPopupLeftText", GetType(), "");
            pluginManager.AddProperty("Syvatia.310APEX.CurrentPopupRightText", GetType(), "");
            pluginManager.AddProperty("Syvatia.310APEX.EncoderRemapEnable", GetType(), 0);

            pluginManager.AddProperty("Syvatia.H.AO.BandLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.H.AO.BandRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.H.AO.EncoderRemapEnable", GetType(), 0);

            pluginManager.AddProperty("Syvatia.MAX01.BandUpLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01.BandUpRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01.BandDownLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01.BandDownRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01.CurrentPopupLeftText", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01.CurrentPopupRightText", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01.EncoderRemapEnable", GetType(), 0);

            pluginManager.AddProperty("Syvatia.MAX01R.BandUpLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01R.BandUpRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01R.BandDownLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01R.BandDownRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.MAX01R.CurrentPopupLeftText", GetType(), "");
            pluginManager.AddProperty("Syvatia.MAX01R.CurrentPopupRightText", GetType(), "");
            pluginManager.AddProperty("Syvatia.MAX01R.EncoderRemapEnable", GetType(), 0);

            pluginManager.AddProperty("Syvatia.290GPX.BandLeft", GetType(), 0);
            pluginManager.AddProperty("Syvatia.290GPX.BandMiddle", GetType(), 0);
            pluginManager.AddProperty("Syvatia.290GPX.BandRight", GetType(), 0);
            pluginManager.AddProperty("Syvatia.290GPX.CurrentPopupLeftText", GetType(), "");
            pluginManager.AddProperty("Syvatia.290GPX.CurrentPopupRightText", GetType(), "");
            pluginManager.AddProperty("Syvatia.290GPX.EncoderRemapEnable", GetType(), 0);

            // Registered with 0 and immediately set to the version string.
            pluginManager.AddProperty("Syvatia.Plugin.Version", GetType(), 0);
            pluginManager.SetPropertyValue("Syvatia.Plugin.Version", GetType(), version);

            // Reads 12 left/right pairs keyed "band1 l" to "band12 r". Any failure, such as a
            // missing file or bad JSON, falls into the catch, which overwrites the file with empty
            // texts.
            try {
                JObject json = JObject.Parse(File.ReadAllText(Max01ConfigPath));
                for (int i = 1; i < 13; i++) {
                    _max01Popup[(i - 1) * 2] = (string)json["band" + i + " l"];
                    _max01Popup[(i - 1) * 2 + 1] = (string)json["band" + i + " r"];
                }
                // Recorded only on success. After the catch writes a default file, the stored time
                // still differs from the file on disk, so the first scan tick reloads the new
                // file.
                _max01ConfigLastTime = File.GetLastWriteTime(Max01ConfigPath);
            } catch {
                // The in-memory popup list keeps its null entries here; only the file gets the
                // empty strings.
                JObject json = new JObject();
                for (int i = 1; i < 13; i++) {
                    json["band" + i + " l"] = "";
                    json["band" + i + " r"] = "";
                }
                File.WriteAllText(Max01ConfigPath, json.ToString());
                Logging.Current.Info("Create default Max01 Config file");
            }

            // These loaders return quietly when their file is missing and write no default file.
            LoadGt300Config();
            LoadMax01V2Config();
            LoadApex310Config();
            LoadGp290V2Config();
            // Registers the 280 FR properties and loads its popup texts.
            InitWheel280FrRotary(pluginManager);
        }

        /// <summary>
        /// All config paths are relative, so they resolve against the process current directory, as
        /// the log messages show.
        /// </summary>
        public const string Max01ConfigPath = "Syvatia.Plugin.Max01.json";
        public const string Max01V2ConfigPath = "Syvatia.Plugin.MAX01V2.json";
        public const string Gt300ConfigPath = "Syvatia.Plugin.300GT.json";
        public const string Apex310ConfigPath = "Syvatia.Plugin.310APEX.json";
        public const string Gp290V2ConfigPath = "Syvatia.Plugin.290GPX.json";
        public const string MmfDeviceConfigPath = "Syvatia.Plugin.MMFDevice.json";
        /// <summary>
        /// With this true, exclusive evaluates to false for every CSD Nano switch write, so
        /// enabling one device never asks for the others to be turned off.
        /// </summary>
        private const bool AllowMultipleCsdNanoActiveDevices = true;

        /// <summary>
        /// Missing keys get defaults: HyperPole on, everything else off, and the JPEG values at
        /// 38912, 80 and 20. A parse or cast error resets every field to the defaults, clears the
        /// device states and writes a fresh file.
        /// </summary>
        private void LoadMmfDeviceConfig() {
            try {
                JObject json = JObject.Parse(File.ReadAllText(MmfDeviceConfigPath));
                // True when any of the three forced flags is missing or not true in the file.
                // Example: Gp290V2Enabled false sets it, and the save below rewrites the file with
                // true.
                bool rewriteForcedFlags = json.Value<bool?>("Gp290V2Enabled") != true
                    || json.Value<bool?>("Max01V2Enabled") != true
                    || json.Value<bool?>("CsdWideEnabled") != true;
                // HyperPole is the only flag that defaults to on when its key is absent.
                _hyperpoleEnabled = json["HyperPoleEnabled"] == null || (bool)json["HyperPoleEnabled"];
                _hyperpolePartialDrawEnabled = json["HyperPolePartialDrawEnabled"] != null && (bool)json["HyperPolePartialDrawEnabled"];
                _csdNanoReverseDisplayEnabled = json["CsdNanoReverseDisplayEnabled"] != null && (bool)json["CsdNanoReverseDisplayEnabled"];
                // Loaded values are clamped the same way as the property setters, so 0 in the file
                // becomes 1.
                _csdNanoMaxJpegBytes = json["CsdNanoMaxJpegBytes"] != null
                    ? Math.Max(1, Math.Min(81920, (int)json["CsdNanoMaxJpegBytes"]))
                    : 38912;
                _csdNanoJpegQuality = json["CsdNanoJpegQuality"] != null ? Math.Max(1, Math.Min(100, (int)json["CsdNanoJpegQuality"])) : 80;
                _csdNanoFrameRateFps = json["CsdNanoFrameRateFps"] != null ? Math.Max(1, Math.Min(24, (int)json["CsdNanoFrameRateFps"])) : 20;
                _csdV2Enabled = json["CsdV2Enabled"] != null && (bool)json["CsdV2Enabled"];
                // These three are forced on whatever the file says.
                _gp290V2Enabled = true;
                _max01V2Enabled = true;
                _apex310Enabled = json["Apex310Enabled"] != null && (bool)json["Apex310Enabled"];
                _gt300Enabled = json["Gt300Enabled"] != null && (bool)json["Gt300Enabled"];
                _csdWideEnabled = true;
                // A missing key or a non-object value passes null, which leaves both device-state
                // collections empty.
                LoadCsdNanoDeviceStates(json["CsdNanoDeviceStates"] as JObject);
                // Fields were written directly, bypassing the setters, so the bound UI is
                // refreshed here in one pass.
                NotifyMmfDevicePropertiesChanged();
                // Saved only when a forced flag differed, so a file that already matches is not
                // rewritten at every start.
                if (rewriteForcedFlags) {
                    SaveMmfDeviceConfig();
                }
            } catch {
                _hyperpoleEnabled = true;
                _hyperpolePartialDrawEnabled = false;
                _csdNanoReverseDisplayEnabled = false;
                _csdNanoMaxJpegBytes = 38912;
                _csdNanoJpegQuality = 80;
                _csdNanoFrameRateFps = 20;
                _csdV2Enabled = false;
                _gp290V2Enabled = true;
                _max01V2Enabled = true;
                _apex310Enabled = false;
                _gt300Enabled = false;
                _csdWideEnabled = true;
                lock (_csdNanoDeviceStatesLock) {
                    _csdNanoDeviceStates.Clear();
                    _restoredCsdNanoDeviceStates.Clear();
                }
                SaveMmfDeviceConfig();
            }
        }

        /// <summary>
        /// Builds the whole file from the current fields and writes it in one WriteAllText;
        /// failures are logged and swallowed. The flag fields are read without a lock.
        /// </summary>
        private void SaveMmfDeviceConfig() {
            try {
                // Lock order is this lock, then _csdNanoDeviceStatesLock. Callers release the
                // states lock before calling here, so the two locks are never taken in the reverse
                // order.
                lock (_mmfDeviceConfigWriteLock) {
                    Dictionary<string, bool> deviceStates;
                    // The states are copied under their own lock, so JSON building and the file
                    // write do not hold up UI toggles.
                    lock (_csdNanoDeviceStatesLock) {
                        deviceStates = new Dictionary<string, bool>(_csdNanoDeviceStates, StringComparer.Ordinal);
                    }

                    JObject json = new JObject();
                    json["HyperPoleEnabled"] = _hyperpoleEnabled;
                    json["HyperPolePartialDrawEnabled"] = _hyperpolePartialDrawEnabled;
                    json["CsdNanoReverseDisplayEnabled"] = _csdNanoReverseDisplayEnabled;
                    json["CsdNanoMaxJpegBytes"] = _csdNanoMaxJpegBytes;
                    json["CsdNanoJpegQuality"] = _csdNanoJpegQuality;
                    json["CsdNanoFrameRateFps"] = _csdNanoFrameRateFps;
                    json["CsdV2Enabled"] = _csdV2Enabled;
                    json["Gp290V2Enabled"] = _gp290V2Enabled;
                    json["Max01V2Enabled"] = _max01V2Enabled;
                    json["Apex310Enabled"] = _apex310Enabled;
                    json["Gt300Enabled"] = _gt300Enabled;
                    json["CsdWideEnabled"] = _csdWideEnabled;
                    JObject deviceStatesJson = new JObject();
                    foreach (KeyValuePair<string, bool> item in deviceStates) {
                        deviceStatesJson[item.Key] = item.Value;
                    }
                    json["CsdNanoDeviceStates"] = deviceStatesJson;
                    // An existing file is overwritten in place.
                    File.WriteAllText(MmfDeviceConfigPath, json.ToString());
                }
            } catch {
                Logging.Current.Error("Syvatia Plugin MMFDevice Settings file - Cannot create or write settings file: " + Environment.CurrentDirectory + "\\" + MmfDeviceConfigPath);
            }
        }

        /// <summary>
        /// Keys are normalized, and entries whose value does not parse as a bool are skipped. If
        /// two keys normalize to the same id, the later one wins. The restored set is emptied, so
        /// every device gets its stored state pushed again.
        /// </summary>
        private void LoadCsdNanoDeviceStates(JObject deviceStatesJson) {
            lock (_csdNanoDeviceStatesLock) {
                _csdNanoDeviceStates.Clear();
                _restoredCsdNanoDeviceStates.Clear();
                if (deviceStatesJson == null) {
                    return;
                }

                foreach (JProperty property in deviceStatesJson.Properties()) {
                    string normalizedDeviceId = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(property.Name);
                    bool enabled;
                    // A JSON boolean turns into True or False through ToString, which
                    // bool.TryParse accepts; an empty normalized id is dropped.
                    if (!string.IsNullOrWhiteSpace(normalizedDeviceId) && bool.TryParse(property.Value.ToString(), out enabled)) {
                        _csdNanoDeviceStates[normalizedDeviceId] = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Raises change events for every MMF-related bound property, so the UI picks up values
        /// that were set without going through the setters.
        /// </summary>
        private void NotifyMmfDevicePropertiesChanged() {
            OnPropertyChanged("ShowMmfDevicePage");
            OnPropertyChanged("ShowCsdNanoReverseDisplaySetting");
            OnPropertyChanged("HyperPoleEnabled");
            OnPropertyChanged("HyperPolePartialDrawEnabled");
            OnPropertyChanged("CsdNanoReverseDisplayEnabled");
            OnPropertyChanged("CsdNanoMaxJpegBytes");
            OnPropertyChanged("CsdNanoJpegQuality");
            OnPropertyChanged("CsdNanoFrameRateFps");
            OnPropertyChanged("Apex310Enabled");
            OnPropertyChanged("Apex310MmfStatus");
            OnPropertyChanged("Gt300Enabled");
            OnPropertyChanged("Gt300MmfStatus");
            OnPropertyChanged("CsdWideEnabled");
            OnPropertyChanged("CsdWideStatus");
            OnPropertyChanged("CsdV2Enabled");
            OnPropertyChanged("Gp290V2Enabled");
            OnPropertyChanged("Max01V2Enabled");
            OnPropertyChanged("CsdNanoStatus");
            OnPropertyChanged("CsdV2Status");
            OnPropertyChanged("Gp290V2Status");
            OnPropertyChanged("Max01V2Status");
        }

        /// <summary>
        /// Only stops services and sets statuses; services are created later by the link tick once
        /// switches allow it.
        /// </summary>
        private void ApplyMmfDeviceEnabled() {
            // With the page off, every service and CSD Nano runtime is released and each row shows
            // PAGE DISABLED, whatever its own switch says.
            if (!_showMmfDevicePage) {
                ReleaseHyperpoleDisplayService();
                ReleaseMax01V2DisplayService();
                ReleaseGp290V2DisplayService();
                ReleaseAllCsdNanoRuntimes("MMFDevice page disabled");
                ReleaseApex310DisplayService();
                ReleaseGt300DisplayService();
                ReleaseCsdWideDisplayService();
                ClearCsdNanoDeviceItems();
                HyperPoleStatus = "PAGE DISABLED";
                Max01V2Status = "PAGE DISABLED";
                Gp290V2Status = "PAGE DISABLED";
                CsdNanoStatus = "PAGE DISABLED";
                Apex310MmfStatus = "PAGE DISABLED";
                Gt300MmfStatus = "PAGE DISABLED";
                CsdWideStatus = "PAGE DISABLED";
                Logging.Current.Info("MMFDevice page disabled, all MMF devices stopped");
                return;
            }

            // Hidden takes precedence over disabled; in both cases the service is released.
            if (!ShowHyperPoleMmfDevice) {
                ReleaseHyperpoleDisplayService();
                HyperPoleStatus = "HIDDEN";
            } else if (!_hyperpoleEnabled) {
                ReleaseHyperpoleDisplayService();
                HyperPoleStatus = "DISABLED";
                Logging.Current.Info("HyperPole display forwarding disabled");
            } else {
                HyperPoleStatus = "WAIT DEVICE";
            }

            if (!ShowMax01V2MmfDevice) {
                ReleaseMax01V2DisplayService();
                Max01V2Status = "HIDDEN";
            } else if (!_max01V2Enabled) {
                ReleaseMax01V2DisplayService();
                Max01V2Status = "DISABLED";
                Logging.Current.Info("MAX 01R display forwarding disabled");
            } else {
                Max01V2Status = "WAIT DEVICE";
            }

            if (!ShowGp290V2MmfDevice) {
                ReleaseGp290V2DisplayService();
                Gp290V2Status = "HIDDEN";
            } else if (!_gp290V2Enabled) {
                ReleaseGp290V2DisplayService();
                Gp290V2Status = "DISABLED";
                Logging.Current.Info("290 GPX display forwarding disabled");
            } else {
                Gp290V2Status = "WAIT DEVICE";
            }

            // Reflects the number of rows currently in the collection; the link tick later
            // replaces this with an enabled count.
            CsdNanoStatus = _csdNanoDevices.Count > 0 ? _csdNanoDevices.Count + " DEVICE(S)" : "WAIT DEVICE";
            // The 310 APEX and 300 GT rows are only handled for the hidden case here; their
            // enabled state is resolved on the link tick.
            if (!ShowApex310MmfDevice) {
                ReleaseApex310DisplayService();
                Apex310MmfStatus = "HIDDEN";
            }
            if (!ShowGt300MmfDevice) {
                ReleaseGt300DisplayService();
                Gt300MmfStatus = "HIDDEN";
            }
            if (!ShowCsdWideMmfDevice) {
                ReleaseCsdWideDisplayService();
                CsdWideStatus = "HIDDEN";
            } else if (!_csdWideEnabled) {
                ReleaseCsdWideDisplayService();
                CsdWideStatus = "DISABLED";
            } else {
                CsdWideStatus = "WAIT DEVICE";
            }
        }

        /// <summary>
        /// The cooperation object is kept even when Open fails, so the heartbeat and the link tick
        /// can retry Open later.
        /// </summary>
        private void InitSyvatiaLinkCooperation() {
            try {
                _syvatiaLinkCooperation = new SyvatiaSimhubPluginCooperation();
                // False means the shared memory could not be opened yet; this is logged as
                // waiting, not as an error.
                if (!_syvatiaLinkCooperation.Open()) {
                    Logging.Current.Info("Syvatia SimHub cooperation waiting for shared memory");
                    return;
                }

                _syvatiaLinkCooperation.UpdateSimhubHeartbeat();
                Logging.Current.Info("Syvatia SimHub cooperation opened");
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia SimHub cooperation init failed: " + ex);
            }
        }

        /// <summary>
        /// This timer does not take _syvatiaLinkLock. The heartbeat therefore keeps running every
        /// 500 ms even while a cooperation tick is blocked in a slow USB open.
        /// </summary>
        private void SyvatiaLinkHeartbeatTimerCallback(object state) {
            if (IsStopping) {
                return;
            }

            try {
                var cooperation = _syvatiaLinkCooperation;
                // Open is only tried when the object is not ready; a failed open skips this beat,
                // and the next beat 500 ms later tries again.
                if (cooperation == null || !cooperation.IsReady && !cooperation.Open()) {
                    return;
                }

                cooperation.UpdateSimhubHeartbeat();
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia SimHub cooperation heartbeat failed: " + ex.Message);
            }
        }

        /// <summary>
        /// One link tick handles CSD X directly, then every cooperation-arbitrated device, all
        /// under _syvatiaLinkLock.
        /// </summary>
        private void SyvatiaLinkTimerCallback(object state) {
            if (IsStopping) {
                return;
            }

            // TryEnter means a tick that finds the previous tick, a disconnect handler or a
            // settings push still holding the lock is simply skipped.
            if (!Monitor.TryEnter(_syvatiaLinkLock)) {
                return;
            }

            try {
                // Checked again after entering, since End may have set the flag between the first
                // check and the lock.
                if (IsStopping) {
                    return;
                }

                // CSD X is handled before, and independent of, the cooperation object, so it works
                // even when shared memory never opens.
                HandleCsdWideDirect(DateTime.UtcNow);
                HandleSyvatiaLinkCooperation();
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia SimHub cooperation timer failed: " + ex);
            } finally {
                Monitor.Exit(_syvatiaLinkLock);
            }
        }

        /// <summary>
        /// Order per tick: open cooperation if needed, register CSD Nano devices, read their
        /// switches, sync runtimes and rows, acquire or release each runtime, then the other device
        /// handlers. IsStopping is rechecked after each possibly slow step.
        /// </summary>
        private void HandleSyvatiaLinkCooperation() {
            if (IsStopping) {
                return;
            }

            SyvatiaSimhubPluginCooperation cooperation = _syvatiaLinkCooperation;
            if (cooperation == null) {
                return;
            }

            // If shared memory cannot be opened, nothing else in the cooperation path runs this
            // tick, including the HyperPole, MAX 01R, 290 GPX, 310 APEX and 300 GT handlers.
            if (!cooperation.IsReady && !cooperation.Open()) {
                return;
            }

            if (IsStopping) {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Runs at most once per second, unless a USB presence change has reset the deadline to
            // MinValue.
            RegisterConnectedCsdNanoDevicesIfNeeded(cooperation, now);
            if (IsStopping) {
                return;
            }

            // The switches are read even when the CSD Nano row is hidden, though only the visible
            // path uses them.
            IReadOnlyList<SyvatiaSimhubPluginCooperation.SwitchState> switches = cooperation.ReadCsdNanoSwitches();
            if (IsStopping) {
                return;
            }

            // Hidden or page-off drops every CSD Nano runtime and row but still gives the other
            // devices their tick before returning.
            if (!_showMmfDevicePage || !ShowCsdNanoMmfDevice) {
                ReleaseAllCsdNanoRuntimes(_showMmfDevicePage ? "CSD Nano MMF row hidden" : "MMFDevice page disabled");
                ClearCsdNanoDeviceItems();
                CsdNanoStatus = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                // These calls repeat the device handling at the end of the method, so the other
                // devices keep running while CSD Nano is hidden.
                HandleHyperpoleCooperation(cooperation, now);
                HandleMax01V2Cooperation(cooperation, now);
                HandleGp290V2Cooperation(cooperation, now);
                HandleApex310Cooperation(cooperation, now);
                HandleGt300Cooperation(cooperation, now);
                return;
            }

            // Creates runtimes for new online ids and releases and removes the ones no longer
            // online before any acquire is attempted.
            SyncCsdNanoDevicesFromSwitches(switches);
            foreach (SyvatiaSimhubPluginCooperation.SwitchState switchState in switches) {
                if (IsStopping) {
                    return;
                }

                // A copy is needed because a foreach variable cannot be passed by ref, and
                // RestoreCsdNanoDeviceState may replace it with the state read back after a write.
                SyvatiaSimhubPluginCooperation.SwitchState stateCopy = switchState;
                if (stateCopy.IsOnline && !string.IsNullOrWhiteSpace(stateCopy.DeviceId)) {
                    CsdNanoRuntime runtime = GetOrCreateCsdNanoRuntime(stateCopy);
                    // False means the desired state is not confirmed in shared memory yet; the
                    // device is skipped this tick and retried on the next.
                    if (!RestoreCsdNanoDeviceState(cooperation, ref stateCopy)) {
                        SetCsdNanoRuntimeStatus(runtime, "RESTORING");
                        continue;
                    }

                    // The stored state and the row are updated only after the restore succeeded,
                    // so the checkbox reflects the confirmed switch.
                    runtime.LastSwitchState = stateCopy;
                    SyncCsdNanoDeviceItem(runtime, stateCopy);
                    // A runtime is opened only when its switch is both enabled and owned by
                    // SimHub; otherwise its service is dropped and the row shows why.
                    if (stateCopy.IsEnabled && stateCopy.IsOwnedBySimhub) {
                        AcquireCsdNanoRuntime(runtime, cooperation);
                    } else {
                        ReleaseCsdNanoRuntime(runtime, "CSD Nano switch not owned by SimHub");
                        SetCsdNanoRuntimeStatus(runtime, stateCopy.IsEnabled ? "WAIT SYVATIA" : "DISABLED");
                    }
                }
            }

            // Runs on the UI thread, because it enumerates the bound collection.
            UpdateCsdNanoSummaryStatus();
            HandleHyperpoleCooperation(cooperation, now);
            HandleMax01V2Cooperation(cooperation, now);
            HandleGp290V2Cooperation(cooperation, now);
            HandleApex310Cooperation(cooperation, now);
            HandleGt300Cooperation(cooperation, now);
        }

        /// <summary>
        /// Once per second the first connected HyperPole is registered. The shared switch is then
        /// reconciled with the local flag; an online, enabled, SimHub-owned switch is required
        /// before a display service is created or reused. A failed connect disposes the service, so
        /// the next tick starts with a fresh one.
        /// </summary>
        private void HandleHyperpoleCooperation(SyvatiaSimhubPluginCooperation cooperation, DateTime now) {
            if (!_showMmfDevicePage || !ShowHyperPoleMmfDevice) {
                ReleaseHyperpoleDisplayService();
                HyperPoleStatus = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                return;
            }

            // Example: with now at 10.0 s the deadline becomes 11.0 s, so ticks at 10.1 to 10.9 s
            // skip enumeration.
            if (now >= _nextHyperpoleRegistrationUtc) {
                _nextHyperpoleRegistrationUtc = now.AddSeconds(1);
                var connectedDevices = MmfRgb565UsbDevice.EnumerateConnectedDevices(MmfRgb565DeviceProfile.Hyperpole);
                // When nothing is connected, null is passed and nothing is registered.
                cooperation.RegisterHyperpoleDevice(connectedDevices.Count > 0 ? connectedDevices[0] : null);
            }

            SyvatiaSimhubPluginCooperation.SwitchState state;
            // No readable switch means the device is not registered in shared memory, so the
            // service is released.
            if (!cooperation.TryReadHyperpoleSwitch(out state)) {
                ReleaseHyperpoleDisplayService();
                HyperPoleStatus = "WAIT DEVICE";
                return;
            }

            // When the other side is alive, the shared switch is authoritative, and the local flag
            // follows it and is saved. When the other side is not alive, the local flag is pushed
            // into shared memory, and this tick stops at RESTORING until the read-back matches.
            if (cooperation.IsSyvatiaLinkAlive()) {
                if (_hyperpoleEnabled != state.IsEnabled) {
                    _hyperpoleEnabled = state.IsEnabled;
                    OnPropertyChanged("HyperPoleEnabled");
                    SaveMmfDeviceConfig();
                }
            } else if (state.IsEnabled != _hyperpoleEnabled) {
                cooperation.SetHyperpoleSwitchState(_hyperpoleEnabled ? 1 : 0);
                HyperPoleStatus = "RESTORING";
                return;
            }

            // Offline is reported first, then disabled, and otherwise the switch is owned by the
            // other side, shown as WAIT SYVATIA.
            if (!state.IsOnline || !state.IsEnabled || !state.IsOwnedBySimhub) {
                ReleaseHyperpoleDisplayService();
                if (!state.IsOnline) {
                    HyperPoleStatus = "WAIT DEVICE";
                } else if (!state.IsEnabled) {
                    HyperPoleStatus = "DISABLED";
                } else {
                    HyperPoleStatus = "WAIT SYVATIA";
                }
                return;
            }

            // A service whose USB is already open only has its partial-draw flag refreshed and
            // frames re-enabled.
            MmfRgb565DisplayService service = _hyperpoleDisplayService;
            if (service != null && service.IsUsbOpen) {
                service.PartialDrawEnabled = _hyperpolePartialDrawEnabled;
                service.CanSendFrames = true;
                HyperPoleStatus = "ENABLED";
                return;
            }

            // A service is created only when none exists; an existing but closed one is
            // reconnected below.
            if (service == null) {
                // Incremented before capture, so the new handler's value is newer than any
                // generation held by earlier handlers.
                _hyperpoleDisplayServiceGeneration++;
                int serviceGeneration = _hyperpoleDisplayServiceGeneration;
                service = new MmfRgb565DisplayService(MmfRgb565DeviceProfile.Hyperpole, null) { PartialDrawEnabled = _hyperpolePartialDrawEnabled };
                // The closure captures the local serviceGeneration, not the field, so each handler
                // keeps the generation of its own service.
                _hyperpoleDisconnectedHandler = delegate {
                    OnHyperpoleDeviceDisconnected(serviceGeneration);
                };
                service.DeviceDisconnected += _hyperpoleDisconnectedHandler;
                _hyperpoleDisplayService = service;
            }

            // Frames are paused during the connect attempt, so nothing is sent before the USB
            // handle is open.
            service.CanSendFrames = false;
            // On failure the whole service is released, not just left closed, which bumps the
            // generation so any late disconnect event from it is ignored.
            if (!service.TryConnectUsb()) {
                ReleaseHyperpoleDisplayService();
                HyperPoleStatus = "RECONNECTING";
                return;
            }

            service.CanSendFrames = true;
            HyperPoleStatus = "ENABLED";
        }

        /// <summary>
        /// Called from the link tick, the disconnect handler, ApplyMmfDeviceEnabled and End; a null
        /// service makes it a no-op.
        /// </summary>
        private void ReleaseHyperpoleDisplayService() {
            MmfRgb565DisplayService service = _hyperpoleDisplayService;
            if (service == null) {
                return;
            }

            // Unsubscribing before Dispose stops a disconnect raised during disposal from reaching
            // the handler and releasing again.
            if (_hyperpoleDisconnectedHandler != null) {
                service.DeviceDisconnected -= _hyperpoleDisconnectedHandler;
            }

            service.CanSendFrames = false;
            service.Dispose();
            _hyperpoleDisplayService = null;
            _hyperpoleDisconnectedHandler = null;
            // The bump invalidates any handler invocation that is already waiting on
            // _syvatiaLinkLock for this service.
            _hyperpoleDisplayServiceGeneration++;
        }

        /// <summary>
        /// Raised from the service's disconnect event on its own thread. It blocks on
        /// _syvatiaLinkLock, so it cannot interleave with a cooperation tick.
        /// </summary>
        private void OnHyperpoleDeviceDisconnected(int serviceGeneration) {
            lock (_syvatiaLinkLock) {
                // A stale generation means this service was already released or replaced, so the
                // event is dropped.
                if (_hyperpoleDisplayServiceGeneration != serviceGeneration) {
                    return;
                }

                ReleaseHyperpoleDisplayService();
                HyperPoleStatus = "RECONNECTING";
            }
        }

        /// <summary>
        /// Same flow as HyperPole, except that the local flag is not consulted: a disabled shared
        /// switch is set back to 1 and the row waits at RESTORING, and the service gets the MAX 01R
        /// brightness callback.
        /// </summary>
        private void HandleMax01V2Cooperation(SyvatiaSimhubPluginCooperation cooperation, DateTime now) {
            if (!_showMmfDevicePage || !ShowMax01V2MmfDevice) {
                ReleaseMax01V2DisplayService();
                Max01V2Status = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                return;
            }

            if (now >= _nextMax01V2RegistrationUtc) {
                _nextMax01V2RegistrationUtc = now.AddSeconds(1);
                var connectedDevices = MmfRgb565UsbDevice.EnumerateConnectedDevices(MmfRgb565DeviceProfile.Max01V2);
                cooperation.RegisterMax01V2Device(connectedDevices.Count > 0 ? connectedDevices[0] : null);
            }

            SyvatiaSimhubPluginCooperation.SwitchState state;
            if (!cooperation.TryReadMax01V2Switch(out state)) {
                ReleaseMax01V2DisplayService();
                Max01V2Status = "WAIT DEVICE";
                return;
            }

            // Any disabled switch is written back to enabled, whichever side disabled it.
            if (!state.IsEnabled) {
                cooperation.SetMax01V2SwitchState(1);
                Max01V2Status = "RESTORING";
                return;
            }

            if (!state.IsOnline || !state.IsEnabled || !state.IsOwnedBySimhub) {
                ReleaseMax01V2DisplayService();
                if (!state.IsOnline) {
                    Max01V2Status = "WAIT DEVICE";
                } else if (!state.IsEnabled) {
                    Max01V2Status = "DISABLED";
                } else {
                    Max01V2Status = "WAIT SYVATIA";
                }
                return;
            }

            MmfRgb565DisplayService service = _max01V2DisplayService;
            if (service != null && service.IsUsbOpen) {
                service.CanSendFrames = true;
                Max01V2Status = "ENABLED";
                return;
            }

            if (service == null) {
                _max01V2DisplayServiceGeneration++;
                int serviceGeneration = _max01V2DisplayServiceGeneration;
                // SendMax01V2Brightness is handed to the service as a callback; it uses TryEnter
                // on the MAX 01R command lock, so a call made while the scan or a sync holds that
                // lock returns false instead of blocking.
                service = new MmfRgb565DisplayService(MmfRgb565DeviceProfile.Max01V2, SendMax01V2Brightness) { PartialDrawEnabled = false };
                _max01V2DisconnectedHandler = delegate {
                    OnMax01V2DeviceDisconnected(serviceGeneration);
                };
                service.DeviceDisconnected += _max01V2DisconnectedHandler;
                _max01V2DisplayService = service;
            }

            service.CanSendFrames = false;
            if (!service.TryConnectUsb()) {
                ReleaseMax01V2DisplayService();
                Max01V2Status = "RECONNECTING";
                return;
            }

            service.CanSendFrames = true;
            Max01V2Status = "ENABLED";
        }

        private void ReleaseMax01V2DisplayService() {
            MmfRgb565DisplayService service = _max01V2DisplayService;
            if (service == null) {
                return;
            }

            if (_max01V2DisconnectedHandler != null) {
                service.DeviceDisconnected -= _max01V2DisconnectedHandler;
            }

            service.CanSendFrames = false;
            service.Dispose();
            _max01V2DisplayService = null;
            _max01V2DisconnectedHandler = null;
            _max01V2DisplayServiceGeneration++;
        }

        /// <summary>
        /// Same generation check as the HyperPole handler: only events from the current service
        /// release it.
        /// </summary>
        private void OnMax01V2DeviceDisconnected(int serviceGeneration) {
            lock (_syvatiaLinkLock) {
                if (_max01V2DisplayServiceGeneration != serviceGeneration) {
                    return;
                }

                ReleaseMax01V2DisplayService();
                Max01V2Status = "RECONNECTING";
            }
        }

        /// <summary>
        /// Mirrors HandleMax01V2Cooperation with the 290 GPX profile, switch and brightness
        /// callback.
        /// </summary>
        private void HandleGp290V2Cooperation(SyvatiaSimhubPluginCooperation cooperation, DateTime now) {
            if (!_showMmfDevicePage || !ShowGp290V2MmfDevice) {
                ReleaseGp290V2DisplayService();
                Gp290V2Status = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                return;
            }

            if (now >= _nextGp290V2RegistrationUtc) {
                _nextGp290V2RegistrationUtc = now.AddSeconds(1);
                var connectedDevices = MmfRgb565UsbDevice.EnumerateConnectedDevices(MmfRgb565DeviceProfile.Gp290V2);
                cooperation.RegisterGp290V2Device(connectedDevices.Count > 0 ? connectedDevices[0] : null);
            }

            SyvatiaSimhubPluginCooperation.SwitchState state;
            if (!cooperation.TryReadGp290V2Switch(out state)) {
                ReleaseGp290V2DisplayService();
                Gp290V2Status = "WAIT DEVICE";
                return;
            }

            // As for the MAX 01R, a disabled shared switch is forced back to enabled.
            if (!state.IsEnabled) {
                cooperation.SetGp290V2SwitchState(1);
                Gp290V2Status = "RESTORING";
                return;
            }

            if (!state.IsOnline || !state.IsEnabled || !state.IsOwnedBySimhub) {
                ReleaseGp290V2DisplayService();
                if (!state.IsOnline) {
                    Gp290V2Status = "WAIT DEVICE";
                } else if (!state.IsEnabled) {
                    Gp290V2Status = "DISABLED";
                } else {
                    Gp290V2Status = "WAIT SYVATIA";
                }
                return;
            }

            MmfRgb565DisplayService service = _gp290V2DisplayService;
            if (service != null && service.IsUsbOpen) {
                service.CanSendFrames = true;
                Gp290V2Status = "ENABLED";
                return;
            }

            if (service == null) {
                _gp290V2DisplayServiceGeneration++;
                int serviceGeneration = _gp290V2DisplayServiceGeneration;
                service = new MmfRgb565DisplayService(MmfRgb565DeviceProfile.Gp290V2, SendGp290V2Brightness) { PartialDrawEnabled = false };
                _gp290V2DisconnectedHandler = delegate {
                    OnGp290V2DeviceDisconnected(serviceGeneration);
                };
                service.DeviceDisconnected += _gp290V2DisconnectedHandler;
                _gp290V2DisplayService = service;
            }

            service.CanSendFrames = false;
            if (!service.TryConnectUsb()) {
                ReleaseGp290V2DisplayService();
                Gp290V2Status = "RECONNECTING";
                return;
            }

            service.CanSendFrames = true;
            Gp290V2Status = "ENABLED";
        }

        private void ReleaseGp290V2DisplayService() {
            MmfRgb565DisplayService service = _gp290V2DisplayService;
            if (service == null) {
                return;
            }

            if (_gp290V2DisconnectedHandler != null) {
                service.DeviceDisconnected -= _gp290V2DisconnectedHandler;
            }

            service.CanSendFrames = false;
            service.Dispose();
            _gp290V2DisplayService = null;
            _gp290V2DisconnectedHandler = null;
            _gp290V2DisplayServiceGeneration++;
        }

        private void OnGp290V2DeviceDisconnected(int serviceGeneration) {
            lock (_syvatiaLinkLock) {
                if (_gp290V2DisplayServiceGeneration != serviceGeneration) {
                    return;
                }

                ReleaseGp290V2DisplayService();
                Gp290V2Status = "RECONNECTING";
            }
        }

        /// <summary>
        /// Reconciles the 310 APEX switch the same way as HyperPole, with local-flag authority when
        /// the other side is not alive. It forwards JPEG frames with the shared CSD Nano JPEG
        /// settings and has no disconnect handler or generation counter.
        /// </summary>
        private void HandleApex310Cooperation(SyvatiaSimhubPluginCooperation cooperation, DateTime now) {
            if (!_showMmfDevicePage || !ShowApex310MmfDevice) {
                ReleaseApex310DisplayService();
                Apex310MmfStatus = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                return;
            }

            if (now >= _nextApex310RegistrationUtc) {
                _nextApex310RegistrationUtc = now.AddSeconds(1);
                // Only presence counts here; the registration uses the profile's fixed DeviceKey
                // and name, not the enumerated device info.
                bool present = MmfJpegDevice.EnumerateConnectedDevices(MmfJpegDeviceProfile.Apex310).Count > 0;
                cooperation.RegisterApex310Device(present
                    ? new MmfJpegUsbDevice.ConnectedDeviceInfo { DeviceId = MmfJpegDeviceProfile.Apex310.DeviceKey, DeviceName = "310 APEX" }
                    : null);
                // An absent device drops the service immediately, without waiting for the switch
                // to go offline.
                if (!present) {
                    ReleaseApex310DisplayService();
                }
            }

            SyvatiaSimhubPluginCooperation.SwitchState state;
            if (!cooperation.TryReadApex310Switch(out state)) {
                ReleaseApex310DisplayService();
                Apex310MmfStatus = "WAIT DEVICE";
                return;
            }

            // Same authority rule as HyperPole: alive means shared memory wins; otherwise the
            // local flag is written back and the tick stops at RESTORING.
            if (cooperation.IsSyvatiaLinkAlive()) {
                if (_apex310Enabled != state.IsEnabled) {
                    _apex310Enabled = state.IsEnabled;
                    OnPropertyChanged("Apex310Enabled");
                    SaveMmfDeviceConfig();
                }
            } else if (state.IsEnabled != _apex310Enabled) {
                cooperation.SetApex310SwitchState(_apex310Enabled ? 1 : 0);
                Apex310MmfStatus = "RESTORING";
                return;
            }

            if (!state.IsOnline || !state.IsEnabled || !state.IsOwnedBySimhub) {
                ReleaseApex310DisplayService();
                // An online device that is not owned by SimHub reports WAIT SYVATIA if it is
                // enabled, and DISABLED otherwise.
                Apex310MmfStatus = !state.IsOnline ? "WAIT DEVICE" : state.IsEnabled ? "WAIT SYVATIA" : "DISABLED";
                return;
            }

            // The service is created with the current shared JPEG settings; ApplyCsdNanoSettings
            // below keeps it in step with later changes.
            if (_apex310DisplayService == null) {
                _apex310DisplayService = new MmfJpegDisplayService(
                    MmfJpegDeviceProfile.Apex310.DeviceKey,
                    "310 APEX",
                    _csdNanoMaxJpegBytes,
                    _csdNanoJpegQuality,
                    _csdNanoFrameRateFps,
                    _csdNanoReverseDisplayEnabled,
                    MmfJpegDeviceProfile.Apex310);
            }

            // Each tick that reaches here reapplies the settings and calls TryConnectUsb again,
            // with CanSendFrames off for the duration of the call.
            ApplyCsdNanoSettings(_apex310DisplayService);
            _apex310DisplayService.CanSendFrames = false;
            if (!_apex310DisplayService.TryConnectUsb()) {
                ReleaseApex310DisplayService();
                Apex310MmfStatus = "RECONNECTING";
                return;
            }

            _apex310DisplayService.CanSendFrames = true;
            Apex310MmfStatus = "ENABLED";
        }

        /// <summary>
        /// No event handler is attached to JPEG services of this kind, so release is just dispose
        /// and null.
        /// </summary>
        private void ReleaseApex310DisplayService() {
            if (_apex310DisplayService == null) {
                return;
            }

            _apex310DisplayService.Dispose();
            _apex310DisplayService = null;
        }

        /// <summary>
        /// Same as HandleApex310Cooperation with the 300 GT profile, key, name, switch and enabled
        /// flag.
        /// </summary>
        private void HandleGt300Cooperation(SyvatiaSimhubPluginCooperation cooperation, DateTime now) {
            if (!_showMmfDevicePage || !ShowGt300MmfDevice) {
                ReleaseGt300DisplayService();
                Gt300MmfStatus = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                return;
            }

            if (now >= _nextGt300RegistrationUtc) {
                _nextGt300RegistrationUtc = now.AddSeconds(1);
                // As for the 310 APEX, only presence is registered, and absence releases the
                // service at once.
                bool present = MmfJpegDevice.EnumerateConnectedDevices(MmfJpegDeviceProfile.Gt300).Count > 0;
                cooperation.RegisterGt300Device(present
                    ? new MmfJpegUsbDevice.ConnectedDeviceInfo { DeviceId = MmfJpegDeviceProfile.Gt300.DeviceKey, DeviceName = "300 GT" }
                    : null);
                if (!present) {
                    ReleaseGt300DisplayService();
                }
            }

            SyvatiaSimhubPluginCooperation.SwitchState state;
            if (!cooperation.TryReadGt300Switch(out state)) {
                ReleaseGt300DisplayService();
                Gt300MmfStatus = "WAIT DEVICE";
                return;
            }

            if (cooperation.IsSyvatiaLinkAlive()) {
                if (_gt300Enabled != state.IsEnabled) {
                    _gt300Enabled = state.IsEnabled;
                    OnPropertyChanged("Gt300Enabled");
                    SaveMmfDeviceConfig();
                }
            } else if (state.IsEnabled != _gt300Enabled) {
                cooperation.SetGt300SwitchState(_gt300Enabled ? 1 : 0);
                Gt300MmfStatus = "RESTORING";
                return;
            }

            if (!state.IsOnline || !state.IsEnabled || !state.IsOwnedBySimhub) {
                ReleaseGt300DisplayService();
                Gt300MmfStatus = !state.IsOnline ? "WAIT DEVICE" : state.IsEnabled ? "WAIT SYVATIA" : "DISABLED";
                return;
            }

            if (_gt300DisplayService == null) {
                _gt300DisplayService = new MmfJpegDisplayService(
                    MmfJpegDeviceProfile.Gt300.DeviceKey,
                    "300 GT",
                    _csdNanoMaxJpegBytes,
                    _csdNanoJpegQuality,
                    _csdNanoFrameRateFps,
                    _csdNanoReverseDisplayEnabled,
                    MmfJpegDeviceProfile.Gt300);
            }

            ApplyCsdNanoSettings(_gt300DisplayService);
            _gt300DisplayService.CanSendFrames = false;
            if (!_gt300DisplayService.TryConnectUsb()) {
                ReleaseGt300DisplayService();
                Gt300MmfStatus = "RECONNECTING";
                return;
            }

            _gt300DisplayService.CanSendFrames = true;
            Gt300MmfStatus = "ENABLED";
        }

        private void ReleaseGt300DisplayService() {
            if (_gt300DisplayService == null) {
                return;
            }

            _gt300DisplayService.Dispose();
            _gt300DisplayService = null;
        }

        /// <summary>
        /// CSD X is driven directly over USB, without the cooperation switch. It needs the page and
        /// row shown and the flag enabled, reuses an open service that is sending frames, and
        /// otherwise reconnects with a backoff chosen by the open result.
        /// </summary>
        private void HandleCsdWideDirect(DateTime now) {
            if (IsStopping) {
                return;
            }

            if (!_showMmfDevicePage || !ShowCsdWideMmfDevice) {
                ReleaseCsdWideDisplayService();
                CsdWideStatus = _showMmfDevicePage ? "HIDDEN" : "PAGE DISABLED";
                return;
            }

            // Clearing the deadline means re-enabling tries to connect on the very next tick.
            if (!_csdWideEnabled) {
                ReleaseCsdWideDisplayService();
                _nextCsdWideConnectAttemptUtc = DateTime.MinValue;
                CsdWideStatus = "DISABLED";
                return;
            }

            CsdWideDisplayService service = _csdWideDisplayService;
            // An open service with frames paused does not count as healthy and falls through to
            // the reconnect path.
            if (service != null && service.IsUsbOpen && service.CanSendFrames) {
                service.CanSendFrames = true;
                CsdWideStatus = "ENABLED";
                return;
            }

            // Still inside the backoff window, so the status stays as it was set at the last
            // failure.
            if (now < _nextCsdWideConnectAttemptUtc) {
                return;
            }

            try {
                if (service == null) {
                    _csdWideDisplayServiceGeneration++;
                    int serviceGeneration = _csdWideDisplayServiceGeneration;
                    service = new CsdWideDisplayService();
                    _csdWideDisconnectedHandler = delegate { OnCsdWideDisconnected(serviceGeneration); };
                    service.DeviceDisconnected += _csdWideDisconnectedHandler;
                    _csdWideDisplayService = service;
                }

                // Frames stay paused until TryConnectUsb succeeds.
                service.CanSendFrames = false;
                if (!service.TryConnectUsb()) {
                    CsdWideResult result = service.LastOpenResult;
                    // An absent device is retried every second without logging; other results wait
                    // 2.5 s and log at most once per 2 s.
                    if (result == CsdWideResult.DeviceNotFound) {
                        CsdWideStatus = "WAIT DEVICE";
                        _nextCsdWideConnectAttemptUtc = now.AddSeconds(1);
                    } else {
                        CsdWideStatus = "RECONNECTING";
                        _nextCsdWideConnectAttemptUtc = now.AddMilliseconds(2500);
                        LogCsdWideError("CSD X connection failed: result=" + result
                            + (string.IsNullOrWhiteSpace(service.LastError) ? string.Empty : ", error=" + service.LastError));
                    }
                    return;
                }

                service.CanSendFrames = true;
                _nextCsdWideConnectAttemptUtc = DateTime.MinValue;
                CsdWideStatus = "ENABLED";
                Logging.Current.Info("CSD X display forwarding started");
            } catch (Exception ex) {
                ReleaseCsdWideDisplayService();
                _nextCsdWideConnectAttemptUtc = now.AddSeconds(5);
                CsdWideStatus = "ERROR";
                LogCsdWideError("CSD X initialization failed: " + ex);
            }
        }

        /// <summary>
        /// Ignored when stale or during End. A matching event releases the service and delays the
        /// next connect by 2.5 s.
        /// </summary>
        private void OnCsdWideDisconnected(int serviceGeneration) {
            lock (_syvatiaLinkLock) {
                if (serviceGeneration != _csdWideDisplayServiceGeneration || IsStopping) {
                    return;
                }

                ReleaseCsdWideDisplayService();
                _nextCsdWideConnectAttemptUtc = DateTime.UtcNow.AddMilliseconds(2500);
                CsdWideStatus = "RECONNECTING";
            }
        }

        /// <summary>
        /// Used by the tick, the disconnect handler, ApplyMmfDeviceEnabled and End.
        /// </summary>
        private void ReleaseCsdWideDisplayService() {
            CsdWideDisplayService service = _csdWideDisplayService;
            // The field is cleared before disposal, so a tick reading it afterwards sees no
            // service and takes the create path.
            _csdWideDisplayService = null;
            if (service == null) {
                return;
            }

            if (_csdWideDisconnectedHandler != null) {
                service.DeviceDisconnected -= _csdWideDisconnectedHandler;
            }
            _csdWideDisconnectedHandler = null;
            _csdWideDisplayServiceGeneration++;
            service.CanSendFrames = false;
            service.Dispose();
            Logging.Current.Info("CSD X display forwarding stopped");
        }

        /// <summary>
        /// Messages inside the 2 s window are dropped, not queued. Example: errors at 0 s, 1 s and
        /// 2.5 s log the first and the third.
        /// </summary>
        private void LogCsdWideError(string message) {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastCsdWideErrorLogUtc).TotalSeconds < 2) {
                return;
            }

            _lastCsdWideErrorLogUtc = now;
            Logging.Current.Error(message);
        }

        /// <summary>
        /// If the watcher cannot start, the error is logged and the plugin runs without it; CSD
        /// Nano registration still happens every second from the link tick.
        /// </summary>
        private void InitUsbDeviceWatcher() {
            try {
                // false records the initial presence without queuing a link tick during Init.
                RefreshCsdNanoUsbPresence(false);
                _usbDeviceWatcher = new UsbDeviceWatcher(OnUsbDeviceListChanged);
                _usbDeviceWatcher.Start();
            } catch (Exception ex) {
                Logging.Current.Error("USB WMI watcher init failed: " + ex.Message);
                if (_usbDeviceWatcher != null) {
                    _usbDeviceWatcher.Dispose();
                    _usbDeviceWatcher = null;
                }
            }
        }

        /// <summary>
        /// If forwarding is already confirmed, it only checks the USB handle. Otherwise it respects
        /// the backoff, creates the service with its generation handler, tries the open up to
        /// twice, rechecks the shared switch after the open and only then sets HandleOwned and
        /// enables frames.
        /// </summary>
        private void AcquireCsdNanoRuntime(CsdNanoRuntime runtime, SyvatiaSimhubPluginCooperation cooperation) {
            if (IsStopping || runtime == null || cooperation == null) {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // HandleOwned is set only after a confirmed open, so this branch covers runtimes that
            // are already forwarding.
            if (runtime.Service != null && runtime.HandleOwned) {
                // A closed handle on an owned runtime is treated as a disconnect: 2.5 s backoff,
                // release and RECONNECTING.
                if (!runtime.Service.IsUsbOpen) {
                    BeginCsdNanoRuntimeReconnect(runtime, now, 2500);
                    ReleaseCsdNanoRuntime(runtime, "CSD NANO USB disconnected");
                    SetCsdNanoRuntimeStatus(runtime, "RECONNECTING");
                    return;
                }

                runtime.NextOpenAttemptUtc = DateTime.MinValue;
                runtime.Service.CanSendFrames = true;
                SetCsdNanoRuntimeStatus(runtime, "ENABLED");
                return;
            }

            // Backoff from an earlier failure or disconnect is still running, so no open is tried.
            if (now < runtime.NextOpenAttemptUtc) {
                SetCsdNanoRuntimeStatus(runtime, "RECONNECTING");
                return;
            }

            // The service persists across ticks that fail the ownership recheck only until
            // release; release sets it to null, so each new attempt creates a fresh one.
            if (runtime.Service == null) {
                runtime.ServiceGeneration++;
                int serviceGeneration = runtime.ServiceGeneration;
                runtime.Service = new MmfJpegDisplayService(
                    runtime.DeviceId,
                    runtime.DisplayName,
                    _csdNanoMaxJpegBytes,
                    _csdNanoJpegQuality,
                    _csdNanoFrameRateFps,
                    _csdNanoReverseDisplayEnabled,
                    null);
                // The handler looks the runtime up again by id, so it does nothing once the
                // runtime has been removed from the dictionary.
                runtime.DisconnectedHandler = delegate {
                    OnCsdNanoDeviceDisconnected(runtime.DeviceId, serviceGeneration);
                };
                runtime.Service.DeviceDisconnected += runtime.DisconnectedHandler;
            }

            MmfJpegDisplayService service = runtime.Service;
            if (IsStopping || service == null) {
                return;
            }

            // Pushes the current shared JPEG settings before the open, in case they changed since
            // the service was created.
            ApplyCsdNanoSettings(service);
            service.CanSendFrames = false;
            if (IsStopping) {
                return;
            }

            Stopwatch connectStopwatch = Stopwatch.StartNew();
            // One immediate retry after a failed open, skipped if stopping began. The stopwatch
            // covers both attempts.
            bool opened = service.TryConnectUsb();
            if (!IsStopping && !opened) {
                opened = service.TryConnectUsb();
            }
            connectStopwatch.Stop();
            // Opens taking a second or more are logged so slow USB handling can be spotted;
            // nothing else changes.
            if (connectStopwatch.ElapsedMilliseconds >= 1000) {
                Logging.Current.Info("CSD Nano USB connect was slow, deviceId=" + runtime.DeviceId
                    + ", elapsedMs=" + connectStopwatch.ElapsedMilliseconds);
            }
            // End began during the open, so the newly opened handle is released at once.
            if (IsStopping) {
                ReleaseCsdNanoRuntime(runtime, "plugin stopping during USB open");
                return;
            }
            if (!opened) {
                BeginCsdNanoRuntimeReconnect(runtime, now, 3000);
                ReleaseCsdNanoRuntime(runtime, "CSD NANO USB open failed");
                SetCsdNanoRuntimeStatus(runtime, "RECONNECTING");
                return;
            }

            // The heartbeat is refreshed right after the possibly slow open, before the switch is
            // read again.
            cooperation.UpdateSimhubHeartbeat();
            SyvatiaSimhubPluginCooperation.SwitchState postOpenState;
            bool postOpenRead = cooperation.TryReadCsdNanoSwitch(runtime.DeviceId, out postOpenState);
            // The open can take long, so the switch is read again; if it is unreadable, no longer
            // owned, disabled or offline, the fresh handle is dropped instead of used.
            if (!postOpenRead || !postOpenState.IsOwnedBySimhub || !postOpenState.IsEnabled || !postOpenState.IsOnline) {
                Logging.Current.Info("CSD Nano connection discarded after USB open, deviceId=" + runtime.DeviceId
                    + ", stateRead=" + postOpenRead
                    + ", owner=" + postOpenState.Owner
                    + ", enabled=" + postOpenState.IsEnabled
                    + ", online=" + postOpenState.IsOnline);
                ReleaseCsdNanoRuntime(runtime, "CSD Nano ownership changed during connect");
                SetCsdNanoRuntimeStatus(runtime, postOpenState.IsEnabled ? "WAIT SYVATIA" : "DISABLED");
                return;
            }

            // From here the next ticks take the fast path at the top until the handle closes or
            // the switch changes.
            runtime.HandleOwned = true;
            runtime.NextOpenAttemptUtc = DateTime.MinValue;
            runtime.Service.CanSendFrames = true;
            SetCsdNanoRuntimeStatus(runtime, "ENABLED");
            LogCsdNanoCooperationThrottled("CSD Nano display forwarding started, deviceId=" + runtime.DeviceId);
        }

        /// <summary>
        /// Volatile read pairs with the Interlocked write in End, so every thread sees the stop
        /// flag without a lock.
        /// </summary>
        private bool IsStopping {
            get { return Volatile.Read(ref _isStopping) != 0; }
        }

        /// <summary>
        /// Only sets the next allowed open time; callers release the service themselves.
        /// </summary>
        private void BeginCsdNanoRuntimeReconnect(CsdNanoRuntime runtime, DateTime now, int delayMs) {
            runtime.NextOpenAttemptUtc = now.AddMilliseconds(delayMs);
        }

        /// <summary>
        /// The runtime stays in the dictionary and keeps its row; only its service is disposed, and
        /// the generation is bumped so its late events are ignored.
        /// </summary>
        private void ReleaseCsdNanoRuntime(CsdNanoRuntime runtime, string reason) {
            if (runtime == null) {
                return;
            }

            if (runtime.Service != null) {
                if (runtime.DisconnectedHandler != null) {
                    runtime.Service.DeviceDisconnected -= runtime.DisconnectedHandler;
                }
                runtime.Service.CanSendFrames = false;
                runtime.Service.Dispose();
                runtime.Service = null;
            }
            runtime.DisconnectedHandler = null;
            runtime.ServiceGeneration++;
            // A stop is logged only when forwarding had actually been confirmed, and even then
            // through the 2 s throttle.
            if (runtime.HandleOwned) {
                LogCsdNanoCooperationThrottled("CSD Nano display forwarding stopped, deviceId=" + runtime.DeviceId + ", reason=" + reason);
            }
            runtime.HandleOwned = false;
        }

        /// <summary>
        /// Shared by start and stop messages for all CSD Nano devices, so a burst across devices
        /// logs only its first line within 2 s.
        /// </summary>
        private void LogCsdNanoCooperationThrottled(string message) {
            DateTime now = DateTime.UtcNow;
            if ((now - _lastCsdNanoCooperationLog).TotalSeconds < 2.0) {
                return;
            }

            _lastCsdNanoCooperationLog = now;
            Logging.Current.Info(message);
        }

        /// <summary>
        /// The id is normalized to match the dictionary key; an unknown id or stale generation
        /// leaves everything unchanged.
        /// </summary>
        private void OnCsdNanoDeviceDisconnected(string deviceId, int serviceGeneration) {
            lock (_syvatiaLinkLock) {
                CsdNanoRuntime runtime;
                string normalizedDeviceId = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(deviceId);
                if (!_csdNanoRuntimes.TryGetValue(normalizedDeviceId, out runtime)) {
                    return;
                }
                // A mismatch means the service raising the event was already replaced or released.
                if (runtime.ServiceGeneration != serviceGeneration) {
                    return;
                }

                BeginCsdNanoRuntimeReconnect(runtime, DateTime.UtcNow, 2500);
                ReleaseCsdNanoRuntime(runtime, "CSD NANO USB disconnected");
                SetCsdNanoRuntimeStatus(runtime, "RECONNECTING");
            }
        }

        /// <summary>
        /// Called by the USB watcher on device list changes; it refreshes presence and queues a
        /// tick on a change.
        /// </summary>
        private void OnUsbDeviceListChanged() {
            RefreshCsdNanoUsbPresence(true);
        }

        /// <summary>
        /// The status is set outside the lock, and presence bookkeeping happens under
        /// _syvatiaLinkLock. A change clears the registration deadline and queues an immediate
        /// cooperation tick on the thread pool. If a tick is already running, its lock makes the
        /// queued tick return.
        /// </summary>
        private void RefreshCsdNanoUsbPresence(bool notifyWhenChanged) {
            bool present;
            if (!TryIsCsdNanoUsbPresent(out present)) {
                return;
            }

            CsdNanoGeneralStatus = present ? "CONNECTED" : "DISCONNECTED";

            lock (_syvatiaLinkLock) {
                // Example: known and present, then a refresh finding it absent gives changed true;
                // the same result twice gives false.
                bool changed = !_csdNanoUsbPresenceKnown || _csdNanoUsbPresent != present;
                _csdNanoUsbPresenceKnown = true;
                _csdNanoUsbPresent = present;

                // The Init call passes false, so it only records the state without resetting the
                // deadline or queuing a tick.
                if (!changed || !notifyWhenChanged) {
                    return;
                }

                Logging.Current.Info("CSD Nano HID presence changed: " + (present ? "present" : "absent"));
                _nextCsdNanoRegistrationUtc = DateTime.MinValue;
            }

            // SyvatiaLinkTimerCallback checks IsStopping first, so a tick queued during End does
            // nothing.
            ThreadPool.QueueUserWorkItem(delegate { SyvatiaLinkTimerCallback(null); });
        }

        /// <summary>
        /// Registers every enumerated JPEG device (profile null) in one call, at most once per
        /// second.
        /// </summary>
        private void RegisterConnectedCsdNanoDevicesIfNeeded(SyvatiaSimhubPluginCooperation cooperation, DateTime now) {
            if (now < _nextCsdNanoRegistrationUtc) {
                return;
            }

            _nextCsdNanoRegistrationUtc = now.AddSeconds(1);
            // The list is passed as enumerated; an empty list is passed through as well.
            IReadOnlyList<MmfJpegUsbDevice.ConnectedDeviceInfo> connectedDevices = MmfJpegDevice.EnumerateConnectedDevices(null);
            cooperation.RegisterCsdNanoDevices(connectedDevices);
        }

        /// <summary>
        /// Online switches with a non-blank id make up the active set and get runtimes. Any runtime
        /// not in the set is released, its row removed and its restored flag cleared.
        /// </summary>
        private void SyncCsdNanoDevicesFromSwitches(IReadOnlyList<SyvatiaSimhubPluginCooperation.SwitchState> switches) {
            HashSet<string> activeDeviceIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (SyvatiaSimhubPluginCooperation.SwitchState switchState in switches) {
                if (switchState.IsOnline && !string.IsNullOrWhiteSpace(switchState.DeviceId)) {
                    string normalizedDeviceId = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(switchState.DeviceId);
                    activeDeviceIds.Add(normalizedDeviceId);
                    GetOrCreateCsdNanoRuntime(switchState);
                }
            }

            // Stale ids are collected first and removed in a second loop, because the dictionary
            // cannot change while it is being enumerated.
            List<string> staleDeviceIds = new List<string>();
            foreach (KeyValuePair<string, CsdNanoRuntime> item in _csdNanoRuntimes) {
                if (!activeDeviceIds.Contains(item.Key)) {
                    ReleaseCsdNanoRuntime(item.Value, "CSD Nano offline or removed from protocol");
                    staleDeviceIds.Add(item.Key);
                }
            }

            foreach (string deviceId in staleDeviceIds) {
                CsdNanoRuntime runtime = _csdNanoRuntimes[deviceId];
                RemoveCsdNanoDeviceItem(runtime.ViewModel);
                _csdNanoRuntimes.Remove(deviceId);
                lock (_csdNanoDeviceStatesLock) {
                    // Clearing the restored flag means that when the device comes back, its stored
                    // state is pushed into shared memory again if the other side is not alive.
                    _restoredCsdNanoDeviceStates.Remove(deviceId);
                }
            }
        }

        /// <summary>
        /// Keyed by the normalized id, but the runtime keeps the raw DeviceId from the switch,
        /// which is what service creation and switch calls receive.
        /// </summary>
        private CsdNanoRuntime GetOrCreateCsdNanoRuntime(SyvatiaSimhubPluginCooperation.SwitchState switchState) {
            string normalizedDeviceId = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(switchState.DeviceId);
            CsdNanoRuntime runtime;
            if (_csdNanoRuntimes.TryGetValue(normalizedDeviceId, out runtime)) {
                return runtime;
            }

            // A blank name falls back to CSD Nano.
            string displayName = string.IsNullOrWhiteSpace(switchState.DeviceName) ? "CSD Nano" : switchState.DeviceName;
            CsdNanoDeviceItem item = new CsdNanoDeviceItem(this, switchState.DeviceId);
            item.DisplayName = displayName;
            item.DeviceIdShort = ShortenDeviceId(switchState.DeviceId);
            item.Status = "WAIT DEVICE";
            runtime = new CsdNanoRuntime {
                DeviceId = switchState.DeviceId,
                DisplayName = displayName,
                ViewModel = item,
                NextOpenAttemptUtc = DateTime.MinValue
            };
            // The dictionary entry is added at once, but the row is added through the dispatcher
            // and may appear later.
            _csdNanoRuntimes[normalizedDeviceId] = runtime;
            AddCsdNanoDeviceItem(item);
            return runtime;
        }

        /// <summary>
        /// Runs on the UI thread and sets _syncingCsdNanoDeviceItems around the update, so the
        /// IsEnabled setter's callback to SetCsdNanoDeviceEnabledFromUi returns early instead of
        /// writing the switch back.
        /// </summary>
        private void SyncCsdNanoDeviceItem(CsdNanoRuntime runtime, SyvatiaSimhubPluginCooperation.SwitchState switchState) {
            RunOnUiThread(delegate {
                // The flag only covers this synchronous delegate body on the UI thread; a user
                // click is handled outside it.
                _syncingCsdNanoDeviceItems = true;
                try {
                    runtime.DisplayName = string.IsNullOrWhiteSpace(switchState.DeviceName) ? "CSD Nano" : switchState.DeviceName;
                    runtime.ViewModel.DisplayName = runtime.DisplayName;
                    runtime.ViewModel.DeviceIdShort = ShortenDeviceId(switchState.DeviceId);
                    runtime.ViewModel.IsEnabled = switchState.IsEnabled;
                } finally {
                    _syncingCsdNanoDeviceItems = false;
                }
            });
        }

        /// <summary>
        /// The Contains check keeps a row from being added twice if two adds are queued before
        /// either runs.
        /// </summary>
        private void AddCsdNanoDeviceItem(CsdNanoDeviceItem item) {
            RunOnUiThread(delegate {
                if (!_csdNanoDevices.Contains(item)) {
                    _csdNanoDevices.Add(item);
                }
            });
        }

        private void RemoveCsdNanoDeviceItem(CsdNanoDeviceItem item) {
            RunOnUiThread(delegate {
                _csdNanoDevices.Remove(item);
            });
        }

        private void ClearCsdNanoDeviceItems() {
            RunOnUiThread(delegate {
                _csdNanoDevices.Clear();
            });
        }

        /// <summary>
        /// Each runtime is released, then the dictionary and the rows are cleared. The persisted
        /// device states and the restored set are left as they are.
        /// </summary>
        private void ReleaseAllCsdNanoRuntimes(string reason) {
            foreach (CsdNanoRuntime runtime in _csdNanoRuntimes.Values) {
                ReleaseCsdNanoRuntime(runtime, reason);
            }
            _csdNanoRuntimes.Clear();
            ClearCsdNanoDeviceItems();
        }

        /// <summary>
        /// Called from property setters, usually on the UI thread, so it waits for any running link
        /// tick before touching services.
        /// </summary>
        private void ApplyCsdNanoSettingsToActiveServices() {
            lock (_syvatiaLinkLock) {
                foreach (CsdNanoRuntime runtime in _csdNanoRuntimes.Values) {
                    MmfJpegDisplayService service = runtime.Service;
                    if (service != null) {
                        ApplyCsdNanoSettings(service);
                    }
                }

                if (_apex310DisplayService != null) {
                    ApplyCsdNanoSettings(_apex310DisplayService);
                }
                if (_gt300DisplayService != null) {
                    ApplyCsdNanoSettings(_gt300DisplayService);
                }
            }
        }

        /// <summary>
        /// The service must not be null; every caller checks for that first.
        /// </summary>
        private void ApplyCsdNanoSettings(MmfJpegDisplayService service) {
            service.MaxJpegBytes = _csdNanoMaxJpegBytes;
            service.JpegQuality = _csdNanoJpegQuality;
            service.FrameRateFps = _csdNanoFrameRateFps;
            service.ReverseDisplayEnabled = _csdNanoReverseDisplayEnabled;
        }

        /// <summary>
        /// Rows without a view model are ignored, and the update is marshalled to the UI thread.
        /// </summary>
        private void SetCsdNanoRuntimeStatus(CsdNanoRuntime runtime, string status) {
            if (runtime == null || runtime.ViewModel == null) {
                return;
            }

            RunOnUiThread(delegate {
                runtime.ViewModel.Status = status;
            });
        }

        /// <summary>
        /// True only while SyncCsdNanoDeviceItem is copying switch state into a row on the UI
        /// thread.
        /// </summary>
        private bool _syncingCsdNanoDeviceItems;

        /// <summary>
        /// A user toggle: the desired state is stored and saved, then written to the shared switch.
        /// _restoredCsdNanoDeviceStates records whether shared memory now holds the value.
        /// </summary>
        private void SetCsdNanoDeviceEnabledFromUi(CsdNanoDeviceItem item, bool enabled) {
            if (_syncingCsdNanoDeviceItems || item == null) {
                return;
            }

            string normalizedDeviceId = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(item.DeviceId);
            if (string.IsNullOrWhiteSpace(normalizedDeviceId)) {
                return;
            }

            lock (_csdNanoDeviceStatesLock) {
                _csdNanoDeviceStates[normalizedDeviceId] = enabled;
            }
            // Saved before the shared-memory write, so the choice survives even if that write
            // fails.
            SaveMmfDeviceConfig();

            SyvatiaSimhubPluginCooperation cooperation = _syvatiaLinkCooperation;
            // Without open cooperation the device is marked unrestored, so the link tick pushes
            // this value once shared memory is available and the other side is not alive.
            if (cooperation == null || !cooperation.IsReady) {
                lock (_csdNanoDeviceStatesLock) {
                    _restoredCsdNanoDeviceStates.Remove(normalizedDeviceId);
                }
                return;
            }

            // With multiple active devices allowed, this is false for every write.
            bool exclusive = enabled && !AllowMultipleCsdNanoActiveDevices;
            if (!cooperation.SetCsdNanoSwitchState(item.DeviceId, enabled ? 1 : 0, exclusive)) {
                lock (_csdNanoDeviceStatesLock) {
                    _restoredCsdNanoDeviceStates.Remove(normalizedDeviceId);
                }
                Logging.Current.Error("CSD Nano switch write failed, deviceId=" + item.DeviceId + ", enabled=" + enabled);
                return;
            }

            // Marked restored only after a successful write, so RestoreCsdNanoDeviceState will not
            // write the same value again.
            lock (_csdNanoDeviceStatesLock) {
                _restoredCsdNanoDeviceStates.Add(normalizedDeviceId);
            }
        }

        /// <summary>
        /// Used when the other side is alive, which makes shared memory authoritative: the local
        /// map follows it and is saved only on a change.
        /// </summary>
        private void SaveCsdNanoDeviceStateFromSharedMemory(string normalizedDeviceId, bool enabled) {
            bool changed = false;
            lock (_csdNanoDeviceStatesLock) {
                bool previousEnabled;
                if (!_csdNanoDeviceStates.TryGetValue(normalizedDeviceId, out previousEnabled) || previousEnabled != enabled) {
                    _csdNanoDeviceStates[normalizedDeviceId] = enabled;
                    changed = true;
                }

                // Cleared even when unchanged, so if the other side later stops, the stored value
                // is pushed once.
                _restoredCsdNanoDeviceStates.Remove(normalizedDeviceId);
            }

            if (changed) {
                SaveMmfDeviceConfig();
            }
        }

        /// <summary>
        /// Returns true when the caller may act on switchState. If the other side is alive, its
        /// state is adopted. Otherwise the stored desired state, defaulting to disabled for a new
        /// id, is written once and read back, and the read-back replaces switchState.
        /// </summary>
        private bool RestoreCsdNanoDeviceState(SyvatiaSimhubPluginCooperation cooperation, ref SyvatiaSimhubPluginCooperation.SwitchState switchState) {
            string normalizedDeviceId = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(switchState.DeviceId);
            if (string.IsNullOrWhiteSpace(normalizedDeviceId)) {
                return false;
            }

            // Example: alive with the switch enabled stores true for this id and returns true with
            // switchState unchanged.
            if (cooperation.IsSyvatiaLinkAlive()) {
                SaveCsdNanoDeviceStateFromSharedMemory(normalizedDeviceId, switchState.IsEnabled);
                return true;
            }

            bool desiredEnabled;
            bool restoredValueCreated = false;
            lock (_csdNanoDeviceStatesLock) {
                // A device never seen before defaults to disabled, and that default is saved right
                // after the lock.
                if (!_csdNanoDeviceStates.TryGetValue(normalizedDeviceId, out desiredEnabled)) {
                    desiredEnabled = false;
                    _csdNanoDeviceStates[normalizedDeviceId] = desiredEnabled;
                    restoredValueCreated = true;
                }

                // Already pushed this session, so the current switchState is used as read.
                if (_restoredCsdNanoDeviceStates.Contains(normalizedDeviceId)) {
                    return true;
                }
            }

            if (restoredValueCreated) {
                SaveMmfDeviceConfig();
            }

            // Example: a new id gives desiredEnabled false, the switch is written 0, and after the
            // read-back the tick sees it disabled and shows DISABLED.
            bool exclusive = desiredEnabled && !AllowMultipleCsdNanoActiveDevices;
            if (!cooperation.SetCsdNanoSwitchState(switchState.DeviceId, desiredEnabled ? 1 : 0, exclusive)) {
                return false;
            }

            SyvatiaSimhubPluginCooperation.SwitchState stateReadBack;
            // A failed write or read-back returns false; the row shows RESTORING and the next tick
            // tries again.
            if (!cooperation.TryReadCsdNanoSwitch(switchState.DeviceId, out stateReadBack)) {
                return false;
            }

            lock (_csdNanoDeviceStatesLock) {
                bool currentEnabled;
                // The UI may have changed the desired state while the write was in flight; in that
                // case nothing is marked restored and the next tick writes again.
                if (!_csdNanoDeviceStates.TryGetValue(normalizedDeviceId, out currentEnabled) || currentEnabled != desiredEnabled) {
                    return false;
                }
                _restoredCsdNanoDeviceStates.Add(normalizedDeviceId);
            }

            // The caller continues with the state read back after the write, not the one read at
            // the start of the tick.
            switchState = stateReadBack;
            return true;
        }

        /// <summary>
        /// Runs on the UI thread because it enumerates the bound collection, so it may overwrite a
        /// status set moments earlier from the timer thread.
        /// </summary>
        private void UpdateCsdNanoSummaryStatus() {
            RunOnUiThread(delegate {
                if (!_showMmfDevicePage) {
                    CsdNanoStatus = "PAGE DISABLED";
                    return;
                }

                if (_csdNanoDevices.Count == 0) {
                    CsdNanoStatus = "WAIT DEVICE";
                    return;
                }

                int enabledCount = 0;
                foreach (CsdNanoDeviceItem item in _csdNanoDevices) {
                    if (item.IsEnabled) {
                        enabledCount++;
                    }
                }

                // Example: three rows with one enabled gives 1/3 ENABLED; three rows with none
                // enabled gives 3 DEVICE(S).
                CsdNanoStatus = enabledCount > 0 ? enabledCount + "/" + _csdNanoDevices.Count + " ENABLED" : _csdNanoDevices.Count + " DEVICE(S)";
            });
        }

        /// <summary>
        /// Ids of 12 characters or fewer are returned unchanged, and null becomes an empty string.
        /// </summary>
        private static string ShortenDeviceId(string deviceId) {
            if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length <= 12) {
                return deviceId ?? string.Empty;
            }

            // Example: ABCDEF123456XYZ becomes ABCDEF...456XYZ.
            return deviceId.Substring(0, 6) + "..." + deviceId.Substring(deviceId.Length - 6);
        }

        /// <summary>
        /// Runs the action inline when there is no WPF application or the caller is already on its
        /// thread; otherwise it is queued and the caller returns before it runs.
        /// </summary>
        private static void RunOnUiThread(Action action) {
            if (action == null) {
                return;
            }

            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            // With no dispatcher, collection changes happen on the calling thread.
            if (dispatcher == null || dispatcher.CheckAccess()) {
                action();
                return;
            }

            // BeginInvoke keeps timer threads from blocking on the UI; queued actions run in
            // dispatcher order.
            dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Presence means at least one device from the unfiltered JPEG enumeration. An exception
        /// returns false, and the caller keeps its previous state.
        /// </summary>
        private static bool TryIsCsdNanoUsbPresent(out bool present) {
            try {
                present = MmfJpegDevice.EnumerateConnectedDevices(null).Count > 0;
                return true;
            } catch (Exception ex) {
                present = false;
                Logging.Current.Error("CSD Nano HID enumeration failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A new settings control is built and initialized on each call.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager) {
            SettingControl control = new SettingControl(this);
            control.init();
            return control;
        }

        /// <summary>
        /// Runs every second with no reentrancy guard. For each device it opens a lost reader or
        /// writer, sets the status from the writer and, unless a manual command is active, queries
        /// the band-switch mode under that device's command lock.
        /// </summary>
        private void ScanTimerCallback(object state) {
            // Runs first so changed MAX01 texts are in place before band modes are refreshed.
            ReloadMax01ConfigIfChanged();

            // The reader is reopened here, but the status below depends only on the writer.
            if (!_gt300Reader.DeviceConnected()) {
                _gt300Reader.OpenDevice(_gt300Reader.vid, _gt300Reader.pid, _gt300Reader.usage);
            }
            if (!_gt300Writer.DeviceConnected()) {
                _gt300Writer.OpenDevice(_gt300Writer.vid, _gt300Writer.pid, _gt300Writer.usage);
                // A missing writer clears the remap flag so DataUpdate stops publishing popup
                // text.
                Gt300Status = "DISCONNECTED";
                _gt300RemapEnable = 0;
            } else {
                Gt300Status = "CONNECTED";
                // Checked before the lock so the scan does not wait behind a sync, and again
                // inside in case a sync began in between.
                if (!IsGt300ManualCommandActive()) {
                lock (_gt300CommandLock) {
                    if (!IsGt300ManualCommandActive()) {
                    // Reset first, so a failed write or unparsable reply leaves remap off.
                    _gt300RemapEnable = 0;
                    byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get,2");
                    if (_gt300Writer.WriteOutputReport(2, command, 10)) {
                        int mode;
                        bool enabled;
                        // Remap is on only for a reply naming mode 2 with the enabled value.
                        if (TryParseBandSwitchModeResponse(_gt300Writer.ReadReport(10), out mode, out enabled) && mode == 2 && enabled) {
                            _gt300RemapEnable = 1;
                        }
                    }
                }
                }
                }
            }

            if (!_max01Reader.DeviceConnected()) {
                _max01Reader.OpenDevice(_max01Reader.vid, _max01Reader.pid, _max01Reader.usage);
            }
            if (!_max01Writer.DeviceConnected()) {
                _max01Writer.OpenDevice(_max01Writer.vid, _max01Writer.pid, _max01Writer.usage);
                Max01Status = "DISCONNECTED";
                _max01BandSel = 0;
            } else {
                Max01Status = "CONNECTED";
                if (!IsMax01ManualCommandActive()) {
                lock (_max01CommandLock) {
                    if (!IsMax01ManualCommandActive()) {
                    bool band2Enabled = false;
                    bool band3Enabled = false;
                    // Modes 2 and 3 are queried in turn, and mode 3 wins when both are enabled.
                    // Example: mode 2 enabled and mode 3 not gives _max01BandSel 2.
                    for (int mode = 2; mode <= 3; mode++) {
                        byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get," + mode);
                        int responseMode;
                        bool enabled;
                        if (_max01Writer.WriteOutputReport(2, command, 10) &&
                            TryParseBandSwitchModeResponse(_max01Writer.ReadReport(10), out responseMode, out enabled)) {
                            if (responseMode == 2) {
                                band2Enabled = enabled;
                            } else if (responseMode == 3) {
                                band3Enabled = enabled;
                            }
                        }
                    }

                    // A failed query leaves its flag false, so a reply lost for mode 3 can still
                    // yield 2 if mode 2 answered enabled.
                    if (band3Enabled) {
                        _max01BandSel = 3;
                    } else if (band2Enabled) {
                        _max01BandSel = 2;
                    } else {
                        _max01BandSel = 0;
                    }
                }
                }
                }
            }

            ScanMax01V2Device();

            // The 290 GP and PW1 devices only have their handles opened and statuses set; no mode
            // query is made for them.
            if (!_gp290Reader.DeviceConnected()) {
                _gp290Reader.OpenDevice(_gp290Reader.vid, _gp290Reader.pid, _gp290Reader.usage);
            }
            if (!_gp290Writer.DeviceConnected()) {
                _gp290Writer.OpenDevice(_gp290Writer.vid, _gp290Writer.pid, _gp290Writer.usage);
                Gp290Status = "DISCONNECTED";
            } else {
                Gp290Status = "CONNECTED";
            }

            if (!_pw1Reader.DeviceConnected()) {
                _pw1Reader.OpenDevice(_pw1Reader.vid, _pw1Reader.pid, _pw1Reader.usage);
            }
            if (!_pw1Writer.DeviceConnected()) {
                _pw1Writer.OpenDevice(_pw1Writer.vid, _pw1Writer.pid, _pw1Writer.usage);
                Pw1Status = "DISCONNECTED";
            } else {
                Pw1Status = "CONNECTED";
            }

            // The 310 APEX uses modes 1 and 2, with mode 2 taking precedence.
            if (!_apex310Reader.DeviceConnected()) {
                _apex310Reader.OpenDevice(_apex310Reader.vid, _apex310Reader.pid, _apex310Reader.usage);
            }
            if (!_apex310Writer.DeviceConnected()) {
                _apex310Writer.OpenDevice(_apex310Writer.vid, _apex310Writer.pid, _apex310Writer.usage);
                Apex310Status = "DISCONNECTED";
                _apex310BandSel = 0;
            } else {
                Apex310Status = "CONNECTED";
                if (!IsApex310ManualCommandActive()) {
                lock (_apex310CommandLock) {
                    if (!IsApex310ManualCommandActive()) {
                    bool band1Enabled = false;
                    bool band2Enabled = false;
                    for (int mode = 1; mode <= 2; mode++) {
                        byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get," + mode);
                        int responseMode;
                        bool enabled;
                        if (_apex310Writer.WriteOutputReport(2, command, 10) &&
                            TryParseBandSwitchModeResponse(_apex310Writer.ReadReport(10), out responseMode, out enabled)) {
                            if (responseMode == 1) {
                                band1Enabled = enabled;
                            } else if (responseMode == 2) {
                                band2Enabled = enabled;
                            }
                        }
                    }

                    // Example: both modes enabled gives 2, so the right band becomes the popup
                    // source.
                    if (band2Enabled) {
                        _apex310BandSel = 2;
                    } else if (band1Enabled) {
                        _apex310BandSel = 1;
                    } else {
                        _apex310BandSel = 0;
                    }
                }
                }
                }
            }

            if (!_gp290V2Reader.DeviceConnected()) {
                _gp290V2Reader.OpenDevice(_gp290V2Reader.vid, _gp290V2Reader.pid, _gp290V2Reader.usage);
            }
            // Unlike the GT 300 and MAX01 blocks, there is no outer depth check, so the scan waits
            // here while a 290 GPX sync holds the lock, then skips the query if the depth is still
            // above zero.
            lock (_gp290V2CommandLock) {
                if (!_gp290V2Writer.DeviceConnected()) {
                    _gp290V2Writer.OpenDevice(_gp290V2Writer.vid, _gp290V2Writer.pid, _gp290V2Writer.usage);
                    Volatile.Write(ref _gp290V2RemapEnabled, false);
                } else if (!IsGp290V2ManualCommandActive()) {
                    Volatile.Write(ref _gp290V2RemapEnabled, false);
                    byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get,2");
                    if (_gp290V2Writer.WriteOutputReport(2, command, 10)) {
                        byte[] response = _gp290V2Writer.ReadReport(10);
                        // Remap requires the exact reply with mode 2 and a third field of 2; see
                        // IsGp290V2RemapModeEnabled.
                        Volatile.Write(ref _gp290V2RemapEnabled, IsGp290V2RemapModeEnabled(response));
                    }
                }
                // Updated under the command lock after any reopen attempt above.
                Gp290V2GeneralStatus = _gp290V2Writer.DeviceConnected() ? "CONNECTED" : "DISCONNECTED";
            }

            if (!_haoReader.DeviceConnected()) {
                _haoReader.OpenDevice(_haoReader.vid, _haoReader.pid, _haoReader.usage);
            }
            if (!_haoWriter.DeviceConnected()) {
                _haoWriter.OpenDevice(_haoWriter.vid, _haoWriter.pid, _haoWriter.usage);
                HaoStatus = "DISCONNECTED";
                _haoBandSel = 0;
            } else {
                HaoStatus = "CONNECTED";
                // The H.AO query has no manual-command check or command lock; it uses modes 1 and
                // 2, with 2 taking precedence, as for the 310 APEX.
                bool band1Enabled = false;
                bool band2Enabled = false;
                for (int mode = 1; mode <= 2; mode++) {
                    byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get," + mode);
                    int responseMode;
                    bool enabled;
                    if (_haoWriter.WriteOutputReport(2, command, 10) &&
                        TryParseBandSwitchModeResponse(_haoWriter.ReadReport(10), out responseMode, out enabled)) {
                        if (responseMode == 1) {
                            band1Enabled = enabled;
                        } else if (responseMode == 2) {
                            band2Enabled = enabled;
                        }
                    }
                }

                // Example: band 1 enabled and band 2 not gives _haoBandSel 1, published as
                // EncoderRemapEnable 1.
                if (band2Enabled) {
                    _haoBandSel = 2;
                } else if (band1Enabled) {
                    _haoBandSel = 1;
                } else {
                    _haoBandSel = 0;
                }
            }

            // The CSD status follows its only handle, the reader; a connected reader has one
            // report read and the result discarded.
            if (!_csdReader.DeviceConnected()) {
                _csdReader.OpenDevice(_csdReader.vid, _csdReader.pid, _csdReader.usage);
                CsdStatus = "DISCONNECTED";
            } else {
                CsdStatus = "CONNECTED";
                _csdReader.ReadReport(0);
            }
            ScanWheel280FrDevice();

            if (!_chsReader.DeviceConnected()) {
                _chsReader.OpenDevice(_chsReader.vid, _chsReader.pid, _chsReader.usage);
            }
            ChsStatus = _chsReader.DeviceConnected() ? "CONNECTED" : "DISCONNECTED";
            // Only a presence check for CSD X; no handle is opened here, since the link tick
            // drives that device.
            CsdWideGeneralStatus = HidReader.IsDevicePresent(13588, 24)
                ? "CONNECTED"
                : "DISCONNECTED";
        }

        /// <summary>
        /// The reader is opened outside the lock. The writer is opened, band modes queried and
        /// results stored under _max01V2CommandLock, and a disconnected writer clears band
        /// selection and band bytes.
        /// </summary>
        private void ScanMax01V2Device() {
            if (!_max01V2Reader.DeviceConnected()) {
                _max01V2Reader.OpenDevice(_max01V2Reader.vid, _max01V2Reader.pid, _max01V2Reader.usage);
            }

            // Returns before taking the lock so the scan does not wait while a MAX 01R sync runs.
            if (IsMax01V2ManualCommandActive()) {
                return;
            }

            // The brightness callback uses TryEnter on this lock, so brightness writes are skipped
            // while the scan holds it.
            lock (_max01V2CommandLock) {
                if (!_max01V2Writer.DeviceConnected()) {
                    _max01V2Writer.OpenDevice(_max01V2Writer.vid, _max01V2Writer.pid, _max01V2Writer.usage);
                }

                bool connected = _max01V2Writer.DeviceConnected();
                Max01V2GeneralStatus = connected ? "CONNECTED" : "DISCONNECTED";
                if (!connected) {
                    // A missing writer clears the band bytes as well, so DataUpdate publishes
                    // zeros instead of stale positions.
                    lock (_dataLock) {
                        _max01V2BandSel = 0;
                        Array.Clear(_max01V2Bands, 0, _max01V2Bands.Length);
                    }
                    return;
                }

                // Checked again after the writer work, in case a sync started while this thread
                // waited for the lock.
                if (IsMax01V2ManualCommandActive()) {
                    return;
                }

                bool band2Enabled = false;
                bool band3Enabled = false;
                for (int mode = 2; mode <= 3; mode++) {
                    byte[] command = Encoding.ASCII.GetBytes("$bandsw_mode_get," + mode);
                    int responseMode;
                    bool enabled;
                    if (_max01V2Writer.WriteOutputReport(2, command, 10) &&
                        TryParseBandSwitchModeResponse(_max01V2Writer.ReadReport(10), out responseMode, out enabled)) {
                        if (responseMode == 2) {
                            band2Enabled = enabled;
                        } else if (responseMode == 3) {
                            band3Enabled = enabled;
                        }
                    }
                }

                // Mode 3 wins over mode 2; neither enabled gives 0, which turns popup text off.
                lock (_dataLock) {
                    _max01V2BandSel = band3Enabled ? 3 : band2Enabled ? 2 : 0;
                }
            }
        }

        /// <summary>
        /// Reads one report from each band reader every 30 ms. An exception from any device ends
        /// the whole tick, so later devices are skipped until the next tick.
        /// </summary>
        private void HidDataTimerCallback(object state) {
            // TryEnter skips a tick while the previous one is still reading, instead of piling up
            // threads.
            if (!Monitor.TryEnter(_hidDataLock)) {
                return;
            }

            try {
                ReadGt300BandData();
                ReadMax01BandData();
                ReadMax01V2BandData();
                ReadApex310BandData();
                ReadGp290V2BandData();
                ReadWheel280FrBandData();
                ReadHaoBandData();
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin HID data timer failed: " + ex.Message);
            } finally {
                Monitor.Exit(_hidDataLock);
            }
        }

        /// <summary>
        /// Reports of 45 bytes or fewer are ignored, leaving the last band values in place.
        /// </summary>
        private void ReadGt300BandData() {
            byte[] hidData = _gt300Reader.ReadReport(0);
            if (hidData.Length <= 45) {
                return;
            }

            byte middleBand = hidData[44];
            byte sideBands = hidData[45];
            lock (_dataLock) {
                // Byte 45 holds two bands: the low nibble is left and the high nibble is right.
                // Example: 0x35 gives left 5 and right 3.
                _gt300BandLeft = (byte)(sideBands & 0x0F);
                _gt300BandMiddle = (byte)(middleBand & 0x0F);
                _gt300BandRight = (byte)((sideBands >> 4) & 0x0F);
            }
        }

        /// <summary>
        /// Byte 44 carries the upper bands and byte 45 the lower ones. In each byte the low nibble
        /// is the left band and the high nibble the right band.
        /// </summary>
        private void ReadMax01BandData() {
            byte[] hidData = _max01Reader.ReadReport(0);
            if (hidData.Length <= 45) {
                return;
            }

            byte upperBands = hidData[44];
            byte lowerBands = hidData[45];
            // Example: byte 44 of 0x2A gives upLeft 10 and upRight 2.
            byte upRight = (byte)((upperBands >> 4) & 0x0F);
            byte upLeft = (byte)(upperBands & 0x0F);
            byte downLeft = (byte)(lowerBands & 0x0F);
            byte downRight = (byte)((lowerBands >> 4) & 0x0F);

            lock (_dataLock) {
                // The array order differs from the named fields; UpdateMax01Data relies on index 1
                // being down-left and index 2 down-right.
                _max01Bands[0] = upLeft;
                _max01Bands[1] = downLeft;
                _max01Bands[2] = downRight;
                _max01Bands[3] = upRight;
                _max01BandUpLeft = upLeft;
                _max01BandUpRight = upRight;
                _max01BandDownLeft = downLeft;
                _max01BandDownRight = downRight;
            }
        }

        private void ReadMax01V2BandData() {
            UpdateMax01V2Bands(_max01V2Reader.ReadReport(0));
        }

        /// <summary>
        /// A null or short report is ignored. Byte 44 low and high nibbles fill indices 0 and 1,
        /// and byte 45 fills 2 and 3.
        /// </summary>
        private void UpdateMax01V2Bands(byte[] hidData) {
            if (hidData == null || hidData.Length <= 45) {
                return;
            }

            lock (_dataLock) {
                // Example: byte 44 of 0x51 gives up-left 1 and up-right 5.
                _max01V2Bands[0] = (byte)(hidData[44] & 0x0F);
                _max01V2Bands[1] = (byte)((hidData[44] >> 4) & 0x0F);
                _max01V2Bands[2] = (byte)(hidData[45] & 0x0F);
                _max01V2Bands[3] = (byte)((hidData[45] >> 4) & 0x0F);
            }
        }

        /// <summary>
        /// Needs at least 34 bytes; byte 33's low nibble is the left band and its high nibble the
        /// right band.
        /// </summary>
        private void ReadApex310BandData() {
            byte[] hidData = _apex310Reader.ReadReport(0);
            if (hidData.Length <= 33) {
                return;
            }

            byte sideBands = hidData[33];
            lock (_dataLock) {
                _apex310BandLeft = (byte)(sideBands & 0x0F);
                _apex310BandRight = (byte)((sideBands >> 4) & 0x0F);
            }
        }

        private void ReadGp290V2BandData() {
            UpdateGp290V2Bands(_gp290V2Reader.ReadReport(0));
        }

        /// <summary>
        /// Accepts only reports over 35 bytes whose first byte is 1. Byte 34 holds left (low
        /// nibble) and middle (high nibble), and byte 35's low nibble is right.
        /// </summary>
        private void UpdateGp290V2Bands(byte[] hidData) {
            // Reports not starting with 1 are ignored, so other report types from the same reader
            // do not overwrite band positions.
            if (hidData == null || hidData.Length <= 35 || hidData[0] != 0x01) {
                return;
            }

            lock (_dataLock) {
                _gp290V2BandLeft = (byte)(hidData[34] & 0x0F);
                _gp290V2BandMiddle = (byte)((hidData[34] >> 4) & 0x0F);
                _gp290V2BandRight = (byte)(hidData[35] & 0x0F);
            }
        }

        /// <summary>
        /// Needs more than 44 bytes; here the high nibble of byte 44 is the left band and the low
        /// nibble the right band.
        /// </summary>
        private void ReadHaoBandData() {
            byte[] hidData = _haoReader.ReadReport(0);
            if (hidData.Length <= 44) {
                return;
            }

            byte sideBands = hidData[44];
            lock (_dataLock) {
                // Example: 0x21 gives left 2 and right 1.
                _haoBandLeft = (byte)((sideBands >> 4) & 0x0F);
                _haoBandRight = (byte)(sideBands & 0x0F);
            }
        }

        /// <summary>
        /// Used only for the 290 GPX. It requires exactly three comma fields, a first field of
        /// bandsw_mode_get with or without a leading $, and 2 in both of the other fields.
        /// </summary>
        private static bool IsGp290V2RemapModeEnabled(byte[] hidData) {
            if (hidData == null || hidData.Length == 0) {
                return false;
            }

            string[] fields = Encoding.ASCII.GetString(hidData).Split(new[] { ',' });
            // Padding and other non-printable bytes are stripped from each field before comparing.
            // Example: $bandsw_mode_get,2,2 followed by zero bytes matches, while a third field of
            // 3 does not.
            return fields.Length == 3
                && CleanHidField(fields[0]).TrimStart('$').Equals("bandsw_mode_get", StringComparison.OrdinalIgnoreCase)
                && CleanHidField(fields[1]).Equals("2", StringComparison.Ordinal)
                && CleanHidField(fields[2]).Equals("2", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decodes a band-switch mode reply into its mode number and whether the third field equals
        /// 3. Every failure returns false with mode 0 and enabled false.
        /// </summary>
        private static bool TryParseBandSwitchModeResponse(byte[] hidData, out int mode, out bool enabled) {
            mode = 0;
            enabled = false;
            if (hidData == null || hidData.Length == 0) {
                return false;
            }

            // Each field is stripped of characters outside printable ASCII 0x20..0x7E and trimmed,
            // so trailing zero padding in the report does not break the match.
            string[] fields = Encoding.UTF8.GetString(hidData).Split(new[] { ',' }, StringSplitOptions.None);
            if (fields.Length != 3
                || !string.Equals(Regex.Replace(fields[0], @"[^\u0020-\u007E]", "").Trim().TrimStart('$'), "bandsw_mode_get", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(Regex.Replace(fields[1], @"[^\u0020-\u007E]", "").Trim(), out mode)
                || string.IsNullOrWhiteSpace(Regex.Replace(fields[2], @"[^\u0020-\u007E]", "").Trim())) {
                mode = 0;
                return false;
            }

            // Example: $bandsw_mode_get,3,3 gives mode 3 enabled; $bandsw_mode_get,2,0 gives mode
            // 2 not enabled.
            enabled = string.Equals(Regex.Replace(fields[2], @"[^\u0020-\u007E]", "").Trim(), "3");
            return true;
        }

        /// <summary>
        /// Checks the MAX01 JSON once per scan tick and reparses it only when the file's write time
        /// changes.
        /// </summary>
        private void ReloadMax01ConfigIfChanged() {
            try {
                DateTime lastWriteTime = File.GetLastWriteTime(Max01ConfigPath);
                // For a missing file File.GetLastWriteTime returns a fixed placeholder time, so a
                // missing file is noticed once and then compares equal on later ticks.
                if (lastWriteTime == _max01ConfigLastTime) {
                    return;
                }

                // The time is stored before parsing, so a malformed file logs one error per change
                // instead of one every second.
                _max01ConfigLastTime = lastWriteTime;
                JObject json = JObject.Parse(File.ReadAllText(Max01ConfigPath));
                lock (_dataLock) {
                    for (int i = 1; i < 13; i++) {
                        _max01Popup[(i - 1) * 2] = (string)json["band" + i + " l"];
                        _max01Popup[(i - 1) * 2 + 1] = (string)json["band" + i + " r"];
                    }
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin Max01 Settings file reload failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Band positions are always published. Popup text is published only when remap is on and
        /// the middle band is 1..12 with valid text. Example: middle 3 uses indices 4 and 5.
        /// </summary>
        private void Update300GtData(PluginManager pluginManager) {
            byte left;
            byte middle;
            byte right;
            string currentPopupLeftText = "";
            string currentPopupRightText = "";
            lock (_dataLock) {
                left = _gt300BandLeft;
                middle = _gt300BandMiddle;
                right = _gt300BandRight;
                // _gt300RemapEnable is read here under _dataLock, but the scan writes it under
                // _gt300CommandLock, so the two reads in this method can see different values.
                if (_gt300RemapEnable == 1 && middle >= 1 && middle <= 12 && _gt300PopupValid[middle - 1]) {
                    currentPopupLeftText = _gt300Popup[(middle - 1) * 2] ?? "";
                    currentPopupRightText = _gt300Popup[(middle - 1) * 2 + 1] ?? "";
                }
            }

            pluginManager.SetPropertyValue("Syvatia.300GT.BandLeft", GetType(), left);
            pluginManager.SetPropertyValue("Syvatia.300GT.BandMiddle", GetType(), middle);
            pluginManager.SetPropertyValue("Syvatia.300GT.BandRight", GetType(), right);
            pluginManager.SetPropertyValue("Syvatia.300GT.CurrentPopupLeftText", GetType(), currentPopupLeftText);
            pluginManager.SetPropertyValue("Syvatia.300GT.CurrentPopupRightText", GetType(), currentPopupRightText);
            // Published as 1 or 0 from the raw field.
            if (_gt300RemapEnable == 1) {
                pluginManager.SetPropertyValue("Syvatia.300GT.EncoderRemapEnable", GetType(), 1);
            } else {
                pluginManager.SetPropertyValue("Syvatia.300GT.EncoderRemapEnable", GetType(), 0);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can keep the array while the scan or a sync replaces entries.
        /// </summary>
        internal string[] GetMax01PopupTexts() {
            lock (_dataLock) {
                return _max01Popup.ToArray();
            }
        }

        /// <summary>
        /// Depth counters allow nested or overlapping manual commands; the scan stays quiet while
        /// the depth is above zero.
        /// </summary>
        private void BeginMax01ManualCommand() {
            Interlocked.Increment(ref _max01ManualCommandDepth);
        }

        private void EndMax01ManualCommand() {
            // If a decrement goes below zero, the counter is clamped back to 0, so scans are not
            // blocked forever.
            if (Interlocked.Decrement(ref _max01ManualCommandDepth) < 0) {
                Interlocked.Exchange(ref _max01ManualCommandDepth, 0);
            }
        }

        private bool IsMax01ManualCommandActive() {
            return Volatile.Read(ref _max01ManualCommandDepth) > 0;
        }

        /// <summary>
        /// Reads all 12 MAX01 popup pairs from the device into memory, one request and reply per
        /// band. Failed bands keep their old text and make the return false. The results are not
        /// written to the MAX01 JSON file.
        /// </summary>
        internal bool SyncMax01PopupTexts(out string[] texts, out bool[] syncedBands) {
            syncedBands = new bool[12];
            bool allSynced = true;

            // Raised before taking the lock, so a scan tick that starts now skips its mode queries
            // instead of queuing behind this sync.
            BeginMax01ManualCommand();
            try {
            lock (_max01CommandLock) {
                if (!_max01Writer.DeviceConnected()) {
                    _max01Writer.OpenDevice(_max01Writer.vid, _max01Writer.pid, _max01Writer.usage);
                }

                // Still disconnected after a reopen attempt: the current texts are returned with
                // every band marked unsynced.
                if (!_max01Writer.DeviceConnected()) {
                    texts = GetMax01PopupTexts();
                    return false;
                }

                try {
                    // The drain ends at the first empty read; an exception from ReadReport is
                    // logged and the sync continues.
                    while (_max01Writer.ReadReport(1).Length > 0) {
                        // Drain stale reports before a MAX01 synchronization command sequence.
                    }
                } catch (Exception ex) {
                    Logging.Current.Error("Syvatia Plugin MAX01 drain cached reports failed: " + ex.Message);
                }

                // Bands are requested one at a time with a write followed by one read, so replies
                // are matched to requests by order only.
                for (int band = 1; band <= 12; band++) {
                    // Example: band 3 sends $bandsw_charget,2,03.
                    string command = "$bandsw_charget,2," + band.ToString("D2");
                    byte[] request = Encoding.ASCII.GetBytes(command);
                    if (!_max01Writer.WriteOutputReport(2, request, 100)) {
                        allSynced = false;
                        Logging.Current.Error("Syvatia Plugin MAX01 sync write failed for band " + band.ToString("D2"));
                        continue;
                    }

                    byte[] response = _max01Writer.ReadReport(100);
                    string left;
                    string right;
                    // The MAX01 reply carries no band number, so a late reply for another band
                    // would be accepted as this band's text.
                    if (!TryParseMax01PopupResponse(response, out left, out right)) {
                        allSynced = false;
                        string receivedResponse = response == null ? "" : CleanHidField(Encoding.ASCII.GetString(response));
                        Logging.Current.Error("Syvatia Plugin MAX01 sync response failed for band " + band.ToString("D2") + ", response: '" + receivedResponse + "'");
                        continue;
                    }

                    // Each band is stored as soon as it parses, so a partial sync still updates
                    // the bands that worked.
                    lock (_dataLock) {
                        _max01Popup[(band - 1) * 2] = left;
                        _max01Popup[(band - 1) * 2 + 1] = right;
                    }
                    syncedBands[band - 1] = true;
                }
            }

            // The texts are taken after the command lock is released but before the depth counter
            // drops.
            texts = GetMax01PopupTexts();
            return allSynced;
            } finally {
                EndMax01ManualCommand();
            }
        }

        /// <summary>
        /// Returns false when stopping, when the command lock is busy, or when the writer cannot be
        /// reopened. Example: brightness 50 sends $Brightness,1,50.
        /// </summary>
        private bool SendMax01V2Brightness(int brightness) {
            // TryEnter keeps the display service's callback from blocking on a scan tick or a
            // popup sync.
            if (IsStopping || !Monitor.TryEnter(_max01V2CommandLock)) {
                return false;
            }

            try {
                if (!_max01V2Writer.DeviceConnected()) {
                    DateTime now = DateTime.UtcNow;
                    // Reopen attempts are limited to one per second, so a missing device does not
                    // cause a reopen on every brightness call.
                    if (now < _nextMax01V2BrightnessOpenUtc) {
                        return false;
                    }
                    _nextMax01V2BrightnessOpenUtc = now.AddSeconds(1);
                    _max01V2Writer.OpenDevice(_max01V2Writer.vid, _max01V2Writer.pid, _max01V2Writer.usage);
                    if (!_max01V2Writer.DeviceConnected()) {
                        return false;
                    }
                }

                // The value is sent as given, with no range check here.
                string command = "$Brightness,1," + brightness.ToString();
                byte[] data = Encoding.ASCII.GetBytes(command);
                return _max01V2Writer.WriteOutputReport(2, data, 10);
            } finally {
                Monitor.Exit(_max01V2CommandLock);
            }
        }

        private bool SendGp290V2Brightness(int brightness) {
            if (IsStopping || !Monitor.TryEnter(_gp290V2CommandLock)) {
                return false;
            }

            try {
                if (!_gp290V2Writer.DeviceConnected()) {
                    DateTime now = DateTime.UtcNow;
                    if (now < _nextGp290V2BrightnessOpenUtc) {
                        return false;
                    }
                    _nextGp290V2BrightnessOpenUtc = now.AddSeconds(1);
                    _gp290V2Writer.OpenDevice(_gp290V2Writer.vid, _gp290V2Writer.pid, _gp290V2Writer.usage);
                    if (!_gp290V2Writer.DeviceConnected()) {
                        return false;
                    }
                }

                string command = "$Brightness,1," + brightness.ToString();
                byte[] data = Encoding.ASCII.GetBytes(command);
                return _gp290V2Writer.WriteOutputReport(2, data, 10);
            } finally {
                Monitor.Exit(_gp290V2CommandLock);
            }
        }

        /// <summary>
        /// A clone, so the caller cannot change the live array.
        /// </summary>
        internal string[] GetMax01V2PopupTexts() {
            lock (_dataLock) {
                return (string[])_max01V2Popup.Clone();
            }
        }

        /// <summary>
        /// Requires exactly 24 entries. Each is normalized to uppercase A-Z and 0-9 and stored in
        /// memory before the file is written. Example: abc-1 becomes ABC1.
        /// </summary>
        internal bool SaveMax01V2PopupTexts(string[] texts) {
            if (texts == null || texts.Length != 24) {
                return false;
            }

            try {
                JObject json = new JObject();
                // Memory is updated inside the lock before the write, so a failed write still
                // leaves the new texts in use while the method returns false.
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        string left = NormalizeRotaryPopupText(texts[(band - 1) * 2]);
                        string right = NormalizeRotaryPopupText(texts[(band - 1) * 2 + 1]);
                        _max01V2Popup[(band - 1) * 2] = left;
                        _max01V2Popup[(band - 1) * 2 + 1] = right;
                        json["band" + band + " l"] = left;
                        json["band" + band + " r"] = right;
                    }
                }
                // The file is overwritten in place.
                File.WriteAllText(Max01V2ConfigPath, json.ToString());
                Logging.Current.Info("Syvatia Plugin MAX 01R settings file saved to : " + Environment.CurrentDirectory + "\\" + Max01V2ConfigPath);
                return true;
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin MAX 01R settings file - Cannot create or write settings file: " + Environment.CurrentDirectory + "\\" + Max01V2ConfigPath + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing file leaves the null entries; a missing key loads as an empty string. MAX 01R
        /// texts have no valid flags.
        /// </summary>
        private void LoadMax01V2Config() {
            if (!File.Exists(Max01V2ConfigPath)) {
                return;
            }

            try {
                JObject json = JObject.Parse(File.ReadAllText(Max01V2ConfigPath));
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        // Loaded texts get the same normalization as saved ones, so a hand-edited
                        // file with lowercase text is uppercased.
                        _max01V2Popup[(band - 1) * 2] = NormalizeRotaryPopupText((string)json["band" + band + " l"]);
                        _max01V2Popup[(band - 1) * 2 + 1] = NormalizeRotaryPopupText((string)json["band" + band + " r"]);
                    }
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin MAX 01R settings file load failed: " + ex.Message);
            }
        }

        private bool IsMax01V2ManualCommandActive() {
            return Volatile.Read(ref _max01V2ManualCommandDepth) > 0;
        }

        /// <summary>
        /// Same request and reply sequence as the MAX01 sync, against the MAX 01R writer and popup
        /// array.
        /// </summary>
        internal bool SyncMax01V2PopupTexts(out string[] texts, out bool[] syncedBands) {
            syncedBands = new bool[12];
            bool allSynced = true;

            // The counter is changed directly with Interlocked, without the clamp used by the
            // MAX01 helpers.
            Interlocked.Increment(ref _max01V2ManualCommandDepth);
            try {
                lock (_max01V2CommandLock) {
                    if (!_max01V2Writer.DeviceConnected()) {
                        _max01V2Writer.OpenDevice(_max01V2Writer.vid, _max01V2Writer.pid, _max01V2Writer.usage);
                    }

                    if (!_max01V2Writer.DeviceConnected()) {
                        texts = GetMax01V2PopupTexts();
                        return false;
                    }

                    try {
                        while (_max01V2Writer.ReadReport(1).Length > 0) {
                            // Drain stale reports before a MAX 01R synchronization command sequence.
                        }
                    } catch (Exception ex) {
                        Logging.Current.Error("Syvatia Plugin MAX 01R drain cached reports failed: " + ex.Message);
                    }

                    for (int band = 1; band <= 12; band++) {
                        string command = "$bandsw_charget,2," + band.ToString("D2");
                        byte[] request = Encoding.ASCII.GetBytes(command);
                        if (!_max01V2Writer.WriteOutputReport(2, request, 100)) {
                            allSynced = false;
                            Logging.Current.Error("Syvatia Plugin MAX 01R sync write failed for band " + band.ToString("D2"));
                            continue;
                        }

                        byte[] response = _max01V2Writer.ReadReport(100);
                        string left;
                        string right;
                        if (!TryParseMax01PopupResponse(response, out left, out right)) {
                            allSynced = false;
                            string receivedResponse = response == null ? "" : CleanHidField(Encoding.ASCII.GetString(response));
                            Logging.Current.Error("Syvatia Plugin MAX 01R sync response failed for band " + band.ToString("D2") + ", response: '" + receivedResponse + "'");
                            continue;
                        }

                        lock (_dataLock) {
                            _max01V2Popup[(band - 1) * 2] = left;
                            _max01V2Popup[(band - 1) * 2 + 1] = right;
                        }
                        syncedBands[band - 1] = true;
                    }
                }

                texts = GetMax01V2PopupTexts();
                return allSynced;
            } finally {
                Interlocked.Decrement(ref _max01V2ManualCommandDepth);
            }
        }
        /// <summary>
        /// A clone for the settings page.
        /// </summary>
        internal string[] GetGt300PopupTexts() {
            lock (_dataLock) {
                return (string[])_gt300Popup.Clone();
            }
        }

        /// <summary>
        /// Texts are trimmed to four characters after normalization, and every band is marked
        /// valid. Example: pit-lim becomes PITLIM, then PITL.
        /// </summary>
        internal bool SaveGt300PopupTexts(string[] texts) {
            if (texts == null || texts.Length != 24) {
                return false;
            }

            try {
                JObject json = new JObject();
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        // A null entry becomes an empty string and is still marked valid.
                        string left = NormalizeFourCharPopupText(texts[(band - 1) * 2]);
                        string right = NormalizeFourCharPopupText(texts[(band - 1) * 2 + 1]);
                        _gt300Popup[(band - 1) * 2] = left;
                        _gt300Popup[(band - 1) * 2 + 1] = right;
                        // Every band becomes valid, including empty ones, so DataUpdate publishes
                        // empty text for them instead of nothing.
                        _gt300PopupValid[band - 1] = true;
                        json["band" + band + " l"] = left;
                        json["band" + band + " r"] = right;
                    }
                }

                File.WriteAllText(Gt300ConfigPath, json.ToString());
                Logging.Current.Info("Syvatia Plugin 300GT Settings file saved to : " + Environment.CurrentDirectory + "\\" + Gt300ConfigPath);
                return true;
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 300GT Settings file - Cannot create or write settings file: " + Environment.CurrentDirectory + "\\" + Gt300ConfigPath + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing key normalizes to an empty string and still marks the band valid.
        /// </summary>
        private void LoadGt300Config() {
            if (!File.Exists(Gt300ConfigPath)) {
                return;
            }

            try {
                JObject json = JObject.Parse(File.ReadAllText(Gt300ConfigPath));
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        // Four-character trimming also applies to files edited by hand.
                        _gt300Popup[(band - 1) * 2] = NormalizeFourCharPopupText((string)json["band" + band + " l"]);
                        _gt300Popup[(band - 1) * 2 + 1] = NormalizeFourCharPopupText((string)json["band" + band + " r"]);
                        _gt300PopupValid[band - 1] = true;
                    }
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 300GT Settings file load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Same depth-counter pattern as the MAX01 helpers, with the clamp at zero.
        /// </summary>
        private void BeginGt300ManualCommand() {
            Interlocked.Increment(ref _gt300ManualCommandDepth);
        }

        private void EndGt300ManualCommand() {
            if (Interlocked.Decrement(ref _gt300ManualCommandDepth) < 0) {
                Interlocked.Exchange(ref _gt300ManualCommandDepth, 0);
            }
        }

        private bool IsGt300ManualCommandActive() {
            return Volatile.Read(ref _gt300ManualCommandDepth) > 0;
        }

        /// <summary>
        /// Reads with argument 1 until an empty report comes back; errors are logged and the
        /// sequence continues.
        /// </summary>
        private void DrainGt300WriterReports() {
            try {
                while (_gt300Writer.ReadReport(1).Length > 0) {
                    // Drain stale reports before a serialized 300GT command sequence.
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 300GT drain cached reports failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the 12 GT 300 popup pairs, checking that each reply echoes the requested band.
        /// Unlike the MAX01 sync, it does not try to reopen a closed writer.
        /// </summary>
        internal bool SyncGt300PopupTexts(out string[] texts, out bool[] syncedBands) {
            syncedBands = new bool[12];
            bool allSynced = true;

            BeginGt300ManualCommand();
            try {
                lock (_gt300CommandLock) {
                    // The writer is not reopened here; a closed writer fails the sync and returns
                    // the current texts.
                    if (!_gt300Writer.DeviceConnected()) {
                        texts = GetGt300PopupTexts();
                        return false;
                    }

                    DrainGt300WriterReports();
                    for (int band = 1; band <= 12; band++) {
                        string command = "$bandsw_charget,2," + band.ToString("D2");
                        byte[] request = Encoding.ASCII.GetBytes(command);
                        if (!_gt300Writer.WriteOutputReport(2, request, 100)) {
                            allSynced = false;
                            LogGt300CommandFailure("sync write", band);
                            continue;
                        }

                        byte[] response = _gt300Writer.ReadReport(100);
                        string left;
                        string right;
                        // The band echo check rejects a stale reply meant for a different band;
                        // texts are cut to four characters.
                        if (!TryParseBandPopupResponse(band, response, out left, out right)) {
                            allSynced = false;
                            LogGt300SyncResponseFailure(band, response);
                            continue;
                        }

                        lock (_dataLock) {
                            _gt300Popup[(band - 1) * 2] = left;
                            _gt300Popup[(band - 1) * 2 + 1] = right;
                            _gt300PopupValid[band - 1] = true;
                        }
                        syncedBands[band - 1] = true;
                    }
                }
            } finally {
                EndGt300ManualCommand();
            }

            // Taken after the depth counter drops, so it reflects all bands stored above.
            texts = GetGt300PopupTexts();
            return allSynced;
        }

        /// <summary>
        /// Writes each band's normalized pair to the device and updates memory for each write that
        /// succeeded. There is no read-back, and the texts are not saved to the JSON file.
        /// </summary>
        internal bool ApplyGt300PopupTexts(string[] texts, out bool[] appliedBands) {
            appliedBands = new bool[12];
            if (texts == null || texts.Length != 24) {
                return false;
            }

            bool allApplied = true;
            BeginGt300ManualCommand();
            try {
                lock (_gt300CommandLock) {
                    // Disconnected returns false with every band marked not applied and memory
                    // unchanged.
                    if (!_gt300Writer.DeviceConnected()) {
                        return false;
                    }

                    for (int band = 1; band <= 12; band++) {
                        string left = NormalizeFourCharPopupText(texts[(band - 1) * 2]);
                        string right = NormalizeFourCharPopupText(texts[(band - 1) * 2 + 1]);
                        // Example: band 1 with abcd and x sends $bandsw_char,2,01,ABCD,X.
                        string command = "$bandsw_char,2," + band.ToString("D2") + "," + left + "," + right;
                        byte[] request = Encoding.ASCII.GetBytes(command);
                        if (!_gt300Writer.WriteOutputReport(2, request, 100)) {
                            allApplied = false;
                            LogGt300CommandFailure("apply", band);
                            continue;
                        }

                        // Memory is updated on a successful write alone, without confirmation from
                        // the device.
                        lock (_dataLock) {
                            _gt300Popup[(band - 1) * 2] = left;
                            _gt300Popup[(band - 1) * 2 + 1] = right;
                            _gt300PopupValid[band - 1] = true;
                        }

                        appliedBands[band - 1] = true;
                    }
                }
            } finally {
                EndGt300ManualCommand();
            }

            return allApplied;
        }

        /// <summary>
        /// Clone for the settings page.
        /// </summary>
        internal string[] GetApex310PopupTexts() {
            lock (_dataLock) {
                return (string[])_apex310Popup.Clone();
            }
        }

        /// <summary>
        /// Same as SaveGt300PopupTexts, using the 310 APEX arrays and file.
        /// </summary>
        internal bool SaveApex310PopupTexts(string[] texts) {
            if (texts == null || texts.Length != 24) {
                return false;
            }

            try {
                JObject json = new JObject();
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        string left = NormalizeFourCharPopupText(texts[(band - 1) * 2]);
                        string right = NormalizeFourCharPopupText(texts[(band - 1) * 2 + 1]);
                        _apex310Popup[(band - 1) * 2] = left;
                        _apex310Popup[(band - 1) * 2 + 1] = right;
                        _apex310PopupValid[band - 1] = true;
                        json["band" + band + " l"] = left;
                        json["band" + band + " r"] = right;
                    }
                }

                File.WriteAllText(Apex310ConfigPath, json.ToString());
                Logging.Current.Info("Syvatia Plugin 310 APEX settings file saved to : " + Environment.CurrentDirectory + "\\" + Apex310ConfigPath);
                return true;
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 310 APEX settings file - Cannot create or write settings file: " + Environment.CurrentDirectory + "\\" + Apex310ConfigPath + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads 310 APEX texts with four-character trimming and marks every band valid; a missing
        /// file leaves everything invalid.
        /// </summary>
        private void LoadApex310Config() {
            if (!File.Exists(Apex310ConfigPath)) {
                return;
            }

            try {
                JObject json = JObject.Parse(File.ReadAllText(Apex310ConfigPath));
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        _apex310Popup[(band - 1) * 2] = NormalizeFourCharPopupText((string)json["band" + band + " l"]);
                        _apex310Popup[(band - 1) * 2 + 1] = NormalizeFourCharPopupText((string)json["band" + band + " r"]);
                        _apex310PopupValid[band - 1] = true;
                    }
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 310 APEX settings file load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as SyncGt300PopupTexts, using the 310 APEX writer and arrays; a closed writer is
        /// not reopened.
        /// </summary>
        internal bool SyncApex310PopupTexts(out string[] texts, out bool[] syncedBands) {
            syncedBands = new bool[12];
            bool allSynced = true;

            BeginApex310ManualCommand();
            try {
                lock (_apex310CommandLock) {
                    if (!_apex310Writer.DeviceConnected()) {
                        texts = GetApex310PopupTexts();
                        return false;
                    }

                    DrainApex310WriterReports();
                    for (int band = 1; band <= 12; band++) {
                        string command = "$bandsw_charget,2," + band.ToString("D2");
                        byte[] request = Encoding.ASCII.GetBytes(command);
                        if (!_apex310Writer.WriteOutputReport(2, request, 100)) {
                            allSynced = false;
                            LogApex310CommandFailure("sync write", band);
                            continue;
                        }

                        byte[] response = _apex310Writer.ReadReport(100);
                        string left;
                        string right;
                        if (!TryParseBandPopupResponse(band, response, out left, out right)) {
                            allSynced = false;
                            LogApex310SyncResponseFailure(band, response);
                            continue;
                        }

                        lock (_dataLock) {
                            _apex310Popup[(band - 1) * 2] = left;
                            _apex310Popup[(band - 1) * 2 + 1] = right;
                            _apex310PopupValid[band - 1] = true;
                        }
                        syncedBands[band - 1] = true;
                    }
                }
            } finally {
                EndApex310ManualCommand();
            }

            texts = GetApex310PopupTexts();
            return allSynced;
        }

        /// <summary>
        /// Same clamped depth counter as the GT 300 helpers.
        /// </summary>
        private void BeginApex310ManualCommand() {
            Interlocked.Increment(ref _apex310ManualCommandDepth);
        }

        private void EndApex310ManualCommand() {
            if (Interlocked.Decrement(ref _apex310ManualCommandDepth) < 0) {
                Interlocked.Exchange(ref _apex310ManualCommandDepth, 0);
            }
        }

        private bool IsApex310ManualCommandActive() {
            return Volatile.Read(ref _apex310ManualCommandDepth) > 0;
        }

        /// <summary>
        /// Same drain as the GT 300, on the 310 APEX writer.
        /// </summary>
        private void DrainApex310WriterReports() {
            try {
                while (_apex310Writer.ReadReport(1).Length > 0) {
                    // Drain stale reports before a serialized 310 APEX command sequence.
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 310 APEX drain cached reports failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Band numbers are logged with two digits, matching the command format.
        /// </summary>
        private static void LogApex310CommandFailure(string operation, int band) {
            Logging.Current.Error("Syvatia Plugin 310 APEX " + operation + " failed for band " + band.ToString("D2"));
        }

        private static void LogApex310SyncResponseFailure(int band, byte[] hidData) {
            string receivedResponse = hidData == null ? "" : CleanHidField(Encoding.ASCII.GetString(hidData));
            Logging.Current.Error("Syvatia Plugin 310 APEX sync response failed for band " + band.ToString("D2") + ", response: '" + receivedResponse + "'");
        }

        /// <summary>
        /// Clone for the settings page.
        /// </summary>
        internal string[] GetGp290V2PopupTexts() {
            lock (_dataLock) {
                return (string[])_gp290V2Popup.Clone();
            }
        }

        /// <summary>
        /// Like the GT 300 save, except that texts are not trimmed to four characters.
        /// </summary>
        internal bool SaveGp290V2PopupTexts(string[] texts) {
            if (texts == null || texts.Length != 24) {
                return false;
            }

            try {
                JObject json = new JObject();
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        // Rotary normalization only: uppercase letters and digits of any length.
                        string left = NormalizeRotaryPopupText(texts[(band - 1) * 2]);
                        string right = NormalizeRotaryPopupText(texts[(band - 1) * 2 + 1]);
                        _gp290V2Popup[(band - 1) * 2] = left;
                        _gp290V2Popup[(band - 1) * 2 + 1] = right;
                        _gp290V2PopupValid[band - 1] = true;
                        json["band" + band + " l"] = left;
                        json["band" + band + " r"] = right;
                    }
                }

                File.WriteAllText(Gp290V2ConfigPath, json.ToString());
                Logging.Current.Info("Syvatia Plugin 290 GPX settings file saved to : " + Environment.CurrentDirectory + "\\" + Gp290V2ConfigPath);
                return true;
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 290 GPX settings file - Cannot create or write settings file: " + Environment.CurrentDirectory + "\\" + Gp290V2ConfigPath + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads 290 GPX texts without length trimming and marks every band valid.
        /// </summary>
        private void LoadGp290V2Config() {
            if (!File.Exists(Gp290V2ConfigPath)) {
                return;
            }

            try {
                JObject json = JObject.Parse(File.ReadAllText(Gp290V2ConfigPath));
                lock (_dataLock) {
                    for (int band = 1; band <= 12; band++) {
                        _gp290V2Popup[(band - 1) * 2] = NormalizeRotaryPopupText((string)json["band" + band + " l"]);
                        _gp290V2Popup[(band - 1) * 2 + 1] = NormalizeRotaryPopupText((string)json["band" + band + " r"]);
                        _gp290V2PopupValid[band - 1] = true;
                    }
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 290 GPX settings file load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Like the GT 300 sync, but the reply parse keeps the full text length.
        /// </summary>
        internal bool SyncGp290V2PopupTexts(out string[] texts, out bool[] syncedBands) {
            syncedBands = new bool[12];
            bool allSynced = true;

            BeginGp290V2ManualCommand();
            try {
                lock (_gp290V2CommandLock) {
                    if (!_gp290V2Writer.DeviceConnected()) {
                        texts = GetGp290V2PopupTexts();
                        return false;
                    }

                    DrainGp290V2WriterReports();
                    for (int band = 1; band <= 12; band++) {
                        string command = "$bandsw_charget,2," + band.ToString("D2");
                        byte[] request = Encoding.ASCII.GetBytes(command);
                        if (!_gp290V2Writer.WriteOutputReport(2, request, 100)) {
                            allSynced = false;
                            LogGp290V2CommandFailure("sync write", band);
                            continue;
                        }

                        byte[] response = _gp290V2Writer.ReadReport(100);
                        string left;
                        string right;
                        // false turns off four-character trimming, so 290 GPX texts keep their
                        // full normalized length.
                        if (!TryParseBandPopupResponse(band, response, out left, out right, false)) {
                            allSynced = false;
                            LogGp290V2SyncResponseFailure(band, response);
                            continue;
                        }

                        lock (_dataLock) {
                            _gp290V2Popup[(band - 1) * 2] = left;
                            _gp290V2Popup[(band - 1) * 2 + 1] = right;
                            _gp290V2PopupValid[band - 1] = true;
                        }
                        syncedBands[band - 1] = true;
                    }
                }
            } finally {
                EndGp290V2ManualCommand();
            }

            texts = GetGp290V2PopupTexts();
            return allSynced;
        }

        /// <summary>
        /// Same clamped depth counter, read by the scan tick's 290 GPX block.
        /// </summary>
        private void BeginGp290V2ManualCommand() {
            Interlocked.Increment(ref _gp290V2ManualCommandDepth);
        }

        private void EndGp290V2ManualCommand() {
            if (Interlocked.Decrement(ref _gp290V2ManualCommandDepth) < 0) {
                Interlocked.Exchange(ref _gp290V2ManualCommandDepth, 0);
            }
        }

        private bool IsGp290V2ManualCommandActive() {
            return Volatile.Read(ref _gp290V2ManualCommandDepth) > 0;
        }

        /// <summary>
        /// Same drain as the GT 300, on the 290 GPX writer.
        /// </summary>
        private void DrainGp290V2WriterReports() {
            try {
                while (_gp290V2Writer.ReadReport(1).Length > 0) {
                    // Drain stale reports before a serialized 290 GPX command sequence.
                }
            } catch (Exception ex) {
                Logging.Current.Error("Syvatia Plugin 290 GPX drain cached reports failed: " + ex.Message);
            }
        }

        private static void LogGp290V2CommandFailure(string operation, int band) {
            Logging.Current.Error("Syvatia Plugin 290 GPX " + operation + " failed for band " + band.ToString("D2"));
        }

        private static void LogGp290V2SyncResponseFailure(int band, byte[] hidData) {
            string receivedResponse = hidData == null ? "" : CleanHidField(Encoding.ASCII.GetString(hidData));
            Logging.Current.Error("Syvatia Plugin 290 GPX sync response failed for band " + band.ToString("D2") + ", response: '" + receivedResponse + "'");
        }

        /// <summary>
        /// Example: Brake 2 becomes BRAKE2 and then BRAK; text of four characters or fewer passes
        /// unchanged.
        /// </summary>
        internal static string NormalizeFourCharPopupText(string value) {
            string normalized = NormalizeRotaryPopupText(value);
            return normalized.Length > 4 ? normalized.Substring(0, 4) : normalized;
        }

        /// <summary>
        /// Null becomes an empty string. Uppercasing uses the invariant culture, then everything
        /// except A-Z and 0-9 is removed. Example: Turbo 2! becomes TURBO2.
        /// </summary>
        internal static string NormalizeRotaryPopupText(string value) {
            return Regex.Replace((value ?? "").ToUpperInvariant(), @"[^A-Z0-9]", "");
        }

        /// <summary>
        /// Parses a MAX01 popup reply of exactly four fields: header, 2, left text and right text.
        /// There is no band field, and on failure both outputs stay empty.
        /// </summary>
        private static bool TryParseMax01PopupResponse(byte[] hidData, out string left, out string right) {
            left = "";
            right = "";
            if (hidData == null || hidData.Length == 0) {
                return false;
            }

            string[] fields = Encoding.ASCII.GetString(hidData).Split(new[] { ',' }, StringSplitOptions.None);
            // Example: $bandsw_charget,2,ABS,TC parses to ABS and TC; a reply with five fields is
            // rejected.
            if (fields.Length != 4
                || !CleanHidField(fields[0]).TrimStart('$').Equals("bandsw_charget", StringComparison.OrdinalIgnoreCase)
                || !CleanHidField(fields[1]).Equals("2", StringComparison.Ordinal)) {
                return false;
            }

            // Texts are normalized but not trimmed to four characters.
            left = NormalizeRotaryPopupText(CleanHidField(fields[2]));
            right = NormalizeRotaryPopupText(CleanHidField(fields[3]));
            return true;
        }

        /// <summary>
        /// Parses a reply of at least five fields: header, 2, band number, left and right. Fields
        /// after the fifth are ignored. Texts are trimmed to four characters unless limitTextLength
        /// is false.
        /// </summary>
        private static bool TryParseBandPopupResponse(int expectedBand, byte[] hidData, out string left, out string right, bool limitTextLength = true) {
            left = "";
            right = "";
            if (hidData == null || hidData.Length == 0) {
                return false;
            }

            string[] fields = Encoding.ASCII.GetString(hidData).Split(new[] { ',' }, StringSplitOptions.None);
            // A leading $ on the header is optional, and its comparison ignores case.
            if (fields.Length < 5
                || !CleanHidField(fields[0]).TrimStart('$').Equals("bandsw_charget", StringComparison.OrdinalIgnoreCase)
                || !CleanHidField(fields[1]).Equals("2", StringComparison.Ordinal)) {
                return false;
            }

            int band;
            // Example: with expectedBand 7, a reply numbered 07 parses to 7 and matches, while one
            // numbered 06 is rejected.
            if (!int.TryParse(CleanHidField(fields[2]), out band) || band != expectedBand) {
                return false;
            }

            left = NormalizeRotaryPopupText(CleanHidField(fields[3]));
            right = NormalizeRotaryPopupText(CleanHidField(fields[4]));
            // Example: brake and map become BRAK and MAP with trimming on, and BRAKE and MAP with
            // it off.
            if (limitTextLength) {
                left = NormalizeFourCharPopupText(left);
                right = NormalizeFourCharPopupText(right);
            }
            return true;
        }

        /// <summary>
        /// Removes all characters outside printable ASCII, including zero padding from fixed-size
        /// reports, then trims whitespace; null becomes an empty string.
        /// </summary>
        private static string CleanHidField(string value) {
            return Regex.Replace(value ?? "", @"[^\u0020-\u007E]", "").Trim();
        }

        private static void LogGt300CommandFailure(string operation, int band) {
            Logging.Current.Error("Syvatia Plugin 300GT " + operation + " failed for band " + band.ToString("D2"));
        }

        private static void LogGt300SyncResponseFailure(int band, byte[] hidData) {
            string receivedResponse = hidData == null ? "" : CleanHidField(Encoding.ASCII.GetString(hidData));
            Logging.Current.Error("Syvatia Plugin 300GT sync response failed for band " + band.ToString("D2") + ", response: '" + receivedResponse + "'");
        }

        /// <summary>
        /// Band positions are always published. Band selection 2 takes popup text from the
        /// down-left band and publishes remap 1; selection 3 uses down-right and publishes 2;
        /// anything else publishes 0 and leaves the popup text properties untouched.
        /// </summary>
        private void UpdateMax01Data(PluginManager pluginManager) {
            byte upLeft;
            byte upRight;
            byte downLeft;
            byte downRight;
            int downLeftBand;
            int downRightBand;
            lock (_dataLock) {
                upLeft = _max01BandUpLeft;
                upRight = _max01BandUpRight;
                downLeft = _max01BandDownLeft;
                downRight = _max01BandDownRight;
                downLeftBand = _max01Bands[1];
                downRightBand = _max01Bands[2];
            }

            pluginManager.SetPropertyValue("Syvatia.MAX01.BandUpLeft", GetType(), upLeft);
            pluginManager.SetPropertyValue("Syvatia.MAX01.BandUpRight", GetType(), upRight);
            pluginManager.SetPropertyValue("Syvatia.MAX01.BandDownLeft", GetType(), downLeft);
            pluginManager.SetPropertyValue("Syvatia.MAX01.BandDownRight", GetType(), downRight);
            // _max01BandSel is read without a lock, so it can change between this check and the
            // branch below within one update.
            if (_max01BandSel != 2 && _max01BandSel != 3) {
                pluginManager.SetPropertyValue("Syvatia.MAX01.EncoderRemapEnable", GetType(), 0);
            } else {
                string leftPopupText;
                string rightPopupText;
                // Example: selection 2 with down-left band 4 uses indices 6 and 7 and publishes
                // remap 1.
                if (_max01BandSel == 2) {
                    if (downLeftBand < 1 || downLeftBand > 12) {
                        pluginManager.SetPropertyValue("Syvatia.MAX01.EncoderRemapEnable", GetType(), 0);
                        return;
                    }
                    lock (_dataLock) {
                        leftPopupText = _max01Popup[(downLeftBand - 1) * 2];
                        rightPopupText = _max01Popup[(downLeftBand - 1) * 2 + 1];
                    }
                    // The text properties are set only after the band range check passes; an
                    // out-of-range band publishes remap 0 and returns early.
                    pluginManager.SetPropertyValue("Syvatia.MAX01.EncoderRemapEnable", GetType(), 1);
                } else {
                    if (downRightBand < 1 || downRightBand > 12) {
                        pluginManager.SetPropertyValue("Syvatia.MAX01.EncoderRemapEnable", GetType(), 0);
                        return;
                    }
                    lock (_dataLock) {
                        leftPopupText = _max01Popup[(downRightBand - 1) * 2];
                        rightPopupText = _max01Popup[(downRightBand - 1) * 2 + 1];
                    }
                    // Example: selection 3 with down-right band 5 uses indices 8 and 9 and
                    // publishes remap 2.
                    pluginManager.SetPropertyValue("Syvatia.MAX01.EncoderRemapEnable", GetType(), 2);
                }
                pluginManager.SetPropertyValue("Syvatia.MAX01.CurrentPopupLeftText", GetType(), leftPopupText);
                pluginManager.SetPropertyValue("Syvatia.MAX01.CurrentPopupRightText", GetType(), rightPopupText);
            }
        }

        /// <summary>
        /// Unlike the MAX01, text and remap properties are published on every update; they are
        /// empty and 0 unless selection 2 or 3 points at a band in 1..12.
        /// </summary>
        private void UpdateMax01V2Data(PluginManager pluginManager) {
            byte upLeft;
            byte upRight;
            byte downLeft;
            byte downRight;
            int popupSource = 0;
            string leftPopupText = "";
            string rightPopupText = "";
            lock (_dataLock) {
                upLeft = _max01V2Bands[0];
                upRight = _max01V2Bands[1];
                downLeft = _max01V2Bands[2];
                downRight = _max01V2Bands[3];
                int selectedBandSel = _max01V2BandSel;
                // For selection 0 this picks down-right, but the check below still rejects it, so
                // no text is taken.
                int selectedBand = selectedBandSel == 2 ? downLeft : downRight;
                if ((selectedBandSel == 2 || selectedBandSel == 3)
                    && selectedBand >= 1 && selectedBand <= 12) {
                    leftPopupText = _max01V2Popup[(selectedBand - 1) * 2] ?? "";
                    rightPopupText = _max01V2Popup[(selectedBand - 1) * 2 + 1] ?? "";
                    // The published remap value is 1 for the down-left source and 2 for the
                    // down-right source.
                    popupSource = selectedBandSel == 2 ? 1 : 2;
                }
            }

            pluginManager.SetPropertyValue("Syvatia.MAX01R.BandUpLeft", GetType(), upLeft);
            pluginManager.SetPropertyValue("Syvatia.MAX01R.BandUpRight", GetType(), upRight);
            pluginManager.SetPropertyValue("Syvatia.MAX01R.BandDownLeft", GetType(), downLeft);
            pluginManager.SetPropertyValue("Syvatia.MAX01R.BandDownRight", GetType(), downRight);
            pluginManager.SetPropertyValue("Syvatia.MAX01R.CurrentPopupLeftText", GetType(), leftPopupText);
            pluginManager.SetPropertyValue("Syvatia.MAX01R.CurrentPopupRightText", GetType(), rightPopupText);
            pluginManager.SetPropertyValue("Syvatia.MAX01R.EncoderRemapEnable", GetType(), popupSource);
        }

        /// <summary>
        /// Selection 1 takes popup text from the left band and 2 from the right band, and only for
        /// bands 1..12 whose text is valid. Example: selection 2 with right band 4 uses indices 6
        /// and 7.
        /// </summary>
        private void Update310ApexData(PluginManager pluginManager) {
            byte left;
            byte right;
            // Read once before the lock, so the text choice and the published remap value come
            // from the same selection.
            int bandSel = _apex310BandSel;
            string currentPopupLeftText = "";
            string currentPopupRightText = "";
            lock (_dataLock) {
                left = _apex310BandLeft;
                right = _apex310BandRight;
                // For selection 0 this picks the right band, but the selection check that follows
                // still rejects it.
                byte selectedBand = bandSel == 1 ? left : right;
                if ((bandSel == 1 || bandSel == 2) && selectedBand >= 1 && selectedBand <= 12
                    && _apex310PopupValid[selectedBand - 1]) {
                    currentPopupLeftText = _apex310Popup[(selectedBand - 1) * 2] ?? "";
                    currentPopupRightText = _apex310Popup[(selectedBand - 1) * 2 + 1] ?? "";
                }
            }

            pluginManager.SetPropertyValue("Syvatia.310APEX.BandLeft", GetType(), left);
            pluginManager.SetPropertyValue("Syvatia.310APEX.BandRight", GetType(), right);
            pluginManager.SetPropertyValue("Syvatia.310APEX.CurrentPopupLeftText", GetType(), currentPopupLeftText);
            pluginManager.SetPropertyValue("Syvatia.310APEX.CurrentPopupRightText", GetType(), currentPopupRightText);
            if (bandSel != 1 && bandSel != 2) {
                pluginManager.SetPropertyValue("Syvatia.310APEX.EncoderRemapEnable", GetType(), 0);
            } else {
                // The remap value is published as the selection itself, 1 or 2.
                pluginManager.SetPropertyValue("Syvatia.310APEX.EncoderRemapEnable", GetType(), bandSel);
            }
        }

        /// <summary>
        /// Same shape as the GT 300 update: the middle band selects the popup pair when remap is on
        /// and that band's text is valid.
        /// </summary>
        private void UpdateGp290V2Data(PluginManager pluginManager) {
            byte left;
            byte middle;
            byte right;
            // Read once with Volatile, so the text decision and the published remap flag agree.
            bool remapEnabled = Volatile.Read(ref _gp290V2RemapEnabled);
            string currentPopupLeftText = "";
            string currentPopupRightText = "";
            lock (_dataLock) {
                left = _gp290V2BandLeft;
                middle = _gp290V2BandMiddle;
                right = _gp290V2BandRight;
                if (remapEnabled && middle >= 1 && middle <= 12 && _gp290V2PopupValid[middle - 1]) {
                    currentPopupLeftText = _gp290V2Popup[(middle - 1) * 2] ?? "";
                    currentPopupRightText = _gp290V2Popup[(middle - 1) * 2 + 1] ?? "";
                }
            }

            pluginManager.SetPropertyValue("Syvatia.290GPX.BandLeft", GetType(), left);
            pluginManager.SetPropertyValue("Syvatia.290GPX.BandMiddle", GetType(), middle);
            pluginManager.SetPropertyValue("Syvatia.290GPX.BandRight", GetType(), right);
            pluginManager.SetPropertyValue("Syvatia.290GPX.CurrentPopupLeftText", GetType(), currentPopupLeftText);
            pluginManager.SetPropertyValue("Syvatia.290GPX.CurrentPopupRightText", GetType(), currentPopupRightText);
            pluginManager.SetPropertyValue("Syvatia.290GPX.EncoderRemapEnable", GetType(), remapEnabled ? 1 : 0);
        }

        /// <summary>
        /// H.AO has no popup texts; only the band positions and the selection-based remap value are
        /// published.
        /// </summary>
        private void UpdateHaoData(PluginManager pluginManager) {
            byte left;
            byte right;
            lock (_dataLock) {
                left = _haoBandLeft;
                right = _haoBandRight;
            }

            pluginManager.SetPropertyValue("Syvatia.H.AO.BandLeft", GetType(), left);
            pluginManager.SetPropertyValue("Syvatia.H.AO.BandRight", GetType(), right);
            // Example: _haoBandSel 2 publishes 2; 0 publishes 0.
            if (_haoBandSel != 1 && _haoBandSel != 2) {
                pluginManager.SetPropertyValue("Syvatia.H.AO.EncoderRemapEnable", GetType(), 0);
            } else {
                pluginManager.SetPropertyValue("Syvatia.H.AO.EncoderRemapEnable", GetType(), _haoBandSel);
            }
        }

        /// <summary>
        /// Raised on whichever thread changes a property, including the scan, link tick and HID
        /// timer threads.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the check and the call
        /// cannot cause a null call.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Per-device state for one CSD Nano: the raw id for service and switch calls, the UI row,
        /// the live service with its disconnect delegate and generation, the open backoff time and
        /// whether forwarding is confirmed.
        /// </summary>
        private sealed class CsdNanoRuntime {
            public string DeviceId;
            public string DisplayName;
            public CsdNanoDeviceItem ViewModel;
            public MmfJpegDisplayService Service;
            public SyvatiaSimhubPluginCooperation.SwitchState LastSwitchState;
            public Action DisconnectedHandler;
            /// <summary>
            /// MinValue means an open may be tried on the next tick; failures push it 2.5 s or 3 s
            /// ahead.
            /// </summary>
            public DateTime NextOpenAttemptUtc;
            /// <summary>
            /// Incremented on service creation and on release; disconnect events carrying an older
            /// value are ignored.
            /// </summary>
            public int ServiceGeneration;
            /// <summary>
            /// True only after an open that passed the ownership recheck; release resets it, and it
            /// decides whether a stop gets logged.
            /// </summary>
            public bool HandleOwned;
        }

        /// <summary>
        /// One row in the CSD Nano list. Every IsEnabled change calls back into the plugin,
        /// including changes made by SyncCsdNanoDeviceItem, which the plugin filters out with its
        /// sync flag.
        /// </summary>
        public sealed class CsdNanoDeviceItem : INotifyPropertyChanged {
            private readonly SyvatiaPlugin plugin;
            private string displayName;
            private string deviceIdShort;
            private string status;
            private bool isEnabled;

            /// <summary>
            /// Kept internal so only the plugin creates rows, each tied to the plugin that receives
            /// its toggles.
            /// </summary>
            internal CsdNanoDeviceItem(SyvatiaPlugin plugin, string deviceId) {
                this.plugin = plugin;
                DeviceId = deviceId;
            }

            public string DeviceId { get; private set; }

            public string DisplayName {
                get { return displayName; }
                set {
                    if (displayName == value) {
                        return;
                    }

                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }

            public string DeviceIdShort {
                get { return deviceIdShort; }
                set {
                    if (deviceIdShort == value) {
                        return;
                    }

                    deviceIdShort = value;
                    OnPropertyChanged("DeviceIdShort");
                }
            }

            public string Status {
                get { return status; }
                set {
                    if (status == value) {
                        return;
                    }

                    status = value;
                    OnPropertyChanged("Status");
                }
            }

            /// <summary>
            /// Setting the same value does nothing, so re-syncing an unchanged switch neither
            /// raises events nor writes to shared memory.
            /// </summary>
            public bool IsEnabled {
                get { return isEnabled; }
                set {
                    if (isEnabled == value) {
                        return;
                    }

                    isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                    // Called after the change event, so the row shows the new state before the
                    // plugin tries to write the switch.
                    plugin.SetCsdNanoDeviceEnabledFromUi(this, value);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string propertyName) {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

    }
}
