/*
 * Rebuilds the tile definition registry from every SubTileDefinition asset under a Resources
 * folder, on enable in both edit and play mode.
 */
using UnityEngine;


[ExecuteAlways]
public class SubTileDefinitionLoader : MonoBehaviour
{
    public void OnEnable()
    {
        Load();
    }

    public static void Load()
    {
        SubTileDefinition.idToDefinition.Clear();
        var defs = Resources.LoadAll<SubTileDefinition>("SubTileDefinitions");
        foreach (var def in defs)
        {
            if (def != null)
            {
                // When two assets share an id, the one loaded later replaces the earlier one.
                SubTileDefinition.idToDefinition[def.id] = def;
            }
        }
        Debug.Log(string.Format("Loaded {0} subtile definitions.", SubTileDefinition.idToDefinition.Count));
    }
}
