using System;
using System.IO;
using Xunit;

public class ModTests
{
  static readonly string StartupLog;

  // Harmony patches are process-wide, so the game starts with the mod once for the whole run.
  static ModTests()
  {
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
}
