// The start: plays BepInEx and the game, reading console lines from standard input (stand-in host, not the game's code).
using System.IO;
using System.Reflection;
using ValheimStandIn;

// The plug-in DLL is built beside the host, where the chainloader looks for it.
GameWorld.Boot(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
string line;
while ((line = System.Console.In.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    System.Console.Out.WriteLine("> " + line.Trim());
    if (!DevConsole.Run(line)) break;
}
GameWorld.Shutdown();
