// The start: does the host's part and no more. It starts the engine and game stand-ins, has the BepInEx
// stand-in's loader load the plug-ins from this folder, runs frames at 50 per second, and reads the
// player's input as short lines on standard input (see Help below). After each line it prints what the
// game did. Started with -nographics, the engine reports no graphics device.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

// Builds a small test scene and drives it from the console. Plug-in assemblies are handed to the
// loader before MainMenu.Start, so anything a plug-in hooks onto MainMenu.Ready while loading is
// already in place when Start raises that event. Each input line is split on spaces and dispatched
// on its first word, then followed by one frame and a Report line. A command that runs out of
// words or holds a bad number throws one of four exception kinds, which the loop reports and
// survives.
const string Help = "commands: equip <prefab> | unequip | attack | heavy | block on|off | hit [damage] | dummy <x> <y> <z> | " +
    "wall <x> <y> <z> | camera <x> <y> <z> | wait <seconds> | set <section>/<key> <value> | drop | quit";
// Step length passed to every EngineLoop call.
const float Frame = 0.02f;

string[] plugins = { "Jotunn.dll", "AlternatingRapier.dll" };
Chainloader.Start(plugins.Select(p => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, p))).ToArray());
MainMenu.Start();
EngineLoop.Frame(Frame);
// The first frame can already request quitting, and then no scene is built.
if (Application.quitting) return;

MainMenu.CreateGround();
Player player = MainMenu.SpawnPlayer(Vector3.zero);
// Tagged MainCamera so that code finding the main camera by tag gets this one.
var camera = new GameObject("Main Camera") { tag = "MainCamera" };
camera.AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 1.6f, -3f);
EngineLoop.Frame(Frame);
Console.WriteLine(Help);

string line;
while (!Application.quitting && (line = Console.ReadLine()) != null)
{
    // Runs of spaces give no empty words, so "  hit   30 " becomes ["hit", "30"].
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "quit": Application.Quit(); break;
            // A missing prefab name throws IndexOutOfRangeException, which the catch below
            // reports.
            case "equip": player.EquipItem(ObjectDB.instance.GetItemPrefab(words[1]).GetComponent<ItemDrop>().m_itemData); break;
            case "unequip": player.UnequipItem(player.GetCurrentWeapon()); break;
            // Attacks pass the current block state, so swinging does not drop a block that is
            // held.
            case "attack": player.SetControls(true, false, Blocking()); break;
            case "heavy": player.SetControls(false, true, Blocking()); break;
            case "block": player.SetControls(false, false, words[1] == "on"); break;
            // With no number, the hit deals 20 slash.
            case "hit": player.Damage(FrontHit(words.Length > 1 ? Number(words[1]) : 20f)); break;
            case "dummy": MainMenu.SpawnDummy(Position(words, 1)); break;
            case "wall": Wall(Position(words, 1)); break;
            case "camera": Aim(camera.transform, Position(words, 1)); break;
            case "wait": EngineLoop.Run(Number(words[1]), Frame); break;
            // Substring(4) drops "set " from the trimmed line and keeps any inner spaces, e.g.
            // "set General/Speed 1.5" gives "General/Speed 1.5".
            case "set": Set(line.Trim().Substring(4)); break;
            case "drop": player.DropItem(); break;
            default: Console.WriteLine(Help); break;
        }
        // wait runs its own frames through EngineLoop.Run, and quit must not tick again, so only
        // the other commands get this frame.
        if (!Application.quitting && words[0] != "wait") EngineLoop.Frame(Frame);
        Report();
    }
    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException || e is System.Collections.Generic.KeyNotFoundException)
    {
        // Only the four kinds above count as bad input; any other exception leaves the loop.
        Console.WriteLine("bad command: " + line + " (" + e.Message + ")");
    }
}

bool Blocking() => player.IsBlocking();

// Invariant culture, so "1.5" parses the same under every locale.
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Reads the three words from index at; fewer words throw IndexOutOfRangeException.
Vector3 Position(string[] words, int at) => new(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));

// A hit on the player from the front, as a monster in front of it would deal.
HitData FrontHit(float damage) => new()
{
    m_damage = new HitData.DamageTypes { m_slash = damage }, m_dir = -player.transform.forward,
    m_point = player.transform.position + Vector3.up + player.transform.forward * 0.5f, m_pushForce = 40f
};

// A 4 by 4 slab, 0.1 thick along z, on the "static_solid" layer.
void Wall(Vector3 position)
{
    var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
    wall.name = "Wall";
    wall.layer = LayerMask.NameToLayer("static_solid");
    wall.transform.position = position;
    wall.transform.localScale = new Vector3(4f, 4f, 0.1f);
}

// Places the main camera and turns it toward the player's chest.
void Aim(Transform view, Vector3 position)
{
    view.position = position;
    // Aims at a point 1 above the player's feet: with the player at the origin and the camera at
    // (0, 1.6, -3), the view direction is (0, -0.6, 3).
    view.rotation = Quaternion.LookRotation(player.transform.position + Vector3.up - position);
}

void Set(string rest)
{
    // Splits at the last space, so the value is the last word and the section or key may contain
    // spaces: "General/Attack speed 2" gives path "General/Attack speed" and value "2".
    int space = rest.LastIndexOf(' ');
    string[] path = rest.Substring(0, space).Split('/');
    // A plug-in or entry that is not there throws KeyNotFoundException, which is reported as a bad
    // command.
    var config = Chainloader.Plugins["com.norsavex.valheim.alternatingrapier"].Config;
    // Text that does not parse as the entry's type throws FormatException here.
    config[path[0].Trim(), path[1].Trim()].SetSerializedValue(rest.Substring(space + 1));
    // Reads the value back after the entry has clamped it, so an out-of-range input shows the
    // value actually stored.
    Console.WriteLine("set " + path[0].Trim() + "/" + path[1].Trim() + " = " + config[path[0].Trim(), path[1].Trim()].GetSerializedValue());
}

void Report()
{
    // Unity's null test, so a destroyed player is skipped too.
    if (!player) return;
    Animator animator = player.GetComponentInChildren<Animator>();
    Transform hand = animator.GetComponentsInChildren<Transform>().First(t => t.name == "RightHand");
    // Layer 0 can have no clip playing, which is printed as "-".
    AnimatorClipInfo[] clips = animator.GetCurrentAnimatorClipInfo(0);
    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
    Console.WriteLine(FormattableString.Invariant(
        $"t={Time.time:F2} player={player.transform.position.ToString("F3")} hand={hand.position.ToString("F3")} state={(clips.Length > 0 ? clips[0].clip.name : "-")}@{state.normalizedTime:F2} speed={animator.speed:F2} attack={player.InAttack()} blocking={player.IsBlocking()} knockedBack={player.IsKnockedBack()}"));
}
