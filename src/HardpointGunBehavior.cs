/*
 * Runs a networked turret gun that one seated player aims, zooms, lights and fires, while every
 * other player mirrors it. On the server, Update spawns a look proxy NetworkObject and hands its
 * ownership to whoever sits in the seat. The sitter's LateUpdate writes the aim angles into the
 * proxy's transform, and other clients read them back from it. Zoom and light state reach the
 * other clients through server RPCs into SyncVars, while the sitter keeps local copies so its own
 * view responds at once. A shot spawns a local bullet; the server then drains ammo and relays the
 * shot to every other connection.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.VFX;
using Channel = FishNet.Transporting.Channel;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public class HardpointGunBehavior : NetworkBehaviour
{
	public readonly SyncVar<NetworkObject> lookProxy = new SyncVar<NetworkObject>();
	bool initialized;

	public Transform rotator;
	public GameObject bulletPrefab;
	public float bulletSpeed;
	public CameraPoint camControlPoint;
	public Light pointLight;
	public Light spotLight;
	public float lastShootTime;
	public VisualEffect muzzleFlash;
	[HideInInspector]
	public GunnerSeat seat;

	public readonly SyncVar<float> zoom = new SyncVar<float>(1);
	public float zoomSmoothed = 1;
	private float zoomLocal = 1;
	/// <summary>
	/// The player whose camera is on this gun uses its own local zoom; everyone else follows the
	/// synced value.
	/// </summary>
	float Zoom => camControlPoint.IsCameraHere ? zoomLocal : zoom.Value;
	[ServerRpc(RequireOwnership = false)]
	void SetZoom(float newZoom)
	{
		zoom.Value = newZoom;
	}

	InputAction lookAction;
	InputAction clickAction;
	InputAction zoomAction;
	InputAction toggleLightAction;

	Transform gunTransform;
	Vector2 localRot;

	public readonly SyncVar<bool> lightOn = new SyncVar<bool>(false);
	AudioSource audioSource;
	RenderedSubTile rst;

	float originalLightStrength;
	public float originalRange, originalIntensity;
	public float originalInnerAngle, originalSpotAngle;

	bool isFlipped;

	bool localLightOn;
	public bool LightOn => camControlPoint.IsCameraHere ? localLightOn : lightOn.Value;

	/// <summary>
	/// The caller is skipped because LateUpdate already played its switch sound locally before
	/// calling this.
	/// </summary>
	[ServerRpc(RequireOwnership = false)]
	void SetLightOn(bool lit, NetworkConnection caller = null)
	{
		lightOn.Value = lit;
		foreach (var otherConn in SessionInfo.instance.playerInfos)
		{
			if (otherConn.conn == caller) continue;
			OtherPlayerLight(otherConn.conn);
		}
	}

	[TargetRpc]
	void OtherPlayerLight(NetworkConnection conn)
	{
		audioSource.PlayOneShot(LightOn ? Stuff.ClipSwitchOn : Stuff.ClipSwitchOff);
		seat.triggerAudio.PlayOneShot(LightOn ? Stuff.ClipSwitchOn : Stuff.ClipSwitchOff);
	}

	private void OnEnable()
	{
		lookAction = InputSystem.actions.FindAction("Look");
		clickAction = InputSystem.actions.FindAction("Select");
		zoomAction = InputSystem.actions.FindAction("Zoom");
		toggleLightAction = InputSystem.actions.FindAction("ToggleLight");

		// These spot light values are baselines that LateUpdate rescales by zoom every frame, so
		// they must be captured before any scaling.
		originalRange = spotLight.range;
		originalIntensity = spotLight.intensity;
		originalInnerAngle = spotLight.innerSpotAngle;
		originalSpotAngle = spotLight.spotAngle;

		rst = GetComponentInParent<RenderedSubTile>();

		gunTransform = rotator.Find("Barrel");
		audioSource = GetComponent<AudioSource>();

		gameObject.AddComponent<AudioEffectsManager>();

		// Baseline for the shot light that Update fades after each shot.
		originalLightStrength = pointLight.intensity;
	}

	/// <summary>
	/// Set only once the server has spawned the proxy, so OnDisable despawns it only on the
	/// instance that created it.
	/// </summary>
	bool serverInited;
	private void OnDisable()
	{
		if (!serverInited) return;
		if (lookProxy.Value != null)
		{
			Despawn(lookProxy.Value);
			lookProxy.Value = null;
		}
	}

	bool lastLightEnabled;
	void Update()
	{
		// Runs once, on the first frame. On a flipped tile it turns the rotator upside down and
		// rolls the camera 180 degrees so the view stays upright.
		if (!initialized)
		{
			initialized = true;
			if (rst.Get<TileOrientationData>()?.isFlipped == true)
			{
				rotator.transform.localEulerAngles = Vector3.right * 180;
				rotator.transform.localPosition = Vector3.up * 0.865f;
				isFlipped = true;

				camControlPoint.transform.localEulerAngles += Vector3.forward * 180;
			}
		}

		// The shot light fades linearly over a third of a second. For example, 0.1 s after a shot
		// vis = 1 - 0.3 = 0.7, so the light is at 70% intensity; from about 0.34 s vis clamps to
		// 0.
		float vis = Mathf.Clamp01(1 - (Time.time - lastShootTime) * 3);
		bool shouldBeEnabled = vis > 0;
		if (shouldBeEnabled != lastLightEnabled) pointLight.enabled = shouldBeEnabled;
		pointLight.intensity = originalLightStrength * vis;

		// Everything below runs on the server only: it lazily spawns the proxy, owned by this
		// object's owner.
		if (!IsServerInitialized) return;
		if (lookProxy.Value == null)
		{
			serverInited = true;
			lookProxy.Value = Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
			Spawn(lookProxy.Value.gameObject, Owner);
		}

		if (seat == null) return;

		// Ownership follows the current sitter. If the sitter id resolves to no player info,
		// ownership is left as it is.
		if (seat.sitterConnId.Value != lookProxy.Value.OwnerId)
		{
			if (SessionInfo.TryGetPlayerInfo(seat.sitterConnId.Value, out var info))
				lookProxy.Value.GiveOwnership(info.conn);
		}
	}

	void LateUpdate()
	{
		if (lookProxy.Value == null) return;
		// Non-sitters copy the aim from the proxy's transform and the zoom and light state from
		// the SyncVars.
		if (!camControlPoint.IsCameraHere)
		{
			localRot = lookProxy.Value.transform.localEulerAngles.XY();
			zoomLocal = zoom.Value;
			localLightOn = lightOn.Value;
		}
		else
		{
			var delta = CameraMgr.ReadInputIfActive<Vector2>(lookAction, camControlPoint);

			float newXRot = localRot.x;
			float newYRot = localRot.y;
			// Zooming in slows the aim. At a smoothed zoom of 0.25, sensitivity is a quarter of
			// the setting; zoom above 1 is clamped so the full setting applies.
			var sensitivity = EscapeMenuSettingsPage.sense * Mathf.Clamp01(zoomSmoothed);
			// With no power, each frame's turn is capped at 1.5 degrees. For example, with
			// sensitivity 2 the delta length is limited to 0.75, and 0.75 × 2 = 1.5.
			if (seat.poweredTileBehavior.Power == 0)
			{
				float mag = delta.magnitude;
				const float maxMag = 1.5f;
				mag = Mathf.Min(mag, maxMag / sensitivity);
				delta = delta.normalized * mag;
			}

			// Pitch stays within -89..0 degrees. Vertical input is inverted on a flipped tile
			// because the rotator is upside down.
			newXRot = Mathf.Clamp(newXRot - delta.y * sensitivity * (isFlipped ? -1 : 1), -89, 0);
			newYRot += delta.x * sensitivity;

			if (newXRot != localRot.x || newYRot != localRot.y)
			{
				localRot = new Vector2(newXRot, newYRot);
				// Only the proxy's owner may move it. Until ownership arrives, the new angle lives
				// only in localRot.
				if (lookProxy.Value.IsOwner)
					lookProxy.Value.transform.localEulerAngles = localRot;
			}

			var deltaZoom = CameraMgr.ReadInputIfActive<Vector2>(zoomAction, camControlPoint).y;
			if (deltaZoom != 0)
			{
				// Each scroll step scales zoom by (1 - 0.25 × delta): one step of +1 takes 1 to
				// 0.75. The result is clamped to 0.01..1.2 and then sent to the server.
				zoomLocal = Mathf.Clamp(zoomLocal * (1 - deltaZoom * 0.25f), 0.01f, 1.2f);
				SetZoom(zoomLocal);
			}

			if (toggleLightAction.WasPressedThisFrame())
			{
				localLightOn = !localLightOn;
				audioSource.PlayOneShot(localLightOn ? Stuff.ClipSwitchOn : Stuff.ClipSwitchOff);
				seat.triggerAudio.PlayOneShot(LightOn ? Stuff.ClipSwitchOn : Stuff.ClipSwitchOff);
				SetLightOn(localLightOn);
			}
		}

		// The step is the gap times min(|gap|, 5·dt), so easing slows sharply near the target. For
		// example, target 0.5, smoothed 1, dt 0.02: the step is -0.5 × 0.1 = -0.05, giving 0.95.
		zoomSmoothed += (Zoom - zoomSmoothed) * Mathf.Min(Mathf.Abs(Zoom - zoomSmoothed), Time.deltaTime * 5);

		transform.localEulerAngles = new Vector3(0, localRot.y, 0);
		gunTransform.localEulerAngles = new Vector3(localRot.x, 0, 0);

		camControlPoint.fovMult = zoomSmoothed;
		camControlPoint.attachedLightIsOn = LightOn;

		spotLight.enabled = LightOn;
		// Range and intensity scale by 2^-zoom, so zooming in lengthens the beam: at zoom 1 they
		// are half the original, at 0.25 about 0.84. The cone narrows below zoom 1: at 0.5 it is
		// about 0.71 of the original.
		spotLight.range = originalRange * Mathf.Pow(2, -zoomSmoothed);
		spotLight.innerSpotAngle = originalInnerAngle * Mathf.Min(1, Mathf.Pow(2, zoomSmoothed - 1));
		spotLight.spotAngle = originalSpotAngle * Mathf.Min(1, Mathf.Pow(2, zoomSmoothed - 1));
		spotLight.intensity = originalIntensity * Mathf.Pow(2, -zoomSmoothed);

		if (camControlPoint.IsCameraHere)
		{
			if (clickAction.WasPressedThisFrame())
			{
				ShootClicked();
			}
		}
	}
	
	public void ShootClicked()
	{
		// An empty slot or a spent magazine gives a dry click, played locally and relayed to
		// others.
		if (seat.ammoContainer?[0] == null || seat.ammoContainer[0].durability <= 0)
		{
			seat.triggerAudio.Play();
			ClickServer(null);
			return;
		}
		// The bullet inherits the sub's motion, taken from the local position of the velSync
		// object's transform.
		Vector3 worldMomentum = rst.Sub.velSync.Value.transform.localPosition;

		audioSource.Play();
		muzzleFlash.Play();
		var bullet = Instantiate(bulletPrefab, camControlPoint.transform.position, camControlPoint.transform.rotation).GetComponent<BulletBehavior>();
		bullet.momentum = worldMomentum;
		bullet.speed = bulletSpeed;
		camControlPoint.shakeIntensity = 1f;
		camControlPoint.shakeTime = 0.1f;
		lastShootTime = Time.time;
		seat.triggerAudio.Play();

		// Damage comes only from the shooter's own bullet; relayed copies never subscribe to
		// onHit.
		bullet.onHit += OnHit;
		// The fire time is converted to server time so other clients can advance their copy by the
		// delay.
		ShootServer(worldMomentum, camControlPoint.transform.position, camControlPoint.transform.rotation, ServerTimeManager.ToServerTime(Time.time));
	}

	/// <summary>
	/// Shared buffer; colliders beyond the first 100 in an overlap are ignored.
	/// </summary>
	Collider[] results = new Collider[100];
	void OnHit(Vector3 pos, int sub)
	{
		// Each collider that carries Health takes one hit, so an object with several colliders in
		// range is hit several times.
		int hitCount = Physics.OverlapSphereNonAlloc(pos, 0.5f, results);
		for (int i = 0; i < hitCount; i++)
		{
			var health = results[i].GetComponent<Health>();
			if (health != null)
			{
				health.TakeHit(1);
			}
		}
	}

	[ServerRpc(RequireOwnership = false)]
	void ShootServer(Vector3 worldMomentum, Vector3 pos, Quaternion rot, float serverTime, NetworkConnection caller = null)
	{
		if (seat.ammoContainer[0] != null)
		{
			// Each shot drains 0.01, so a full magazine of 1.0 lasts 100 shots. Marking slot 0
			// dirty makes the new durability sync.
			seat.ammoContainer[0].durability = Mathf.Clamp01(seat.ammoContainer[0].durability - 0.01f);
			ContainerManager.SERVER_MarkDirty(seat.ammoContainer.containerId.Value, 0);
		}
		foreach (var otherConn in SessionInfo.instance.playerInfos)
		{
			if (otherConn.conn == caller) continue;
			OtherPlayerShot(otherConn.conn, worldMomentum, pos, rot, serverTime);
		}
	}

	[TargetRpc]
	void OtherPlayerShot(NetworkConnection _conn, Vector3 worldMomentum, Vector3 pos, Quaternion rot, float serverTime)
	{
		audioSource.Play();
		muzzleFlash.Play();
		var bullet = Instantiate(bulletPrefab, pos, rot).GetComponent<BulletBehavior>();
		bullet.momentum = worldMomentum;
		bullet.speed = bulletSpeed;
		// Fast-forwards the bullet by the time since it was fired, never by a negative amount.
		bullet.Move(Mathf.Max(0, Time.time - ServerTimeManager.ToLocalTime(serverTime)));
		camControlPoint.shakeIntensity = 1f;
		camControlPoint.shakeTime = 0.1f;
		lastShootTime = Time.time;
		seat.triggerAudio.Play();
	}

	/// <summary>
	/// Relays a dry-fire click to every connection except the caller.
	/// </summary>
	[ServerRpc(RequireOwnership = false)]
	void ClickServer(NetworkConnection caller = null)
	{
		foreach (var otherConn in SessionInfo.instance.playerInfos)
		{
			if (otherConn.conn == caller) continue;
			OtherPlayerClick(otherConn.conn);
		}
	}

	[TargetRpc]
	void OtherPlayerClick(NetworkConnection _conn)
	{
		seat.triggerAudio.Play();
	}
}
