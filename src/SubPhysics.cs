/*
 * Moves a networked submarine. The seated driver reads input actions and sends them to the server.
 * On the instance where IsController holds, those inputs become velocity changes on a separately
 * spawned proxy Rigidbody. Every instance copies the proxy's pose onto its own transform in
 * FixedUpdate. Inputs travel as a Vector4 of (strafe, rise, forward, yaw). In persistent mode
 * these are ramped toward the pressed values rather than applied directly. Hard velocity jumps
 * that coincide with a collision play crash audio, set equipment failures and spawn holes in
 * nearby tiles.
 */
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using GameKit.Dependencies.Utilities;
using static UnityEngine.Object;

/// <summary>
/// Needs a SubBehaviour in its parents, found in OnEnable, plus an engine tile and a DriversSeat
/// child, which Update keeps searching for until both exist.
/// </summary>
public class SubPhysics : NetworkBehaviour
{
    /// <summary>
    /// World height of the water surface; above it vertical thrust is dropped and a downward pull
    /// is added.
    /// </summary>
    public static readonly float WATER_SURFACE_Y = 1249.8951f;
    private static readonly bool ALLOW_YAW = true;

    public Vector3 linearDrag;
    /// <summary>
    /// Per-axis thrust scale: x along transform.right, y along transform.up and z along
    /// transform.forward, each multiplied by the matching input and the engine multiplier.
    /// </summary>
    public Vector3 acceleration;
    public Vector3 lastAccel;

    public Seat driversSeat;

    private InputAction wasdAction;
    private InputAction riseAction;
    private InputAction rotateAction;
    private InputAction resetAction;

    public Rigidbody rb;

    /// <summary>
    /// Server-spawned object that carries the Rigidbody; physics runs on it and this transform
    /// follows it.
    /// </summary>
    public readonly SyncVar<Transform> rbProxy = new SyncVar<Transform>();

    public GameObject rbProxyPrefab;

    private Vector4? lastSentInputs = null;
    /// <summary>
    /// The driver's own latest input reading, so the driver is not waiting on the synced value's
    /// round trip.
    /// </summary>
    private Vector4? localInputs = null;

    public float bobStrength = 1;

    public Vector4 localPersistentInputs = Vector4.zero;
    public readonly SyncVar<Vector4> inputs = new();
    /// <summary>
    /// The driver reads its local copy once it has one; every other instance reads the value the
    /// server accepted.
    /// </summary>
    public Vector4 RawInputs
    {
        get
        {
            if (driversSeat?.sitterConnId?.Value == LocalConnection.ClientId && localInputs != null) return localInputs.Value;
            return inputs.Value;
        }
    }
    /// <summary>
    /// In persistent mode this returns the ramped values, and the driver uses its locally ramped
    /// copy for the same reason RawInputs does.
    /// </summary>
    public Vector4 Inputs
    {
        get
        {
            if (!persistentMode.Value) return RawInputs;
            if (driversSeat?.sitterConnId?.Value == LocalConnection.ClientId)
                return localPersistentInputs;
            return persistentInputs.Value;
        }
    }

    /// <summary>
    /// Lets the controlling instance notice a change of driver and drop stale local inputs.
    /// </summary>
    int lastSitter;

    bool wasDriver = false;

    /// <summary>
    /// Any client may toggle this, because ownership is not required.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SetPersistentMode(bool v)
    {
        persistentMode.Value = v;
    }

    /// <summary>
    /// Holds zero or a negative value down to -1, derived from how flooded the sub is, and is added
    /// to the rise input.
    /// </summary>
    public readonly SyncVar<float> riseOffsetFromWater = new SyncVar<float>();
    public readonly SyncVar<bool> persistentMode = new SyncVar<bool>();

    private float lastCrashAudio = -100;

    private float lastTileCheck = -999;

    public Vector4 debugInputs;

    private Transform _piecePhysRoot;

    /// <summary>
    /// Looked up lazily and cached once found; it stays null until the proxy has been spawned and
    /// synced.
    /// </summary>
    public Transform PiecePhysRoot
    {
        get
        {
            if (_piecePhysRoot == null && rbProxy.Value != null)
            {
                _piecePhysRoot = rbProxy.Value.Find("Piece Phys Root");
            }
            return _piecePhysRoot;
        }
    }

