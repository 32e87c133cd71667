/*
 * Lets a client at a camera point ask the printer to produce a human body for them, and keeps the
 * printer's tank list matched to whether the camera is here. On the server the request retries the
 * print for about a second, spawns the body with the caller's customization and hands ownership
 * over once printing ends. printConn marks the caller while the print runs.
 */
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;

public class PrinterStagingCamera : NetworkBehaviour
{
	public CameraPoint cameraPoint;

	private InputAction actionClick;

	private float lastUpdateTime;

	public readonly SyncVar<NetworkConnection> printConn = new SyncVar<NetworkConnection>();

	public CompanyPrinterBehavior printer;

	private void OnEnable()
	{
		actionClick = InputSystem.actions.FindAction("Select");
		lastUpdateTime = -999f;
	}

	private void Update()
	{
		if (!IsClientInitialized)
		{
			return;
		}
		// printConn hides the prompt from the client whose body is being printed.
		if (cameraPoint.IsCameraHere && printConn.Value != LocalConnection && printer.Ready)
		{
			InteractionDisplay.overrideActionText = "Spawn";
			if (actionClick.WasPressedThisFrame())
			{
				RequestPrint();
			}
		}
		// Resends at most once per second while the printer's list on this peer disagrees with the
		// camera state.
		if (printer.playersInTheTank.Contains(LocalConnection) != cameraPoint.IsCameraHere && Time.time - lastUpdateTime > 1f)
		{
			lastUpdateTime = Time.time;
			printer.UpdatePlayerInTank(cameraPoint.IsCameraHere);
		}
	}

	[ServerRpc(RequireOwnership = false)]
	private void RequestPrint(NetworkConnection caller = null)
	{
		TrySpawnPlayerAsync(caller);
	}

	private async void TrySpawnPlayerAsync(NetworkConnection caller)
	{
		bool started = false;
		// Makes up to ten attempts 0.1 s apart, about one second in all, so a printer still
		// leaving another animation can catch up.
		for (int i = 0; i < 10; i++)
		{
			if (printer.StartPrintServer())
			{
				started = true;
				break;
			}
			await Awaitable.WaitForSecondsAsync(0.1f);
		}
		if (!started)
		{
			return;
		}
		printConn.Value = caller;
		GameObject body = Object.Instantiate(Stuff.HumanPrefab, printer.printSpot.position, printer.printSpot.rotation);
		PControllerManager manager = body.GetComponent<PControllerManager>();
		if (SessionInfo.TryGetPlayerInfo(caller, out var info))
		{
			manager.playerCustomization.Value = info.customizationInfo;
		}
		NetworkObject nob = body.GetComponent<NetworkObject>();
		Spawn(nob);
		printer.SetPrintObjectServer(nob);
		while (printer.printRunning.Value)
		{
			await Awaitable.NextFrameAsync();
		}
		// Cleared only if printConn still names this caller.
		if (printConn.Value == caller)
		{
			printConn.Value = null;
		}
		nob.GiveOwnership(caller);
	}
}
