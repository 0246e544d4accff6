// Does the game's part: starts the game with the mod folder (the repo root) and kills a pawn
// through the two game methods that the mod patches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

if (args.Length < 3)
{
  Console.Error.WriteLine("usage: dotnet run --project example -- <victim age> <victim faction> <killer faction>");
  return 1;
}
Host.Start(Host.ModFolder());
var (mood, opinion) = Host.Kill(int.Parse(args[0]), args[1], args[2]);
Console.WriteLine("Mood: " + string.Join(", ", mood));
Console.WriteLine("Opinion: " + string.Join(", ", opinion));
return 0;

public static class Host
{
  // The example and the tests run from their bin/ below the mod folder.
  public static string ModFolder()
  {
    var dir = new DirectoryInfo(AppContext.BaseDirectory);
    while (!Directory.Exists(Path.Combine(dir.FullName, "Assemblies"))) dir = dir.Parent;
    return dir.FullName;
  }

  // As the game does at start-up: the expansions are active, the mod's assemblies are loaded, then
  // the static constructors of their [StaticConstructorOnStartup] classes run.
  public static void Start(string modFolder)
  {
    ModsConfig.BiotechActive = ModsConfig.IdeologyActive = true;
    foreach (var file in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll"))
      foreach (var type in Assembly.LoadFrom(file).GetTypes())
        if (type.IsDefined(typeof(StaticConstructorOnStartupAttribute)))
          RuntimeHelpers.RunClassConstructor(type.TypeHandle);
  }

  // Returns the mood thoughts given for the victim's death and the opinion penalties on the killer.
  public static (List<string> Mood, ICollection<string> Opinion) Kill(int victimAge, string victimFaction, string killerFaction)
  {
    var victim = new Pawn { faction = victimFaction };
    victim.ageTracker.AgeBiologicalYears = victimAge;
    var killer = new Pawn { faction = killerFaction };
    var mood = new List<string>();
    PawnDiedOrDownedThoughtsUtility.AppendThoughts_ForHumanlike(victim, killer, mood);
    TaleUtility.Notify_PawnDied(victim, killer);
    return (mood, killer.opinionPenalties.Values);
  }
}
