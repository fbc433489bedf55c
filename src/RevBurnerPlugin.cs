/*
 * SimHub plugin that drives the rev counter adapter. Init loads and normalizes settings, builds
 * the RPM curve and starts the device manager. Each DataUpdate maps the game RPM through the
 * current curve and queues the rate on the connected device. While the game is not running or
 * output is disabled, it queues a single zero instead. Calibration mode stops game output so a
 * test rate can be held. Settings and point edits rebuild the curve, and device events update
 * Status on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using SimHub.Logging;
using SimHub.Plugins;

namespace SimHubRevBurner
{
    [PluginDescription("Drives the Rev Burner USB rev counter adapter (analog tachometer needle)")]
    [PluginAuthor("Calridor.com")]
    [PluginName("Rev Burner")]
    public class RevBurnerPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        private const string SettingsKey = "RevBurnerSettings";

        public PluginManager PluginManager { get; set; }
        public RevBurnerSettings Settings { get; private set; }
        public RevBurnerStatus Status { get; } = new RevBurnerStatus();
        public ImageSource PictureIcon => CreateIcon();
        public string LeftMenuTitle => "Rev Burner";

        private RevBurnerDeviceManager deviceManager;
        /// <summary>
        /// Settings handlers replace this curve while DataUpdate reads it on the data thread.
        /// </summary>
        private volatile RevBurnerCurve curve;
        /// <summary>
        /// True once the idle zero has been queued, so idle frames do not queue it again. It is
        /// cleared whenever output must start fresh.
        /// </summary>
        private bool outputStopped;

        public void Init(PluginManager pluginManager)
        {
            Current.Info("Rev Burner plugin starting");

            Settings = this.ReadCommonSettings(SettingsKey, RevBurnerSettings.CreateDefault);
            // Normalizing comes before AttachSettings because the curve is built from the
            // normalized points.
            Settings.Normalize();

            AttachSettings();
            Status.PropertyChanged += OnStatusChanged;

            deviceManager = new RevBurnerDeviceManager();
            deviceManager.DeviceConnected += OnDeviceConnected;
            deviceManager.DeviceDisconnected += OnDeviceDisconnected;
            deviceManager.Start();
        }

        public void End(PluginManager pluginManager)
        {
            SaveSettings();
            deviceManager?.Dispose();
            deviceManager = null;
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new RevBurnerSettingsControl(this);
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            var device = deviceManager?.Device;
            // In calibration mode the test rate from SendTestPpm is left in place.
            if (device == null || Status.CalibrationMode) return;

            if (!data.GameRunning || data.NewData == null || !Settings.Enabled)
            {
                if (!outputStopped)
                {
                    Send(device, 0);
                    outputStopped = true;
                }
                return;
            }

            outputStopped = false;
            // Runs every update. Repeats of an unchanged rate are filtered out later by the
            // device's writer.
            Send(device, curve.PpmForRpm(data.NewData.Rpms));
        }

        public void SaveSettings()
        {
            if (Settings != null)
            {
                this.SaveCommonSettings(SettingsKey, Settings);
            }
        }

        /// <summary>Replaces the whole calibration, e.g. after loading SimDashTachometer settings.</summary>
        public void ReplaceCalibration(int maxRpm, List<RevBurnerCalibrationPoint> points)
        {
            // Handlers come off the old points before the list is swapped, so edits to those
            // points no longer rebuild the curve.
            DetachPoints();
            Settings.MaxRpm = maxRpm;
            Settings.Points = points;
            Settings.Normalize();
            AttachSettings();
            SaveSettings();
        }

        public void SendTestPpm(int ppm)
        {
            // Setting this raises OnStatusChanged, which queues a zero. The test rate queued next
            // replaces it, because the device keeps only the latest pending rate.
            Status.CalibrationMode = true;
            var device = deviceManager?.Device;
            // The value is clamped to 0..65535 before the cast, so -5 becomes 0 and 70000 becomes
            // 65535 instead of wrapping.
            if (device != null) Send(device, (ushort)Math.Max(0, Math.Min(ushort.MaxValue, ppm)));
        }

        private void OnStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RevBurnerStatus.CalibrationMode)) return;
            // Each switch into or out of calibration mode queues a zero and clears outputStopped.
            // After leaving, game output or the idle zero resumes normally.
            outputStopped = false;
            var device = deviceManager?.Device;
            if (device != null) Send(device, 0);
        }

        private void Send(RevBurnerDevice device, ushort ppm)
        {
            device.QueuePpm(ppm);
        }

        private void AttachSettings()
        {
            // Removing the handler before adding it keeps a single subscription when this is
            // called again.
            Settings.PropertyChanged -= OnSettingsChanged;
            Settings.PropertyChanged += OnSettingsChanged;
            foreach (var point in Settings.Points)
            {
                point.PropertyChanged += OnPointChanged;
            }
            RebuildCurve();
        }

        private void DetachPoints()
        {
            foreach (var point in Settings.Points)
            {
                point.PropertyChanged -= OnPointChanged;
            }
        }

        private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any settings property, MaxRpm included, rebuilds the curve. Only a change to Enabled
            // also resets the idle flag.
            RebuildCurve();
            if (e.PropertyName == nameof(RevBurnerSettings.Enabled))
            {
                outputStopped = false;
            }
        }

        private void OnPointChanged(object sender, PropertyChangedEventArgs e)
        {
            // The Rpm values that RebuildCurve writes do not pass this filter, so they do not
            // start another rebuild.
            if (e.PropertyName == nameof(RevBurnerCalibrationPoint.Ppm))
            {
                RebuildCurve();
            }
        }

        private void RebuildCurve()
        {
            foreach (var point in Settings.Points)
            {
                // Example: 50% of a MaxRpm of 8000 gives 4000.
                point.Rpm = (int)Math.Round(point.Percent / 100.0 * Settings.MaxRpm);
            }
            curve = new RevBurnerCurve(Settings);
            // The curve is built even when the points are not ascending. Status only reports that.
            Status.CalibrationValid = Settings.IsAscending;
        }

        private void OnDeviceConnected(RevBurnerDevice device)
        {
            // The relay and the zero rate are queued only for matching firmware, because the
            // writer would drop them otherwise.
            if (device.FirmwareOk)
            {
                device.QueueRelay(true);
                device.QueuePpm(0);
            }
            outputStopped = false;
            RunOnUi(() =>
            {
                Status.FirmwareVersion = device.FirmwareVersion;
                Status.IsConnected = true;
            });
        }

        private void OnDeviceDisconnected(RevBurnerDevice device)
        {
            RunOnUi(() =>
            {
                Status.IsConnected = false;
                Status.CalibrationMode = false;
            });
        }

        private static void RunOnUi(Action action)
        {
            // The action runs inline when there is no WPF application or when already on its
            // thread. Otherwise it is posted without waiting.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }

        private static ImageSource CreateIcon()
        {
            var arc = Geometry.Parse("M3,17 A9,9 0 1 1 21,17");
            var needle = Geometry.Parse("M12,15 L18,7");
            var stroke = new Pen(Brushes.White, 2.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            var icon = new DrawingImage(new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))),
                    new GeometryDrawing(null, stroke, arc),
                    new GeometryDrawing(null, stroke, needle),
                    new GeometryDrawing(Brushes.White, null, new EllipseGeometry(new Point(12, 15), 2, 2)),
                },
            });
            // Freezing makes the drawing unchangeable and usable from other threads. A new icon is
            // built on each PictureIcon access.
            icon.Freeze();
            return icon;
        }
    }
}
