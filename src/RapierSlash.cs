using HarmonyLib;

namespace AlternatingRapier;

// Chain level 2 of a rapier's primary combo is a slash: a wider, thinner arc whose pierce damage becomes slash.
internal static class RapierSlash
{
    /// <summary>
    /// Chain level 2 is the third hit, since the combo counts from zero.
    /// </summary>
    internal static bool IsSlash(ItemDrop.ItemData weapon, int chain) =>
        chain == 2 && weapon?.m_dropPrefab != null && RapierCatalog.Contains(weapon.m_dropPrefab.name);

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class ArcPatch
    {
        /// <summary>
        /// The parameter name keeps the game's own spelling, m_currentAttackCainLevel, because
        /// Harmony binds fields by exact name.
        /// </summary>
        private static void Prefix(Attack __instance, ItemDrop.ItemData ___m_weapon, int ___m_currentAttackCainLevel, out SavedArc __state)
        {
            __state = null;
            if (!IsSlash(___m_weapon, ___m_currentAttackCainLevel)) return;
            // The original arc is restored in the finalizer.
            __state = new SavedArc { Angle = __instance.m_attackAngle, Width = __instance.m_attackRayWidth };
            __instance.m_attackAngle = 85f;
            __instance.m_attackRayWidth = 0.18f;
        }

        private static System.Exception Finalizer(Attack __instance, SavedArc __state, System.Exception __exception)
        {
            if (__state != null)
            {
                __instance.m_attackAngle = __state.Angle;
                __instance.m_attackRayWidth = __state.Width;
            }
            // Passes the original exception through unchanged, so the finalizer never swallows it.
            return __exception;
        }

        private sealed class SavedArc
        {
            internal float Angle;
            internal float Width;
        }
    }

    [HarmonyPatch(typeof(Attack), "ModifyDamage")]
    private static class DamagePatch
    {
        private static void Postfix(HitData __0, ItemDrop.ItemData ___m_weapon, int ___m_currentAttackCainLevel)
        {
            // Total damage stays the same; only the pierce part becomes slash.
            if (!IsSlash(___m_weapon, ___m_currentAttackCainLevel)) return;
            // Pierce is added to slash before being cleared, e.g. 10 slash and 40 pierce become 50
            // slash.
            __0.m_damage.m_slash += __0.m_damage.m_pierce;
            __0.m_damage.m_pierce = 0f;
        }
    }
}

// Runs late so the trail samples the blade after animation has posed it.
[UnityEngine.DefaultExecutionOrder(11000)]
public sealed class RapierTrail : UnityEngine.MonoBehaviour
{
    private MeleeWeaponTrail trail;

    // Set while this component drives the trail; other updates of bound trails are skipped.
    private static MeleeWeaponTrail updating;
    private void Awake() => trail = GetComponent<MeleeWeaponTrail>();
    private void LateUpdate()
    {
        // Skips disabled trails and keeps the static updating marker unset.
        if (!trail || !trail.isActiveAndEnabled) return;
        updating = trail;
        // The finally clears the marker even if the update throws, so the native update is not
        // left blocked.
        try { trail.CustomFixedUpdate(UnityEngine.Time.deltaTime); }
        finally { updating = null; }
    }

    [HarmonyPatch(typeof(MeleeWeaponTrail), nameof(MeleeWeaponTrail.CustomFixedUpdate))]
    private static class TrailTimingPatch
    {
        private static bool Prefix(MeleeWeaponTrail __instance)
        {
            // The only CustomFixedUpdate call allowed through for a rapier trail is the one made
            // in LateUpdate above.
            if (updating == __instance) return true;
            var rapier = __instance.GetComponent<RapierTrail>();
            return !rapier || !rapier.isActiveAndEnabled;
        }
    }

    // Points every weapon trail at two endpoints placed along the model's local Y axis.
    internal static void Bind(UnityEngine.Transform attach, UnityEngine.Transform model, float bladeBase = 0.1f, float bladeTip = 1.15f)
    {
        var baseNode = new UnityEngine.GameObject("RapierTrailBase").transform;
        baseNode.SetParent(model, false);
        baseNode.localPosition = new UnityEngine.Vector3(0, bladeBase, 0);

        var tipNode = new UnityEngine.GameObject("RapierTrailTip").transform;
        tipNode.SetParent(model, false);
        tipNode.localPosition = new UnityEngine.Vector3(0, bladeTip, 0);

        var baseField = HarmonyLib.AccessTools.Field(typeof(MeleeWeaponTrail), "_base");
        var tipField = HarmonyLib.AccessTools.Field(typeof(MeleeWeaponTrail), "_tip");
        // Both fields are private, so they are reached by reflection, and binding fails when
        // either one is missing.
        if (baseField == null || tipField == null) throw new System.InvalidOperationException("Weapon trail endpoints are unavailable in this game build.");

        var trails = attach.GetComponentsInChildren<MeleeWeaponTrail>(true);
        foreach (var trail in trails)
        {
            baseField.SetValue(trail, baseNode);
            tipField.SetValue(trail, tipNode);
            // Only one updater per trail.
            if (!trail.GetComponent<RapierTrail>()) trail.gameObject.AddComponent<RapierTrail>();
        }
        Plugin.LogInfo("Bound " + trails.Length + " rapier trails to blade endpoints with post-IK updates.");
    }
}
