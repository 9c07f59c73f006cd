/*
 * Tests three device behaviours. A HID reader must report a device as not connected, and close its
 * stream, once the device no longer appears in HidSharp's list. With no device open, the JPEG
 * devices must either refuse a send or answer it with a reconnect request. Each RGB565 profile
 * must map its native corners onto the expected logical corners. The first test uses a fake HID
 * device whose stream can be opened directly without the device being listed.
 */
using System;
using System.Threading;
using HidSharp;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class UsbDeviceTests
    {
        /// <summary>
        /// A HID device that opens but that HidSharp does not list, as after an unplug.
        /// </summary>
        private sealed class UnpluggedHidDevice : HidDevice
        {
            /// <summary>
            /// Set when the fake stream is disposed, so the test can see whether the reader closed
            /// it.
            /// </summary>
            public bool StreamClosed;

            public override string DevicePath { get { return "unplugged"; } }
            public override int VendorID { get { return 0x3514; } }
            public override int ProductID { get { return 14; } }
            public override int ReleaseNumberBcd { get { return 0; } }
            public override int GetMaxInputReportLength() { return 64; }
            public override int GetMaxOutputReportLength() { return 64; }
            public override int GetMaxFeatureReportLength() { return 0; }
            public override string GetFileSystemName() { return DevicePath; }
            public override string GetFriendlyName() { return DevicePath; }
            /// <summary>
            /// Hands back a stream directly, so opening succeeds even though HidSharp never lists
            /// this device.
            /// </summary>
            protected override DeviceStream OpenDeviceDirectly(OpenConfiguration configuration) { return new Stream(this); }

            private sealed class Stream : HidStream
            {
                private readonly UnpluggedHidDevice device;

                public Stream(UnpluggedHidDevice device) : base(device) { this.device = device; }

                public override int ReadTimeout { get; set; }
                public override int WriteTimeout { get; set; }
                /// <summary>
                /// Every read times out, so no input report ever arrives.
                /// </summary>
                public override int Read(byte[] buffer, int offset, int count) { throw new TimeoutException(); }
                public override void Write(byte[] buffer, int offset, int count) { }
                public override void GetFeature(byte[] buffer, int offset, int count) { }
                public override void SetFeature(byte[] buffer, int offset, int count) { }

                protected override void Dispose(bool disposing)
                {
                    // Recorded before the base disposal runs, so the flag is set even if the base
                    // call throws.
                    device.StreamClosed = true;
                    base.Dispose(disposing);
                }
            }
        }

        [Fact]
        public void AnOpenHidStreamWhoseDeviceIsNoLongerListedIsNotConnected()
        {
            UnpluggedHidDevice device = new UnpluggedHidDevice();
            // The vendor and product IDs match the fake device's, so the reader accepts it. The
            // third argument is passed as is.
            using (HidReader reader = new HidReader(0x3514, 14, 4))
            {
                Assert.True(reader.Open(device));
                Assert.False(device.StreamClosed);

                // The stream is still open here, yet the check must answer false and close it, as
                // the next assertion confirms.
                Assert.False(reader.DeviceConnected());
                Assert.True(device.StreamClosed);
            }
        }

        [Fact]
        public void WithNoDeviceOpenAndSendAnswerFalseAndASendAsksForReconnect()
        {
            using (MmfJpegDevice device = new MmfJpegDevice("nano-0042", MmfJpegDeviceProfile.CsdNano))
            {
                Assert.False(device.Open());
                // 0xFF 0xD8 is the JPEG start-of-image marker. The non-USB device rejects the send
                // outright and returns false.
                Assert.False(device.TrySendJpeg(new byte[] { 0xFF, 0xD8 }, null));
            }

            using (MmfJpegUsbDevice usbDevice = new MmfJpegUsbDevice(MmfJpegDeviceProfile.Gt300.DeviceKey, MmfJpegDeviceProfile.Gt300))
            {
                Assert.False(usbDevice.Open());
                MmfJpegSendResult? result = null;
                using (ManualResetEventSlim completed = new ManualResetEventSlim())
                {
                    // The USB device instead accepts the send and reports the outcome through the
                    // callback, which signals the event. The wait gives up after 5000 ms.
                    Assert.True(usbDevice.TrySendJpeg(new byte[] { 0xFF, 0xD8 }, sent => { result = sent; completed.Set(); }));
                    Assert.True(completed.Wait(5000));
                }
                Assert.Equal(MmfJpegSendResult.ReconnectRequired, result);
                // The failed send must not count as a new connection.
                Assert.Equal(0, usbDevice.ConnectionGeneration);
            }
        }

        /// <summary>
        /// The logical pixel that each native corner shows: top-left, top-right, bottom-left,
        /// bottom-right, for Rotate90, Rotate0 and Rotate270.
        /// </summary>
        [Theory]
        [InlineData("Hyperpole", "0,319 0,0 479,319 479,0")]
        [InlineData("Max01V2", "0,0 799,0 0,479 799,479")]
        [InlineData("Gp290V2", "799,0 799,479 0,0 0,479")]
        public void NativeCornersMapOntoTheRightLogicalCorners(string profileName, string expected)
        {
            // Looks up the public static profile field by the name given in the test data.
            MmfRgb565DeviceProfile profile = (MmfRgb565DeviceProfile)typeof(MmfRgb565DeviceProfile).GetField(profileName).GetValue(null);
            int right = profile.NativeWidth - 1;
            int bottom = profile.NativeHeight - 1;
            // Corners are taken in the same order as the expected string. For Max01V2 each native
            // corner maps to itself, e.g. native (799,479) gives "799,479".
            string actual = string.Join(" ", new[] { Map(profile, 0, 0), Map(profile, right, 0), Map(profile, 0, bottom), Map(profile, right, bottom) });

            Assert.Equal(expected, actual);
        }

        private static string Map(MmfRgb565DeviceProfile profile, int x, int y)
        {
            int logicalX;
            int logicalY;
            profile.MapNativeToLogical(x, y, out logicalX, out logicalY);
            // Formats the mapped point as "x,y" to match the expected data.
            return logicalX + "," + logicalY;
        }
    }
}
