using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// the README's start: the example run as its own process, with player arguments and keys piped on standard input
public class StartTest
{
    [Fact]
    public void RunsWholeEpisodesAndLogsOneJsonLineEach()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--train", "--scene-type", "Kitchen",
            "--maxepisode", "2", "--maxstep", "40", "--logdata", "-logFile", root + "/results/run1/run_logs/Player-0.log" })
            start.ArgumentList.Add(arg);
        using Process player = Process.Start(start);
        player.StandardInput.Write(string.Concat(Enumerable.Repeat("wwaawwddwws", 12)));
        player.StandardInput.Close();
        string console = player.StandardOutput.ReadToEnd();
        player.WaitForExit();

        Assert.Contains("Command line arguments passed: ", console);
        Assert.Equal(2, console.Split('\n').Count(line => line.StartsWith("Train/SPL ")));
        string[] lines = File.ReadAllLines(root + "/data/run1_data.json");
        Assert.Equal(2, lines.Length);
        foreach (string line in lines)
        {
            JsonElement data = JsonDocument.Parse(line).RootElement;
            Assert.All(typeof(NavPerformanceMeasurement).GetFields(), field => data.GetProperty(field.Name));
            Assert.True(Enum.IsDefined(typeof(TargetSimObjType), data.GetProperty("targetObjType").GetString()));
            Assert.True(data.GetProperty("sceneDimX").GetSingle() > 0);
            Assert.True(data.GetProperty("minPathLength").GetSingle() > 0);
        }
    }
}
