/*
 * Defines twelve rapiers with their display text, crafting station, station level, damage,
 * stamina, block, optional element and recipe. At first use it fills two lookup sets, one of ids
 * and one of their stable hashes, so other code can ask by name or by hash whether an item is one
 * of these rapiers.
 */
namespace AlternatingRapier;

/// <summary>
/// Plain mutable data for one rapier. BalancePrefab is set only through object initializers and
/// stays null for the other entries.
/// </summary>
internal sealed class RapierDefinition
{
    internal string Id, Name, Description, Station, Element;
    internal int Level;
    internal float Pierce, ElementDamage, Stamina, Block;
    internal Jotunn.Configs.RequirementConfig[] Recipe;
    internal string BalancePrefab;

    /// <summary>
    /// The parameter order differs from the field order: stamina comes before block, and the
    /// element damage follows the element name. For example, Wood gives level 1, pierce 12, stamina
    /// 4, block 4, no element and 0 element damage.
    /// </summary>
    internal RapierDefinition(
        string id,
        string name,
        string description,
        string station,
        int level,
        float pierce,
        float stamina,
        float block,
        string element,
        float elemental,
        params Jotunn.Configs.RequirementConfig[] recipe
    )
    {
        Id = id;
        Name = name;
        Description = description;
        Station = station;
        Level = level;
        Pierce = pierce;
        Stamina = stamina;
        Block = block;
        Element = element;
        ElementDamage = elemental;
        Recipe = recipe;
    }
}

internal static class RapierCatalog
{
    /// <summary>
    /// Entries without an element pass an empty string with 0 damage. The two level-4 blackforge
    /// rapiers each consume one SwordGold and also name a BalancePrefab.
    /// </summary>
    internal static readonly RapierDefinition[] All = new[]
    {
        new RapierDefinition("Rapier_Wood", "Wood Rapier", "A light practice blade. Two thrusts flow into a descending cut.", "piece_workbench", 1, 12, 4, 4, "", 0, R("Wood", 12, 4), R("LeatherScraps", 2, 1)),
        new RapierDefinition("Rapier_Bronze", "Bronze Rapier", "A bronze point and an open guard for a measured advance.", "forge", 1, 35, 6, 12, "", 0, R("Bronze", 8, 4), R("FineWood", 4, 1), R("LeatherScraps", 2, 1)),
        new RapierDefinition("NorsavexRapier", "Iron Rapier", "Swept iron bars protect the hand behind a slender thrusting blade.", "forge", 2, 42, 8, 21, "", 0, R("Iron", 15, 5), R("FineWood", 4, 1), R("LeatherScraps", 2, 1)),
        new RapierDefinition("Rapier_Silver", "Silver Rapier", "A silver cup shelters the hand; a cold gleam troubles the restless dead.", "forge", 3, 55, 10, 30, "Spirit", 25, R("Silver", 30, 10), R("FineWood", 4, 1), R("WolfPelt", 2, 1)),
        new RapierDefinition("Rapier_Plains", "Needle Rapier", "A deathsquito needle seated in a blackmetal guard.", "forge", 4, 95, 12, 39, "", 0, R("BlackMetal", 20, 8), R("Needle", 3, 5), R("LinenThread", 5, 2), R("FineWood", 4, 1)),
        new RapierDefinition("Rapier_SeekerWarden", "Seeker Warden", "Chitin plates and a pierced guard frame a keen Mistlands point.", "blackforge", 1, 115, 14, 48, "", 0, R("Carapace", 20, 8), R("Mandible", 2, 1), R("Iron", 10, 4), R("YggdrasilWood", 5, 2)),
        new RapierDefinition("Rapier_DvergrLantern", "Dvergr Lantern Rapier", "A red-lined basket and a blue lantern guide the point through the mist.", "blackforge", 1, 85, 14, 48, "Frost", 30, R("Copper", 15, 6), R("Iron", 10, 4), R("Eitr", 10, 5), R("LinenThread", 5, 2)),
        new RapierDefinition("Rapier_Veilneedle", "Veilneedle", "Eitr glints along an iridescent blade as enchanted mist parts the fog.", "blackforge", 2, 70, 14, 48, "Lightning", 45, R("Eitr", 25, 10), R("Carapace", 10, 4), R("Silver", 10, 4), R("YggdrasilWood", 5, 2)),
        new RapierDefinition("Rapier_BrokenHalo", "Broken Halo", "A shattered crown of charred wings guards a fallen warrior's blade.", "blackforge", 3, 120, 16, 57, "Spirit", 25, R("FlametalNew", 20, 8), R("CharredBone", 20, 8), R("Eitr", 10, 5)),
        new RapierDefinition("Rapier_Embercoil", "Embercoil", "A wavering blade, ember-bound leather and fine burning veins in dark metal.", "blackforge", 3, 105, 16, 57, "Fire", 40, R("FlametalNew", 20, 8), R("CharredBone", 10, 4), R("SurtlingCore", 5, 2), R("LinenThread", 5, 2)),
        new RapierDefinition("Rapier_AuroraNeedle", "Aurora Needle", "Northern light runs along a slender blade behind an open silver guard.", "blackforge", 4, 138, 16, 66, "Frost", 88, R("SwordGold", 1, 0), R("Gold", 20, 10), R("OrbFrostFire", 1, 1)) { BalancePrefab = "SwordGold_FrostFire" },
        new RapierDefinition("Rapier_GoldenRune", "Golden Rune Rapier", "Golden runes awaken in dark forged steel above a green-wrapped, gilded hilt.", "blackforge", 4, 180, 16, 66, "Lightning", 45, R("SwordGold", 1, 0), R("Gold", 20, 10), R("OrbThunderBlood", 1, 1)) { BalancePrefab = "SwordGold_BloodLightning" }
    };

    /// <summary>
    /// Holds item ids for Contains(string).
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Names = new();
    /// <summary>
    /// Holds the stable hashes of the same ids for Contains(int).
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> Hashes = new();

    /// <summary>
    /// Builds a requirement from the amount to craft and the amount for each upgrade level, with
    /// the fourth argument always true. For example, R("SwordGold", 1, 0) costs one gold sword to
    /// craft and none to upgrade.
    /// </summary>
    static Jotunn.Configs.RequirementConfig R(string item, int amount, int upgrade) => new(item, amount, upgrade, true);

    /// <summary>
    /// Runs before the class is first used, so both sets are full before any Contains call. A
    /// duplicate id would simply collapse into a single entry.
    /// </summary>
    static RapierCatalog()
    {
        foreach (var item in All)
        {
            Names.Add(item.Id);
            Hashes.Add(item.Id.GetStableHashCode());
        }
    }

    internal static bool Contains(string name) => Names.Contains(name);
    internal static bool Contains(int hash) => Hashes.Contains(hash);
}
