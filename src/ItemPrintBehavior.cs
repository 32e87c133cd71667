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
	private bool initializedEarly;

	private bool initializedLate;

	[ServerRpc(RequireOwnership = false)]
	public void TryPrintObject(int id, NetworkConnection caller = null)
	{
		RpcWriter___Server_TryPrintObject___3266232555(id, caller);
	}

	private async void TryPrintObjectAsync(int id, NetworkConnection caller)
	{
		CompanyPrinterBehavior printer = GetComponentInParent<RenderedSubTile>().GetComponentInChildren<CompanyPrinterBehavior>();
		if (!printer.StartPrintServer())
		{
			ClientPrintStatus(caller, success: false);
			return;
		}
		ClientPrintStatus(caller, success: true);
		GameObject gameObject = Object.Instantiate(Stuff.DroppedObjectPrefab, printer.printSpot.position, printer.printSpot.rotation);
		NetworkObject networkObject = gameObject.GetComponent<NetworkObject>();
		DroppedItemBehavior droppedItemBehavior = gameObject.GetComponent<DroppedItemBehavior>();
		RenderedSubTile subTile = GetComponentInParent<RenderedSubTile>();
		droppedItemBehavior.InitializeServer(subTile.subId.Value, printer.printSpot.position, new Item
		{
			containerId = 0,
			count = 1,
			durability = 1f,
			id = id
		});
		Spawn(networkObject, (NetworkConnection)null, default(Scene));
		printer.SetPrintObjectServer(networkObject);
		while (printer.printRunning.Value)
		{
			await Awaitable.NextFrameAsync(default(CancellationToken));
		}
	}

	[TargetRpc]
	private void ClientPrintStatus(NetworkConnection conn, bool success)
	{
		RpcWriter___Target_ClientPrintStatus___214505783(conn, success);
	}

	public override void NetworkInitialize___Early()
	{
		if (!initializedEarly)
		{
			initializedEarly = true;
			base.NetworkInitialize___Early();
			RegisterServerRpc(0u, new ServerRpcDelegate(RpcReader___Server_TryPrintObject___3266232555));
			RegisterTargetRpc(1u, new ClientRpcDelegate(RpcReader___Target_ClientPrintStatus___214505783));
		}
	}

	public override void NetworkInitialize___Late()
	{
		if (!initializedLate)
		{
			initializedLate = true;
			base.NetworkInitialize___Late();
		}
	}

	public override void NetworkInitializeIfDisabled()
	{
		NetworkInitialize___Early();
		NetworkInitialize___Late();
	}

	private void RpcWriter___Server_TryPrintObject___3266232555(int id, NetworkConnection caller = null)
	{
		if (!base.IsClientInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteInt32(id);
		SendServerRpc(0u, writer, Channel.Reliable, DataOrderType.Default);
		writer.Store();
	}

	public void RpcLogic___TryPrintObject___3266232555(int id, NetworkConnection caller = null)
	{
		TryPrintObjectAsync(id, caller);
	}

	private void RpcReader___Server_TryPrintObject___3266232555(PooledReader reader, Channel channel, NetworkConnection conn)
	{
		int id = reader.ReadInt32();
		if (base.IsServerInitialized)
		{
			RpcLogic___TryPrintObject___3266232555(id, conn);
		}
	}

	private void RpcWriter___Target_ClientPrintStatus___214505783(NetworkConnection conn, bool success)
	{
		if (!base.IsServerInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because server is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteBoolean(success);
		SendTargetRpc(1u, writer, Channel.Reliable, DataOrderType.Default, conn, false, true);
		writer.Store();
	}

	private void RpcLogic___ClientPrintStatus___214505783(NetworkConnection conn, bool success)
	{
		if (success)
		{
			Seat seat = Seat.MySeat();
			if (seat != null)
			{
				seat.LeaveSeat(null);
			}
		}
	}

	private void RpcReader___Target_ClientPrintStatus___214505783(PooledReader reader, Channel channel)
	{
		bool success = reader.ReadBoolean();
		if (base.IsClientInitialized)
		{
			RpcLogic___ClientPrintStatus___214505783(base.LocalConnection, success);
		}
	}

	public override void Awake()
	{
		NetworkInitialize___Early();
		NetworkInitialize___Late();
	}
}
