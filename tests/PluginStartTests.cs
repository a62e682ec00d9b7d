/*
 * Starts the plug-in through the BepInEx chain loader in a fresh temporary folder holding a
 * prepared config file, then checks bound settings, a one-time parry window migration and Harmony
 * patches. It restarts the loader twice more: once to show the migration does not run again, and,
 * when a world was already loaded, once more in the world's own folder.
 */
using System.IO;
using AlternatingRapier;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AlternatingRapier.Tests;

public class PluginStartTests
{
    [Fact]
    public void LoaderBindsSettingsMigratesParryWindowOnceAndPatches()
    {
        // If the plug-in is already loaded, its working folder is kept so that world can be
        // restored at the end.
        string world = Plugin.Instance ? Directory.GetCurrentDirectory() : null;
        if (Plugin.Instance) Object.DestroyImmediate(Plugin.Instance);
        string folder = Directory.CreateTempSubdirectory("rapier-config").FullName;
        Directory.SetCurrentDirectory(folder);
        string file = Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The file holds an old parry window of 2 and a lunge distance of 9.
        File.WriteAllText(file, "[Heavy Attack]\nParryWindow = 2\nLungeDistance = 9\n");

        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
        Assert.True(Plugin.Instance);
        // The stored 2 is read as 4 after migration, and the lunge distance of 9 becomes 3.
        Assert.Equal(4f, Plugin.HeavyParryWindow.Value);
        Assert.Equal(3f, Plugin.HeavyDistance.Value);
        Assert.Equal(1.2f, Plugin.HeavyNormalSpeed.Value);
        Assert.Equal(SecondThrustStyle.PalmUpShoulder, Plugin.FollowupStyle.Value);
        Assert.Equal(0.12f, Plugin.Instance.Config.Bind("Plains Rapier Blade", "ThicknessMultiplier", 0f).Value);
        // The migration writes its flag to the file so it runs only once.
        Assert.Contains("ParryWindow103Migrated = True", File.ReadAllText(file));
        Assert.True(RapierParryPatch.HookInstalled);
        Assert.True(RapierRiposteStartPatch.HookInstalled);
        var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack));
        // Starting the plug-in patches Humanoid.StartAttack under its own id.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(startAttack).Owners);

        // A later edit back to 2 stays: the migration ran once for this file.
        Object.DestroyImmediate(Plugin.Instance);
        // Destroying the plug-in removes its patches.
        Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(startAttack).Owners);
        File.WriteAllText(file, File.ReadAllText(file).Replace("ParryWindow = 4", "ParryWindow = 2"));
        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
        // With the flag set, a restored 2 stays 2.
        Assert.Equal(2f, Plugin.HeavyParryWindow.Value);
        // The window is set back to 4 for later tests.
        Plugin.HeavyParryWindow.Value = 4f;
        if (world == null) return;
        // The other tests' world goes on with its own config folder.
        Object.DestroyImmediate(Plugin.Instance);
        Directory.SetCurrentDirectory(world);
        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
    }
}
