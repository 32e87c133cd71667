/*
 * One slot rule for a container. A rule can allow item ids, allow tags and forbid tags, and can
 * apply to one slot or to all.
 */
using UnityEngine;

[System.Serializable]
public class ItemSlotRestriction
{
    /// <summary>
    /// -1, or any negative value, applies the rule to every slot.
    /// </summary>
    public int index = -1;
    public string spriteName;
    public int[] allowedTypeIds;
    public string[] allowedTags;
    public string[] disallowedTags;

    /// <summary>
    /// The checks run in order: id whitelist, tag whitelist, tag blacklist. A null or empty array
    /// skips its check. For example, with allowedTypeIds {5}, an item of id 7 is refused.
    /// </summary>
    public bool DisallowItem(int ix, Item item)
    {
        if (index >= 0 && index != ix) return false;

        if ((allowedTypeIds?.Length ?? 0) > 0)
        {
            var typeAllowed = false;
            foreach (var typeId in allowedTypeIds)
            {
                if (item.id == typeId) typeAllowed = true;
            }
            if (!typeAllowed) return true;
        }
        if((allowedTags?.Length ?? 0) > 0)
        {
            var tagAllowed = false;
            foreach(var tag in allowedTags)
            {
                // Tags are read through item.def, so the item's id must have a definition.
                foreach(var itemTag in item.def.tags)
                {
                    if (tag == itemTag) tagAllowed = true;
                }
            }
            if (!tagAllowed) return true;
        }
        if ((disallowedTags?.Length ?? 0) > 0)
        {
            foreach (var tag in disallowedTags)
            {
                foreach (var itemTag in item.def.tags)
                {
                    if (tag == itemTag) return true;
                }
            }
        }

        return false;
    }
}
