/*
 * Holds the USB identity and frame settings for JPEG-protocol screens, with three ready-made
 * profiles that share one vendor id and differ in product id, bulk OUT endpoint, display name and
 * key.
 */
namespace Syvatia.Plugin
{
    // 此文件持有 MmfJpegDeviceProfile（JPEG 协议设备配置）
    internal sealed class MmfJpegDeviceProfile
    {
        public ushort VendorId;
        public ushort ProductId;
        public byte BulkOutEndpoint;
        public string DeviceName;
        public string DeviceKey;
        public bool SupportsMultipleDevices;
        /// <summary>
        /// Defaults to 3, and none of the profiles below changes it.
        /// </summary>
        public int ConsecutiveTimeoutsBeforeReconnect = 3;
        /// <summary>
        /// The frame size requested from SimHub and sent as JPEG. 800x480 for every profile below,
        /// since none overrides it.
        /// </summary>
        public int RenderWidth = 800;
        public int RenderHeight = 480;

        /// <summary>
        /// This is the only profile that sets SupportsMultipleDevices, and the only one that sends
        /// frames to bulk OUT endpoint 2 instead of 1.
        /// </summary>
        public static readonly MmfJpegDeviceProfile CsdNano = new MmfJpegDeviceProfile
        {
            VendorId = 0x3514,
            ProductId = 0x0013,
            BulkOutEndpoint = 2,
            DeviceName = "CSD Nano",
            DeviceKey = "7c5137c9-311a-4d2a-87d6-52c1eb9eeea9",
            SupportsMultipleDevices = true,
        };

        public static readonly MmfJpegDeviceProfile Apex310 = new MmfJpegDeviceProfile
        {
            VendorId = 0x3514,
            ProductId = 0x0010,
            BulkOutEndpoint = 1,
            DeviceName = "310 APEX",
            DeviceKey = "b5ecea3a-5fbf-4b81-89fe-927ac3a9cce7",
        };

        public static readonly MmfJpegDeviceProfile Gt300 = new MmfJpegDeviceProfile
        {
            VendorId = 0x3514,
            ProductId = 0x000E,
            BulkOutEndpoint = 1,
            DeviceName = "300 GT",
            DeviceKey = "1805f2c0-57de-4a72-a2c5-81a0624f83d4",
        };
    }
}
