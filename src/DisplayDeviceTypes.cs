/*
 * Defines the value types used for display devices. CsdWideRgb uses Pack = 1 so a color array
 * matches a three-byte-per-color native layout. The rotation values are degrees.
 */
using System.Runtime.InteropServices;

namespace Syvatia.Plugin
{
    internal enum MmfJpegSendResult
    {
        Success = 0,
        RetryableTimeout = 1,
        ReconnectRequired = 2
    }

    internal enum MmfRgb565Rotation
    {
        Rotate0 = 0,
        Rotate90 = 90,
        Rotate180 = 180,
        Rotate270 = 270
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CsdWideRgb
    {
        public byte Red;
        public byte Green;
        public byte Blue;
    }

    internal enum CsdWideTouchStatus
    {
        None = 0,
        Up = 1,
        Down = 2,
        Move = 3
    }

    /// <summary>
    /// There is no explicit layout attribute, but C# structs default to sequential layout. The four
    /// 4-byte fields give a 16-byte struct.
    /// </summary>
    internal struct CsdWideTouchPoint
    {
        public int Id;
        public CsdWideTouchStatus Status;
        public int X;
        public int Y;
    }
}
