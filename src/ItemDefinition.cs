/*
 * A ScriptableObject asset that describes one item kind. It also holds the static id-to-definition
 * table that the loader fills and that every lookup uses. Typed data parts are stored as a
 * polymorphic list and found by type. The definition can spawn a local display copy of its prefab
 * with the solid colliders removed. The default display name fills the "{d}" placeholder with a
 * generic word.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[CreateAssetMenu(fileName = "NewItemDefinition", menuName = "SubNotAClone/Item Definition")]
public class ItemDefinition : ScriptableObject
{
    public static readonly string TAG_EQUIP_SUIT = "equip-suit";
    public static readonly string TAG_EQUIP_HEAD = "equip-head";
    /// <summary>
    /// Filled by ItemDefinitionLoader; TryGet reads it.
    /// </summary>
    public static Dictionary<int, ItemDefinition> definitions = new();

    public int id;
    [HideInInspector] public bool idLocked = false;
    [HideInInspector] public int previousId;
    public string displayName;
    public enum DurabilityReplacementType
    {
        None,
        PlayerId,
        ItemId,
    }
    public DurabilityReplacementType durabilityReplacementType;
    [TextArea] public string description;
    public Sprite sprite;
    public GameObject prefab; // Prefab for the item when dropped into the world
    public string[] tags;
    [Min(1)] public int maxStackSize = 1;
    /// <summary>
    /// SerializeReference lets the list hold different ItemData subclasses.
    /// </summary>
    [SerializeReference] public List<ItemData> itemData;

    public float maxDurability = -1; //used for (at the least) overlay display purposes

    public static bool TryGet(int id, out ItemDefinition def)
    {
        return definitions.TryGetValue(id, out def);
    }

    /// <summary>
    /// Returns the first entry of type T or a subclass of it, or null when there is no list or no
    /// match.
    /// </summary>
    public T Get<T>() where T : ItemData
    {
        if (itemData == null) return null;
        foreach (var data in itemData)
        {
            if (data is T returnData) return returnData;
        }
        return null;
    }

    /// <summary>
    /// Reused for each spawn and cleared afterwards, so no new list is made per spawn.
    /// </summary>
    List<Collider> tempColliders = new();
    public GameObject SpawnLocalNonPhysical()
    {
        if (prefab == null)
        {
            Debug.LogError($"def.id={id} displayName={displayName} missing prefab");
        }
        GameObject obj = Instantiate(prefab);
        obj.GetComponentsInChildren(tempColliders);
        foreach (var col in tempColliders)
        {
            // Trigger colliders are kept and only solid ones are destroyed, so the copy has no
            // physical collisions.
            if (col.isTrigger) continue;
            Destroy(col);
        }
        tempColliders.Clear();
        obj.SetActive(true);
        obj.name = "TMP - " + obj.name;
        obj.RecursivelySetNoRadar();
        return obj;
    }

    string _cachedDefaultReplaceDisplayName;
    public string DisplayName
    {
        get
        {
            // An empty cached value counts as not yet computed.
            if ((_cachedDefaultReplaceDisplayName ?? "") != "") return _cachedDefaultReplaceDisplayName;
            if (durabilityReplacementType == DurabilityReplacementType.PlayerId)
            {
                // For example, "{d}'s Card" becomes "Player's Card".
                _cachedDefaultReplaceDisplayName = displayName.Replace("{d}", "Player");
            }
            else if (durabilityReplacementType == DurabilityReplacementType.ItemId)
            {
                _cachedDefaultReplaceDisplayName = displayName.Replace("{d}", "Item");
            }
            else
            {
                _cachedDefaultReplaceDisplayName = displayName;
            }
            return _cachedDefaultReplaceDisplayName;
        }
    }
}
