using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using SimHub;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class DisplayServiceTests
    {
        /// <summary>
        /// Dark BGRA with a red block in the top-left corner.
        /// </summary>
        private static byte[] MarkedFrame(int width, int height)
        {
            byte[] bgra = new byte[width * height * 4];
            for (int y = 0; y < height / 4; y++)
            {
                for (int x = 0; x < width / 4; x++)
                {
                    bgra[(y * width + x) * 4 + 2] = 255;
                }
            }
            return bgra;
        }

        [Fact]
        public void EncoderTurnsTheFrame270DegreesAndKeepsUnderTheByteLimit()
        {
            MmfJpegImageEncoder encoder = new MmfJpegImageEncoder();

            byte[] jpeg = encoder.EncodeBgraRotated270ToJpeg(MarkedFrame(1600, 600), 1600, 600, 85);

            using (Bitmap image = new Bitmap(new MemoryStream(jpeg)))
            {
                Assert.Equal(600, image.Width);
                Assert.Equal(1600, image.Height);
                // The top-left corner ends at the bottom-left.
                Assert.True(image.GetPixel(20, 1580).R > 200);
                Assert.True(image.GetPixel(580, 20).R < 50);
                Assert.True(image.GetPixel(20, 20).R < 50);
            }

            Random random = new Random(7);
            byte[] noise = new byte[320 * 240 * 4];
            random.NextBytes(noise);
            int best = encoder.EncodeBgraToJpeg(noise, 320, 240, RotateFlipType.RotateNoneFlipNone, 100, int.MaxValue).Length;
            byte[] limited = encoder.EncodeBgraToJpeg(noise, 320, 240, RotateFlipType.RotateNoneFlipNone, 100, best - 1);
            Assert.NotNull(limited);
            Assert.True(limited.Length < best);
            Assert.Null(encoder.EncodeBgraToJpeg(noise, 320, 240, RotateFlipType.RotateNoneFlipNone, 100, 100));
            Assert.Null(encoder.EncodeBgraToJpeg(new byte[16], 320, 240, RotateFlipType.RotateNoneFlipNone, 80, int.MaxValue));
        }

        /// <summary>
        /// Records what the base asks of its subclass.
        /// </summary>
        private sealed class RecordingService : MmfFrameSendServiceBase
        {
            public readonly List<string> Calls = new List<string>();
            public bool OpenSucceeds;
            public bool Open;
            public int Sends;
            public int FramesAllowed;

            protected override string DeviceName { get { return "Recording"; } }
            protected override bool IsUsbOpenCore { get { return Open; } }
            protected override int GetSendIntervalMs() { return 50; }
            protected override bool CreateUsbDevice() { Calls.Add("create"); return true; }
            protected override bool OpenUsb() { Calls.Add("open"); Open = OpenSucceeds; return Open; }
            protected override bool EnsureMmfDeviceOpen() { Calls.Add("mmf"); return true; }
            protected override void DisposeUsbDevice() { Calls.Add("dispose usb"); Open = false; }
            protected override void ResetStateExtra() { Calls.Add("reset"); }

            protected override void SendCurrentFrame()
            {
                Interlocked.Increment(ref Sends);
                if (CanSendFrameYet() && CanSendFrameYet())
                {
                    throw new InvalidOperationException("two frames in one interval");
                }
                Interlocked.Increment(ref FramesAllowed);
            }

            public void Disconnect() { HandleUsbDisconnected(); }
        }

        [Fact]
        public void BaseConnectsInOrderPacesTheLoopAndSurvivesDisposeFromTheDisconnectHandler()
        {
            RecordingService service = new RecordingService();
            Assert.False(service.TryConnectUsb());
            service.OpenSucceeds = true;
            Assert.True(service.TryConnectUsb());
            Assert.True(service.TryConnectUsb());
            // Created once, USB before the shared-memory device, reset only on the new connection.
            Assert.Equal(new[] { "create", "open", "open", "mmf", "reset" }, service.Calls);

            Thread.Sleep(520);
            int sends = service.Sends;
            Assert.InRange(sends, 4, 11);
            Assert.Equal(sends, service.FramesAllowed);

            int disconnects = 0;
            service.DeviceDisconnected += () => { disconnects++; service.Dispose(); };
            service.Disconnect();
            Assert.Equal(1, disconnects);
            Assert.False(service.IsUsbOpen);
            Assert.False(service.CanSendFrames);
            Assert.False(service.TryConnectUsb());
            int sendsAfterDispose = service.Sends;
            Thread.Sleep(150);
            Assert.Equal(sendsAfterDispose, service.Sends);
            service.Dispose();
            Assert.Equal("dispose usb", service.Calls[service.Calls.Count - 1]);
        }

        [Fact]
        public void JpegServiceWithNoDeviceDoesNotConnectOrAnnounceItself()
        {
            using (DashMmfRenderer host = new DashMmfRenderer(MmfJpegDeviceProfile.Apex310.DeviceKey))
            using (MmfJpegDisplayService service = new MmfJpegDisplayService(MmfJpegDeviceProfile.Apex310.DeviceKey, "310 APEX", 38912, 80, 20, false, MmfJpegDeviceProfile.Apex310))
            {
                Assert.False(service.TryConnectUsb());
                Assert.False(service.IsUsbOpen);
                Assert.Empty(host.RenderOnce());
            }
        }

        [Fact]
        public void Rgb565FramesAreTurnedToThePanelPackedAndDiffedByRectangle()
        {
            using (MmfRgb565DisplayService service = new MmfRgb565DisplayService(MmfRgb565DeviceProfile.Hyperpole, null))
            {
                // Logical 480x320: red at the top-left, a known colour at the top-right.
                byte[] bgra = new byte[480 * 320 * 4];
                bgra[2] = 255;
                int topRight = 479 * 4;
                bgra[topRight] = 0x56;
                bgra[topRight + 1] = 0x34;
                bgra[topRight + 2] = 0x12;

                byte[] panel = service.PackNativeRgb565(bgra);

                Assert.Equal(320 * 480 * 2, panel.Length);
                // Turned 90 degrees clockwise: the logical top-left is the native top-right.
                Assert.Equal(0x00, panel[319 * 2]);
                Assert.Equal(0xF8, panel[319 * 2 + 1]);
                int bottomRight = (479 * 320 + 319) * 2;
                Assert.Equal(0xAA, panel[bottomRight]);
                Assert.Equal(0x11, panel[bottomRight + 1]);

                byte[] changed = (byte[])panel.Clone();
                changed[(7 * 320 + 5) * 2] ^= 1;
                changed[(3 * 320 + 20) * 2 + 1] ^= 1;
                int x, y, width, height;
                Assert.True(MmfRgb565DisplayService.TryFindChangedRect(panel, changed, 320, 480, out x, out y, out width, out height));
                Assert.Equal(new[] { 5, 3, 16, 5 }, new[] { x, y, width, height });
                Assert.False(MmfRgb565DisplayService.TryFindChangedRect(panel, panel, 320, 480, out x, out y, out width, out height));
            }
        }
    }
}
