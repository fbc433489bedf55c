/*
 * Owns one open HID unit. Open sets the stream timeouts, reads the firmware version and only then
 * starts a background writer thread. QueuePpm and QueueRelay store only the newest request under a
 * lock and wake the writer. The writer takes those requests and writes them as output reports. The
 * first I/O failure while running stops the writer and raises Faulted on that thread. Dispose
 * stops the writer, sends a zero rate and relay off when it can, then closes the stream.
 */
using System;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubRevBurner
{
    internal sealed class RevBurnerDevice : IDisposable
    {
        private readonly HidDevice hidDevice;
        private HidStream stream;
        private Thread worker;
        private volatile bool running;
        private int reportLength;

        private readonly object sync = new object();
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        private int pendingPpm = -1;      // -1 = no pending value
        private int pendingRelay = -1;    // 0/1, -1 = none
        /// <summary>
        /// Holds the last rate written, so an unchanged rate is not sent again. Its start value of
        /// -1 makes sure the first real value goes out.
        /// </summary>
        private int lastSentPpm = -1;

        /// <summary>
        /// Stays -1 when the device never answers the version query.
        /// </summary>
        public int FirmwareVersion { get; private set; } = -1;

        public RevBurnerDevice(HidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            DevicePath = hidDevice.DevicePath;
        }

        public string DevicePath { get; }
        public bool FirmwareOk => FirmwareVersion == RevBurnerProtocol.RequiredFirmwareVersion;
        public event Action<RevBurnerDevice> Faulted;

        public bool Open()
        {
            if (!hidDevice.TryOpen(out stream))
            {
                return false;
            }

            stream.ReadTimeout = 300;
            stream.WriteTimeout = 500;
            // A report is at least four bytes because Write always fills the report ID, the
            // command and two value bytes.
            reportLength = Math.Max(hidDevice.GetMaxOutputReportLength(), 4);

            // The query runs before the writer thread starts, so nothing else uses the stream
            // while it reads.
            FirmwareVersion = QueryFirmwareVersion();

            running = true;
            worker = new Thread(WriterLoop) { IsBackground = true, Name = "Rev Burner writer" };
            worker.Start();
            return true;
        }

        public void QueuePpm(ushort ppm)
        {
            lock (sync)
            {
                pendingPpm = ppm;
            }
            signal.Set();
        }

        public void QueueRelay(bool on)
        {
            lock (sync)
            {
                pendingRelay = on ? 1 : 0;
            }
            signal.Set();
        }

        private int QueryFirmwareVersion()
        {
            // The buffer holds at least three bytes: report ID, echoed command and version.
            var buffer = new byte[Math.Max(hidDevice.GetMaxInputReportLength(), 3)];
            // Makes up to three attempts. A timeout moves on to the next attempt, and an I/O error
            // gives up at once. Within one attempt, replies not echoing the version command are
            // skipped until the 600 ms deadline.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Write(RevBurnerProtocol.CmdReadVersion, 0);
                    var deadline = DateTime.UtcNow.AddMilliseconds(600);
                    while (DateTime.UtcNow < deadline)
                    {
                        var read = stream.Read(buffer, 0, buffer.Length);
                        if (read >= 3 && buffer[1] == RevBurnerProtocol.CmdReadVersion)
                        {
                            return buffer[2];
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // retry
                }
                catch (System.IO.IOException ex)
                {
                    Current.Warn("Rev Burner: firmware query failed: " + ex.Message);
                    return -1;
                }
            }
            return -1;
        }

        private void WriterLoop()
        {
            while (running)
            {
                // Wakes on a queued value, or at least once a second to check running again.
                signal.WaitOne(1000);
                if (!running) break;

                int ppm;
                int relay;
                // Taking and clearing under the same lock as the queue methods means each queued
                // value is handled at most once.
                lock (sync)
                {
                    ppm = pendingPpm;
                    pendingPpm = -1;
                    relay = pendingRelay;
                    pendingRelay = -1;
                }

                try
                {
                    // With the wrong firmware, queued values are still taken and then dropped.
                    if (!FirmwareOk) continue;
                    // In one pass, the relay is written before the rate.
                    if (relay >= 0) Write(RevBurnerProtocol.CmdSetRelay, (ushort)relay);
                    if (ppm >= 0 && ppm != lastSentPpm)
                    {
                        Write(RevBurnerProtocol.CmdSetRpmPpm, RevBurnerProtocol.PpmToTimer(ppm));
                        lastSentPpm = ppm;
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is TimeoutException || ex is ObjectDisposedException)
                {
                    // A failure after Dispose has cleared running is not reported. Otherwise
                    // clearing running ends this loop, and Faulted runs on this writer thread.
                    if (running)
                    {
                        Current.Warn("Rev Burner: write failed: " + ex.Message);
                        running = false;
                        Faulted?.Invoke(this);
                    }
                }
            }
        }

        private void Write(byte command, ushort value)
        {
            var report = new byte[reportLength];
            // Report ID 0, then the command, then the value little-endian: 43035 goes out as 1B A8.
            report[0] = 0x00;
            report[1] = command;
            report[2] = (byte)(value & 0xFF);
            report[3] = (byte)(value >> 8);
            stream.Write(report);
        }

        public void Dispose()
        {
            // Records whether the writer was still active and not already stopped by a fault. Only
            // then are the shutdown values sent.
            var wasRunning = running;
            running = false;
            signal.Set();
            // Waits up to a second for the writer to exit before this thread writes to the stream
            // itself.
            worker?.Join(1000);

            if (wasRunning && FirmwareOk)
            {
                try
                {
                    // A raw 0 is the same timer value that PpmToTimer gives for a zero rate.
                    Write(RevBurnerProtocol.CmdSetRpmPpm, 0);
                    Write(RevBurnerProtocol.CmdSetRelay, 0);
                }
                catch (Exception)
                {
                    // device may already be gone
                }
            }

            try
            {
                stream?.Dispose();
            }
            catch (Exception)
            {
                // device may already be gone
            }
            // The event is disposed last, after the writer has had its chance to exit.
            signal.Dispose();
        }
    }
}
