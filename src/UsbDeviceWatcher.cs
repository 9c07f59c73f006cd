/*
 * Turns Windows device arrival and removal notifications into calls of one callback. Start
 * subscribes a WMI watcher once. Each accepted event schedules three callback runs on the thread
 * pool, and Dispose stops the watcher and silences any runs still pending. syncRoot guards the
 * watcher, the disposed flag and the debounce time.
 */
using System;
using System.Management;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Watches Win32_DeviceChangeEvent via WMI.
    /// Arrival (2) and Removal (3) events are debounced and forwarded to a callback.
    /// </summary>
    internal sealed class UsbDeviceWatcher : IDisposable
    {
        /// <summary>
        /// Events closer than this to the last accepted one are dropped. The time moves only on
        /// accepted events, so events at 0, 150 and 300 ms are accepted, dropped and accepted.
        /// </summary>
        private const int DebounceWindowMs = 200;

        private readonly Action deviceListChanged;
        private ManagementEventWatcher watcher;
        private bool disposed;
        private readonly object syncRoot = new object();
        private DateTime lastEventUtc = DateTime.MinValue;

        public UsbDeviceWatcher(Action deviceListChanged)
        {
            this.deviceListChanged = deviceListChanged;
        }

        /// <summary>
        /// Does nothing once disposed or while a watcher already exists, so repeated calls start
        /// only one watcher.
        /// </summary>
        public void Start()
        {
            lock (syncRoot)
            {
                if (disposed || watcher != null)
                {
                    return;
                }

                var query = new WqlEventQuery(
                    "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3");
                watcher = new ManagementEventWatcher(query);
                watcher.EventArrived += OnEventArrived;
                watcher.Start();

                SimHub.Logging.Current.Info("USB WMI watcher started");
            }
        }

        private void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                if ((now - lastEventUtc).TotalMilliseconds < DebounceWindowMs)
                {
                    return;
                }

                lastEventUtc = now;
            }

            // Runs the callback now, after 0.5 s and after 2 s in total. This happens on a pool
            // thread so the sleeps do not hold the WMI event thread, and each run checks disposed
            // first.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                NotifyDeviceListChanged("WMI USB device change");

                System.Threading.Thread.Sleep(500);
                NotifyDeviceListChanged("WMI USB device change settle");

                System.Threading.Thread.Sleep(1500);
                NotifyDeviceListChanged("WMI USB device change settle");
            });
        }

        private void NotifyDeviceListChanged(string reason)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
            }

            // Invoked outside syncRoot, so a slow callback does not block Start, Dispose or new
            // events.
            deviceListChanged?.Invoke();
        }

        /// <summary>
        /// Marks the watcher disposed first, so later Start calls and pending callback runs return
        /// early. The watcher is disposed and cleared even if Stop throws.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                disposed = true;
                if (watcher == null)
                {
                    return;
                }

                try
                {
                    watcher.EventArrived -= OnEventArrived;
                    watcher.Stop();
                }
                catch
                {
                    // Watcher may already be stopped; best-effort cleanup.
                }
                finally
                {
                    watcher.Dispose();
                    watcher = null;
                }
            }
        }
    }
}
