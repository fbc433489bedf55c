/*
 * Covers RevBurnerSettings and RevBurnerCalibrationPoint: a JSON round trip through
 * Newtonsoft.Json, repair of the point list by Normalize, and the clamping done by the MaxRpm and
 * Ppm setters. It also checks that IsAscending treats equal neighbours as out of order.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHubRevBurner;
using Xunit;

namespace SimHubRevBurner.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsSurviveARestart()
        {
            var saved = RevBurnerSettings.CreateDefault();
            saved.Enabled = false;
            saved.MaxRpm = 12000;
            saved.Points[3].Ppm = 1234;

            // What the host's settings store writes, then what Init does with it.
            var json = JsonConvert.SerializeObject(saved);
            var loaded = JsonConvert.DeserializeObject<RevBurnerSettings>(json);
            loaded.Normalize();

            Assert.False(loaded.Enabled);
            Assert.Equal(12000, loaded.MaxRpm);
            Assert.Equal(saved.Points.Select(p => p.Ppm), loaded.Points.Select(p => p.Ppm));

            // Nothing marked [JsonIgnore] (IsAscending, Rpm, TimerValue, PercentLabel) is stored.
            var root = JObject.Parse(json);
            // The root must hold exactly these three properties, in this order.
            Assert.Equal(new[] { "Enabled", "MaxRpm", "Points" }, root.Properties().Select(p => p.Name));
            Assert.All(root["Points"], p => Assert.Equal(new[] { "Percent", "Ppm" }, ((JObject)p).Properties().Select(q => q.Name)));
        }

        [Fact]
        public void NormalizeRepairsThePoints()
        {
            // Removes the 10% point, gives the first 20% point a new Ppm, appends a second 20%
            // point, and puts an unknown 7% point at the front.
            var settings = new RevBurnerSettings
            {
                Points = RevBurnerSettings.DefaultPoints().Where(p => p.Percent != 10).ToList(),
            };
            var first20 = settings.Points.Single(p => p.Percent == 20);
            first20.Ppm = 5000;
            settings.Points.Add(new RevBurnerCalibrationPoint { Percent = 20, Ppm = 6000 });
            settings.Points.Insert(0, new RevBurnerCalibrationPoint { Percent = 7, Ppm = 700 });

            settings.Normalize();

            Assert.Equal(RevBurnerSettings.Percentages, settings.Points.Select(p => p.Percent));
            // Normalize keeps the first of the duplicate 20% points (the same object, not a copy),
            // drops the 7% point, and refills the missing 10% slot at index 2 with its default
            // Ppm.
            Assert.Same(first20, settings.Points[4]);
            Assert.Equal(RevBurnerSettings.DefaultPoints()[2].Ppm, settings.Points[2].Ppm);
        }

        [Theory]
        [InlineData(7400, 7000)]
        [InlineData(8500, 8000)]
        [InlineData(0, 1000)]
        [InlineData(25000, 20000)]
        public void MaxRpmRoundsToThousandsWithinLimits(int value, int expected)
        {
            // The setter clamps MaxRpm to between 1000 and 20000 and rounds it to whole thousands.
            // 7400 becomes 7000, and 8500 becomes 8000, so halves do not round up.
            Assert.Equal(expected, new RevBurnerSettings { MaxRpm = value }.MaxRpm);
        }

        [Theory]
        [InlineData(100, 343)]
        [InlineData(40000, 35433)]
        [InlineData(1000, 1000)]
        public void PpmIsClampedToTheDeviceRange(int value, int expected)
        {
            // The setter clamps Ppm to MinPpm..MaxPpm, which is 343..35433.
            Assert.Equal(expected, new RevBurnerCalibrationPoint { Ppm = value }.Ppm);
        }

        [Fact]
        public void EqualNeighboursAreNotAscending()
        {
            var settings = RevBurnerSettings.CreateDefault();
            Assert.True(settings.IsAscending);

            // Making two neighbours equal is enough to clear IsAscending, so the points must rise
            // strictly.
            settings.Points[5].Ppm = settings.Points[4].Ppm;

            Assert.False(settings.IsAscending);
        }
    }
}