    /// <summary>
    /// Applies the delta on the server, then sends the resulting absolute value to every other
    /// player's connection so clients overwrite their copy rather than add the delta again.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void DEBUG_AdjustAccel(Vector3 del)
    {
        acceleration += del;
        foreach (SessionInfo.PlayerInfo info in SessionInfo.instance.playerInfos)
        {
            if (info.conn != LocalConnection)
                DEBUG_AdjustAccelClients(info.conn, acceleration);
        }
    }

    [TargetRpc]
    void DEBUG_AdjustAccelClients(NetworkConnection conn, Vector3 accel)
    {
        acceleration = accel;
    }

    /// <summary>
    /// Same pattern as DEBUG_AdjustAccel, applied to linearDrag.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void DEBUG_AdjustDrag(Vector3 del)
    {
        linearDrag += del;
        foreach (SessionInfo.PlayerInfo info in SessionInfo.instance.playerInfos)
        {
            if (info.conn != LocalConnection)
                DEBUG_AdjustDragClients(info.conn, linearDrag);
        }
    }

    [TargetRpc]
    void DEBUG_AdjustDragClients(NetworkConnection conn, Vector3 drag)
    {
        linearDrag = drag;
    }

    public readonly SyncVar<Vector4> persistentInputs = new SyncVar<Vector4>();
    /// <summary>
    /// FishNet fills caller on the server; values from anyone but the seated driver are silently
    /// dropped.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SetInputs(Vector4 v, NetworkConnection caller = null)
    {
        if (driversSeat.sitterConnId.Value == caller.ClientId)
            inputs.Value = v;
    }

    /// <summary>
    /// Clears only the ramped persistent values; the raw inputs are untouched until the driver
    /// sends new ones.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void ResetInputs()
    {
        persistentInputs.Value = Vector4.zero;
    }

    /// <summary>
    /// Actions are looked up by name in the project-wide input asset, so renaming them there breaks
    /// these lookups.
    /// </summary>
    private void OnEnable()
    {
        wasdAction = InputSystem.actions.FindAction("Move");
        riseAction = InputSystem.actions.FindAction("Rise");
        rotateAction = InputSystem.actions.FindAction("Rotate");
        resetAction = InputSystem.actions.FindAction("Reset");

        subBehavior = this.GetComponentInParent<SubBehaviour>();
    }

    bool serverInited = false;

    /// <summary>
    /// Update calls this every frame; it does nothing until the server side is initialized and then
    /// runs once. Only player subs get a proxy Rigidbody.
    /// </summary>
    void ServerInit()
    {
        if (!this.IsServerInitialized || serverInited) return;
        serverInited = true;

        if (!subBehavior.isPlayerSub.Value) return;

        rbProxy.Value = Instantiate(rbProxyPrefab).transform;
        this.rbProxy.Value.transform.position = transform.position;
        this.rbProxy.Value.transform.rotation = transform.rotation;
        this.Spawn(rbProxy.Value.gameObject);

        rb = rbProxy.Value.GetComponent<Rigidbody>();
        rb.useGravity = false;
        rb.angularDamping = 0.5f;
        // Pitch and roll are frozen so collisions can only turn the sub about its vertical axis.
        rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ | (ALLOW_YAW ? 0 : RigidbodyConstraints.FreezeRotationY);

        rb.inertiaTensorRotation = Quaternion.identity;

        subCollisionDetector = rb.GetComponent<SubCollisionDetector>();
    }

