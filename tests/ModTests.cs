/*
 * Starts the game host with the mod once, capturing everything written to the console during
 * startup, then checks the startup log. It also checks which mood and opinion entries killing an
 * eight-year-old produces for hostile or friendly victims, precepts and the Ideology switch.
 */
using System;
using System.IO;
using Verse;
using Xunit;

public class ModTests
{
  static readonly string StartupLog;

  // Harmony patches are process-wide, so the game starts with the mod once for the whole run.
  static ModTests()
  {
    // Console output is redirected only while the host starts; the finally restores it even if
    // startup throws, so later test output is not swallowed.
    var stdout = Console.Out;
    var log = new StringWriter();
    Console.SetOut(log);
    try { Host.Start(Host.ModFolder()); }
    finally { Console.SetOut(stdout); }
    StartupLog = log.ToString();
  }

  [Fact]
  public void StartUpLogsSuccess() =>
    Assert.Contains("[Nuanced Child Raiders] Successful initialisation.", StartupLog);

  [Fact]
  public void MoodPenaltyIsSkippedOnlyForAHostileChild()
  {
    Assert.Equal(new[] { "SomeoneDied" }, Host.Kill(8, "Pirates", "Colony").Mood);
    Assert.Equal(new[] { "ChildDied" }, Host.Kill(8, "Colony", "Colony").Mood);
  }

  [Fact]
  public void OpinionPenaltyIsSkippedOnlyForAHostileChild()
  {
    Assert.Equal(new[] { "KilledSomeone" }, Host.Kill(8, "Pirates", "Colony").Opinion);
    Assert.Equal(new[] { "KilledChild" }, Host.Kill(8, "Colony", "Colony").Opinion);
  }

  [Fact]
  public void AcceptedPreceptFromTheDefsDropsAFriendlyChildsPenalties()
  {
    var (mood, opinion) = Host.Kill(8, "Colony", "Colony", "ChildDeath_Accepted");
    Assert.Equal(new[] { "SomeoneDied" }, mood);
    Assert.Equal(new[] { "KilledSomeone" }, opinion);
  }

  // Abhorrent wins over everything, RespectedIfGuilty over Accepted and falls back to hostility,
  // and without Ideology no precept applies.
  [Theory]
  [InlineData("Pirates", true, true, new[] { "ChildDeath_Abhorrent", "ChildDeath_Accepted" })]
  [InlineData("Colony", true, true, new[] { "ChildDeath_RespectedIfGuilty", "ChildDeath_Accepted" })]
  [InlineData("Pirates", true, false, new[] { "ChildDeath_RespectedIfGuilty" })]
  [InlineData("Colony", false, true, new[] { "ChildDeath_Accepted" })]
  public void PrecedenceOfThePrecepts(string victimFaction, bool ideology, bool childPenalties, string[] precepts)
  {
    // IdeologyActive is shared static state, so the finally resets it to true for any test that
    // runs afterwards.
    ModsConfig.IdeologyActive = ideology;
    try
    {
      var (mood, opinion) = Host.Kill(8, victimFaction, "Colony", precepts);
      // For example, a Pirates victim with Abhorrent and Accepted under Ideology still gives
      // ChildDied and KilledChild.
      Assert.Equal(new[] { childPenalties ? "ChildDied" : "SomeoneDied" }, mood);
      Assert.Equal(new[] { childPenalties ? "KilledChild" : "KilledSomeone" }, opinion);
    }
    finally { ModsConfig.IdeologyActive = true; }
  }
}
