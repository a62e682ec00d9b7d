/*
 * Builds a mist effect for the rapier from the native Mistwalker sword. The whole attach hierarchy
 * is copied under a new holder on the rapier mesh, and its sword geometry, colliders and equipped
 * child are removed. Particle emitters are moved to emit from the custom blade mesh. Force fields
 * and lights are moved to matching heights on the blade. The copy must contain exactly one
 * Demister before the holder is activated.
 */
using Jotunn.Managers; using UnityEngine;

namespace AlternatingRapier {
 // Copy the native Mistwalker FX hierarchy onto the rapier blade,
 // omitting its colliders and sword geometry.
 internal static class VeilneedleMist {
  internal const string EffectName = "VeilneedleMist";
  internal static void Add(GameObject prefab) {
   var root=prefab.transform.Find("attach/RapierMesh");
   // Calling Add again on the same prefab does nothing once the named holder exists.
   if (root.Find(EffectName)) return;
   var source=PrefabManager.Cache.GetPrefab<GameObject>("SwordMistwalker").transform;
   var native=source.Find("attach"); var visual=native.Find("Mistwalker");
   var bladeMesh=root.Find("Veilneedle_1").GetComponent<MeshFilter>().sharedMesh;
   var nativeMesh=visual.GetComponent<MeshFilter>().sharedMesh;
   var nativeBounds=nativeMesh.bounds;
   // The holder stays inactive during the edits, so the copied components do not run OnEnable on a
   // half-built copy.
   var holder=new GameObject(EffectName); holder.SetActive(false);
   holder.transform.SetParent(root,false);
   var copy=Object.Instantiate(native.gameObject,holder.transform,false).transform; copy.name="MistwalkerEffects";
   // Zeroes the copy's offset so it sits on the rapier mesh rather than at the native sword's
   // offset.
   copy.localPosition=Vector3.zero; copy.localRotation=Quaternion.identity; copy.localScale=Vector3.one;
   copy.gameObject.SetActive(true);
   var equipped=copy.Find("equiped"); if (equipped) Object.DestroyImmediate(equipped.gameObject);
   // DestroyImmediate removes components at once, so the searches below and the Demister count no
   // longer see them.
   foreach (var c in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
   foreach (var r in copy.GetComponentsInChildren<MeshRenderer>(true)) Object.DestroyImmediate(r);
   foreach (var f in copy.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f);
   // Any offset on the former visual node would shift every effect under it, so it is reset.
   var effectCarrier=copy.Find("Mistwalker"); effectCarrier.localPosition=Vector3.zero; effectCarrier.localRotation=Quaternion.identity; effectCarrier.localScale=Vector3.one;
   foreach (var particles in copy.GetComponentsInChildren<ParticleSystem>(true)) {
    particles.transform.localPosition=Vector3.zero;
    particles.transform.localRotation=Quaternion.identity;
    particles.transform.localScale=Vector3.one;
    var shape=particles.shape; shape.shapeType=ParticleSystemShapeType.Mesh;
    // Emit along the custom blade mesh.
    shape.mesh=bladeMesh;
    // With the mesh carrying all placement, the shape offsets are reset to their neutral values.
    shape.position=Vector3.zero; shape.rotation=Vector3.zero; shape.scale=Vector3.one;
   }
   // Map force fields onto the custom blade's height span and horizontal centre.
   foreach (var field in copy.GetComponentsInChildren<ParticleSystemForceField>(true)) {
    // Example: native bounds from y 0 to 1.2 with a field at 0.6 give t = 0.5, which places the
    // field at the middle of the blade height. InverseLerp clamps, so fields beyond the native
    // bounds land at the blade ends.
    float t=Mathf.InverseLerp(nativeBounds.min.y,nativeBounds.max.y,field.transform.localPosition.y);
    field.transform.localPosition=new Vector3(bladeMesh.bounds.center.x,
     Mathf.Lerp(bladeMesh.bounds.min.y,bladeMesh.bounds.max.y,t),
     bladeMesh.bounds.center.z);
    field.transform.localScale=Vector3.one;
   }
   foreach (var light in copy.GetComponentsInChildren<Light>(true)) {
    // The larger of y and z is used, so a light offset along either axis is mapped onto the blade
    // height.
    float along=Mathf.Max(light.transform.localPosition.y,light.transform.localPosition.z);
    float t=Mathf.InverseLerp(nativeBounds.min.y,nativeBounds.max.y,along);
    light.transform.localPosition=new Vector3(bladeMesh.bounds.center.x,
     Mathf.Lerp(bladeMesh.bounds.min.y,bladeMesh.bounds.max.y,t),
     bladeMesh.bounds.center.z);
   }
   // The copy must carry exactly one native Demister.
   if (copy.GetComponentsInChildren<Demister>(true).Length!=1) throw new System.InvalidOperationException("Expected one native Mistwalker Demister");
   // Activating last means the Demister sees the finished copy.
   holder.SetActive(true);
  }
 }
}
