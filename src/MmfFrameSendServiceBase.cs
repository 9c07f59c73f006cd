using System;
using System.Diagnostics;
using System.Threading;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Forwards SimHub's dashboard frames to one device. A send loop on its own thread starts a
    /// SendCurrentFrame pass every GetSendIntervalMs until the service is disposed. The subclass owns
    /// the device and the frame format; this class owns the connect, disconnect and dispose
    /// order, the pacing, the duplicate state and the throttled logs.
    /// </summary>
    internal abstract class MmfFrameSendServiceBase : IDisposable
    {
        private const double DelayStatusLogSeconds = 5;
        private const double FrameStatsLogSeconds = 10;
        /// <summary>
        /// Dispose waits this long for the send loop to leave SendCurrentFrame.
        /// </summary>
        private const int SendLoopJoinTimeoutMs = 2000;

        private readonly object lifecycleLock = new object();
        private readonly object frameHashLock = new object();
        private readonly Stopwatch pacingClock = Stopwatch.StartNew();
        private Thread sendThread;
        private volatile bool disposed;
        private volatile bool canSendFrames;
        private bool usbDeviceCreated;
        private double nextFrameSlotMs = double.MinValue;
        private DateTime lastDelayLogUtc = DateTime.MinValue;
        private DateTime statsWindowStartUtc = DateTime.UtcNow;

        protected SimHubDashMmfDevice mmfDevice;
        protected int stableFrameCount;
        protected double readMsTotal;
        protected double hashMsTotal;
        protected double encodeMsTotal;
        protected double usbMsTotal;
        protected int readFrameCount;
        protected int duplicateFrameCount;
        protected int sentFrameCount;
        protected ulong lastFrameHash;
        protected bool hasLastFrameHash;
        protected int lastFrameUsbGeneration = -1;

        /// <summary>
        /// Raised on the thread that found the disconnect, never on the send loop. The handler
        /// may dispose the service.
        /// </summary>
        public event Action DeviceDisconnected;

        public bool CanSendFrames
        {
            get { return canSendFrames; }
            set { canSendFrames = value; }
        }

        public bool IsUsbOpen
        {
            get { return !disposed && IsUsbOpenCore; }
        }

        protected abstract string DeviceName { get; }

        protected abstract bool IsUsbOpenCore { get; }

        protected abstract int GetSendIntervalMs();

        protected abstract bool CreateUsbDevice();

        protected abstract bool OpenUsb();

        protected abstract bool EnsureMmfDeviceOpen();

        protected abstract void DisposeUsbDevice();

        protected abstract void SendCurrentFrame();

        /// <summary>
        /// Creates the device once, opens it, then announces the device to SimHub, so no
        /// shared-memory device is offered for absent hardware. The per-connection state is reset
        /// only on a new connection: a call while already connected changes nothing. After a
        /// failure the same instance can be called again.
        /// </summary>
        public bool TryConnectUsb()
        {
            lock (lifecycleLock)
            {
                if (disposed)
                {
                    return false;
                }

                if (sendThread != null && IsUsbOpenCore)
                {
                    return true;
                }

                if (!usbDeviceCreated)
                {
                    if (!CreateUsbDevice())
                    {
                        return false;
                    }
                    usbDeviceCreated = true;
                }

                if (!OpenUsb() || !EnsureMmfDeviceOpen())
                {
                    return false;
                }

                ResetStateExtra();
                ResetFrameStats();
                if (sendThread == null)
                {
                    sendThread = new Thread(SendLoop) { IsBackground = true, Name = DeviceName + " frame sender" };
                    sendThread.Start();
                }
                return true;
            }
        }

        /// <summary>
        /// Stops sending, closes the device and raises DeviceDisconnected. The send loop and the
        /// shared-memory device stay, so TryConnectUsb can resume on this instance.
        /// </summary>
        protected void HandleUsbDisconnected()
        {
            canSendFrames = false;
            lock (lifecycleLock)
            {
                if (disposed)
                {
                    return;
                }

                DisposeUsbDevice();
                usbDeviceCreated = false;
                InvalidateLastFrameHash();
            }

            SimHub.Logging.Current.Info(DeviceName + " display device disconnected");
            Action handler = DeviceDisconnected;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// True once per slot of GetSendIntervalMs. The slots follow one another, so a pass that
        /// reaches this check up to half an interval before its slot still passes it, and one
        /// that comes late pushes the next slot later by the delay instead of bunching frames.
        /// </summary>
        protected bool CanSendFrameYet()
        {
            double now = pacingClock.Elapsed.TotalMilliseconds;
            int interval = GetSendIntervalMs();
            if (now < nextFrameSlotMs - interval / 2.0)
            {
                return false;
            }

            nextFrameSlotMs = Math.Max(nextFrameSlotMs, now) + interval;
            return true;
        }

        /// <summary>
        /// Reads SimHub's frame and applies the gates the services share: a failed read restarts
        /// stableFrameCount, a frame of another size waits, frames are paced, and a frame whose
        /// content was already sent on this connection generation is counted and skipped. True
        /// when the frame is to be sent.
        /// </summary>
        protected bool TryReadFrameToSend(SimHubDashMmfDevice source, int width, int height, int generation, out byte[] bgra, out ulong frameHash)
        {
            frameHash = 0;
            int sourceWidth;
            int sourceHeight;
            Stopwatch timer = Stopwatch.StartNew();
            if (!source.TryReadFrame(out bgra, out sourceWidth, out sourceHeight))
            {
                stableFrameCount = 0;
                return false;
            }

            readMsTotal += timer.Elapsed.TotalMilliseconds;
            readFrameCount++;
            if (stableFrameCount < 10)
            {
                stableFrameCount++;
            }

            if (sourceWidth != width || sourceHeight != height)
            {
                LogDelayStatus("waiting for " + width + "x" + height + " frame, current=" + sourceWidth + "x" + sourceHeight);
                return false;
            }

            timer.Restart();
            frameHash = MmfFrameHash.ComputeHash(bgra, width, height);
            hashMsTotal += timer.Elapsed.TotalMilliseconds;
            if (!CanSendFrameYet())
            {
                LogFrameStatsIfNeeded();
                return false;
            }

            bool duplicate;
            lock (frameHashLock)
            {
                duplicate = hasLastFrameHash && lastFrameUsbGeneration == generation && lastFrameHash == frameHash;
            }
            if (duplicate)
            {
                duplicateFrameCount++;
                LogFrameStatsIfNeeded();
                return false;
            }
            return true;
        }

        protected void MarkFrameSent(ulong frameHash, int generation)
        {
            lock (frameHashLock)
            {
                lastFrameHash = frameHash;
                hasLastFrameHash = true;
                lastFrameUsbGeneration = generation;
            }
        }

        protected virtual void ResetStateExtra()
        {
            lock (frameHashLock)
            {
                lastFrameHash = 0;
                hasLastFrameHash = false;
                lastFrameUsbGeneration = -1;
            }
        }

        protected virtual void InvalidateLastFrameHash()
        {
            lock (frameHashLock)
            {
                hasLastFrameHash = false;
            }
        }

        protected void LogDelayStatus(string message)
        {
            if (LogThrottler.ShouldLog(ref lastDelayLogUtc, DelayStatusLogSeconds))
            {
                SimHub.Logging.Current.Info(DeviceName + " display " + message);
            }
        }

        /// <summary>
        /// Logs the averages of each window of FrameStatsLogSeconds through BuildStatsMessage and
        /// starts the next window. A null message logs nothing.
        /// </summary>
        protected void LogFrameStatsIfNeeded()
        {
            double seconds = (DateTime.UtcNow - statsWindowStartUtc).TotalSeconds;
            if (seconds < FrameStatsLogSeconds)
            {
                return;
            }

            string message = BuildStatsMessage(
                seconds,
                Average(readMsTotal, readFrameCount),
                Average(hashMsTotal, readFrameCount),
                Average(encodeMsTotal, sentFrameCount),
                Average(usbMsTotal, sentFrameCount));
            ResetFrameStats();
            if (message != null)
            {
                SimHub.Logging.Current.Info(message);
            }
        }

        protected virtual string BuildStatsMessage(double seconds, double avgReadMs, double avgHashMs, double avgEncodeMs, double avgUsbMs)
        {
            return DeviceName + " display " + seconds.ToString("F0") + " s: read=" + readFrameCount
                + " sent=" + sentFrameCount + " duplicate=" + duplicateFrameCount
                + ", avg ms read=" + avgReadMs.ToString("F1") + " hash=" + avgHashMs.ToString("F1")
                + " encode=" + avgEncodeMs.ToString("F1") + " usb=" + avgUsbMs.ToString("F1");
        }

        /// <summary>
        /// Clears the field before disposing, so a failed device is never reported as open.
        /// </summary>
        protected void CloseMmfDevice()
        {
            SimHubDashMmfDevice device = mmfDevice;
            mmfDevice = null;
            if (device != null)
            {
                device.Dispose();
            }
        }

        /// <summary>
        /// Safe to call twice and from a DeviceDisconnected handler. The loop is stopped and
        /// waited for, unless Dispose runs on the loop itself, before both devices are disposed.
        /// </summary>
        public void Dispose()
        {
            Thread thread;
            lock (lifecycleLock)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                canSendFrames = false;
                thread = sendThread;
                sendThread = null;
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(SendLoopJoinTimeoutMs);
            }

            lock (lifecycleLock)
            {
                DisposeUsbDevice();
                usbDeviceCreated = false;
                CloseMmfDevice();
            }
        }

        /// <summary>
        /// Starts a pass every GetSendIntervalMs: after a pass it waits only for what is left of
        /// the interval. A pass that overruns starts the next one at once, without catching up.
        /// </summary>
        private void SendLoop()
        {
            double nextPassMs = pacingClock.Elapsed.TotalMilliseconds;
            while (!disposed)
            {
                try
                {
                    SendCurrentFrame();
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(DeviceName + " display send loop failed: " + ex);
                }

                double now = pacingClock.Elapsed.TotalMilliseconds;
                nextPassMs = Math.Max(nextPassMs + Math.Max(1, GetSendIntervalMs()), now);
                Thread.Sleep((int)Math.Ceiling(nextPassMs - now));
            }
        }

        private void ResetFrameStats()
        {
            statsWindowStartUtc = DateTime.UtcNow;
            readMsTotal = 0;
            hashMsTotal = 0;
            encodeMsTotal = 0;
            usbMsTotal = 0;
            readFrameCount = 0;
            duplicateFrameCount = 0;
            sentFrameCount = 0;
        }

        private static double Average(double total, int count)
        {
            return count > 0 ? total / count : 0;
        }
    }
}
