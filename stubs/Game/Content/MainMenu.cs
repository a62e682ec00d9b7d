// Part of the game stand-in: the main-menu bootstrap that builds every prefab in code, fills ObjectDB and spawns things.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using SharedData = ItemDrop.ItemData.SharedData;

public static class MainMenu
{
    public static event Action Ready;

    private static readonly Dictionary<string, GameObject> Prefabs = new();
    private static GameObject holder;
    private static Transform root;

    // Builds the prefabs and ObjectDB once, then raises Ready (each call raises it again).
    public static void Start()
    {
        if (!holder || !ObjectDB.instance) Build();
        Ready?.Invoke();
    }

    public static GameObject Prefab(string name) => Prefabs.TryGetValue(name, out GameObject prefab) && prefab ? prefab : null;

    public static Player SpawnPlayer(Vector3 position) => Object.Instantiate(Prefab("Player"), position, Quaternion.identity).GetComponent<Player>();

    public static GameObject SpawnDummy(Vector3 position) => Object.Instantiate(Prefab("TrainingDummy"), position, Quaternion.identity);

    // A large static box on "terrain" whose top face is y=0.
    public static void CreateGround()
    {
        GameObject ground = PrefabKit.Node("Ground", null, new Vector3(0f, -0.5f, 0f), "terrain");
        ground.AddComponent<BoxCollider>().size = new Vector3(500f, 1f, 500f);
    }

