/*
 * Server-side printing of an item at the sub tile's printer. A client calls TryPrintObject, and
 * the server checks that the item has a print cost and that the printer can start. It reports the
 * result to the caller. On success it spawns a dropped item of count 1 at the print spot, hands it
 * to the printer, and waits until the print stops running.
 */
using System.Threading;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ItemPrintBehavior : NetworkBehaviour
{
	[ServerRpc(RequireOwnership = false)]
	public void TryPrintObject(int id, NetworkConnection caller = null)
	{
		TryPrintObjectAsync(id, caller);
	}

	private async void TryPrintObjectAsync(int id, NetworkConnection caller)
	{
		CompanyPrinterBehavior printer = GetComponentInParent<RenderedSubTile>().GetComponentInChildren<CompanyPrinterBehavior>();
		// Only an item the console offers, a defined one with a print cost, is printed.
		if (!(ItemDefinition.TryGet(id, out var definition) && definition.Get<ItemDataPrintCost>()?.costs?.Count > 0) || !printer.StartPrintServer())
		{
			ClientPrintStatus(caller, success: false);
			return;
		}
		ClientPrintStatus(caller, success: true);
		GameObject printed = Object.Instantiate(Stuff.DroppedObjectPrefab, printer.printSpot.position, printer.printSpot.rotation);
		NetworkObject networkObject = printed.GetComponent<NetworkObject>();
		DroppedItemBehavior droppedItemBehavior = printed.GetComponent<DroppedItemBehavior>();
		RenderedSubTile subTile = GetComponentInParent<RenderedSubTile>();
		droppedItemBehavior.InitializeServer(subTile.subId.Value, printer.printSpot.position, new Item
		{
			containerId = 0,
			count = 1,
			durability = 1f,
			id = id
		});
		Spawn(networkObject);
		printer.SetPrintObjectServer(networkObject);
		// Keeps the async method alive one frame at a time until the printer reports the print
		// done.
		while (printer.printRunning.Value)
		{
			await Awaitable.NextFrameAsync();
		}
	}

	[TargetRpc]
	private void ClientPrintStatus(NetworkConnection conn, bool success)
	{
		// Only success makes the local player leave its seat; failure does nothing on the client.
		if (success)
		{
			Seat seat = Seat.MySeat();
			if (seat != null)
			{
				seat.LeaveSeat();
			}
		}
	}
}
