using System;
using System.Collections.Generic;
using System.Text;
using HidSharp;

namespace Syvatia.Plugin
{
    /// <summary>
    /// The HID command channel of a JPEG display: the writer collection that takes the ASCII
    /// $-commands, as report 2.
    /// </summary>
    internal sealed class MmfJpegHidDevice : IDisposable
    {
        private const int WriterUsage = 0x003a;
        private const byte CommandReportId = 2;
        private const int CommandTimeoutMs = 100;

        private readonly string targetSerialNumber;
        private readonly MmfJpegDeviceProfile profile;
        private readonly HidReader writer;

        internal sealed class HidDeviceInfo
        {
            public string SerialNumber;
            public string DevicePath;
        }

        public MmfJpegHidDevice(string targetSerialNumber, MmfJpegDeviceProfile profile)
        {
            this.targetSerialNumber = targetSerialNumber;
            this.profile = profile;
            writer = new HidReader(profile.VendorId, profile.ProductId, WriterUsage);
        }

        /// <summary>
        /// Opens the writer collection whose normalized serial is the target. A profile that does
        /// not support several devices is handed its device key instead of a serial, so it takes
        /// the first writer collection.
        /// </summary>
        public bool Open()
        {
            foreach (HidDevice device in HidReader.FindDevices(writer.vid, writer.pid, writer.usage))
            {
                if (!profile.SupportsMultipleDevices
                    || SyvatiaSimhubPluginCooperation.NormalizeDeviceId(ReadSerialNumber(device)) == targetSerialNumber)
                {
                    return writer.Open(device);
                }
            }
            return false;
        }

        public bool WriteCommand(string command)
        {
            return writer.WriteOutputReport(CommandReportId, Encoding.ASCII.GetBytes(command), CommandTimeoutMs);
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        public static IEnumerable<HidDeviceInfo> EnumerateWriterDevices(MmfJpegDeviceProfile profile)
        {
            List<HidDeviceInfo> devices = new List<HidDeviceInfo>();
            foreach (HidDevice device in HidReader.FindDevices(profile.VendorId, profile.ProductId, WriterUsage))
            {
                devices.Add(new HidDeviceInfo
                {
                    SerialNumber = ReadSerialNumber(device),
                    DevicePath = device.DevicePath
                });
            }
            return devices;
        }

        /// <summary>
        /// Empty when the device reports no serial or cannot be asked.
        /// </summary>
        private static string ReadSerialNumber(HidDevice device)
        {
            try
            {
                return device.GetSerialNumber() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
