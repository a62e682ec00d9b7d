/*
 * Runs the Example program as a separate headless dotnet process and checks what it writes. One
 * test has it write a smoke report and quit; the other feeds it a command script over standard
 * input with the third slash turned off in its config, and reads the printed damage lines.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AlternatingRapier.Tests;

public class SmokeReportTests
{
    private static ProcessStartInfo Start(string folder) =>
        new("dotnet", new[] { Path.Combine(System.AppContext.BaseDirectory, "Example.dll"), "-nographics" })
        {
            // Output is redirected so it can be read to the end before waiting; input is
            // redirected so commands can be written.
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
        };

    [Fact]
    public void TheStartWritesTheSmokeReportAndQuits()
    {
        string folder = Directory.CreateTempSubdirectory("rapier-smoke").FullName;
        var start = Start(folder);
        // The report and mirror-check variables make the start write the smoke report and its side
        // files.
        start.Environment["RAPIER_SMOKE_REPORT"] = Path.Combine(folder, "smoke.txt");
        start.Environment["RAPIER_MIRROR_CHECK"] = "1";
        using var example = Process.Start(start);
        string output = example.StandardOutput.ReadToEnd();
        // The program gets 60 s to exit, and its output is shown if it does not.
        Assert.True(example.WaitForExit(60000), output);

        string report = File.ReadAllText(Path.Combine(folder, "smoke.txt"));
        Assert.DoesNotContain("FAIL", report);
        // The report must end with the line ALL 12 PASS.
        Assert.EndsWith("ALL 12 PASS" + System.Environment.NewLine, report);
        Assert.True(File.Exists(Path.Combine(folder, "smoke.guard-pose.json")));
        Assert.Contains("Punchstep 2", File.ReadAllText(Path.Combine(folder, "smoke.guard-pose.clips.txt")));
        Assert.Contains("Rapier_AuroraNeedle guard mean", File.ReadAllText(Path.Combine(folder, "smoke.handedness.txt")));
        // No screenshot is written.
        Assert.False(File.Exists(Path.Combine(folder, "smoke.png")));
    }

    [Fact]
    public void WithoutTheThirdSlashSavedTheComboHasTwoHits()
    {
        string folder = Directory.CreateTempSubdirectory("rapier-two-hits").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The config file is written before start so the third slash is off from the beginning.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Combat]\nThirdSlash = false\n");
        using var example = Process.Start(Start(folder));
        example.StandardInput.Write("set Animation/FencingFootwork false\nequip Rapier_Silver\ndummy 0 0 1.5\n" +
            "attack\nwait 0.6\nattack\nwait 0.6\nattack\nwait 1.5\n");
        // Closing input marks the end of the script.
        example.StandardInput.Close();
        string output = example.StandardOutput.ReadToEnd();
        Assert.True(example.WaitForExit(60000), output);
        // The third click starts the combo over with a thrust.
        Assert.Equal(3, Regex.Matches(output, "TrainingDummy\\(Clone\\) takes pierce").Count);
        Assert.Contains("state=Sword Combo 2", output);
        Assert.DoesNotContain("state=Sword Combo 3", output);
        Assert.DoesNotContain("takes slash", output);
    }
}
