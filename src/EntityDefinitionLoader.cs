/*
 * Rebuilds the shared definition registry on enable from every definition asset in the
 * EntityDefinitions resources folder; an asset with a duplicate id replaces the one loaded before
 * it.
 */
using UnityEngine;

public class EntityDefinitionLoader : MonoBehaviour
{
    private void OnEnable()
    {
        EntityDefinition.definitions.Clear();
        var all = Resources.LoadAll<EntityDefinition>("EntityDefinitions");
        foreach (var def in all)
        {
            if (def != null)
            {
                EntityDefinition.definitions[def.id] = def;
            }
        }
        Debug.Log($"Loaded {EntityDefinition.definitions.Count} entity definitions.");
    }
}
