using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Sends frames read from the dashboard's shared memory to a CSD Nano, 310 APEX or 300 GT as
    /// JPEG. The four settings may change while it runs; each frame uses their current values.
    /// </summary>
    internal sealed class MmfJpegDisplayService : MmfFrameSendServiceBase
    {
        private readonly string deviceId;
        private readonly string displayName;
        private readonly MmfJpegDeviceProfile profile;
        private readonly MmfJpegImageEncoder encoder = new MmfJpegImageEncoder();
        private MmfJpegDevice device;
        /// <summary>
        /// 0 or 1. Only one disconnect is handled per connection; OpenUsb clears it.
        /// </summary>
        private int disconnectQueued;

        /// <summary>
        /// A null profile means CSD Nano, whose deviceId is the device's serial. The other
        /// profiles receive their device key.
        /// </summary>
        public MmfJpegDisplayService(string deviceId, string displayName, int maxJpegBytes, int jpegQuality, int frameRateFps, bool reverseDisplayEnabled, MmfJpegDeviceProfile profile)
        {
            this.deviceId = deviceId;
            this.displayName = displayName;
            this.profile = profile ?? MmfJpegDeviceProfile.CsdNano;
            MaxJpegBytes = maxJpegBytes;
            JpegQuality = jpegQuality;
            FrameRateFps = frameRateFps;
            ReverseDisplayEnabled = reverseDisplayEnabled;
        }

        public int MaxJpegBytes { get; set; }

        public int JpegQuality { get; set; }

        public int FrameRateFps { get; set; }

        /// <summary>
        /// Turns the picture 180 degrees for a display mounted upside down.
        /// </summary>
        public bool ReverseDisplayEnabled { get; set; }

        protected override string DeviceName
        {
            get { return displayName; }
        }

        protected override bool IsUsbOpenCore
        {
            get
            {
                MmfJpegDevice currentDevice = device;
                return currentDevice != null && currentDevice.IsOpen;
            }
        }

        protected override int GetSendIntervalMs()
        {
            return 1000 / Math.Max(1, FrameRateFps);
        }

        protected override bool CreateUsbDevice()
        {
            device = new MmfJpegDevice(deviceId, profile);
            return true;
        }

        protected override bool OpenUsb()
        {
            MmfJpegDevice currentDevice = device;
            if (currentDevice == null || !currentDevice.Open())
            {
                return false;
            }

            Interlocked.Exchange(ref disconnectQueued, 0);
            return true;
        }

        /// <summary>
        /// Several CSD Nanos share the profile's key, so each one registers under a name that
        /// holds its device id.
        /// </summary>
        protected override bool EnsureMmfDeviceOpen()
        {
            if (mmfDevice != null)
                return true;

            mmfDevice = new SimHubDashMmfDevice(profile.RenderWidth, profile.RenderHeight, displayName + " " + deviceId, displayName, profile.DeviceKey);
            if (!mmfDevice.Open())
            {
                CloseMmfDevice();
                return false;
            }
            return true;
        }

        protected override void DisposeUsbDevice()
        {
            MmfJpegDevice currentDevice = device;
            device = null;
            if (currentDevice != null)
            {
                currentDevice.Dispose();
            }
        }

        protected override void SendCurrentFrame()
        {
            MmfJpegDevice currentDevice = device;
            SimHubDashMmfDevice currentMmfDevice = mmfDevice;
            if (!CanSendFrames || currentDevice == null || currentMmfDevice == null || !currentDevice.CanAcceptFrame)
                return;

            byte[] currentBgra;
            ulong frameHash;
            int generation = currentDevice.ConnectionGeneration;
            if (!TryReadFrameToSend(currentMmfDevice, profile.RenderWidth, profile.RenderHeight, generation, out currentBgra, out frameHash))
                return;

            Stopwatch timer = Stopwatch.StartNew();
            RotateFlipType rotation = ReverseDisplayEnabled ? RotateFlipType.Rotate180FlipNone : RotateFlipType.RotateNoneFlipNone;
            byte[] jpegBytes = encoder.EncodeBgraToJpeg(currentBgra, profile.RenderWidth, profile.RenderHeight, rotation, JpegQuality, MaxJpegBytes);
            encodeMsTotal += timer.Elapsed.TotalMilliseconds;
            if (jpegBytes == null)
            {
                LogDelayStatus("frame does not fit in " + MaxJpegBytes + " JPEG bytes");
                return;
            }

            Stopwatch usbTimer = Stopwatch.StartNew();
            currentDevice.TrySendJpeg(jpegBytes, result => OnJpegSent(result, frameHash, generation, usbTimer));
            LogFrameStatsIfNeeded();
        }

        /// <summary>
        /// Runs on the USB send worker. A timeout leaves the frame to be sent again; a required
        /// reconnect is handled once per connection.
        /// </summary>
        private void OnJpegSent(MmfJpegSendResult result, ulong frameHash, int generation, Stopwatch usbTimer)
        {
            usbMsTotal += usbTimer.Elapsed.TotalMilliseconds;
            if (result == MmfJpegSendResult.Success)
            {
                MarkFrameSent(frameHash, generation);
                Interlocked.Increment(ref sentFrameCount);
                return;
            }

            InvalidateLastFrameHash();
            if (result == MmfJpegSendResult.ReconnectRequired && Interlocked.Exchange(ref disconnectQueued, 1) == 0)
            {
                HandleUsbDisconnected();
            }
        }
    }
}
