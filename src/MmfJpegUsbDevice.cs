using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syvatia.Plugin
{
    /// <summary>
    /// The USB side of a JPEG display. Each frame goes out as a 14-byte control header in the
    /// RGB565 layout, with the JPEG's byte count, followed by a bulk transfer of the JPEG.
    /// </summary>
    internal sealed class MmfJpegUsbDevice : MmfUsbDeviceBase
    {
        private const byte JpegFunction = 3;
        /// <summary>
        /// Interface 1, leaving interface 0 to the HID command channel.
        /// </summary>
        private const int UsbInterfaceIndex = 1;
        private const uint TransferTimeoutMs = 1000;

        private readonly string targetSerialNumber;
        private readonly MmfJpegDeviceProfile profile;
        private int consecutiveTimeouts;
        private DateTime lastSendLog = DateTime.MinValue;

        /// <summary>
        /// One device found by MmfJpegDevice.EnumerateConnectedDevices, which sets DeviceId to the
        /// raw serial of a device whose HID writer collection is listed.
        /// </summary>
        public sealed class ConnectedDeviceInfo
        {
            public string DeviceId;
            public string DeviceName;

            /// <summary>
            /// The serial keys the device's shared-memory slot.
            /// </summary>
            public string DeviceIdBusKey
            {
                get { return DeviceId; }
            }

            /// <summary>
            /// A listed device has a HID command channel, which is the mode the cooperation
            /// registers; only an entry without a serial cannot be registered.
            /// </summary>
            public bool IsCsdDevMode()
            {
                return !string.IsNullOrWhiteSpace(DeviceId);
            }
        }

        public MmfJpegUsbDevice(string targetSerialNumber, MmfJpegDeviceProfile profile)
        {
            this.targetSerialNumber = targetSerialNumber;
            this.profile = profile;
        }

        protected override string DeviceName
        {
            get { return profile.DeviceName; }
        }

        protected override byte BulkOutEndpoint
        {
            get { return profile.BulkOutEndpoint; }
        }

        protected override int InterfaceIndex
        {
            get { return UsbInterfaceIndex; }
        }

        protected override uint SendTimeoutMs
        {
            get { return TransferTimeoutMs; }
        }

        /// <summary>
        /// Opens the device of the profile's ids whose serial string, normalized, is the target.
        /// A profile that does not support several devices takes the first such device. A failed
        /// step releases what was acquired before it, as in MmfRgb565UsbDevice.Open.
        /// </summary>
        public override bool Open()
        {
            lock (SyncRoot)
            {
                if (disposed) return false;
                if (handle != IntPtr.Zero) return true;

                int rc = LibUsbNative.libusb_init(out context);
                if (rc != 0)
                {
                    return LogUsbError("libusb_init failed", rc);
                }

                handle = OpenTargetDevice();
                if (handle == IntPtr.Zero)
                {
                    CloseContextOnly();
                    LogInfoThrottled(ref lastOpenLog, profile.DeviceName + " USB device not found, serial=" + targetSerialNumber);
                    return false;
                }

                try
                {
                    LibUsbNative.libusb_set_auto_detach_kernel_driver(handle, 1);
                }
                catch (EntryPointNotFoundException)
                {
                }

                rc = LibUsbNative.libusb_claim_interface(handle, InterfaceIndex);
                if (rc != 0)
                {
                    CloseHandleOnly();
                    CloseContextOnly();
                    return LogUsbError("claim interface failed", rc);
                }

                LogInfoThrottled(ref lastOpenLog, profile.DeviceName + " USB device opened, serial=" + targetSerialNumber);
                Interlocked.Exchange(ref consecutiveTimeouts, 0);
                Interlocked.Increment(ref connectionGeneration);
                return true;
            }
        }

        /// <summary>
        /// Only one send may be in flight; a second call returns false at once and completed is
        /// not called. completed runs on the send worker.
        /// </summary>
        public bool TrySendJpeg(byte[] data, Action<MmfJpegSendResult> completed)
        {
            MmfJpegSendResult result = MmfJpegSendResult.ReconnectRequired;
            return TryQueueSend(
                data,
                delegate
                {
                    result = SendJpeg(data);
                    return result == MmfJpegSendResult.Success;
                },
                delegate
                {
                    if (completed != null) completed(result);
                });
        }

        /// <summary>
        /// A timeout is retryable until ConsecutiveTimeoutsBeforeReconnect come in a row. That,
        /// a missing device, a short write or any other error closes the device.
        /// </summary>
        private MmfJpegSendResult SendJpeg(byte[] data)
        {
            byte[] header = MmfRgb565UsbDevice.PackDirectMode(JpegFunction, (uint)data.Length);
            int controlRc;
            int bulkRc;
            int transferred;
            if (!SendControlThenBulk(header, data, out controlRc, out bulkRc, out transferred))
            {
                return MmfJpegSendResult.ReconnectRequired;
            }

            int rc = controlRc < 0 ? controlRc : bulkRc;
            if (rc == 0 && transferred == data.Length)
            {
                Interlocked.Exchange(ref consecutiveTimeouts, 0);
                LogInfoThrottled(ref lastSendLog, profile.DeviceName + " USB sent jpeg bytes=" + transferred);
                return MmfJpegSendResult.Success;
            }

            LogUsbError(controlRc < 0 ? "control transfer failed" : "bulk transfer failed", rc);
            if (rc == LibUsbNative.LIBUSB_ERROR_TIMEOUT
                && Interlocked.Increment(ref consecutiveTimeouts) < profile.ConsecutiveTimeoutsBeforeReconnect)
            {
                return MmfJpegSendResult.RetryableTimeout;
            }

            lock (SyncRoot) { CloseLocked(); }
            return MmfJpegSendResult.ReconnectRequired;
        }

        /// <summary>
        /// Runs under SyncRoot with context set. The returned handle holds its own reference to
        /// the device, so the list is freed with its references dropped.
        /// </summary>
        private IntPtr OpenTargetDevice()
        {
            IntPtr listPtr;
            long count = LibUsbNative.libusb_get_device_list(context, out listPtr).ToInt64();
            if (count < 0) return IntPtr.Zero;

            try
            {
                for (long i = 0; i < count; ++i)
                {
                    IntPtr devPtr = Marshal.ReadIntPtr(listPtr, IntPtr.Size * (int)i);
                    LibUsbNative.DeviceDescriptor desc;
                    if (devPtr == IntPtr.Zero
                        || LibUsbNative.libusb_get_device_descriptor(devPtr, out desc) != 0
                        || desc.idVendor != profile.VendorId
                        || desc.idProduct != profile.ProductId)
                    {
                        continue;
                    }

                    IntPtr candidate;
                    if (LibUsbNative.libusb_open(devPtr, out candidate) != 0) continue;
                    if (!profile.SupportsMultipleDevices
                        || SyvatiaSimhubPluginCooperation.NormalizeDeviceId(ReadSerialNumber(candidate)) == targetSerialNumber)
                    {
                        return candidate;
                    }
                    LibUsbNative.libusb_close(candidate);
                }
            }
            finally
            {
                LibUsbNative.libusb_free_device_list(listPtr, 1);
            }
            return IntPtr.Zero;
        }

        private static string ReadSerialNumber(IntPtr deviceHandle)
        {
            LibUsbNative.DeviceDescriptor desc;
            if (LibUsbNative.libusb_get_device_descriptor(LibUsbNative.libusb_get_device(deviceHandle), out desc) != 0
                || desc.iSerialNumber == 0)
            {
                return string.Empty;
            }

            byte[] buffer = new byte[256];
            int length = LibUsbNative.libusb_get_string_descriptor_ascii(deviceHandle, desc.iSerialNumber, buffer, buffer.Length);
            return length > 0 ? Encoding.ASCII.GetString(buffer, 0, length) : string.Empty;
        }
    }
}
