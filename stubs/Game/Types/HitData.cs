// Part of the game stand-in: HitData, one hit's damage, direction, point and push, with its DamageTypes.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public static DamageTypes operator *(DamageTypes damage, float multiplier)
        {
            damage.Modify(multiplier);
            return damage;
        }

        // Each damage type by name, for the hit log.
        internal IEnumerable<(string type, float value)> Types()
        {
            yield return ("damage", m_damage); yield return ("blunt", m_blunt); yield return ("slash", m_slash);
            yield return ("pierce", m_pierce); yield return ("chop", m_chop); yield return ("pickaxe", m_pickaxe);
            yield return ("fire", m_fire); yield return ("frost", m_frost); yield return ("lightning", m_lightning);
            yield return ("poison", m_poison); yield return ("spirit", m_spirit);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public Character m_attacker;
}
