/*
 * Per-tile data that shifts a tile's placed position by a vector.
 */
using UnityEngine;


[System.Serializable]
public class OffsetTileData : SubTileData
{
    [Header("OffsetTileData")]
    public Vector3 offset;
}
