/*
 * Coordinates on/off switches for display devices between this SimHub plugin and a second process
 * through a named shared memory block, a named mutex and a named event. Open maps the block,
 * creating it if absent, and wipes and stamps it when its magic or version differs. Every read or
 * write then goes through WithLock: an in-process lock, then the cross-process mutex, then a raw
 * pointer to the mapped SharedState. Each process keeps a heartbeat in the header, and
 * RecalculateOwner turns the switch state and the two heartbeats into a per-slot owner. Writers
 * bump seq counters and set the changed event only when something they compare actually changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syvatia.Plugin
{
    internal sealed partial class SyvatiaSimhubPluginCooperation : IDisposable
    {
        /// <summary>
        /// Process identifiers stored in a slot's owner and writer_id fields; AppNone means no
        /// process holds or has written the slot.
        /// </summary>
        public const int AppNone = 0;
        public const int AppSyvatiaLink = 1;
        public const int AppSimhubPlugin = 2;

        /// <summary>
        /// Open checks the header against this magic and version, and a mismatch wipes the whole
        /// block.
        /// </summary>
        private const uint SharedMemoryMagic = 0x43534853;
        private const uint SharedMemoryVersion = 3;
        /// <summary>
        /// Fixed slot count; the table never grows, so FindFreeSwitch returns null once all 1024
        /// slots are valid.
        /// </summary>
        private const int MaxSwitchCount = 1024;
        private const int ProcessStateSize = 12; // int + long
        /// <summary>
        /// Must equal the packed size of SwitchItem: seven ints (28 bytes) plus 128 + 64 + 64 byte
        /// arrays gives 284.
        /// </summary>
        private const int SwitchItemSize = 284;
        /// <summary>
        /// Must equal the packed size of SharedState: three 4-byte fields plus two 12-byte
        /// ProcessState values gives 36; the slot array starts right after it.
        /// </summary>
        private const int SharedHeaderSize = 36;
        /// <summary>
        /// 36 + 284 * 1024 = 290852 bytes, the size used both to create the mapping and to open the
        /// view.
        /// </summary>
        private const int SharedStateSize = SharedHeaderSize + (SwitchItemSize * MaxSwitchCount);
        /// <summary>
        /// Values stored in SwitchItem.switch_type; a slot counts as a given device kind only when
        /// valid is also 1.
        /// </summary>
        private const int SwitchCsdNanoSimhub = 1;
        private const int SwitchApex310Simhub = 2;
        private const int SwitchGt300Simhub = 3;
        private const int SwitchHyperpoleSimhub = 4;
        private const int SwitchMax01V2Simhub = 5;
        private const int SwitchGp290V2Simhub = 6;
        /// <summary>
        /// A heartbeat is alive only while it is under 1500 ms old, so a process must refresh it
        /// faster than that to keep ownership.
        /// </summary>
        private const int HeartbeatAliveTimeoutMs = 1500;
        /// <summary>
        /// The Local\ prefix places these kernel objects in the current session's namespace, so
        /// both processes must run in the same session to find each other.
        /// </summary>
        private const string SharedMemoryName = @"Local\SyvatiaLink_SimhubPlugin_SwitchSharedMemory";
        private const string MutexName = @"Local\SyvatiaLink_SimhubPlugin_SwitchMutex";
        private const string ChangedEventName = @"Local\SyvatiaLink_SimhubPlugin_SwitchChangedEvent";

        /// <summary>
        /// Guards the handle fields inside this process; the named mutex does the same job across
        /// processes.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Last times an open failure or a mutex timeout was logged, used to limit repeated log
        /// lines to about one per 5 seconds.
        /// </summary>
        private DateTime lastOpenFailureLogUtc = DateTime.MinValue;
        private DateTime lastMutexTimeoutLogUtc = DateTime.MinValue;

        /// <summary>
        /// These four handles are created together in Open and released together in DisposeLocked;
        /// accessor being non-null is the sign that the rest are usable.
        /// </summary>
        private MemoryMappedFile sharedMemory;
        private MemoryMappedViewAccessor accessor;
        private Mutex mutex;
        private EventWaitHandle changedEvent;
        /// <summary>
        /// Once set, Open refuses to reopen, so any later WithLock call fails instead of recreating
        /// the mapping.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Reports only that the view is mapped in this process; it says nothing about whether the
        /// other process is running.
        /// </summary>
        public bool IsReady
        {
            get
            {
                lock (syncRoot)
                {
                    return accessor != null;
                }
            }
        }

        /// <summary>
        /// Checks only the other process's heartbeat timestamp, not its alive flag; it returns
        /// false both when that heartbeat is stale and when the lock cannot be taken.
        /// </summary>
        public unsafe bool IsSyvatiaLinkAlive()
        {
            bool isAlive = false;
            WithLock((SharedState* state) =>
            {
                isAlive = IsAlive(state->syvatia_link.heartbeat_ms, CurrentMilliseconds());
                return true;
            });
            return isAlive;
        }

        /// <summary>
        /// Packed with Pack = 1 so the long follows the int directly, giving the 12 bytes that
        /// ProcessStateSize and SharedHeaderSize rely on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ProcessState
        {
            public int alive;
            public long heartbeat_ms;
        }

        /// <summary>
        /// Header at offset 0 of the mapping; its packed layout must match the other process byte
        /// for byte, so field order and types cannot change without bumping SharedMemoryVersion.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SharedState
        {
            public uint magic;
            public uint version;
            public int global_seq;
            public ProcessState syvatia_link;
            public ProcessState simhub_plugin;
        }

        /// <summary>
        /// One 284-byte slot in the table after the header; strings are stored as zero-terminated
        /// UTF-8 in fixed buffers, written by WriteUtf8 and read by ReadUtf8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct SwitchItem
        {
            public int ui_state;
            public int owner;
            public int seq;
            public int writer_id;
            public int valid;
            public int switch_type;
            public int device_online;
            public fixed byte device_id_utf8[128];
            public fixed byte device_name_utf8[64];
            public fixed byte reserved[64];
        }

        /// <summary>
        /// Idempotent: it returns true at once when already mapped and false after Dispose. On any
        /// failure part-way through, DisposeLocked releases whatever was created so the next call
        /// starts clean.
        /// </summary>
        public unsafe bool Open()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                // Also stops the nested WithLock below from recursing: EnsureOpen sees the
                // accessor set and does not call Open again.
                if (accessor != null)
                {
                    return true;
                }

                try
                {
                    if (!TryOpenSharedMemory())
                    {
                        return false;
                    }

                    // The view starts at offset 0, so the pointer taken in WithLock is the address
                    // of SharedState itself.
                    accessor = sharedMemory.CreateViewAccessor(
                        0,
                        SharedStateSize,
                        MemoryMappedFileAccess.ReadWrite);

                    // Both handles must exist before WithLock runs, because WithLock waits on the
                    // mutex and NotifyChanged sets the event.
                    mutex = OpenOrCreateMutex();
                    changedEvent = OpenOrCreateChangedEvent();

                    // Monitor locks are reentrant, so WithLock can take syncRoot again while Open
                    // already holds it.
                    return WithLock((SharedState* state) =>
                    {
                        // A fresh mapping reads as all zeros and so fails this check too, which
                        // means a newly created block is initialized here; a block from a
                        // different layout version is wiped in the same way.
                        if (state->magic != SharedMemoryMagic || state->version != SharedMemoryVersion)
                        {
                            InitializeState(state);
                            NotifyChanged();
                        }

                        return true;
                    });
                }
                catch (Exception ex)
                {
                    // Reaches here for exceptions not handled in TryOpenSharedMemory, such as a
                    // failure to create the view, mutex or event.
                    LogOpenFailure("Syvatia SimHub cooperation shared memory open failed: " + ex);
                    DisposeLocked();
                    return false;
                }
            }
        }

        /// <summary>
        /// Tries to open an existing mapping first and creates one only when none exists
        /// (FileNotFoundException). Any other open error is logged and yields false without trying
        /// to create.
        /// </summary>
        private bool TryOpenSharedMemory()
        {
            try
            {
                sharedMemory = MemoryMappedFile.OpenExisting(
                    SharedMemoryName,
                    MemoryMappedFileRights.ReadWrite);
                return true;
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception ex)
            {
                LogOpenFailure("Syvatia SimHub cooperation shared memory open existing failed: " + ex);
                return false;
            }

            // CreateOrOpen also handles the race where the other process creates the mapping
            // between the two calls, since it opens the existing one in that case.
            try
            {
                sharedMemory = MemoryMappedFile.CreateOrOpen(
                    SharedMemoryName,
                    SharedStateSize,
                    MemoryMappedFileAccess.ReadWrite);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only access errors are turned into false here; other exceptions from
                // CreateOrOpen reach the catch in Open.
                LogOpenFailure("Syvatia SimHub cooperation shared memory is not available yet or cannot be created without Global object permission: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A named Mutex constructed with initiallyOwned false does not take ownership, so creating
        /// it here never leaves this process holding the lock.
        /// </summary>
        private Mutex OpenOrCreateMutex()
        {
            try
            {
                return Mutex.OpenExisting(MutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return new Mutex(false, MutexName);
            }
        }

        /// <summary>
        /// Opens the shared change event, creating it when no process has made it yet.
        /// </summary>
        private EventWaitHandle OpenOrCreateChangedEvent()
        {
            try
            {
                return EventWaitHandle.OpenExisting(ChangedEventName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Manual-reset means a Set stays signaled until someone resets it; this code only
                // ever sets it.
                return new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    ChangedEventName);
            }
        }

        /// <summary>
        /// This must run more often than every 1500 ms; otherwise RecalculateOwner treats the
        /// plugin as gone and ownership moves away.
        /// </summary>
        public unsafe void UpdateSimhubHeartbeat()
        {
            WithLock((SharedState* state) =>
            {
                state->simhub_plugin.alive = 1;
                state->simhub_plugin.heartbeat_ms = CurrentMilliseconds();
                // Rechecks ownership of every managed slot so that a switch owned by AppNone or
                // AppSyvatiaLink passes to this plugin once its heartbeat is live again.
                RecalculateManagedOwners(state);
                // Keep the plugin lifetime readable without waking SyvatiaLink's
                // switch-changed event every timer tick.
                return true;
            });
        }

        /// <summary>
        /// This works in two passes. First, every CSD Nano slot this plugin last wrote (or
        /// registered before anyone switched it) and had marked online is set offline. Then each
        /// connected device in dev mode is marked online again, so only devices missing from the
        /// list stay offline. Slots last written by the other process keep their online flag.
        /// Returns false only for a null list or a lock failure.
        /// </summary>
        public unsafe bool RegisterCsdNanoDevices(IReadOnlyList<MmfJpegUsbDevice.ConnectedDeviceInfo> connectedDevices)
        {
            if (connectedDevices == null)
            {
                return false;
            }

            // Captured by the lambda and set by both passes, so one NotifyChanged covers offline
            // and online changes together.
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                for (int i = 0; i < MaxSwitchCount; i++)
                {
                    SwitchItem* item = &GetSwitches(state)[i];
                    if (IsCsdNanoSwitch(item) &&
                        item->device_online == 1 &&
                        item->writer_id == AppSimhubPlugin)
                    {
                        item->device_online = 0;
                        changed = true;
                    }
                }

                foreach (MmfJpegUsbDevice.ConnectedDeviceInfo device in connectedDevices)
                {
                    if (!device.IsCsdDevMode())
                    {
                        continue;
                    }

                    // Device ids that begin with bus= (case-insensitive, after trimming) are not
                    // registered, so they never get a slot.
                    if (IsTemporaryDeviceId(device.DeviceIdBusKey))
                    {
                        continue;
                    }

                    // Reuses the slot already holding this device id; only an unknown id takes a
                    // new slot.
                    SwitchItem* item = FindCsdNanoSwitch(state, device.DeviceIdBusKey);
                    if (item == null)
                    {
                        item = FindFreeSwitch(state);
                    }

                    // All 1024 slots are in use, so this device is skipped while the others are
                    // still processed.
                    if (item == null)
                    {
                        continue;
                    }

                    changed |= WriteUtf8IfChanged(item->device_id_utf8, 128, device.DeviceIdBusKey);
                    changed |= WriteUtf8IfChanged(item->device_name_utf8, 64, GetDeviceName(device));

                    // Snapshot before writing so that a notification is sent only when online
                    // state, owner or seq differ from what was there before.
                    int wasOnline = item->device_online;
                    int previousOwner = item->owner;
                    int previousSeq = item->seq;
                    item->switch_type = SwitchCsdNanoSimhub;
                    item->device_online = 1;
                    item->valid = 1;
                    // A slot that no one has switched yet counts as this plugin's, so the offline
                    // pass also covers it.
                    if (item->writer_id == AppNone)
                    {
                        item->writer_id = AppSimhubPlugin;
                    }
                    // Owner depends on ui_state, the new online flag and both heartbeats; a device
                    // coming back online with its switch on can gain an owner here.
                    RecalculateOwner(state, item, CurrentMilliseconds());
                    changed |= wasOnline != 1;
                    changed |= previousOwner != item->owner;
                    changed |= previousSeq != item->seq;
                }

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Returns every valid CSD Nano slot in table order. Owners are recalculated and written
        /// back into shared memory while reading, without setting the change event. If the lock
        /// fails, the list is empty.
        /// </summary>
        public unsafe IReadOnlyList<SwitchState> ReadCsdNanoSwitches()
        {
            List<SwitchState> switches = new List<SwitchState>();
            WithLock((SharedState* state) =>
            {
                long now = CurrentMilliseconds();
                SwitchItem* items = GetSwitches(state);
                for (int i = 0; i < MaxSwitchCount; i++)
                {
                    SwitchItem* item = &items[i];
                    if (!IsCsdNanoSwitch(item))
                    {
                        continue;
                    }

                    RecalculateOwner(state, item, now);
                    switches.Add(ReadSwitch(i, item));
                }

                return true;
            });

            return switches;
        }

        /// <summary>
        /// Sets one CSD Nano switch by device id and, when asked to turn it on exclusively,
        /// switches off all other CSD Nano switches. Returns false for a blank id, an unknown id or
        /// a lock failure, and true otherwise even when nothing changed.
        /// </summary>
        public unsafe bool SetCsdNanoSwitchState(string deviceId, int uiState, bool turnOffOtherCsdNanoSwitches)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return false;
            }

            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                // The target is located before any slot is touched, so an unknown id leaves the
                // whole table unchanged.
                int targetIndex = FindCsdNanoSwitchIndex(state, deviceId);
                if (targetIndex < 0)
                {
                    return false;
                }

                long now = CurrentMilliseconds();
                // Any non-zero input counts as on; for example, 5 and -1 both store 1.
                int normalizedUiState = uiState != 0 ? 1 : 0;
                SwitchItem* items = GetSwitches(state);
                for (int i = 0; i < MaxSwitchCount; i++)
                {
                    SwitchItem* item = &items[i];
                    if (!IsCsdNanoSwitch(item))
                    {
                        continue;
                    }

                    bool isTarget = i == targetIndex;
                    // Other slots are forced off only when turnOffOtherCsdNanoSwitches is true and
                    // the target is being turned on. For example, with A, B and C on, turning B on
                    // exclusively sets A and C to 0; turning B off leaves A and C as they are.
                    if (!isTarget && (!turnOffOtherCsdNanoSwitches || normalizedUiState != 1))
                    {
                        RecalculateOwner(state, item, now);
                        continue;
                    }

                    int desiredUiState = isTarget ? normalizedUiState : 0;
                    // Nothing is written when the value already matches and this plugin is already
                    // the last writer, so seq numbers do not grow on repeated calls.
                    if (item->ui_state == desiredUiState && item->writer_id == AppSimhubPlugin)
                    {
                        RecalculateOwner(state, item, now);
                        continue;
                    }

                    // The write also claims writer_id, so a slot whose value matched but was last
                    // written by the other process still gets a seq bump. global_seq goes up once
                    // for each slot written.
                    item->ui_state = desiredUiState;
                    item->writer_id = AppSimhubPlugin;
                    item->seq++;
                    state->global_seq++;
                    RecalculateOwner(state, item, now);
                    changed = true;
                }

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Returns false with a default SwitchState when the id is not found or the lock fails; on
        /// success the owner is recalculated in shared memory before it is copied out.
        /// </summary>
        public unsafe bool TryReadCsdNanoSwitch(string deviceId, out SwitchState switchState)
        {
            SwitchState result = default(SwitchState);
            bool found = WithLock((SharedState* state) =>
            {
                int index = FindCsdNanoSwitchIndex(state, deviceId);
                if (index < 0)
                {
                    return false;
                }

                SwitchItem* item = &GetSwitches(state)[index];
                RecalculateOwner(state, item, CurrentMilliseconds());
                result = ReadSwitch(index, item);
                return true;
            });

            switchState = result;
            return found;
        }

        /// <summary>
        /// Registers the single Apex310 slot under a fixed id and name, reusing the first valid
        /// slot of that type or taking a free one. Returns false for a null device, a full table or
        /// a lock failure.
        /// </summary>
        public unsafe bool RegisterApex310Device(MmfJpegUsbDevice.ConnectedDeviceInfo device)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                if (device == null)
                {
                    return false;
                }

                SwitchItem* item = FindApex310Switch(state);
                if (item == null)
                {
                    item = FindFreeSwitch(state);
                }

                if (item == null)
                {
                    return false;
                }

                // Fixed strings, so only one Apex310 slot is kept no matter how many devices are
                // attached.
                changed |= WriteUtf8IfChanged(item->device_id_utf8, 128, "APEX310");
                changed |= WriteUtf8IfChanged(item->device_name_utf8, 64, "Apex 310 Display");

                int wasOnline = item->device_online;
                int previousOwner = item->owner;
                int previousSeq = item->seq;
                item->switch_type = SwitchApex310Simhub;
                item->device_online = 1;
                item->valid = 1;
                if (item->writer_id != AppSimhubPlugin || (item->owner != AppSyvatiaLink && item->owner != AppSimhubPlugin))
                {
                    item->owner = AppSyvatiaLink;
                }
                RecalculateOwner(state, item, CurrentMilliseconds());
                changed |= wasOnline != 1;
                changed |= previousOwner != item->owner;
                changed |= previousSeq != item->seq;

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Returns false when no Apex310 slot is registered; otherwise recalculates its owner and
        /// copies it out.
        /// </summary>
        public unsafe bool TryReadApex310Switch(out SwitchState switchState)
        {
            SwitchState result = default(SwitchState);
            bool found = WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindApex310Switch(state);
                if (item == null)
                {
                    return false;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                // These single-device slots are located by type rather than by position, so -1 is
                // passed as the index.
                result = ReadSwitch(-1, item);
                return true;
            });

            switchState = result;
            return found;
        }

        /// <summary>
        /// Turns the Apex310 switch on for any non-zero value and off for zero. Returns false only
        /// when no slot is registered or the lock fails.
        /// </summary>
        public unsafe bool SetApex310SwitchState(int uiState)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindApex310Switch(state);
                if (item == null)
                {
                    return false;
                }

                int normalized = uiState != 0 ? 1 : 0;
                // Writes, bumps seq and global_seq, and notifies when the value differs or the
                // other process was the last writer; otherwise only the owner is recalculated.
                if (item->ui_state != normalized || item->writer_id != AppSimhubPlugin)
                {
                    item->ui_state = normalized;
                    item->writer_id = AppSimhubPlugin;
                    item->seq++;
                    state->global_seq++;
                    changed = true;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same steps as RegisterApex310Device, applied to the single Hyperpole slot with its own
        /// fixed id and name.
        /// </summary>
        public unsafe bool RegisterHyperpoleDevice(MmfRgb565UsbDevice.ConnectedDeviceInfo device)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                if (device == null)
                {
                    return false;
                }

                SwitchItem* item = FindHyperpoleSwitch(state);
                if (item == null)
                {
                    item = FindFreeSwitch(state);
                }

                if (item == null)
                {
                    return false;
                }

                changed |= WriteUtf8IfChanged(item->device_id_utf8, 128, "HYPERPOLE");
                changed |= WriteUtf8IfChanged(item->device_name_utf8, 64, "Hyperpole Display");

                int wasOnline = item->device_online;
                int previousOwner = item->owner;
                int previousSeq = item->seq;
                item->switch_type = SwitchHyperpoleSimhub;
                item->device_online = 1;
                item->valid = 1;
                if (item->writer_id != AppSimhubPlugin || (item->owner != AppSyvatiaLink && item->owner != AppSimhubPlugin))
                {
                    item->owner = AppSyvatiaLink;
                }
                RecalculateOwner(state, item, CurrentMilliseconds());
                changed |= wasOnline != 1;
                changed |= previousOwner != item->owner;
                changed |= previousSeq != item->seq;

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same as TryReadApex310Switch, for the Hyperpole slot.
        /// </summary>
        public unsafe bool TryReadHyperpoleSwitch(out SwitchState switchState)
        {
            SwitchState result = default(SwitchState);
            bool found = WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindHyperpoleSwitch(state);
                if (item == null)
                {
                    return false;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                result = ReadSwitch(-1, item);
                return true;
            });

            switchState = result;
            return found;
        }

        /// <summary>
        /// Same as SetApex310SwitchState, for the Hyperpole slot.
        /// </summary>
        public unsafe bool SetHyperpoleSwitchState(int uiState)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindHyperpoleSwitch(state);
                if (item == null)
                {
                    return false;
                }

                int normalized = uiState != 0 ? 1 : 0;
                if (item->ui_state != normalized || item->writer_id != AppSimhubPlugin)
                {
                    item->ui_state = normalized;
                    item->writer_id = AppSimhubPlugin;
                    item->seq++;
                    state->global_seq++;
                    changed = true;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same steps as RegisterApex310Device, applied to the single Max01V2 slot with its own
        /// fixed id and name.
        /// </summary>
        public unsafe bool RegisterMax01V2Device(MmfRgb565UsbDevice.ConnectedDeviceInfo device)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                if (device == null)
                {
                    return false;
                }

                SwitchItem* item = FindMax01V2Switch(state);
                if (item == null)
                {
                    item = FindFreeSwitch(state);
                }

                if (item == null)
                {
                    return false;
                }

                changed |= WriteUtf8IfChanged(item->device_id_utf8, 128, "MAX01V2");
                changed |= WriteUtf8IfChanged(item->device_name_utf8, 64, "Max01 V2 Display");

                int wasOnline = item->device_online;
                int previousOwner = item->owner;
                int previousSeq = item->seq;
                item->switch_type = SwitchMax01V2Simhub;
                item->device_online = 1;
                item->valid = 1;
                if (item->writer_id != AppSimhubPlugin || (item->owner != AppSyvatiaLink && item->owner != AppSimhubPlugin))
                {
                    item->owner = AppSyvatiaLink;
                }
                RecalculateOwner(state, item, CurrentMilliseconds());
                changed |= wasOnline != 1;
                changed |= previousOwner != item->owner;
                changed |= previousSeq != item->seq;

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same as TryReadApex310Switch, for the Max01V2 slot.
        /// </summary>
        public unsafe bool TryReadMax01V2Switch(out SwitchState switchState)
        {
            SwitchState result = default(SwitchState);
            bool found = WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindMax01V2Switch(state);
                if (item == null)
                {
                    return false;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                result = ReadSwitch(-1, item);
                return true;
            });

            switchState = result;
            return found;
        }

        /// <summary>
        /// Same as SetApex310SwitchState, for the Max01V2 slot.
        /// </summary>
        public unsafe bool SetMax01V2SwitchState(int uiState)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindMax01V2Switch(state);
                if (item == null)
                {
                    return false;
                }

                int normalized = uiState != 0 ? 1 : 0;
                if (item->ui_state != normalized || item->writer_id != AppSimhubPlugin)
                {
                    item->ui_state = normalized;
                    item->writer_id = AppSimhubPlugin;
                    item->seq++;
                    state->global_seq++;
                    changed = true;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same steps as RegisterApex310Device, applied to the single GP290V2 slot with its own
        /// fixed id and name.
        /// </summary>
        public unsafe bool RegisterGp290V2Device(MmfRgb565UsbDevice.ConnectedDeviceInfo device)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                if (device == null)
                {
                    return false;
                }

                SwitchItem* item = FindGp290V2Switch(state);
                if (item == null)
                {
                    item = FindFreeSwitch(state);
                }

                if (item == null)
                {
                    return false;
                }

                changed |= WriteUtf8IfChanged(item->device_id_utf8, 128, "GP290V2");
                changed |= WriteUtf8IfChanged(item->device_name_utf8, 64, "GP290 V2 Display");

                int wasOnline = item->device_online;
                int previousOwner = item->owner;
                int previousSeq = item->seq;
                item->switch_type = SwitchGp290V2Simhub;
                item->device_online = 1;
                item->valid = 1;
                if (item->writer_id != AppSimhubPlugin || (item->owner != AppSyvatiaLink && item->owner != AppSimhubPlugin))
                {
                    item->owner = AppSyvatiaLink;
                }
                RecalculateOwner(state, item, CurrentMilliseconds());
                changed |= wasOnline != 1;
                changed |= previousOwner != item->owner;
                changed |= previousSeq != item->seq;

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same as TryReadApex310Switch, for the GP290V2 slot.
        /// </summary>
        public unsafe bool TryReadGp290V2Switch(out SwitchState switchState)
        {
            SwitchState result = default(SwitchState);
            bool found = WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindGp290V2Switch(state);
                if (item == null)
                {
                    return false;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                result = ReadSwitch(-1, item);
                return true;
            });

            switchState = result;
            return found;
        }

        /// <summary>
        /// Same as SetApex310SwitchState, for the GP290V2 slot.
        /// </summary>
        public unsafe bool SetGp290V2SwitchState(int uiState)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindGp290V2Switch(state);
                if (item == null)
                {
                    return false;
                }

                int normalized = uiState != 0 ? 1 : 0;
                if (item->ui_state != normalized || item->writer_id != AppSimhubPlugin)
                {
                    item->ui_state = normalized;
                    item->writer_id = AppSimhubPlugin;
                    item->seq++;
                    state->global_seq++;
                    changed = true;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same steps as RegisterApex310Device, applied to the single GT300 slot with its own fixed
        /// id and name.
        /// </summary>
        public unsafe bool RegisterGt300Device(MmfJpegUsbDevice.ConnectedDeviceInfo device)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                if (device == null)
                {
                    return false;
                }

                SwitchItem* item = FindGt300Switch(state);
                if (item == null)
                {
                    item = FindFreeSwitch(state);
                }

                if (item == null)
                {
                    return false;
                }

                changed |= WriteUtf8IfChanged(item->device_id_utf8, 128, "GT300");
                changed |= WriteUtf8IfChanged(item->device_name_utf8, 64, "GT300 Display");

                int wasOnline = item->device_online;
                int previousOwner = item->owner;
                int previousSeq = item->seq;
                item->switch_type = SwitchGt300Simhub;
                item->device_online = 1;
                item->valid = 1;
                if (item->writer_id != AppSimhubPlugin || (item->owner != AppSyvatiaLink && item->owner != AppSimhubPlugin))
                {
                    item->owner = AppSyvatiaLink;
                }
                RecalculateOwner(state, item, CurrentMilliseconds());
                changed |= wasOnline != 1;
                changed |= previousOwner != item->owner;
                changed |= previousSeq != item->seq;

                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// Same as TryReadApex310Switch, for the GT300 slot.
        /// </summary>
        public unsafe bool TryReadGt300Switch(out SwitchState switchState)
        {
            SwitchState result = default(SwitchState);
            bool found = WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindGt300Switch(state);
                if (item == null)
                {
                    return false;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                result = ReadSwitch(-1, item);
                return true;
            });

            switchState = result;
            return found;
        }

        /// <summary>
        /// Same as SetApex310SwitchState, for the GT300 slot.
        /// </summary>
        public unsafe bool SetGt300SwitchState(int uiState)
        {
            bool changed = false;
            return WithLock((SharedState* state) =>
            {
                SwitchItem* item = FindGt300Switch(state);
                if (item == null)
                {
                    return false;
                }

                int normalized = uiState != 0 ? 1 : 0;
                if (item->ui_state != normalized || item->writer_id != AppSimhubPlugin)
                {
                    item->ui_state = normalized;
                    item->writer_id = AppSimhubPlugin;
                    item->seq++;
                    state->global_seq++;
                    changed = true;
                }

                RecalculateOwner(state, item, CurrentMilliseconds());
                if (changed)
                {
                    NotifyChanged();
                }

                return true;
            });
        }

        /// <summary>
        /// The one entry point for touching shared memory. It opens lazily, holds syncRoot and then
        /// the named mutex, and passes a pointer to the header to the action. The action's return
        /// value becomes the result, and false is returned for a null action, an open failure, a
        /// mutex timeout or an exception.
        /// </summary>
        private unsafe bool WithLock(SharedStateAction action)
        {
            if (action == null)
            {
                return false;
            }

            lock (syncRoot)
            {
                if (!EnsureOpen())
                {
                    return false;
                }

                bool hasMutex = false;
                byte* pointer = null;
                try
                {
                    // Waits at most 100 ms, so a stalled peer makes calls fail quickly instead of
                    // blocking SimHub threads.
                    hasMutex = mutex.WaitOne(100);
                    if (!hasMutex)
                    {
                        if (LogThrottler.ShouldLog(ref lastMutexTimeoutLogUtc, 5.0))
                        {
                            SimHub.Logging.Current.Error("Syvatia SimHub cooperation mutex wait timed out");
                        }
                        return false;
                    }

                    // AcquirePointer adds a reference to the view handle; ReleasePointer in
                    // finally removes it, and only if a pointer was actually obtained.
                    accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                    return action((SharedState*)pointer);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is owned by the thread that receives this exception, so
                    // the action still runs and the mutex is still released in finally.
                    hasMutex = true;
                    accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                    return action((SharedState*)pointer);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error("Syvatia SimHub cooperation operation failed: " + ex);
                    return false;
                }
                finally
                {
                    // Releases the pointer before the mutex, so the other process cannot take the
                    // mutex while this side still holds the view pointer.
                    if (pointer != null)
                    {
                        accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                    }

                    if (hasMutex)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Callback shape for WithLock; the pointer is valid only during the call and must not be
        /// stored.
        /// </summary>
        private unsafe delegate bool SharedStateAction(SharedState* state);

        /// <summary>
        /// Called while syncRoot is held; if the view is not mapped it tries Open again, so a peer
        /// that starts late is picked up on a later call.
        /// </summary>
        private bool EnsureOpen()
        {
            return accessor != null || Open();
        }

        /// <summary>
        /// Signals the shared event after changes; an error here is logged but does not undo or
        /// fail the write that came before it.
        /// </summary>
        private void NotifyChanged()
        {
            try
            {
                if (changedEvent != null)
                {
                    changedEvent.Set();
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Syvatia SimHub cooperation event notify failed: " + ex);
            }
        }

        /// <summary>
        /// Logs at most once every 5 seconds, measured from the last logged message; messages in
        /// between are dropped.
        /// </summary>
        private void LogOpenFailure(string message)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastOpenFailureLogUtc).TotalSeconds < 5.0)
            {
                return;
            }

            lastOpenFailureLogUtc = now;
            SimHub.Logging.Current.Info(message);
        }

        /// <summary>
        /// Zeroes all 290852 bytes, which clears both heartbeats and makes every slot invalid, then
        /// stamps the magic and version so later opens keep the data.
        /// </summary>
        private static unsafe void InitializeState(SharedState* state)
        {
            byte* bytes = (byte*)state;
            for (int i = 0; i < SharedStateSize; i++)
            {
                bytes[i] = 0;
            }

            state->magic = SharedMemoryMagic;
            state->version = SharedMemoryVersion;
            state->global_seq = 0;
        }

        /// <summary>
        /// Refreshes the owner of every valid slot of the six managed types using one timestamp for
        /// all of them.
        /// </summary>
        private static unsafe void RecalculateManagedOwners(SharedState* state)
        {
            long now = CurrentMilliseconds();
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                SwitchItem* item = &items[i];
                if (IsManagedMmfSwitch(item))
                {
                    RecalculateOwner(state, item, now);
                }
            }
        }

        /// <summary>
        /// Ownership rule: a switch that is off or whose device is offline has no owner. Otherwise
        /// a live plugin heartbeat wins over a live AppSyvatiaLink heartbeat, and with neither
        /// alive the owner is AppNone. Only owner is written here; seq and the changed event are
        /// left alone, so callers compare before and after to decide whether to notify.
        /// </summary>
        private static unsafe void RecalculateOwner(SharedState* state, SwitchItem* item, long nowMs)
        {
            if (item->ui_state == 0 || item->device_online == 0)
            {
                item->owner = AppNone;
                return;
            }

            if (IsAlive(state->simhub_plugin.heartbeat_ms, nowMs))
            {
                item->owner = AppSimhubPlugin;
                return;
            }

            if (IsAlive(state->syvatia_link.heartbeat_ms, nowMs))
            {
                item->owner = AppSyvatiaLink;
                return;
            }

            item->owner = AppNone;
        }

        /// <summary>
        /// A zero heartbeat never counts as alive, and Dispose writes zero on exit. Example: with a
        /// heartbeat at 10000, a time of 11499 is alive (1499 &lt; 1500) and 11500 is not.
        /// </summary>
        private static bool IsAlive(long heartbeatMs, long nowMs)
        {
            return heartbeatMs > 0 && nowMs - heartbeatMs < HeartbeatAliveTimeoutMs;
        }

        /// <summary>
        /// Both the valid flag and the type must match; slots with valid not equal to 1 are treated
        /// as free.
        /// </summary>
        private static unsafe bool IsCsdNanoSwitch(SwitchItem* item)
        {
            return item->valid == 1 && item->switch_type == SwitchCsdNanoSimhub;
        }

        /// <summary>
        /// True for valid slots of any of the six switch types defined above; only these are
        /// refreshed on heartbeat updates and on Dispose.
        /// </summary>
        private static unsafe bool IsManagedMmfSwitch(SwitchItem* item)
        {
            return item->valid == 1
                   && (item->switch_type == SwitchCsdNanoSimhub ||
                       item->switch_type == SwitchApex310Simhub ||
                       item->switch_type == SwitchGt300Simhub ||
                       item->switch_type == SwitchHyperpoleSimhub ||
                       item->switch_type == SwitchMax01V2Simhub ||
                       item->switch_type == SwitchGp290V2Simhub);
        }

        /// <summary>
        /// Returns the first valid slot of this type, or null; later slots of the same type are
        /// never reached.
        /// </summary>
        private static unsafe SwitchItem* FindApex310Switch(SharedState* state)
        {
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                if (items[i].valid == 1 && items[i].switch_type == SwitchApex310Simhub)
                {
                    return &items[i];
                }
            }
            return null;
        }

        private static unsafe SwitchItem* FindGt300Switch(SharedState* state)
        {
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                if (items[i].valid == 1 && items[i].switch_type == SwitchGt300Simhub)
                {
                    return &items[i];
                }
            }
            return null;
        }

        private static unsafe SwitchItem* FindHyperpoleSwitch(SharedState* state)
        {
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                if (items[i].valid == 1 && items[i].switch_type == SwitchHyperpoleSimhub)
                {
                    return &items[i];
                }
            }
            return null;
        }

        private static unsafe SwitchItem* FindMax01V2Switch(SharedState* state)
        {
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                if (items[i].valid == 1 && items[i].switch_type == SwitchMax01V2Simhub)
                {
                    return &items[i];
                }
            }
            return null;
        }

        private static unsafe SwitchItem* FindGp290V2Switch(SharedState* state)
        {
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                if (items[i].valid == 1 && items[i].switch_type == SwitchGp290V2Simhub)
                {
                    return &items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Slot i begins at byte 36 + i * 284; for example, slot 2 begins at byte 604.
        /// </summary>
        private static unsafe SwitchItem* GetSwitches(SharedState* state)
        {
            return (SwitchItem*)((byte*)state + SharedHeaderSize);
        }

        /// <summary>
        /// Pointer form of FindCsdNanoSwitchIndex, returning null when that index is negative.
        /// </summary>
        private static unsafe SwitchItem* FindCsdNanoSwitch(SharedState* state, string deviceId)
        {
            int index = FindCsdNanoSwitchIndex(state, deviceId);
            return index < 0 ? null : &GetSwitches(state)[index];
        }

        /// <summary>
        /// Takes the lowest-numbered slot whose valid flag is not 1, or null when all 1024 are in
        /// use.
        /// </summary>
        private static unsafe SwitchItem* FindFreeSwitch(SharedState* state)
        {
            SwitchItem* items = GetSwitches(state);
            for (int i = 0; i < MaxSwitchCount; i++)
            {
                if (items[i].valid != 1)
                {
                    return &items[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Zeroes all 284 bytes of one slot, which also sets valid to 0 so FindFreeSwitch can hand
        /// the slot out again.
        /// </summary>
        private static unsafe void ClearSwitch(SwitchItem* item)
        {
            byte* bytes = (byte*)item;
            for (int i = 0; i < SwitchItemSize; i++)
            {
                bytes[i] = 0;
            }
        }

        /// <summary>
        /// A blank or null id is not temporary; only ids starting with bus= after trimming are,
        /// matched without regard to case.
        /// </summary>
        private static bool IsTemporaryDeviceId(string deviceId)
        {
            return !string.IsNullOrWhiteSpace(deviceId) &&
                   deviceId.Trim().StartsWith("bus=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares ids after NormalizeDeviceId, so " abc " and "ABC" are equal and null equals an
        /// empty string.
        /// </summary>
        private static bool DeviceIdsEqual(string left, string right)
        {
            return string.Equals(NormalizeDeviceId(left), NormalizeDeviceId(right), StringComparison.Ordinal);
        }

        /// <summary>
        /// Null becomes an empty string, then the id is trimmed and upper-cased with the invariant
        /// culture.
        /// </summary>
        public static string NormalizeDeviceId(string deviceId)
        {
            return (deviceId ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Decodes bytes up to the first zero byte or the buffer length, whichever comes first; a
        /// buffer that starts with zero gives an empty string.
        /// </summary>
        private static unsafe string ReadUtf8(byte* buffer, int length)
        {
            int used = 0;
            while (used < length && buffer[used] != 0)
            {
                used++;
            }

            if (used == 0)
            {
                return string.Empty;
            }

            byte[] bytes = new byte[used];
            for (int i = 0; i < used; i++)
            {
                bytes[i] = buffer[i];
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Compares the stored text with the new value, treating null as empty, and writes only on
        /// a difference, returning whether it wrote.
        /// </summary>
        private static unsafe bool WriteUtf8IfChanged(byte* buffer, int length, string value)
        {
            if (string.Equals(ReadUtf8(buffer, length), value ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }

            WriteUtf8(buffer, length, value);
            return true;
        }

        /// <summary>
        /// Clears the whole buffer, then copies at most length - 1 encoded bytes, so the last byte
        /// always stays zero as a terminator. For example, a 200-byte value in the 128-byte id
        /// field keeps its first 127 bytes.
        /// </summary>
        private static unsafe void WriteUtf8(byte* buffer, int length, string value)
        {
            for (int i = 0; i < length; i++)
            {
                buffer[i] = 0;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            int limit = Math.Min(bytes.Length, length - 1);
            for (int i = 0; i < limit; i++)
            {
                buffer[i] = bytes[i];
            }
        }

        /// <summary>
        /// Managed copy of one slot handed to callers; it is not tied to shared memory and does not
        /// change after later writes.
        /// </summary>
        public struct SwitchState
        {
            public int Index;
            public int UiState;
            public int Owner;
            public int Seq;
            public int WriterId;
            public int DeviceOnline;
            public string DeviceId;
            public string DeviceName;

            public bool IsOnline
            {
                get { return DeviceOnline == 1; }
            }

            public bool IsEnabled
            {
                get { return UiState != 0; }
            }

            public bool IsOwnedBySimhub
            {
                get { return Owner == AppSimhubPlugin; }
            }
        }

        /// <summary>
        /// Falls back to "CSD Nano" when the device reports a null, empty or whitespace-only name.
        /// </summary>
        private static string GetDeviceName(MmfJpegUsbDevice.ConnectedDeviceInfo device)
        {
            if (!string.IsNullOrWhiteSpace(device.DeviceName))
            {
                return device.DeviceName;
            }

            return "CSD Nano";
        }

        /// <summary>
        /// Wall-clock Unix milliseconds in UTC; heartbeats from both processes are compared against
        /// this value in IsAlive.
        /// </summary>
        private static long CurrentMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Must be called with syncRoot held. It disposes the view before the mapping and nulls
        /// every field, so IsReady turns false and EnsureOpen would try Open again.
        /// </summary>
        private void DisposeLocked()
        {
            if (accessor != null)
            {
                accessor.Dispose();
            }

            if (sharedMemory != null)
            {
                sharedMemory.Dispose();
            }

            if (changedEvent != null)
            {
                changedEvent.Dispose();
            }

            if (mutex != null)
            {
                mutex.Dispose();
            }

            accessor = null;
            sharedMemory = null;
            changedEvent = null;
            mutex = null;
        }

        /// <summary>
        /// Clears this plugin's heartbeat in shared memory so its switches lose ownership at once,
        /// then releases all handles.
        /// </summary>
        public unsafe void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set before taking the lock so that Open refuses to reopen from here on; the WithLock
            // below still works because the accessor is still mapped.
            disposed = true;

            lock (syncRoot)
            {
                // The farewell write is made only when the handles exist; it is skipped if the
                // view was never opened.
                if (accessor != null && mutex != null)
                {
                    WithLock((SharedState* state) =>
                    {
                        state->simhub_plugin.alive = 0;
                        state->simhub_plugin.heartbeat_ms = 0;
                        RecalculateManagedOwners(state);
                        NotifyChanged();
                        return true;
                    });
                }

                DisposeLocked();
            }
        }
    }
}
