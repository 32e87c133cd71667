using System;
using UnityEngine;


/// <summary>
/// How a tile is mounted; a flipped hardpoint gun hangs upside down.
/// </summary>
[Serializable]
public class TileOrientationData : SubTileData
{
    [Header("TileOrientationData")]
    public bool isFlipped;
}
