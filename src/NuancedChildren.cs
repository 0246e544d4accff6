using Verse;
using RimWorld;
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;

namespace NuancedChildren
{
  // Intial harmony patch which covers mood hits
  [HarmonyPatch(typeof(PawnDiedOrDownedThoughtsUtility), "AppendThoughts_ForHumanlike")]
  public class NuancedChildren_MoodPatch
  {
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator gen)
    {
      MethodInfo BiotechActive = AccessTools.PropertyGetter(typeof(ModsConfig), nameof(ModsConfig.BiotechActive));
      MethodInfo Validity = AccessTools.Method(typeof(NuancedChildren_MoodPatch), "IsValid");

      var instList = new List<CodeInstruction>(instructions);
      var label = gen.DefineLabel();
      int insertIndex = 0;

      for (insertIndex = 0; insertIndex < instList.Count; insertIndex++)
      {
        // Looking for ===
        //
        //if (ModsConfig.BiotechActive && victim.childhood == ChildhoodStage.Child && (victim.ageTracker.AgeBiologicalYears <= 2 || !victim.story.traits.HasTrait(TraitDefOf.Transhumanist)))
        //{ ... } 

        if (instList[insertIndex].opcode == OpCodes.Call && (MethodInfo)instList[insertIndex].operand == BiotechActive)
        {
          // Step over the BiotechActive call and the instruction after it, so the inserted check
          // runs only once that test has passed.
          insertIndex += 2;
          
          // Insert a bit of code here
          //
          // Call our validity method to see if we can skip stealing the Biotech bit. Also include a jump if true.

          instList.InsertRange(insertIndex, new[]{
            new CodeInstruction(OpCodes.Ldarg_0), // victim
            new CodeInstruction(OpCodes.Ldloc_2), // aggressor
            new CodeInstruction(OpCodes.Call, Validity), // call our own IsValid method
            new CodeInstruction(OpCodes.Brtrue, label) // (if) jump if true
          });

          // Move past the four inserted instructions so the label search below cannot match
          // anything we added.
          insertIndex += 4;
          break;
        }
      }

      // Here we're putting the label for our IL-inserted jump onto the mood thought addition, which we can find by searching for the second loading of argument 2.
      bool first = false;
      // The label must be marked on some instruction. If the game's IL stops having a second
      // ldarg.2 here, the branch has no target and Harmony cannot emit the patched method.
      for (int i = insertIndex; i < instList.Count; i++)
      {
        if (instList[i].opcode == OpCodes.Ldarg_2)
        {
          if (first)
          {
            // WithLabels adds the label to this instruction in place, so its return value is not
            // needed.
            instList[i].WithLabels(label);
            break;
          }
          first = true;
        }
      }

      return instList.AsEnumerable();
    }

    // Returns true if a given victim/aggressor combination is valid given our ideological installations.

