/*
 * Checks the rpm-to-ppm curve built from the default settings and the fixed conversions and limits
 * in RevBurnerProtocol.
 */
using SimHubRevBurner;
using Xunit;

namespace SimHubRevBurner.Tests
{
    public class NeedleTests
    {
        [Fact]
        public void TheCurveIsZeroBelowTheFirstPointAndCappedAboveMaxRpm()
        {
            var settings = RevBurnerSettings.CreateDefault();
            var curve = new RevBurnerCurve(settings);

            Assert.Equal(0, curve.PpmForRpm(0));
            // 200 of 8000 is 2.5%, below the 3% point.
            Assert.Equal(0, curve.PpmForRpm(200));
            // 9000 rpm is past the default maximum, so the curve returns the last point's Ppm
            // instead of extrapolating.
            Assert.Equal(settings.Points[20].Ppm, curve.PpmForRpm(9000));
        }

        [Fact]
        public void ProtocolConvertsBetweenPpmAndTimer()
        {
            Assert.Equal(43035, RevBurnerProtocol.PpmToTimer(1000));
            Assert.Equal(1000, RevBurnerProtocol.TimerToPpm(43035));
            // Inputs 0 and 1 pass through unchanged even though both are below MinPpm, so this
            // conversion applies no clamping.
            Assert.Equal(0, RevBurnerProtocol.PpmToTimer(0));
            Assert.Equal(1, RevBurnerProtocol.PpmToTimer(1));
            Assert.Equal(343, RevBurnerProtocol.MinPpm);
            Assert.Equal(35433, RevBurnerProtocol.MaxPpm);
        }
    }
}
