// The stand-in game's start: loads the mod from its folder (by default src/'s build output), with the
// data path given (by default the game's own), then runs typed commands from standard input, one a line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Config;
using Vintagestory.Common;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
string modFolder = args.Length > 0 ? args[0]
    : Assembly.GetEntryAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
if (args.Length > 1) GamePaths.DataPath = args[1];

var world = new GameWorld(Console.Out);
world.Load(modFolder);
while (Console.ReadLine() is string line && world.Execute(line)) { }
world.Quit();
