// Does BepInEx's part as host: points Paths at a game folder laid out as Valheim's,
// runs the preloader patcher's Finish, then starts the chainloader.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ValheimThreeCompatibility;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 1;
}

string game = Path.GetFullPath(args[0]);
Paths.ManagedPath = Path.Combine(game, "valheim_Data", "Managed");
Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
Paths.CachePath = Path.Combine(game, "BepInEx", "cache");

Loader.Finish();
Chainloader.Start();
return 0;
