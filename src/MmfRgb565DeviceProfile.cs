using System;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Describes one RGB565 screen. Rotation is the clockwise turn from the logical frame that
    /// SimHub renders to the native panel, so a quarter turn swaps the logical width and height.
    /// </summary>
    internal sealed class MmfRgb565DeviceProfile
    {
        /// <summary>
        /// A touch packet is read into 64 bytes, which hold the count byte and 12 finger records.
        /// </summary>
        private const int MaxTouchPointsPerPacket = 12;

        public string DeviceName;
        /// <summary>
        /// Keys both the SimHub shared-memory device and the enumeration entry.
        /// </summary>
        public string DeviceKey;
        public ushort VendorId;
        public ushort ProductId;
        public int InterfaceIndex;
        public byte BulkOutEndpoint;
        public int SendTimeoutMs = 1000;
        /// <summary>
        /// Null means the screen has no touch.
        /// </summary>
        public byte? TouchBulkInEndpoint;
        public int TouchReadTimeoutMs = 100;
        public int MaxTouchPoints;
        public int TouchRawMaxX;
        public int TouchRawMaxY;
        public int NativeWidth;
        public int NativeHeight;
        public MmfRgb565Rotation Rotation = MmfRgb565Rotation.Rotate0;

        public static readonly MmfRgb565DeviceProfile Hyperpole = new MmfRgb565DeviceProfile
        {
            DeviceName = "HyperPole",
            DeviceKey = "3f0c9a54-6d1e-4b8a-9c27-5e41d0b7a8f3",
            VendorId = 0x3514,
            ProductId = 0x0017,
            InterfaceIndex = 0,
            BulkOutEndpoint = 0x01,
            NativeWidth = 320,
            NativeHeight = 480,
            Rotation = MmfRgb565Rotation.Rotate90,
        };

        /// <summary>
        /// The two wheel screens share vid and pid with their wheel's HID channels, which hold
        /// interface 0.
        /// </summary>
        public static readonly MmfRgb565DeviceProfile Max01V2 = new MmfRgb565DeviceProfile
        {
            DeviceName = "MAX 01R",
            DeviceKey = "8b2e61d7-0f43-4c9e-a5d8-2c7f19e6b034",
            VendorId = 0x3514,
            ProductId = 0x0016,
            InterfaceIndex = 1,
            BulkOutEndpoint = 0x02,
            TouchBulkInEndpoint = 0x82,
            MaxTouchPoints = 2,
            TouchRawMaxX = 4095,
            TouchRawMaxY = 4095,
            NativeWidth = 800,
            NativeHeight = 480,
        };

        public static readonly MmfRgb565DeviceProfile Gp290V2 = new MmfRgb565DeviceProfile
        {
            DeviceName = "290 GPX",
            DeviceKey = "c5d7f2a1-94b6-4e03-8f5a-6b1e3d9c0a72",
            VendorId = 0x3514,
            ProductId = 0x0015,
            InterfaceIndex = 1,
            BulkOutEndpoint = 0x02,
            TouchBulkInEndpoint = 0x82,
            MaxTouchPoints = 2,
            TouchRawMaxX = 4095,
            TouchRawMaxY = 4095,
            NativeWidth = 480,
            NativeHeight = 800,
            Rotation = MmfRgb565Rotation.Rotate270,
        };

        public int LogicalWidth
        {
            get { return IsQuarterTurn ? NativeHeight : NativeWidth; }
        }

        public int LogicalHeight
        {
            get { return IsQuarterTurn ? NativeWidth : NativeHeight; }
        }

        private bool IsQuarterTurn
        {
            get { return Rotation == MmfRgb565Rotation.Rotate90 || Rotation == MmfRgb565Rotation.Rotate270; }
        }

        /// <summary>
        /// Throws for a profile that cannot drive a screen.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(DeviceName) || string.IsNullOrWhiteSpace(DeviceKey))
                throw new InvalidOperationException("RGB565 profile needs a device name and key.");
            if (NativeWidth <= 0 || NativeHeight <= 0)
                throw new InvalidOperationException(DeviceName + " RGB565 profile needs a native size.");
            if (!Enum.IsDefined(typeof(MmfRgb565Rotation), Rotation))
                throw new InvalidOperationException(DeviceName + " RGB565 profile has an unknown rotation.");
            // Bit 7 of an endpoint address is set for IN and clear for OUT.
            if ((BulkOutEndpoint & 0x80) != 0 || SendTimeoutMs <= 0)
                throw new InvalidOperationException(DeviceName + " RGB565 profile needs a bulk OUT endpoint and a send timeout.");
            if (TouchBulkInEndpoint.HasValue
                && ((TouchBulkInEndpoint.Value & 0x80) == 0
                    || MaxTouchPoints < 1 || MaxTouchPoints > MaxTouchPointsPerPacket
                    || TouchRawMaxX <= 0 || TouchRawMaxY <= 0 || TouchReadTimeoutMs <= 0))
                throw new InvalidOperationException(DeviceName + " RGB565 profile has an unusable touch setup.");
        }

        /// <summary>
        /// The logical pixel that the native panel pixel shows. Example for Rotate90 on a 320x480
        /// panel: the native top-right (319, 0) shows the logical top-left (0, 0).
        /// </summary>
        public void MapNativeToLogical(int nativeX, int nativeY, out int logicalX, out int logicalY)
        {
            switch (Rotation)
            {
                case MmfRgb565Rotation.Rotate90:
                    logicalX = nativeY;
                    logicalY = NativeWidth - 1 - nativeX;
                    break;
                case MmfRgb565Rotation.Rotate180:
                    logicalX = NativeWidth - 1 - nativeX;
                    logicalY = NativeHeight - 1 - nativeY;
                    break;
                case MmfRgb565Rotation.Rotate270:
                    logicalX = NativeHeight - 1 - nativeY;
                    logicalY = nativeX;
                    break;
                default:
                    logicalX = nativeX;
                    logicalY = nativeY;
                    break;
            }
        }
    }
}
