/*
 * Bindable connection and calibration state for the settings UI. A change to IsConnected or
 * FirmwareVersion also raises notices for the derived properties that have no setters: StatusText,
 * IsUnsupported, ShowSettings and UnsupportedText.
 */
namespace SimHubRevBurner
{
    public class RevBurnerStatus : NotifyBase
    {
        private bool isConnected;
        /// <summary>
        /// -1 means no version has been reported, the same value the device uses when the query
        /// fails.
        /// </summary>
        private int firmwareVersion = -1;
        private bool calibrationMode;
        private bool calibrationValid = true;

        public bool IsConnected
        {
            get => isConnected;
            // Derived notices are raised only when Set reports a real change.
            set { if (Set(ref isConnected, value)) OnStateChanged(); }
        }

        public int FirmwareVersion
        {
            get => firmwareVersion;
            set { if (Set(ref firmwareVersion, value)) OnStateChanged(); }
        }

        /// <summary>
        /// While connected, exactly one of IsUnsupported and ShowSettings is true. Both are false
        /// when disconnected.
        /// </summary>
        public bool IsUnsupported => IsConnected && FirmwareVersion != RevBurnerProtocol.RequiredFirmwareVersion;
        public bool ShowSettings => IsConnected && FirmwareVersion == RevBurnerProtocol.RequiredFirmwareVersion;

        /// <summary>
        /// A negative version means the query got no answer, which gets its own wording.
        /// </summary>
        public string UnsupportedText => FirmwareVersion < 0
            ? "The device did not report its firmware version. It is not supported by this plugin."
            : "Firmware v" + FirmwareVersion + " is not supported by this plugin. Firmware v" + RevBurnerProtocol.RequiredFirmwareVersion + " is required.";

        private void OnStateChanged()
        {
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsUnsupported));
            OnPropertyChanged(nameof(ShowSettings));
            OnPropertyChanged(nameof(UnsupportedText));
        }

        /// <summary>Bypasses game RPM and keeps the device output at the test value.</summary>
        public bool CalibrationMode
        {
            get => calibrationMode;
            set => Set(ref calibrationMode, value);
        }

        public bool CalibrationValid
        {
            get => calibrationValid;
            set => Set(ref calibrationValid, value);
        }

        public string StatusText
        {
            get
            {
                if (!IsConnected) return "Disconnected - plug in the Rev Burner and it will be detected automatically";
                // The not-responding text is checked before the version text, so -1 is never shown
                // as a version number.
                if (FirmwareVersion < 0) return "Connected - firmware not responding";
                return "Connected - firmware v" + FirmwareVersion;
            }
        }
    }
}
