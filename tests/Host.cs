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
        foreach (Player old in Object.FindObjectsByType<Player>(FindObjectsSortMode.None)) Object.DestroyImmediate(old.gameObject);
        Player player = MainMenu.SpawnPlayer(Vector3.zero);
        if (item != null) player.EquipItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);
        EngineLoop.Frame(0.02f);
        return player;
    }

    internal static void Run(float seconds) => EngineLoop.Run(seconds, 0.02f);

    internal static Transform Bone(Component owner, string name) =>
        owner.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
}
