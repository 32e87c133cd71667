/*
 * Runs a held drill or hammer each frame. The owner charges it by holding the click action, and on
 * release a raycast picks a strike point. The charge start time and strike point are kept in local
 * fields for the owner and in SyncVars, set through ServerRpcs, for everyone else. Each instance
 * reads them through properties, derives the charge percent, and drives the tip, audio, progress
 * bar and hand. When the release animation peaks, PerformStrike spawns effects everywhere, but
 * only the controlling side applies mining, damage and repairs.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Logging;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing;
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public class PController_PneumaticDrill : PController
{
    public static PController_PneumaticDrill me;

    public float showMineablesStartTime;
    public Texture2D reticle;
    public AudioClip releaseSound;
    public AudioClip whirringSound;
    public AudioMixer mixer;
    public GameObject strikeEffectsPrefab;
    public AudioClip clipCharged;
    public float fireDelay = 0.4f;

    public readonly SyncVar<float> chargeStartTime = new SyncVar<float>(-1f);
    public readonly SyncVar<Vector3?> releaseStrikePos = new SyncVar<Vector3?>();

    private InputAction useAction;
    private InputAction actionClick;
    private P_PlayerInvController inv;
    private AudioSource releaseAudioSource;
    private AudioSource whirringAudioSource;
    private float lastSinceRelease;
    private float ownerChargeStartTime = -1f;
    private Vector3? ownerReleaseStrikePos;
    private float localChargeReleaseTime = -1f;
    private float lastFrameChargePercent;
    private float maxPitch = 2f;
    private float maxTipDelta = 0.065f;
    private PController_HeldItemRenderer heldItemRenderer;
    private GameObject drillTip;
    private GameObject progressBar;
    private DrillData drillData;
    private RaycastHit[] raycastHits = new RaycastHit[100];
    private Collider[] strikeResults = new Collider[100];
    private HashSet<Health> hitHealths = new HashSet<Health>();

    /// <summary>
    /// The owner or an offline game reads its own field, so its input takes effect at once instead
    /// of waiting for the server-set SyncVar. Everyone else reads the SyncVar. A value of -1 means
    /// not charging.
    /// </summary>
    private float ChargeStartTime => mgr.NotNetOrIsOwner ? ownerChargeStartTime : chargeStartTime.Value;

    [ServerRpc]
    private void SetChargeStartTime(float time)
    {
        chargeStartTime.Value = time;
    }

    private Vector3? ReleaseStrikePos => mgr.NotNetOrIsOwner ? ownerReleaseStrikePos : releaseStrikePos.Value;

    [ServerRpc]
    private void SetReleaseStrikePos(Vector3? pos)
    {
        releaseStrikePos.Value = pos;
    }

    /// <summary>
    /// Points the static me at the owned instance, and clears it only if it still refers to this
    /// one.
    /// </summary>
    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        if (IsOwner)
        {
            me = this;
            return;
        }
        if (me == this)
            me = null;
    }

    private void OnEnable()
    {
        useAction = InputSystem.actions.FindAction("ADS", false);
        actionClick = InputSystem.actions.FindAction("Select", false);
        inv = GetComponent<P_PlayerInvController>();
        heldItemRenderer = GetComponent<PController_HeldItemRenderer>();

        GameObject hand = mgr.handSync.rightArmTransforms[2].gameObject;

        whirringAudioSource = hand.AddComponent<AudioSource>();
        whirringAudioSource.generator = whirringSound;
        whirringAudioSource.outputAudioMixerGroup = mixer.FindMatchingGroups("SoundFX")[0];
        whirringAudioSource.spatialBlend = 1f;
        whirringAudioSource.loop = true;
        whirringAudioSource.volume = 0.5f;

        releaseAudioSource = hand.AddComponent<AudioSource>();
        releaseAudioSource.clip = releaseSound;
        releaseAudioSource.outputAudioMixerGroup = mixer.FindMatchingGroups("SoundFX")[0];
        releaseAudioSource.spatialBlend = 1f;
        releaseAudioSource.volume = 1f;
    }

    /// <summary>
    /// Builds a triangle curve over time since release. It rises linearly to 1 at threshold, falls
    /// back to 0 at limit, and is 0 beyond that. With 0.05 and 0.4: 0.025 gives 0.5, 0.225 gives
    /// 1-(0.175/0.35)=0.5, and 9999 gives 0.
    /// </summary>
    private float CalcT(float timeS, float threshold, float limit)
    {
        if (timeS > limit)
            return 0f;
        if (timeS > threshold)
            return 1f - (timeS - threshold) / (limit - threshold);
        return timeS / threshold;
    }

    /// <summary>
    /// Look input is taken only while ADS is held with an item whose use type is "hand_drill", no
    /// seat is active, and the hotbar is not controlling the mouse.
    /// </summary>
    public override bool ShouldLookInputBeActive()
    {
        return (useAction?.IsPressed() ?? false)
            && inv.UsableSelectedItem?.def?.Get<UseData>()?.useType == "hand_drill"
            && !Seat.anyActiveSeats
            && !HotbarUI.instance.isControllingMouse;
    }

    public override bool ShouldRun() => true;

    public override void Perform()
    {
        drillData = inv.UsableSelectedItem?.def?.Get<DrillData>();
        // With no drill selected, the controller clears any pending strike point and a positive
        // charge start, so other clients stop showing them.
        if (drillData == null)
        {
            if (IsController && ReleaseStrikePos.HasValue)
            {
                ownerReleaseStrikePos = null;
                SetReleaseStrikePos(null);
            }
            if (IsController && ChargeStartTime > 0f)
            {
                ownerChargeStartTime = 0f;
                SetChargeStartTime(0f);
            }
            return;
        }

        showMineablesStartTime = Time.time;

        // The percent is the time since the charge started, converted from server time, divided by
        // maxChargeTime and clamped. For example, a start 1s ago with maxChargeTime 2 gives 0.5.
        float chargePercent = Mathf.Clamp01((Time.time - ServerTimeManager.ToLocalTime(ChargeStartTime)) / drillData.maxChargeTime);
        // When not charging, the last percent drains by deltaTime, so a full charge empties in one
        // second.
        if (ChargeStartTime < 0f)
            chargePercent = Mathf.Clamp01(lastFrameChargePercent - Time.deltaTime);

        // Every client detects a release the same way: there was charge last frame, charging has
        // stopped, and a strike point exists. It then starts the local release timer and drops the
        // charge to zero.
        if (lastFrameChargePercent > 0f && ChargeStartTime < 0f && ReleaseStrikePos.HasValue)
        {
            localChargeReleaseTime = Time.time;
            chargePercent = 0f;
        }

        // The 9999 sentinel makes CalcT return 0 until a release has happened.
        float sinceRelease = localChargeReleaseTime < 0f ? 9999f : Time.time - localChargeReleaseTime;
        float strikeT = CalcT(sinceRelease, 0.05f, 0.4f);
        // Fires exactly once, on the frame the time since release crosses 0.05s, which is the peak
        // of strikeT.
        if (ReleaseStrikePos.HasValue && lastSinceRelease < 0.05f && sinceRelease >= 0.05f)
            PerformStrike();
        lastSinceRelease = sinceRelease;

        if (!drillData.isHammer)
        {
            // The tip and progress bar are found lazily by child name on the rendered model. For
            // drills, the rest of Perform, including input, is skipped until a tip exists.
            if (heldItemRenderer.renderedGo != null)
            {
                if (drillTip == null)
                    drillTip = heldItemRenderer.renderedGo?.transform?.Find("DrillBit")?.gameObject;
                if (progressBar == null)
                    progressBar = heldItemRenderer.renderedGo?.transform?.Find("ProgressBar")?.gameObject;
            }
            if (drillTip == null)
                return;

            if (!whirringAudioSource.isPlaying && chargePercent > 0f)
                whirringAudioSource.Play();
            else if (whirringAudioSource.isPlaying && chargePercent == 0f)
                whirringAudioSource.Stop();

            // Pitch runs from 1 up to maxPitch, so 0.5 charge gives 1.5. The tip sinks by up to
            // maxTipDelta and turns once over a full charge.
            whirringAudioSource.pitch = 1f + chargePercent * (maxPitch - 1f);
            drillTip.transform.localPosition = Vector3.up * Extensions.Lerp(0f, -maxTipDelta, chargePercent);
            drillTip.transform.localEulerAngles = Vector3.up * 360f * chargePercent;
            progressBar.GetComponent<MeshProgressBar>().UpdateProgress(chargePercent);
        }

        // Hammers play clipCharged on the frame they reach full charge. Drills play releaseSound
        // when the charge falls to zero from 0.99 or more.
        if (chargePercent >= 1f && lastFrameChargePercent < 1f && drillData.isHammer)
            releaseAudioSource.PlayOneShot(clipCharged);
        if (chargePercent <= 0f && lastFrameChargePercent >= 0.99 && !drillData.isHammer)
            releaseAudioSource.PlayOneShot(releaseSound);

        lastFrameChargePercent = chargePercent;

        // Everything below runs only for the owner or offline.
        if (!mgr.NotNetOrIsOwner)
            return;

        bool isActiveLook = mgr.activeLookInputController == this;
        CursorManager.SetCursorRequested(this, isActiveLook, true, reticle);
        if (isActiveLook)
            CursorManager.chargePercentage = chargePercent;
        if (!isActiveLook)
            return;

        mgr.MouseBoundaryCameraRotation();

        // The hand pitch follows the rendered camera shake. A hammer is raised further: -30 at no
        // charge, down to -75 at full, plus the shake.
        float handPitch = CameraMgr.instance.renderedShake.y * 750f;
        if (drillData.isHammer)
            handPitch += chargePercent * -45f - 30f;
        Vector3 handPos = mgr.PositionRightHandForToolUse(handPitch);

        // During the strike window the hand is pulled toward a point 0.4 below the strike,
        // weighted by strikeT.
        if (strikeT > 0f && ReleaseStrikePos.HasValue)
            mgr.handSync.MoveRightHandTo(Vector3.Lerp(handPos, ReleaseStrikePos.Value - Vector3.up * 0.4f, strikeT));

        if (actionClick.WasPressedThisFrame())
        {
            // The start is back-dated by the current charge, so pressing again while the charge
            // drains resumes from that percent. For example, 0.5 with maxChargeTime 2 gives a
            // start of now minus 1s, in server time.
            ownerChargeStartTime = ServerTimeManager.ToServerTime(Time.time - chargePercent * drillData.maxChargeTime);
            SetChargeStartTime(ownerChargeStartTime);
        }
        else if (!actionClick.IsPressed() && ownerChargeStartTime > 0f)
        {
            ownerChargeStartTime = -1f;
            SetChargeStartTime(ownerChargeStartTime);
            ownerReleaseStrikePos = null;

            if (chargePercent > 0.99f)
            {
                Ray ray = mgr.mainCam.ScreenPointToRay(MouseFix.pos);
                // The ray origin is pushed 0.5 forward. The loop keeps the nearest hit that is not
                // a trigger and is not on this player or its physics proxy. With no such hit, the
                // point sits at full reach.
                ray.origin = ray.origin + ray.direction * 0.5f;
                int hitCount = Physics.RaycastNonAlloc(ray, raycastHits, drillData.reach, Stuff.HandInteractLayerMask, QueryTriggerInteraction.Ignore);
                float distance = drillData.reach;
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = raycastHits[i];
                    if (!hit.collider.isTrigger
                        && hit.distance < distance
                        && hit.collider.gameObject.GetComponentInParent<PControllerManager>() != mgr
                        && hit.collider.gameObject != mgr.physicsProxy.gameObject)
                    {
                        distance = hit.distance;
                    }
                }
                ownerReleaseStrikePos = ray.origin + ray.direction * distance;
            }
            // The value is sent even when null, so other clients see that no strike is pending.
            SetReleaseStrikePos(ownerReleaseStrikePos);
        }

        if (chargePercent > 0f)
        {
            // Camera shake is stronger at full charge.
            mgr.headCameraPoint.shakeIntensity = chargePercent == 1f ? 0.05f : 0.01f;
            mgr.headCameraPoint.shakeTime = 0.3f;
        }
    }

    /// <summary>
    /// Every instance spawns the strike effect. Only the controller queries up to 100 colliders
    /// within 0.1 of the point. It removes mineables and repairs repairables, and hits each Health
    /// other than its own once per strike, since several colliders may share one parent Health.
    /// </summary>
    private void PerformStrike()
    {
        Object.Instantiate(strikeEffectsPrefab, ReleaseStrikePos.Value, Quaternion.identity);
        if (!IsController)
            return;

        hitHealths.Clear();
        int count = Physics.OverlapSphereNonAlloc(ReleaseStrikePos.Value, 0.1f, strikeResults);
        for (int i = 0; i < count; i++)
        {
            GameObject hitGo = strikeResults[i].gameObject;

            Mineable mineable = hitGo.GetComponent<Mineable>();
            if (mineable != null)
                mineable.mineableManager.RemoveMineable(mineable.id);

            Health health = hitGo.GetComponentInParent<Health>();
            if (health != null && health != mgr.health && hitHealths.Add(health))
                health.TakeHit(drillData.damage);

            MechRepairable repairable = hitGo.GetComponent<MechRepairable>();
            if (repairable != null)
                repairable.rst.RepairFailure(repairable.ix);
        }
    }
}
