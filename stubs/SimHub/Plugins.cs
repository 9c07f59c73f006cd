// Stand-in for the host's plug-in contracts, attributes and icon helper. IWPFSettingsV2 names no
// WPF type, because Mono cannot load a class that implements such an interface member.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameReaderCommon;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettingsV2 : IPlugin
    {
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name)
        {
        }
    }

    public static class PluginExtensions
    {
        /// <summary>
        /// Turns a GDI+ bitmap into a WPF image for the host's menu.
        /// </summary>
        public static ImageSource ToIcon(this IPlugin plugin, Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}

namespace GameReaderCommon
{
    /// <summary>
    /// Stand-in for the host's game data; the plug-in receives it and reads nothing from it.
    /// </summary>
    public class GameData
    {
    }
}
