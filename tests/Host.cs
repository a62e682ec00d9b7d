// Starts the world once for the tests as the example does: the loader loads Jotunn and the plug-in, the game's main menu starts.
using System.IO;
using System.Linq;
using AlternatingRapier;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlternatingRapier.Tests;

internal static class Host
{
    private static bool started;

    internal static void Load()
    {
        if (Plugin.Instance) return;
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("rapier-tests").FullName);
        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
    }

    internal static void Start()
    {
        Load();
        if (started) return;
        started = true;
        MainMenu.Start();
        MainMenu.CreateGround();
        EngineLoop.Frame(0.02f);
    }

    /// <summary>A fresh player at the origin holding the given item, after the previous one is removed.</summary>
    internal static Player Spawn(string item)
    {
        Start();
        foreach (Character old in Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) Object.DestroyImmediate(old.gameObject);
        foreach (ItemDrop dropped in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (dropped && !dropped.transform.parent) Object.DestroyImmediate(dropped.gameObject);
        Player player = MainMenu.SpawnPlayer(Vector3.zero);
        if (item != null) player.EquipItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);
        EngineLoop.Frame(0.02f);
        return player;
    }

    internal static void Run(float seconds) => EngineLoop.Run(seconds, 0.02f);

    /// <summary>Runs the action and returns what the game and the plug-in printed meanwhile.</summary>
    internal static string Capture(System.Action action)
    {
        var previous = System.Console.Out;
        var text = new StringWriter();
        System.Console.SetOut(text);
        try { action(); }
        finally { System.Console.SetOut(previous); }
        return text.ToString();
    }

    /// <summary>Sets a plug-in setting for the action, then puts the old value back.</summary>
    internal static void With<T>(BepInEx.Configuration.ConfigEntry<T> setting, T value, System.Action action)
    {
        T old = setting.Value;
        setting.Value = value;
        try { action(); }
        finally { setting.Value = old; }
    }

    /// <summary>A hit on the character from the front that pushes it back when it is not blocked.</summary>
    internal static void HitFromFront(Character target) => target.Damage(new HitData
    {
        m_damage = new HitData.DamageTypes { m_slash = 5f }, m_dir = -target.transform.forward,
        m_point = target.transform.position + Vector3.up, m_pushForce = 40f
    });

    internal static T Field<T>(object target, string name) => (T)HarmonyLib.AccessTools.Field(target.GetType(), name).GetValue(target);

    internal static Transform Bone(Component owner, string name) =>
        owner.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
}
