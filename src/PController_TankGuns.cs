/*
 * Fires a hand-held "tank_gun" for its owner. While aiming, each click press past the cooldown
 * raycasts from the mouse, spawns a networked hit explosion and muzzle flash, notifies any
 * Shootable, and shakes the camera. Shots are counted twice: the owner bumps a local counter and
 * asks the server to bump the synced one. Each client plays a random shot clip whenever the
 * counter it reads passes the last one it played, which is how remote players hear the gun.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class PController_TankGuns : PController
{
    InputAction useAction;
    InputAction actionClick;
    PController_HandSync handSync;
    P_PlayerInvController inv;
    public Texture2D reticle;

    float lastFireTime;
    public float fireDelay = 0.4f; // delay between each individual shot
    public readonly SyncVar<int> shotCount = new SyncVar<int>();
    public List<AudioClip> shotClips;
    AudioSource audioSource;
    int ownerShotCount;
    int lastPlayedShotCount;

    void OnEnable()
    {
        useAction = InputSystem.actions.FindAction("ADS");
        actionClick = InputSystem.actions.FindAction("Select");
        handSync = GetComponent<PController_HandSync>();
        inv = GetComponent<P_PlayerInvController>();

        // Prevents re-enabling from adding a second AudioSource and AudioEffectsManager.
        if (audioSource != null) return;
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.outputAudioMixerGroup = AudioSystem.instance.mixer.FindMatchingGroups("SoundFX")[0];
        audioSource.spatialBlend = 1;
        audioSource.volume = 0.8f;

        gameObject.AddComponent<AudioEffectsManager>();
    }

    [ServerRpc]
    void Shoot()
    {
        shotCount.Value++;
    }

    public override bool ShouldLookInputBeActive() => (useAction?.IsPressed() ?? false) && inv.UsableSelectedItem?.def?.Get<UseData>()?.useType == "tank_gun" && !Seat.anyActiveSeats && !HotbarUI.instance.isControllingMouse;
    public override bool ShouldRun() => true;

    public LayerMask collisionMask;
    RaycastHit[] raycastHits = new RaycastHit[100];
    public GameObject muzzleFlashPrefab;
    public GameObject bulletHitExplosionPrefab;
    public override void Perform()
    {
        // If the counter jumps from 2 to 5 between frames, only one clip plays and 5 is stored.
        int count = mgr.NotNetOrIsOwner ? ownerShotCount : shotCount.Value;
        if (count > lastPlayedShotCount) 
        { 
            lastPlayedShotCount = count;
            audioSource.clip = shotClips[Random.Range(0, shotClips.Count)];
            audioSource.Play();
        }

        // Non-owners only play sounds and never fire.
        if (!mgr.NotNetOrIsOwner) return;

        bool active = mgr.activeLookInputController == this;
        CursorManager.SetCursorRequested(this, active, true, reticle);

        if (!active) return;

        mgr.MouseBoundaryCameraRotation();
        mgr.PositionRightHandForToolUse(0.000f);

        // WasPressedThisFrame means one shot per click, with no auto-fire, and fireDelay further
        // limits shots to one per 0.4 seconds.
        if (actionClick.WasPressedThisFrame() && Time.time - lastFireTime > fireDelay)
        {
            lastFireTime = Time.time;

            Ray rCamera = Camera.main.ScreenPointToRay(MouseFix.pos);
            // The ray starts 0.5 units ahead of the camera and reaches 20 units.
            rCamera.origin += rCamera.direction * 0.5f;

            if (Physics.Raycast(rCamera, out RaycastHit hit, 20, collisionMask, QueryTriggerInteraction.Ignore))
            {
                GameObject go = Instantiate(bulletHitExplosionPrefab);
                go.transform.position = hit.point;
                Vector3 randomRotation = Random.onUnitSphere; 
                // Projects a random direction onto the surface plane. The explosion's up then
                // follows the hit normal, with a random spin around it.
                randomRotation = (randomRotation - hit.normal * Vector3.Dot(hit.normal, randomRotation)).normalized;
                go.transform.rotation = Quaternion.LookRotation(randomRotation, hit.normal);
                Spawn(go);
                Shootable shootable = hit.collider.GetComponentInParent<Shootable>();
                if (shootable) shootable.ClientShotAt(hit.point, rCamera.direction);
            }

            // The owner's own shot sound comes from this local counter on the next Perform,
            // without waiting for the server.
            ownerShotCount++;
            Shoot();

            CameraPoint cameraPoint = GetComponentInChildren<CameraPoint>();
            cameraPoint.shakeIntensity = 1;
            cameraPoint.shakeTime = 0.3f;

            GameObject muzzleFlash = Instantiate(muzzleFlashPrefab);
            // Flattens the hand offset to the horizontal. The flash then sits 0.3 units further
            // out from the body than the hand and 0.05 up along the camera.
            Vector3 diff = (handSync.lastRenderedRHWP - transform.position);
            diff = (diff - (Vector3.up * diff.y)).normalized;
            muzzleFlash.transform.position = handSync.lastRenderedRHWP + diff * 0.3f + Camera.main.transform.up * 0.05f;
            muzzleFlash.transform.rotation = Quaternion.LookRotation(rCamera.direction);
            Spawn(muzzleFlash);
        }
    }
}
