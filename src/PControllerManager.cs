using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// One per body (humans, drones, creatures), on its root: holds the body's parts and runs its
/// controllers. Each frame: EarlyPerform, then the choice of active controllers, then Perform, then
/// every PC_Animation's UpdateAnimator; LatePerform in LateUpdate and FixedPerform in FixedUpdate.
/// The phases run controllers whose ShouldRun is true, the brain first so its input is ready, then
/// the rest in component order.
/// </summary>
public class PControllerManager : NetworkBehaviour
{
    /// <summary>The body the local client owns.</summary>
    public static PControllerManager me;
    public static List<PControllerManager> ALL_PLAYER_BODIES = new List<PControllerManager>();
    public static Dictionary<string, List<PControllerManager>> bodyTypeToBodies = new Dictionary<string, List<PControllerManager>>();

    public string bodyType = "human";
    public Animator animator;
    public Transform headTransform;
    public CameraPoint headCameraPoint;
    public Collider headTriggerCollider;
    /// <summary>
    /// Moved by the physics controllers, which then copy its position to the body; kept out of the
    /// body's hierarchy so moving the body does not carry it.
    /// </summary>
    public CharacterController physicsProxy;
    public readonly SyncVar<PlayerCustomizationInfo> playerCustomization = new SyncVar<PlayerCustomizationInfo>();

    /// <summary>Chosen each frame on the peer that controls the body; null elsewhere.</summary>
    [HideInInspector] public PController activeLookInputController, activeMovementInputController, activePhysicsController;
    /// <summary>Speed over the last frame in the sub's frame, so riding a moving sub is not moving.</summary>
    [HideInInspector] public float lastUpdateLocalMovementSpeed;

    List<PController> controllers;
    bool proxyDetached;
    Vector3? lastLocalPos;
    SubBehaviour lastSub;
    PController_BrainInput brainRef;
    PController_HandSync handSyncRef;
    Health healthRef;
    PController_WaterPhysics waterPhysicsRef;
    PController_PosSync posSyncRef;
    PController_Look lookRef;
    Camera cam;

    // Found on first use: another component's OnEnable may ask before this Awake.
    T Part<T>(ref T cache) where T : Component
    {
        if (cache == null) cache = GetComponentInChildren<T>(true);
        return cache;
    }
    public PController_BrainInput brain => Part(ref brainRef);
    public PController_HandSync handSync => Part(ref handSyncRef);
    public Health health => Part(ref healthRef);
    public PController_WaterPhysics waterPhysics => Part(ref waterPhysicsRef);
    public Camera mainCam => cam != null ? cam : cam = Camera.main;

    bool NotNet => NetworkObject == null || !NetworkObject.GetIsNetworked() || IsOffline;
    public bool NotNetOrIsController => NotNet || IsController;
    public bool NotNetOrIsOwner => NotNet || IsOwner;
    public bool NotNetOrIsServerStarted => NotNet || IsServerStarted;

    /// <summary>The vessel the body is in, or null.</summary>
    public SubBehaviour sub => Part(ref posSyncRef) is PController_PosSync p && SubBehaviour.idToSub.TryGetValue(p.ParentSubId, out var s) ? s : null;

    public static bool TryGet(int clientId, out PControllerManager mgr)
    {
        foreach (var m in ALL_PLAYER_BODIES)
            if (m.IsSpawned && m.Owner.IsValid && m.OwnerId == clientId)
            {
                mgr = m;
                return true;
            }
        mgr = null;
        return false;
    }

    void Awake()
    {
        if (headCameraPoint == null && headTransform != null) headCameraPoint = headTransform.GetComponent<CameraPoint>();
        if (physicsProxy != null && physicsProxy.transform.IsChildOf(transform))
        {
            physicsProxy.transform.SetParent(null, true);
            proxyDetached = true;
        }
    }

    void OnEnable()
    {
        ALL_PLAYER_BODIES.Add(this);
        if (!bodyTypeToBodies.TryGetValue(bodyType, out var list)) bodyTypeToBodies[bodyType] = list = new List<PControllerManager>();
        list.Add(this);
    }

    void OnDisable()
    {
        ALL_PLAYER_BODIES.Remove(this);
        if (bodyTypeToBodies.TryGetValue(bodyType, out var list)) list.Remove(this);
    }

