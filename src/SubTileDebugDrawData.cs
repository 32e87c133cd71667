/*
 * Per-tile data that chooses the editor debug shape; offset and size place and scale the Cube
 * outline.
 */
using System;
using UnityEngine;


[Serializable]
public class SubTileDebugDrawData : SubTileData
{
    public enum DebugDrawType
    {
        None,
        Floor,
        FloorSparse,
        Cube,
        CubeHigh
    }
    [Header("SubTileDebugDrawData")]
    public DebugDrawType debugDrawType;
    public Vector3 offset = Vector3.zero;
    public Vector3 size = Vector3.one;
}
