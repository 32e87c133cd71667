/*
 * Tile data for a light's channel, start-off flag and box light scale.
 */
using System;
using UnityEngine;

[Serializable]
public class SubTileLightData : SubTileData
{
	[Header("SubTileLightData")]
	public int channel;

	public bool startDisabled;

	public Vector3Int boxLightVolume;
}
