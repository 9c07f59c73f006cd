/*
 * Drives a wide native display from a shared-memory dash surface. On each send tick it pushes
 * screen brightness and LED colours when they have changed, then reads a BGRA frame and hashes it.
 * It skips the frame if that hash was already sent on the current connection; otherwise it rotates
 * the frame, JPEG-encodes it and hands it to the native device. Native touch events are merged
 * into a per-id table and mirrored back into the shared-memory device. Every path that sees a lost
 * connection goes through one queued disconnect notification. mmfDevice, the frame counters and
 * the timing totals are inherited members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Syvatia.Plugin
{
    internal sealed class CsdWideDisplayService : MmfFrameSendServiceBase
    {
        private const int Width = 1600;
        private const int Height = 600;
        private const int FrameRateFps = 30;
        private const int JpegQuality = 85;
        private const int LedCount = 20;
        /// <summary>
        /// Passed with the size and DeviceName when the shared-memory device is created in
        /// EnsureMmfDeviceOpen.
        /// </summary>
        private const string DeviceKey = "d1d5be82-1d3b-4834-89ed-39de77ec9d97";

        /// <summary>
        /// Guards the inherited lastFrameHash, hasLastFrameHash and lastFrameUsbGeneration
        /// together, so a duplicate check never sees a half-updated triple.
        /// </summary>
        private readonly object frameStateLock = new object();
        private readonly object touchStateLock = new object();
        /// <summary>
        /// Current finger positions keyed by touch id, guarded by touchStateLock because touch
        /// callbacks and ClearTouchState (also run from a thread-pool item) can touch it at once.
        /// </summary>
        private readonly Dictionary<int, SimHubDashMmfDevice.TouchPoint> activeTouches =
            new Dictionary<int, SimHubDashMmfDevice.TouchPoint>();
        private CsdWideNativeDevice device;
        private readonly MmfJpegImageEncoder encoder = new MmfJpegImageEncoder();
        /// <summary>
        /// Incremented on every successful open and stored with each sent frame hash, so a hash
        /// recorded on an earlier connection never counts as a duplicate.
        /// </summary>
        private int connectionGeneration;
        /// <summary>
        /// 0 or 1; set to 1 by the first caller of QueueDisconnectedNotification and cleared only
        /// by a successful OpenUsb, so one outage queues exactly one work item.
        /// </summary>
        private int disconnectQueued;
        private CsdWideResult lastOpenResult = CsdWideResult.NotInitialized;
        private string lastError = string.Empty;
        /// <summary>
        /// Start of the 2-second window in which LogNativeError stays silent; MinValue lets the
        /// first error log at once.
        /// </summary>
        private DateTime lastErrorLogUtc = DateTime.MinValue;

        // 屏幕与灯光最后成功发送状态
        private int lastLedWriteCount = int.MinValue;
        /// <summary>
        /// -1 lies outside the 0–100 range SetScreenBrightness accepts, so the first brightness
        /// read after an open or reset is always sent; int.MinValue plays the same role for the LED
        /// write counter.
        /// </summary>
        private int lastScreenBrightness = -1;

        protected override string DeviceName
        {
            get { return "CSD X"; }
        }

        public CsdWideResult LastOpenResult
        {
            get { return lastOpenResult; }
        }

        public string LastError
        {
            get { return lastError; }
        }

        /// <summary>
        /// Copies device into a local so a concurrent DisposeUsbDevice nulling the field cannot
        /// fall between the null check and IsConnected.
        /// </summary>
        protected override bool IsUsbOpenCore
        {
            get
            {
                CsdWideNativeDevice currentDevice = device;
                return currentDevice != null && currentDevice.IsConnected;
            }
        }

        protected override int GetSendIntervalMs()
        {
            // Integer division gives 33 ms, about 30 sends per second.
            return 1000 / FrameRateFps;
        }

        /// <summary>
        /// The CsdWideNativeDevice constructor throws on a bridge version mismatch or native
        /// failure; that exception leaves this method rather than turning into false.
        /// </summary>
        protected override bool CreateUsbDevice()
        {
            device = new CsdWideNativeDevice();
            device.TouchReceived += OnTouchReceived;
            device.ConnectionChanged += OnConnectionChanged;
            return true;
        }

        protected override bool OpenUsb()
        {
            CsdWideNativeDevice currentDevice = device;
            if (currentDevice == null)
            {
                lastOpenResult = CsdWideResult.NotInitialized;
                lastError = "CSD X native device is not initialized.";
                return false;
            }

            // An already connected device returns true without bumping the generation or resetting
            // cached state.
            if (currentDevice.IsConnected)
            {
                lastOpenResult = CsdWideResult.Ok;
                return true;
            }

            lastOpenResult = currentDevice.OpenFirst();
            if (lastOpenResult != CsdWideResult.Ok)
            {
                lastError = currentDevice.GetLastError();
                return false;
            }

            lastError = string.Empty;
            // After a reconnect, a static screen whose hash matches the last sent frame is still
            // resent, because the stored generation no longer matches.
            Interlocked.Increment(ref connectionGeneration);
            // Re-arms disconnect handling so the next loss of this connection is reported.
            Interlocked.Exchange(ref disconnectQueued, 0);
            // Forces brightness and LED colours to be sent again to the freshly opened device.
            lastLedWriteCount = int.MinValue;
            lastScreenBrightness = -1;

            // 初始化 LED 亮度
            CsdWideResult brightnessResult = currentDevice.SetLedBrightness(255);
            // A failed LED brightness call is only logged; the open still counts as successful.
            if (brightnessResult != CsdWideResult.Ok)
            {
                LogNativeError("LED brightness", brightnessResult);
            }

            return true;
        }

        /// <summary>
        /// Reuses an existing shared-memory device; if Open fails, CloseMmfDevice runs before false
        /// is returned.
        /// </summary>
        protected override bool EnsureMmfDeviceOpen()
        {
            if (mmfDevice != null)
                return true;

            mmfDevice = new SimHubDashMmfDevice(Width, Height, DeviceName, DeviceName, DeviceKey);
            if (!mmfDevice.Open())
            {
                CloseMmfDevice();
                return false;
            }
            return true;
        }

        protected override void DisposeUsbDevice()
        {
            // Touches are cleared first so the dash does not keep showing fingers from a device
            // being torn down.
            ClearTouchState();

            CsdWideNativeDevice currentDevice = device;
            // The field is nulled before disposal so code that copies device afterwards sees null,
            // not a disposed object.
            device = null;
            if (currentDevice == null)
                return;

            // Handlers are detached before Dispose so no further callbacks reach this service.
            currentDevice.TouchReceived -= OnTouchReceived;
            currentDevice.ConnectionChanged -= OnConnectionChanged;
            currentDevice.Dispose();
        }

        protected override void SendCurrentFrame()
        {
            try
            {
                if (!CanSendFrames)
                    return;

                // 亮度/灯效配置发送
                SendScreenBrightnessIfChanged();
                SendLedsIfChanged();

                byte[] currentBgra;
                int sourceWidth;
                int sourceHeight;
                Stopwatch timer = Stopwatch.StartNew();
                if (mmfDevice == null || !mmfDevice.TryReadFrame(out currentBgra, out sourceWidth, out sourceHeight))
                {
                    // A missing frame restarts the stability count; below, it climbs by one per
                    // frame read and stops at 10.
                    stableFrameCount = 0;
                    return;
                }
                
                readMsTotal += timer.Elapsed.TotalMilliseconds;
                readFrameCount++;

                if (stableFrameCount < 10)
                {
                    stableFrameCount++;
                }

                // Only an exact 1600x600 frame is encoded; any other size is logged and dropped
                // for this tick.
                if (sourceWidth != Width || sourceHeight != Height)
                {
                    LogDelayStatus("waiting for 1600x600 frame, current=" + sourceWidth + "x" + sourceHeight);
                    return;
                }

                timer.Restart();
                ulong frameHash = MmfFrameHash.ComputeHash(currentBgra, sourceWidth, sourceHeight);
                hashMsTotal += timer.Elapsed.TotalMilliseconds;

                // 检查帧频率和重复帧
                if (!CanSendFrameYet())
                {
                    LogFrameStatsIfNeeded();
                    return;
                }

                // The device is re-read here, after the possibly slow read and hash, and a missing
                // or disconnected device queues the shared disconnect handling.
                CsdWideNativeDevice currentDevice = device;
                if (currentDevice == null || !currentDevice.IsConnected)
                {
                    QueueDisconnectedNotification();
                    return;
                }

                int generation = Volatile.Read(ref connectionGeneration);
                // A frame is skipped only when its hash and the current connection generation both
                // match the last successful send.
                if (ShouldSkipDuplicateFrame(frameHash, generation))
                {
                    duplicateFrameCount++;
                    LogFrameStatsIfNeeded();
                    return;
                }

                timer.Restart();
                byte[] jpegBytes = encoder.EncodeBgraRotated270ToJpeg(currentBgra, sourceWidth, sourceHeight, JpegQuality);
                encodeMsTotal += timer.Elapsed.TotalMilliseconds;

                if (jpegBytes == null || jpegBytes.Length == 0)
                    return;

                timer.Restart();
                CsdWideResult sendResult = currentDevice.SendJpeg(jpegBytes, Width, Height);
                usbMsTotal += timer.Elapsed.TotalMilliseconds;

                // Busy leaves the hash state untouched, so the same frame is tried again on a
                // later tick. Other failures clear the stored hash, so even a frame equal to the
                // previous success is resent.
                if (sendResult == CsdWideResult.Ok)
                {
                    MarkFrameSuccessfullySent(frameHash, generation);
                    sentFrameCount++;
                }
                else if (sendResult != CsdWideResult.Busy)
                {
                    InvalidateLastFrameHash();
                    LogNativeError("frame send", sendResult);
                    if (sendResult == CsdWideResult.NotConnected)
                    {
                        QueueDisconnectedNotification();
                    }
                }

                LogFrameStatsIfNeeded();
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("CSD X display frame processing failed: " + ex);
            }
        }

        protected override string BuildStatsMessage(double seconds, double avgReadMs, double avgHashMs, double avgEncodeMs, double avgUsbMs)
        {
            return null;
        }

        /// <summary>
        /// Restores the same sentinels as a fresh open and sets the stored generation to -1 under
        /// the frame lock.
        /// </summary>
        protected override void ResetStateExtra()
        {
            lastLedWriteCount = int.MinValue;
            lastScreenBrightness = -1;
            lock (frameStateLock)
            {
                lastFrameHash = 0;
                hasLastFrameHash = false;
                lastFrameUsbGeneration = -1;
            }
        }

        protected override void InvalidateLastFrameHash()
        {
            lock (frameStateLock)
            {
                hasLastFrameHash = false;
            }
        }

        /// <summary>
        /// Uses the write counter reported with the LED bytes, not the colours themselves, to
        /// decide whether anything changed.
        /// </summary>
        private void SendLedsIfChanged()
        {
            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            CsdWideNativeDevice currentDevice = device;
            if (currentMmfDevice == null || currentDevice == null || !currentDevice.IsConnected)
            {
                return;
            }

            byte[] ledBytes;
            int actualLedCount;
            int ledWriteCount;
            if (!currentMmfDevice.TryReadLeds(LedCount, out ledBytes, out actualLedCount, out ledWriteCount))
            {
                return;
            }

            // LED 数据没有变化，不发送
            if (ledWriteCount == lastLedWriteCount)
            {
                return;
            }

            // 构建 LED 颜色数组
            CsdWideRgb[] colors = new CsdWideRgb[LedCount];
            for (int i = 0; i < actualLedCount; i++)
            {
                colors[i] = new CsdWideRgb
                {
                    Red = ledBytes[i * 3],
                    Green = ledBytes[i * 3 + 1],
                    Blue = ledBytes[i * 3 + 2],
                };
            }

            CsdWideResult result = currentDevice.SetLedColors(colors);
            if (result == CsdWideResult.Ok)
            {
                // The counter is stored only on success, so a Busy or failed write is retried on
                // the next tick.
                lastLedWriteCount = ledWriteCount;
                return;
            }

            if (result != CsdWideResult.Busy)
            {
                LogNativeError("LED color", result);
                if (result == CsdWideResult.NotConnected)
                {
                    QueueDisconnectedNotification();
                }
            }
        }

        /// <summary>
        /// Same send-on-change pattern as the LEDs, keyed on the brightness value itself.
        /// </summary>
        private void SendScreenBrightnessIfChanged()
        {
            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            CsdWideNativeDevice currentDevice = device;
            if (currentMmfDevice == null || currentDevice == null || !currentDevice.IsConnected)
            {
                return;
            }

            int screenBrightness;
            if (!currentMmfDevice.TryReadBrightness(out screenBrightness))
            {
                return;
            }

            // 亮度没有变化，不发送
            if (screenBrightness == lastScreenBrightness)
            {
                return;
            }

            CsdWideResult result = currentDevice.SetScreenBrightness(screenBrightness);
            if (result == CsdWideResult.Ok)
            {
                lastScreenBrightness = screenBrightness;
                return;
            }

            if (result != CsdWideResult.Busy)
            {
                LogNativeError("screen brightness", result);
                if (result == CsdWideResult.NotConnected)
                {
                    QueueDisconnectedNotification();
                }
            }
        }

        private bool ShouldSkipDuplicateFrame(ulong frameHash, int generation)
        {
            lock (frameStateLock)
            {
                return hasLastFrameHash
                    && lastFrameUsbGeneration == generation
                    && lastFrameHash == frameHash;
            }
        }

        private void MarkFrameSuccessfullySent(ulong frameHash, int generation)
        {
            lock (frameStateLock)
            {
                lastFrameHash = frameHash;
                hasLastFrameHash = true;
                lastFrameUsbGeneration = generation;
            }
        }

        /// <summary>
        /// Up removes an id, while Down and Move insert or replace it; any other status is ignored.
        /// The snapshot holds the lowest four ids in ascending order, so active ids 7, 2, 9, 4, 5
        /// publish 2, 4, 5, 7. It is pushed outside the lock.
        /// </summary>
        private void OnTouchReceived(CsdWideTouchPoint[] points)
        {
            if (points == null || points.Length == 0)
            {
                return;
            }

            SimHubDashMmfDevice.TouchPoint[] uiTouches;
            SimHubDashMmfDevice currentMmfDevice;
            lock (touchStateLock)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    CsdWideTouchPoint point = points[i];
                    if (point.Status == CsdWideTouchStatus.Up)
                    {
                        activeTouches.Remove(point.Id);
                    }
                    else if (point.Status == CsdWideTouchStatus.Down || point.Status == CsdWideTouchStatus.Move)
                    {
                        activeTouches[point.Id] = new SimHubDashMmfDevice.TouchPoint(point.X, point.Y, true);
                    }
                }

                List<int> ids = new List<int>(activeTouches.Keys);
                ids.Sort();
                int count = Math.Min(4, ids.Count);
                uiTouches = new SimHubDashMmfDevice.TouchPoint[count];
                for (int i = 0; i < count; i++)
                {
                    uiTouches[i] = activeTouches[ids[i]];
                }
            }

            currentMmfDevice = mmfDevice;
            if (currentMmfDevice != null)
            {
                currentMmfDevice.SetTouchPoints(uiTouches);
            }
        }

        /// <summary>
        /// Connected and Connecting are ignored. Every other state queues the disconnect, and a
        /// non-blank message replaces lastError.
        /// </summary>
        private void OnConnectionChanged(CsdWideConnectionState state, CsdWideResult result, string message)
        {
            if (state == CsdWideConnectionState.Connected || state == CsdWideConnectionState.Connecting)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                lastError = message;
            }
            QueueDisconnectedNotification();
        }

        private void QueueDisconnectedNotification()
        {
            // Exchange returns the previous flag, so only the caller that changes it from 0 to 1
            // queues the work.
            if (Interlocked.Exchange(ref disconnectQueued, 1) != 0)
            {
                return;
            }
            // Clearing touches and calling HandleUsbDisconnected run on the thread pool, off the
            // thread that noticed the loss.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                ClearTouchState();
                HandleUsbDisconnected();
            });
        }

        private void ClearTouchState()
        {
            lock (touchStateLock)
            {
                activeTouches.Clear();
            }

            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            if (currentMmfDevice != null)
            {
                currentMmfDevice.SetTouchPoints(Array.Empty<SimHubDashMmfDevice.TouchPoint>());
            }
        }

        /// <summary>
        /// One shared throttle for every operation: an LED failure logged at t=0 also silences a
        /// frame-send failure at t=1.5 s. Suppressed calls neither read nor update lastError.
        /// </summary>
        private void LogNativeError(string operation, CsdWideResult result)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastErrorLogUtc).TotalSeconds < 2)
            {
                return;
            }
            lastErrorLogUtc = now;
            string nativeError = device != null ? device.GetLastError() : string.Empty;
            if (!string.IsNullOrWhiteSpace(nativeError))
            {
                lastError = nativeError;
            }
            SimHub.Logging.Current.Error(
                "CSD X "
                + operation
                + " failed: result="
                + result
                + (string.IsNullOrWhiteSpace(lastError) ? string.Empty : ", error=" + lastError));
        }
    }
}
