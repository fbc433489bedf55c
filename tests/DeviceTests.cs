/*
 * Drives RevBurnerDeviceManager against RevBurnerStandIn units plugged into a StandInDeviceList,
 * covering connection, firmware gating, needle and relay writes, and recovery after an unplug or a
 * failed write. Each test gets a fresh list, manager and pair of events. The manager's
 * DeviceConnected and DeviceDisconnected handlers set those events so the test thread can block on
 * them. WaitUntil polls the units' recorded state for effects that raise no event. Dispose ends
 * every test by disposing the manager.
 */
using System;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using SimHubRevBurner;
using Xunit;

namespace SimHubRevBurner.Tests
{
    /// <summary>Tests that plug stand-in units into HidSharp's one device list; they never run at once.</summary>
    [CollectionDefinition("Device")]
    public class DeviceCollection
    {
    }

    [Collection("Device")]
    public sealed class DeviceTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait, so a test fails instead of hanging when the manager never
        /// reacts.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly StandInDeviceList list = StandInDeviceList.Install();
        private readonly RevBurnerDeviceManager manager = new RevBurnerDeviceManager();
        /// <summary>
        /// Auto-reset, so each WaitOne consumes one signal. A later wait therefore passes only on a
        /// new connect or disconnect.
        /// </summary>
        private readonly AutoResetEvent connected = new AutoResetEvent(false);
        private readonly AutoResetEvent disconnected = new AutoResetEvent(false);

        public DeviceTests()
        {
            manager.DeviceConnected += d => connected.Set();
            manager.DeviceDisconnected += d => disconnected.Set();
        }

        public void Dispose()
        {
            manager.Dispose();
        }

        /// <summary>Plugs the units, starts the manager and waits for it to connect one.</summary>
        internal RevBurnerDevice Connect(params RevBurnerStandIn[] units)
        {
            // Units are plugged before Start so the manager's first scan already sees them. The
            // returned Device is whichever unit the manager chose.
            foreach (var unit in units) list.Plug(unit);
            manager.Start();
            Assert.True(connected.WaitOne(Timeout), "no device connected");
            return manager.Device;
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms and fails through Assert once five seconds pass without the
            // condition holding.
            var deadline = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void AFirmware3UnitIsConnectedDrivenAndLeftAtZero()
        {
            var unit = new RevBurnerStandIn("/dev/hidraw0", 3);
            var device = Connect(unit);

            Assert.Equal(3, device.FirmwareVersion);
            // Byte 1 of the first report equals CmdReadVersion, so the version query is the first
            // thing sent to the unit.
            Assert.Equal(RevBurnerProtocol.CmdReadVersion, unit.Reports[0][1]);

            // What the plug-in queues on connect.
            device.QueueRelay(true);
            device.QueuePpm(0);
            // Waits for both queued writes, because the writer applies them after the calls
            // return.
            WaitUntil(() => unit.RelayOn == true && unit.NeedleValues.Length == 1);
            Assert.Equal(0, unit.NeedleValues[0]);

            device.QueuePpm(1000);
            WaitUntil(() => unit.NeedleValues.Length == 2);

            // The assertions that follow have no wait, so by the time Dispose returns it has
            // already driven the needle to 0 and switched the relay off.
            manager.Dispose();
            Assert.Equal(0, unit.NeedleValues.Last());
            Assert.False(unit.RelayOn);
        }

        [Fact]
        public void GameRpmReachesTheNeedleAsItsTimerValue()
        {
            // The curve as the plug-in builds it from the default settings.
            var settings = RevBurnerSettings.CreateDefault();
            // With the default settings, 1800 rpm lies halfway between points 4 and 5. The curve
            // therefore gives the rounded mean of their Ppm values, which shows it interpolates
            // linearly between points.
            var ppm = new RevBurnerCurve(settings).PpmForRpm(1800);
            Assert.Equal(Math.Round((settings.Points[4].Ppm + settings.Points[5].Ppm) / 2.0), ppm);

            var unit = new RevBurnerStandIn("/dev/hidraw0", 3);
            var device = Connect(unit);
            device.QueuePpm(ppm);
            WaitUntil(() => unit.NeedleValues.Length == 1);
            Assert.Equal(RevBurnerProtocol.PpmToTimer(ppm), unit.NeedleValues[0]);

            device.QueuePpm(1000);
            WaitUntil(() => unit.NeedleValues.Length == 2);
            Assert.Equal(new byte[] { 0x04, 0x1B, 0xA8 }, unit.Reports.Last().Skip(1).Take(3));

            // A repeat is skipped; the relay queued after it shows the writer has passed it.
            device.QueuePpm(1000);
            device.QueueRelay(false);
            WaitUntil(() => unit.RelayOn == false);
            Assert.Equal(2, unit.NeedleValues.Length);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(-1)]
        public void OtherFirmwareConnectsButIsNeverWritten(int firmware)
        {
            var unit = new RevBurnerStandIn("/dev/hidraw0", firmware);
            var device = Connect(unit);

            // -1 is the value reported when the unit never answered the version query, as
            // StatusTests also shows.
            Assert.Equal(firmware, device.FirmwareVersion);
            Assert.False(device.FirmwareOk);
            var queries = unit.Reports.Length;

            device.QueueRelay(true);
            device.QueuePpm(1000);
            // Nothing to wait for: the writer drops these, so give it time to have done so.
            Thread.Sleep(300);
            manager.Dispose();

            // Only the connect-time version queries ever reached the unit; the queued relay and
            // needle writes were dropped.
            Assert.Equal(queries, unit.Reports.Length);
            Assert.All(unit.Reports, r => Assert.Equal(RevBurnerProtocol.CmdReadVersion, r[1]));
        }

        [Fact]
        public void AnUnpluggedUnitIsDroppedAndReconnectedWhenPluggedAgain()
        {
            var unit = new RevBurnerStandIn("/dev/hidraw0", 3);
            Connect(unit);

            list.Unplug(unit);
            Assert.True(disconnected.WaitOne(Timeout));
            Assert.Null(manager.Device);

            list.Plug(unit);
            // Connect already consumed the first connected signal, so this wait passes only on a
            // real reconnect.
            Assert.True(connected.WaitOne(Timeout));
            Assert.NotNull(manager.Device);
        }

        [Fact]
        public void AFailedWriteDropsTheUnitAndTheRescanReconnectsIt()
        {
            var unit = new RevBurnerStandIn("/dev/hidraw0", 3);
            var device = Connect(unit);

            // Makes the next write throw, which the manager treats as losing the unit.
            unit.FailWrites = true;
            device.QueuePpm(1000);
            Assert.True(disconnected.WaitOne(Timeout));
            Assert.Null(manager.Device);

            // No list change: only the rescan after the fault finds it again.
            unit.FailWrites = false;
            // Writes work again before this wait, so the rescan's version query succeeds and the
            // unit returns with FirmwareOk set.
            Assert.True(connected.WaitOne(Timeout));
            Assert.True(manager.Device.FirmwareOk);
        }

        [Fact]
        public void OnlyOneOfTwoUnitsIsOpened()
        {
            var first = new RevBurnerStandIn("/dev/hidraw0", 3);
            var second = new RevBurnerStandIn("/dev/hidraw1", 3);
            var device = Connect(first, second);

            Assert.Equal(first.DevicePath, device.DevicePath);
            // The second unit received no report at all, not even a version query, so the manager
            // never opened it.
            Assert.Empty(second.Reports);
        }
    }
}
