// Stand-in for the game's assembly, which cannot be had here: only what the mod and the example
// call. The two methods that the mod patches do their work in the shape that its transpilers read.
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Verse
{
  public class StaticConstructorOnStartupAttribute : Attribute { }

  public class MayRequireIdeologyAttribute : Attribute { }

  // The host sets which expansions are active.
  public static class ModsConfig
  {
    public static bool BiotechActive { get; set; }
    public static bool IdeologyActive { get; set; }
  }

  public static class Log
  {
    public static void Message(string text) => Console.WriteLine(text);
    public static void Error(string text) => Console.Error.WriteLine(text);
  }

  public class Def
  {
    public string defName;
  }

  public class Pawn
  {
    public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
    public RaceProperties RaceProps = new RaceProperties();
    public Ideo Ideo;
    // A faction is a plain name.
    public string faction;
    // The opinion penalties on this pawn, one for each pawn that it killed.
    public Dictionary<Pawn, string> opinionPenalties = new Dictionary<Pawn, string>();

    public bool HostileTo(Pawn other) => faction != other.faction;
  }

  public class Pawn_AgeTracker
  {
    public int AgeBiologicalYears;
    public bool Adult => AgeBiologicalYears >= 18;
  }

  public class RaceProperties
  {
    public bool Humanlike { get; set; } = true;
  }
}

namespace RimWorld
{
  public class DefOfAttribute : Attribute { }

  public class PreceptDef : Def { }

  public class Ideo
  {
    public List<PreceptDef> precepts = new List<PreceptDef>();

    public bool HasPrecept(PreceptDef precept) => precepts.Contains(precept);
  }

  public static class PawnDiedOrDownedThoughtsUtility
  {
    // Adds to outThoughts the colonists' mood thought for a humanlike's violent death.
    public static void AppendThoughts_ForHumanlike(Pawn victim, object instigator, List<string> outThoughts)
    {
      string childThought = "ChildDied", thought = "SomeoneDied";
      if (!TaleUtility.TryGetKiller(instigator, out Pawn killer)) return;
      if (ModsConfig.BiotechActive && !victim.ageTracker.Adult)
        outThoughts.Add(childThought);
      else
        outThoughts.Add(thought);
    }
  }

  public static class TaleUtility
  {
    // Records on the killer the opinion penalty for the victim's death.
    public static void Notify_PawnDied(Pawn victim, object instigator)
    {
      if (!TryGetKiller(instigator, out Pawn killer)) return;
      if (!victim.ageTracker.Adult && victim.RaceProps.Humanlike)
        AddOpinionPenalty(victim, killer, "KilledChild");
      else
        AddOpinionPenalty(victim, killer, "KilledSomeone");
    }

    // The pawn that did the killing, if a pawn did.
    internal static bool TryGetKiller(object instigator, out Pawn killer) => (killer = instigator as Pawn) != null;

    static void AddOpinionPenalty(Pawn victim, Pawn killer, string penalty) => killer.opinionPenalties[victim] = penalty;
  }
}
