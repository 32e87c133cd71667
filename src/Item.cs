/*
 * A serializable item stack: a definition id, a count, a durability and an owning container id.
 * The definition and container are looked up from their ids on each access. Display names are
 * cached: the durability-dependent name is kept per durability value, and the name with count is
 * kept per count. Capacity helpers ask the container manager how large a stack may be in a given
 * container.
 */
using System;
using UnityEngine;

[Serializable]
public class Item
{
    public int id = 0;
    public int count = 0;
    public float durability = 0;
    /// <summary>
    /// 0 means the item is in no container, and the container property then returns null.
    /// </summary>
    public int containerId = 0;

    /// <summary>
    /// Starts at -1, so the first call to NameWCount always builds the string.
    /// </summary>
    private int lastCount = -1;
    private string lastNameWCount;

    public ItemContainer container
    {
        get
        {
            if (containerId == 0) return null;
            ContainerManager.instance.idToContainer.TryGetValue(containerId, out var cont);
            return cont;
        }
    }

    public ItemDefinition def
    {
        get
        {
            // Logs an error and returns null for an unknown id, so callers use def?. where that
            // can happen.
            if (ItemDefinition.TryGet(id, out var def)) return def;
            Debug.LogError($"Failed to get def for {id}");
            return null;
        }
    }

    public Item CloneWithCount(int newCount)
    {
        // Copies all four public fields, changing only the count.
        return new Item() { id = id, count = newCount, durability = durability, containerId = containerId };
    }

    float _displayNameDurability;
    string _displayName;
    public string DisplayName
    {
        get
        {
            // The cached name is reused while durability is unchanged; for type None, _displayName
            // is never set, so the fall-through runs.
            if ((durability == _displayNameDurability || def?.durabilityReplacementType == ItemDefinition.DurabilityReplacementType.None) && _displayName != null) return _displayName;
            if (def?.durabilityReplacementType == ItemDefinition.DurabilityReplacementType.PlayerId)
            {
                // For PlayerId, durability rounded to an int is a player id; "{d}" is replaced
                // with that player's name, or "Player" if none is found.
                if (!SessionInfo.TryGetName(Mathf.RoundToInt(durability), out var playerName)) playerName = "Player";
                _displayName = def.displayName.Replace("{d}", playerName);
                _displayNameDurability = durability;
                return _displayName;
            }
            if (def?.durabilityReplacementType == ItemDefinition.DurabilityReplacementType.ItemId)
            {
                // If the durability names no item definition, nothing is cached and the plain name
                // is returned.
                if (ItemDefinition.TryGet(Mathf.RoundToInt(durability), out var namedDef))
                {
                    _displayName = def.displayName.Replace("{d}", namedDef.displayName);
                    _displayNameDurability = durability;
                    return _displayName;
                }
            }
            return def?.displayName;
        }
    }

    public string NameWCount(int? overrideCount = null)
    {
        if (def.maxStackSize <= 1) return DisplayName;
        // A null or zero override uses the stack's own count.
        var count = overrideCount != null && overrideCount != 0 ? overrideCount.Value : this.count;
        // The cache is keyed only on count.
        if (lastCount != count)
        {
            lastCount = count;
            lastNameWCount = $"{count}x {DisplayName}";
        }
        return lastNameWCount;
    }

    public int RemainingCapacity(ItemContainer cont)
    {
        // For example, a stack limit of 10 and a count of 7 leave room for 3.
        return ContainerManager.StackSizeInCont(this, cont) - count;
    }
    public int RemainingCapacity(int contId)
    {
        return ContainerManager.StackSizeInCont(this, contId) - count;
    }

    public override string ToString()
    {
        return $"Item{{id={id}, count={count}, durability={durability}, containerId={containerId}}}";
    }
}
