// Boots the stand-in world and loads the plug-in once per run, the way the host does.
using System;
using System.IO;
using ValheimStandIn;
using Xunit;

// The mod keeps static state and Harmony patches are global: no parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimPathfinder.Tests
{
    internal static class TestWorld
    {
        public static string PluginDll => typeof(Plugin).Assembly.Location;
        public static string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, Plugin.PluginGUID + ".cfg");

        public static void Boot()
        {
            if (GameWorld.Booted) { return; }
            // Each run starts from the default settings.
            if (File.Exists(ConfigFile)) { File.Delete(ConfigFile); }
            GameWorld.Boot(PluginDll);
        }

        /// <summary>Runs console lines as the host does and returns what they printed.</summary>
        public static string Run(params string[] lines)
        {
            Boot();
            TextWriter old = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                foreach (string line in lines) { DevConsole.Run(line); }
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return output.ToString();
        }
    }
}
