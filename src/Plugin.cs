/*
 * Registers a set of rapier items for Valheim through Jotunn, binds their settings, and starts
 * procedural thrust animations when a rapier attack trigger is sent. Awake binds the config
 * entries and runs a one-time ParryWindow migration. It then hooks Register to the vanilla-prefab
 * event and applies every Harmony patch in the assembly. Register clones the iron sword for each
 * catalog entry and rebuilds its damage and attack data from the catalog, an optional balance
 * prefab and the config. It also stores the sword's attack trigger name in PrimaryTrigger, which
 * TriggerPatch compares against every trigger together with Equipped. OnDestroy removes the event
 * hook and the patches.
 */
namespace AlternatingRapier
{
    using BepInEx;
    using BepInEx.Configuration;
    using HarmonyLib;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using System;
    using System.Reflection;
    using UnityEngine;

    /// <summary>
    /// Guid is also the Harmony id used for patching and unpatching. The hard dependency keeps
    /// BepInEx from loading this plugin without Jotunn.
    /// </summary>
    [BepInPlugin(Guid, "Rapiers of Valheim", "1.0.4")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.norsavex.valheim.alternatingrapier";
        public const string PrefabName = "NorsavexRapier";
        public const string ItemName = "Duelist's Rapier";
        internal static Plugin Instance;
        /// <summary>
        /// Reflection handle to a private VisEquipment field, read by Equipped as a fallback when
        /// the current weapon gives no answer. If the field is absent, AccessTools yields null and
        /// the fallback returns false.
        /// </summary>
        private static readonly FieldInfo VisualRightItem = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
        /// <summary>
        /// Stays null until Register runs, so TriggerPatch returns early before any rapier exists.
        /// </summary>
        internal static string PrimaryTrigger;
        /// <summary>
        /// The entries are static so patches and other components can read them. Those described as
        /// needing a restart are read only inside Register.
        /// </summary>
        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<bool> Animate;
        internal static ConfigEntry<bool> ThirdSlash;
        internal static ConfigEntry<bool> VideoReferenceMotion;
        internal static ConfigEntry<bool> ChestSweepWheel;
        internal static ConfigEntry<bool> FencingFootwork;
        internal static ConfigEntry<bool> FencingBlock;
        internal static ConfigEntry<float> FirstAdvance;
        internal static ConfigEntry<float> SecondAdvance;
        internal static ConfigEntry<float> HeavySpeed;
        internal static ConfigEntry<float> HeavyNormalSpeed;
        internal static ConfigEntry<float> HeavyParryWindow;
        internal static ConfigEntry<float> HeavyDistance;
        internal static ConfigEntry<float> HeavyDuration;
        internal static ConfigEntry<SecondThrustStyle> FollowupStyle;
        internal static ConfigEntry<ThirdSlashStyle> FinisherStyle;
        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony patches;

        private void Awake()
        {
            // Set first so Warn and LogInfo work for anything called during the rest of Awake.
            Instance = this;
            NeedleBlade.BindConfig(Config);
            HeavySpeed = Config.Bind("Heavy Attack", "AnimationSpeed", 2.0f,
                new ConfigDescription("Parry follow-up heavy-attack speed multiplier. The existing " +
                "AnimationSpeed setting now applies only to the next heavy attack inside ParryWindow after a successful parry while wielding a rapier.", new AcceptableValueRange<float>(1f,3f)));
            HeavyNormalSpeed = Config.Bind("Heavy Attack", "NormalAnimationSpeed", 1.2f,
                new ConfigDescription("Heavy-attack speed without a recent successful parry. " +
                "1.2 is 20 percent faster than the native animation. The lunge still applies.", new AcceptableValueRange<float>(1f,3f)));
            HeavyParryWindow = Config.Bind("Heavy Attack", "ParryWindow", RiposteWindow.DefaultDuration,
                new ConfigDescription("Seconds after a successful parry to begin one fast heavy attack. " +
                "Ordinary or failed blocks do not grant it. Unequipping the weapon, death, or stagger clears it. 0 disables the bonus.", new AcceptableValueRange<float>(0f,5f)));
            // HeavyParryWindow is bound first so the stored value is loaded before the flag is
            // checked. While the flag is false, the window passes through UpgradeDuration once,
            // the flag is set, and Save writes both values immediately. Later launches skip this
            // block and keep whatever the user set.
            var migrated = Config.Bind("Compatibility", "ParryWindow103Migrated", false,
                "Tracks the one-time upgrade of the old 2-second ParryWindow to 4 seconds. Leave enabled after migration; other window values are preserved.");
            if (!migrated.Value)
            {
                HeavyParryWindow.Value = RiposteWindow.UpgradeDuration(HeavyParryWindow.Value, false);
                migrated.Value = true;
                Config.Save();
            }
            HeavyDistance = Config.Bind("Heavy Attack", "LungeDistance", 2.5f,
                new ConfigDescription("Forward heavy-attack lunge in metres on clear ground. " +
                "Obstacles and interruptions shorten it; 0 disables the lunge.", new AcceptableValueRange<float>(0f,3f)));
            HeavyDuration = Config.Bind("Heavy Attack", "LungeDuration", 0.25f,
                new ConfigDescription("Maximum lunge duration in seconds. Movement follows the thrust " +
                "and shortens to fit a faster animation.", new AcceptableValueRange<float>(0.15f,0.6f)));
            Damage = Config.Bind("Combat", "PierceDamage", 42f, new ConfigDescription("Iron Rapier base piercing damage; restart after changing.", new AcceptableValueRange<float>(1f,500f)));
            Stamina = Config.Bind("Combat", "StaminaPerThrust", 8f, new ConfigDescription("Iron Rapier stamina per normal attack; restart after changing.", new AcceptableValueRange<float>(1f,50f)));
            Reach = Config.Bind("Combat", "Reach", 2.0f, new ConfigDescription("Normal attack reach in metres; restart after changing.", new AcceptableValueRange<float>(1f,3f)));
            Animate = Config.Bind("Animation", "CustomThrusts", true, "Enable the original procedural right/left thrust animation.");
            FencingBlock = Config.Bind("Animation", "FencingBlock", true,
                "Fencing guard with the left fist braced against the hip and a neutral sword wrist. " +
                "Uses native leg pose and movement while blocking. Native shield/offhand blocking is retained. " +
                "Visual pose only; block strength, parry timing and blocking movement speed are unchanged.");
            VideoReferenceMotion = Config.Bind("Animation", "VideoReferenceMotion", true,
                "Use the supplied video reference: elevated follow-up, overhead wrist preparation, " +
                "descending cut and torso turn. False restores v0.1.9 motion. Applies on next attack through config manager; restart for manual edits.");
            ChestSweepWheel = Config.Bind("Animation", "ChestSweepWheel", true,
                "Use the accepted v0.3.0 chest sweep and palm-up thrust; ThirdSlashStyle selects the finisher. " +
                "False preserves the v0.2.3 trajectories. Applies on next attack through config manager; restart for manual edits.");
            FinisherStyle = Config.Bind("Animation", "ThirdSlashStyle", ThirdSlashStyle.FrontDiagonal,
                "FrontDiagonal: slash across the front from the upper left shoulder to the lower right hip. " +
                "RightSideWheel: preserve the v0.3.0 finisher. Uses ChestSweepWheel mode; the first " +
                "two attacks are unchanged. Applies on the next attack through a config manager; restart after manual edits.");
            ThirdSlash = Config.Bind("Combat", "ThirdSlash", true,
                "Add the selected third slash after the two thrusts. False restores the two-hit combo. " +
                "Restart after changing.");
            FencingFootwork = Config.Bind("Animation", "FencingFootwork", true,
                "Right foot leads, left foot follows without passing it. False restores v0.1.4 native footwork and movement. Restart after editing the file.");
            FirstAdvance = Config.Bind("Combat", "FirstThrustAdvance", 0.65f, new ConfigDescription("Forward travel in metres for the first thrust; blocked by terrain and walls.", new AcceptableValueRange<float>(0f,0.8f)));
            SecondAdvance = Config.Bind("Combat", "SecondThrustAdvance", 0.8f, new ConfigDescription("Forward travel in metres for the second thrust; blocked by terrain and walls.", new AcceptableValueRange<float>(0f,0.8f)));
            FollowupStyle = Config.Bind("Animation", "SecondThrustStyle", SecondThrustStyle.PalmUpShoulder,
                "PalmUpShoulder: retract to the left shoulder, palm up, then extend. ForwardSweep: preserve " +
                "the v0.1.3 animation. Changes apply on the next attack when edited through a config manager.");
            // Items are built only after vanilla prefabs exist, because each one clones SwordIron
            // and may read a balance prefab from the cache.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            // The smoke-report hook is attached only when this environment variable is set to a
            // non-empty value.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RAPIER_SMOKE_REPORT")))
                ItemManager.OnItemsRegisteredFejd += LineupSmoke.Run;
            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // TriggerPatch.
            patches = new Harmony(Guid);
            patches.PatchAll();
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // The null-conditional covers an Awake that failed before the Harmony instance was
            // created.
            patches?.UnpatchSelf();
        }

        /// <summary>
        /// Any exception stops the loop, so later catalog entries are not registered. It also skips
        /// the unsubscribe, leaving this handler attached to the event. Items already added earlier
        /// in the loop stay registered.
        /// </summary>
        private void Register()
        {
            try
            {
                foreach (RapierDefinition rapier in RapierCatalog.All)
                {
                    ItemConfig itemConfig = new ItemConfig { Name = rapier.Name, Description = rapier.Description, CraftingStation = rapier.Station, MinStationLevel = rapier.Level, Requirements = rapier.Recipe };
                    CustomItem item = new CustomItem(rapier.Id, "SwordIron", itemConfig);
                    ItemDrop component = item.ItemDrop;
                    // Calls MemberwiseClone through reflection to give this item its own shallow
                    // copy of the shared data before any field is edited. Nested Attack objects
                    // are still shared after this, which is why both attacks are cloned separately
                    // further down.
                    component.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component.m_itemData.m_shared, null);
                    ItemDrop.ItemData.SharedData shared = component.m_itemData.m_shared;
                    ItemDrop.ItemData.SharedData balance = null;
                    // A catalog entry that names a balance prefab takes its damages, stamina,
                    // block and durability from that sword. A missing prefab throws and aborts
                    // registration.
                    if (!string.IsNullOrEmpty(rapier.BalancePrefab))
                    {
                        GameObject balanceObject = PrefabManager.Cache.GetPrefab<GameObject>(rapier.BalancePrefab);
                        if (!balanceObject) throw new InvalidOperationException("Missing Deep North sword " + rapier.BalancePrefab);
                        balance = balanceObject.GetComponent<ItemDrop>().m_itemData.m_shared;
                    }
                    shared.m_name = rapier.Name;
                    shared.m_description = itemConfig.Description;
                    shared.m_weight = 1.5f;
                    shared.m_movementModifier = -0.03f;
                    string section = "Weapon - " + rapier.Name;
                    // The balance sword's slash and pierce are merged into one pierce default, so
                    // slash 90 plus pierce 0 gives 90. For the element default, Frost reads the
                    // balance frost value and any other element reads its lightning value.
                    float defaultPierce = balance == null ? rapier.Pierce : balance.m_damages.m_slash + balance.m_damages.m_pierce;
                    float defaultElement = balance == null ? rapier.ElementDamage : rapier.Element == "Frost" ? balance.m_damages.m_frost : balance.m_damages.m_lightning;
                    // The base rapier (PrefabName) uses the global Combat entries. Every other
                    // rapier gets its own "Weapon - name" section. ElementDamage is bound per
                    // weapon for all of them, including the base rapier.
                    float pierce = rapier.Id == PrefabName ? Damage.Value : Config.Bind(section, "PierceDamage", defaultPierce, "Base damage; restart after changes.").Value;
                    float stamina = rapier.Id == PrefabName ? Stamina.Value : Config.Bind(section, "Stamina", balance == null ? rapier.Stamina : balance.m_attack.m_attackStamina, "Stamina per normal attack; restart after changes.").Value;
                    float elementDamage = Config.Bind(section, "ElementDamage", defaultElement, "Base elemental damage in this weapon's assigned element; restart after changes.").Value;
                    // Damage starts from the balance sword's full set, keeping any other damage
                    // types, or from all zeros. Slash is then cleared and pierce is clamped to at
                    // least 1.
                    shared.m_damages = balance == null ? default : balance.m_damages;
                    shared.m_damages.m_slash = 0f;
                    shared.m_damages.m_pierce = Mathf.Max(1f, pierce);
                    AddElement(ref shared.m_damages, rapier.Element, Mathf.Max(0f, elementDamage));
                    // Defaults are 3 pierce per level for the wooden rapier and 6 for the rest,
                    // plus 5 element per level only when base element damage is positive. With a
                    // balance sword, these defaults are replaced by its per-level values, with
                    // slash folded into pierce: slash 6 and pierce 0 become pierce 6.
                    shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = rapier.Id == "Rapier_Wood" ? 3f : 6f };
                    AddElement(ref shared.m_damagesPerLevel, rapier.Element, elementDamage > 0f ? 5f : 0f);
                    if (balance != null)
                    {
                        shared.m_damagesPerLevel = balance.m_damagesPerLevel;
                        shared.m_damagesPerLevel.m_pierce += shared.m_damagesPerLevel.m_slash;
                        shared.m_damagesPerLevel.m_slash = 0f;
                    }
                    // Block power per level is copied only from a balance sword; otherwise the
                    // cloned iron sword value is kept.
                    shared.m_blockPower = balance == null ? rapier.Block : balance.m_blockPower;
                    if (balance != null)
                    {
                        shared.m_blockPowerPerLevel = balance.m_blockPowerPerLevel;
                    }
                    shared.m_attackForce = 15f;
                    shared.m_backstabBonus = 3f;
                    shared.m_timedBlockBonus = 2f;
                    shared.m_maxQuality = 4;
                    shared.m_maxDurability = balance == null ? 175f : balance.m_maxDurability;
                    shared.m_durabilityPerLevel = 50f;
                    shared.m_skillType = Skills.SkillType.Swords;
                    // Cloned so the edits below do not alter the source Attack object that is
                    // still shared after the shallow copy.
                    shared.m_attack = shared.m_attack.Clone();
                    Attack attack = shared.m_attack;
                    // Every rapier is cloned from SwordIron, so each pass stores the same trigger
                    // name.
                    PrimaryTrigger = attack.m_attackAnimation;
                    // Three chain levels line up with the trigger suffixes 0 to 2 that
                    // TriggerPatch recognises. With two levels, the "2" trigger is not expected.
                    attack.m_attackChainLevels = ThirdSlash.Value ? 3 : 2;
                    attack.m_attackRandomAnimations = 0;
                    attack.m_attackAngle = 4f;
                    attack.m_attackRayWidth = 0.12f;
                    attack.m_attackRayWidthCharExtra = 0.05f;
                    attack.m_attackRange = Reach.Value;
                    attack.m_attackHeight = 1.2f;
                    attack.m_attackOffset = 0f;
                    attack.m_attackOriginJoint = "";
                    // The stamina cost never drops below 1, even if the config entry holds a
                    // smaller value.
                    attack.m_attackStamina = Mathf.Max(1f, stamina);
                    attack.m_lastChainDamageMultiplier = 1f;
                    attack.m_damageMultiplier = 1f;
                    attack.m_multiHit = false;
                    attack.m_hitThroughWalls = false;
                    attack.m_speedFactor = 0.45f;
                    attack.m_speedFactorRotation = 0.7f;
                    shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                    // The heavy attack reaches 0.3 m beyond the normal attack and costs double
                    // stamina, so the default 8 becomes 16.
                    shared.m_secondaryAttack.m_attackRange = Reach.Value + 0.3f;
                    shared.m_secondaryAttack.m_attackAngle = 4f;
                    shared.m_secondaryAttack.m_attackRayWidth = 0.12f;
                    shared.m_secondaryAttack.m_attackRayWidthCharExtra = 0.05f;
                    shared.m_secondaryAttack.m_attackStamina = Mathf.Max(1f, stamina) * 2f;
                    RapierModel.ReplaceImported(item.ItemPrefab, rapier.Id);
                    // Only the Veilneedle prefab gets the mist component.
                    if (rapier.Id == "Rapier_Veilneedle") VeilneedleMist.Add(item.ItemPrefab);
                    shared.m_icons = new[] { RapierAssets.Icon(rapier.Id) };
                    // A rejected item is treated as a failure of the whole registration, not just
                    // this entry.
                    if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Jotunn rejected rapier registration.");
                    Logger.LogInfo("Registered " + rapier.Id + " (" + rapier.Name + ")");
                }
                // Unhooked only after every rapier is added, so a later firing of the event does
                // not register duplicates.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
            }
            catch (Exception e)
            {
                Logger.LogError("Rapier registration failed: " + e);
            }
        }

        /// <summary>
        /// Sets, not adds, the single damage field that matches the element name. A null or
        /// unrecognised name leaves the damage unchanged, and each value is written into the
        /// matching field.
        /// </summary>
        private static void AddElement(ref HitData.DamageTypes damage, string element, float value)
        {
            switch (element)
            {
                case "Spirit": damage.m_spirit = value; break;
                case "Frost": damage.m_frost = value; break;
                case "Fire": damage.m_fire = value; break;
                case "Lightning": damage.m_lightning = value; break;
            }
        }

        /// <summary>
        /// Runs after each animation trigger is applied. Harmony's __1 names the method's second
        /// argument, which the patch compares against trigger names.
        /// </summary>
        [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
        private static class TriggerPatch
        {
            static void Postfix(ZSyncAnimation __instance, string __1)
            {
                // Returns when custom thrusts are disabled or no rapier has been registered yet.
                if (!Animate.Value || string.IsNullOrEmpty(PrimaryTrigger)) return;
                int chainLevel;
                // Only the primary trigger plus a chain digit counts, so a trigger named X + "1"
                // gives level 1. Any other trigger is ignored.
                if (__1 == PrimaryTrigger + "0") chainLevel = 0;
                else if (__1 == PrimaryTrigger + "1") chainLevel = 1;
                else if (__1 == PrimaryTrigger + "2") chainLevel = 2;
                else return;
                // Searches upward from the animator's object to the owning character.
                Humanoid character = __instance.GetComponentInParent<Humanoid>();
                if (!Equipped(character)) return;
                // The animation component is added the first time it is needed and reused for
                // every later attack by that character.
                RapierAnimation animation = character.GetComponent<RapierAnimation>() ?? character.gameObject.AddComponent<RapierAnimation>();
                animation.Begin(character, chainLevel);
            }
        }

        internal static void Warn(string message)
        {
            // Does nothing until Awake has set Instance.
            Instance?.Logger.LogWarning(message);
        }

        internal static void LogInfo(string message)
        {
            Instance?.Logger.LogInfo(message);
        }

        /// <summary>
        /// Checks first the equipped weapon's drop-prefab name against the catalog. It then falls
        /// back to the visual right-hand item hash, returning false for a null character or when
        /// neither check matches.
        /// </summary>
        internal static bool Equipped(Humanoid character)
        {
            ItemDrop.ItemData weapon = character?.GetCurrentWeapon();
            if (weapon?.m_dropPrefab && RapierCatalog.Contains(weapon.m_dropPrefab.name)) return true;
            VisEquipment visuals = character?.GetVisEquipment();
            // The pattern match fails, giving false, when the field handle is missing or the value
            // is not an int.
            if (visuals != null && VisualRightItem?.GetValue(visuals) is int hash) return RapierCatalog.Contains(hash);
            return false;
        }
    }
}
