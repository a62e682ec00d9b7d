/*
 * Hooks the player and character classes with Harmony postfixes and adds a component that checks
 * dropped rapiers. When a player wakes, a RapierAnimation is reused or added and its guard is set
 * up. Each root-motion vector goes to RapierHeavyAttack first. Only if that component does not
 * take it, and both the footwork and animation settings are on, does it reach RapierAnimation.
 */
namespace AlternatingRapier;

using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

public sealed class RapierDropDiagnostics : MonoBehaviour
{
    private void Start()
    {
        var body = GetComponent<Rigidbody>();
        int solid = 0;
        foreach (var collider in GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody == body)
                solid++;
        string message =
            "Rapier drop spawned at " + transform.position +
            "; active solid colliders=" + solid +
            "; detectCollisions=" + (body && body.detectCollisions) +
            "; layer=" + LayerMask.LayerToName(gameObject.layer);
        // The message becomes a warning when the drop has no Rigidbody, has collisions switched
        // off, or has no enabled, non-trigger collider attached to that body.
        if (!body || !body.detectCollisions || solid == 0) Plugin.Warn(message);
        else Plugin.LogInfo(message);
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class RapierGuardInitialization
{
    private static void Postfix(Player __instance)
    {
        var animation = __instance.GetComponent<RapierAnimation>() ?? __instance.gameObject.AddComponent<RapierAnimation>();
        animation.InitializeGuard(__instance);
    }
}

[HarmonyPatch(typeof(Character), "ApplyRootMotion")]
internal static class FencingMotionPatch
{
    private static void Postfix(Character __instance, ref Vector3 __0)
    {
        var heavy = __instance.GetComponent<RapierHeavyAttack>();
        // When ApplyMotion returns true, the heavy attack has handled this frame's motion, so
        // footwork is not applied on top of it.
        if (heavy != null && heavy.ApplyMotion(ref __0)) return;
        if (!Plugin.FencingFootwork.Value || !Plugin.Animate.Value) return;
        if (__instance.GetComponent<RapierAnimation>() is { } animation)
            animation.ApplyFencingMotion(ref __0);
    }
}
