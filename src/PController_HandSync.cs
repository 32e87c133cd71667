/*
 * Moves and draws the two arms of a player. The controlling side moves a networked proxy point for
 * each hand toward a requested world point, or back toward the hand's rest position, and other
 * clients read those proxies to place the hands. Each LatePerform reads the rest positions, moves
 * or reads the proxies, bends each arm whose hand is at least 0.1 from rest, and widens the arm
 * renderer's bounds. The server creates, hands over and destroys the proxies. Moved flags reach
 * the server only when they change.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PController_HandSync:PController{
	/// <summary>
	/// Created by ServerInit and handed to the owner on ownership change, so the controlling client
	/// writes the hand positions.
	/// </summary>
	public readonly SyncVar<NetTransformProxy> rhProxy=new();
	public readonly SyncVar<NetTransformProxy> lhProxy=new();
	/// <summary>
	/// Written only through the ServerRpcs, when the controller's hand crosses the 0.1 distance
	/// from rest; other clients use it to choose between the proxy position and easing back.
	/// </summary>
	public readonly SyncVar<bool> rhIsMoved=new();
	public readonly SyncVar<bool> lhIsMoved=new();
	public readonly SyncVar<bool> isUpvectorOverridden=new();
	public List<Transform> rightArmTransforms,leftArmTransforms;
	public Renderer armsRenderer;
	
	public override void ServerInit(){
		rhProxy.Value=NetTransformProxy.ServerCreate(this);
		lhProxy.Value=NetTransformProxy.ServerCreate(this);
	}
	
	/// <summary>
	/// Cleared at the end of every LatePerform, so a hand drifts back to rest unless
	/// MoveRightHandTo or MoveLeftHandTo is called again each frame.
	/// </summary>
	public Vector3? rhDestWP,lhDestWP;
	Vector3 rhBasePosWP,lhBasePosWP;
	Vector3 dummyLh,dummyRh;
	
	public override bool ShouldRun(){return true;}
	
	public override void OnOwnershipServer(FishNet.Connection.NetworkConnection prevOwner){
		rhProxy.Value?.GiveOwnership(Owner);
		lhProxy.Value?.GiveOwnership(Owner);
	}
	
	public override void ServerDestroy(){
		if(rhProxy.Value!=null){
			rhProxy.Value.ServerDestroy();
			rhProxy.Value=null;
		}
		if(lhProxy.Value!=null){
			lhProxy.Value.ServerDestroy();
			lhProxy.Value=null;
		}
	}
	
	[ServerRpc]
	void SetRHandIsMoved(bool isMoved){
		rhIsMoved.Value=isMoved;
	}
	
	[ServerRpc]
	void SetLHandIsMoved(bool isMoved){
		lhIsMoved.Value=isMoved;
	}
	
	public void MoveRightHandTo(Vector3 wp){
		rhDestWP=wp;
	}
	
	public void MoveLeftHandTo(Vector3 wp){
		lhDestWP=wp;
	}
	
	(Vector3,Vector3) ControllerUpdateProxy(NetTransformProxy proxy
	,ref Vector3 dummyPos,Vector3? destWP,Vector3 baseWP,ref bool lastIsMoved,System.Action<bool> setIsMoved
	){
		// Without a proxy the hand follows a local dummy point and no moved flag is sent to the
		// server; the dummy is a world point, returned local to the sub as the proxy's is.
		if(proxy==null){
			var startPos=dummyPos;
			// The step is capped at 30 units per second: at a deltaTime of 0.02 the point moves at
			// most 0.6 toward the target. A gap over 6 is closed in one frame.
			var delta=(destWP??baseWP)-dummyPos;
			if(delta.magnitude>6f)
				dummyPos=startPos+delta;
			else
				dummyPos=startPos+delta.normalized*Mathf.Min(Time.deltaTime*30f,delta.magnitude);
			var offset=baseWP-dummyPos;
			// Same 0.1 threshold LatePerform uses to decide whether to run IK.
			var isMoved=offset.magnitude>0.1f;
			if(isMoved!=lastIsMoved){
				lastIsMoved=isMoved;
			}
			return (mgr.SubLocal(dummyPos),offset);
		}
		
		var proxyStartPos=proxy.WorldPos;
		// Same stepping as the dummy path, but the result is written into the proxy relative to
		// mgr.sub.
		var proxyDelta=(destWP??baseWP)-proxy.WorldPos;
		if(proxyDelta.magnitude>6f)
			proxy.Set(mgr.sub,proxyStartPos+proxyDelta);
		else
			proxy.Set(mgr.sub,proxyStartPos+proxyDelta.normalized*Mathf.Min(Time.deltaTime*30f,proxyDelta.magnitude));
		var proxyOffset=baseWP-proxy.WorldPos;
		var proxyIsMoved=proxyOffset.magnitude>0.1f;
		// Sending only on change keeps the ServerRpc to one call per transition, not one per
		// frame.
		if(proxyIsMoved!=lastIsMoved){
			lastIsMoved=proxyIsMoved;
			setIsMoved(proxyIsMoved);
		}
		
		return (proxy.LocalOrWorldPos,proxyOffset);
	}
	
	(Vector3,Vector3) ClientSyncFromProxy(NetTransformProxy proxy,Vector3 basePosSubLocal,bool isMoved
	,ref Vector3? lastLocalDest
	){
		Vector3 resultOffset=Vector3.zero;
		Vector3 resultPos;
		if(isMoved){
			// While moved, the proxy position is remembered so that, once the flag drops, the hand
			// eases back from there instead of jumping to rest.
			resultPos=proxy.LocalOrWorldPos;
			lastLocalDest=resultPos;
		}else{
			if(lastLocalDest!=null){
				// Eases the remembered point toward rest with the same 30-units-per-second cap and
				// snap-over-6 rule as the controller.
				resultOffset=basePosSubLocal-lastLocalDest.Value;
				if(resultOffset.magnitude>6f)
					lastLocalDest+=resultOffset;
				else
					lastLocalDest+=resultOffset.normalized*Mathf.Min(Time.deltaTime*30f,resultOffset.magnitude);
				resultPos=lastLocalDest.Value;
			}else{
				resultPos=basePosSubLocal;
			}
		}
		return (resultPos,resultOffset);
	}
	
	/// <summary>
	/// Two-bone arm. Index 0 is the shoulder, 1 the elbow and 2 the hand. The elbow is placed 0.3
	/// from the shoulder, and the rotations carry a 90 degree turn about x.
	/// </summary>
	void IK(Vector3 handLocation,List<Transform> armTransforms,ref Vector3 lastRenderedWP,int rotMult){
		var shoulderLocation=armTransforms[0].transform.position;
		Vector3 shoulderToHand=handLocation-shoulderLocation;
		Vector3 forwardDir=shoulderToHand.normalized;
		//Perpendicular to forwardDir maintaining right/left HORIZONTALLY
		Vector3 rightDir = -Vector3.Cross(forwardDir,Vector3.up);
		rightDir*=rotMult;
		// rotMult is 1 for the right arm and -1 for the left, mirroring the bend. The vertical
		// part and the part along forwardDir are removed before normalizing.
		rightDir=(rightDir-Vector3.up*rightDir.y-Vector3.Dot(rightDir,forwardDir)*forwardDir).normalized;
		
		float handDistNormVal=Mathf.Clamp01(shoulderToHand.magnitude/1.2f);
		float constDist=0.2f;
		// Reaching 0.6 gives handDistNormVal 0.5 and downDist sqrt(0.75), about 0.87, so the elbow
		// sits mostly sideways. At 1.2 or more, downDist falls to its 0.2 floor.
		float downDist=Mathf.Max(constDist,Mathf.Sqrt(1-handDistNormVal*handDistNormVal));
		float elbowDistance=.3f;
		Vector3 elbowWorldPos=armTransforms[0].position+(forwardDir*handDistNormVal+rightDir*downDist)*elbowDistance;
		
		armTransforms[0].rotation=Quaternion.LookRotation(elbowWorldPos-armTransforms[0
		].position)*Quaternion.AngleAxis(90,Vector3.right);
		armTransforms[1].rotation=Quaternion.LookRotation(
		handLocation-elbowWorldPos
		)*Quaternion.AngleAxis(90,Vector3.right);
		armTransforms[2].rotation=armTransforms[1].rotation;
		armTransforms[1].position=elbowWorldPos;
		armTransforms[2].position=handLocation;
		
		lastRenderedWP=handLocation;
	}
	
	System.Action<bool> setRHandAction,setLHandAction;
	
	public override void LatePerform(){
		// Rest positions are read before IK overwrites the arm transforms this frame.
		rhBasePosWP=rightArmTransforms[^1].position;
		var rhBaseLP=mgr.SubLocal(rhBasePosWP);
		lhBasePosWP=leftArmTransforms[^1].position;
		var lhBaseLP=mgr.SubLocal(lhBasePosWP);
		Vector3 rhPos,rhOffset,lhPos,lhOffset;
		if(mgr.NotNetOrIsController){
			setRHandAction??=SetRHandIsMoved;
			setLHandAction??=SetLHandIsMoved;
			
			(rhPos,rhOffset)=ControllerUpdateProxy(rhProxy.Value,ref dummyRh,rhDestWP,rhBasePosWP,ref lastRHIsMoved,setRHandAction);
			(lhPos,lhOffset)=ControllerUpdateProxy(lhProxy.Value,ref dummyLh,lhDestWP,lhBasePosWP,ref lastLHIsMoved,setLHandAction);
		}else{
			(rhPos,rhOffset)=ClientSyncFromProxy(rhProxy.Value,rhBaseLP,rhIsMoved.Value,ref lastLocalRHDest);
			(lhPos,lhOffset)=ClientSyncFromProxy(lhProxy.Value,lhBaseLP,lhIsMoved.Value,ref lastLocalLHDest);
		}
		
		// Offsets are recomputed here from the final sub-local positions for both branches.
		rhOffset=rhPos-rhBaseLP;
		lhOffset=lhPos-lhBaseLP;
		
		//RHAND
		if(rhOffset.magnitude<0.1f){
			// Clearing the remembered point makes a later return ease from a fresh proxy position.
			lastLocalRHDest=null;
			lastRenderedRHWP=rhBasePosWP;
		}else{
			IK(rhProxy.Value?.WorldPos??dummyRh,rightArmTransforms,ref lastRenderedRHWP,1);
		}
		//LHAND
		if(lhOffset.magnitude<0.1f){
			lastLocalLHDest=null;
			lastRenderedLHWP=lhBasePosWP;
		}else{
			IK(lhProxy.Value?.WorldPos??dummyLh,leftArmTransforms,ref lastRenderedLHWP,-1);
		}
		
		// Keeps the renderer from being culled when a hand reaches outside a 3-unit box around the
		// player, by adding a 1-unit box at each rendered hand.
		var armsBounds=new Bounds(transform.position,Vector3.one*3f);
		armsBounds.Encapsulate(new Bounds(lastRenderedLHWP,Vector3.one));
		armsBounds.Encapsulate(new Bounds(lastRenderedRHWP,Vector3.one));
		armsRenderer.bounds=armsBounds;
		
		lhDestWP=null;
		rhDestWP=null;
	}
	
	public Vector3 lastRenderedRHWP,lastRenderedLHWP;
	public bool lastRHIsMoved,lastLHIsMoved;
	Vector3? lastLocalRHDest=null,lastLocalLHDest=null;
}
