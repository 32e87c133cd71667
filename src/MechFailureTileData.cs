/*
 * Serialized tile data adding a list of initial failure flags.
 */
using UnityEngine;

[System.Serializable]
public class MechFailureTileData : SubTileData
{
    [Header("MechFailureTileData")]
    public System.Collections.Generic.List<bool> initialFailures;
}
