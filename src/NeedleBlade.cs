/*
 * Replaces a rapier prefab's placeholder blade with a scaled and rotated copy of the Needle
 * prefab's largest mesh. BindConfig registers the settings; if it has not run, Apply uses its own
 * fallbacks, including a thickness of 1 instead of 0.12. Apply measures the placeholder's long
 * axis in its parent's space, finds the Needle mesh's tip end, and sizes the new blade so its base
 * sits at the placeholder's hilt end. The new object is named NeedleBlade, which makes repeated
 * calls return early, and the placeholder is hidden afterwards.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

/// Replaces the plain placeholder blade with the game's Needle mesh.
public static class NeedleBlade {
    private static ConfigEntry<bool> _enabled, _flip;
    private static ConfigEntry<float> _roll, _lengthMul, _thicknessMul, _baseInset;

    public static void BindConfig(ConfigFile config) {
        _enabled = config.Bind("Plains Rapier Blade", "UseVanillaNeedle", true,
            "Replace the placeholder blade with the game's Needle mesh.");
        _flip = config.Bind("Plains Rapier Blade", "FlipNeedle", false,
            "Turn the needle around if the tip ends up in the hilt.");
        _roll = config.Bind("Plains Rapier Blade", "RollDegrees", 0f,
            "Spin the needle around the blade axis.");
        _lengthMul = config.Bind("Plains Rapier Blade", "LengthMultiplier", 1f,
            "1 = same length as the placeholder blade.");
        _thicknessMul = config.Bind("Plains Rapier Blade", "ThicknessMultiplier", 0.12f,
            "Scale the needle's thickness independently of its length. The designed rapier fit is 0.12.");
        _baseInset = config.Bind("Plains Rapier Blade", "BaseInset", -0.015f,
            "Slide the needle along the blade axis (negative = deeper into the hilt collar).");
    }

    /// Borrow the vanilla Needle's mesh + materials, sized to the placeholder.
    public static void Apply(GameObject rapierPrefab) {
        // Each null-conditional fallback applies when BindConfig has not been called.
        bool flip = _flip?.Value ?? false;
        float roll = _roll?.Value ?? 0f;
        float lengthMul = _lengthMul?.Value ?? 1f;
        float thicknessMul = _thicknessMul?.Value ?? 1f;
        float baseInset = _baseInset?.Value ?? -0.015f;
        // A missing enable setting counts as enabled.
        if (_enabled != null && !_enabled.Value) return;

        Transform placeholder = FindDeep(rapierPrefab.transform, "Blade_Placeholder");
        if (!placeholder) {
            Jotunn.Logger.LogWarning($"NeedleBlade: 'Blade_Placeholder' not found on {rapierPrefab.name}");
            return;
        }
        GameObject needle = PrefabManager.Cache.GetPrefab<GameObject>("Needle");
        if (!needle) {
            Jotunn.Logger.LogWarning("NeedleBlade: vanilla 'Needle' prefab not found, keeping placeholder.");
            return;
        }

        // Use the largest mesh on the prefab as the blade.
        MeshFilter meshFilter = null;
        MeshRenderer meshRenderer = null;
        foreach (MeshFilter filter in needle.GetComponentsInChildren<MeshFilter>(true)) {
            MeshRenderer candidate = filter.GetComponent<MeshRenderer>();
            if (!filter.sharedMesh || !candidate) continue;
            // The largest mesh is chosen by the squared diagonal of its bounds; on a tie, the
            // first one found is kept.
            if (meshFilter == null || filter.sharedMesh.bounds.size.sqrMagnitude > meshFilter.sharedMesh.bounds.size.sqrMagnitude) {
                meshFilter = filter;
                meshRenderer = candidate;
            }
        }
        if (!meshFilter) {
            Jotunn.Logger.LogWarning("NeedleBlade: no mesh found on the Needle prefab.");
            return;
        }

        Transform bladeHome = placeholder.parent;
        // A blade already fitted under this parent means nothing is left to do, so a second call
        // adds no duplicate.
        if (bladeHome.Find("NeedleBlade")) return;

        // The placeholder's longest bounds axis is its blade axis; both ends are taken into the
        // parent's space, and the end nearer the parent's origin is treated as the hilt end.
        Bounds slot = placeholder.GetComponent<MeshFilter>().sharedMesh.bounds;
        int slotAxis = LongestAxis(slot.size);
        Vector3 axis = AxisVector(slotAxis);
        Vector3 slotProxA = ToParent(placeholder, slot.center - axis * slot.extents[slotAxis]);
        Vector3 slotProxB = ToParent(placeholder, slot.center + axis * slot.extents[slotAxis]);
        // For ends at (0,0,0.1) and (0,0,0.9), the near end is the 0.1 one, the direction is +z,
        // and the length is 0.8 times lengthMul.
        Vector3 slotProx = slotProxA.sqrMagnitude < slotProxB.sqrMagnitude ? slotProxA : slotProxB;
        Vector3 slotDist = slotProxA.sqrMagnitude < slotProxB.sqrMagnitude ? slotProxB : slotProxA;
        Vector3 slotDir = (slotDist - slotProx).normalized;
        float slotLength = (slotDist - slotProx).magnitude * lengthMul;

        Mesh needleMesh = meshFilter.sharedMesh;
        Bounds meshBounds = needleMesh.bounds;
        int meshAxis = LongestAxis(meshBounds.size);     // blade axis of the needle mesh
        Vector3 meshDir = AxisVector(meshAxis);
        // meshDir is made to point toward the tip: it is negated when the tip is at the min end,
        // and flip inverts that choice.
        if (TipIsAtMinEnd(needleMesh, meshAxis) ^ flip) meshDir = -meshDir;

        float meshLength = meshBounds.size[meshAxis];
        // A slot of 0.8 and a mesh of 1.6 give a scale of 0.5; with thickness 0.12, the cross axes
        // become 0.06 while the length axis stays at 0.5.
        float scale = slotLength / Mathf.Max(meshLength, 0.0001f);
        Vector3 scaleV = Vector3.one * scale * thicknessMul;
        scaleV[meshAxis] = scale;                     // length stays true either way

        // The mesh-space base point is the end opposite the tip.
        Vector3 meshProx = meshBounds.center - meshDir * meshBounds.extents[meshAxis];
        GameObject blade = new GameObject("NeedleBlade") { layer = placeholder.gameObject.layer };
        blade.transform.SetParent(bladeHome, false);

        // The mesh axis is aligned to the slot first and then rolled about it; the base point is
        // later scaled and rotated the same way and subtracted, so it lands on the hilt end.
        Quaternion rot = Quaternion.AngleAxis(roll, slotDir) * Quaternion.FromToRotation(meshDir, slotDir);
        blade.transform.localRotation = rot;
        blade.transform.localScale = scaleV;
        // Put the needle's base at the placeholder's hilt end, shifted by the inset.
        blade.transform.localPosition = slotProx + slotDir * baseInset - rot * Vector3.Scale(meshProx, scaleV);

        blade.AddComponent<MeshFilter>().sharedMesh = needleMesh;
        var renderer = blade.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = meshRenderer.sharedMaterials;
        renderer.shadowCastingMode = meshRenderer.shadowCastingMode;
        renderer.receiveShadows = meshRenderer.receiveShadows;

        placeholder.gameObject.SetActive(false);
        Jotunn.Logger.LogInfo($"NeedleBlade: fitted vanilla Needle to {rapierPrefab.name} (scale {scale:0.00}).");
    }

    /// <summary>
    /// Applies the transform's own scale, rotation and translation, in that order, to map a local
    /// point into the parent's space.
    /// </summary>
    private static Vector3 ToParent(Transform t, Vector3 local) =>
        t.localPosition + t.localRotation * Vector3.Scale(t.localScale, local);

    /// <summary>
    /// Ties favor x, then y.
    /// </summary>
    private static int LongestAxis(Vector3 v)
        => (v.x >= v.y && v.x >= v.z) ? 0 : (v.y >= v.z ? 1 : 2);
    private static Vector3 AxisVector(int i) => i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);

    /// Tip is the blade end with the narrower cross-section.
    private static bool TipIsAtMinEnd(Mesh mesh, int axis) {
        // Without readable vertices there is no preference, so only the flip setting decides the
        // direction.
        if (!mesh.isReadable) return false;
        Vector3[] verts = mesh.vertices;
        Bounds b = mesh.bounds;
        float min = b.min[axis], max = b.max[axis];
        // Each end band is 15% of the length, and the average distance of its vertices from the
        // central axis measures its thickness; the thinner end is the tip.
        float band = (max - min) * 0.15f;
        float sumMin = 0, sumMax = 0; int nMin = 0, nMax = 0;
        foreach (Vector3 v in verts) {
            Vector3 d = v - b.center; d[axis] = 0;
            if (v[axis] < min + band) { sumMin += d.magnitude; nMin++; }
            else if (v[axis] > max - band) { sumMax += d.magnitude; nMax++; }
        }
        if (nMin == 0 || nMax == 0) return false; // no preference
        return (sumMin / nMin) < (sumMax / nMax);
    }

    /// <summary>
    /// Depth-first search that checks the root itself and returns the first match.
    /// </summary>
    private static Transform FindDeep(Transform root, string name) {
        if (root.name == name) return root;
        foreach (Transform child in root) {
            Transform r = FindDeep(child, name);
            if (r) return r;
        }
        return null;
    }
}
