/*
 * Drives an RGB565 USB screen through libusb by opening and claiming the device described by a
 * MmfRgb565DeviceProfile. Each full frame or rectangle goes out as a 14-byte control-transfer
 * header followed by the pixel bytes on a bulk OUT endpoint. When the profile names a bulk IN
 * endpoint, a background thread reads touch packets and reports them as logical screen points.
 * Sends pass through the base class's single-slot queue on the thread pool, while the touch reader
 * shares the same handle and counts itself as an active transfer, so a close waits for it. Open
 * starts the reader and bumps the connection generation, and a lost device closes the connection
 * and fires DeviceDisconnected at most once per connection.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syvatia.Plugin
{
    internal sealed class MmfRgb565UsbDevice : MmfUsbDeviceBase
    {
        internal struct TouchPoint
        {
            public int X;
            public int Y;

            public TouchPoint(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// A touch packet starts with a finger-count byte, followed from byte 1 by 5-byte finger
        /// records laid out as state, X low, X high, Y low, Y high; with two fingers a complete
        /// packet is 1 + 2 * 5 = 11 bytes.
        /// </summary>
        private const int TouchPacketFingerCountOffset = 0;

        private const int TouchPacketFirstFingerOffset = 1;

        private const int TouchPacketFingerSize = 5;

        private readonly MmfRgb565DeviceProfile _profile;

        /// <summary>
        /// Holds 0 while connected and is set to 1 by the first disconnect notification; Open
        /// resets it, so DeviceDisconnected fires once per connection no matter how many paths
        /// report the loss.
        /// </summary>
        private int _disconnectNotified;

        /// <summary>
        /// CloseLocked clears this, so the read loop ends whenever the device closes and the next
        /// Open starts a new reader thread. A reader that is no longer _readThread ends too, so a
        /// reopen never leaves the old reader running beside the new one.
        /// </summary>
        private bool _readThreadRunning;

        private Thread _readThread;

        /// <summary>
        /// Each log kind keeps its own timestamp, so throttling one message does not silence the
        /// others.
        /// </summary>
        private DateTime _lastSendLog = DateTime.MinValue;

        private DateTime _lastTouchReadLog = DateTime.MinValue;

        private DateTime _lastTouchTimeoutLog = DateTime.MinValue;

        private DateTime _lastTouchParseLog = DateTime.MinValue;

        /// <summary>
        /// Invoked on the touch reader thread with the active points of each parsed packet; an
        /// empty array means every finger was released.
        /// </summary>
        public Action<TouchPoint[]> TouchPointsReceived { get; set; }

        /// <summary>
        /// Raised from a thread-pool thread, not from the reader or the sending thread.
        /// </summary>
        public event Action DeviceDisconnected;

        protected override string DeviceName
        {
            get { return _profile.DeviceName; }
        }

        protected override byte BulkOutEndpoint
        {
            get { return _profile.BulkOutEndpoint; }
        }

        protected override int InterfaceIndex
        {
            get { return _profile.InterfaceIndex; }
        }

        protected override uint SendTimeoutMs
        {
            get { return (uint)_profile.SendTimeoutMs; }
        }

        public MmfRgb565UsbDevice(MmfRgb565DeviceProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            _profile = profile;
            // The profile's own checks run here, before the device is ever opened.
            _profile.Validate();
        }

        public sealed class ConnectedDeviceInfo
        {
            public string DeviceId;
            public string DeviceName;
        }

        /// <summary>
        /// Opens a separate libusb context and scans the device list for the profile's vendor and
        /// product id. It returns at most one entry, stopping at the first match, and that entry's
        /// id is the profile's DeviceKey rather than anything read from the device. Failures are
        /// logged and give an empty list, and once init has succeeded the context is exited on
        /// every path.
        /// </summary>
        public static IReadOnlyList<ConnectedDeviceInfo> EnumerateConnectedDevices(MmfRgb565DeviceProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            profile.Validate();

            var devices = new List<ConnectedDeviceInfo>();

            IntPtr ctx;
            int rc = LibUsbNative.libusb_init(out ctx);
            if (rc != 0)
            {
                LogUsbError(profile.DeviceName, "enumeration libusb_init failed", rc);
                return devices;
            }

            try
            {
                IntPtr listPtr;
                long count = LibUsbNative.libusb_get_device_list(ctx, out listPtr).ToInt64();
                
                // Returning here still runs the outer finally, so the context is exited.
                if (count < 0) return devices;

                try
                {
                    for (long i = 0; i < count; ++i)
                    {
                        // The list is an array of device pointers, and entry i sits at i *
                        // IntPtr.Size bytes from its start.
                        IntPtr devPtr = Marshal.ReadIntPtr(listPtr, IntPtr.Size * (int)i);
                        if (devPtr == IntPtr.Zero) continue;
                        
                        LibUsbNative.DeviceDescriptor desc;
                        rc = LibUsbNative.libusb_get_device_descriptor(devPtr, out desc);
                        if (rc == 0 && desc.idVendor == profile.VendorId && desc.idProduct == profile.ProductId)
                        {
                            devices.Add(new ConnectedDeviceInfo
                            {
                                DeviceId = profile.DeviceKey,
                                DeviceName = profile.DeviceName
                            });
                            break;
                        }
                    }
                }
                finally
                {
                    // Passing 1 drops the list's reference on each device; only descriptor values
                    // were copied out, so nothing keeps a device pointer past this point.
                    LibUsbNative.libusb_free_device_list(listPtr, 1);
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error(profile.DeviceName + " USB enumeration failed: " + ex.Message);
            }
            finally
            {
                LibUsbNative.libusb_exit(ctx);
            }

            return devices;
        }

        /// <summary>
        /// Runs under SyncRoot, so it cannot race a close or another open.
        /// EnsureOpenAndBeginTransfer calls it while already holding the lock, which works because
        /// Monitor locks are reentrant.
        /// </summary>
        public override bool Open()
        {
            lock (SyncRoot)
            {
                if (disposed) return false;
                if (handle != IntPtr.Zero) return true;

                int rc = LibUsbNative.libusb_init(out context);
                if (rc != 0) {
                    return LogUsbError("libusb_init failed", rc);
                }

                // Opens the first device matching the vendor and product id. If none is found, the
                // context is released and the miss is logged only once per throttle period, so a
                // caller that keeps retrying does not flood the log.
                handle = LibUsbNative.libusb_open_device_with_vid_pid(context, _profile.VendorId, _profile.ProductId);
                if (handle == IntPtr.Zero)
                {
                    CloseContextOnly();
                    LogInfoThrottled(ref lastOpenLog, _profile.DeviceName + " USB device not found");
                    return false;
                }

                try {
                    LibUsbNative.libusb_set_auto_detach_kernel_driver(handle, 1);
                } catch (EntryPointNotFoundException) {
                    // 静态 libusb (MSVC 构建) 不含该可选 API，忽略即可
                }

                // A failed claim releases the handle and then the context, so the next Open starts
                // from nothing.
                rc = LibUsbNative.libusb_claim_interface(handle, InterfaceIndex);
                if (rc != 0) {
                    CloseHandleOnly();
                    CloseContextOnly();
                    return LogUsbError("claim interface failed", rc);
                }

                LogInfoThrottled(ref lastOpenLog, _profile.DeviceName + " USB device opened");
                // Resetting the flag re-arms disconnect notification, and the generation bump lets
                // callers compare ConnectionGeneration values to notice that a reconnect happened.
                Interlocked.Exchange(ref _disconnectNotified, 0);
                Interlocked.Increment(ref connectionGeneration);
                StartTouchReading();
                return true;
            }
        }

        public bool TrySendRgb565(byte[] data)
        {
            return TrySendRgb565(data, null);
        }

        /// <summary>
        /// Returns false without sending when data is empty or another send is still in flight, so
        /// the frame is dropped. Otherwise the send runs on the thread pool and completed receives
        /// its result.
        /// </summary>
        public bool TrySendRgb565(byte[] data, Action<bool> completed)
        {
            return TryQueueSend(data, delegate { return SendRgb565(data, 1, 0, 0, 0, 0); }, completed);
        }

        public bool TrySendRgb565Rect(byte[] data, int x, int y, int width, int height)
        {
            return TrySendRgb565Rect(data, x, y, width, height, null);
        }

        public bool TrySendRgb565Rect(byte[] data, int x, int y, int width, int height, Action<bool> completed)
        {
            // Function 2 puts the rectangle's position and size in the header, and data is sent as
            // given.
            return TryQueueSend(data, delegate { return SendRgb565(data, 2, x, y, width, height); }, completed);
        }

        /// <summary>
        /// Runs on a thread-pool thread. A false return from SendControlThenBulk means the device
        /// could not be opened, and that case returns here without a log.
        /// </summary>
        private bool SendRgb565(byte[] data, byte function, int x, int y, int width, int height)
        {
            byte[] packet = function == 2
                ? PackRectMode(function, x, y, width, height)
                : PackDirectMode(function, (uint)data.Length);
            int controlRc;
            int bulkRc;
            int transferred;
            var sw = Stopwatch.StartNew();
            if (!SendControlThenBulk(packet, data, out controlRc, out bulkRc, out transferred)) return false;
            // Only the NO_DEVICE, IO and TIMEOUT codes close the connection inside
            // ReopenAfterIoError; any other error just fails this frame and leaves the handle
            // open.
            if (controlRc < 0) {
                LogUsbError("control transfer failed", controlRc);
                ReopenAfterIoError(controlRc);
                return false;
            }
            // A short bulk write with rc 0 also fails the frame, but ReopenAfterIoError(0) leaves
            // the connection open.
            if (bulkRc < 0 || transferred != data.Length) {
                LogUsbError("bulk transfer failed", bulkRc);
                ReopenAfterIoError(bulkRc);
                return false;
            }
            string rectText = function == 2
                ? "rect " + x + "," + y + " " + width + "x" + height
                : "full";
            LogInfoThrottled(ref _lastSendLog,
                _profile.DeviceName + " USB sent " + rectText + " frame bytes=" + transferred + ", ms=" + sw.Elapsed.TotalMilliseconds.ToString("F1"));
            return true;
        }

        /// <summary>
        /// Bytes 0-5 hold the header, bytes 6-9 stay zero, and bytes 10-13 hold the byte count
        /// little-endian; for a 768000-byte frame (0x000BB800), bytes 10-13 are 00 B8 0B 00.
        /// </summary>
        internal static byte[] PackDirectMode(byte function, uint length)
        {
            byte[] packet = new byte[14];
            WritePacketHeader(packet, function);
            WriteUInt32(packet, 10, length);
            return packet;
        }

        /// <summary>
        /// Bytes 6-13 hold x, y, width and height as little-endian 16-bit values.
        /// </summary>
        private static byte[] PackRectMode(byte function, int x, int y, int width, int height)
        {
            byte[] packet = new byte[14];
            WritePacketHeader(packet, function);
            WriteUInt16(packet, 6, x);
            WriteUInt16(packet, 8, y);
            WriteUInt16(packet, 10, width);
            WriteUInt16(packet, 12, height);
            return packet;
        }

        /// <summary>
        /// Every 14-byte header starts with these five fixed ASCII bytes, with the function code at
        /// byte 5.
        /// </summary>
        private static void WritePacketHeader(byte[] packet, byte function)
        {
            packet[0] = (byte)'e';
            packet[1] = (byte)'s';
            packet[2] = (byte)'_';
            packet[3] = (byte)'s';
            packet[4] = (byte)'c';
            packet[5] = function;
        }

        private static void WriteUInt16(byte[] packet, int offset, int value)
        {
            // Values are clamped to 0..65535 before being split, so -5 writes 00 00, 70000 writes
            // FF FF, and 300 (0x012C) writes 2C 01.
            ushort clamped = (ushort)Math.Max(0, Math.Min(0xFFFF, value));
            packet[offset] = (byte)(clamped & 0xFF);
            packet[offset + 1] = (byte)(clamped >> 8);
        }

        private static void WriteUInt32(byte[] packet, int offset, uint value)
        {
            packet[offset] = (byte)(value & 0xFF);
            packet[offset + 1] = (byte)((value >> 8) & 0xFF);
            packet[offset + 2] = (byte)((value >> 16) & 0xFF);
            packet[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        /// <summary>
        /// Called from Open under SyncRoot. No reader starts when the profile has no touch endpoint
        /// or when the flag says one is still running.
        /// </summary>
        private void StartTouchReading()
        {
            if (!_profile.TouchBulkInEndpoint.HasValue || _readThreadRunning) return;

            _readThreadRunning = true;
            _readThread = new Thread(TouchReadLoop) { IsBackground = true, Name = _profile.DeviceName + " USB Touch Reader" };
            _readThread.Start();
        }

        /// <summary>
        /// Waits at most 200 ms. A thread still blocked in a bulk read can outlive this wait, and
        /// it leaves the loop at its next check because the flag is cleared and _readThread no
        /// longer matches it.
        /// </summary>
        private void StopTouchReading()
        {
            _readThreadRunning = false;
            Thread thread = _readThread;
            _readThread = null;
            if (thread != null && thread.IsAlive)
            {
                thread.Join(200);
            }
        }

        private void TouchReadLoop()
        {
            // One 64-byte buffer is reused for every read, so bytes past transferred may hold data
            // from an earlier read; parsing is gated by HasCompleteTouchPacket for that reason.
            byte[] buffer = new byte[64];
            while (_readThreadRunning && _readThread == Thread.CurrentThread)
            {
                try
                {
                    int transferred = 0;
                    // Unlike the send path, this never reopens the device. While the device is
                    // closed it sleeps 20 ms and retries, and the loop condition ends it once
                    // CloseLocked has cleared the flag.
                    if (!TryBeginTransfer(out IntPtr transferHandle))
                    {
                        Thread.Sleep(20);
                        continue;
                    }

                    int rc;
                    try
                    {
                        // The handle counts as an active transfer until EndTransfer, so a close
                        // waits for this read, which can last up to TouchReadTimeoutMs.
                        rc = LibUsbNative.libusb_bulk_transfer(transferHandle, _profile.TouchBulkInEndpoint.Value, buffer, buffer.Length, out transferred, (uint)_profile.TouchReadTimeoutMs);
                    }
                    finally
                    {
                        EndTransfer();
                    }

                    if (rc == 0 && HasCompleteTouchPacket(buffer, transferred))
                    {
                        LogInfoThrottled(ref _lastTouchReadLog, _profile.DeviceName + " USB touch read bytes=" + transferred + ", head=" + FormatTouchPacketHead(buffer), 1);
                        ParseTouchPacket(buffer);
                    }
                    else if (rc == 0)
                    {
                        LogInfoThrottled(ref _lastTouchReadLog, _profile.DeviceName + " USB touch short packet bytes=" + transferred + ", head=" + FormatTouchPacketHead(buffer), 1);
                    }
                    else if (rc == LibUsbNative.LIBUSB_ERROR_NO_DEVICE)
                    {
                        // CloseLocked clears _readThreadRunning, so after the notification and the
                        // pause this iteration is the loop's last.
                        lock (SyncRoot)
                        {
                            CloseLocked();
                        }
                        NotifyDeviceDisconnected();
                        Thread.Sleep(200);
                    }
                    else if (rc == LibUsbNative.LIBUSB_ERROR_TIMEOUT)
                    {
                        // A timeout only means no packet arrived, so it is logged at most every 5
                        // seconds and the loop reads again at once.
                        LogInfoThrottled(ref _lastTouchTimeoutLog, _profile.DeviceName + " USB touch read timeout, no packet from endpoint " + _profile.TouchBulkInEndpoint.Value.ToString("X2"), 5);
                    }
                    else if (rc != 0 && rc != LibUsbNative.LIBUSB_ERROR_TIMEOUT)
                    {
                        LogInfoThrottled(ref _lastTouchReadLog, _profile.DeviceName + " USB touch read rc=" + LibUsbNative.ErrorName(rc) + " (" + rc + ")", 1);
                        Thread.Sleep(20);
                    }
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(_profile.DeviceName + " USB touch read failed: " + ex);
                    Thread.Sleep(200);
                }
            }
        }

        private void ParseTouchPacket(byte[] data)
        {
            // The count byte is clamped to MaxTouchPoints the same way as in
            // HasCompleteTouchPacket, so no record past the checked length is read.
            int fingerCount = Math.Max(0, Math.Min(_profile.MaxTouchPoints, data[TouchPacketFingerCountOffset]));
            TouchPoint[] touchPoints = new TouchPoint[fingerCount];
            int activeCount = 0;
            StringBuilder raw = new StringBuilder("fingerCountRaw=" + data[TouchPacketFingerCountOffset]);

            for (int i = 0; i < fingerCount; i++)
            {
                int offset = TouchPacketFirstFingerOffset + i * TouchPacketFingerSize;
                byte state = data[offset];
                int rawX = data[offset + 1] | (data[offset + 2] << 8);
                int rawY = data[offset + 3] | (data[offset + 4] << 8);
                raw.Append(", f").Append(i + 1).Append(" state=").Append(state).Append(" raw=").Append(rawX).Append("x").Append(rawY);
                // State 0 marks an unused or released slot: its raw values are logged, but it
                // yields no point.
                if (state == 0)
                {
                    continue;
                }

                touchPoints[activeCount] = TransformTouchPoint(rawX, rawY);
                activeCount++;
            }

            // Active points are packed at the front, so when some slots were empty the array is
            // cut down to activeCount.
            if (activeCount != touchPoints.Length)
            {
                TouchPoint[] trimmed = new TouchPoint[activeCount];
                Array.Copy(touchPoints, trimmed, activeCount);
                touchPoints = trimmed;
            }

            LogInfoThrottled(ref _lastTouchParseLog, _profile.DeviceName + " USB touch parse " + raw + ", active=" + DescribeTouchPoints(touchPoints), 1);
            Action<TouchPoint[]> handler = TouchPointsReceived;
            if (handler != null)
            {
                handler(touchPoints);
            }
        }

        /// <summary>
        /// Raw values are clamped to the sensor range, scaled to native pixels 0..NativeWidth-1 and
        /// 0..NativeHeight-1, and then mapped to logical coordinates by the profile.
        /// </summary>
        private TouchPoint TransformTouchPoint(int rawX, int rawY)
        {
            int clampedRawX = Clamp(rawX, 0, _profile.TouchRawMaxX);
            int clampedRawY = Clamp(rawY, 0, _profile.TouchRawMaxY);
            int nativeTouchX = ScaleCoordinate(clampedRawX, _profile.TouchRawMaxX, _profile.NativeWidth - 1);
            int nativeTouchY = ScaleCoordinate(clampedRawY, _profile.TouchRawMaxY, _profile.NativeHeight - 1);
            int logicalX;
            int logicalY;

            _profile.MapNativeToLogical(nativeTouchX, nativeTouchY, out logicalX, out logicalY);
            return new TouchPoint(logicalX, logicalY);
        }

        /// <summary>
        /// Maps 0..sourceMax linearly onto 0..targetMax using Math.Round, which rounds .5 to even.
        /// For example, 2048 with sourceMax 4095 and targetMax 799 gives 2048 * 799 / 4095 = 399.6,
        /// so 400. A range that is zero or negative gives 0.
        /// </summary>
        private static int ScaleCoordinate(int value, int sourceMax, int targetMax)
        {
            if (sourceMax <= 0 || targetMax <= 0) return 0;
            return Clamp((int)Math.Round((double)value * targetMax / sourceMax), 0, targetMax);
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// A packet is complete when it is at least 1 + fingers * 5 bytes long, with the finger
        /// count clamped to MaxTouchPoints; a count byte of 3 therefore needs 16 bytes.
        /// </summary>
        private bool HasCompleteTouchPacket(byte[] data, int transferred)
        {
            if (data == null || transferred <= 0)
            {
                return false;
            }

            int fingerCount = Math.Max(0, Math.Min(_profile.MaxTouchPoints, data[TouchPacketFingerCountOffset]));
            int requiredLength = TouchPacketFirstFingerOffset + fingerCount * TouchPacketFingerSize;
            return transferred >= requiredLength;
        }

        internal static string DescribeTouchPoints(TouchPoint[] points)
        {
            if (points == null || points.Length == 0) return "none";

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < points.Length; i++)
            {
                if (i > 0) sb.Append("; ");
                sb.Append("p").Append(i + 1).Append("=").Append(points[i].X).Append("x").Append(points[i].Y);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hex dump of the first 11 bytes of the buffer, enough for the count byte and two finger
        /// records, whatever was actually transferred.
        /// </summary>
        private static string FormatTouchPacketHead(byte[] data)
        {
            int count = Math.Min(11, data == null ? 0 : data.Length);
            if (count == 0) {
                return "<empty>";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++) {
                if (i > 0) {
                    sb.Append(" ");
                }
                sb.Append(data[i].ToString("X2"));
            }

            return sb.ToString();
        }

        private void NotifyDeviceDisconnected()
        {
            // Exchange lets only the first caller through, and later calls for the same connection
            // return until Open resets the flag.
            if (Interlocked.Exchange(ref _disconnectNotified, 1) != 0)
            {
                return;
            }

            Action handler = DeviceDisconnected;
            if (handler != null)
            {
                // The handler runs on the thread pool so the reader or sender is not held up by
                // subscriber code, and its exceptions are logged instead of reaching that thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception ex)
                    {
                        SimHub.Logging.Current.Error(_profile.DeviceName + " USB disconnect handler failed: " + ex);
                    }
                });
            }
        }

        /// <summary>
        /// Works like EnsureOpenAndBeginTransfer but never opens the device, so a closed connection
        /// just returns false; every true result must be paired with EndTransfer.
        /// </summary>
        private bool TryBeginTransfer(out IntPtr transferHandle)
        {
            transferHandle = IntPtr.Zero;
            lock (SyncRoot)
            {
                if (handle == IntPtr.Zero)
                {
                    return false;
                }

                activeTransferCount++;
                transferHandle = handle;
                return true;
            }
        }

        /// <summary>
        /// Reached from ReopenAfterIoError after a send error has closed the connection, so losses
        /// seen while sending raise the same one-shot notification as losses seen by the reader.
        /// </summary>
        protected override void OnIoErrorClosed()
        {
            NotifyDeviceDisconnected();
        }

        protected override void CloseLocked()
        {
            // The flag is cleared before the base waits for active transfers, so the reader stops
            // at its next loop check instead of starting another read.
            _readThreadRunning = false;
            base.CloseLocked();
        }

        /// <summary>
        /// Dispose calls this before closing the connection under the lock, so the reader is told
        /// to stop first.
        /// </summary>
        protected override void OnDispose()
        {
            StopTouchReading();
        }
    }
}
