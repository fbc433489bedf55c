/*
 * Settings panel for the calibration. It binds to the plugin, lets the user tune calibration
 * points with sliders and text boxes while sending live test pulses, and imports, exports or
 * resets the whole table as XML. Edits reach the plugin in three ways: SendTestPpm for previews,
 * ReplaceCalibration for swapping the whole table, and SaveSettings on unload. The handlers need
 * the plugin passed to the second constructor, because the parameterless one leaves the plugin
 * field unset.
 */
using Microsoft.Win32;
using SimHub.Plugins.Styles;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SimHubRevBurner
{
    public partial class RevBurnerSettingsControl : UserControl
    {
        public static readonly double SliderMinimum = RevBurnerProtocol.MinPpm;
        public static readonly double SliderMaximum = RevBurnerProtocol.MaxPpm;
        private const string FileFilter = "Rev Burner calibration (*.xml)|*.xml|All files|*.*";
        private readonly RevBurnerPlugin plugin;

        public RevBurnerSettingsControl()
        {
            InitializeComponent();
        }

        public RevBurnerSettingsControl(RevBurnerPlugin plugin) : this()
        {
            this.plugin = plugin;
            DataContext = plugin;
            // Offers 1000 to 20000 RPM in steps of 1000: k=1 gives 1000 and k=20 gives 20000.
            MaxRpmCombo.ItemsSource = Enumerable.Range(1, 20).Select(k => k * 1000).ToList();
            // Leaving the panel ends calibration mode and saves settings, so edits persist without
            // a separate save step.
            Unloaded += (s, e) =>
            {
                plugin.Status.CalibrationMode = false;
                plugin.SaveSettings();
            };
        }

        /// <summary>
        /// Pushes the focused text box's pending text into its binding first, so a typed but
        /// unconfirmed PPM is the value sent; each test button's DataContext is its calibration
        /// point.
        /// </summary>
        private void Test_Click(object sender, RoutedEventArgs e)
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (((FrameworkElement)sender).DataContext is RevBurnerCalibrationPoint point) plugin.SendTestPpm(point.Ppm);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = (Slider)sender;
            // Sends only while the user drags the slider or focuses it with the keyboard, so value
            // changes coming from bindings or imports do not trigger device output.
            if ((slider.IsMouseCaptureWithin || slider.IsKeyboardFocusWithin) && slider.DataContext is RevBurnerCalibrationPoint point) plugin.SendTestPpm(point.Ppm);
        }

        private void PpmBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the typed value at once instead of waiting for focus loss.
            if (e.Key == Key.Return) ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = FileFilter };
            if (dialog.ShowDialog() != true) return;

            SimDashCalibrationFile file;
            try { using (var s = File.OpenRead(dialog.FileName)) file = SimDashCalibrationFile.Load(s); }
            catch (Exception ex) { SimHub.Logging.Current.Warn("Rev Burner: calibration import failed: " + ex.Message); file = null; }

            // A null file covers both a load exception and an empty result; both cases get the
            // same message.
            if (file?.SettingValues == null || file.SettingValues.Length == 0)
            {
                MessageBox.Show("The selected file is not a valid Rev Burner calibration.", "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An entry whose Ppm is 0 gets a PPM derived from its timer value instead.
            var points = file.SettingValues.Select(item => new RevBurnerCalibrationPoint
            {
                Percent = item.Value,
                Ppm = item.Ppm != 0 ? item.Ppm : RevBurnerProtocol.TimerToPpm(item.TimerValue)
            }).ToList();
            // A MaxDisplayValue of 0 keeps the current max RPM.
            var maxRpm = file.MaxDisplayValue > 0 ? file.MaxDisplayValue : plugin.Settings.MaxRpm;
            plugin.ReplaceCalibration(maxRpm, points);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = FileFilter, FileName = "RevBurner.xml" };
            if (dialog.ShowDialog() != true) return;

            // Writes both TimerValue and Ppm, so a reimport uses Ppm directly whenever it is
            // nonzero.
            var file = new SimDashCalibrationFile
            {
                MaxDisplayValue = (ushort)plugin.Settings.MaxRpm,
                SettingValues = plugin.Settings.Points.Select(p => new SimDashCalibrationItem
                {
                    Value = (byte)p.Percent,
                    TimerValue = p.TimerValue,
                    Ppm = (ushort)p.Ppm
                }).ToArray()
            };
            try { using (var s = File.Create(dialog.FileName)) file.Save(s); }
            catch (Exception ex) { MessageBox.Show("Unable to save the file: " + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // The table changes only if the user answers Yes.
            if (MessageBox.Show("Replace the calibration with the default values?", "Rev Burner", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                plugin.ReplaceCalibration(RevBurnerSettings.DefaultMaxRpm, RevBurnerSettings.DefaultPoints());
        }
    }
}
