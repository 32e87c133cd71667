/*
 * Serializable parts of an item definition's data list, one class per kind of behaviour. Most only
 * carry fields set in the inspector. The container part also holds slot restrictions and checks a
 * proposed item against them.
 */
using UnityEngine;

[System.Serializable]
public class ItemData
{
}

[System.Serializable]
public class ContainerData : ItemData
{
    /// <summary>
    /// A negative Space pulls the section header up in the inspector.
    /// </summary>
    [Space(-10)]
    [Header("Container Data")]
    [Min(1)]
    public int slotCount = 1;
    public ItemSlotRestriction[] slotRestrictions;

    public bool DisallowItem(int ix, Item item)
    {
        // A null item or a negative id is never refused.
        if (item == null || item.id < 0) return false;
        // An item is refused if any one restriction refuses it for that slot index.
        foreach (var restriction in slotRestrictions)
        {
            if (restriction.DisallowItem(ix, item)) return true;
        }
        return false;
    }
}



[System.Serializable]
public class DrillData : ItemData
{
    [Space(-10)]
    [Header("Drill Data")]
    public float reach = 1.5f;
    public bool isHammer = false;
    public int damage = 0;
    public float maxChargeTime = 1;
}

[System.Serializable]
public class EquipData : ItemData
{
    [Space(-10)]
    [Header("Equip Data")]
    public string characterClothingObjectName;
    public GameObject equippedPrefab;
}

[System.Serializable]
public class ItemCarryData : ItemData
{
    [Space(-10)]
    [Header("Carry Data")]
    public float movespeedModifier = 0;
}

[System.Serializable]
public class ItemLightData : ItemData
{
    [Space(-10)]
    [Header("Light Data")]
    public bool unused;
}

[System.Serializable]
public class MeleeData : ItemData
{
    [Space(-10)]
    [Header("Melee Data")]

    public float swingRadius = 0.4f;
    public float swingDuration = 0.3f;
    public SwingEasing swingEasing = SwingEasing.EaseInOut;

    /// <summary>
    /// Values for the quick-click stab, kept apart from the swing values above.
    /// </summary>
    [Header("Stab (Quick Click)")]
    public float stabDuration = 0.25f;
    public float stabDistance = 0.8f;
}

[System.Serializable]
public class UseData : ItemData
{
    [Space(-10)]
    [Header("Use Data")]
    public string useType;
}
