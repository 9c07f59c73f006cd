/*
 * Declares P/Invoke bindings to the native libusb-1.0 library, together with the device descriptor
 * layout, several negative libusb error codes and a helper that turns a code into a readable name.
 * The device classes call these in order: libusb_init creates a context, a handle is opened from
 * it, an interface is claimed, and transfers run on the handle. Teardown then goes through
 * libusb_close and libusb_exit in reverse order. Contexts, devices, handles and device lists all
 * travel as raw IntPtr values, so releasing them is up to the callers.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvatia.Plugin
{
    internal static class LibUsbNative
    {
        /// <summary>
        /// The library is resolved by this file name when a binding is first called, so a missing
        /// DLL surfaces as DllNotFoundException at that call rather than at startup.
        /// </summary>
        const string DllName = "libusb-1.0.dll";

        /// <summary>
        /// Sequential layout with Pack = 1 matches libusb's 18-byte device descriptor: the ushort
        /// fields sit at offsets 2, 8, 10 and 12, and the struct ends at byte 18 with no trailing
        /// padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DeviceDescriptor
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }

        // ── 核心 API ─────────────────────────────────────────────
        [DllImport(DllName)]
        internal static extern int libusb_init(out IntPtr ctx);
        [DllImport(DllName)]
        internal static extern void libusb_exit(IntPtr ctx);
        [DllImport(DllName)]
        internal static extern IntPtr libusb_open_device_with_vid_pid(IntPtr ctx, ushort vendor_id, ushort product_id);
        [DllImport(DllName)]
        internal static extern int libusb_open(IntPtr dev, out IntPtr dev_handle);
        /// <summary>
        /// The device count comes back as an IntPtr, libusb's ssize_t; a negative value is an error
        /// code and the list is not filled.
        /// </summary>
        [DllImport(DllName)]
        internal static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(DllName)]
        internal static extern void libusb_free_device_list(IntPtr list, int unref_devices);
        [DllImport(DllName)]
        internal static extern int libusb_get_device_descriptor(IntPtr dev, out DeviceDescriptor desc);
        [DllImport(DllName)]
        internal static extern IntPtr libusb_get_device(IntPtr dev_handle);
        [DllImport(DllName)]
        internal static extern int libusb_get_string_descriptor_ascii(IntPtr dev_handle, byte desc_index, byte[] data, int length);
        [DllImport(DllName)]
        internal static extern byte libusb_get_bus_number(IntPtr dev);
        [DllImport(DllName)]
        internal static extern byte libusb_get_device_address(IntPtr dev);
        [DllImport(DllName)]
        internal static extern void libusb_close(IntPtr dev_handle);
        [DllImport(DllName)]
        internal static extern int libusb_claim_interface(IntPtr dev_handle, int interface_number);
        [DllImport(DllName)]
        internal static extern int libusb_release_interface(IntPtr dev_handle, int interface_number);
        [DllImport(DllName)]
        internal static extern int libusb_set_auto_detach_kernel_driver(IntPtr dev_handle, int enable);
        [DllImport(DllName)]
        internal static extern int libusb_control_transfer(IntPtr dev_handle,
            byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex,
            byte[] data, ushort wLength, uint timeout);
        [DllImport(DllName)]
        internal static extern int libusb_bulk_transfer(IntPtr dev_handle,
            byte endpoint, byte[] data, int length, out int transferred, uint timeout);
        [DllImport(DllName)]
        private static extern IntPtr libusb_error_name(int error_code);

        /// <summary>
        /// libusb reports failure with these negative codes and success with 0; transfer calls
        /// return them directly.
        /// </summary>
        internal const int LIBUSB_ERROR_IO = -1;
        internal const int LIBUSB_ERROR_INVALID_PARAM = -2;
        internal const int LIBUSB_ERROR_ACCESS = -3;
        internal const int LIBUSB_ERROR_NO_DEVICE = -4;
        internal const int LIBUSB_ERROR_NOT_FOUND = -5;
        internal const int LIBUSB_ERROR_BUSY = -6;
        internal const int LIBUSB_ERROR_TIMEOUT = -7;

        // ── 辅助 ─────────────────────────────────────────────────
        internal static string ErrorName(int code)
        {
            // libusb_error_name returns a pointer to a constant string owned by libusb, so it is
            // only read and never freed; a null pointer falls back to the numeric code.
            IntPtr ptr = libusb_error_name(code);
            return ptr == IntPtr.Zero ? code.ToString() : Marshal.PtrToStringAnsi(ptr);
        }
    }
}
