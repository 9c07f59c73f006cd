/*
 * Pairs a DashMmfRenderer playing the host with SimHubDashMmfDevice instances under one shared
 * key. A device registers its requested size on Open, reads the frames, LEDs and brightness the
 * host renders, and leaves the host's list on Dispose. Touch points become the four host cursors,
 * and a released point frees its cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimHub;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class SimHubDashMmfDeviceTests
    {
        private static DashDevice Find(List<DashDevice> devices, string deviceId)
        {
            return devices.SingleOrDefault(device => device.DeviceId == deviceId);
        }

        [Fact]
        public void OpenRegistersTheDeviceAndReadsWhatTheHostRenders()
        {
            // A new GUID key for each test keeps its shared memory apart from every other test.
            string key = Guid.NewGuid().ToString();
            using (DashMmfRenderer host = new DashMmfRenderer(key))
            using (SimHubDashMmfDevice other = new SimHubDashMmfDevice(64, 32, "Other", "Other", key))
            using (SimHubDashMmfDevice device = new SimHubDashMmfDevice(320, 200, "Screen", "Screen info", key))
            {
                Assert.True(other.Open());
                Assert.True(device.Open());
                byte[] bgra;
                int width;
                int height;
                // The host has not rendered yet, so there is no frame to read.
                Assert.False(device.TryReadFrame(out bgra, out width, out height));

                host.LedColors = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
                host.Brightness = 140;
                // The registration carries the size the device asked for in its constructor.
                DashDevice registered = Find(host.RenderOnce(), "Screen");

                Assert.Equal(320, registered.RequestedWidth);
                Assert.Equal(200, registered.RequestedHeight);
                Assert.NotNull(Find(host.RenderOnce(), "Other"));
                Assert.True(device.TryReadFrame(out bgra, out width, out height));
                Assert.Equal(320, width);
                Assert.Equal(200, height);
                // The frame read back is byte for byte the pattern the host renders for that size.
                Assert.Equal(host.RenderPattern(320, 200), bgra);

                byte[] rgb;
                int count;
                int writeCount;
                // Asking for 3 colours returns the first 9 bytes of the 12 the host wrote. Two
                // RenderOnce calls have run so far, and the write count reads 2.
                Assert.True(device.TryReadLeds(3, out rgb, out count, out writeCount));
                Assert.Equal(3, count);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, rgb);
                Assert.Equal(2, writeCount);
                int brightness;
                Assert.True(device.TryReadBrightness(out brightness));
                // The host was given 140, and the device reads 100.
                Assert.Equal(100, brightness);

                // A frame of another size is read at its own size.
                host.FrameWidth = 100;
                host.FrameHeight = 50;
                host.RenderOnce();
                Assert.True(device.TryReadFrame(out bgra, out width, out height));
                // The buffer is sized for the new frame: 100 × 50 × 4 bytes.
                Assert.Equal(100 * 50 * 4, bgra.Length);

                device.Dispose();
                // Dispose removes only this device's registration, and reading afterwards fails.
                Assert.Null(Find(host.RenderOnce(), "Screen"));
                Assert.NotNull(Find(host.RenderOnce(), "Other"));
                Assert.False(device.TryReadFrame(out bgra, out width, out height));
            }
        }

        [Fact]
        public void TouchPointsFillTheCursorsTheHostReadsAndReleasedOnesAreCleared()
        {
            string key = Guid.NewGuid().ToString();
            using (DashMmfRenderer host = new DashMmfRenderer(key))
            using (SimHubDashMmfDevice device = new SimHubDashMmfDevice(800, 480, "Touch", "Touch", key))
            {
                Assert.True(device.Open());

                // There are two pressed points and one released point. (900, -3) lies outside the
                // 800 by 480 screen.
                device.SetTouchPoints(
                    new SimHubDashMmfDevice.TouchPoint(10, 20, true),
                    new SimHubDashMmfDevice.TouchPoint(5, 5, false),
                    new SimHubDashMmfDevice.TouchPoint(900, -3, true));
                DashCursor[] cursors = Find(host.RenderOnce(), "Touch").Cursors;

                // The first pressed point goes to Cursor4, the next to Cursor1, clamped to the screen.
                Assert.True(cursors[3].Pressed);
                Assert.Equal(10, cursors[3].X);
                Assert.Equal(20, cursors[3].Y);
                Assert.True(cursors[0].Pressed);
                Assert.Equal(799, cursors[0].X);
                Assert.Equal(0, cursors[0].Y);
                // The released point takes no cursor, so Cursor2 and Cursor3 stay unpressed.
                Assert.False(cursors[1].Pressed || cursors[2].Pressed);

                device.SetTouchPoints(new SimHubDashMmfDevice.TouchPoint(10, 20, false));
                // Sending only a released point clears every cursor that was pressed before.
                Assert.DoesNotContain(Find(host.RenderOnce(), "Touch").Cursors, cursor => cursor.Pressed);
            }
        }
    }
}
