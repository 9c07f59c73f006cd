/*
 * Declares the entry points of the native bridge library, all called with the cdecl convention,
 * and the result codes they return. A device is an opaque handle: CreateDevice returns it through
 * an out parameter, and every later per-device call takes it as its first argument. Every status
 * comes back as a CsdWideResult rather than as an exception, so callers must check each return
 * value. Text and callbacks cross the boundary as UTF-16 strings and delegates.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Syvatia.Plugin
{
    internal static class CsdWideNative
    {
        private const string LibraryName = "CsdWideBridge.dll";

        [DllImport(LibraryName, EntryPoint = "CsdWide_GetApiVersion", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint GetApiVersion();

        [DllImport(LibraryName, EntryPoint = "CsdWide_Initialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult Initialize();

        [DllImport(LibraryName, EntryPoint = "CsdWide_Shutdown", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult Shutdown();

        [DllImport(LibraryName, EntryPoint = "CsdWide_EnumerateDevices", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult EnumerateDevices(IntPtr devices, int capacity, out int count);

        [DllImport(LibraryName, EntryPoint = "CsdWide_CreateDevice", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult CreateDevice(out IntPtr device);

        [DllImport(LibraryName, EntryPoint = "CsdWide_DestroyDevice", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult DestroyDevice(IntPtr device);

        [DllImport(LibraryName, EntryPoint = "CsdWide_OpenDevice", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult OpenDevice(IntPtr device, string serialNumber);

        [DllImport(LibraryName, EntryPoint = "CsdWide_CloseDevice", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult CloseDevice(IntPtr device);

        [DllImport(LibraryName, EntryPoint = "CsdWide_SendJpeg", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult SendJpeg(IntPtr device, byte[] jpegData, int jpegSize, int width, int height);

        [DllImport(LibraryName, EntryPoint = "CsdWide_SetLedBrightness", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult SetLedBrightness(IntPtr device, byte brightness);

        [DllImport(LibraryName, EntryPoint = "CsdWide_SetScreenBrightness", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult SetScreenBrightness(IntPtr device, int brightness);

        [DllImport(LibraryName, EntryPoint = "CsdWide_SetLedColors", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult SetLedColors(IntPtr device, [In] CsdWideRgb[] colors, int colorCount);

        [DllImport(LibraryName, EntryPoint = "CsdWide_RegisterCallbacks", CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult RegisterCallbacks(
            IntPtr device,
            TouchCallback touchCallback,
            ConnectionCallback connectionCallback,
            IntPtr userData);

        [DllImport(LibraryName, EntryPoint = "CsdWide_GetLastError", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CsdWideResult GetLastError(IntPtr device, StringBuilder buffer, int capacity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void TouchCallback(IntPtr userData, IntPtr points, int pointCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ConnectionCallback(
            IntPtr userData,
            CsdWideConnectionState state,
            CsdWideResult result,
            IntPtr message);
    }

    /// <summary>
    /// Ok is zero and every failure is negative, so a success check compares the result against Ok.
    /// </summary>
    internal enum CsdWideResult
    {
        Ok = 0,
        NotInitialized = -1,
        InvalidArgument = -2,
        NotConnected = -3,
        Busy = -4,
        DeviceNotFound = -5,
        SdkError = -6,
        InternalError = -7,
    }
}
