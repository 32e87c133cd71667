/*
 * Asset describing a spawnable entity, plus a static registry from id to definition that every
 * caller shares; TryGet returns false for any id not loaded into it.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewEntityDefinition", menuName = "SubNotAClone/Enemy Definition")]
public class EntityDefinition : ScriptableObject
{
    public int id;
    public string displayName;
    public GameObject prefab;
    public static Dictionary<int, EntityDefinition> definitions = new Dictionary<int, EntityDefinition>();

    public static bool TryGet(int id, out EntityDefinition def)
    {
        return definitions.TryGetValue(id, out def);
    }
}
