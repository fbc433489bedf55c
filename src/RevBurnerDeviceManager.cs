/*
 * Keeps at most one open unit with the protocol's vendor and product IDs. A one-shot timer runs a
 * rescan at start, 300 ms after HID list changes, and a second after a fault. Each rescan drops
 * the held device when its path has vanished and raises DeviceDisconnected. When no device is
 * held, it opens the first unit that opens and raises DeviceConnected. The sync lock guards only
 * the device field, while rescanLock keeps rescans one at a time.
 */
using System;
using System.Linq;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubRevBurner
{
    internal sealed class RevBurnerDeviceManager : IDisposable
    {
        private readonly object sync = new object();
        /// <summary>
        /// A rescan can be rescheduled while one is still running, so the next callback can overlap
        /// it. This lock makes the second callback wait.
        /// </summary>
        private readonly object rescanLock = new object();
        private readonly Timer rescanTimer;
        private RevBurnerDevice device;
        private volatile bool disposed;
        /// <summary>
        /// Keeps the multiple-unit warning to once per manager.
        /// </summary>
        private bool multipleWarningLogged;

        public RevBurnerDeviceManager()
        {
            // The timer is created stopped, and ScheduleRescan sets a due time with no period, so
            // each request fires once.
            rescanTimer = new Timer(_ => Rescan(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public event Action<RevBurnerDevice> DeviceConnected;
        public event Action<RevBurnerDevice> DeviceDisconnected;
        public RevBurnerDevice Device { get { lock (sync) return device; } }

        public void Start()
        {
            DeviceList.Local.Changed += OnDeviceListChanged;
            ScheduleRescan(0);
        }

        private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            // Each Change restarts the countdown, so list changes within 300 ms of each other
            // collapse into one scan.
            ScheduleRescan(300);
        }

        private void ScheduleRescan(int delayMs)
        {
            if (disposed) return;
            try
            {
                rescanTimer.Change(delayMs, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // already disposed elsewhere
            }
        }

        private void Rescan()
        {
            lock (rescanLock)
            {
                RescanCore();
            }
        }

        private void RescanCore()
        {
            if (disposed) return;

            HidDevice[] hidDevices;
            try
            {
                hidDevices = DeviceList.Local.GetHidDevices(RevBurnerProtocol.VendorId, RevBurnerProtocol.ProductId).ToArray();
            }
            catch (Exception ex)
            {
                Current.Error("Rev Burner: device enumeration failed", ex);
                return;
            }

            if (hidDevices.Length > 1 && !multipleWarningLogged)
            {
                Current.Warn("Rev Burner: " + hidDevices.Length + " units detected, only one is supported.");
                multipleWarningLogged = true;
            }

            var current = Device;
            // Device paths are compared without regard to case. A vanished device is dropped
            // before anything new is opened.
            if (current != null && !hidDevices.Any(d => string.Equals(d.DevicePath, current.DevicePath, StringComparison.OrdinalIgnoreCase)))
            {
                // The field is cleared before Dispose, so the Device property stops returning it
                // while it shuts down.
                lock (sync) device = null;
                current.Dispose();
                Current.Info("Rev Burner disconnected");
                DeviceDisconnected?.Invoke(current);
                current = null;
            }

            // A held device that is still present is kept, even when other units appear.
            if (current != null || hidDevices.Length == 0) return;

            // Open the first device that can be opened.
            foreach (var hidDevice in hidDevices)
            {
                var candidate = new RevBurnerDevice(hidDevice);
                if (!candidate.Open())
                {
                    Current.Warn("Rev Burner: unable to open " + hidDevice.DevicePath);
                    candidate.Dispose();
                    continue;
                }

                candidate.Faulted += OnDeviceFaulted;
                lock (sync)
                {
                    // This is rechecked under the lock, so a manager disposed during Open does not
                    // keep the new device.
                    if (disposed)
                    {
                        candidate.Dispose();
                        break;
                    }
                    device = candidate;
                }
                Current.Info("Rev Burner connected, firmware " + candidate.FirmwareVersion);
                DeviceConnected?.Invoke(candidate);
                return;
            }
        }

        private void OnDeviceFaulted(RevBurnerDevice faulted)
        {
            bool current;
            lock (sync)
            {
                // Only the device still held is disconnected. A device that was already replaced
                // or removed just triggers a rescan.
                current = device == faulted;
                if (current) device = null;
            }

            if (current)
            {
                // disposal joins the writer thread, so keep it off that thread
                ThreadPool.QueueUserWorkItem(_ => faulted.Dispose());
                DeviceDisconnected?.Invoke(faulted);
            }
            // The rescan can reopen the same unit if it is still plugged in.
            ScheduleRescan(1000);
        }

        public void Dispose()
        {
            // Set first so that scans already scheduled return early and ScheduleRescan no longer
            // rearms the timer.
            disposed = true;
            DeviceList.Local.Changed -= OnDeviceListChanged;
            rescanTimer.Dispose();
            RevBurnerDevice current;
            lock (sync)
            {
                current = device;
                device = null;
            }
            current?.Dispose();
        }
    }
}
