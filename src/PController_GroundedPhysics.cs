/*
 * Moves the character on the ground. Each Perform sphere-casts down to decide whether it is
 * grounded, then moves the physics proxy by input plus gravity and copies the proxy's position
 * back. FixedPerform builds up fall speed while airborne and resets it on the ground or a ladder.
 * It also clears onLadder every step, so ladder contact holds only while trigger stays keep
 * setting it.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet;

public class PController_GroundedPhysics : PController
{
    PController_Alt pController_Alt;
    public float walkingSpeed = 1, runningSpeed = 3;
    public float gravity = 10;

    public float accumulatedGravity;

    public float groundSphereRadius = 0.5f;
    public bool debugShowGroundDetectionSphere = true;
    public bool grounded;

    public float groundDetectRange = 1, groundOffset = 0.5f, groundDetectStartY=0.5f;
    float groundedTime;

    GameObject dbgSphere;
    public Material debugGroundSphereMat;
        
    public bool onLadder;
    void OnEnable()
    {
        pController_Alt = GetComponent<PController_Alt>();

        // The debug sphere is a primitive with no collider and its own copy of the material, so
        // recoloring it leaves the shared material alone.
        if (debugShowGroundDetectionSphere && dbgSphere == null)
        {
            dbgSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dbgSphere.transform.parent = transform;
            dbgSphere.transform.localPosition = Vector3.up * 0.25f;
            dbgSphere.transform.localScale = Vector3.one * 2 * groundSphereRadius;
            var sphereRenderer = dbgSphere.GetComponent<Renderer>();
            sphereRenderer.material = debugGroundSphereMat = Instantiate(sphereRenderer.material);
            Destroy(dbgSphere.GetComponent<Collider>());
        }
    }

    public override bool ShouldRun()
    {
        return mgr.NotNetOrIsController;
    }
    public override bool ShouldMovementInputBeActive()
    {
        return true;
    }

    public override bool ShouldControlPhysics()
    {
        return true;
    }

    private void OnTriggerStay(Collider other)
    {
        if (other.gameObject.GetComponent<Prototype_Ladder>()){
            onLadder = true;
        }
    }
    public override void Perform()
    {
        var wishDir = Vector3.zero;
        if (mgr.activeMovementInputController == this)
        {
            var moveInput = mgr.brain.MoveInput.XZ();
            if (!onLadder)
            {
                wishDir = (transform.right * moveInput.x + transform.forward * moveInput.y) * (mgr.brain.runInput ? runningSpeed : walkingSpeed);
            }
            else
            {
                // On a ladder, input follows the head transform, so moving forward while looking
                // up climbs.
                wishDir = (mgr.headTransform.right * moveInput.x + mgr.headTransform.forward * moveInput.y) * (mgr.brain.runInput ? runningSpeed : walkingSpeed);
            }
        }

        // The proxy is disabled during the cast so its own collider isn't detected as ground.
        mgr.physicsProxy.enabled = false;
        Color dbgcolor = Color.yellow;
        // The cast starts groundDetectStartY above the feet and reaches groundDetectRange below
        // them; with the defaults it runs from 0.5 up to 1 down, 1.5 in total.
        Ray ray = new Ray(transform.position + Vector3.up * groundDetectStartY, Vector3.down);
        if (Physics.SphereCast(ray, groundSphereRadius, out var hit, groundDetectRange + groundDetectStartY))
        {
            grounded = true;
            groundedTime = Time.time;
            dbgcolor = Color.green;
        }
        else
        {
            // Losing contact ungrounds the character only after 0.1 seconds without a hit, so
            // brief gaps don't restart the fall.
            if (groundedTime < Time.time - 0.1f)
            {
                grounded = false;
                groundedTime = 0;
                dbgcolor = Color.red;
            }
        }
        if (debugShowGroundDetectionSphere)
        {
            dbgSphere.transform.localScale = Vector3.one * 2 * groundSphereRadius;
            dbgSphere.transform.position = ray.origin;
            debugGroundSphereMat.color = dbgcolor;
        }
        mgr.physicsProxy.enabled = true;

        if (mgr.activePhysicsController == this)
        {

            // Fall speed is never below a tenth of gravity; with gravity 10, a grounded character
            // still moves down 1 unit per second.
            var grav = Vector3.down * Mathf.Max(accumulatedGravity, gravity*0.1f); // if you hit base at small velocity, must still fall
            if (onLadder)
            {
                grav = Vector3.zero;
            }

            // A carried item scales movement by its ItemCarryData movespeedModifier, or by 1 when
            // nothing is held or the item lacks that data.
            mgr.physicsProxy.Move((wishDir * (pController_Alt.SelectedOrDraggedItem?.def.Get<ItemCarryData>()?.movespeedModifier ?? 1) + grav) * Time.deltaTime);
            transform.position = mgr.physicsProxy.transform.position;
        }
    }

    public override void FixedPerform()
    {
        if (mgr.activePhysicsController == this)
        {
            if (!grounded && !onLadder)
            {
                // Fall speed grows linearly: after 0.5 seconds in the air with gravity 10, it is 5
                // units per second.
                accumulatedGravity += gravity * Time.fixedDeltaTime;
            }
            else
            {
                accumulatedGravity = 0;
            }
        }
        else
        {
            accumulatedGravity = 0;
        }
        onLadder = false;
    }
}
