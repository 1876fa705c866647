using System.Diagnostics;
using Xunit;

namespace TemporalCall.Tests;

// Runs the stand-in game's start on the mod as built, with a data path of the test's own, as a player runs it.
public abstract class GameTest : IDisposable
{
    protected readonly string Data = Directory.CreateTempSubdirectory().FullName;
    protected string ConfigFile => Path.Combine(Data, "ModConfig", "TemporalSymphonyConfig.json");

    // config: the config file's text before the start, or null for none; then the typed commands
    protected string Run(string config, params string[] commands)
    {
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, config);
        }
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
        start.ArgumentList.Add(Data);
        using var game = Process.Start(start);
        var errors = game.StandardError.ReadToEndAsync();
        foreach (var command in commands) game.StandardInput.WriteLine(command);
        game.StandardInput.Close();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        Assert.True(game.ExitCode == 0, output + errors.Result);
        return output;
    }

    public void Dispose() => Directory.Delete(Data, true);

    protected static int Count(string output, string text) => output.Split(text).Length - 1;

    // what the game printed up to each status, and after the last
    protected static string[] Parts(string output) => output.Split("\nday ");
}
