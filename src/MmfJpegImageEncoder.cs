using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Encodes tightly packed BGRA frames as JPEG through System.Drawing. The alpha byte is
    /// ignored. Used from one send thread at a time.
    /// </summary>
    internal sealed class MmfJpegImageEncoder
    {
        /// <summary>
        /// Quality is lowered in these steps, down to MinimumQuality, while the JPEG is larger
        /// than allowed.
        /// </summary>
        private const int QualityStep = 10;
        private const int MinimumQuality = 10;

        private static readonly ImageCodecInfo JpegCodec = Array.Find(
            ImageCodecInfo.GetImageEncoders(),
            codec => codec.FormatID == ImageFormat.Jpeg.Guid);

        /// <summary>
        /// Turns the frame 270 degrees clockwise, so a 1600x600 frame becomes a 600x1600 JPEG
        /// whose top-left pixel is the frame's top-right one.
        /// </summary>
        public byte[] EncodeBgraRotated270ToJpeg(byte[] bgra, int width, int height, int quality)
        {
            return EncodeBgraToJpeg(bgra, width, height, RotateFlipType.Rotate270FlipNone, quality, int.MaxValue);
        }

        /// <summary>
        /// Returns null for a frame that does not hold width x height pixels, or whose JPEG stays
        /// larger than maxBytes even at MinimumQuality.
        /// </summary>
        public byte[] EncodeBgraToJpeg(byte[] bgra, int width, int height, RotateFlipType rotation, int quality, int maxBytes)
        {
            if (bgra == null || width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            {
                return null;
            }

            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (int row = 0; row < height; row++)
                    {
                        Marshal.Copy(bgra, row * width * 4, IntPtr.Add(data.Scan0, row * data.Stride), width * 4);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                bitmap.RotateFlip(rotation);
                for (int currentQuality = Math.Max(1, Math.Min(100, quality)); ; currentQuality = Math.Max(MinimumQuality, currentQuality - QualityStep))
                {
                    byte[] jpeg = Encode(bitmap, currentQuality);
                    if (jpeg.Length <= maxBytes)
                    {
                        return jpeg;
                    }
                    if (currentQuality <= MinimumQuality)
                    {
                        return null;
                    }
                }
            }
        }

        private static byte[] Encode(Bitmap bitmap, int quality)
        {
            using (MemoryStream stream = new MemoryStream())
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bitmap.Save(stream, JpegCodec, parameters);
                return stream.ToArray();
            }
        }
    }
}
