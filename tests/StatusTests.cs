/*
 * Walks one RevBurnerStatus through the disconnected, supported, unsupported and unresponsive
 * firmware states, checking StatusText, ShowSettings, IsUnsupported and UnsupportedText at each
 * step.
 */
using SimHubRevBurner;
using Xunit;

namespace SimHubRevBurner.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StatusFollowsConnectionAndFirmware()
        {
            var status = new RevBurnerStatus();
            Assert.StartsWith("Disconnected", status.StatusText);
            Assert.False(status.ShowSettings);
            Assert.False(status.IsUnsupported);

            // The version is set before IsConnected, and StatusText is read afterwards, so it
            // reflects both values.
            status.FirmwareVersion = 3;
            status.IsConnected = true;
            Assert.Equal("Connected - firmware v3", status.StatusText);
            Assert.True(status.ShowSettings);
            Assert.False(status.IsUnsupported);

            // Connected with firmware 2 hides the settings and marks the unit unsupported; only
            // version 3 shows them here.
            status.FirmwareVersion = 2;
            Assert.Equal("Connected - firmware v2", status.StatusText);
            Assert.False(status.ShowSettings);
            Assert.True(status.IsUnsupported);
            Assert.Contains("Firmware v2 is not supported", status.UnsupportedText);

            // -1 means the unit gave no version, and it gets its own status and unsupported
            // messages.
            status.FirmwareVersion = -1;
            Assert.Equal("Connected - firmware not responding", status.StatusText);
            Assert.True(status.IsUnsupported);
            Assert.Contains("did not report its firmware version", status.UnsupportedText);
        }
    }
}
