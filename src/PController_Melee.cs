/*
 * Drives a player's melee attacks. The owner holds the slash input and moves the mouse to aim,
 * then releases it to swing the right hand in a straight line through a point in front of the
 * head; the stab input instead thrusts the hand forward. Each frame Perform takes either the owner
 * path or the remote path. The owner turns elapsed time and the equipped MeleeData into eased
 * progress, moves the hand through PController_HandSync, orients the held item, and sends the
 * angle, progress and a stab flag to the server as SyncVars. Remote copies rebuild the same pose
 * from those values.
 */
using FishNet.Managing;
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.CodeGenerating;
using FishNet.Component.Animating;
using FishNet.Component.Prediction;
using FishNet.Component.Transforming;
using FishNet.Managing.Logging;
using FishNet.Managing.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using FishNet.Managing.Timing;
using FishNet.Component.Transforming.Beta;

public class PController_Melee : PController
{
    [Header("Melee Config")]
    public float forwardOffset = 0.4f;
    public float verticalOffset = -0.3f;
    public bool showDebugGizmos = true;

    [Header("Wrist Roll")]
    [Tooltip("Degrees the blade tilts backward at swing start (wind-up).")]
    public float wristLeadAngle = 40f;
    [Tooltip("Degrees the blade tilts forward at swing end (follow-through).")]
    public float wristFollowAngle = -30f;

    /// <summary>
    /// Points at the locally owned instance; OnOwnershipClient sets it and clears it.
    /// </summary>
    public static PController_Melee me;
    public bool IsSwinging => isSwinging;
    public bool IsAiming => isAiming;
    public bool IsStabbing => isStabbing;
    public bool HoldingCursor => IsStabbing || IsAiming || IsSwinging;
    // Public interface
    private PController_HandSync handSync;
    private P_PlayerInvController inv;

    private PController_HeldItemRenderer heldItemRenderer;

    // Input
    private InputAction slashAction;
    private InputAction stabAction;

    // Swing state (synced to observers)
    public readonly SyncVar<float> networkSwingProgress = new ();
    public readonly SyncVar<float> networkSwingAngle = new ();
    public readonly SyncVar<bool> networkStabbing = new ();

    // Animation
    private bool isSwinging;
    private float swingStartTime;
    private float swingAngleRad;              // Chosen angle in camera-plane (radians)
    private MeleeData activeMeleeData;        // Cached melee data to prevent re-reads

    // Aiming state
    private bool isAiming;
    private float currentAimAngleDeg;         // Custom built angle logic

    // Stab state
    private bool isStabbing;
    private float stabStartTime;

    void OnEnable()
    {
        handSync = GetComponent<PController_HandSync>();
        inv = GetComponent<P_PlayerInvController>();
        heldItemRenderer = GetComponent<PController_HeldItemRenderer>();

        // Grab the input actions
        slashAction = InputSystem.actions.FindAction("Select");
        stabAction = InputSystem.actions.FindAction("ADS");
    }

    /// <summary>
    /// Releases the static slot only if it still points here, so an old instance losing ownership
    /// does not clear a newer owner's claim.
    /// </summary>
    public override void OnOwnershipClient(NetworkConnection prevOwner) {
        if (IsOwner) {
            me = this;
        } else {
            if (me == this) {
                me = null;
            }
        }
    }

    /// <summary>
    /// Returns true so Perform also runs on non-owner copies, which must replay the synced swing.
    /// </summary>
    public override bool ShouldRun() {
        return true;
    }
    public override bool ShouldLookInputBeActive() {
        return isAiming;
    }

    /// <summary>
    /// Takes the angle in degrees in the camera's right/up plane, measured from right (0 means the
    /// hand starts on the right, 90 means it starts above). The call does nothing unless this is
    /// the owner and the selected usable item's UseData type is "melee" with MeleeData present.
    /// </summary>
    public void StartSwing(float angleDegrees) {
        if (!mgr.NotNetOrIsOwner) return;

        // Only swing if we have a melee weapon equipped
        var item = inv.UsableSelectedItem?.def;
        if (item?.Get<UseData>()?.useType != "melee") return;

        var data = item.Get<MeleeData>();
        if (data == null) return;

        // Cache melee data to avoid null chain re-reads during swing
        activeMeleeData = data;

        swingAngleRad = angleDegrees * Mathf.Deg2Rad;
        swingStartTime = Time.time;
        isSwinging = true;

        // Broadcast to all observers
        SetSwingState(swingAngleRad, 0.001f);
        SetStabbing(false);
    }

