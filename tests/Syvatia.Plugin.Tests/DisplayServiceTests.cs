/*
 * Checks three display parts. The JPEG encoder lowers its quality step by step to fit a byte limit
 * and gives null when nothing fits. The frame-send base class runs its subclass hooks in a set
 * order, starts a pass every interval and survives Dispose from inside its disconnect event. The
 * RGB565 service turns logical frames onto the panel, packs them little-endian and finds the
 * smallest changed rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class DisplayServiceTests
    {
        [Fact]
        public void EncoderLowersTheQualityDownToItsMinimumToKeepUnderTheByteLimit()
        {
            MmfJpegImageEncoder encoder = new MmfJpegImageEncoder();
            // A fixed seed gives the same noise on every run, and noise compresses badly, so each
            // quality step changes the size.
            Random random = new Random(7);
            byte[] noise = new byte[320 * 240 * 4];
            random.NextBytes(noise);
            RotateFlipType none = RotateFlipType.RotateNoneFlipNone;

            // With no limit, quality 100 gives the largest size, the baseline for the limits
            // below.
            int best = encoder.EncodeBgraToJpeg(noise, 320, 240, none, 100, int.MaxValue).Length;
            // One byte under the best size forces at least one lower quality.
            byte[] limited = encoder.EncodeBgraToJpeg(noise, 320, 240, none, 100, best - 1);
            Assert.NotNull(limited);
            Assert.True(limited.Length < best);
            // From 85 the steps end at the minimum quality, 10, and go no lower.
            int atMinimum = encoder.EncodeBgraToJpeg(noise, 320, 240, none, 10, int.MaxValue).Length;
            // The limit is exactly the size at quality 10, so starting at 85 the steps must reach
            // 10 and stop there.
            Assert.Equal(atMinimum, encoder.EncodeBgraToJpeg(noise, 320, 240, none, 85, atMinimum).Length);
            // One byte less than that cannot be met even at the minimum, so the encoder gives up
            // with null.
            Assert.Null(encoder.EncodeBgraToJpeg(noise, 320, 240, none, 85, atMinimum - 1));
            // 16 bytes cannot hold a 320 by 240 BGRA frame, which needs 307200, so the input is
            // refused.
            Assert.Null(encoder.EncodeBgraToJpeg(new byte[16], 320, 240, none, 80, int.MaxValue));
        }

        /// <summary>
        /// Records what the base asks of its subclass.
        /// </summary>
        private sealed class RecordingService : MmfFrameSendServiceBase
        {
            /// <summary>
            /// Calls records the hook names in the order the base calls them.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public bool OpenSucceeds;
            public bool Open;
            public int Sends;
            public int FramesAllowed;

            protected override string DeviceName { get { return "Recording"; } }
            /// <summary>
            /// Whether USB counts as open depends only on the last OpenUsb result and on
            /// DisposeUsbDevice.
            /// </summary>
            protected override bool IsUsbOpenCore { get { return Open; } }
            protected override int GetSendIntervalMs() { return 50; }
            protected override bool CreateUsbDevice() { Calls.Add("create"); return true; }
            protected override bool OpenUsb() { Calls.Add("open"); Open = OpenSucceeds; return Open; }
            protected override bool EnsureMmfDeviceOpen() { Calls.Add("mmf"); return true; }
            protected override void DisposeUsbDevice() { Calls.Add("dispose usb"); Open = false; }
            protected override void ResetStateExtra() { Calls.Add("reset"); }

            /// <summary>
            /// Each pass takes 30 ms of the 50 ms interval, as a frame read and send would.
            /// </summary>
            protected override void SendCurrentFrame()
            {
                Interlocked.Increment(ref Sends);
                // The first call in an interval may allow a frame. A second true in the same
                // interval would mean two frames, and the throw would leave FramesAllowed behind
                // Sends.
                if (CanSendFrameYet() && CanSendFrameYet())
                {
                    throw new InvalidOperationException("two frames in one interval");
                }
                Interlocked.Increment(ref FramesAllowed);
                // Thirty ms of work per 50 ms interval tells a fixed schedule apart from a gap
                // after each pass.
                Thread.Sleep(30);
            }

            /// <summary>
            /// This exposes the protected disconnect path so the test can trigger it.
            /// </summary>
            public void Disconnect() { HandleUsbDisconnected(); }
        }

        [Fact]
        public void BaseConnectsInOrderPacesTheLoopAndSurvivesDisposeFromTheDisconnectHandler()
        {
            RecordingService service = new RecordingService();
            // OpenSucceeds starts false, so the first attempt creates the device, fails at open
            // and reports false.
            Assert.False(service.TryConnectUsb());
            service.OpenSucceeds = true;
            Assert.True(service.TryConnectUsb());
            // A third call while the device is open still reports true and adds no calls.
            Assert.True(service.TryConnectUsb());
            // Created once, USB before the shared-memory device, reset only on the new connection.
            Assert.Equal(new[] { "create", "open", "open", "mmf", "reset" }, service.Calls);

            // A pass starts every 50 ms, not 50 ms after the last one ended.
            Thread.Sleep(1020);
            int sends = service.Sends;
            // A pass every 50 ms over about a second gives about 20 passes. A 50 ms gap after each
            // 30 ms pass would give only about 12.
            Assert.InRange(sends, 18, 22);
            // Equal counts mean the pacing check never allowed two frames in one interval.
            Assert.Equal(sends, service.FramesAllowed);

            int disconnects = 0;
            // The handler disposes the service from inside the disconnect event, a re-entrant call
            // the base must allow.
            service.DeviceDisconnected += () => { disconnects++; service.Dispose(); };
            service.Disconnect();
            Assert.Equal(1, disconnects);
            Assert.False(service.IsUsbOpen);
            Assert.False(service.CanSendFrames);
            // OpenSucceeds is still true, so the refusal here comes from the disposed state alone.
            Assert.False(service.TryConnectUsb());
            int sendsAfterDispose = service.Sends;
            Thread.Sleep(150);
            // Three intervals pass with no new send, so Dispose stopped the loop.
            Assert.Equal(sendsAfterDispose, service.Sends);
            service.Dispose();
            // A second Dispose is allowed, and releasing the USB device is the last hook to run.
            Assert.Equal("dispose usb", service.Calls[service.Calls.Count - 1]);
        }

        [Fact]
        public void Rgb565FramesAreTurnedToThePanelPackedAndDiffedByRectangle()
        {
            // The Hyperpole profile has a logical size of 480 by 320 and a native panel of 320 by
            // 480.
            using (MmfRgb565DisplayService service = new MmfRgb565DisplayService(MmfRgb565DeviceProfile.Hyperpole, null))
            {
                // Logical 480x320: red at the top-left, a known colour at the top-right.
                byte[] bgra = new byte[480 * 320 * 4];
                // BGRA order puts red at byte 2 of pixel 0.
                bgra[2] = 255;
                int topRight = 479 * 4;
                bgra[topRight] = 0x56;
                bgra[topRight + 1] = 0x34;
                // B 0x56, G 0x34, R 0x12 become 5, 6 and 5 bits: 2<<11 | 13<<5 | 10 is 0x11AA,
                // stored low byte first as AA 11.
                bgra[topRight + 2] = 0x12;

                byte[] panel = service.PackNativeRgb565(bgra);

                // The native panel is 320 wide and 480 tall, at two bytes per pixel.
                Assert.Equal(320 * 480 * 2, panel.Length);
                // Turned 90 degrees clockwise: the logical top-left is the native top-right.
                Assert.Equal(0x00, panel[319 * 2]);
                // Pure red is 0xF800, stored as 00 F8 at native pixel 319, the top-right.
                Assert.Equal(0xF8, panel[319 * 2 + 1]);
                // The logical top-right, (479, 0), lands at native (319, 479), the bottom-right.
                int bottomRight = (479 * 320 + 319) * 2;
                Assert.Equal(0xAA, panel[bottomRight]);
                Assert.Equal(0x11, panel[bottomRight + 1]);

                byte[] changed = (byte[])panel.Clone();
                // One changed bit at native (5, 7) and one at (20, 3) bound the rectangle: x 5 to
                // 20 and y 3 to 7, so 16 wide and 5 tall.
                changed[(7 * 320 + 5) * 2] ^= 1;
                changed[(3 * 320 + 20) * 2 + 1] ^= 1;
                int x, y, width, height;
                Assert.True(MmfRgb565DisplayService.TryFindChangedRect(panel, changed, 320, 480, out x, out y, out width, out height));
                Assert.Equal(new[] { 5, 3, 16, 5 }, new[] { x, y, width, height });
                // Identical buffers have no changed rectangle, and the method reports false.
                Assert.False(MmfRgb565DisplayService.TryFindChangedRect(panel, panel, 320, 480, out x, out y, out width, out height));
            }
        }
    }
}
