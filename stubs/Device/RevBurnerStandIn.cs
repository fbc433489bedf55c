// Stand-in for the Rev Burner USB adapter, built on HidSharp's own public types: a plugged unit
// that plays the firmware, and a device list that HidSharp's DeviceList.Local hands out. No HID
// device exists on the machines that build and test this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceStandIn
{
    /// <summary>
    /// One plugged unit. Every stream opened on it writes into the same record, so a reconnect sees
    /// what was sent before.
    /// </summary>
    public sealed class RevBurnerStandIn : HidDevice
    {
        private const int ReportLength = 65;
        private readonly object sync = new object();
        private readonly List<byte[]> reports = new List<byte[]>();
        private readonly string devicePath;

        /// <param name="firmwareVersion">The version the unit reports; -1 for a unit that never answers.</param>
        public RevBurnerStandIn(string devicePath, int firmwareVersion)
        {
            this.devicePath = devicePath;
            FirmwareVersion = firmwareVersion;
        }

        public int FirmwareVersion { get; }

        /// <summary>Writes throw IOException while set, as with a pulled cable.</summary>
        public bool FailWrites { get; set; }

        /// <summary>Every output report received, in order.</summary>
        public byte[][] Reports
        {
            get { lock (sync) return reports.ToArray(); }
        }

        /// <summary>The needle values received, in order.</summary>
        public ushort[] NeedleValues => ValuesOf(0x04);

        /// <summary>The last relay state set, or null when none was.</summary>
        public bool? RelayOn
        {
            get
            {
                var relay = ValuesOf(0x02);
                return relay.Length == 0 ? (bool?)null : relay[relay.Length - 1] == 1;
            }
        }

        public override string DevicePath => devicePath;
        public override int VendorID => 0x04D8;
        public override int ProductID => 0x0102;
        public override int ReleaseNumberBcd => 0x0100;
        public override string GetFileSystemName() => devicePath;
        public override int GetMaxInputReportLength() => ReportLength;
        public override int GetMaxOutputReportLength() => ReportLength;
        public override int GetMaxFeatureReportLength() => 0;

        // Opens with no system-wide access lock, which HidSharp keeps for real devices.
        protected override DeviceStream OpenDeviceAndRestrictAccess(OpenConfiguration openConfig) => OpenDeviceDirectly(openConfig);

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new Stream(this);

        private ushort[] ValuesOf(byte command)
        {
            lock (sync) return reports.Where(r => r[1] == command).Select(r => (ushort)(r[2] | r[3] << 8)).ToArray();
        }

        /// <summary>The firmware's side of one open stream.</summary>
        private sealed class Stream : HidStream
        {
            private readonly RevBurnerStandIn unit;
            private readonly Queue<byte[]> input = new Queue<byte[]>();

            public Stream(RevBurnerStandIn unit) : base(unit)
            {
                this.unit = unit;
            }

            public override int ReadTimeout { get; set; } = 3000;
            public override int WriteTimeout { get; set; } = 3000;

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (input)
                {
                    var deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
                    while (input.Count == 0)
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(input, left)) throw new TimeoutException("No input report arrived.");
                    }
                    var report = input.Dequeue();
                    var length = Math.Min(count, report.Length);
                    Array.Copy(report, 0, buffer, offset, length);
                    return length;
                }
            }

            /// <summary>An output report is [0, command, value low byte, value high byte].</summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (unit.FailWrites) throw new IOException("The device is not connected.");
                var report = new byte[Math.Max(count, 4)];
                Array.Copy(buffer, offset, report, 0, count);
                lock (unit.sync) unit.reports.Add(report);

                // The version query is answered on an input report echoing the command.
                if (report[1] == 0x01 && unit.FirmwareVersion >= 0)
                {
                    var reply = new byte[ReportLength];
                    reply[1] = 0x01;
                    reply[2] = (byte)unit.FirmwareVersion;
                    lock (input)
                    {
                        input.Enqueue(reply);
                        Monitor.PulseAll(input);
                    }
                }
            }

            public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    /// <summary>The units plugged into this machine, as HidSharp lists them.</summary>
    public sealed class StandInDeviceList : DeviceList
    {
        private readonly List<Device> devices = new List<Device>();

        /// <summary>Installs a new, empty list as HidSharp's DeviceList.Local, whose setter is not public.</summary>
        public static StandInDeviceList Install()
        {
            var list = new StandInDeviceList();
            typeof(DeviceList).GetProperty(nameof(Local)).SetValue(null, list);
            return list;
        }

        public override bool AreDriversBeingInstalled => false;

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (devices) return devices.ToArray();
        }

        public void Plug(RevBurnerStandIn unit)
        {
            lock (devices) devices.Add(unit);
            RaiseChanged();
        }

        public void Unplug(RevBurnerStandIn unit)
        {
            lock (devices) devices.Remove(unit);
            RaiseChanged();
        }
    }
}
