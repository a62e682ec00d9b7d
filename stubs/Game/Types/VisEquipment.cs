// Part of the game stand-in: VisEquipment, which shows the equipped right-hand item on the hand bone.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private GameObject m_rightItemInstance;

    // Puts a copy of the item prefab's "attach" child under the right hand; an empty name shows nothing.
    public void SetRightItem(string prefabName)
    {
        int hash = string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();
        if (hash == m_currentRightItemHash && (hash == 0 || m_rightItemInstance)) return;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        m_currentRightItemHash = 0;
        if (hash == 0) return;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach || !m_rightHand)
        {
            Debug.LogWarning("No visual for item " + prefabName);
            return;
        }
        m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand, false);
        m_rightItemInstance.transform.localPosition = Vector3.zero;
        m_rightItemInstance.transform.localRotation = Quaternion.identity;
        m_currentRightItemHash = hash;
    }
}
