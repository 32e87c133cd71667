/*
 * Wall switch that toggles a light channel in the sub's synced set of disabled channels. Interact
 * asks the server to add or remove the channel. Update reads the set each frame and plays the on
 * or off clip when the state flips. It also animates the pole and indicator material to match.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public class LightSwitchBehavior : NetInteractable
{
	public Renderer indicator;

	public Material matOn;

	public Material matOff;

	private RenderedSubTile rst;

	public AudioClip clipOn;

	public AudioClip clipOff;

	private AudioSource source;

	public Transform pole;

	private float animT;

	public int channel;

	private bool lastDisabled;

	private void OnEnable()
	{
		source = GetComponent<AudioSource>();
		rst = GetComponentInParent<RenderedSubTile>();
	}

	private void Update()
	{
		SubTileLightData subTileLightData = rst.Get<SubTileLightData>();
		// The channel is re-read every frame from the tile data, defaulting to 0 when none is set.
		channel = subTileLightData != null ? subTileLightData.channel : 0;
		bool disabled = DisabledLightChannels.Contains(channel);
		if (disabled != lastDisabled)
		{
			lastDisabled = disabled;
			source.PlayOneShot(disabled ? clipOff : clipOn);
		}
		int direction = disabled ? -1 : 1;
		// animT moves at 10 per second, so the pole swings between -45 and 45 degrees in about 0.1
		// s.
		animT = Mathf.Clamp01(animT + direction * Time.deltaTime * 10f);
		pole.transform.localEulerAngles = Vector3.right * (-45f + 90f * animT);
		indicator.sharedMaterial = disabled ? matOff : matOn;
	}

	private SyncHashSet<int> DisabledLightChannels => rst.Sub.disabledLightChannels;

	public override string ActionDisplayText(PController_Interactor.Mod modifier)
	{
		if (!DisabledLightChannels.Contains(channel))
		{
			return "Turn Off";
		}
		return "Turn On";
	}

	public override void Interact(PController_Interactor.Mod modifier)
	{
		SetLightDisabled(!DisabledLightChannels.Contains(channel));
	}

	[ServerRpc(RequireOwnership = false)]
	private void SetLightDisabled(bool disabled)
	{
		if (disabled)
		{
			DisabledLightChannels.Add(channel);
		}
		else
		{
			DisabledLightChannels.Remove(channel);
		}
	}
}
