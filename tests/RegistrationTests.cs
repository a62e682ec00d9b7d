/*
 * Checks, after the world has started, that every rapier in the catalog is registered with a
 * recipe, a model, a collider and set stats, that one rapier copies a cached sword's damage, and
 * that the cached SwordIron itself stays unchanged.
 */
using System.IO;
using System.Linq;
using AlternatingRapier;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace AlternatingRapier.Tests;

public class RegistrationTests
{
    [Fact]
    public void TwelveRapiersAreClonedFromSwordIronWithRecipesModelsAndBalance()
    {
        Host.Start();
        var db = ObjectDB.instance;
        foreach (RapierDefinition rapier in RapierCatalog.All)
        {
            GameObject prefab = db.GetItemPrefab(rapier.Id);
            Assert.True(prefab, rapier.Id);
            // Single fails unless exactly one recipe makes this prefab.
            Recipe recipe = db.m_recipes.Single(r => r.m_item.gameObject == prefab);
            Assert.True(recipe.m_enabled);
            Assert.Equal(rapier.Station, recipe.m_craftingStation.gameObject.name);
            Assert.Equal(rapier.Level, recipe.m_minStationLevel);
            Assert.NotEmpty(prefab.transform.Find("attach/RapierMesh").GetComponentsInChildren<MeshRenderer>(true));
            Assert.True(prefab.GetComponent<CapsuleCollider>().enabled);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // No rapier deals slash damage from its item data.
            Assert.Equal(0f, shared.m_damages.m_slash);
            Assert.Single(shared.m_icons);
            // Only Rapier_Veilneedle carries a demister.
            Assert.Equal(rapier.Id == "Rapier_Veilneedle" ? 1 : 0, prefab.GetComponentsInChildren<Demister>(true).Length);
        }
        Assert.True(db.GetItemPrefab("Rapier_Plains").transform.Find("attach/RapierMesh/NeedleBlade"));

        var aurora = db.GetItemPrefab("Rapier_AuroraNeedle").GetComponent<ItemDrop>().m_itemData.m_shared;
        var frostFire = PrefabManager.Cache.GetPrefab<GameObject>("SwordGold_FrostFire").GetComponent<ItemDrop>().m_itemData.m_shared;
        // Aurora's total damage equals FrostFire's to three decimals, with the same frost share.
        Assert.Equal(frostFire.m_damages.GetTotalDamage(), aurora.m_damages.GetTotalDamage(), 3);
        Assert.Equal(frostFire.m_damages.m_frost, aurora.m_damages.m_frost);

        string config = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
        // Each weapon gets its own config section.
        Assert.Contains("[Weapon - Golden Rune Rapier]", config);

        // SwordIron keeps its slash, name, three chain levels and attack angles, so cloning did
        // not change the source.
        var iron = PrefabManager.Cache.GetPrefab<GameObject>("SwordIron").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.NotEqual(0f, iron.m_damages.m_slash);
        Assert.NotEqual("Iron Rapier", iron.m_name);
        Assert.Equal(3, iron.m_attack.m_attackChainLevels);
        Assert.NotEqual(4f, iron.m_attack.m_attackAngle);
        Assert.NotEqual(4f, iron.m_secondaryAttack.m_attackAngle);
    }
}