    private void Update()
    {
        ServerInit();

        // The engine and seat searches share lastTileCheck, so each retries at most once a second
        // until it finds its target.
        bool rescanPieces = false;
        // Find an engine
        if (engineBehavior == null && Time.time - lastTileCheck > 1)
        {
            rescanPieces = true;
            foreach (RenderedSubTile tile in subBehavior.tiler.allTiles)
            {
                if (tile.TryGetComponent<EngineBehavior>(out var e) && e != null)
                {
                    engineBehavior = e;
                    break;
                }
            }
        }

        // Debug inputs
        debugInputs = Inputs;

        if (driversSeat == null && Time.time - lastTileCheck > 1)
        {
            rescanPieces = true;
            driversSeat = GetComponentInChildren<DriversSeat>();
        }

        if (rescanPieces) lastTileCheck = Time.time;

        // Nothing below runs until both an engine and a driver's seat exist.
        if (driversSeat == null || engineBehavior == null) return;

        // Shifts the pieces by the negative centre of mass so that point sits on the proxy's
        // origin.
        PiecePhysRoot.transform.localPosition = -subBehavior.centerOfMass.Value;

        bool isDriver = driversSeat.sitterConnId.Value == LocalConnection.ClientId;
        // Clearing lastSentInputs on a change of driver forces the next reading to be sent.
        if (isDriver != wasDriver)
        {
            wasDriver = isDriver;
            lastSentInputs = null;
        }

        if (isDriver)
        {
            float forward = this.wasdAction.ReadValue<Vector2>().y;
            float rise = this.riseAction.ReadValue<Vector2>().y;
            float turnH = this.wasdAction.ReadValue<Vector2>().x;
            float rotateH = this.rotateAction.ReadValue<Vector2>().x;

            // Packing order: x strafe, y rise, z forward, w yaw.
            var newInputs = new Vector4(rotateH, rise, forward, turnH);
            if (lastSentInputs != newInputs)
            {
                SetInputs(newInputs);
                this.localInputs = newInputs;
            }

            if (this.resetAction.WasPressedThisFrame())
            {
                this.ResetInputs();
                this.localInputs = Vector4.zero;
                this.localPersistentInputs = Vector4.zero;
            }

            // Mirrors the controller's ramp locally so the driver sees the same values without
            // lag. Each of y, z and w moves toward its target by at most Time.deltaTime per frame,
            // clamped to [-1,1]; for example, current z 0.2, target 1 and a 0.016 s frame give
            // 0.216. A zero target holds the current value, so releasing a key keeps the throttle.
            // x passes straight through.
            if (this.persistentMode.Value)
            {
                Vector4 target = this.localInputs.Value;
                Vector4 current = this.localPersistentInputs;
                float delTime = Time.deltaTime;
                Vector4 del = target - current;
                Vector4 newValue = new Vector4(
                    target.x,
                    target.y == 0 ? current.y : Mathf.Clamp(current.y + Mathf.Sign(del.y) * Mathf.Min(delTime, Mathf.Abs(del.y)), -1, 1),
                    target.z == 0 ? current.z : Mathf.Clamp(current.z + Mathf.Sign(del.z) * Mathf.Min(delTime, Mathf.Abs(del.z)), -1, 1),
                    target.w == 0 ? current.w : Mathf.Clamp(current.w + Mathf.Sign(del.w) * Mathf.Min(delTime, Mathf.Abs(del.w)), -1, 1)
                );
                this.localPersistentInputs = newValue;
            }
        }
        else this.localPersistentInputs = this.persistentInputs.Value;


        // Only the controlling instance changes the Rigidbody's velocity and rotation.
        if (IsController)
        {
            if (lastSitter != driversSeat.sitterConnId.Value)
            {
                lastSitter = driversSeat.sitterConnId.Value;
                localInputs = null;
            }

            Vector4 inputs = RawInputs;

            // Same ramp as the driver's local one, but written to the synced value that
            // non-drivers read.
            if (this.persistentMode.Value)
            {
                Vector4 target = inputs;
                Vector4 current = this.persistentInputs.Value;
                float delTime = Time.deltaTime;
                Vector4 del = target - current;
                Vector4 newValue = new Vector4(
                    target.x,
                    target.y == 0 ? current.y : Mathf.Clamp(current.y + Mathf.Sign(del.y) * Mathf.Min(delTime, Mathf.Abs(del.y)), -1, 1),
                    target.z == 0 ? current.z : Mathf.Clamp(current.z + Mathf.Sign(del.z) * Mathf.Min(delTime, Mathf.Abs(del.z)), -1, 1),
                    target.w == 0 ? current.w : Mathf.Clamp(current.w + Mathf.Sign(del.w) * Mathf.Min(delTime, Mathf.Abs(del.w)), -1, 1)
                );
                this.persistentInputs.Value = newValue;
                inputs = this.persistentInputs.Value;
            }
            else this.persistentInputs.Value = Vector4.zero;
            int totalVolume = 0;
            int totalWater = 0;
            foreach (var seg in subBehavior.waterGrid.segments)
            {
                totalVolume += seg.volume;
                totalWater += seg.water;
            }
            int directlyBelow = 32;
            // Fraction of the sub's capacity that is water, ignoring 32 cells. For example, water
            // filling half of (totalVolume - 32) cells at WaterGrid.MAX_PER_CELL gives 0.5, which
            // pulls the rise input down by 0.5.
            float offset = Mathf.Clamp01(totalWater / (float)((totalVolume - directlyBelow) * WaterGrid.MAX_PER_CELL));
            this.riseOffsetFromWater.Value = -offset;

            int power = engineBehavior?.poweredTileBehavior?.Power ?? 0;
            // Engine power scales all thrust and turning: power 0 gives 0.2, and power 2 gives
            // 1.0.
            float mult = power * 0.4f + 0.2f;

            inputs.y = Mathf.Clamp(inputs.y + riseOffsetFromWater.Value, -1, 1);

            // Degrees to turn this frame; full yaw input at mult 1 turns 5 degrees per second.
            float yaw = (ALLOW_YAW ? inputs.w : 0) * Time.deltaTime * 5 * mult;
            Quaternion yawQ = Quaternion.Euler(0, yaw, 0);
            rb.MoveRotation(rb.rotation * yawQ);

            Vector3 horizAccel = transform.right * acceleration.x * inputs.x
                           + transform.up * acceleration.y * inputs.y
                           + transform.forward * acceleration.z * inputs.z;
            horizAccel = horizAccel * mult;

            // Check if we are above water
            if (transform.position.y > WATER_SURFACE_Y)
            {
                // Zero out vertical accel
                horizAccel = horizAccel.WithY(0);
            }

            // Friction accel
            Vector3 frictionAccel = -Mathf.Clamp(rb.linearVelocity.magnitude * 0.2f, 0, 0.5f) * rb.linearVelocity.normalized;

            // Override accel/decel on any axes where inputs were provided
            Vector3 accel = new Vector3(
                horizAccel.x != 0 ? horizAccel.x : frictionAccel.x,
                horizAccel.y != 0 ? horizAccel.y : frictionAccel.y,
                horizAccel.z != 0 ? horizAccel.z : frictionAccel.z
            );

            // Kept for inspection only; nothing here reads it back.
            lastAccel = accel;
            // Apply bob
            if (inputs.magnitude > 0.5f)
            {
                // Clear yAtBobStart the moment we start to move
                if (this.yAtBobStart != null) this.yAtBobStart = null;
            }
            else if (this.yAtBobStart == null && Mathf.Abs(rb.linearVelocity.y) < 0.5f)
            {
                // Set yAtBobStart the first time we stop applying inputs and we're slowed to a stop
                this.yAtBobStart = transform.position.y;
            }
            // The bob cycle is doubled when its push points back toward the height where the sub
            // came to rest, so drift away from that height is corrected.
            float y = Mathf.Sin(Time.time * Mathf.PI * 0.25f); // Cycle once every 8 sec
            if (Mathf.Sign((this.yAtBobStart ?? transform.position.y) - transform.position.y) == Mathf.Sign(y))
            {
                y *= 2;
            }

            // Existing velocity is rotated by this frame's yaw so motion follows the heading, and
            // the frame's acceleration is added. The bob applies only while a rest height is set.
            // Above the surface a downward term is subtracted: clamp01(height above surface) times
            // (1 + |vertical speed|) times deltaTime. For example, 0.5 above the surface at
            // vertical speed 2 loses 1.5*deltaTime.
            rb.linearVelocity = yawQ * rb.linearVelocity + accel * Time.deltaTime + (this.yAtBobStart.HasValue ? 1 : 0) * y * Time.deltaTime * Vector3.up * bobStrength - Mathf.Clamp01(transform.position.y - WATER_SURFACE_Y) * Mathf.Max(1, 1 + Mathf.Abs(rb.linearVelocity.y)) * Time.deltaTime * Vector3.up;
        }
    }

