/*
 * Presents a display device to SimHub through shared memory. Open creates or opens an index map
 * named from the key, and a render map whose name also carries two random identifiers. It then
 * registers and enables the device, signals SimHub's named event and starts a 30 ms keep-alive
 * timer. After that, TryReadBrightness reads the header SimHub fills and SetTouchPoints writes
 * touch cursors into it, both under one lock over the raw render pointer. The nested Pack = 1
 * structs mirror the byte layout both sides share, and the ASCII helpers fill and read fixed,
 * zero-terminated text fields in it.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syvatia.Plugin
{
    internal sealed partial class SimHubDashMmfDevice : IDisposable
    {
        // The shared event SimHub waits on for new display requests.
        private const string EventHandleName = "Global\\SHMMFNotification";

        // BGRA8888 bytes for a 1920x1080 frame.
        private const int RenderBufferSize = 1920 * 1080 * 4;
        /// <summary>
        /// A display buffer: RenderBufferSize bytes of pixels, an int update count and 128 bytes
        /// of expansion. It is reached by offset, not through a struct, because Mono refuses a
        /// value type over 1 MB.
        /// </summary>
        private const int RenderBufferStride = RenderBufferSize + 4 + 128;
        /// <summary>
        /// Size of the data area in each LED buffer: 1024 × 3 × 2 = 6144 bytes, so each
        /// LedsRenderBuffer takes 6144 + 4 + 128 = 6276 bytes.
        /// </summary>
        private const int LedsRenderBufferSize = 1024 * 3 * 2;

        /// <summary>
        /// In this code width and height are used only to clamp touch coordinates to 0..width-1 and
        /// 0..height-1.
        /// </summary>
        private readonly int width;
        private readonly int height;
        private readonly string deviceName;
        private readonly string deviceInfo;
        /// <summary>
        /// Part of both map names, so every instance built with the same key opens the same index
        /// map.
        /// </summary>
        private readonly string key;
        /// <summary>
        /// A random pair that makes each instance's render map name distinct; identifier2 is always
        /// identifier1 plus or minus one.
        /// </summary>
        private readonly int identifier1;
        private readonly int identifier2;

        private MemoryMappedFile indexMap;
        private MemoryMappedViewAccessor indexAccessor;
        /// <summary>
        /// Acquired from the index view handle in Open, once the accessor exists.
        /// </summary>
        private unsafe byte* indexPointer;

        private MemoryMappedFile renderMap;
        private MemoryMappedViewAccessor renderAccessor;
        /// <summary>
        /// TryReadBrightness and SetTouchPoints treat a null renderPointer as "not open" and return
        /// without touching memory.
        /// </summary>
        private unsafe byte* renderPointer;

        private Timer keepAliveTimer;
        private bool disposed;

        /// <summary>
        /// TryReadBrightness and SetTouchPoints take this lock around every access to the render
        /// header.
        /// </summary>
        private readonly object accessorLock = new object();
        private int deviceSlotIndex = -1;
        private DateTime lastStatusLogUtc = DateTime.MinValue;
        private DateTime lastTouchWriteLog = DateTime.MinValue;

        /// <summary>
        /// Touch input as the caller gives it, in device pixels. It may lie outside the screen,
        /// because SetTouchPoint clamps it when copying it into a shared slot.
        /// </summary>
        internal struct TouchPoint
        {
            public int X;
            public int Y;
            public bool Pressed;

            public TouchPoint(int x, int y, bool pressed)
            {
                X = x;
                Y = y;
                Pressed = pressed;
            }
        }

        public SimHubDashMmfDevice(int width, int height, string deviceName, string deviceInfo, string key)
        {
            this.width = width;
            this.height = height;
            this.deviceName = deviceName;
            this.deviceInfo = deviceInfo;
            this.key = key;

            // identifier1 is drawn from 10000 up to, but not including, int.MaxValue, and
            // identifier2 is the next integer, e.g. 50000 and 50001.
            var random = new Random();
            identifier1 = random.Next(10000, int.MaxValue);
            identifier2 = (identifier1 == int.MaxValue) ? identifier1 - 1 : identifier1 + 1;
        }

        public unsafe bool Open()
        {
            try
            {
                // The index map is sized to exactly ten DeviceEntry records; CreateOrOpen attaches
                // to the map if it already exists rather than failing.
                var indexMmfName = MmfDeviceIndexHelper.IndexMmfName(key);
                var indexSize = sizeof(MmfDeviceIndex);
                indexMap = MemoryMappedFile.CreateOrOpen(indexMmfName, indexSize, MemoryMappedFileAccess.ReadWrite);
                indexAccessor = indexMap.CreateViewAccessor(0, indexSize, MemoryMappedFileAccess.ReadWrite);
                // AcquirePointer adds a reference on the view handle, so the raw pointer stays
                // valid until that reference is released.
                indexAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref indexPointer);

                var renderMmfName = MmfDeviceIndexHelper.RenderMmfName(key, identifier1, identifier2);
                // The map holds the header, then two 1920x1080x4 display buffers, so it is over
                // 16.5 MB whatever width and height are.
                var renderSize = RenderMapSize;
                renderMap = MemoryMappedFile.CreateOrOpen(renderMmfName, renderSize, MemoryMappedFileAccess.ReadWrite);
                renderAccessor = renderMap.CreateViewAccessor(0, renderSize, MemoryMappedFileAccess.ReadWrite);
                renderAccessor.SafeMemoryMappedViewHandle.AcquirePointer(ref renderPointer);

                // These run only after both views are mapped, so they can rely on indexPointer and
                // renderPointer being set.
                RegisterDevice();
                EnableDevice();
                NotifyRequest();

                // Ticks every 30 ms on a thread-pool thread, first after 30 ms. It is started
                // last, so it never ticks before the maps and registration are in place.
                keepAliveTimer = new Timer(_ => IncrementReadCount(), null, 30, 30);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure above is logged, the instance is disposed and false is returned
                // instead of an exception.
                SimHub.Logging.Current.Error(deviceName + " SimHub MMF open failed: " + ex);
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Reads the brightness stored in the header. It returns false when the render view is not
        /// mapped, SimHub's connected flag is clear or the read throws, and in those cases
        /// brightness stays 0.
        /// </summary>
        public unsafe bool TryReadBrightness(out int brightness)
        {
            brightness = 0;
            if (renderPointer == null)
            {
                return false;
            }

            try
            {
                lock (accessorLock)
                {
                    var header = (MmfHeaderV3*)renderPointer;
                    if (!header->SimHubConnected)
                    {
                        return false;
                    }

                    // Clamped to 0..100: a stored 140 gives 100, and -5 gives 0.
                    brightness = Math.Max(0, Math.Min(100, header->DisplayBrightness));
                    return true;
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error(deviceName + " SimHub MMF brightness read failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces all four shared cursors with the pressed entries of points, packed into slots 0
        /// to 3 in order; released entries, and pressed ones past the fourth, are dropped. Example
        /// with width 1920: points released(5,5), (10,20), (3000,5) write slot 0 = 10,20 and slot 1
        /// = 1919,5. The log line reads Cursor4=10x20; Cursor1=3000x5, since it shows the unclamped
        /// values.
        /// </summary>
        public unsafe void SetTouchPoints(params TouchPoint[] points)
        {
            lock (accessorLock)
            {
                if (renderPointer == null)
                {
                    return;
                }

                var header = (MmfHeaderV3*)renderPointer;
                // Clearing first means a finger lifted since the last call leaves no stale pressed
                // cursor, and a null or empty call releases everything.
                ClearTouchPoints(header);

                if (points == null || points.Length == 0)
                {
                    LogTouchWriteStatus("cleared all touch slots");
                    return;
                }

                // activeIndex counts the slots filled so far and stops the loop at four.
                int activeIndex = 0;
                string description = string.Empty;
                for (int i = 0; i < points.Length && activeIndex < 4; i++)
                {
                    if (!points[i].Pressed)
                    {
                        continue;
                    }

                    SetTouchPoint(GetTouchPoint(header, activeIndex), points[i]);
                    if (description.Length > 0)
                    {
                        description += "; ";
                    }

                    description += GetTouchSlotName(activeIndex) + "=" + DescribeTouchPoint(points[i]);
                    activeIndex++;
                }

                // When nothing was pressed, every slot stays cleared and the log says so.
                LogTouchWriteStatus(activeIndex == 0 ? "cleared all touch slots" : description);
            }
        }

        /// <summary>
        /// Zeroes each cursor, which sets CursorPressed to false and both coordinates to 0.
        /// </summary>
        private unsafe void ClearTouchPoints(MmfHeaderV3* header)
        {
            header->Cursor1 = default(MmfTouchPoint);
            header->Cursor2 = default(MmfTouchPoint);
            header->Cursor3 = default(MmfTouchPoint);
            header->Cursor4 = default(MmfTouchPoint);
        }

        /// <summary>
        /// Clamps to the device size: X = -30 becomes 0, and X = 5000 on a 1920-wide device becomes
        /// 1919.
        /// </summary>
        private unsafe void SetTouchPoint(MmfTouchPoint* target, TouchPoint point)
        {
            target->CursorCoordinatesX = Math.Max(0, Math.Min(width - 1, point.X));
            target->CursorCoordinatesY = Math.Max(0, Math.Min(height - 1, point.Y));
            target->CursorPressed = point.Pressed;
        }

        /// <summary>
        /// Gives the log label for a slot index: 0 is logged as Cursor4, 1 as Cursor1, 2 as
        /// Cursor2, and 3 or more as Cursor3.
        /// </summary>
        private static string GetTouchSlotName(int activeIndex)
        {
            switch (activeIndex)
            {
                case 0:
                    return "Cursor4";
                case 1:
                    return "Cursor1";
                case 2:
                    return "Cursor2";
                default:
                    return "Cursor3";
            }
        }

        /// <summary>
        /// Formats a point as XxY, prefixed with "released" when it is not pressed.
        /// </summary>
        private static string DescribeTouchPoint(TouchPoint point)
        {
            if (!point.Pressed)
            {
                return "released " + point.X + "x" + point.Y;
            }

            return point.X + "x" + point.Y;
        }

        /// <summary>
        /// Logs at most one touch message per second. Messages that arrive sooner are dropped, not
        /// queued. The first call always logs, because the timestamp starts at DateTime.MinValue.
        /// </summary>
        private void LogTouchWriteStatus(string message)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastTouchWriteLog).TotalSeconds < 1d)
            {
                return;
            }

            lastTouchWriteLog = now;
            SimHub.Logging.Current.Info(deviceName + " MMF touch write " + message);
        }

        /// <summary>
        /// Opens or creates the named manual-reset event and sets it, so that a process waiting on
        /// it wakes. Errors are logged and swallowed so that Open still succeeds, and the local
        /// handle is always closed.
        /// </summary>
        private static void NotifyRequest()
        {
            EventWaitHandle notification = null;
            try
            {
                bool createdNew;
                notification = new EventWaitHandle(false, EventResetMode.ManualReset, EventHandleName, out createdNew);
                notification.Set();
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("SimHub MMF notification failed: " + ex);
            }
            finally
            {
                notification?.Dispose();
            }
        }

        /// <summary>
        /// Passes the message on only when LogThrottler.ShouldLog accepts lastStatusLogUtc with a 5
        /// second interval.
        /// </summary>
        private void LogReadStatus(string message)
        {
            if (!LogThrottler.ShouldLog(ref lastStatusLogUtc, 5d))
            {
                return;
            }

            SimHub.Logging.Current.Info(deviceName + " MMF " + message);
        }

        /// <summary>
        /// One slot of the shared index, laid out without padding: 64 ASCII bytes of ID, the two
        /// render-map identifiers, 256 ASCII bytes of info, then two 128-char expansion areas
        /// around a one-byte Available flag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct DeviceEntry
        {
            public fixed byte DeviceID[64];
            public int MMFIdentifier1;
            public int MMFIdentifier2;
            public fixed byte DeviceInfo[256];
            public fixed char Expansion[128];
            public bool Available;
            public fixed char Expansion2[128];

            public void SetDeviceID(string value)
            {
                fixed (byte* buffer = DeviceID)
                {
                    FixedAsciiBufferHelper.Write(buffer, 64, value);
                }
            }

            public string GetDeviceID()
            {
                fixed (byte* buffer = DeviceID)
                {
                    return FixedAsciiBufferHelper.Read(buffer, 64);
                }
            }

            public void SetDeviceInfo(string value)
            {
                fixed (byte* buffer = DeviceInfo)
                {
                    FixedAsciiBufferHelper.Write(buffer, 256, value);
                }
            }
        }

        /// <summary>
        /// Builds the shared-memory names: for key K and identifiers 50000 and 50001 they are
        /// SimHubDashIndexV3K and SimHubDashRenderV3K_50000_50001.
        /// </summary>
        private static class MmfDeviceIndexHelper
        {
            public static string IndexMmfName(string hardwareFamilyId)
            {
                return "SimHubDashIndexV3" + hardwareFamilyId;
            }

            public static string RenderMmfName(string hardwareFamilyId, int mmfIdentifier1, int mmfIdentifier2)
            {
                return "SimHubDashRenderV3" + hardwareFamilyId + "_" + mmfIdentifier1 + "_" + mmfIdentifier2;
            }
        }

        private static class FixedAsciiBufferHelper
        {
            /// <summary>
            /// Zeroes the whole field, then copies at most length - 1 ASCII bytes, so the last byte
            /// is always a terminator. A 70-character value in a 64-byte field keeps its first 63
            /// characters. Null writes an empty field, and characters outside ASCII become '?'.
            /// </summary>
            public static unsafe void Write(byte* buffer, int length, string value)
            {
                Clear(buffer, length);
                byte[] bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
                int count = Math.Min(bytes.Length, length - 1);
                for (int i = 0; i < count; i++)
                {
                    buffer[i] = bytes[i];
                }
            }

            public static unsafe void Clear(byte* buffer, int length)
            {
                for (int i = 0; i < length; i++)
                {
                    buffer[i] = 0;
                }
            }

            /// <summary>
            /// Reads up to the first zero byte or the end of the field, whichever comes first, so a
            /// full field with no terminator is still read whole.
            /// </summary>
            public static unsafe string Read(byte* buffer, int length)
            {
                int count = 0;
                while (count < length && buffer[count] != 0)
                {
                    count++;
                }

                if (count == 0)
                {
                    return string.Empty;
                }

                byte[] bytes = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    bytes[i] = buffer[i];
                }

                return Encoding.ASCII.GetString(bytes);
            }
        }

        private enum Action
        {
            Unset = 0,
            ActionA = 1,
            ActionB = 2,
            ActionC = 4,
            ActionD = 5,
            PreviousScreen = 6,
            NextScreen = 7,
            FirstScreen = 8,
        }

        /// <summary>
        /// A display action slot in the header; four of these sit between the cursors and
        /// SimHubConnected.
        /// </summary>
        private unsafe struct ActionCommand
        {
            public bool RequestActive;
            public int RequestId;
            public Action Action;
            public fixed byte ActionCommandExpansion[32];
        }

        /// <summary>
        /// MmfLedsV3 holds two of these buffers after its own 144-byte header of four ints and 128
        /// expansion bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct LedsRenderBuffer
        {
            public fixed byte Buffer[LedsRenderBufferSize];
            public int UpdateCount;
            public fixed byte RenderBufferExpansion[128];
        }

        /// <summary>
        /// The whole index map: ten fixed device slots. Its size is what Open passes for both the
        /// map and the view.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct MmfDeviceIndex
        {
            public DeviceEntry AvailableDevice01;
            public DeviceEntry AvailableDevice02;
            public DeviceEntry AvailableDevice03;
            public DeviceEntry AvailableDevice04;
            public DeviceEntry AvailableDevice05;
            public DeviceEntry AvailableDevice06;
            public DeviceEntry AvailableDevice07;
            public DeviceEntry AvailableDevice08;
            public DeviceEntry AvailableDevice09;
            public DeviceEntry AvailableDevice10;
        }

        /// <summary>
        /// Pack = 1 leaves no padding after bool fields. Adding, removing or resizing any field
        /// shifts every later offset that SimHub reads. The render map holds this header, the two
        /// display buffers, then MmfLedsV3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct MmfHeaderV3
        {
            public int StructVersion;
            public int RequestedRenderWidthPixels;
            public int RequestedRenderHeightPixels;
            public bool RequestDoubleBuffer;
            public fixed byte StartupDashboard[128];
            public TouchMode RequestedTouchMode;
            public bool EnableTouchTraces;
            public int ReadTimeout;
            public fixed char Requester[64];
            public int ReadCount;
            public bool RequestActive;
            public fixed byte RequestHeaderExpansion[229];
            public MmfTouchPoint Cursor1;
            public MmfTouchPoint Cursor2;
            public MmfTouchPoint Cursor3;
            public MmfTouchPoint Cursor4;
            public ActionCommand DisplayActionCommand1;
            public ActionCommand DisplayActionCommand2;
            public ActionCommand DisplayActionCommand3;
            public ActionCommand DisplayActionCommand4;
            /// <summary>
            /// While this flag is false, TryReadBrightness reports no brightness.
            /// </summary>
            public bool SimHubConnected;
            public fixed byte ExternalLedsHardwareID[512];
            public int GlobalWriteCount;
            public int DisplayBufferCurrentlyWritten;
            public int DisplayLastFilledBuffer;
            public int DisplayWriteCount;
            public int DisplayRenderedDataSize;
            public int DisplayRenderedWidthPixels;
            public int DisplayRenderedHeightPixels;
            public int DisplayBytesPerRow;
            public int DisplayBrightness;
            public fixed byte DisplayRenderingHeaderExpansion[128];
        }

        /// <summary>
        /// The LED section of the render map, which starts right after the second display buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct MmfLedsV3
        {
            public int LedsBufferCurrentlyWritten;
            public int LedsLastFilledBuffer;
            public int LedsWriteCount;
            public int WrittenLedsCount;
            public fixed byte LedsRenderingHeaderExpansion[128];
            public LedsRenderBuffer LedsRenderBuffer1;
            public LedsRenderBuffer LedsRenderBuffer2;
        }

        /// <summary>
        /// Nine bytes with Pack = 1: the pressed flag, then X and Y in device pixels, as clamped by
        /// SetTouchPoint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct MmfTouchPoint
        {
            public bool CursorPressed;
            public int CursorCoordinatesX;
            public int CursorCoordinatesY;
        }

        private enum TouchMode
        {
            Unchanged = 0,
            ForceLeftRight = 1,
            ForceAdvanced = 2,
        }
    }
}
