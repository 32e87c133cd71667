/*
 * Runs in the editor and in play mode, and rebuilds the static definition table from every
 * ItemDefinition under Resources/ItemDefinitions; if two assets share an id, the later one
 * replaces the earlier.
 */
using UnityEngine;

[ExecuteAlways]
public class ItemDefinitionLoader : MonoBehaviour
{
    void OnEnable()
    {
        // The table is cleared first, so re-enabling never leaves stale entries.
        ItemDefinition.definitions.Clear();
        var items = Resources.LoadAll<ItemDefinition>("ItemDefinitions");
        foreach (var item in items)
        {
            if (item == null) continue;
            ItemDefinition.definitions[item.id] = item;
        }
        Debug.Log($"Loaded {ItemDefinition.definitions.Count} item definitions.");
    }
}
