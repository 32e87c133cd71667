/*
 * Item data holding an item's print cost as rows of item id and count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ItemDataPrintCost : ItemData
{
	[Header("ItemDataPrintCost")]
	public List<ItemCostRow> costs;

	[Serializable]
	public class ItemCostRow
	{
		public int id;

		public int count;
	}
}
