using System;
using System.IO;
using SimHub.Plugins;
using Xunit;

// The plug-in keeps its files in the current directory, which every test sets for itself.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvatia.Plugin.Tests
{
    /// <summary>
    /// Plays the host's part around a test, as example/Program.cs does.
    /// </summary>
    internal static class TestHost
    {
        public static string EnterEmptyFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "syvatia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            return folder;
        }

        /// <summary>
        /// End releases the CSD Nano rows through the WPF dispatcher, which Mono lacks; that is
        /// the one exception allowed through.
        /// </summary>
        public static void End(SyvatiaPlugin plugin, PluginManager pluginManager)
        {
            try
            {
                plugin.End(pluginManager);
            }
            catch (FileNotFoundException ex) when (ex.FileName != null && ex.FileName.StartsWith("PresentationFramework"))
            {
            }
        }

        /// <summary>
        /// Polls until the condition holds or the time runs out; returns the last result.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }
    }
}
