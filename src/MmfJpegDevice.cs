/*
 * Manages one device, identified by a normalised serial, that has a HID command channel and a USB
 * JPEG channel. Open first opens HID, writes the enable command and waits 200 ms before opening
 * the USB side. HID and USB objects are created once and reused until Dispose. Every instance
 * member except SerialNumber takes syncRoot. A static helper lists the HID writer devices matching
 * a profile, one entry per normalised serial.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Syvatia.Plugin
{
    internal sealed class MmfJpegDevice : IDisposable
    {
        /// <summary>
        /// Pause between the HID enable command and the USB open.
        /// </summary>
        private const int SimhubEnableReleaseDelayMs = 200;

        private readonly string targetSerialNumber;
        private readonly MmfJpegDeviceProfile profile;
        private MmfJpegHidDevice hidDevice;
        private MmfJpegUsbDevice usbDevice;
        private bool disposed;
        private readonly object syncRoot = new object();

        /// <summary>
        /// Without a profile, the CsdNano profile is used for both channels.
        /// </summary>
        public MmfJpegDevice(string targetSerialNumber, MmfJpegDeviceProfile profile = null)
        {
            this.targetSerialNumber = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(
                targetSerialNumber);
            this.profile = profile ?? MmfJpegDeviceProfile.CsdNano;
        }

        public bool IsOpen
        {
            get
            {
                lock (syncRoot)
                {
                    return usbDevice != null && usbDevice.IsOpen;
                }
            }
        }

        public bool CanAcceptFrame
        {
            get
            {
                lock (syncRoot)
                {
                    return usbDevice != null && usbDevice.CanAcceptFrame;
                }
            }
        }

        /// <summary>
        /// 0 when no USB device has been created yet.
        /// </summary>
        public int ConnectionGeneration
        {
            get
            {
                lock (syncRoot)
                {
                    return usbDevice != null ? usbDevice.ConnectionGeneration : 0;
                }
            }
        }

        public string SerialNumber
        {
            get { return targetSerialNumber; }
        }

        /// <summary>
        /// Fails after Dispose. If HID cannot open, it logs and returns false without creating the
        /// USB device. The enable command's return value is not checked.
        /// </summary>
        public bool Open()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }
                if (usbDevice != null && usbDevice.IsOpen)
                {
                    return true;
                }
                EnsureHidDevice();
                if (!hidDevice.Open())
                {
                    SimHub.Logging.Current.Info(
                        profile.DeviceName
                        + " HID target not found, serial="
                        + targetSerialNumber);
                    return false;
                }

                hidDevice.WriteCommand("$simhubenable,1");
                // The sleep runs inside the lock, so any other member called meanwhile waits the
                // full 200 ms.
                Thread.Sleep(SimhubEnableReleaseDelayMs);
                if (usbDevice == null)
                {
                    usbDevice = new MmfJpegUsbDevice(targetSerialNumber, profile);
                }
                return usbDevice.Open();
            }
        }

        public bool WriteHidCommand(string command)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }
                EnsureHidDevice();
                return hidDevice.WriteCommand(command);
            }
        }

        /// <summary>
        /// Returns false before the first Open has created the USB device; otherwise the USB
        /// device's own result and completion callback apply.
        /// </summary>
        public bool TrySendJpeg(byte[] data, Action<MmfJpegSendResult> completed)
        {
            lock (syncRoot)
            {
                if (usbDevice == null)
                {
                    return false;
                }
                return usbDevice.TrySendJpeg(data, completed);
            }
        }

        /// <summary>
        /// The USB channel is released before HID; repeated calls find both null and only set the
        /// flag again.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                disposed = true;
                if (usbDevice != null)
                {
                    usbDevice.Dispose();
                    usbDevice = null;
                }
                if (hidDevice != null)
                {
                    hidDevice.Dispose();
                    hidDevice = null;
                }
            }
        }

        private void EnsureHidDevice()
        {
            if (hidDevice == null)
            {
                hidDevice = new MmfJpegHidDevice(targetSerialNumber, profile);
            }
        }

        /// <summary>
        /// Devices without a serial are logged and skipped, and so are blank normalised ids. The
        /// ordinal dictionary keeps the last device for each normalised id. DeviceId holds the raw
        /// serial, not the normalised key.
        /// </summary>
        public static IReadOnlyList<MmfJpegUsbDevice.ConnectedDeviceInfo> EnumerateConnectedDevices(MmfJpegDeviceProfile profile = null)
        {
            profile = profile ?? MmfJpegDeviceProfile.CsdNano;
            Dictionary<string, MmfJpegUsbDevice.ConnectedDeviceInfo> devices =
                new Dictionary<string, MmfJpegUsbDevice.ConnectedDeviceInfo>(StringComparer.Ordinal);
            foreach (MmfJpegHidDevice.HidDeviceInfo hidInfo in
                MmfJpegHidDevice.EnumerateWriterDevices(profile))
            {
                if (string.IsNullOrWhiteSpace(hidInfo.SerialNumber))
                {
                    SimHub.Logging.Current.Info(
                        profile.DeviceName
                        + " HID enumeration skipped device without serial, path="
                        + hidInfo.DevicePath);
                    continue;
                }

                string key = SyvatiaSimhubPluginCooperation.NormalizeDeviceId(hidInfo.SerialNumber);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }
                devices[key] = new MmfJpegUsbDevice.ConnectedDeviceInfo
                {
                    DeviceId = hidInfo.SerialNumber,
                    DeviceName = profile.DeviceName
                };
            }

            return new List<MmfJpegUsbDevice.ConnectedDeviceInfo>(devices.Values);
        }
    }
}
