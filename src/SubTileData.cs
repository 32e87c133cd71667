/*
 * Base class and two kinds of per-tile data, which definitions and placed tiles carry in
 * polymorphic lists and look up by type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


[Serializable]
public class SubTileData
{
}


[Serializable]
public class SubTileInventoryData : SubTileData
{
    [Header("Inventory Data")]
    public List<Item> items;
}


[Serializable]
public class HardpointChannelData : SubTileData
{
    [Header("HardpointChannelData")]
    public int channel;
    public int subChannel;
}