    public static bool IsValid(Pawn victim, Pawn aggressor)
    {
      // The order sets precedence when several precepts are present: Abhorrent wins, then
      // RespectedIfGuilty, then Accepted. True jumps past the penalty. Abhorrent always keeps it,
      // Accepted always drops it, and RespectedIfGuilty, no precept, or no Ideology all fall back
      // to hostility.
      if (ModsConfig.IdeologyActive && aggressor.Ideo is not null)
      {
        if (aggressor.Ideo.HasPrecept(ChildDeathPrecept.ChildDeath_Abhorrent)) return false;
        if (aggressor.Ideo.HasPrecept(ChildDeathPrecept.ChildDeath_RespectedIfGuilty)) return victim.HostileTo(aggressor);
        if (aggressor.Ideo.HasPrecept(ChildDeathPrecept.ChildDeath_Accepted)) return true;
      }

      return victim.HostileTo(aggressor);
    }
  }

  // Second harmony patch which covers opinion penalties

  [HarmonyPatch(typeof(TaleUtility), "Notify_PawnDied")]
  public class NuancedChildren_OpinionPatch
  {
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator gen)
    {
      MethodInfo Adult = AccessTools.PropertyGetter(typeof(Pawn_AgeTracker), nameof(Pawn_AgeTracker.Adult));
      MethodInfo Humanlike = AccessTools.PropertyGetter(typeof(RaceProperties), nameof(RaceProperties.Humanlike));
      MethodInfo Validity = AccessTools.Method(typeof(NuancedChildren_OpinionPatch), "IsValid");

      // Set only after the Adult getter is seen, so an earlier Humanlike check elsewhere in the
      // method is not taken as the insertion point.
      bool adultSeen = false;

      var instList = new List<CodeInstruction>(instructions);
      var label = gen.DefineLabel();
      int insertIndex = 0;

      for (insertIndex = 0; insertIndex < instList.Count; insertIndex++)
      {
        // Looking for ===
        //
        //if (!victim.ageTracker.Adult && victim.RaceProps.Humanlike)
        //{ ... }   

        if (instList[insertIndex].opcode == OpCodes.Callvirt && (MethodInfo)instList[insertIndex].operand == Humanlike && adultSeen == true)
        {
          // Step over the Humanlike call and the instruction after it, so the check sits inside
          // the child test.
          insertIndex += 2;

          // Insert a bit of code here
          //
          // Call our validity method to see if we can skip the opinion penalty. Also include a jump if true.

          instList.InsertRange(insertIndex, new[]{
            new CodeInstruction(OpCodes.Ldarg_0), // victim
            new CodeInstruction(OpCodes.Ldloc_0), // aggressor
            new CodeInstruction(OpCodes.Call, Validity), // call our own IsValid method
            new CodeInstruction(OpCodes.Brtrue, label) // (if) jump if true
          });

          insertIndex += 4;
          break;
        }
        
        // In the above, we also need to check that the earlier clause of the if statement is present, i.e. victim.ageTracker.Adult.
        else if (instList[insertIndex].opcode == OpCodes.Callvirt && (MethodInfo)instList[insertIndex].operand == Adult)
        {
          adultSeen = true; // The next humanlike call we see will be the start of our if statement.
        }
      }

      // Here we're putting the label for our IL-inserted jump, which we can find by searching for the second loading of argument_0.
      int count = 0;
      // The second ldarg.0 after the insertion is the jump target. If none is found, the label
      // stays unmarked and emitting fails.
      for (int i = insertIndex; i < instList.Count; i++)
      {
        if (instList[i].opcode == OpCodes.Ldarg_0)
        {
          if (count == 1)
          {
            instList[i].WithLabels(label);
            break;
          }
          count++;
        }
      }

      return instList.AsEnumerable();
    }

    // Returns true if a given victim/aggressor combination is valid given our ideological installations.

    public static bool IsValid(Pawn victim, Pawn aggressor)
    {
      // Same precedence as the mood patch: Abhorrent, then RespectedIfGuilty, then Accepted, then
      // hostility. Keep both copies in step.
      if (ModsConfig.IdeologyActive && aggressor.Ideo is not null)
      {
        if (aggressor.Ideo.HasPrecept(ChildDeathPrecept.ChildDeath_Abhorrent)) return false;
        if (aggressor.Ideo.HasPrecept(ChildDeathPrecept.ChildDeath_RespectedIfGuilty)) return victim.HostileTo(aggressor);
        if (aggressor.Ideo.HasPrecept(ChildDeathPrecept.ChildDeath_Accepted)) return true;
      }

      return victim.HostileTo(aggressor);
    }
  }

  [StaticConstructorOnStartup]
  public static class NuancedChildrenInitialiser {
    static readonly string logID = "[Nuanced Child Raiders] ";

    static NuancedChildrenInitialiser() {
      // A failed patch is logged instead of thrown, so the game still starts, only without this
      // behaviour.
      try {
        var harmony = new Harmony("calvabex.nuancedchildren");
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        Log.Message(logID + "Successful initialisation.");
      } catch (Exception e) {
        Log.Error($"{logID}The mod has failed to initialise due to \n{e}");
      }
    }
  }

  /// <summary>
  /// DefOf fills these fields by name. With MayRequireIdeology they may stay null when Ideology is
  /// off, which is why IsValid checks IdeologyActive first.
  /// </summary>
  [DefOf]
  public static class ChildDeathPrecept
  {
    [MayRequireIdeology] public static PreceptDef ChildDeath_Abhorrent;
    [MayRequireIdeology] public static PreceptDef ChildDeath_RespectedIfGuilty;
    [MayRequireIdeology] public static PreceptDef ChildDeath_Accepted;
  }
}
