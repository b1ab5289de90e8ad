/*
 * Starts the built example as its own dotnet process with real flags, writes every key to its
 * standard input, and checks what it printed and the JSON lines it wrote. All runs share one
 * temporary root; the tests expect each run's data under root/data, named after the results folder
 * in its -logFile path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// the README's start: the example run as its own process, with player arguments and keys piped on standard input
public class StartTest
{
    static readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    static string Run(string keys, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The example's dll comes first, then the player arguments, each passed as one argument.
        foreach (string arg in args.Prepend(Path.Combine(AppContext.BaseDirectory, "example.dll"))) start.ArgumentList.Add(arg);
        using Process player = Process.Start(start);
        player.StandardInput.Write(keys);
        // Closing input makes Console.Read return -1, which ends Main's loop even if the player
        // never quits.
        player.StandardInput.Close();
        // The output is read to the end before WaitForExit, so a full pipe cannot block the child.
        string console = player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        return console;
    }

    // episode end
    [Fact]
    public void RunsWholeEpisodesAndLogsOneJsonLineEach()
    {
        // 12 × 11 = 132 frames, with episodes capped at 40 steps and the run at 2 episodes.
        string console = Run(string.Concat(Enumerable.Repeat("wwaawwddwws", 12)), "--train", "--scene-type", "Kitchen",
            "--maxepisode", "2", "--maxstep", "40", "--logdata", "-logFile", root + "/results/run1/run_logs/Player-0.log");

        Assert.Contains("Command line arguments passed: ", console);
        // One SPL line is printed per finished episode.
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

    // command line
    [Fact]
    public void CommandLineSetsModeTargetInstancesAndSteps()
    {
        string console = Run("......", "--val", "--scene-type", "Kitchen", "--target-object", "mug", "--num-object-instances", "2",
            "--maxepisode", "1", "--maxstep", "3", "--logdata", "-logFile", root + "/results/run2/run_logs/Player-0.log");

        Assert.Contains("Val/EpisodeLength 3", console);
        JsonElement data = JsonDocument.Parse(File.ReadAllText(root + "/data/run2_data.json")).RootElement;
        Assert.Equal("Mug", data.GetProperty("targetObjType").GetString());
        Assert.Equal(7, data.GetProperty("num_spawnedobjects").GetInt32()); // a kitchen's six objects and a second mug
    }

    [Theory]
    [InlineData("--target-object", "Dragon", "Dragon is not a valid object type in GesThor.")]
    [InlineData("--internal-seed", "abc", "Please provide a valid random seed for Unity interval use!")]
    public void BadArgumentPrintsItsMessageAndQuits(string flag, string value, string message)
    {
        string console = Run("wwww", flag, value);
        Assert.Contains(message, console);
        // No Train/ stats show that the player quit before any episode ended.
        Assert.DoesNotContain("Train/", console);
    }

    // the build indices of each mode and room type, seen in the floor plan that lacks the kitchen's target; play takes the train rooms
    [Theory]
    [InlineData("--train --scene-type LivingRoom", 201, 220, 1)]
    [InlineData("--val --scene-type Bedroom", 321, 329, 2)]
    [InlineData("--scene-type Bathroom --test", 422, 430, 2)]
    [InlineData("--play --scene-type LivingRoom", 201, 220, 1)]
    public void SceneTypeLoadsTheModesFloorPlans(string args, int first, int last, int stride)
    {
        // Asking for Mug makes the floor plans that lack one print their number in the error.
        string console = Run("....", args.Split(' ').Concat(new[] { "--target-object", "Mug" }).ToArray());
        // The number runs up to the first underscore; for example, "205_physics" gives 205.
        int floorPlan = int.Parse(console.Split("Cannot find object with type Mug in FloorPlan")[1].Split('_')[0]);
        Assert.InRange(floorPlan, first, last);
        // The stride of 2 means only every other floor plan in the range is used.
        Assert.Equal(0, (floorPlan - first) % stride);
    }
}