    private static void Build()
    {
        if (holder) Object.DestroyImmediate(holder);
        Prefabs.Clear();
        holder = new GameObject("Prefabs");
        holder.SetActive(false);
        root = holder.transform;

        EffectList hitEffect = Effect("vfx_HitSparks", new Color(1f, 0.8f, 0.4f));
        EffectList blockEffect = Effect("vfx_Block", new Color(0.8f, 0.8f, 0.8f));
        EffectList perfectBlockEffect = Effect("vfx_PerfectBlock", new Color(1f, 0.95f, 0.6f));

        var items = new List<GameObject>();
        Material iron = PrefabKit.Material("IronWeapons_mat", new Color(0.6f, 0.62f, 0.65f));
        GameObject swordIron = Sword(items, "SwordIron", "$item_sword_iron", iron, new HitData.DamageTypes { m_slash = 55f, m_pierce = 10f },
            new HitData.DamageTypes { m_slash = 6f }, 20f, 0f, 200f, hitEffect, blockEffect);
        AddTrail(swordIron.transform.Find("attach"));
        Sword(items, "SwordWood", "$item_sword_wood", PrefabKit.Material("WoodenWeapons_mat", new Color(0.55f, 0.4f, 0.25f)),
            new HitData.DamageTypes { m_slash = 20f }, new HitData.DamageTypes { m_slash = 3f }, 8f, 0f, 100f, hitEffect, blockEffect);
        Sword(items, "SwordBlackmetal", "$item_sword_blackmetal", PrefabKit.Material("BlackmetalWeapons_mat", new Color(0.15f, 0.16f, 0.18f)),
            new HitData.DamageTypes { m_slash = 95f }, new HitData.DamageTypes { m_slash = 6f }, 32f, 0f, 200f, hitEffect, blockEffect);
        Sword(items, "SwordGold", "$item_sword_gold", PrefabKit.Material("GoldWeapons_mat", new Color(0.9f, 0.75f, 0.3f)),
            new HitData.DamageTypes { m_slash = 100f }, new HitData.DamageTypes { m_slash = 6f }, 40f, 0f, 250f, hitEffect, blockEffect);
        Sword(items, "SwordGold_FrostFire", "$item_sword_gold_frostfire", PrefabKit.Material("GoldWeapons_frost_mat", new Color(0.7f, 0.85f, 1f)),
            new HitData.DamageTypes { m_slash = 115f, m_frost = 30f }, new HitData.DamageTypes { m_slash = 6f, m_frost = 2f }, 58f, 3f, 300f, hitEffect, blockEffect);
        Sword(items, "SwordGold_BloodLightning", "$item_sword_gold_bloodlightning", PrefabKit.Material("GoldWeapons_lightning_mat", new Color(0.8f, 0.3f, 0.9f)),
            new HitData.DamageTypes { m_slash = 120f, m_lightning = 40f }, new HitData.DamageTypes { m_slash = 6f, m_lightning = 2f }, 58f, 3f, 300f, hitEffect, blockEffect);
        Mistwalker(items, hitEffect, blockEffect);

        GameObject needle = Item(items, "Needle", "$item_needle", 0.1f);
        PrefabKit.Model("needle", needle.transform, new PrefabKit.MeshBuilder().Taper(0f, 0.5f, 0.02f, 0.002f, 8).Build("needle"),
            PrefabKit.Material("needle_mat", new Color(0.3f, 0.25f, 0.2f)), new Vector3(0f, 0.05f, 0f));
        FitCollider(needle);
        foreach (var (name, color) in new[] {
                     ("Wood", new Color(0.55f, 0.4f, 0.25f)), ("FineWood", new Color(0.7f, 0.55f, 0.35f)), ("YggdrasilWood", new Color(0.4f, 0.5f, 0.7f)),
                     ("LeatherScraps", new Color(0.45f, 0.3f, 0.2f)), ("WolfPelt", new Color(0.8f, 0.8f, 0.85f)), ("LinenThread", new Color(0.9f, 0.88f, 0.8f)),
                     ("Bronze", new Color(0.8f, 0.5f, 0.25f)), ("Copper", new Color(0.85f, 0.45f, 0.3f)), ("Iron", new Color(0.55f, 0.56f, 0.6f)),
                     ("Silver", new Color(0.85f, 0.87f, 0.9f)), ("BlackMetal", new Color(0.2f, 0.2f, 0.22f)), ("FlametalNew", new Color(0.9f, 0.4f, 0.1f)),
                     ("Gold", new Color(1f, 0.8f, 0.2f)), ("Carapace", new Color(0.3f, 0.35f, 0.5f)), ("Mandible", new Color(0.6f, 0.6f, 0.5f)),
                     ("Eitr", new Color(0.3f, 0.6f, 1f)), ("CharredBone", new Color(0.25f, 0.2f, 0.2f)), ("SurtlingCore", new Color(1f, 0.5f, 0.1f)),
                     ("OrbFrostFire", new Color(0.6f, 0.8f, 1f)), ("OrbThunderBlood", new Color(0.7f, 0.1f, 0.3f)) })
        {
            GameObject item = Item(items, name, "$item_" + name.ToLowerInvariant(), 1f);
            PrefabKit.Model("model", item.transform, PrefabKit.Box(name, new Vector3(0.2f, 0.15f, 0.2f)), PrefabKit.Material(name + "_mat", color), new Vector3(0f, 0.075f, 0f));
            FitCollider(item);
        }

        Station("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), new Color(0.55f, 0.4f, 0.25f));
        Station("forge", "$piece_forge", new Vector3(2f, 1.2f, 1.5f), new Color(0.4f, 0.3f, 0.3f));
        Station("blackforge", "$piece_blackforge", new Vector3(2f, 1.6f, 1.5f), new Color(0.15f, 0.15f, 0.2f));

        Register(PlayerPrefab.Build(root, PrefabKit.Material("PlayerSkin_mat", new Color(0.85f, 0.7f, 0.6f)), blockEffect, perfectBlockEffect));
        Register(Dummy());

        var db = new GameObject("_GameMain");
        db.SetActive(false);
        ObjectDB objectDb = db.AddComponent<ObjectDB>();
        objectDb.m_items.AddRange(items);
        db.SetActive(true);
    }

    private static GameObject Register(GameObject prefab) => Prefabs[prefab.name] = prefab;

    // An item prefab on layer "item": a root Rigidbody and ItemDrop; the caller adds the model and collider.
    private static GameObject Item(List<GameObject> items, string name, string token, float weight, SharedData shared = null)
    {
        GameObject go = Register(PrefabKit.Node(name, root, default, "item"));
        go.AddComponent<Rigidbody>();
        shared ??= new SharedData { m_maxQuality = 1 };
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_weight = weight;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_quality = 1, m_durability = shared.m_maxDurability, m_dropPrefab = go };
        items.Add(go);
        return go;
    }

