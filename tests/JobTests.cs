/*
 * Each test starts the game as a separate process with a config text and typed commands, then
 * checks the printed output and the config file left in the test's data folder. A storm's distance
 * is given in game days and a wait in seconds of stepped time; at 2880 seconds a game day, "storm
 * 0.05" puts the storm 144 seconds off. Parts splits at each status, so parts[0] is what came
 * before the first status and parts[i] is the i-th status with whatever followed it.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace TemporalCall.Tests;

// One test a job of shared/PLAN.md, typed into the stand-in game as a player types it.
public class JobTests : GameTest
{
    /// <summary>
    /// Bell warnings are off by default, as the first test shows, so the tests that count tolls
    /// turn them on with this config.
    /// </summary>
    const string Bells = """{ "BellWarnings": true }""";
    const string Tolls = "sound temporalsymphony:sounds/tempwarningbell.ogg started";

    [Fact]
    public void LoadStartsEachModSystemOnItsSidesAndWritesTheDefaultConfig()
    {
        // With no commands, standard input closes at once, so the game loads, then quits and
        // saves; the config file left behind holds every default.
        string output = Run(null);
        // The game's own systems are started ahead of the mod's, and only the client side gets the
        // music engine.
        Assert.Contains("[Server Notification] Started SystemTemporalStability, ClientTemporalCallEffects, TemporalCallChatSilencer, TemporalCallModSystem", output);
        Assert.Contains("[Client Notification] Started SystemTemporalStability, SystemMusicEngine, ClientTemporalCallEffects, TemporalCallChatSilencer, TemporalCallModSystem", output);
        var config = JsonNode.Parse(File.ReadAllText(ConfigFile));
        Assert.Equal(0.6, (double)config["WorldWarpImminent"], 3);
        Assert.True((bool)config["ChatSilencerEnabled"]);
        Assert.False((bool)config["BellWarnings"]);
    }

    [Fact]
    public void ConfigValuesDriveTheEffectsAndMissingKeysAreAddedBack()
    {
        // The storm is 144 seconds off and the status comes 15 seconds in; the warp matches the
        // value given here, while keys left out, such as DetectRadius, come back with their
        // defaults.
        string output = Run("""{ "WorldWarpApproaching": 0.5, "FogDensityApproaching": 0.03 }""", "storm 0.05", "wait 15", "status");
        Assert.Contains("warp 0.5000, glitch strength 0.2000", output);
        Assert.Contains("fog density 0.0300, weights 1.00 1.00 1.00", output);
        Assert.Contains("Rewrote config file: added missing keys", output);
        var config = JsonNode.Parse(File.ReadAllText(ConfigFile));
        Assert.Equal(0.5, (double)config["WorldWarpApproaching"], 3);
        Assert.Equal(12.0, (double)config["DetectRadius"]);
    }

    [Fact]
    public void ApproachingWarningPlaysTollsAndEffectsAndHoldsBackTheMusic()
    {
        // The storm is 144 seconds off; the statuses come at 2, 14 and 32 seconds.
        var parts = Parts(Run(Bells, "storm 0.05 heavy", "wait 2", "status", "wait 12", "status", "wait 18", "status"));
        Assert.Contains("sound temporalsymphony:sounds/tempwarning1.ogg started", parts[0]);
        Assert.Contains("music track 1: playing, volume 0.79, fading", parts[1]);
        Assert.Contains("warp 0.2000, glitch strength 0.2000, glitch waviness 0.2000, camera shake 0.0750", parts[2]);
        Assert.Contains("ambient temporalcalleffects: fog density 0.0025, weights 1.00 1.00 1.00", parts[2]);
        Assert.Contains("music track 1: stopped", parts[2]);
        Assert.Contains("music track 2 started", parts[2]);
        // The tolls are counted over the whole output, whichever status they fall near.
        Assert.Equal(3, Count(string.Concat(parts), Tolls));
        Assert.Contains("warp 0.0000, glitch strength 0.0000, glitch waviness 0.0000, camera shake 0.0000", parts[3]);
        Assert.DoesNotContain("ambient", parts[3]);
    }

    [Fact]
    public void ImminentWarningPlaysBassPulsesAndTheImminentEffects()
    {
        // 0.015 days is 43.2 seconds off; the status comes 15 seconds in, and the run ends 20
        // seconds after it.
        var parts = Parts(Run(Bells, "storm 0.015 medium", "wait 15", "status", "wait 20"));
        Assert.Equal(1, Count(parts[0], "sound temporalsymphony:sounds/tempwarning2.ogg started"));
        Assert.Equal(2, Count(parts[0], "sound temporalsymphony:sounds/bass2.ogg started"));
        Assert.Contains("warp 0.6000, glitch strength 0.4000, glitch waviness 0.4000, camera shake 0.1500", parts[1]);
        Assert.Contains("fog density 0.0100", parts[1]);
        Assert.Equal(4, Count(string.Concat(parts), "sound temporalsymphony:sounds/bass1.ogg started"));
        Assert.Equal(0, Count(string.Concat(parts), Tolls));
    }

    [Fact]
    public void ASecondImminentWarningRestartsTheEffectWithItsOwnBassAndTheMusicHeld()
    {
        // No config is given, so the defaults hold; the second imminent warning comes 10 seconds
        // after the first, and parts[0] ends at the first status, 30 seconds in.
        var parts = Parts(Run(null, "/tempcall imminent", "wait 10", "/tempcall imminent", "wait 20", "status", "wait 20"));
        Assert.Contains("camera shake 0.1500", parts[1]);
        Assert.DoesNotContain("music track 2", parts[0]);
        Assert.Equal(5, Count(string.Concat(parts), "sound temporalsymphony:sounds/bass1.ogg started"));
    }

    [Fact]
    public void WaningBellTollsOnceAStorm()
    {
        // Each storm is set 2.88 seconds off, so it begins at the stability tick 3 seconds later
        // and ends about 288 seconds after that; each 400-second wait therefore holds one whole
        // storm and its end.
        string output = Run(Bells, "storm 0.001", "wait 400", "storm 0.001", "wait 400");
        Assert.Equal(2, Count(output, "sound temporalsymphony:sounds/tempwarningbell-waning.ogg started"));
    }

    [Fact]
    public void TempcallCommandSendsTheWarningFiveSecondsLater()
    {
        // The storm is 3 days off, so none of its own warnings come; "wait 4.9" is 98 steps of 50
        // ms, just short of the 5-second delay.
        var parts = Parts(Run(Bells, "storm 3 heavy", "/tempcall approaching", "wait 4.9", "status", "wait 30"));
        Assert.Contains("[chat] Approaching warning scheduled in 5 seconds.", parts[0]);
        Assert.DoesNotContain("tempwarning1", parts[0]);
        Assert.Contains("sound temporalsymphony:sounds/tempwarning1.ogg started", parts[1]);
        Assert.Equal(3, Count(parts[1], Tolls));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void ChatSilencerKeepsBackTheGamesStormChat(bool silenced, int lines)
    {
        // Half a day is under one day, so the stability tick sends its approaching chat at its
        // first run, one second in, unless the silencer keeps it back.
        string output = Run($$"""{ "ChatSilencerEnabled": {{silenced.ToString().ToLower()}} }""", "storm 0.5", "save", "wait 2");
        Assert.Equal(lines, Count(output, "[chat] A temporal storm is approaching"));
    }

    [Fact]
    public void StormMusicTurnsToBattleWhenAHostileComesNearAndEndsWithTheStorm()
    {
        // The storm begins 3 seconds in and lasts about 288 seconds; the hostile is spawned 5
        // blocks from the player along X after the 10-second status and removed a second later,
        // and by the last status, 316 seconds in, the storm is over.
        var parts = Parts(Run("""{ "TemporalStormMusic": true }""", "storm 0.001", "wait 10", "status",
            "spawn drifter 5 hostile", "wait 1", "status", "despawn drifter", "wait 1", "status", "wait 4", "status", "wait 300", "status"));
        Assert.Contains("stormmusic1.ogg: playing, volume 1.00, looping", parts[1]);
        Assert.Contains("stormmusic2.ogg: playing, volume 0.00, looping", parts[1]);
        Assert.Contains("stormmusic2.ogg: playing, volume 1.00, looping", parts[2]);
        Assert.Contains("stormmusic2.ogg: playing, volume 1.00, looping", parts[3]);
        Assert.Contains("stormmusic1.ogg: playing, volume 1.00, looping", parts[4]);
        Assert.DoesNotContain("stormmusic", parts[5]);
    }
}
