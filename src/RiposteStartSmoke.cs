/*
 * Runs a smoke test on the live Player and Humanoid attack methods, using an inactive Player
 * fixture whose private fields are set by reflection. A Harmony prefix on Attack.Start counts
 * calls made for that fixture and replaces the result with acceptFixtureAttack. A fixed sequence
 * of StartAttack and PlayerAttackInput calls then checks, in order, which gates a recorded parry
 * may bypass. The finally block always removes the patch and destroys the fixture.
 */
using System; using System.Reflection; using System.Text; using HarmonyLib; using Jotunn.Managers; using UnityEngine;

namespace AlternatingRapier {
// Main-thread seam fixture: native PlayerAttackInput reaches the live native StartAttack method.
internal static class RiposteStartSmoke {
 /// <summary>
 /// State shared between Check and the prefix: fixture selects which calls are intercepted,
 /// reachedAttack counts them, and acceptFixtureAttack is the result they are given.
 /// </summary>
 static Player fixture; static int reachedAttack; static bool acceptFixtureAttack;
 /// <summary>
 /// Harmony prefix on Attack.Start, where __0 is its Humanoid argument. For the fixture it counts
 /// the call, sets the result and returns false so the real body is skipped; any other humanoid
 /// runs normally.
 /// </summary>
 static bool ObserveStart(Humanoid __0, ref bool __result) {
  if (__0 != fixture) return true;
  reachedAttack++; __result = acceptFixtureAttack; return false;
 }
 static void Set(object target, string field, object value) { AccessTools.Field(target.GetType(), field).SetValue(target, value); }
 static void Require(bool value, string message) { if (!value) throw new Exception(message); }
 internal static void Check(Animator animator, StringBuilder report) {
  Require(RapierRiposteStartPatch.HookInstalled, "Immediate-riposte StartAttack hook missing");
  // The object stays inactive so Unity does not run Awake on the added components; the fields they
  // would normally set up are assigned by hand below.
  var go = new GameObject("Inactive riposte input fixture"); go.SetActive(false);
  var harmony = new Harmony("com.norsavex.rapier.smoke.riposte-input"); ZNetView view = null;
  try {
   fixture = go.AddComponent<Player>(); view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
   // Gives the fake network view a ZDO that reports local ownership.
   var zdo = new ZDO(); Set(zdo, "m_prefab", 1); AccessTools.Property(typeof(ZDO), "Owner").SetValue(zdo, true, null);
   Set(view, "m_zdo", zdo); Set(fixture, "m_nview", view); Set(fixture, "m_seman", new SEMan(fixture, view));
   Set(fixture, "m_animator", animator); Set(fixture, "m_cachedFrame", -1); Set(fixture, "m_cachedAnimHashFrame", -1);
   var rapier = ItemManager.Instance.GetItem("NorsavexRapier").ItemPrefab.GetComponent<ItemDrop>().m_itemData;
   // A non-zero push force makes the fixture knocked back, which is the gate a riposte must
   // bypass; see the IsKnockedBack check below.
   Set(fixture, "m_rightItem", rapier); Set(fixture, "m_pushForce", new Vector3(0f, 0f, -40f));
   harmony.Patch(AccessTools.Method(typeof(Attack), "Start"), new HarmonyMethod(typeof(RiposteStartSmoke), "ObserveStart"));
   reachedAttack = 0; acceptFixtureAttack = false;
   // The second argument selects the secondary (heavy) attack. With no parry recorded, the
   // knockback gate must reject it before Attack.Start is reached.
   Require(!fixture.StartAttack(null, true) && reachedAttack == 0, "Unparried heavy bypassed native pushback gate");
   // The parry adds the RapierHeavyAttack component that the next line reads, and its window must
   // already be open in the same frame.
   RapierHeavyAttack.RecordSuccessfulParry(fixture);
   var heavy = go.GetComponent<RapierHeavyAttack>(); Require(heavy && heavy.CanRiposte(fixture), "Parry not ready in registering frame");
   // Only the heavy attack may bypass the gate, so a primary attack must still be rejected.
   Require(!fixture.StartAttack(null, false) && reachedAttack == 0, "Primary attack bypassed native pushback gate");
   Set(fixture, "m_blocking", true); Set(fixture, "m_secondaryAttack", true);
   // Drives the private input handler for one 0.02 s tick while block and secondary input are
   // held, as a real click would.
   AccessTools.Method(typeof(Player), "PlayerAttackInput").Invoke(fixture, new object[] { 0.02f });
   Require(reachedAttack == 1, "Immediate parry click did not reach Attack.Start in the same input tick");
   // The prefix rejected the attack, so the parry bonus and the knockback must both still be in
   // place.
   Require(fixture.IsKnockedBack() && heavy.CanRiposte(fixture), "Rejected attack spent the bonus or erased pushback");
   Set(fixture, "m_inDodge", true); fixture.StartAttack(null, true);
   Require(reachedAttack == 1, "Riposte bypassed dodge gate");
   Set(fixture, "m_inDodge", false); Set(fixture, "m_rightItem", PrefabManager.Cache.GetPrefab<GameObject>("SwordIron").GetComponent<ItemDrop>().m_itemData);
   fixture.StartAttack(null, true); Require(reachedAttack == 1, "Weapon switch retained knockback bypass");
   // Restores the rapier, then grants a window that began 5 s ago with the 4 s default, so it
   // expired 1 s ago.
   Set(fixture, "m_rightItem", rapier);
   ((RiposteWindow)AccessTools.Field(typeof(RapierHeavyAttack), "riposte").GetValue(heavy)).Grant(Time.time - 5f, RiposteWindow.DefaultDuration);
   fixture.StartAttack(null, true); Require(reachedAttack == 1, "Expired parry bypassed knockback gate");
   // These components are added only before the one call that is meant to succeed. Rigidbody is
   // added only when it is missing.
   go.AddComponent<Animator>(); go.AddComponent<CharacterAnimEvent>();
   if (!go.GetComponent<Rigidbody>()) go.AddComponent<Rigidbody>();
   RapierHeavyAttack.RecordSuccessfulParry(fixture); acceptFixtureAttack = true;
   Require(fixture.StartAttack(null, true), "Eligible riposte was not accepted");
   Require(!fixture.IsKnockedBack() && !heavy.CanRiposte(fixture), "Accepted riposte did not clear pushback and consume its one use");
   var speed = (HeavyAttackSpeed)AccessTools.Field(typeof(RapierHeavyAttack), "speed").GetValue(heavy);
   // Apply(1, false) must return 2, which means the fast 2x speed was chosen.
   Require(speed != null && Math.Abs(speed.Apply(1f, false) - 2f) < 0.0001f, "Accepted immediate riposte did not choose fast speed");
   // Clears the fixture's attack state before the report and teardown.
   heavy.Cancel(); Set(fixture, "m_currentAttack", null);
   report.AppendLine("PASS native PlayerAttackInput -> Humanoid.StartAttack: click in parry registration frame reaches Attack.Start despite pushback and held block; primary/unparried/expired/switched/dodging attacks do not bypass; rejected input preserves bonus and force");
   report.AppendLine("PASS accepted-riposte postfix: consumes one bonus, clears pushback and selects 2x speed; fixture substitutes Attack.Start resource/animation body");
  } finally {
   // Removes the patch first, then detaches the hand-made ZDO and drops the fixture reference
   // before destroying the object.
   harmony.UnpatchSelf(); if (view) Set(view, "m_zdo", null); fixture = null; UnityEngine.Object.DestroyImmediate(go);
  }
 }
}
}
