using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlternatingRapier.Tests;

public class SmokeReportTests
{
    [Fact]
    public void TheStartWritesTheSmokeReportAndQuits()
    {
        string folder = Directory.CreateTempSubdirectory("rapier-smoke").FullName;
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(System.AppContext.BaseDirectory, "Example.dll"), "-nographics" })
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        start.Environment["RAPIER_SMOKE_REPORT"] = Path.Combine(folder, "smoke.txt");
        start.Environment["RAPIER_MIRROR_CHECK"] = "1";
        using var example = Process.Start(start);
        string output = example.StandardOutput.ReadToEnd();
        Assert.True(example.WaitForExit(60000), output);

        string report = File.ReadAllText(Path.Combine(folder, "smoke.txt"));
        Assert.DoesNotContain("FAIL", report);
        Assert.EndsWith("ALL 12 PASS" + System.Environment.NewLine, report);
        Assert.True(File.Exists(Path.Combine(folder, "smoke.guard-pose.json")));
        Assert.Contains("Punchstep 2", File.ReadAllText(Path.Combine(folder, "smoke.guard-pose.clips.txt")));
        Assert.Contains("Rapier_AuroraNeedle guard mean", File.ReadAllText(Path.Combine(folder, "smoke.handedness.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "smoke.png")));
    }
}
