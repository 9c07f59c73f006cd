using System;
using System.Diagnostics;
using System.Threading;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Sends frames read from the dashboard's shared memory to a HyperPole, MAX 01R or 290 GPX
    /// screen. Each logical frame is turned to the native panel and packed as RGB565, little
    /// endian: 5 bits red, 6 green, 5 blue. After each new connection a whole frame goes out;
    /// then, with PartialDrawEnabled, only the rectangle that changed. SimHub's brightness goes to
    /// the sender, and the screen's touches go back to SimHub.
    /// </summary>
    internal sealed class MmfRgb565DisplayService : MmfFrameSendServiceBase
    {
        /// <summary>
        /// 33 ms gives about 30 frames per second.
        /// </summary>
        private const int SendIntervalMs = 33;

        private readonly MmfRgb565DeviceProfile profile;
        private readonly Func<int, bool> sendBrightness;
        private MmfRgb565UsbDevice device;
        /// <summary>
        /// The native frame now on the panel, which a partial draw is compared against.
        /// </summary>
        private byte[] panelRgb565;
        /// <summary>
        /// 1 from queueing a frame until its completion has recorded the result, so the next frame
        /// is never compared against a stale panel.
        /// </summary>
        private int framePending;
        private int lastBrightness = -1;
        private volatile bool partialDrawEnabled;

        /// <summary>
        /// sendBrightness may be null, for a screen whose brightness is not set over HID.
        /// </summary>
        public MmfRgb565DisplayService(MmfRgb565DeviceProfile profile, Func<int, bool> sendBrightness)
        {
            this.profile = profile;
            this.sendBrightness = sendBrightness;
        }

        public bool PartialDrawEnabled
        {
            get { return partialDrawEnabled; }
            set { partialDrawEnabled = value; }
        }

        protected override string DeviceName
        {
            get { return profile.DeviceName; }
        }

        protected override bool IsUsbOpenCore
        {
            get
            {
                MmfRgb565UsbDevice currentDevice = device;
                return currentDevice != null && currentDevice.IsOpen;
            }
        }

        protected override int GetSendIntervalMs()
        {
            return SendIntervalMs;
        }

        protected override bool CreateUsbDevice()
        {
            device = new MmfRgb565UsbDevice(profile);
            device.TouchPointsReceived = OnTouchPointsReceived;
            device.DeviceDisconnected += HandleUsbDisconnected;
            return true;
        }

        protected override bool OpenUsb()
        {
            MmfRgb565UsbDevice currentDevice = device;
            return currentDevice != null && currentDevice.Open();
        }

        protected override bool EnsureMmfDeviceOpen()
        {
            if (mmfDevice != null)
                return true;

            mmfDevice = new SimHubDashMmfDevice(profile.LogicalWidth, profile.LogicalHeight, DeviceName, DeviceName, profile.DeviceKey);
            if (!mmfDevice.Open())
            {
                CloseMmfDevice();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Touches are released first, so the dashboard does not keep pressed points of the old
        /// device.
        /// </summary>
        protected override void DisposeUsbDevice()
        {
            MmfRgb565UsbDevice currentDevice = device;
            device = null;
            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            if (currentMmfDevice != null)
            {
                currentMmfDevice.SetTouchPoints();
            }
            if (currentDevice == null)
                return;

            currentDevice.TouchPointsReceived = null;
            currentDevice.DeviceDisconnected -= HandleUsbDisconnected;
            currentDevice.Dispose();
        }

        protected override void ResetStateExtra()
        {
            base.ResetStateExtra();
            lastBrightness = -1;
            panelRgb565 = null;
        }

        protected override void SendCurrentFrame()
        {
            MmfRgb565UsbDevice currentDevice = device;
            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            if (!CanSendFrames || currentDevice == null || currentMmfDevice == null || !currentDevice.IsOpen)
                return;

            SendBrightnessIfChanged(currentMmfDevice);
            if (Volatile.Read(ref framePending) != 0 || !currentDevice.CanAcceptFrame)
                return;

            byte[] currentBgra;
            ulong frameHash;
            int generation = currentDevice.ConnectionGeneration;
            if (!TryReadFrameToSend(currentMmfDevice, profile.LogicalWidth, profile.LogicalHeight, generation, out currentBgra, out frameHash))
                return;

            Stopwatch timer = Stopwatch.StartNew();
            byte[] nativeRgb565 = PackNativeRgb565(currentBgra);
            // A partial draw is compared against the panel, so it needs a whole frame sent on
            // this connection first.
            byte[] panel = panelRgb565;
            bool wholeFrame = !PartialDrawEnabled || panel == null || !hasLastFrameHash || lastFrameUsbGeneration != generation;
            int x = 0;
            int y = 0;
            int rectWidth = profile.NativeWidth;
            int rectHeight = profile.NativeHeight;
            if (!wholeFrame && !TryFindChangedRect(panel, nativeRgb565, profile.NativeWidth, profile.NativeHeight, out x, out y, out rectWidth, out rectHeight))
            {
                // The change does not show in RGB565.
                MarkFrameSent(frameHash, generation);
                duplicateFrameCount++;
                return;
            }
            encodeMsTotal += timer.Elapsed.TotalMilliseconds;

            Stopwatch usbTimer = Stopwatch.StartNew();
            Action<bool> completed = ok => OnFrameSent(ok, nativeRgb565, frameHash, generation, usbTimer);
            Interlocked.Exchange(ref framePending, 1);
            bool queued = wholeFrame
                ? currentDevice.TrySendRgb565(nativeRgb565, completed)
                : currentDevice.TrySendRgb565Rect(CopyRect(nativeRgb565, profile.NativeWidth, x, y, rectWidth, rectHeight), x, y, rectWidth, rectHeight, completed);
            if (!queued)
            {
                Interlocked.Exchange(ref framePending, 0);
            }
            LogFrameStatsIfNeeded();
        }

        /// <summary>
        /// Turns a logical BGRA frame to the native panel and packs it. The profile's native to
        /// logical map is linear, so its value at three pixels gives the start and both steps.
        /// </summary>
        internal byte[] PackNativeRgb565(byte[] bgra)
        {
            int originX, originY, nextX, nextY, belowX, belowY;
            profile.MapNativeToLogical(0, 0, out originX, out originY);
            profile.MapNativeToLogical(1, 0, out nextX, out nextY);
            profile.MapNativeToLogical(0, 1, out belowX, out belowY);
            int logicalWidth = profile.LogicalWidth;
            int stepX = (nextY - originY) * logicalWidth + (nextX - originX);
            int stepY = (belowY - originY) * logicalWidth + (belowX - originX);

            byte[] rgb565 = new byte[profile.NativeWidth * profile.NativeHeight * 2];
            int rowStart = originY * logicalWidth + originX;
            int target = 0;
            for (int nativeY = 0; nativeY < profile.NativeHeight; nativeY++, rowStart += stepY)
            {
                int pixel = rowStart;
                for (int nativeX = 0; nativeX < profile.NativeWidth; nativeX++, pixel += stepX)
                {
                    int source = pixel * 4;
                    int value = ((bgra[source + 2] >> 3) << 11) | ((bgra[source + 1] >> 2) << 5) | (bgra[source] >> 3);
                    rgb565[target++] = (byte)value;
                    rgb565[target++] = (byte)(value >> 8);
                }
            }
            return rgb565;
        }

        /// <summary>
        /// The bounding rectangle of the pixels that differ between two RGB565 frames of the same
        /// size; false when none does.
        /// </summary>
        internal static bool TryFindChangedRect(byte[] previous, byte[] current, int width, int height, out int x, out int y, out int rectWidth, out int rectHeight)
        {
            int left = width;
            int top = height;
            int right = -1;
            int bottom = -1;
            for (int row = 0; row < height; row++)
            {
                int rowOffset = row * width * 2;
                for (int column = 0; column < width; column++)
                {
                    int offset = rowOffset + column * 2;
                    if (previous[offset] != current[offset] || previous[offset + 1] != current[offset + 1])
                    {
                        left = Math.Min(left, column);
                        right = Math.Max(right, column);
                        top = Math.Min(top, row);
                        bottom = row;
                    }
                }
            }

            x = right < 0 ? 0 : left;
            y = right < 0 ? 0 : top;
            rectWidth = right - x + 1;
            rectHeight = bottom - y + 1;
            return right >= 0;
        }

        private static byte[] CopyRect(byte[] rgb565, int width, int x, int y, int rectWidth, int rectHeight)
        {
            byte[] rect = new byte[rectWidth * rectHeight * 2];
            for (int row = 0; row < rectHeight; row++)
            {
                Buffer.BlockCopy(rgb565, ((y + row) * width + x) * 2, rect, row * rectWidth * 2, rectWidth * 2);
            }
            return rect;
        }

        /// <summary>
        /// Runs on the USB send worker. A failed send forces a whole frame next.
        /// </summary>
        private void OnFrameSent(bool ok, byte[] nativeRgb565, ulong frameHash, int generation, Stopwatch usbTimer)
        {
            usbMsTotal += usbTimer.Elapsed.TotalMilliseconds;
            if (ok)
            {
                panelRgb565 = nativeRgb565;
                MarkFrameSent(frameHash, generation);
                Interlocked.Increment(ref sentFrameCount);
            }
            else
            {
                panelRgb565 = null;
                InvalidateLastFrameHash();
            }
            Interlocked.Exchange(ref framePending, 0);
        }

        /// <summary>
        /// A brightness the sender refuses is offered again on the next frame.
        /// </summary>
        private void SendBrightnessIfChanged(SimHubDashMmfDevice currentMmfDevice)
        {
            int brightness;
            if (sendBrightness == null || !currentMmfDevice.TryReadBrightness(out brightness) || brightness == lastBrightness)
                return;

            if (sendBrightness(brightness))
            {
                lastBrightness = brightness;
            }
        }

        /// <summary>
        /// Called on the touch reader thread with logical points; an empty array releases all.
        /// </summary>
        private void OnTouchPointsReceived(MmfRgb565UsbDevice.TouchPoint[] points)
        {
            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            if (currentMmfDevice == null)
                return;

            SimHubDashMmfDevice.TouchPoint[] touches = new SimHubDashMmfDevice.TouchPoint[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                touches[i] = new SimHubDashMmfDevice.TouchPoint(points[i].X, points[i].Y, true);
            }
            currentMmfDevice.SetTouchPoints(touches);
        }
    }
}
