/*
 * Each test runs a script of commands through Run, with an optional config JSON first (null means
 * no config), then checks the output for sounds started, effect values and chat lines. Parts and
 * Count come from GameTest, so each test depends only on the output text the script produces.
 */
using Xunit;

namespace TemporalCall.Tests;

// The rules that the jobs rest on, related cases grouped.
public class RuleTests : GameTest
{
    [Fact]
    public void WarningsGoOutOnlyInTheirWindowsAndOnceEach()
    {
        var parts = Parts(Run(null, "storm 0.34", "wait 60", "status", "storm 0.36", "wait 5", "status",
            "storm 0.025", "wait 5", "status", "wait 60", "status"));
        Assert.Equal(1, Count(parts[0], "tempwarning1.ogg started"));
        // The second and third status checks must contain no warning at all, so neither the 0.36
        // storm nor the waits after it may start one.
        Assert.DoesNotContain("tempwarning", parts[1] + parts[2]);
        Assert.Equal(1, Count(parts[3], "tempwarning2.ogg started"));
        Assert.DoesNotContain("tempwarning1", parts[3]);
    }

    [Fact]
    public void NoBellsWithBellWarningsOff()
    {
        string output = Run(null, "/tempcall approaching", "wait 30", "storm 0.001", "wait 400");
        Assert.Contains("tempwarning1.ogg started", output);
        Assert.DoesNotContain("tempwarningbell", output);
    }

    [Fact]
    public void FunnyModeMultipliesShakeAndWaviness()
    {
        var parts = Parts(Run("""{ "FunnyModeEnabled": true }""", "/tempcall approaching", "wait 19", "status",
            "wait 15", "/tempcall imminent", "wait 19", "status"));
        Assert.Contains("warp 0.2000, glitch strength 0.2000, glitch waviness 3.2000, camera shake 0.4500", parts[1]);
        Assert.Contains("warp 0.6000, glitch strength 0.4000, glitch waviness 12.8000, camera shake 1.8000", parts[2]);
    }

    [Fact]
    public void OnlyALivingAggressiveCreatureWithinTheRadiusBringsBattle()
    {
        // The cow is not hostile and far sits at 13, outside radius 12, so the storm plays
        // stormmusic1. The robot at 10 switches it to stormmusic2, and rusty keeps it there.
        var parts = Parts(Run("""{ "TemporalStormMusic": true, "DetectRadius": 12 }""",
            "spawn cow 3", "spawn far 13 hostile", "storm 0.001", "wait 10", "status",
            "spawn bot 10 mechanical robot", "wait 1", "status",
            "despawn bot", "spawn rusty 10 rust-creature", "wait 5", "status",
            "wait 300", "storm 0.001", "wait 5", "status"));
        Assert.Contains("stormmusic1.ogg: playing, volume 1.00", parts[1]);
        Assert.Contains("stormmusic2.ogg: playing, volume 1.00", parts[2]);
        Assert.Contains("stormmusic2.ogg: playing, volume 1.00", parts[3]);
        Assert.Contains("stormmusic2.ogg: playing, volume 1.00", parts[4]);
        Assert.Contains("stormmusic1.ogg: playing, volume 0.00", parts[4]);
    }

    [Fact]
    public void InvalidConfigIsLoggedAndTheDefaultsStay()
    {
        // The malformed JSON must be logged, and the effects must then match the defaults.
        string output = Run("{ not json", "/tempcall imminent", "wait 19", "status");
        Assert.Contains("[Client Error] [TemporalCallConfig] Failed to load config", output);
        Assert.Contains("warp 0.6000, glitch strength 0.4000, glitch waviness 0.4000, camera shake 0.1500", output);
    }

    [Fact]
    public void TempcallImminentAndUnknownSubcommands()
    {
        // The unknown subcommand errors without cancelling the pending warning, which starts
        // within the six-second wait.
        string output = Run(null, "/tempcall imminent", "/tempcall nonsense", "wait 6");
        Assert.Contains("[chat] Imminent warning scheduled in 5 seconds.", output);
        Assert.Contains("[chat] Error: /tempcall has no subcommand nonsense", output);
        Assert.Contains("tempwarning2.ogg started", output);
    }
}
