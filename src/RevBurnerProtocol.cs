using System;

namespace SimHubRevBurner
{
    /// <summary>
    /// Rev Burner USB protocol.
    /// Vendor output reports; output 1 doubles as version query.
    /// </summary>
    internal static class RevBurnerProtocol
    {
        public const int VendorId = 0x04D8;   // Microchip Technology, Inc.
        public const int ProductId = 0x0102;

        public const byte RequiredFirmwareVersion = 3;

        // Output report command values.
        public const byte CmdReadVersion = 0x01;   // host sends zero value, device replies on input report
        public const byte CmdSetRelay = 0x02;      // uint16 LE: 1 = relay on, 0 = relay off
        public const byte CmdSetRpmPpm = 0x04;     // uint16 LE timer value

        // Highest timer value used for the PPM range.
        public const ushort MaxTimerValue = 64900;

        // timer = 65535 - 360 000 000 / (ppm * 16)
        private const int TicksDivider = 16;

        private const decimal TicksPerMinute = 360000000m;

        /// <summary>
        /// Non-positive ppm gives timer 0, which the plugin sends for needle off. Example: 1000 ppm
        /// gives divisor 360000000 / 16000 = 22500, so timer 65535 - 22500 = 43035. Very low rates
        /// that would go below timer 1 return 1.
        /// </summary>
        public static ushort PpmToTimer(int ppm)
        {
            if (ppm <= 0) return 0;
            var divisor = TicksPerMinute / (ppm * TicksDivider);
            if (divisor > 65534) return 1;
            return (ushort)(65535m - divisor);
        }

        /// <summary>
        /// Inverse of PpmToTimer: 43035 gives 360000000 / (22500 * 16) = 1000. The timer is capped
        /// at 65534 so the divisor never reaches zero.
        /// </summary>
        public static int TimerToPpm(ushort timer)
        {
            if (timer == 0) return 0;
            return (int)(TicksPerMinute / ((65535 - Math.Min(timer, (ushort)65534)) * TicksDivider));
        }

        /// <summary>
        /// With integer truncation these come to 343 (timer 1) and 35433 (timer 64900).
        /// </summary>
        public static readonly int MinPpm = TimerToPpm(1);
        public static readonly int MaxPpm = TimerToPpm(MaxTimerValue);
    }
}
