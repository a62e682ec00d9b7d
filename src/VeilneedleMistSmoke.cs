/*
 * Checks a prefab processed by VeilneedleMist.Add against the native Mistwalker sword and throws
 * InvalidOperationException at the first mismatch. On the inactive prefab it checks the single
 * Demister and its force field, the absence of geometry, and two particle layers that match the
 * native material and rate but emit from the blade mesh. A temporary active clone then checks
 * emission and Demister registration across enable and disable. Last, it confirms the native
 * prefab was not changed, and it appends PASS lines as each stage succeeds.
 */
using System;using System.Text;using Jotunn.Managers;using UnityEngine;
namespace AlternatingRapier {
 // Exercise the mist copy, its fog clearing and its equip lifecycle.
 internal static class VeilneedleMistSmoke {
  internal static void Check(GameObject prefab,StringBuilder report) {
   var native=PrefabManager.Cache.GetPrefab<GameObject>("SwordMistwalker").transform.Find("attach");
   var nativeDemister=native.GetComponentInChildren<Demister>(true);
   var nativeField=nativeDemister.GetComponent<ParticleSystemForceField>();
   var root=prefab.transform.Find("attach/RapierMesh");var mist=root.Find(VeilneedleMist.EffectName);
   Require(mist,"Missing mist hierarchy");
   var demisters=mist.GetComponentsInChildren<Demister>(true);Require(demisters.Length==1,"Expected exactly one Demister");
   var demister=demisters[0];var field=demister.GetComponent<ParticleSystemForceField>();
   Require(field && field.enabled,"Missing active fog force field");
   // Fog clearing must match the native sword exactly: same field shape, same start and end range.
   Require(field.shape==nativeField.shape && field.startRange==nativeField.startRange
    && field.endRange==nativeField.endRange,"Fog field shape or range differs from native Mistwalker");
   Require(demister.m_disableForcefieldDelay==nativeDemister.m_disableForcefieldDelay,"Fog field lifetime differs");
   // The field's radius follows its world scale, so any scale in the parent chain would change the
   // cleared area.
   Require(field.transform.lossyScale==Vector3.one,"Fog field radius was scaled");
   // Inactive prefab references never execute OnEnable.
   Require(!Demister.GetDemisters().Contains(demister),
    "Inactive item prefab registered as a live fog clearer");
   Require(mist.GetComponentsInChildren<MeshRenderer>(true).Length==0
    && mist.GetComponentsInChildren<Collider>(true).Length==0,
    "Effect copied unwanted native sword geometry or colliders");
   var nativeSystems=native.GetComponentsInChildren<ParticleSystem>(true);
   var systems=mist.GetComponentsInChildren<ParticleSystem>(true);
   // Exactly two layers, matching the native count.
   Require(systems.Length==nativeSystems.Length && systems.Length==2,"Missing native mist layer");
   var bladeMesh=root.Find("Veilneedle_1").GetComponent<MeshFilter>().sharedMesh;
   // Layers are paired by index, which relies on the copy keeping the native hierarchy order.
   for (int n=0;n<systems.Length;n++) {
    Require(systems[n].shape.mesh==bladeMesh,"Mist does not follow custom blade mesh");
    Require(systems[n].GetComponent<ParticleSystemRenderer>().sharedMaterial==nativeSystems[n].GetComponent<ParticleSystemRenderer>().sharedMaterial,
     "Mist particle material differs from native");
    // Only the constant value of the emission rate is compared.
    Require(systems[n].emission.rateOverTime.constant==nativeSystems[n].emission.rateOverTime.constant,
     "Mist emission differs from native");
   }
   GameObject clone=null;
   try {
    // Activating an instance runs OnEnable, which is what registers a Demister as live.
    clone=UnityEngine.Object.Instantiate(root.gameObject);clone.transform.localScale=Vector3.one;clone.SetActive(true);
    var liveDemister=clone.GetComponentInChildren<Demister>(true);Require(Demister.GetDemisters().Contains(liveDemister),
     "Equipped visual did not register fog clearing");
    int verified=0;
    foreach (var p in clone.GetComponentsInChildren<ParticleSystem>(true)) {
     // Advances each layer 2 s from a restart, including children and at fixed time steps. Each
     // layer must then hold at least one particle.
     p.Simulate(2,true,true,true);Require(p.particleCount>0,"Mist layer did not emit");verified+=p.particleCount;
    }
    // Disabling and re-enabling stand in for unequip and re-equip. Registration must follow each
    // change.
    clone.SetActive(false);
    Require(!Demister.GetDemisters().Contains(liveDemister),
     "Unequipped visual left fog clearing active");
    clone.SetActive(true);
    Require(Demister.GetDemisters().Contains(liveDemister),
     "Re-equipped visual failed to restore clearing");
    // Deactivated before destruction so it leaves the live list before the finally block runs.
    clone.SetActive(false);
    report.AppendLine("PASS Veilneedle mist: two native layers; "+verified+" live particles; custom blade emission mesh");
    report.AppendLine("PASS Veilneedle fog clearing: native "+field.shape+" field, range "+field.startRange+".."+field.endRange+"; equip/unequip/re-equip lifecycle");
   } finally { if (clone) UnityEngine.Object.DestroyImmediate(clone);}
   // Runs after the clone is gone, to prove the copy shared no changes with the native visual.
   Require(native.Find("Mistwalker").GetComponent<MeshRenderer>().enabled,
    "Native Mistwalker visual was changed");
   // Loading must never mutate the native Mistwalker emitter set.
   Require(nativeSystems[0].shape.mesh!=bladeMesh && nativeSystems[1].shape.mesh!=bladeMesh,
    "Native Mistwalker emitter was changed");report.AppendLine("PASS native Mistwalker geometry and emitters preserved");
  }
  /// <summary>
  /// Turns a failed check into an exception that carries the given message.
  /// </summary>
  static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
 }
}
