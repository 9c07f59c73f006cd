using System;
using System.Threading;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class UsbDeviceTests
    {
        [Fact]
        public void EnumerationRunsOnDebiansLibusbAndFindsNoDevice()
        {
            Assert.Empty(MmfRgb565UsbDevice.EnumerateConnectedDevices(MmfRgb565DeviceProfile.Hyperpole));
            Assert.Empty(MmfRgb565UsbDevice.EnumerateConnectedDevices(MmfRgb565DeviceProfile.Max01V2));
            Assert.Empty(MmfRgb565UsbDevice.EnumerateConnectedDevices(MmfRgb565DeviceProfile.Gp290V2));
            Assert.Empty(MmfJpegDevice.EnumerateConnectedDevices(null));
            Assert.Empty(MmfJpegDevice.EnumerateConnectedDevices(MmfJpegDeviceProfile.Apex310));
        }

        [Fact]
        public void WithNoDeviceOpenAndSendAnswerFalseAndASendAsksForReconnect()
        {
            using (MmfJpegDevice device = new MmfJpegDevice("nano-0042", MmfJpegDeviceProfile.CsdNano))
            {
                Assert.False(device.Open());
                Assert.False(device.TrySendJpeg(new byte[] { 0xFF, 0xD8 }, null));
            }

            using (MmfJpegUsbDevice usbDevice = new MmfJpegUsbDevice(MmfJpegDeviceProfile.Gt300.DeviceKey, MmfJpegDeviceProfile.Gt300))
            {
                Assert.False(usbDevice.Open());
                MmfJpegSendResult? result = null;
                using (ManualResetEventSlim completed = new ManualResetEventSlim())
                {
                    Assert.True(usbDevice.TrySendJpeg(new byte[] { 0xFF, 0xD8 }, sent => { result = sent; completed.Set(); }));
                    Assert.True(completed.Wait(5000));
                }
                Assert.Equal(MmfJpegSendResult.ReconnectRequired, result);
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
            MmfRgb565DeviceProfile profile = (MmfRgb565DeviceProfile)typeof(MmfRgb565DeviceProfile).GetField(profileName).GetValue(null);
            int right = profile.NativeWidth - 1;
            int bottom = profile.NativeHeight - 1;
            string actual = string.Join(" ", new[] { Map(profile, 0, 0), Map(profile, right, 0), Map(profile, 0, bottom), Map(profile, right, bottom) });

            Assert.Equal(expected, actual);
        }

        private static string Map(MmfRgb565DeviceProfile profile, int x, int y)
        {
            int logicalX;
            int logicalY;
            profile.MapNativeToLogical(x, y, out logicalX, out logicalY);
            return logicalX + "," + logicalY;
        }

        [Fact]
        public void ValidateRefusesAProfileThatCannotDriveAScreen()
        {
            Func<MmfRgb565DeviceProfile> good = () => new MmfRgb565DeviceProfile
            {
                DeviceName = "Test",
                DeviceKey = "test-key",
                BulkOutEndpoint = 0x01,
                TouchBulkInEndpoint = 0x81,
                MaxTouchPoints = 2,
                TouchRawMaxX = 4095,
                TouchRawMaxY = 4095,
                NativeWidth = 320,
                NativeHeight = 240,
            };
            good().Validate();

            MmfRgb565DeviceProfile inEndpointForOut = good();
            inEndpointForOut.BulkOutEndpoint = 0x81;
            MmfRgb565DeviceProfile outEndpointForTouch = good();
            outEndpointForTouch.TouchBulkInEndpoint = 0x02;
            MmfRgb565DeviceProfile tooManyFingers = good();
            tooManyFingers.MaxTouchPoints = 13;
            MmfRgb565DeviceProfile noSize = good();
            noSize.NativeHeight = 0;
            foreach (MmfRgb565DeviceProfile bad in new[] { inEndpointForOut, outEndpointForTouch, tooManyFingers, noSize })
            {
                Assert.Throws<InvalidOperationException>(() => new MmfRgb565UsbDevice(bad));
            }
        }
    }
}
