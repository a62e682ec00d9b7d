/*
 * Tests the weapon effects of a spawned player: the rapier's trail sampling, the Veilneedle's fog
 * clearing, mist particles and view-dependent blade shimmer, and the log line printed when a
 * rapier drop spawns. Each check reads component fields by reflection or console output around
 * single frames.
 */
using System.Linq;
using AlternatingRapier;
using UnityEngine;
using Xunit;

namespace AlternatingRapier.Tests;

public class EffectsTests
{
    [Fact]
    public void RapierTrailIsSampledOnceAFrameAfterThePoseWhileSwordIronKeepsTheGameCall()
    {
        Player player = Host.Spawn("Rapier_Silver");
        var trail = player.GetComponentInChildren<MeleeWeaponTrail>();
        Transform tip = Host.Bone(player, "RapierTrailTip");
        player.SetControls(true, false, false);
        // Every frame must add exactly one sample, taken at the trail tip bone's position after
        // the pose is applied.
        for (int frame = 0; frame < 20; frame++)
        {
            int before = Host.Field<int>(trail, "m_samples");
            EngineLoop.Frame(0.1f);
            Assert.Equal(before + 1, Host.Field<int>(trail, "m_samples"));
            Assert.Equal(tip.position, Host.Field<Vector3>(trail, "m_lastTip"));
        }

        var ironTrail = Host.Spawn("SwordIron").GetComponentInChildren<MeleeWeaponTrail>();
        int samples = Host.Field<int>(ironTrail, "m_samples");
        EngineLoop.Frame(0.1f);
        // For one 0.1 s frame SwordIron's trail gains five samples, so its sampling still follows
        // the game's own call.
        Assert.Equal(samples + 5, Host.Field<int>(ironTrail, "m_samples"));
    }

    [Fact]
    public void VeilneedleClearsFogOnlyWhileEquippedAndItsBladeShimmersWithTheView()
    {
        // The count is taken before spawning so other demisters already present do not matter.
        int before = Demister.GetDemisters().Count;
        Player player = Host.Spawn("Rapier_Veilneedle");
        Assert.Equal(before + 1, Demister.GetDemisters().Count);
        var item = player.GetCurrentWeapon();
        // Unequipping removes one demister, and re-equipping adds it back after a frame.
        player.UnequipItem(item);
        Assert.Equal(before, Demister.GetDemisters().Count);
        player.EquipItem(item);
        EngineLoop.Frame(0.02f);
        Assert.Equal(before + 1, Demister.GetDemisters().Count);

        // The blade mesh is read from the dropped item prefab.
        Mesh blade = item.m_dropPrefab.transform.Find("attach/RapierMesh/Veilneedle_1").GetComponent<MeshFilter>().sharedMesh;
        var mist = player.GetComponentsInChildren<ParticleSystem>();
        Assert.Equal(2, mist.Length);
        // Both particle systems must emit from that same mesh instance.
        Assert.All(mist, p => Assert.Same(blade, p.shape.mesh));

        // The MainCamera tag lets the shimmer find this camera as the main camera.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        try
        {
            var shimmer = player.GetComponentInChildren<RapierIridescence>();
            camera.transform.position = new Vector3(2f, 1.5f, 0f);
            Host.Run(0.1f);
            Vector2[] front = shimmer.GetComponent<MeshFilter>().mesh.uv;
            camera.transform.position = new Vector3(-1f, 3f, -2f);
            Host.Run(0.1f);
            // Moving the camera changes the blade UVs, so the shimmer follows the view.
            Assert.NotEqual(front, shimmer.GetComponent<MeshFilter>().mesh.uv);
            camera.transform.position = new Vector3(60f, 1.5f, 0f);
            // The UVs are read before running, and must stay the same with the camera 60 units
            // away.
            Vector2[] near = shimmer.GetComponent<MeshFilter>().mesh.uv;
            Host.Run(0.1f);
            Assert.Equal(near, shimmer.GetComponent<MeshFilter>().mesh.uv);
        }
        finally { Object.DestroyImmediate(camera); }
    }

    [Fact]
    public void ADroppedRapierReportsItsColliderAndWarnsWithoutOne()
    {
        Player player = Host.Spawn("Rapier_Silver");
        // Dropping and running one frame must print an info line with one active solid collider on
        // the item layer.
        string log = Host.Capture(() => { player.DropItem(); EngineLoop.Frame(0.02f); });
        Assert.Contains("[Info: Rapiers of Valheim] Rapier drop spawned at", log);
        Assert.Contains("active solid colliders=1; detectCollisions=True; layer=item", log);

        var bare = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Rapier_Bronze"), new Vector3(3f, 1f, 0f), Quaternion.identity);
        // With the only capsule collider disabled the spawn line becomes a warning that reports
        // zero colliders.
        bare.GetComponent<CapsuleCollider>().enabled = false;
        log = Host.Capture(() => EngineLoop.Frame(0.02f));
        Assert.Contains("[Warning: Rapiers of Valheim] Rapier drop spawned at", log);
        Assert.Contains("active solid colliders=0", log);
        Object.DestroyImmediate(bare);
    }
}