    // A solid box collider on the item root around its meshes.
    private static void FitCollider(GameObject item)
    {
        var bounds = new Bounds();
        bool first = true;
        foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
        {
            Bounds b = filter.sharedMesh.bounds;
            foreach (Vector3 corner in new[] { b.min, b.max })
            {
                Vector3 p = item.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
                else bounds.Encapsulate(p);
            }
        }
        BoxCollider box = item.AddComponent<BoxCollider>();
        box.center = bounds.center;
        box.size = Vector3.Max(bounds.size, Vector3.one * 0.02f);
    }

    // A one-handed sword: "attach" holds the model with its blade along +Y from the grip at the origin.
    private static GameObject Sword(List<GameObject> items, string name, string token, Material material, HitData.DamageTypes damages,
        HitData.DamageTypes perLevel, float block, float blockPerLevel, float durability, EffectList hitEffect, EffectList blockEffect)
    {
        var shared = new SharedData
        {
            m_maxQuality = 4, m_maxDurability = durability, m_durabilityPerLevel = 50f, m_movementModifier = -0.05f,
            m_damages = damages, m_damagesPerLevel = perLevel, m_blockPower = block, m_blockPowerPerLevel = blockPerLevel,
            m_attackForce = 10f, m_backstabBonus = 3f, m_timedBlockBonus = 2f, m_skillType = Skills.SkillType.Swords,
            m_attack = new Attack
            {
                m_attackAnimation = PlayerPrefab.PrimaryAttack, m_attackChainLevels = 3, m_attackRange = 2f, m_attackAngle = 90f, m_attackHeight = 1f,
                m_attackRayWidth = 0.3f, m_attackStamina = 15f, m_damageMultiplier = 1f, m_lastChainDamageMultiplier = 2f,
                m_speedFactor = 0.2f, m_speedFactorRotation = 0.5f, m_multiHit = true, m_attackOriginJoint = "",
            },
            m_secondaryAttack = new Attack
            {
                m_attackAnimation = PlayerPrefab.SecondaryAttack, m_attackChainLevels = 1, m_attackRange = 2.2f, m_attackAngle = 90f, m_attackHeight = 1f,
                m_attackRayWidth = 0.3f, m_attackStamina = 30f, m_damageMultiplier = 3f, m_lastChainDamageMultiplier = 1f,
                m_speedFactor = 0.2f, m_speedFactorRotation = 0.5f, m_multiHit = true, m_attackOriginJoint = "",
            },
            m_hitEffect = hitEffect, m_blockEffect = blockEffect,
        };
        GameObject go = Item(items, name, token, 1f, shared);
        GameObject attach = PrefabKit.Node("attach", go.transform);
        PrefabKit.Model("default", attach.transform, SwordMesh(name), material);
        FitCollider(go);
        return go;
    }

    private static Mesh SwordMesh(string name) => new PrefabKit.MeshBuilder()
        .Box(new Vector3(0f, -0.02f, 0f), new Vector3(0.03f, 0.2f, 0.03f), Quaternion.identity)
        .Box(new Vector3(0f, 0.09f, 0f), new Vector3(0.18f, 0.03f, 0.04f), Quaternion.identity)
        .Taper(0.1f, 1.0f, 0.025f, 0.004f, 4, 0.3f)
        .Build(name);

    // The weapon trail: a MeleeWeaponTrail whose private _base and _tip are set as the prefab's serialized data would be.
    private static void AddTrail(Transform attach)
    {
        Transform trailBase = PrefabKit.Node("trail_base", attach, new Vector3(0f, 0.1f, 0f)).transform;
        Transform trailTip = PrefabKit.Node("trail_tip", attach, new Vector3(0f, 1.0f, 0f)).transform;
        MeleeWeaponTrail trail = PrefabKit.Node("trail", attach).AddComponent<MeleeWeaponTrail>();
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        typeof(MeleeWeaponTrail).GetField("_base", flags).SetValue(trail, trailBase);
        typeof(MeleeWeaponTrail).GetField("_tip", flags).SetValue(trail, trailTip);
    }

