using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Syvatia.Plugin
{
    internal sealed partial class SimHubDashMmfDevice
    {
        /// <summary>
        /// The ten DeviceEntry slots of MmfDeviceIndex lie back to back.
        /// </summary>
        private const int DeviceSlotCount = 10;
        private const int HeaderStructVersion = 3;
        /// <summary>
        /// SimHub may stop rendering for a requester whose ReadCount stays unchanged this
        /// long; the keep-alive bumps it every 30 ms.
        /// </summary>
        private const int RequestReadTimeoutMs = 2000;

        /// <summary>
        /// The header, the two display buffers, then the LED section.
        /// </summary>
        private static unsafe int RenderMapSize
        {
            get { return sizeof(MmfHeaderV3) + 2 * RenderBufferStride + sizeof(MmfLedsV3); }
        }

        /// <summary>
        /// The pixels of display buffer 1 or 2.
        /// </summary>
        private static unsafe byte* GetDisplayBuffer(MmfHeaderV3* header, int buffer)
        {
            return (byte*)(header + 1) + (buffer - 1) * RenderBufferStride;
        }

        private static unsafe MmfLedsV3* GetLeds(MmfHeaderV3* header)
        {
            return (MmfLedsV3*)((byte*)(header + 1) + 2 * RenderBufferStride);
        }

        /// <summary>
        /// Takes the slot that already holds this device id, else the first one not available.
        /// Throws when all ten are taken, so Open fails.
        /// </summary>
        private unsafe void RegisterDevice()
        {
            lock (accessorLock)
            {
                DeviceEntry* slots = (DeviceEntry*)indexPointer;
                int slot = -1;
                for (int i = 0; i < DeviceSlotCount && slot < 0; i++)
                {
                    if (slots[i].GetDeviceID() == deviceName)
                    {
                        slot = i;
                    }
                }
                for (int i = 0; i < DeviceSlotCount && slot < 0; i++)
                {
                    if (!slots[i].Available)
                    {
                        slot = i;
                    }
                }
                if (slot < 0)
                {
                    throw new InvalidOperationException("all " + DeviceSlotCount + " device slots of " + key + " are taken");
                }

                DeviceEntry* entry = &slots[slot];
                entry->SetDeviceID(deviceName);
                entry->MMFIdentifier1 = identifier1;
                entry->MMFIdentifier2 = identifier2;
                entry->SetDeviceInfo(deviceInfo);
                entry->Available = true;
                deviceSlotIndex = slot;
            }
        }

        /// <summary>
        /// Writes the render request and activates it last, so SimHub never sees a half-written
        /// request.
        /// </summary>
        private unsafe void EnableDevice()
        {
            lock (accessorLock)
            {
                var header = (MmfHeaderV3*)renderPointer;
                header->StructVersion = HeaderStructVersion;
                header->RequestedRenderWidthPixels = width;
                header->RequestedRenderHeightPixels = height;
                // Double buffering, which TryReadFrame's buffer rule expects.
                header->RequestDoubleBuffer = true;
                FixedAsciiBufferHelper.Clear(header->StartupDashboard, 128);
                header->RequestedTouchMode = TouchMode.Unchanged;
                header->EnableTouchTraces = false;
                header->ReadTimeout = RequestReadTimeoutMs;
                // UTF-16, cut to 63 characters so a terminating zero always fits.
                char* requester = header->Requester;
                string name = deviceName ?? string.Empty;
                int length = Math.Min(name.Length, 63);
                for (int i = 0; i < 64; i++)
                {
                    requester[i] = i < length ? name[i] : '\0';
                }
                header->RequestActive = true;
            }
        }

        private unsafe void IncrementReadCount()
        {
            lock (accessorLock)
            {
                if (renderPointer == null)
                {
                    return;
                }

                ((MmfHeaderV3*)renderPointer)->ReadCount++;
            }
        }

        /// <summary>
        /// Follows GetTouchSlotName: activeIndex 0 is Cursor4, then 1 to 3 are Cursor1 to Cursor3.
        /// </summary>
        private static unsafe MmfTouchPoint* GetTouchPoint(MmfHeaderV3* header, int activeIndex)
        {
            switch (activeIndex)
            {
                case 0:
                    return &header->Cursor4;
                case 1:
                    return &header->Cursor1;
                case 2:
                    return &header->Cursor2;
                default:
                    return &header->Cursor3;
            }
        }

        /// <summary>
        /// Copies the buffer SimHub filled last, not the one it is writing, as tightly packed BGRA
        /// of the rendered size. False while SimHub is not connected or no buffer is complete.
        /// </summary>
        public unsafe bool TryReadFrame(out byte[] bgra, out int frameWidth, out int frameHeight)
        {
            bgra = null;
            frameWidth = 0;
            frameHeight = 0;
            lock (accessorLock)
            {
                if (renderPointer == null)
                {
                    return false;
                }

                var header = (MmfHeaderV3*)renderPointer;
                if (!header->SimHubConnected)
                {
                    LogReadStatus("waiting for SimHub");
                    return false;
                }

                int filled = header->DisplayLastFilledBuffer;
                if ((filled != 1 && filled != 2) || filled == header->DisplayBufferCurrentlyWritten)
                {
                    LogReadStatus("no complete display buffer, last filled=" + filled);
                    return false;
                }

                int renderedWidth = header->DisplayRenderedWidthPixels;
                int renderedHeight = header->DisplayRenderedHeightPixels;
                int stride = header->DisplayBytesPerRow;
                if (renderedWidth <= 0 || renderedHeight <= 0 || stride < renderedWidth * 4
                    || (long)stride * renderedHeight > RenderBufferSize)
                {
                    LogReadStatus("unusable frame " + renderedWidth + "x" + renderedHeight + ", stride=" + stride);
                    return false;
                }

                byte* source = GetDisplayBuffer(header, filled);
                int rowBytes = renderedWidth * 4;
                bgra = new byte[rowBytes * renderedHeight];
                for (int row = 0; row < renderedHeight; row++)
                {
                    Marshal.Copy((IntPtr)(source + (long)row * stride), bgra, row * rowBytes, rowBytes);
                }
                frameWidth = renderedWidth;
                frameHeight = renderedHeight;
                return true;
            }
        }

        /// <summary>
        /// The LED buffer SimHub filled last, R, G, B per LED, at most maxCount LEDs. writeCount
        /// changes whenever SimHub writes new colours.
        /// </summary>
        public unsafe bool TryReadLeds(int maxCount, out byte[] rgb, out int count, out int writeCount)
        {
            rgb = null;
            count = 0;
            writeCount = 0;
            lock (accessorLock)
            {
                if (renderPointer == null)
                {
                    return false;
                }

                var header = (MmfHeaderV3*)renderPointer;
                MmfLedsV3* leds = GetLeds(header);
                int filled = leds->LedsLastFilledBuffer;
                if (!header->SimHubConnected || (filled != 1 && filled != 2) || filled == leds->LedsBufferCurrentlyWritten)
                {
                    return false;
                }

                count = Math.Max(0, Math.Min(Math.Min(maxCount, leds->WrittenLedsCount), LedsRenderBufferSize / 3));
                byte* source = filled == 1 ? leds->LedsRenderBuffer1.Buffer : leds->LedsRenderBuffer2.Buffer;
                rgb = new byte[count * 3];
                Marshal.Copy((IntPtr)source, rgb, 0, rgb.Length);
                writeCount = leds->LedsWriteCount;
                return true;
            }
        }

        /// <summary>
        /// Safe on a half-opened device and when called twice. The request and the slot are
        /// withdrawn before the pointers are released.
        /// </summary>
        public unsafe void Dispose()
        {
            Timer timer;
            lock (accessorLock)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                timer = keepAliveTimer;
                keepAliveTimer = null;
            }

            // A keep-alive tick already running waits for the lock below and then finds
            // renderPointer null.
            if (timer != null)
            {
                timer.Dispose();
            }

            lock (accessorLock)
            {
                if (renderPointer != null)
                {
                    var header = (MmfHeaderV3*)renderPointer;
                    ClearTouchPoints(header);
                    header->RequestActive = false;
                    renderAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
                    renderPointer = null;
                }

                if (indexPointer != null)
                {
                    if (deviceSlotIndex >= 0)
                    {
                        ((DeviceEntry*)indexPointer)[deviceSlotIndex].Available = false;
                    }
                    indexAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
                    indexPointer = null;
                }

                renderAccessor?.Dispose();
                renderMap?.Dispose();
                indexAccessor?.Dispose();
                indexMap?.Dispose();
                renderAccessor = null;
                renderMap = null;
                indexAccessor = null;
                indexMap = null;
            }
        }
    }
}
