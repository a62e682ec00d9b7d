// Part of the game stand-in: ZNetView and ZDO, the network identity of an object; every object is owned locally.
using UnityEngine;

public class ZDO
{
    public int m_prefab;
    public bool Owner { get; set; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        string prefabName = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        m_zdo = new ZDO { m_prefab = prefabName.GetStableHashCode(), Owner = true };
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.Owner;
}
