// Part of the game stand-in: Demister, a fog clearer that is live while it is enabled on an active object.
using System.Collections.Generic;
using UnityEngine;

public class Demister : MonoBehaviour
{
    private static readonly List<Demister> s_demisters = new List<Demister>();
    public float m_disableForcefieldDelay;

    public static List<Demister> GetDemisters() => s_demisters;

    private void OnEnable() { if (!s_demisters.Contains(this)) s_demisters.Add(this); }
    private void OnDisable() => s_demisters.Remove(this);
}
