using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace Syvatia.Plugin
{
    /// <summary>
    /// One top-level collection of a HID device, picked by vendor id, product id and usage. Every
    /// failure of the members the scan timer calls is caught here, because it calls them without
    /// a try. An I/O failure or an unplug closes the stream, so DeviceConnected turns false and
    /// the next scan reopens it.
    /// </summary>
    internal sealed class HidReader : IDisposable
    {
        private static readonly byte[] EmptyReport = new byte[0];
        private static DateTime lastEnumerationErrorLogUtc = DateTime.MinValue;

        public readonly int vid;
        public readonly int pid;
        public readonly int usage;

        private readonly object syncRoot = new object();
        private HidStream stream;
        private int outputReportLength;
        private bool disposed;
        private DateTime lastOpenErrorLogUtc = DateTime.MinValue;

        public HidReader(int vid, int pid, int usage)
        {
            this.vid = vid;
            this.pid = pid;
            this.usage = usage;
        }

        /// <summary>
        /// False once the opened device is no longer among the devices of vid and pid: HidSharp
        /// does not close a stream when its device goes away. The stream is dropped then. When
        /// enumeration fails, the open stream is kept.
        /// </summary>
        public bool DeviceConnected()
        {
            HidStream current;
            lock (syncRoot)
            {
                current = stream;
            }
            if (current == null)
            {
                return false;
            }

            try
            {
                string path = current.Device.DevicePath;
                if (DeviceList.Local.GetHidDevices(vid, pid).Any(device => device.DevicePath == path))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
            Drop(current);
            return false;
        }

        /// <summary>
        /// Opens the first device of vid and pid that has a top-level collection of usage. False
        /// when enumeration fails.
        /// </summary>
        public bool OpenDevice(int vid, int pid, int usage)
        {
            HidDevice device;
            try
            {
                device = FindDevices(vid, pid, usage).FirstOrDefault();
            }
            catch (Exception ex)
            {
                LogEnumerationError(ex);
                return false;
            }
            return device != null && Open(device);
        }

        /// <summary>
        /// Replaces the open stream, if any, with one on device. Refused once disposed.
        /// </summary>
        internal bool Open(HidDevice device)
        {
            HidStream opened;
            int length;
            try
            {
                length = device.GetMaxOutputReportLength();
                opened = device.Open();
            }
            catch (Exception ex)
            {
                if (LogThrottler.ShouldLog(ref lastOpenErrorLogUtc, 5))
                {
                    SimHub.Logging.Current.Error("HID open failed, path=" + device.DevicePath + ": " + ex.Message);
                }
                return false;
            }

            HidStream previous = null;
            bool accepted;
            lock (syncRoot)
            {
                accepted = !disposed;
                if (accepted)
                {
                    previous = stream;
                    stream = opened;
                    outputReportLength = length;
                }
            }
            CloseQuietly(accepted ? previous : opened);
            return accepted;
        }

        /// <summary>
        /// Returns an input report with its report id at index 0, or an empty array when none came
        /// within timeoutMs. 0 does not wait: the reports already queued are read and the latest
        /// is returned.
        /// </summary>
        public byte[] ReadReport(int timeoutMs)
        {
            HidStream current;
            lock (syncRoot)
            {
                current = stream;
            }
            if (current == null)
            {
                return EmptyReport;
            }

            byte[] report = EmptyReport;
            try
            {
                byte[] buffer = new byte[current.Device.GetMaxInputReportLength()];
                current.ReadTimeout = timeoutMs;
                int length;
                do
                {
                    length = current.Read(buffer, 0, buffer.Length);
                    report = new byte[length];
                    Array.Copy(buffer, report, length);
                } while (timeoutMs == 0 && length > 0);
            }
            catch (TimeoutException)
            {
            }
            catch (Exception)
            {
                Drop(current);
            }
            return report;
        }

        /// <summary>
        /// Writes reportId followed by data, padded with zeros to the output report's length.
        /// False when closed, when data does not fit, or when the write fails or times out.
        /// </summary>
        public bool WriteOutputReport(byte reportId, byte[] data, int timeoutMs)
        {
            HidStream current;
            int length;
            lock (syncRoot)
            {
                current = stream;
                length = outputReportLength;
            }
            if (current == null || data == null || data.Length + 1 > length)
            {
                return false;
            }

            byte[] report = new byte[length];
            report[0] = reportId;
            Array.Copy(data, 0, report, 1, data.Length);
            try
            {
                current.WriteTimeout = timeoutMs;
                current.Write(report);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (Exception)
            {
                Drop(current);
                return false;
            }
        }

        public static bool IsDevicePresent(int vid, int pid)
        {
            try
            {
                return DeviceList.Local.GetHidDevices(vid, pid).Any();
            }
            catch (Exception ex)
            {
                LogEnumerationError(ex);
                return false;
            }
        }

        /// <summary>
        /// The devices of vid and pid that have a top-level collection of usage; only the low 16
        /// bits, the usage id, are compared. A device whose report descriptor cannot be read is
        /// left out. An enumeration failure is thrown to the caller.
        /// </summary>
        internal static List<HidDevice> FindDevices(int vid, int pid, int usage)
        {
            List<HidDevice> devices = new List<HidDevice>();
            foreach (HidDevice device in DeviceList.Local.GetHidDevices(vid, pid))
            {
                if (HasTopLevelUsage(device, usage))
                {
                    devices.Add(device);
                }
            }
            return devices;
        }

        private static bool HasTopLevelUsage(HidDevice device, int usage)
        {
            try
            {
                foreach (DeviceItem item in device.GetReportDescriptor().DeviceItems)
                {
                    if (item.Usages.GetAllValues().Any(value => (value & 0xFFFF) == usage))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static void LogEnumerationError(Exception ex)
        {
            if (LogThrottler.ShouldLog(ref lastEnumerationErrorLogUtc, 5))
            {
                SimHub.Logging.Current.Error("HID enumeration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes current unless a reopen has already replaced it.
        /// </summary>
        private void Drop(HidStream current)
        {
            lock (syncRoot)
            {
                if (stream == current)
                {
                    stream = null;
                }
            }
            CloseQuietly(current);
        }

        private static void CloseQuietly(HidStream closing)
        {
            try
            {
                if (closing != null)
                {
                    closing.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Safe while another thread reads or writes: that call ends with an empty report or
        /// false. Later calls do the same, and OpenDevice is refused.
        /// </summary>
        public void Dispose()
        {
            HidStream current;
            lock (syncRoot)
            {
                disposed = true;
                current = stream;
                stream = null;
            }
            CloseQuietly(current);
        }
    }
}
