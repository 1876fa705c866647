// The stand-in game's start, `Start [DATA_PATH [MOD_FOLDER]]`: loads the mod from its folder (by default
// src/'s build output) with the data path given (by default the game's own), then runs typed commands
// from standard input, one a line.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Config;
using Vintagestory.Common;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
if (args.Length > 0) GamePaths.DataPath = args[0];
string modFolder = args.Length > 1 ? args[1]
    : Assembly.GetEntryAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;

var world = new GameWorld(Console.Out);
world.Load(modFolder);
while (Console.ReadLine() is string line && world.Execute(line)) { }
world.Quit();
