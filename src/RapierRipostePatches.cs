/*
 * Two Harmony transpilers splice calls into game methods, each only when exactly one matching
 * instruction is found; otherwise the body is returned unchanged, a warning is logged and
 * HookInstalled stays false. One reports a perfect block to RapierHeavyAttack from BlockAttack,
 * the other lets StartAttack's knockback check be overridden for secondary attacks.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace AlternatingRapier;

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class RapierParryPatch
{
    internal static bool HookInstalled = false;
    /// <summary>
    /// The inserted code follows the instruction that loads m_perfectBlockEffect: it pushes the
    /// Humanoid instance and calls RecordSuccessfulParry, so the call runs only on the path where
    /// that field is read.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var listed = instructions.ToList();
        var effect = AccessTools.Field(typeof(Humanoid), nameof(Humanoid.m_perfectBlockEffect));
        var matches = listed.Select((instruction, index) => new { instruction, index })
            .Where(pair => pair.instruction.opcode == OpCodes.Ldfld && Equals(pair.instruction.operand, effect)).ToArray();
        HookInstalled = matches.Length == 1;
        if (!HookInstalled) { Plugin.Warn("Successful-parry hook unavailable; heavy attacks retain normal speed."); return listed; }
        listed.InsertRange(matches[0].index + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RapierHeavyAttack), nameof(RapierHeavyAttack.RecordSuccessfulParry))) });
        return listed;
    }
}

// Lets a secondary attack start while knocked back when the rapier allows a riposte.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class RapierRiposteStartPatch
{
    internal static bool HookInstalled = false;
    /// <summary>
    /// Returns knockedBack unchanged unless the character is knocked back and the attack is
    /// secondary; then it reports not knocked back only when a RapierHeavyAttack component exists
    /// and CanRiposte allows it.
    /// </summary>
    internal static bool KeepKnockbackGate(bool knockedBack, Humanoid character, bool secondary)
    {
        if (!knockedBack || !secondary) return knockedBack;
        var heavy = character.GetComponent<RapierHeavyAttack>();
        return !heavy || !heavy.CanRiposte(character);
    }

    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var listed = instructions.ToList();
        var check = AccessTools.Method(typeof(Character), nameof(Character.IsKnockedBack));
        var matches = listed.Select((instruction, index) => new { instruction, index })
            .Where(p => p.instruction.Calls(check)).ToArray();
        HookInstalled = matches.Length == 1;
        if (!HookInstalled) { Plugin.Warn("Immediate-riposte hook unavailable; native knockback recovery applies."); return listed; }
        // After IsKnockedBack leaves its bool, ldarg.0 pushes the instance and ldarg.2
        // StartAttack's second declared parameter; KeepKnockbackGate consumes all three and leaves
        // its bool for the original branch.
        listed.InsertRange(matches[0].index + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RapierRiposteStartPatch), nameof(KeepKnockbackGate))) });
        return listed;
    }
}
