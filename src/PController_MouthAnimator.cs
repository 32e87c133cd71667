/*
 * Animates a player's mouth meshes from voice volume or from an open-mouth button. The owner
 * listens to voice audio frames, derives a smoothed openness from 0 to 1, and stores it in the
 * rotation of a server-spawned proxy that it owns. Every copy reads that rotation back and slides
 * the mouth meshes relative to the head. On enable, skinned mouth meshes are replaced with static
 * renderers so their transforms can be posed directly. The owner also hides the mouth through the
 * clothes renderer while its camera is in the head.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.CodeGenerating;
using FishNet.Component.Prediction;
using Unity.Collections;
using FishNet.Object.Synchronizing;
public class PController_MouthAnimator : PController
{
    public Vector3 mouthLocalPos;
    public Vector3 mouthLocalRot;
    public Transform headTransform;
    public List<Transform> mouthTransforms;

    PController_HideMyHead hideMyHead;
    private PController_BodyClothesRenderer bodyClothesRenderer;
    void OnEnable() {
        hideMyHead = GetComponent<PController_HideMyHead>();
        actionOpenMouth = InputSystem.actions.FindAction("OpenMouth");
        bodyClothesRenderer = GetComponent<PController_BodyClothesRenderer>();
        // Each mouth with a SkinnedMeshRenderer gets a MeshRenderer and MeshFilter with the same
        // mesh and materials, and the skinned renderer is destroyed. Mouths without one are left
        // unchanged.
        for (int iMouth = 0; iMouth < mouthTransforms.Count; iMouth++) {
            Transform mouth = mouthTransforms[iMouth];
            if (mouth.TryGetComponent<SkinnedMeshRenderer>(out var smr)) {
                MeshRenderer meshRenderer = mouth.gameObject.AddComponent<MeshRenderer>();
                MeshFilter meshFilter = mouth.gameObject.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = smr.sharedMesh;
                meshRenderer.materials = smr.materials;
                meshRenderer.transform.localPosition = mouthLocalPos;
                Destroy(smr);
            }
        }
    }
    void OnDisable() {
        // Detaches from the voice input, so a disabled or destroyed body is no longer called;
        // LatePerform attaches again after a re-enable.
        if (attached && VOIPFollower.me?.metaVc?.audioInput != null) VOIPFollower.me.metaVc.audioInput.OnFrameReady -= OnAudioFrame;
        attached = false;
    }
    public float ambientResetPeriod = 5f;
    public float ambientCutoff = 0.1f;
    public float recentWeight = 0.01f;
    public readonly SyncVar<NetworkObject> mouthProxy = new ();

    bool attached;
    /// <summary>
    /// Each absolute sample moves recentVolume 1% of the way toward itself at the default weight,
    /// and the samples are also summed into ambientAccumulator. Once more than ambientResetPeriod
    /// seconds have passed, ambientCutoff becomes that sum divided by the period (a per-second sum)
    /// and the sum restarts.
    /// </summary>
    void OnAudioFrame(int index, float[] samples) {
        // calculate ambient cutoff by sampling over time
        for (int i=0; i<samples.Length; i++) {
            float sample = Mathf.Abs(samples[i]);
            ambientAccumulator += sample;
            recentVolume = recentVolume * (1f - recentWeight) + (sample * recentWeight);
        }
        if (Time.time - lastAmbientResetTime > ambientResetPeriod) {
            ambientCutoff = ambientAccumulator / ambientResetPeriod;
            ambientAccumulator = 0;
            lastAmbientResetTime = Time.time;
        }
    }

    /// <summary>The average volume recorded over the ambient sampling period</summary>
    public float ambientAccumulator;
    /// <summary>The 'current' volume vs ambient</summary>
    public float recentVolume;
    /// <summary>Gradually adjusts to smooth out the mouth shape and use visual time wisely</summary>
    public float smoothedMouthStrength;
    public override void ServerInit() {
        mouthProxy.Value = Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
        Spawn(mouthProxy.Value.gameObject, Owner);
    }
    public override void ServerDestroy() {
        Despawn(mouthProxy.Value);
        mouthProxy.Value = null;
    }
    public override void OnOwnershipServer(NetworkConnection prevOwner) {
        mouthProxy.Value?.GiveOwnership(Owner);
    }
    InputAction actionOpenMouth;
    bool useButtonForMouth;
    bool lastMouthHidden = false;
    float lastAmbientResetTime;
    public override bool ShouldRun() => true;
    public override void LatePerform() {
        if (mgr.NotNetOrIsOwner) {
            float mouthStrength = 0f;
            // Attaches once a voice input exists; OnDisable detaches and resets the flag.
            if (attached == false) {
                if (VOIPFollower.me?.metaVc?.audioInput != null) {
                    attached = true;
                    VOIPFollower.me.metaVc.audioInput.OnFrameReady += OnAudioFrame;
                }
            }
            // The per-second cutoff is scaled by 0.75/44000 and clamped to 0.003..0.3, and any
            // volume above it is multiplied by 50. For example, a cutoff of 880 gives 0.015, so a
            // recentVolume of 0.025 yields strength 0.5.
            mouthStrength = Mathf.Clamp01(
                (recentVolume - Mathf.Clamp(ambientCutoff * 0.75f / 44000f, 0.003f, 0.300f)) * 50
            );
            // After the first press, the button alone drives the mouth for the rest of this
            // component's life and voice is ignored.
            if (actionOpenMouth.IsPressed()) useButtonForMouth = true;
            if (useButtonForMouth) {
                mouthStrength = actionOpenMouth.IsPressed() ? 1 : 0;
            }
            // interp and extrap to the mouth val
            if (mouthStrength >= smoothedMouthStrength * 0.9f) {
                smoothedMouthStrength += (mouthStrength - smoothedMouthStrength) * Mathf.Clamp01(Time.deltaTime * 10);
            } else {
                smoothedMouthStrength -= Mathf.Min(Time.deltaTime * 3f, smoothedMouthStrength);
            }
            smoothedMouthStrength = Mathf.Clamp01(smoothedMouthStrength);
            if (mouthProxy.Value != null) {
                mouthProxy.Value.transform.position = headTransform.position;
                mouthProxy.Value.transform.rotation = Quaternion.identity;
                // Openness 0..1 is sent as 0..60 degrees about X; the smoothed strength is sent.
                mouthProxy.Value.transform.localEulerAngles = Vector3.right * smoothedMouthStrength * 60f;
            }
            // The clothes renderer is told only when the hidden state changes. While the mouth is
            // hidden, the owner skips posing the meshes.
            bool mouthHidden = (hideMyHead.NeverHide == false) && mgr.headCameraPoint.IsCameraHere;
            if (mouthHidden != lastMouthHidden) {
                lastMouthHidden = mouthHidden;
                bodyClothesRenderer.hideMouth = mouthHidden;
            }
            if (mouthHidden) return;
        }
        float receivedMouthAnimation = 0f;
        // This decodes the proxy angle: 60 degrees × 0.06 = 3.6, and after the later /60 that is a
        // pull-back of up to 0.06 units. For example, strength 0.5 is 30 degrees, giving a 0.03
        // pull-back.
        if (mouthProxy.Value != null) receivedMouthAnimation = mouthProxy.Value.transform.localEulerAngles.x * 0.06f;
        // position mouth meshes
        foreach (var mouthTransform in mouthTransforms) {
            mouthTransform.position = headTransform.position; // head pos and rot since mouths areALLWAYS offset by those
            mouthTransform.rotation = headTransform.rotation * Quaternion.Euler(mouthLocalRot);
            mouthTransform.localScale = new Vector3(1, -1, 1);
            // offsets of mouth pos
            mouthTransform.position += mouthLocalPos.x * mouthTransform.right 
                + mouthLocalPos.y * mouthTransform.up
                + mouthLocalPos.z * mouthTransform.forward;
            // animate mouth back
            mouthTransform.position -= mouthTransform.forward * receivedMouthAnimation / 60;
        }
    }
}
