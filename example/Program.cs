/*
 * Starts one renderer per display key, then gives the plug-in the manager and calls Init, so the
 * renderers already exist when the plug-in starts. It then drives DataUpdate in a timed loop with
 * one GameData. Afterwards it prints what the manager holds and the plug-in's status strings. It
 * ends the plug-in before disposing the renderers, the reverse of the start order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GameReaderCommon;
using log4net.Config;
using SimHub;
using SimHub.Plugins;
using Syvatia.Plugin;

namespace Syvatia.Plugin.Example
{
    /// <summary>
    /// Plays the host: starts the plug-in, calls DataUpdate at 60 Hz for the seconds given, prints
    /// the published and status properties, and ends the plug-in. The host's dashboard renderer
    /// runs for every display key the plug-in uses.
    /// </summary>
    internal static class Program
    {
        private const int DataUpdateRateHz = 60;

        /// <summary>
        /// CSD X, CSD Nano, 310 APEX, 300 GT, HyperPole, MAX 01R and 290 GPX.
        /// </summary>
        private static readonly string[] DisplayKeys =
        {
            "d1d5be82-1d3b-4834-89ed-39de77ec9d97",
            "7c5137c9-311a-4d2a-87d6-52c1eb9eeea9",
            "b5ecea3a-5fbf-4b81-89fe-927ac3a9cce7",
            "1805f2c0-57de-4a72-a2c5-81a0624f83d4",
            "3f0c9a54-6d1e-4b8a-9c27-5e41d0b7a8f3",
            "8b2e61d7-0f43-4c9e-a5d8-2c7f19e6b034",
            "c5d7f2a1-94b6-4e03-8f5a-6b1e3d9c0a72",
        };

        private static int Main(string[] args)
        {
            // With no argument the run lasts 5 seconds; a non-numeric argument makes int.Parse
            // throw before any renderer starts.
            int seconds = args.Length > 0 ? int.Parse(args[0]) : 5;
            // Configures log4net with its default console appender.
            BasicConfigurator.Configure();

            List<DashMmfRenderer> renderers = new List<DashMmfRenderer>();
            foreach (string key in DisplayKeys)
            {
                DashMmfRenderer renderer = new DashMmfRenderer(key);
                renderer.Start();
                renderers.Add(renderer);
            }

            PluginManager pluginManager = new PluginManager();
            SyvatiaPlugin plugin = new SyvatiaPlugin();
            plugin.PluginManager = pluginManager;
            plugin.Init(pluginManager);

            GameData data = new GameData();
            Stopwatch clock = Stopwatch.StartNew();
            // Each pass sleeps a whole 16 ms (1000 / 60 in integer division) on top of the
            // DataUpdate time. A 5 second run therefore makes at most about 312 calls (5000 / 16).
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // No game reader fills data here, so the plug-in sees the same GameData instance
                // on every pass.
                plugin.DataUpdate(pluginManager, ref data);
                Thread.Sleep(1000 / DataUpdateRateHz);
            }

            Console.WriteLine("Published properties:");
            foreach (KeyValuePair<string, object> property in pluginManager.GetProperties())
            {
                Console.WriteLine("  " + property.Key + " = " + property.Value);
            }

            Console.WriteLine("Status properties:");
            // These lines print whatever string each status property holds at the end of the run.
            PrintStatus("Max01Status", plugin.Max01Status);
            PrintStatus("Max01V2GeneralStatus", plugin.Max01V2GeneralStatus);
            PrintStatus("Gp290V2GeneralStatus", plugin.Gp290V2GeneralStatus);
            PrintStatus("Gt300Status", plugin.Gt300Status);
            PrintStatus("Gp290Status", plugin.Gp290Status);
            PrintStatus("Pw1Status", plugin.Pw1Status);
            PrintStatus("Apex310Status", plugin.Apex310Status);
            PrintStatus("HaoStatus", plugin.HaoStatus);
            PrintStatus("CsdStatus", plugin.CsdStatus);
            PrintStatus("Wheel280FrStatus", plugin.Wheel280FrStatus);
            PrintStatus("ChsStatus", plugin.ChsStatus);
            PrintStatus("CsdNanoGeneralStatus", plugin.CsdNanoGeneralStatus);
            PrintStatus("CsdWideGeneralStatus", plugin.CsdWideGeneralStatus);
            PrintStatus("HyperPoleStatus", plugin.HyperPoleStatus);
            PrintStatus("Max01V2Status", plugin.Max01V2Status);
            PrintStatus("Gp290V2Status", plugin.Gp290V2Status);
            PrintStatus("CsdNanoStatus", plugin.CsdNanoStatus);
            PrintStatus("Apex310MmfStatus", plugin.Apex310MmfStatus);
            PrintStatus("Gt300MmfStatus", plugin.Gt300MmfStatus);
            PrintStatus("CsdWideStatus", plugin.CsdWideStatus);
            PrintStatus("CsdV2Status", plugin.CsdV2Status);

            // As the host does, a failure in End is logged, not passed on.
            try
            {
                plugin.End(pluginManager);
            }
            catch (Exception ex)
            {
                Logging.Current.Error("Syvatia Plugin End failed: " + ex.Message);
            }
            // Renderers are disposed only after End has returned or failed.
            foreach (DashMmfRenderer renderer in renderers)
            {
                renderer.Dispose();
            }
            // Main returns 0 only when it gets this far. An exception from Init or DataUpdate is
            // not caught, so it ends Main early and the renderers are never disposed.
            return 0;
        }

        private static void PrintStatus(string name, string value)
        {
            Console.WriteLine("  " + name + " = " + value);
        }
    }
}
