/*
 * Item data giving a position offset and local rotation for UI rendering.
 */
using System;
using UnityEngine;

[Serializable]
public class ItemDataUIRenderInfo : ItemData
{
	[Header("ItemDataUIRenderInfo")]
	public Vector3 offset;

	public Vector3 localRot;
}