    Vector3 lastVel;

    [SerializeField] private SubBehaviour subBehavior;
    [SerializeField] public List<AudioClip> crashClips;
    private SubCollisionDetector subCollisionDetector;
    public AudioSource crashAudioSource;

    private EngineBehavior engineBehavior;

    /// <summary>
    /// Height at which the sub settled after inputs stopped; null while moving.
    /// </summary>
    private float? yAtBobStart = null;

    /// <summary>
    /// Runs on every instance. Clients pick up the Rigidbody from the synced proxy, and all
    /// instances copy its pose; crash handling runs only on the controller.
    /// </summary>
    private void FixedUpdate()
    {
        // Fetch rb
        if (rb == null && rbProxy.Value != null)
        {
            rb = rbProxy.Value.GetComponent<Rigidbody>();
        }

        if (rb == null) return;

        transform.position = rb.transform.position;
        transform.rotation = rb.transform.rotation;

        if (!IsController) return;

        // Velocity change across one physics step; a sudden stop from a collision shows up as a
        // large value.
        float velChange = (rb.linearVelocity - lastVel).magnitude;
        lastVel = rb.linearVelocity;

        // A crash needs a change above 0.8, at least 4 s since the last crash, and a collision
        // reported within the last 0.25 s.
        if (velChange > 0.8f
            && lastCrashAudio < Time.time - 4
            && subCollisionDetector.lastCollideTime >= Time.time - 0.25f
        )
        {
            Debug.Log($"Crash at velChange={velChange}");
            lastCrashAudio = Time.time;
            // The crash point is the average of the last collision's contact points.
            Vector3 locus = Vector3.zero;

            foreach (var cp in subCollisionDetector.lastCollision.contacts)
            {
                locus += (cp.point / subCollisionDetector.lastCollision.contactCount);
            }
            this.crashAudioSource.transform.position = locus;
            this.crashAudioSource.PlayOneShot(crashClips[Random.Range(0, crashClips.Count)]);

            // Tiles farther than this from the crash point are never affected.
            float distFromLocusToFailureChance = 15;
            // More likely to destroy equipment
            foreach (RenderedSubTile subTile in subBehavior.tiler.allTiles)
            {
                if (subTile.activeMechFailures.Count == 0) continue;
                float dist = (subTile.transform.position - locus).magnitude;
                // Chance falls with distance: the roll must beat 0.5*dist/15, so it is near
                // certain at the crash point, 75% at 7.5 and about 50% near 15. One randomly
                // chosen entry is set to true.
                if (dist < distFromLocusToFailureChance && UnityEngine.Random.Range(0f, 1f) > 0.5f * (dist / distFromLocusToFailureChance))
                {
                    int i = UnityEngine.Random.Range(0, subTile.activeMechFailures.Count);
                    subTile.activeMechFailures[i] = true;
                }
            }
            // Up to 10 holes across at most three shuffled passes, so tiles near the crash are not
            // always hit in the same order.
            int holesLeft = 10;
            for (int i = 0; i < 3 && holesLeft > 0; i++) // 3 passes - opportunity to check each tile 3 times
            {
                Arrays.Shuffle(subBehavior.tiler.allTiles);
                foreach (RenderedSubTile subTile in subBehavior.tiler.allTiles)
                {
                    float dist = (subTile.transform.position - locus).magnitude;
                    // Only tiles without holes qualify, and the roll must beat 0.2 + dist/15: 80%
                    // at the crash point, 40% at 6, and none from 12 outward.
                    if (subTile.TryGetComponent<Holeable>(out var holeable) && holeable.holes.Count <= 0 && dist < distFromLocusToFailureChance && UnityEngine.Random.Range(0f, 1f) > 0.2f + (dist / distFromLocusToFailureChance))
                    {
                        // Spawn hole in this guy
                        GameObject holeGo = Instantiate(Stuff.HolePrefab);
                        HoleBehavior holeBehavior = holeGo.GetComponent<HoleBehavior>();
                        // Floor holes sit at the tile's centre; wall holes are pushed half a unit
                        // along the tile's forward plus the hole's up.
                        var offset = holeable.isFloor ? Vector3.zero : (holeable.transform.forward + holeBehavior.transform.up) * 0.5f;
                        var pos = holeable.transform.position + offset;
                        // Steps run in this order: pre-spawn initialisation, network spawn, server
                        // initialisation, then linking the hole and the tile to each other.
                        holeBehavior.InitHoleServerPreSpawn(pos, subBehavior, holeable);
                        this.Spawn(holeGo);
                        holeBehavior.InitHoleServer();
                        holeable.AddHole(holeBehavior);
                        holeBehavior.serverHoleables.Add(holeable);
                        holesLeft--;
                        if (holesLeft <= 0)
                        {
                            // Ends this pass; the outer loop's holesLeft check then stops any
                            // further passes.
                            break;
                        }
                    }

                }
            }
        }
    }
}
