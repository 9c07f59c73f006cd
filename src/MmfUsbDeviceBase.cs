/*
 * Base class for the USB screen devices. It owns the libusb context and handle, the lock that
 * guards them, and the count of transfers in progress. Subclasses implement Open and supply the
 * endpoint, interface and timeout. A send passes through TryQueueSend, which allows one in flight,
 * and then SendControlThenBulk, which opens the device on demand and writes a control header
 * followed by bulk data. Every use of the handle sits between a begin call that raises
 * activeTransferCount and EndTransfer, and CloseLocked waits for that count to reach zero before
 * releasing the handle and then the context.
 */
using System;
using System.Threading;

namespace Syvatia.Plugin
{
    internal abstract class MmfUsbDeviceBase : IDisposable
    {
        protected readonly object SyncRoot = new object();
        protected IntPtr context;
        protected IntPtr handle;
        /// <summary>
        /// Raised under SyncRoot by each begin call and lowered by EndTransfer; CloseLocked waits
        /// on it.
        /// </summary>
        protected int activeTransferCount;
        protected DateTime lastOpenLog = DateTime.MinValue;
        protected int connectionGeneration;
        /// <summary>
        /// 0 when idle and 1 while a queued send is pending or running; only TryQueueSend changes
        /// it.
        /// </summary>
        protected int sendInFlight;
        protected bool disposed;

        protected abstract string DeviceName { get; }
        protected abstract byte BulkOutEndpoint { get; }
        protected abstract int InterfaceIndex { get; }
        protected abstract uint SendTimeoutMs { get; }

        // ── 公开状态 ─────────────────────────────────────────────
        public bool IsOpen
        {
            get { lock (SyncRoot) { return handle != IntPtr.Zero; } }
        }

        public bool CanAcceptFrame
        {
            // A comparand of -1 never matches the values these fields hold, so CompareExchange
            // acts here as an atomic read.
            get { return Interlocked.CompareExchange(ref sendInFlight, 0, -1) == 0; }
        }

        public int ConnectionGeneration
        {
            get { return Interlocked.CompareExchange(ref connectionGeneration, 0, -1); }
        }

        public abstract bool Open();

        // ── 传输辅助 ─────────────────────────────────────────────
        protected bool EnsureOpenAndBeginTransfer(out IntPtr transferHandle)
        {
            transferHandle = IntPtr.Zero;
            lock (SyncRoot)
            {
                if (disposed) return false;
                // Opens the device lazily; Open takes SyncRoot again, which the reentrant Monitor
                // allows.
                if (handle == IntPtr.Zero && !Open()) return false;
                activeTransferCount++;
                transferHandle = handle;
                return transferHandle != IntPtr.Zero;
            }
        }

        protected void EndTransfer()
        {
            lock (SyncRoot)
            {
                if (activeTransferCount > 0) activeTransferCount--;
                // Wakes CloseLocked if it is waiting for the count to reach zero.
                Monitor.PulseAll(SyncRoot);
            }
        }

        // ── 发送队列 ─────────────────────────────────────────────
        protected bool TryQueueSend(byte[] data, Func<bool> sendAction, Action<bool> completed)
        {
            if (data == null || data.Length == 0) return false;
            // Atomically claims the single send slot; a caller that loses gets false, and its
            // frame is dropped, not queued.
            if (Interlocked.CompareExchange(ref sendInFlight, 1, 0) != 0) return false;

            ThreadPool.QueueUserWorkItem(delegate
            {
                bool result = false;
                try
                {
                    result = sendAction();
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(DeviceName + " USB send failed: " + ex);
                }
                finally
                {
                    // The slot is freed before completed runs, so the callback can queue the next
                    // frame straight away.
                    Interlocked.Exchange(ref sendInFlight, 0);
                    try
                    {
                        if (completed != null) completed(result);
                    }
                    catch (Exception ex)
                    {
                        SimHub.Logging.Current.Error(DeviceName + " USB send completion failed: " + ex);
                    }
                }
            });
            return true;
        }

