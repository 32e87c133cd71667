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

	private bool initializedEarly;

	private bool initializedLate;

	private void OnEnable()
	{
		source = GetComponent<AudioSource>();
		rst = GetComponentInParent<RenderedSubTile>();
	}

	private void Update()
	{
		SubTileLightData subTileLightData = rst.Get<SubTileLightData>();
		channel = ((subTileLightData != null) ? subTileLightData.channel : 0);
		bool disabled = DisabledLightChannels.Contains(channel);
		if (disabled != lastDisabled)
		{
			lastDisabled = disabled;
			source.PlayOneShot(disabled ? clipOff : clipOn);
		}
		int direction = (disabled ? (-1) : 1);
		animT = Mathf.Clamp01(animT + (float)direction * Time.deltaTime * 10f);
		pole.transform.localEulerAngles = Vector3.right * (-45f + 90f * animT);
		indicator.sharedMaterial = (disabled ? matOff : matOn);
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
		RpcWriter___Server_SetLightDisabled___1140765316(disabled);
	}

	public override void NetworkInitialize___Early()
	{
		if (!initializedEarly)
		{
			initializedEarly = true;
			base.NetworkInitialize___Early();
			RegisterServerRpc(0u, new ServerRpcDelegate(RpcReader___Server_SetLightDisabled___1140765316));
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

	private void RpcWriter___Server_SetLightDisabled___1140765316(bool disabled)
	{
		if (!base.IsClientInitialized)
		{
			base.NetworkManager.LogWarning("Cannot complete action because client is not active. This may also occur if the object is not yet initialized, has deinitialized, or if it does not contain a NetworkObject component.");
			return;
		}
		PooledWriter writer = WriterPool.Retrieve();
		writer.WriteBoolean(disabled);
		SendServerRpc(0u, writer, Channel.Reliable, DataOrderType.Default);
		writer.Store();
	}

	private void RpcLogic___SetLightDisabled___1140765316(bool disabled)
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

	private void RpcReader___Server_SetLightDisabled___1140765316(PooledReader reader, Channel channel, NetworkConnection conn)
	{
		bool disabled = reader.ReadBoolean();
		if (base.IsServerInitialized)
		{
			RpcLogic___SetLightDisabled___1140765316(disabled);
		}
	}

	public override void Awake()
	{
		NetworkInitialize___Early();
		base.Awake();
		NetworkInitialize___Late();
	}
}