    // SwordMistwalker: attach/Mistwalker (the blade model) carries two mist emitters, the fog-clearing Demister with its force
    // field and a light; attach/equiped is the equip-only part.
    private static void Mistwalker(List<GameObject> items, EffectList hitEffect, EffectList blockEffect)
    {
        GameObject sword = Sword(items, "SwordMistwalker", "$item_sword_mistwalker", PrefabKit.Material("MistwalkerSword_mat", new Color(0.5f, 0.6f, 0.75f)),
            new HitData.DamageTypes { m_slash = 75f, m_frost = 20f }, new HitData.DamageTypes { m_slash = 6f }, 28f, 0f, 200f, hitEffect, blockEffect);
        Transform attach = sword.transform.Find("attach");
        GameObject blade = attach.Find("default").gameObject;
        blade.name = "Mistwalker";
        blade.transform.localPosition = new Vector3(0f, 0.02f, 0f);
        BoxCollider bladeCollider = blade.AddComponent<BoxCollider>();
        bladeCollider.center = new Vector3(0f, 0.45f, 0f);
        bladeCollider.size = new Vector3(0.18f, 1.1f, 0.05f);
        bladeCollider.isTrigger = true;
        Mesh mesh = blade.GetComponent<MeshFilter>().sharedMesh;
        foreach (var (name, rate, size, color) in new[] { ("mist", 30f, 0.25f, new Color(0.7f, 0.8f, 1f, 0.4f)), ("mist_sparkles", 12f, 0.05f, new Color(0.8f, 0.9f, 1f, 0.8f)) })
        {
            GameObject node = PrefabKit.Node(name, blade.transform, new Vector3(0f, 0.05f, 0f));
            ParticleSystem particles = node.AddComponent<ParticleSystem>();
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.mesh = mesh;
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSize = size;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
            node.AddComponent<ParticleSystemRenderer>().sharedMaterial = PrefabKit.Material(name + "_mat", color);
        }
        GameObject clearing = PrefabKit.Node("demister", blade.transform, new Vector3(0f, 0.6f, 0f));
        ParticleSystemForceField field = clearing.AddComponent<ParticleSystemForceField>();
        field.shape = ParticleSystemForceFieldShape.Cylinder;
        field.startRange = 0.5f;
        field.endRange = 6f;
        clearing.AddComponent<Demister>().m_disableForcefieldDelay = 1.5f;
        Light light = PrefabKit.Node("Point light", blade.transform, new Vector3(0f, 0.7f, 0f)).AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 3f;
        light.intensity = 1.2f;
        light.color = new Color(0.6f, 0.75f, 1f);
        PrefabKit.Node("equiped", attach);
    }

    private static void Station(string name, string token, Vector3 size, Color color)
    {
        GameObject station = Register(PrefabKit.Node(name, root, default, "piece"));
        station.AddComponent<Piece>();
        station.AddComponent<CraftingStation>().m_name = token;
        PrefabKit.Model("model", station.transform, PrefabKit.Box(name, size), PrefabKit.Material(name + "_mat", color), new Vector3(0f, size.y * 0.5f, 0f));
        BoxCollider box = station.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        box.size = size;
    }

    // A training dummy: a Character with 1000 health on layer "character", with a capsule like the player's; it has no
    // Rigidbody, so hits push it (IsKnockedBack) without moving it off its spot.
    private static GameObject Dummy()
    {
        GameObject dummy = PrefabKit.Node("TrainingDummy", root, default, "character");
        dummy.AddComponent<ZNetView>();
        CapsuleCollider capsule = dummy.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.3f;
        capsule.height = 1.8f;
        Character character = dummy.AddComponent<Character>();
        character.m_maxHealth = character.m_health = 1000f;
        PrefabKit.Model("model", dummy.transform, PrefabKit.Box("TrainingDummy", new Vector3(0.5f, 1.8f, 0.3f)),
            PrefabKit.Material("TrainingDummy_mat", new Color(0.6f, 0.5f, 0.3f)), new Vector3(0f, 0.9f, 0f));
        return dummy;
    }

    // An effect prefab (a short particle burst) and an EffectList that spawns it.
    private static EffectList Effect(string name, Color color)
    {
        GameObject fx = Register(PrefabKit.Node(name, root, default, "effect"));
        ParticleSystem particles = fx.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.loop = false;
        main.duration = 0.3f;
        main.startLifetime = 0.3f;
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 60f;
        fx.AddComponent<ParticleSystemRenderer>().sharedMaterial = PrefabKit.Material(name + "_mat", color);
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_enabled = true } } };
    }
}
