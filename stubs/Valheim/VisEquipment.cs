// Stand-in for Valheim's VisEquipment (which items a character's model shows; the body's skinned mesh).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Player m_playerComponent;
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backRight;
    public Transform m_backLeft;
    public Transform m_helmet;

    private int m_rightItem, m_leftItem, m_rightBackItem, m_leftBackItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    private int m_currentRightItem, m_currentLeftItem, m_currentRightBackItem, m_currentLeftBackItem, m_currentChestItem, m_currentLegItem, m_currentHelmetItem;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>();
    private List<GameObject> m_legItemInstances = new List<GameObject>();
    private GameObject m_helmetItemInstance;

    private void Awake()
    {
        if (m_playerComponent == null) m_playerComponent = GetComponent<Player>();
        // Each body draws with its own instance of the skin material, so one player's look is not every player's.
        if (m_bodyModel != null) m_bodyModel.sharedMaterials = m_bodyModel.materials;
    }

    private void Update() => UpdateVisuals();

    public void SetRightItem(int hash) => m_rightItem = hash;
    /// <summary>
    /// The variant argument is ignored here, unlike the game, whose VisEquipment shows the item's
    /// chosen variant.
    /// </summary>
    public void SetLeftItem(int hash, int variant) => m_leftItem = hash;
    public void SetRightBackItem(int hash, int variant) => m_rightBackItem = hash;
    public void SetLeftBackItem(int hash, int variant) => m_leftBackItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    /// <summary>
    /// Shoulder and utility items are stored, but UpdateVisuals never attaches them in this stub,
    /// while the game shows shoulder items such as capes on the model.
    /// </summary>
    public void SetShoulderItem(int hash, int variant) => m_shoulderItem = hash;
    public void SetUtilityItem(int hash) => m_utilityItem = hash;

    /// <summary>Swaps the shown item objects for those that were set since the last update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        Swap(ref m_currentRightItem, m_rightItem, ref m_rightItemInstance, m_rightHand);
        Swap(ref m_currentLeftItem, m_leftItem, ref m_leftItemInstance, m_leftHand);
        Swap(ref m_currentRightBackItem, m_rightBackItem, ref m_rightBackItemInstance, m_backRight);
        Swap(ref m_currentLeftBackItem, m_leftBackItem, ref m_leftBackItemInstance, m_backLeft);
        Swap(ref m_currentHelmetItem, m_helmetItem, ref m_helmetItemInstance, m_helmet);
        // Here chest and leg items each become one model copy under the character's root, not
        // armor pieces fitted to the body's skinned mesh as in the game.
        SwapAll(ref m_currentChestItem, m_chestItem, m_chestItemInstances);
        SwapAll(ref m_currentLegItem, m_legItem, m_legItemInstances);
    }

    private void Swap(ref int current, int wanted, ref GameObject instance, Transform parent)
    {
        if (current == wanted) return;
        current = wanted;
        if (instance != null) Destroy(instance);
        instance = AttachItem(wanted, parent != null ? parent : transform);
    }

    private void SwapAll(ref int current, int wanted, List<GameObject> instances)
    {
        if (current == wanted) return;
        current = wanted;
        foreach (GameObject instance in instances) if (instance != null) Destroy(instance);
        instances.Clear();
        GameObject attached = AttachItem(wanted, transform);
        if (attached != null) instances.Add(attached);
    }

    private static GameObject AttachItem(int hash, Transform parent)
    {
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        return prefab != null ? ItemModel(prefab, parent) : null;
    }

    /// <summary>
    /// The item's model where it is worn or held: a copy of the prefab's "attach" child, whose
    /// components wake as on the ground, else an empty marker named after the item.
    /// </summary>
    internal static GameObject ItemModel(GameObject prefab, Transform parent)
    {
        Transform attach = prefab.transform.Find("attach");
        GameObject instance = attach != null ? Instantiate(attach.gameObject, parent) : new GameObject(prefab.name);
        instance.transform.SetParent(parent, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        return instance;
    }
}