    void OnDestroy()
    {
        if (me == this) me = null;
        if (proxyDetached && physicsProxy != null) Destroy(physicsProxy.gameObject);
    }

    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        base.OnOwnershipClient(prevOwner);
        if (IsOwner) me = this;
        else if (me == this) me = null;
    }

    List<PController> Controllers
    {
        get
        {
            if (controllers != null) return controllers;
            controllers = new List<PController>();
            foreach (var c in GetComponentsInChildren<PController>(true))
                if (c.GetComponentInParent<PControllerManager>(true) == this) controllers.Add(c);
            var b = brain;
            if (controllers.Remove(b)) controllers.Insert(0, b);
            return controllers;
        }
    }

    // One failing controller is logged and does not stop the others.
    void Run(Action<PController> phase, bool everyPeer = false)
    {
        foreach (var c in Controllers)
        {
            if (c == null || !c.isActiveAndEnabled) continue;
            try { if (everyPeer || c.ShouldRun()) phase(c); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    static PController Best(PController best, PController c, bool claims) => claims && (best == null || c.priority > best.priority) ? c : best;

    /// <summary>
    /// Every enabled controller may claim; the highest priority wins, the first in order on a tie.
    /// ShouldControlPhysics is asked first, as water controllers work out inWater there.
    /// </summary>
    void ChooseActive()
    {
        PController look = null, move = null, physics = null;
        if (NotNetOrIsController)
            Run(c =>
            {
                physics = Best(physics, c, c.ShouldControlPhysics());
                move = Best(move, c, c.ShouldMovementInputBeActive());
                look = Best(look, c, c.ShouldLookInputBeActive());
            }, true);
        activePhysicsController = physics;
        activeMovementInputController = move;
        activeLookInputController = look;
    }

    void Update()
    {
        Run(c => c.EarlyPerform());
        ChooseActive();
        Run(c => c.Perform());
        Run(c => (c as PC_Animation)?.UpdateAnimator(), true);
    }

    void LateUpdate()
    {
        Run(c => c.LatePerform());
        var s = sub;
        var localPos = SubLocal(transform.position);
        lastUpdateLocalMovementSpeed = s == lastSub && lastLocalPos is Vector3 last && Time.deltaTime > 0 ? (localPos - last).magnitude / Time.deltaTime : 0;
        lastLocalPos = localPos;
        lastSub = s;
        // Where another peer drives the body its proxy follows the body, turned off so it jumps.
        if (physicsProxy != null && !NotNetOrIsController)
        {
            physicsProxy.enabled = false;
            physicsProxy.transform.position = transform.position;
            physicsProxy.enabled = true;
        }
    }

    void FixedUpdate() => Run(c => c.FixedPerform());

    Transform SubTransform => sub is SubBehaviour s && s != null ? s.transform : null;
    public Vector3 SubLocal(Vector3 worldPos) => SubTransform is Transform t ? t.worldToLocalMatrix.MultiplyPoint(worldPos) : worldPos;
    public Vector3 SubWorldPos(Vector3 localPos) => SubTransform is Transform t ? t.localToWorldMatrix.MultiplyPoint(localPos) : localPos;
    public Vector3 SubLocalDir(Vector3 worldDir) => SubTransform is Transform t ? Quaternion.Inverse(t.rotation) * worldDir : worldDir;
    public Vector3 SubWorldDir(Vector3 localDir) => SubTransform is Transform t ? t.rotation * localDir : localDir;

    public Ray ScreenPointToRay(Vector2 screenPos) => mainCam.ScreenPointToRay(screenPos);

    /// <summary>
    /// Straight ahead from the head while the cursor is locked or the camera is elsewhere;
    /// otherwise toward the mouse, starting at the head.
    /// </summary>
    public Ray LookRay()
    {
        var head = headCameraPoint.transform;
        if (Cursor.lockState == CursorLockMode.Locked || !headCameraPoint.IsCameraHere) return new Ray(head.position, head.forward);
        var ray = ScreenPointToRay(MouseFix.pos);
        ray.origin = head.position;
        return ray;
    }

    /// <summary>
    /// For a controller that has freed the cursor: pushing the mouse against a screen edge keeps
    /// turning, as the outward part of the look input goes to PController_Look for one read.
    /// </summary>
    public void MouseBoundaryCameraRotation()
    {
        var look = Part(ref lookRef);
        if (!NotNetOrIsOwner || look == null || brain == null) return;
        const float edge = 2;
        Vector2 p = MouseFix.pos, d = brain.LookInput, push = Vector2.zero;
        if (p.x <= edge && d.x < 0 || p.x >= Screen.width - 1 - edge && d.x > 0) push.x = d.x;
        if (p.y <= edge && d.y < 0 || p.y >= Screen.height - 1 - edge && d.y > 0) push.y = d.y;
        if (push == Vector2.zero) return;
        brain.SetLook(push);
        look.forceInputs = true;
    }

    /// <summary>
    /// Holds the right hand out toward the cursor, raised by a negative pitch in degrees, and
    /// returns where it goes.
    /// </summary>
    public Vector3 PositionRightHandForToolUse(float pitchDegrees)
    {
        var c = mainCam.transform;
        var dir = Quaternion.AngleAxis(pitchDegrees, c.right) * ScreenPointToRay(MouseFix.pos).direction;
        var pos = headTransform.position + dir * 0.5f + c.right * 0.2f - c.up * 0.2f;
        if (handSync != null) handSync.MoveRightHandTo(pos);
        return pos;
    }
}
