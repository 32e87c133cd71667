/*
 * Lets a player at the tank camera point open the printer console in body mode and print a player
 * body from it. Tank entry and exit are reported to the printer only when they change. The server
 * retries the print for about a second, tells the caller whether it started and switches the
 * caller to the print camera point while the body prints. It then gives the caller ownership and
 * switches the camera back.
 */
using System;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;

public class SpawnPlayerAction : NetworkBehaviour
{
	private CameraPoint tankPoint;

	public CameraPoint printPoint;

	public CompanyPrinterBehavior printer;

	private InputAction actionSpawn;

	private PrintUICatItemSelection printUICatItemSelection;

	public GameObject playerPrefab;

	private bool lastInTank;

	private void OnEnable()
	{
		tankPoint = GetComponent<CameraPoint>();
		actionSpawn = InputSystem.actions.FindAction("Interact");
	}

	public void Update()
	{
		if (!printer.isActiveAndEnabled)
		{
			return;
		}
		bool inTank = tankPoint.IsCameraHere;
		// Reports only on change, unlike the once-per-second resend used at the staging camera.
		if (inTank != lastInTank)
		{
			lastInTank = inTank;
			printer.UpdatePlayerInTank(inTank);
		}
		if (inTank)
		{
			InteractionDisplay.overrideActionText = "Open Printer Console";
		}
		if (tankPoint.IsCameraHere && actionSpawn.WasPressedThisFrame())
		{
			PrinterUIRoot.instance.content.SetActive(true);
			// Kept so that ClientPrintStatus can close this console after a successful start.
			printUICatItemSelection = PrinterUIRoot.instance.content.GetComponentInChildren<PrintUICatItemSelection>();
			printUICatItemSelection.bodyMode = true;
		}
	}

	public void BodyPrintButtonClicked()
	{
		TrySpawnPlayer();
	}

	[ServerRpc(RequireOwnership = false)]
	private void TrySpawnPlayer(NetworkConnection caller = null)
	{
		TrySpawnPlayerAsync(caller);
	}

	private async void TrySpawnPlayerAsync(NetworkConnection caller)
	{
		bool started = false;
		// Makes ten tries 0.1 s apart; a failure is reported to the caller, whose console then
		// stays open.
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
			ClientPrintStatus(caller, status: false);
			return;
		}
		ClientPrintStatus(caller, status: true);
		SetPrintLookClient(caller, active: true);
		GameObject body = UnityEngine.Object.Instantiate(playerPrefab, printer.printSpot.position, printer.printSpot.rotation);
		NetworkObject nob = body.GetComponent<NetworkObject>();
		Spawn(nob);
		printer.SetPrintObjectServer(nob);
		while (printer.printRunning.Value)
		{
			await Awaitable.NextFrameAsync();
		}
		// Ownership passes only after printRunning turns false, which happens once the printer
		// reaches its final phase.
		nob.GiveOwnership(caller);
		SetPrintLookClient(caller, active: false);
	}

	[TargetRpc]
	private void ClientPrintStatus(NetworkConnection conn, bool status)
	{
		// A failure leaves the console as it is; a success leaves body mode and hides the console.
		if (status && printUICatItemSelection)
		{
			printUICatItemSelection.bodyMode = false;
			PrinterUIRoot.instance.content.SetActive(false);
			printUICatItemSelection = null;
		}
	}

	[TargetRpc]
	private void SetPrintLookClient(NetworkConnection conn, bool active)
	{
		printPoint.isActive = active;
	}
}
