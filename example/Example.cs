// The game's part, played by the stand-ins: loads a world file with the add-ons it names, loads
// Program as BepInEx would, types each command, prints the log and saves the world back.
using System;
using System.Reflection;
using UnityEngine;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- WORLD COMMAND...");
    return 2;
}
Game.Load(args[0], typeof(PassiveTree.PathOfValheiman).Assembly, typeof(OdinsHollow.OdinsHollowPlugin).Assembly);
Game.LoadPlugins(Assembly.Load("Program"));
foreach (var command in args[1..]) Game.Type(command);
ZNet.instance.Save();
foreach (var line in Debug.Lines) Console.WriteLine(line);
return 0;
