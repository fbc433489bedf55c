/*
 * Turns an engine RPM into a pulse rate by linear interpolation between calibration points, which
 * are sorted by their percent of the maximum RPM.
 */
using System.Linq;

namespace SimHubRevBurner
{
    /// <summary>
    /// RPM to PPM mapping built from the calibration. Immutable - the plugin
    /// thread reads the instance through a volatile reference.
    /// </summary>
    internal sealed class RevBurnerCurve
    {
        private readonly int maxRpm;
        private readonly int[] permille;
        private readonly int[] ppms;

        public RevBurnerCurve(RevBurnerSettings settings)
        {
            maxRpm = settings.MaxRpm;
            var sorted = settings.Points.OrderBy(p => p.Percent).ToArray();
            // Percent is scaled to thousandths so that lookups can use integer comparisons, e.g.
            // 45% becomes 450.
            permille = sorted.Select(p => p.Percent * 10).ToArray();
            ppms = sorted.Select(p => p.Ppm).ToArray();
        }

        public ushort PpmForRpm(double rpm)
        {
            if (rpm <= 0 || maxRpm <= 0 || permille.Length == 0) return 0;
            // RPM becomes thousandths of the maximum, capped at 1000. For example, 4500 of 9000
            // gives 500, and an over-rev gives 1000.
            var target = (int)System.Math.Min(1000, rpm * 1000.0 / maxRpm);

            // Below the first point the output is zero, not the first point's rate.
            if (target < permille[0]) return 0;

            for (var i = 1; i < permille.Length; i++)
            {
                if (target < permille[i])
                {
                    // Example: with points at permille 400 (rate 100) and 600 (rate 300), target
                    // 500 gives fraction 0.5 and rate 200.
                    var fraction = (double)(target - permille[i - 1]) / (permille[i] - permille[i - 1]);
                    return (ushort)System.Math.Round(ppms[i - 1] + fraction * (ppms[i] - ppms[i - 1]));
                }
            }
            // At or above the last point, the last point's rate holds.
            return (ushort)ppms[ppms.Length - 1];
        }
    }
}
