/*
 * Tracks the owner's health to play a hurt sound and to switch a death camera on and off. After a
 * death the owner orbits that camera and, after three seconds, can click to leave the body. The
 * server spawns a networked transform for the camera and gives it to the owner. The owner writes
 * the camera's angles and pull-back distance into it each frame, and other clients copy them. A
 * last-seen health value drives all changes: -1 forces a first update, and -2 means there is no
 * proxy.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PController_HealthMgr:PController{
	void OnEnable(){
		audioSource=GetComponent<AudioSource>();
		lookAction=InputSystem.actions.FindAction("Look");
		actionClick=InputSystem.actions.FindAction("Select");
		// Resetting to -1 makes the next LatePerform treat any real health as a change.
		lastHealth=-1;
	}
	
	/// <summary>
	/// Points to the instance this client owns; it is cleared when that instance loses ownership.
	/// </summary>
	public static PController_HealthMgr me;
	public override void OnOwnershipClient(NetworkConnection prevOwner){
		if(IsOwner){
			me=this;
		}else if(me==this){
			me=null;
		}
	}
	
	public readonly SyncVar<NetworkObject> deathCamProxy=new();
	public CameraPoint deathCamera;
	
	public override void OnOwnershipServer(NetworkConnection prevOwner){
		deathCamProxy.Value?.GiveOwnership(Owner);
	}
	
	public override void ServerInit(){
		deathCamProxy.Value=Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
		Spawn(deathCamProxy.Value.gameObject,Owner);
	}
	
	public override void ServerDestroy(){
		Despawn(deathCamProxy.Value);
		deathCamProxy.Value=null;
	}
	
	public override bool ShouldRun(){return true;}
	
	/// <summary>
	/// Starts true so that the first positive health reading runs the branch that hides the camera
	/// and resets the animator height.
	/// </summary>
	bool deathCamActive=true;
	RaycastHit[] hitResults=new RaycastHit[100];
	InputAction lookAction,actionClick;
	
	public AudioClip clipHurt;
	AudioSource audioSource;
	
	int lastHealth;
	
	public override bool ShouldLookInputBeActive(){
		// Enabled only for the owner and only when the recorded health is exactly 0.
		return mgr.NotNetOrIsOwner && lastHealth==0;
	}
	
	public override bool ShouldMovementInputBeActive(){
		return mgr.NotNetOrIsOwner && lastHealth==0;
	}
	
	float deathTime;
	bool fateAccepted;
	private float lastHurtClipTime;

	public override void LatePerform(){
		if(deathCamProxy.Value==null){
			if(lastHealth!=-2){
				lastHealth=-2;
				deathCamera.gameObject.SetActive(false);
			}
			return;
		}
		
		// Returns early, leaving state untouched, while maxHp is zero.
		if(mgr.health.maxHp.Value==0)
			return;
		
		// A missing health component or value counts as 1, alive.
		int realHealth=mgr.health?.hp?.Value??1;
		if(lastHealth!=realHealth){
			// Plays only on a drop, and at most once per 0.1 seconds.
			if(lastHealth>realHealth&&Time.time-lastHurtClipTime>0.1f){
				lastHurtClipTime=Time.time;
				audioSource.PlayOneShot(clipHurt);
			}
			lastHealth=realHealth;
			mgr.animator.SetBool("IsDead",realHealth<=0);
			if(lastHealth<=0&&!deathCamActive){
				deathCamActive=true;
				deathCamera.gameObject.SetActive(true);
				var rend=deathCamera.gameObject.GetComponent<Renderer>();
				rend.sharedMaterial.SetInt("_PrintYCutoffSet",0);
				rend.enabled=!mgr.NotNetOrIsOwner;
				deathTime=Time.time;
				mgr.animator.transform.localPosition=new Vector3(0,-.27f,0);
			}else if(lastHealth>0&&deathCamActive){
				deathCamActive=false;
				deathCamera.gameObject.SetActive(false);
				mgr.animator.transform.localPosition=new Vector3(0,.05f,0);
			}
		}
		if(deathCamActive){
			if(mgr.NotNetOrIsOwner){
				if(Time.time>deathTime+3){
					// The prompt shows from three seconds after death until the click.
					InteractionDisplay.overrideActionText=fateAccepted?"":"Accept Your Fate";
					if(actionClick.WasPressedThisFrame()){
						fateAccepted=true;
						InteractionDisplay.overrideActionText="";
						MoveOn();
					}
				}
				if(!EscapeMenu2.showing){
					var sense=EscapeMenuSettingsPage.sense;
					
					var lookInput=lookAction.ReadValue<Vector2>();
					
					// Euler angles come back as 0 to 360, so 350 becomes -10 before being clamped
					// to plus or minus 89.
					float xRot=deathCamera.transform.localEulerAngles.x;
					//Fix angles above 180
					if(xRot>180)
						xRot-=360;
					xRot=Mathf.Clamp(xRot-lookInput.y*sense,-89,89);
					
					var newYRot=deathCamera.transform.localEulerAngles.y+lookInput.x*sense;
					
					var angles=new Vector3(xRot,newYRot);
					
					deathCamera.transform.localEulerAngles=angles;
					deathCamera.transform.localPosition=Vector3.zero;
					
					// Casts backward up to 3 units so the camera stops in front of the nearest
					// blocking collider, skipping ones with PController_TerrainExclHandler; the
					// hits come in no particular order.
					var numHits=Physics.RaycastNonAlloc(new Ray(
					transform.position,-deathCamera.transform.forward
					),hitResults,3,~0,QueryTriggerInteraction.Ignore);

					// Keeps the nearest non-excluded hit within 3, or 3 if none.
					float finalDist=3;
					for(int i=0;i<numHits;i++){
						var hit=hitResults[i];
						var exclHandler=hit.collider.GetComponent<PController_TerrainExclHandler>();
						if(exclHandler!=null||hit.distance>finalDist)continue;
						finalDist=hit.distance;
					}
					
					deathCamera.transform.position-=deathCamera.transform.forward*finalDist;
					
					deathCamProxy.Value.transform.localEulerAngles=deathCamera.transform.localEulerAngles;
					// Only the distance is sent, in z, and other clients rebuild the offset from
					// it and the angles.
					deathCamProxy.Value.transform.localPosition=
					Vector3.forward*finalDist;
				}
			}else{
				deathCamera.transform.localEulerAngles=deathCamProxy.Value.transform.localEulerAngles;
				deathCamera.transform.localPosition=Vector3.zero;
				deathCamera.transform.position-=deathCamera.transform.forward*deathCamProxy.Value.transform.localPosition.z;
			}
		}
	}
	
	[ServerRpc]
	void MoveOn(){
		// The server rechecks health, so the call does nothing while the player is alive.
		// Otherwise it spawns item 33 at this position through the container manager, with OwnerId
		// as durability, then destroys this object.
		int serverHealth=mgr.health?.hp?.Value??1;
		if(serverHealth>0)
			return;
		ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction(){
			sourceItem=new Item(){id=33,durability=OwnerId,count=1},
			sourceContainerId=ContainerManager.SPECIALSOURCEID_SPAWN,
			dropWp=transform.position
		});
		Destroy(gameObject);
	}
}
