// Stand-in for the SimHub host's plug-in API: only the members the Rev Burner plug-in uses. The
// real host loads the plug-in, calls these interfaces and keeps the plug-in's settings.
using System;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;

namespace SimHub.Plugins
{
    /// <summary>The host object handed to every plug-in call. Nothing of it is used here.</summary>
    public class PluginManager
    {
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    /// <summary>Called by the host with new game data many times a second.</summary>
    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    /// <summary>A plug-in with its own settings page and menu entry in the host.</summary>
    public interface IWPFSettingsV2 : IPlugin
    {
        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }

        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author)
        {
            Author = author;
        }

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