        // ── 两步传输（control + bulk）────────────────────────────
        protected bool SendControlThenBulk(byte[] header, byte[] data, out int controlRc, out int bulkRc, out int transferred)
        {
            controlRc = 0; bulkRc = 0; transferred = 0;
            IntPtr transferHandle;
            if (!EnsureOpenAndBeginTransfer(out transferHandle))
                return false;

            try
            {
                // 0x40 is a host-to-device vendor request addressed to the device. Request, value
                // and index are all 0, and the header is sent as the data stage.
                controlRc = LibUsbNative.libusb_control_transfer(transferHandle,
                    0x40,
                    0, 0, 0, header, (ushort)header.Length, SendTimeoutMs);
                if (controlRc >= 0)
                {
                    bulkRc = LibUsbNative.libusb_bulk_transfer(transferHandle,
                        BulkOutEndpoint, data, data.Length, out transferred, SendTimeoutMs);
                }
            }
            finally
            {
                EndTransfer();
            }
            // True only means a transfer was attempted; callers must check controlRc, bulkRc and
            // transferred.
            return true;
        }

        protected void ReopenAfterIoError(int rc)
        {
            // Only these three errors close the connection, and the next send reopens it through
            // EnsureOpenAndBeginTransfer.
            if (rc == LibUsbNative.LIBUSB_ERROR_NO_DEVICE ||
                rc == LibUsbNative.LIBUSB_ERROR_IO ||
                rc == LibUsbNative.LIBUSB_ERROR_TIMEOUT)
            {
                lock (SyncRoot) { CloseLocked(); }
                OnIoErrorClosed();
            }
        }

        protected virtual void OnIoErrorClosed()
        {
        }

        protected bool LogUsbError(string message, int rc)
        {
            return LogUsbError(DeviceName, message, rc);
        }

        /// <summary>
        /// Returns false so callers can log and fail in a single return statement.
        /// </summary>
        protected static bool LogUsbError(string deviceName, string message, int rc)
        {
            SimHub.Logging.Current.Error(deviceName + " USB " + message + ": " + LibUsbNative.ErrorName(rc) + " (" + rc + ")");
            return false;
        }

        protected static void LogInfoThrottled(ref DateTime lastLog, string message)
        {
            LogInfoThrottled(ref lastLog, message, 5);
        }

        protected static void LogInfoThrottled(ref DateTime lastLog, string message, int seconds)
        {
            // Each caller passes its own timestamp field by ref, and the message is written only
            // when LogThrottler.ShouldLog allows it for that many seconds.
            if (!LogThrottler.ShouldLog(ref lastLog, seconds)) return;
            SimHub.Logging.Current.Info(message);
        }

        // ── 资源释放 ─────────────────────────────────────────────
        protected virtual void CloseHandleOnly()
        {
            if(handle == IntPtr.Zero) return;
            // Release errors and exceptions are ignored so the handle is still closed.
            try { LibUsbNative.libusb_release_interface(handle, InterfaceIndex); }
            catch { }
            LibUsbNative.libusb_close(handle);
            handle = IntPtr.Zero;
        }

        protected void CloseContextOnly()
        {
            if (context == IntPtr.Zero) return;
            LibUsbNative.libusb_exit(context);
            context = IntPtr.Zero;
        }

        /// <summary>
        /// The caller must hold SyncRoot. Monitor.Wait gives up the lock for up to 20 ms at a time,
        /// so transfer threads can reach EndTransfer; only once the count is zero are the handle
        /// and then the context released.
        /// </summary>
        protected virtual void CloseLocked()
        {
            while (activeTransferCount > 0) Monitor.Wait(SyncRoot, 20);
            CloseHandleOnly();
            CloseContextOnly();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // OnDispose runs outside the lock, so a subclass can stop its threads before
            // CloseLocked waits on their transfers.
            OnDispose();
            lock (SyncRoot) { CloseLocked(); }
        }

        protected virtual void OnDispose()
        {
        }
    }
}
