// Does the game's part: starts the game with the mod folder (the repo root) and kills a pawn
// through the two game methods that the mod patches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using Verse;

if (args.Length < 3)
{
  Console.Error.WriteLine("usage: dotnet run --project example -- <victim age> <victim faction> <killer faction> [precept]");
  return 1;
}
Host.Start(Host.ModFolder());
var precepts = args.Skip(3).Take(1).ToArray();
foreach (var precept in precepts.Where(p => !Host.Precepts.ContainsKey(p)))
{
  Console.Error.WriteLine("Unknown precept: " + precept);
  return 1;
}
var (mood, opinion) = Host.Kill(int.Parse(args[0]), args[1], args[2], precepts);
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

  // The PreceptDefs loaded from the mod's Defs, by defName.
  public static readonly Dictionary<string, PreceptDef> Precepts = new();

  // As the game does at start-up: the expansions are active, the mod's assemblies and defs are
  // loaded, the fields of its [DefOf] classes are filled by name, then the static constructors of
  // its [StaticConstructorOnStartup] classes run.
  public static void Start(string modFolder)
  {
    ModsConfig.BiotechActive = ModsConfig.IdeologyActive = true;
    var types = Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll")
      .SelectMany(file => Assembly.LoadFrom(file).GetTypes()).ToList();
    foreach (var file in Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml"))
      foreach (var name in XDocument.Load(file).Root.Elements("PreceptDef").Select(def => (string)def.Element("defName")))
        Precepts[name] = new PreceptDef { defName = name };
    foreach (var field in types.Where(type => type.IsDefined(typeof(DefOfAttribute))).SelectMany(type => type.GetFields()))
      if (Precepts.TryGetValue(field.Name, out var def)) field.SetValue(null, def);
    foreach (var type in types.Where(type => type.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
      RuntimeHelpers.RunClassConstructor(type.TypeHandle);
  }

  // The killer has an ideoligion holding the given precepts, or none without them. Returns the mood
  // thoughts given for the victim's death and the opinion penalties on the killer.
  public static (List<string> Mood, ICollection<string> Opinion) Kill(int victimAge, string victimFaction, string killerFaction, params string[] precepts)
  {
    var victim = new Pawn { faction = victimFaction };
    victim.ageTracker.AgeBiologicalYears = victimAge;
    var killer = new Pawn { faction = killerFaction };
    if (precepts.Length > 0) killer.Ideo = new Ideo { precepts = precepts.Select(name => Precepts[name]).ToList() };
    var mood = new List<string>();
    PawnDiedOrDownedThoughtsUtility.AppendThoughts_ForHumanlike(victim, killer, mood);
    TaleUtility.Notify_PawnDied(victim, killer);
    return (mood, killer.opinionPenalties.Values);
  }
}
