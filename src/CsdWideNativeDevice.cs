/*
 * Owns one handle from a native display bridge. The constructor checks the bridge API version,
 * initialises the runtime, creates the handle and registers callbacks, and disposes partial state
 * if any step fails. Calls on the handle are serialised under syncRoot and return the native
 * result code instead of throwing. Native callbacks marshal touch structs and message strings into
 * managed values and raise the two events. Connection state is an int written by OpenFirst, the
 * connection callback and Dispose through Volatile.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Carries the native result code along with the message, so callers can tell failures apart.
    /// </summary>
    internal sealed class CsdWideNativeException : Exception
    {
        public CsdWideNativeException(CsdWideResult result, string message)
            : base(message)
        {
            Result = result;
        }

        public CsdWideResult Result { get; private set; }
    }

    internal sealed class CsdWideNativeDevice : IDisposable
    {
        /// <summary>
        /// The bridge must report exactly this value; anything else makes construction throw before
        /// the runtime is initialised.
        /// </summary>
        private const uint ExpectedApiVersion = 0x00010001u;

        /// <summary>
        /// Holding the delegates in readonly fields keeps them reachable for as long as the native
        /// side may call them.
        /// </summary>
        private readonly CsdWideNative.TouchCallback touchCallback;
        private readonly CsdWideNative.ConnectionCallback connectionCallback;
        private readonly object syncRoot = new object();

        private IntPtr deviceHandle;
        private bool runtimeInitialized;
        private bool disposed;
        /// <summary>
        /// Stored as int so Volatile can read and write it; cast to CsdWideConnectionState by the
        /// ConnectionState property.
        /// </summary>
        private int connectionState;

        public CsdWideNativeDevice()
        {
            touchCallback = OnNativeTouch;
            connectionCallback = OnNativeConnection;

            uint apiVersion = CsdWideNative.GetApiVersion();
            if (apiVersion != ExpectedApiVersion)
            {
                throw new CsdWideNativeException(
                    CsdWideResult.InternalError,
                    "Unsupported CSD X bridge API version 0x"
                    + apiVersion.ToString("X8")
                    + ".");
            }

            CsdWideResult result = CsdWideNative.Initialize();
            if (result != CsdWideResult.Ok)
            {
                throw new CsdWideNativeException(result, "CSD X bridge initialization failed.");
            }
            runtimeInitialized = true;

            // If a step fails after the runtime is initialised, Dispose releases any handle and
            // shuts the runtime down before the exception is rethrown.
            try
            {
                result = CsdWideNative.CreateDevice(out deviceHandle);
                if (result != CsdWideResult.Ok || deviceHandle == IntPtr.Zero)
                {
                    throw CreateException(result, "CSD X device creation failed.");
                }

                result = CsdWideNative.RegisterCallbacks(
                    deviceHandle,
                    touchCallback,
                    connectionCallback,
                    IntPtr.Zero);
                if (result != CsdWideResult.Ok)
                {
                    throw CreateException(result, "CSD X callback registration failed.");
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public event Action<CsdWideTouchPoint[]> TouchReceived;
        public event Action<CsdWideConnectionState, CsdWideResult, string> ConnectionChanged;

        public CsdWideConnectionState ConnectionState
        {
            get { return (CsdWideConnectionState)Volatile.Read(ref connectionState); }
        }

        /// <summary>
        /// Enumerates with a null buffer and zero capacity only to count devices, and opens only
        /// when at least one is found. After disposal it throws ObjectDisposedException, while the
        /// other calls return NotInitialized.
        /// </summary>
        public CsdWideResult OpenFirst()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                int devicesFound;
                CsdWideResult result = CsdWideNative.EnumerateDevices(
                    IntPtr.Zero,
                    0,
                    out devicesFound);
                if (result != CsdWideResult.Ok)
                {
                    return result;
                }
                if (devicesFound <= 0)
                {
                    return CsdWideResult.DeviceNotFound;
                }

                result = CsdWideNative.OpenDevice(deviceHandle, null);
                if (result == CsdWideResult.Ok)
                {
                    // Only success sets Connected here; later transitions arrive through
                    // OnNativeConnection.
                    Volatile.Write(ref connectionState, (int)CsdWideConnectionState.Connected);
                }
                return result;
            }
        }

        /// <summary>
        /// Reads the flags without taking syncRoot, so it can be called while another thread holds
        /// the lock for a send.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (disposed || deviceHandle == IntPtr.Zero)
                {
                    return false;
                }
                return ConnectionState == CsdWideConnectionState.Connected;
            }
        }

        public CsdWideResult SendJpeg(byte[] jpeg, int width, int height)
        {
            if (jpeg == null || jpeg.Length == 0)
            {
                return CsdWideResult.InvalidArgument;
            }

            lock (syncRoot)
            {
                if (disposed || deviceHandle == IntPtr.Zero)
                {
                    return CsdWideResult.NotInitialized;
                }
                return CsdWideNative.SendJpeg(deviceHandle, jpeg, jpeg.Length, width, height);
            }
        }

        public CsdWideResult SetLedBrightness(byte brightness)
        {
            lock (syncRoot)
            {
                if (disposed || deviceHandle == IntPtr.Zero)
                    return CsdWideResult.NotInitialized;
                return CsdWideNative.SetLedBrightness(deviceHandle, brightness);
            }
        }

        /// <summary>
        /// Values outside 0–100 are rejected before the lock or the native call.
        /// </summary>
        public CsdWideResult SetScreenBrightness(int brightness)
        {
            if (brightness < 0 || brightness > 100)
                return CsdWideResult.InvalidArgument;
            lock (syncRoot)
            {
                if (disposed || deviceHandle == IntPtr.Zero)
                    return CsdWideResult.NotInitialized;
                return CsdWideNative.SetScreenBrightness(deviceHandle, brightness);
            }
        }

        public CsdWideResult SetLedColors(CsdWideRgb[] colors)
        {
            if (colors == null || colors.Length == 0)
                return CsdWideResult.InvalidArgument;
            lock (syncRoot)
            {
                if (disposed || deviceHandle == IntPtr.Zero)
                    return CsdWideResult.NotInitialized;
                return CsdWideNative.SetLedColors(deviceHandle, colors, colors.Length);
            }
        }

        /// <summary>
        /// Returns an empty string once the handle is gone; otherwise it reads the message into a
        /// 512-character buffer.
        /// </summary>
        public string GetLastError()
        {
            lock (syncRoot)
            {
                if (deviceHandle == IntPtr.Zero)
                {
                    return string.Empty;
                }
                StringBuilder buffer = new StringBuilder(512);
                CsdWideNative.GetLastError(deviceHandle, buffer, buffer.Capacity);
                return buffer.ToString();
            }
        }

        /// <summary>
        /// Each struct sits at points + i × stride; with a 16-byte marshalled size, the third point
        /// starts at offset 32. Exceptions are logged so they never propagate back into the native
        /// caller.
        /// </summary>
        private void OnNativeTouch(IntPtr userData, IntPtr points, int pointCount)
        {
            try
            {
                if (disposed || points == IntPtr.Zero || pointCount <= 0)
                {
                    return;
                }

                int stride = Marshal.SizeOf(typeof(CsdWideTouchPoint));
                CsdWideTouchPoint[] touchPoints = new CsdWideTouchPoint[pointCount];
                for (int i = 0; i < pointCount; i++)
                {
                    touchPoints[i] = (CsdWideTouchPoint)Marshal.PtrToStructure(
                        IntPtr.Add(points, i * stride),
                        typeof(CsdWideTouchPoint));
                }
                Action<CsdWideTouchPoint[]> handler = TouchReceived;
                if (handler != null)
                {
                    handler(touchPoints);
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("CSD X touch callback failed: " + ex);
            }
        }

        /// <summary>
        /// The state is stored before the handler runs, so IsConnected already reflects it inside
        /// ConnectionChanged; a null message pointer becomes an empty string.
        /// </summary>
        private void OnNativeConnection(
            IntPtr userData,
            CsdWideConnectionState state,
            CsdWideResult result,
            IntPtr message)
        {
            try
            {
                if (disposed)
                {
                    return;
                }
                Volatile.Write(ref connectionState, (int)state);
                string text = message == IntPtr.Zero
                    ? string.Empty
                    : Marshal.PtrToStringUni(message);
                Action<CsdWideConnectionState, CsdWideResult, string> handler = ConnectionChanged;
                if (handler != null)
                {
                    handler(state, result, text ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("CSD X connection callback failed: " + ex);
            }
        }

        private CsdWideNativeException CreateException(CsdWideResult result, string fallback)
        {
            string nativeError = GetLastError();
            return new CsdWideNativeException(
                result,
                string.IsNullOrWhiteSpace(nativeError) ? fallback : nativeError);
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("CsdWideNativeDevice");
            }
        }

        /// <summary>
        /// A second call returns at once. Callbacks are unregistered first, then the device is
        /// closed and destroyed, then the runtime is shut down. Each step swallows its own
        /// exception so later steps still run, and the state ends as Disconnected.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;

                if (deviceHandle != IntPtr.Zero)
                {
                    try
                    {
                        CsdWideNative.RegisterCallbacks(deviceHandle, null, null, IntPtr.Zero);
                    }
                    catch
                    {
                    }

                    try
                    {
                        CsdWideNative.CloseDevice(deviceHandle);
                    }
                    catch
                    {
                    }

                    try
                    {
                        CsdWideNative.DestroyDevice(deviceHandle);
                    }
                    catch
                    {
                    }

                    deviceHandle = IntPtr.Zero;
                }

                if (runtimeInitialized)
                {
                    try
                    {
                        CsdWideNative.Shutdown();
                    }
                    catch
                    {
                    }
                    runtimeInitialized = false;
                }

                Volatile.Write(ref connectionState, (int)CsdWideConnectionState.Disconnected);
            }
        }
    }
}
