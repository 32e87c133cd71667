/*
 * An asset describing one tile type by id: its prefab, nested tiles, typed data and occupancy
 * flags. Definitions are found through the static idToDefinition registry, which the loader fills.
 */
using System.Collections.Generic;
using UnityEngine;


[CreateAssetMenu(fileName = "NewSubTile", menuName = "SubNotAClone/Sub Tile Definition")]
public class SubTileDefinition : ScriptableObject
{
    public int id;
    public string displayName;
    public GameObject prefab;
    public List<SubTiler.TilerPiece> nestedTiles;
    [SerializeReference]
    public List<SubTileData> subTileData;

    [System.Serializable]
    public class STFlags
    {
        public Vector3Int p;
        public byte flags;
    }

    [HideInInspector]
    public List<STFlags> offsetFlags;
    [HideInInspector]
    public Vector3Int gridRadius;

    /// <summary>
    /// Shared by all code and keyed by id; empty until SubTileDefinitionLoader.Load runs.
    /// </summary>
    public static Dictionary<int, SubTileDefinition> idToDefinition = new();

    public static bool TryGet(int id, out SubTileDefinition def)
    {
        if (idToDefinition.TryGetValue(id, out def))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first entry assignable to T, so a request for a base type also matches
    /// subclasses; returns null if the list is null or nothing matches.
    /// </summary>
    public T Get<T>() where T : SubTileData
    {
        if (subTileData == null) return null;

        foreach (var subData in subTileData)
        {
            if (subData is T ret)
            {
                return ret;
            }
        }

        return null;
    }
}
