// Stand-in for the host's dashboard renderer. For one device key it finds the devices registered
// in that key's index map and, as the host would, marks itself connected and fills each one's
// render map: a plain frame of the requested size (a red block in the top-left corner, green
// growing to the right, blue growing downward, so the orientation shows), LED colours and a
// brightness, advancing the double buffers and write counts. Written from the plug-in's
// shared-memory structs.
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SimHub
{
    public struct DashCursor
    {
        public bool Pressed;
        public int X;
        public int Y;
    }

    /// <summary>
    /// A registered device as the renderer found it. Cursors holds Cursor1 to Cursor4.
    /// </summary>
    public sealed class DashDevice
    {
        public string DeviceId;
        public int RequestedWidth;
        public int RequestedHeight;
        public DashCursor[] Cursors;
    }

    public sealed class DashMmfRenderer : IDisposable
    {
        private const int RenderBufferSize = 1920 * 1080 * 4;
        /// <summary>
        /// Pixels, an int update count and 128 bytes of expansion; two display buffers lie between
        /// the header and the LED section.
        /// </summary>
        private const int RenderBufferStride = RenderBufferSize + 4 + 128;
        private const int LedsRenderBufferSize = 1024 * 3 * 2;
        private const int FrameIntervalMs = 33;

        private readonly string key;
        private readonly object renderLock = new object();
        private readonly Dictionary<string, MemoryMappedFile> renderMaps = new Dictionary<string, MemoryMappedFile>();
        private MemoryMappedFile indexMap;
        private Timer timer;
        private byte[] pattern = new byte[0];
        private int patternWidth;
        private int patternHeight;

        public DashMmfRenderer(string key)
        {
            this.key = key;
            LedColors = new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255 };
            Brightness = 80;
        }

        /// <summary>
        /// R, G, B per LED.
        /// </summary>
        public byte[] LedColors { get; set; }

        public int Brightness { get; set; }

        /// <summary>
        /// The size rendered; 0 renders the size each device requests.
        /// </summary>
        public int FrameWidth { get; set; }

        public int FrameHeight { get; set; }

        /// <summary>
        /// Renders every 33 ms until disposed.
        /// </summary>
        public void Start()
        {
            timer = new Timer(_ => RenderOnce(), null, 0, FrameIntervalMs);
        }

        /// <summary>
        /// One pass over the available slots; returns the devices rendered to.
        /// </summary>
        public unsafe List<DashDevice> RenderOnce()
        {
            List<DashDevice> devices = new List<DashDevice>();
            lock (renderLock)
            {
                if (indexMap == null)
                {
                    indexMap = MemoryMappedFile.CreateOrOpen("SimHubDashIndexV3" + key, sizeof(DeviceIndex));
                }

                HashSet<string> seen = new HashSet<string>();
                using (MemoryMappedViewAccessor indexView = indexMap.CreateViewAccessor(0, sizeof(DeviceIndex)))
                {
                    byte* pointer = null;
                    indexView.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                    try
                    {
                        DeviceEntry* slots = (DeviceEntry*)pointer;
                        for (int i = 0; i < 10; i++)
                        {
                            if (!slots[i].Available)
                            {
                                continue;
                            }

                            string name = "SimHubDashRenderV3" + key + "_" + slots[i].MMFIdentifier1 + "_" + slots[i].MMFIdentifier2;
                            seen.Add(name);
                            DashDevice device = RenderDevice(name, ReadAscii(slots[i].DeviceID, 64));
                            if (device != null)
                            {
                                devices.Add(device);
                            }
                        }
                    }
                    finally
                    {
                        indexView.SafeMemoryMappedViewHandle.ReleasePointer();
                    }
                }

                foreach (string name in new List<string>(renderMaps.Keys))
                {
                    if (!seen.Contains(name))
                    {
                        renderMaps[name].Dispose();
                        renderMaps.Remove(name);
                    }
                }
            }
            return devices;
        }

        private unsafe DashDevice RenderDevice(string name, string deviceId)
        {
            MemoryMappedFile map;
            if (!renderMaps.TryGetValue(name, out map))
            {
                map = MemoryMappedFile.CreateOrOpen(name, RenderMapSize);
                renderMaps[name] = map;
            }

            using (MemoryMappedViewAccessor view = map.CreateViewAccessor(0, RenderMapSize))
            {
                byte* pointer = null;
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                try
                {
                    Header* header = (Header*)pointer;
                    if (!header->RequestActive)
                    {
                        return null;
                    }

                    header->SimHubConnected = true;
                    int width = FrameWidth > 0 ? FrameWidth : header->RequestedRenderWidthPixels;
                    int height = FrameHeight > 0 ? FrameHeight : header->RequestedRenderHeightPixels;
                    if (width > 0 && height > 0 && (long)width * height * 4 <= RenderBufferSize)
                    {
                        WriteFrame(header, width, height);
                    }
                    WriteLeds((Leds*)(pointer + sizeof(Header) + 2 * RenderBufferStride));
                    header->DisplayBrightness = Brightness;
                    header->GlobalWriteCount++;

                    return new DashDevice
                    {
                        DeviceId = deviceId,
                        RequestedWidth = header->RequestedRenderWidthPixels,
                        RequestedHeight = header->RequestedRenderHeightPixels,
                        Cursors = new[] { ReadCursor(header->Cursor1), ReadCursor(header->Cursor2), ReadCursor(header->Cursor3), ReadCursor(header->Cursor4) },
                    };
                }
                finally
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                }
            }
        }

        /// <summary>
        /// Writes into the buffer not filled last, then marks it filled.
        /// </summary>
        private unsafe void WriteFrame(Header* header, int width, int height)
        {
            byte[] frame = RenderPattern(width, height);
            int target = header->DisplayLastFilledBuffer == 1 ? 2 : 1;
            header->DisplayBufferCurrentlyWritten = target;
            byte* buffer = (byte*)(header + 1) + (target - 1) * RenderBufferStride;
            Marshal.Copy(frame, 0, (IntPtr)buffer, frame.Length);
            (*(int*)(buffer + RenderBufferSize))++;
            header->DisplayRenderedWidthPixels = width;
            header->DisplayRenderedHeightPixels = height;
            header->DisplayBytesPerRow = width * 4;
            header->DisplayRenderedDataSize = frame.Length;
            header->DisplayLastFilledBuffer = target;
            header->DisplayBufferCurrentlyWritten = 0;
            header->DisplayWriteCount++;
        }

        private unsafe void WriteLeds(Leds* leds)
        {
            byte[] colors = LedColors ?? new byte[0];
            int length = Math.Min(colors.Length / 3 * 3, LedsRenderBufferSize);
            int target = leds->LedsLastFilledBuffer == 1 ? 2 : 1;
            leds->LedsBufferCurrentlyWritten = target;
            LedsBuffer* buffer = target == 1 ? &leds->LedsRenderBuffer1 : &leds->LedsRenderBuffer2;
            Marshal.Copy(colors, 0, (IntPtr)buffer->Buffer, length);
            buffer->UpdateCount++;
            leds->WrittenLedsCount = length / 3;
            leds->LedsLastFilledBuffer = target;
            leds->LedsBufferCurrentlyWritten = 0;
            leds->LedsWriteCount++;
        }

        private static unsafe int RenderMapSize
        {
            get { return sizeof(Header) + 2 * RenderBufferStride + sizeof(Leds); }
        }

        /// <summary>
        /// The frame the renderer draws at a size, as tightly packed BGRA.
        /// </summary>
        public byte[] RenderPattern(int width, int height)
        {
            if (width == patternWidth && height == patternHeight)
            {
                return pattern;
            }

            byte[] bgra = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    bgra[i] = (byte)(y * 255 / Math.Max(1, height - 1));
                    bgra[i + 1] = (byte)(x * 255 / Math.Max(1, width - 1));
                    bgra[i + 2] = (byte)(x < width / 4 && y < height / 4 ? 255 : 0);
                    bgra[i + 3] = 255;
                }
            }
            pattern = bgra;
            patternWidth = width;
            patternHeight = height;
            return bgra;
        }

        private static DashCursor ReadCursor(TouchPoint point)
        {
            return new DashCursor { Pressed = point.CursorPressed, X = point.CursorCoordinatesX, Y = point.CursorCoordinatesY };
        }

        private static unsafe string ReadAscii(byte* buffer, int length)
        {
            int count = 0;
            while (count < length && buffer[count] != 0)
            {
                count++;
            }
            return new string((sbyte*)buffer, 0, count, Encoding.ASCII);
        }

        public void Dispose()
        {
            if (timer != null)
            {
                timer.Dispose();
            }
            lock (renderLock)
            {
                foreach (MemoryMappedFile map in renderMaps.Values)
                {
                    map.Dispose();
                }
                renderMaps.Clear();
                if (indexMap != null)
                {
                    indexMap.Dispose();
                    indexMap = null;
                }
            }
        }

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
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DeviceIndex
        {
            public DeviceEntry Device01, Device02, Device03, Device04, Device05, Device06, Device07, Device08, Device09, Device10;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TouchPoint
        {
            public bool CursorPressed;
            public int CursorCoordinatesX;
            public int CursorCoordinatesY;
        }

        private unsafe struct ActionCommand
        {
            public bool RequestActive;
            public int RequestId;
            public int Action;
            public fixed byte ActionCommandExpansion[32];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct LedsBuffer
        {
            public fixed byte Buffer[LedsRenderBufferSize];
            public int UpdateCount;
            public fixed byte RenderBufferExpansion[128];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct Header
        {
            public int StructVersion;
            public int RequestedRenderWidthPixels;
            public int RequestedRenderHeightPixels;
            public bool RequestDoubleBuffer;
            public fixed byte StartupDashboard[128];
            public int RequestedTouchMode;
            public bool EnableTouchTraces;
            public int ReadTimeout;
            public fixed char Requester[64];
            public int ReadCount;
            public bool RequestActive;
            public fixed byte RequestHeaderExpansion[229];
            public TouchPoint Cursor1;
            public TouchPoint Cursor2;
            public TouchPoint Cursor3;
            public TouchPoint Cursor4;
            public ActionCommand DisplayActionCommand1;
            public ActionCommand DisplayActionCommand2;
            public ActionCommand DisplayActionCommand3;
            public ActionCommand DisplayActionCommand4;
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

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct Leds
        {
            public int LedsBufferCurrentlyWritten;
            public int LedsLastFilledBuffer;
            public int LedsWriteCount;
            public int WrittenLedsCount;
            public fixed byte LedsRenderingHeaderExpansion[128];
            public LedsBuffer LedsRenderBuffer1;
            public LedsBuffer LedsRenderBuffer2;
        }
    }
}