    [ServerRpc] // Owner -> Server, despite the name
    void SetSwingState(float angle, float progress) {
        // The server writes both SyncVars, which then reach observers; the angle is in radians.
        networkSwingAngle.Value = angle;
        networkSwingProgress.Value = progress;
    }

    [ServerRpc]
    void SetStabbing(bool stabbing) {
        networkStabbing.Value = stabbing;
    }

    /// <summary>
    /// The owner handles input first and then runs only one branch, with aiming taking priority
    /// over stabbing and stabbing over swinging. Other copies choose stab or swing replay from the
    /// synced stab flag alone.
    /// </summary>
    public override void Perform()
    {
        // owner side
        if (mgr.NotNetOrIsOwner) {
            HandleAimingInput();
            if (isAiming) {
                OwnerAimPerform();
            } else if (isStabbing) {
                OwnerStabPerform();
            } else {
                OwnerPerform();
            }
        } else {
            // network side
            if (networkStabbing.Value) {
                RemoteStabPerform();
            } else {
                RemotePerform();
            }
        }
    }

    void HandleAimingInput()
    {
        var item = inv.UsableSelectedItem?.def;
        bool isMelee = item?.Get<UseData>()?.useType == "melee";

        // Start aim (swing)
        if (!isSwinging && !isStabbing && !isAiming && slashAction.WasPressedThisFrame()
            && mgr.activeLookInputController?.priority <= priority && isMelee) {
            StartAiming();
        }

        // Finish aim (swing)
        if (isAiming && slashAction.WasReleasedThisFrame()) {
            FinishAiming();
        }

        // Start stab
        if (!isSwinging && !isStabbing && !isAiming && stabAction.WasPressedThisFrame()
            && mgr.activeLookInputController?.priority <= priority && isMelee) {
            StartStab();
        }
    }

    void StartAiming()
    {
        isAiming = true;
        // The angle changes only through MeleeAimUI, so without that UI every swing starts from
        // the camera's right.
        currentAimAngleDeg = 0f;

        if (MeleeAimUI.instance != null)
        {
            MeleeAimUI.instance.Show();
        }
    }

    void FinishAiming()
    {
        isAiming = false;

        if (MeleeAimUI.instance != null)
        {
            MeleeAimUI.instance.Hide();
        }

        // Perform the swing exactly as the player aimed it
        StartSwing(currentAimAngleDeg);
    }

