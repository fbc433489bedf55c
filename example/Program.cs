// Does what the SimHub host does with the Rev Burner plug-in, and no more: Init, the settings page
// in a window under the plug-in's menu title and icon, game data many times a second, End on close.
using System;
using System.Windows;
using System.Windows.Threading;
using DeviceStandIn;
using GameReaderCommon;
using SimHub.Plugins;
using SimHubRevBurner;

namespace RevBurnerExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // No adapter needs to be plugged in: a firmware-3 stand-in takes its place.
            StandInDeviceList.Install().Plug(new RevBurnerStandIn("example-rev-burner", 3));

            // Created first, so the plug-in marshals its status to this dispatcher.
            var app = new Application();
            var pluginManager = new PluginManager();
            var plugin = new RevBurnerPlugin { PluginManager = pluginManager };
            plugin.Init(pluginManager);

            var window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Icon = plugin.PictureIcon,
                Content = plugin.GetWPFSettingsControl(pluginManager),
                Width = 800,
                Height = 700,
            };

            // A running game whose RPM sweeps from 0 to the max RPM and back every 8 seconds.
            var data = new GameData { GameRunning = true, NewData = new StatusData() };
            var started = DateTime.UtcNow;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (s, e) =>
            {
                var phase = (DateTime.UtcNow - started).TotalSeconds % 8 / 4;
                data.NewData.Rpms = (phase < 1 ? phase : 2 - phase) * plugin.Settings.MaxRpm;
                plugin.DataUpdate(pluginManager, ref data);
            };
            window.Closed += (s, e) =>
            {
                timer.Stop();
                plugin.End(pluginManager);
            };
            timer.Start();
            app.Run(window);
        }
    }
}
