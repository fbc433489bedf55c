/*
 * Checks that SimDashCalibrationFile reads a small hand-written tachometer XML and that saving and
 * reloading it keeps every field. The round trip runs entirely through MemoryStreams, so no file
 * touches the disk.
 */
using System.IO;
using System.Linq;
using System.Text;
using SimHubRevBurner;
using Xunit;

namespace SimHubRevBurner.Tests
{
    public class CalibrationFileTests
    {
        /// <summary>
        /// Two SettingsItem entries check both order and all three fields. The second entry pairs
        /// TimerValue 43035 with Ppm 0, so the assertions show both numbers load exactly as
        /// written.
        /// </summary>
        private const string Xml =
            "<?xml version=\"1.0\"?>\n" +
            "<TachometerSettings>\n" +
            "  <SettingValues>\n" +
            "    <SettingsItem><Value>3</Value><TimerValue>18661</TimerValue><Ppm>480</Ppm></SettingsItem>\n" +
            "    <SettingsItem><Value>5</Value><TimerValue>43035</TimerValue><Ppm>0</Ppm></SettingsItem>\n" +
            "  </SettingValues>\n" +
            "  <MaxDisplayValue>9000</MaxDisplayValue>\n" +
            "</TachometerSettings>\n";

        [Fact]
        public void AHandWrittenFileLoadsAndSavesBackTheSame()
        {
            var file = SimDashCalibrationFile.Load(new MemoryStream(Encoding.UTF8.GetBytes(Xml)));

            Assert.Equal(9000, file.MaxDisplayValue);
            Assert.Equal(new byte[] { 3, 5 }, file.SettingValues.Select(i => i.Value));
            Assert.Equal(new ushort[] { 18661, 43035 }, file.SettingValues.Select(i => i.TimerValue));
            Assert.Equal(new ushort[] { 480, 0 }, file.SettingValues.Select(i => i.Ppm));

            var stream = new MemoryStream();
            file.Save(stream);
            // Writing leaves the stream positioned at its end, so it must be rewound before Load
            // can read it back.
            stream.Position = 0;
            var again = SimDashCalibrationFile.Load(stream);

            Assert.Equal(file.MaxDisplayValue, again.MaxDisplayValue);
            Assert.Equal(file.SettingValues.Select(i => (i.Value, i.TimerValue, i.Ppm)), again.SettingValues.Select(i => (i.Value, i.TimerValue, i.Ppm)));
        }
    }
}