    void OwnerAimPerform()
    {
        // Read pure raw mouse movement every frame while aiming
        if (MeleeAimUI.instance != null)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 mouseDelta = mouse.delta.ReadValue();
                MeleeAimUI.instance.UpdateAimPosition(mouseDelta);
                currentAimAngleDeg = MeleeAimUI.instance.GetCurrentAngle();
            }
        }

        var aimItem = inv.UsableSelectedItem?.def;
        var aimData = aimItem?.Get<MeleeData>();
        if (aimData != null)
        {
            float angleRad = currentAimAngleDeg * Mathf.Deg2Rad;
            // The hand is held at the swing's start point (t = 0) and the item is tilted by the
            // full lead angle while the player aims. Without MeleeData the hand is not moved.
            Vector3 previewPos = ComputeHandPosition(angleRad, aimData.swingRadius, 0f);
            handSync.MoveRightHandTo(previewPos);
            // Torso forward until swing begins
            SetHeldItemForward(ComputeSwingDirection(angleRad), 0f);
        }
    }

    void OwnerPerform()
    {
        if (!isSwinging) return;

        // Safety check
        var item = inv.UsableSelectedItem?.def;
        if (item?.Get<UseData>()?.useType != "melee")
        {
            CancelSwing();
            return;
        }

        // For example, swingDuration 0.5 s and 0.2 s elapsed gives progress 0.4, which EaseInOut
        // turns into 2 × 0.4 × 0.4 = 0.32.
        float elapsed = Time.time - swingStartTime;
        float progress = Mathf.Clamp01(elapsed / activeMeleeData.swingDuration);
        float easedProgress = ApplyEasing(progress, activeMeleeData.swingEasing);

        // Arm-only swing, ADS arc
        Vector3 handPos = ComputeHandPosition(swingAngleRad, activeMeleeData.swingRadius, easedProgress);
        handSync.MoveRightHandTo(handPos);

        // Rigid item swing arc
        SetHeldItemForward(ComputeSwingDirection(swingAngleRad), easedProgress);

        // Sync to observers
        SetSwingState(swingAngleRad, Mathf.Max(0.001f, easedProgress));

        // The end is judged on raw progress, not eased progress. The final (0, 0) state tells
        // observers to stop.
        if (progress >= 1f)
        {
            isSwinging = false;
            activeMeleeData = null; // Free data reference
            SetSwingState(0f, 0f);
        }
    }

    void RemotePerform()
    {
        // Check if we should be swinging
        float progress = networkSwingProgress.Value;

        // The progress is already eased by the owner, so it is not eased again here. The radius
        // comes from this copy's own selected item, or 0.4 when it has none.
        if (progress <= 0f)
        {
            return;
        }

        // Get melee data for this player's equipped weapon
        var item = inv.UsableSelectedItem?.def;
        var data = item?.Get<MeleeData>();
        float radius = data?.swingRadius ?? 0.4f;

        float angleRad = networkSwingAngle.Value;

        // Compute hand position using same formula as owner
        Vector3 handPos = ComputeHandPosition(angleRad, radius, progress);

        // Move our fake hands to that position
        handSync.MoveRightHandTo(handPos);

        // Rigid item swing arc
        SetHeldItemForward(ComputeSwingDirection(angleRad), progress);
    }

    /// <summary>
    /// Sets heldItemRenderer.overrideFwd and overrideUp during attack.
    /// Both vectors are the same wrist-roll angle, so the projection is identical.
    /// </summary>
    void SetHeldItemForward(Vector3 swingDir, float t)
    {
        if (heldItemRenderer == null) return;
        var cam = mgr.headCameraPoint;
        if (cam == null) return;

        // With the defaults, the tilt runs from 40 to -30 degrees, giving 5 at t = 0.5. The axis
        // is perpendicular to both the swing direction and the camera forward, so both rotated
        // vectors stay in the plane those two span. Because the swing direction lies in the
        // camera's right/up plane, the two results stay perpendicular to each other.
        float wristAngle = Mathf.Lerp(wristLeadAngle, wristFollowAngle, t);
        Vector3 retreatAxis = Vector3.Cross(swingDir, cam.transform.forward).normalized;
        Quaternion wristRot = Quaternion.AngleAxis(wristAngle, retreatAxis);

        Vector3 worldFwd = wristRot * swingDir;
        Vector3 worldUp  = wristRot * cam.transform.forward;

        heldItemRenderer.overrideFwd = mgr.SubLocalDir(worldFwd);
        heldItemRenderer.overrideUp  = mgr.SubLocalDir(worldUp);
    }

    /// <summary>
    /// Forward swing direction = arm position direction, negated.
    /// Parked down-right for sword: forward = up-left (swinging up toward that position).
    /// </summary>
    Vector3 ComputeSwingDirection(float startAngleRad)
    {
        var cam = mgr.headCameraPoint;
        Vector3 camRight = cam.transform.right;
        Vector3 camUp = cam.transform.up;

        // Compute where the hand parks for this angle, take direction from center
        Vector3 parkDir = Mathf.Cos(startAngleRad) * camRight + Mathf.Sin(startAngleRad) * camUp;
        return -parkDir.normalized;
    }



    /// <summary>
    /// The hand moves in a straight line from centre + offset to centre - offset and passes the
    /// centre at t = 0.5, rather than tracing an arc. With radius 0.4 and angle 0 it starts 0.4 to
    /// the right and ends 0.4 to the left. The vertical offset uses world up, not camera up.
    /// </summary>
    Vector3 ComputeHandPosition(float startAngleRad, float radius, float t)
    {
        // Uses the swinging player's head camera point, so observers place the hand in front of
        // its owner.
        var cam = mgr.headCameraPoint;
        Vector3 center = cam.transform.position +
                        cam.transform.forward * forwardOffset +
                        Vector3.up * verticalOffset;

        Vector3 camRight = cam.transform.right;
        Vector3 camUp = cam.transform.up;

        Vector3 startHandOffset = Mathf.Cos(startAngleRad) * radius * camRight
                                + Mathf.Sin(startAngleRad) * radius * camUp;

        return center + Vector3.Lerp(startHandOffset, -startHandOffset, t);
    }

    /// <summary>
    /// Used when the selected item stops being melee mid-swing. The (0, 0) state stops observers
    /// too.
    /// </summary>
    void CancelSwing()
    {
        isSwinging = false;
        activeMeleeData = null;
        SetSwingState(0f, 0f);
    }

    // --- STAB (thrust) ---

    public void StartStab()
    {
        if (!mgr.NotNetOrIsOwner) return;

        var item = inv.UsableSelectedItem?.def;
        if (item?.Get<UseData>()?.useType != "melee") return;

        var data = item.Get<MeleeData>();
        if (data == null) return;

        activeMeleeData = data;
        stabStartTime = Time.time;
        isStabbing = true;

        // Broadcast to observers; the stab flag tells remote clients it is a stab
        SetSwingState(0f, 0.001f);
        SetStabbing(true);
    }

    void OwnerStabPerform()
    {
        if (!isStabbing) return;

        var item = inv.UsableSelectedItem?.def;
        if (item?.Get<UseData>()?.useType != "melee")
        {
            CancelStab();
            return;
        }

        float elapsed = Time.time - stabStartTime;
        float progress = Mathf.Clamp01(elapsed / activeMeleeData.stabDuration);
        // Stabs always use EaseOut and ignore swingEasing. For example, raw progress 0.5 becomes
        // 0.75, so the thrust starts fast and slows near full reach.
        float easedProgress = ApplyEasing(progress, SwingEasing.EaseOut);

        Vector3 handPos = ComputeStabHandPosition(activeMeleeData.stabDistance, easedProgress);
        handSync.MoveRightHandTo(handPos);

        SetStabOrientation();
        SetSwingState(0f, Mathf.Max(0.001f, easedProgress));

        if (progress >= 1f)
        {
            isStabbing = false;
            activeMeleeData = null;
            SetSwingState(0f, 0f);
        }
    }

    void RemoteStabPerform()
    {
        float progress = networkSwingProgress.Value;
        // Like swing replay, this stops at progress 0 or below. The distance comes from this
        // copy's own item, or 0.8 when it has none.
        if (progress <= 0f) return;

        var item = inv.UsableSelectedItem?.def;
        var data = item?.Get<MeleeData>();
        float stabDist = data?.stabDistance ?? 0.8f;

        Vector3 handPos = ComputeStabHandPosition(stabDist, progress);
        handSync.MoveRightHandTo(handPos);

        SetStabOrientation();
    }

    /// <summary>
    /// During a stab the item's forward follows the camera's right and its up follows the camera
    /// forward, with no wrist roll.
    /// </summary>
    void SetStabOrientation()
    {
        if (heldItemRenderer == null) return;
        var cam = mgr.headCameraPoint;
        if (cam == null) return;
        heldItemRenderer.overrideFwd = mgr.SubLocalDir(cam.transform.right);
        heldItemRenderer.overrideUp  = mgr.SubLocalDir(cam.transform.forward);
    }

    Vector3 ComputeStabHandPosition(float stabDistance, float t)
    {
        var cam = mgr.headCameraPoint;
        Vector3 center = cam.transform.position +
                        cam.transform.forward * forwardOffset +
                        Vector3.up * verticalOffset;
        return center + cam.transform.forward * (stabDistance * t);
    }

    void CancelStab()
    {
        isStabbing = false;
        activeMeleeData = null;
        SetSwingState(0f, 0f);
    }

    /// <summary>
    /// Every curve maps 0 to 0 and 1 to 1. EaseInOut gives 0.125 at t = 0.25 and 0.875 at t = 0.75,
    /// and any other enum value falls through to linear.
    /// </summary>
    static float ApplyEasing(float t, SwingEasing easing)
    {
        switch (easing)
        {
            case SwingEasing.EaseInOut:
                return t < 0.5f
                    ? 2f * t * t
                    : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;

            case SwingEasing.EaseOut:
                return 1f - (1f - t) * (1f - t);

            case SwingEasing.Constant:
            default:
                return t;
        }
    }

    void OnDrawGizmos()
    {
        // Gizmos are built around Camera.main, not the head camera point, so the drawn path
        // matches the hand only while that camera sits there. The swing and stab markers depend on
        // owner-only state, so remote copies draw just the ring.
        if (!showDebugGizmos || !Application.isPlaying) return;

        Camera cam = Camera.main;
        if (cam == null) return;

        float swingRadius = activeMeleeData?.swingRadius ?? 0.4f;

        Vector3 center = cam.transform.position +
                        cam.transform.forward * forwardOffset +
                        Vector3.up * verticalOffset;

        Vector3 camRight = cam.transform.right;
        Vector3 camUp = cam.transform.up;

        // Draw swing ring (the full circle the hand can trace)
        Gizmos.color = new Color(1f, 1f, 1f, 0.3f);
        int segments = 64;
        for (int i = 0; i < segments; i++)
        {
            float a1 = (i / (float)segments) * Mathf.PI * 2f;
            float a2 = ((i + 1) / (float)segments) * Mathf.PI * 2f;
            Vector3 p1 = center + Mathf.Cos(a1) * swingRadius * camRight + Mathf.Sin(a1) * swingRadius * camUp;
            Vector3 p2 = center + Mathf.Cos(a2) * swingRadius * camRight + Mathf.Sin(a2) * swingRadius * camUp;
            Gizmos.DrawLine(p1, p2);
        }

        if (isSwinging && activeMeleeData != null)
        {
            // Start and end points on ring or just along the chosen path
            Vector3 offset = Mathf.Cos(swingAngleRad) * swingRadius * camRight
                           + Mathf.Sin(swingAngleRad) * swingRadius * camUp;

            Vector3 startHand = center + offset;
            Vector3 endHand = center - offset;

            Gizmos.color = Color.green;
            Gizmos.DrawLine(startHand, endHand);

            // Current progress marker
            float elapsed = Time.time - swingStartTime;
            float progress = Mathf.Clamp01(elapsed / activeMeleeData.swingDuration);
            float easedProgress = ApplyEasing(progress, activeMeleeData.swingEasing);
            Vector3 currentHand = Vector3.Lerp(startHand, endHand, easedProgress);

            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(center, currentHand);
            Gizmos.DrawSphere(currentHand, 0.03f);

            // Markers
            Gizmos.color = Color.cyan;
            Gizmos.DrawSphere(startHand, 0.025f);
            Gizmos.color = Color.red;
            Gizmos.DrawSphere(endHand, 0.025f);
        }

        if (isStabbing && activeMeleeData != null)
        {
            float stabDist = activeMeleeData.stabDistance;

            Vector3 stabStart = center;
            Vector3 stabEnd = center + cam.transform.forward * stabDist;

            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(stabStart, stabEnd);

            float elapsed = Time.time - stabStartTime;
            float progress = Mathf.Clamp01(elapsed / activeMeleeData.stabDuration);
            float easedProgress = ApplyEasing(progress, SwingEasing.EaseOut);
            Vector3 currentHand = Vector3.Lerp(stabStart, stabEnd, easedProgress);

            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(currentHand, 0.03f);
        }

        // Center marker
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(center, 0.02f);
    }
}
