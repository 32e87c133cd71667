/*
 * Supplies move and look values for a character, each from one of three sources: a direct input
 * vector, a target transform or a target world position. The SetLook and SetMove overloads each
 * select one source and clear the other two; the MoveInput and LookInput getters return the direct
 * vector if set, otherwise convert the target into a vector in body or head space. EarlyPerform
 * fills the direct vectors and buttons from the input actions on the owning client and zeroes them
 * everywhere else. Perform then lets the first enabled child brain that claims control run.
 */
using System.Collections.Generic;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.InputSystem;

public class PController_BrainInput : PController
{
    /// <summary>
    /// Set to the instance owned by the local client in OnOwnershipClient.
    /// </summary>
    public static PController_BrainInput me;
    /// <summary>
    /// Filled in OnEnable from child components and sorted by ascending priority, so lower values
    /// are tried first in Perform.
    /// </summary>
    private List<PBrain> brains = new List<PBrain>();

    /// <summary>
    /// Distance at which MoveInput drops to zero; the speed ramp above it is 0.1 units long.
    /// </summary>
    public float distSlop = 0.1f;

    public bool debugLogMove;
    private InputAction lookAction, moveAction, runAction, riseAction, interactAction;

    public Transform lookTargetTransform, moveTargetTransform;

    /// <summary>
    /// A position takes precedence over a transform when both are set; null means no target.
    /// </summary>
    public Vector3? lookTargetPosition, moveTargetPosition;
    private Vector3? moveInput;
    public Vector2? lookInput;

    public bool runInput, attackInput;

    #region InputPolling
    public Vector3 MoveInput
    {
        get
        {
            if (moveInput != null)
                return moveInput.Value;

            Vector3? wantsToDrive = null;
            if (moveTargetTransform != null) wantsToDrive = moveTargetTransform.position;
            if (moveTargetPosition != null) wantsToDrive = moveTargetPosition.Value;
            if (wantsToDrive == null) return Vector3.zero;

            // Projects the world offset onto this transform's unit axes, giving body space (x
            // right, y up, z forward) with the same length as the world distance.
            var tdLocal = wantsToDrive.Value - transform.position;
            var tdBodySpace = new Vector3(
                Vector3.Dot(transform.right, tdLocal),
                Vector3.Dot(transform.up, tdLocal),
                Vector3.Dot(transform.forward, tdLocal)
            );

            var dir = tdBodySpace.normalized;
            var dist = tdBodySpace.magnitude;
            if (debugLogMove)
            {
                Debug.Log($"dir={dir} dist={dist} localDest={tdBodySpace} worldDest={wantsToDrive}");
            }
            // Speed ramps from 0 at distSlop to full at distSlop + 0.1: with distSlop 0.1, a
            // target 0.15 away gives half of dir and 0.3 away gives all of it; closer than
            // distSlop clamps to zero.
            return dir * Mathf.Clamp01((dist - distSlop) * 10f);
        }
    }

    public Vector2 LookInput
    {
        get
        {
            if (lookInput != null)
                return lookInput.Value;

            Vector3? wantsToLookAt = null;
            if (lookTargetTransform != null) wantsToLookAt = lookTargetTransform.position;
            if (lookTargetPosition != null) wantsToLookAt = lookTargetPosition.Value;
            if (wantsToLookAt == null) return Vector2.zero;

            // Look is measured from the head camera point, not the body, so the result follows
            // where the head faces.
            var targetTransform = mgr.headCameraPoint.transform;
            var tdLocal = wantsToLookAt.Value - targetTransform.position;
            var tdBodySpace = new Vector3(
                Vector3.Dot(targetTransform.right, tdLocal),
                Vector3.Dot(targetTransform.up, tdLocal),
                Vector3.Dot(targetTransform.forward, tdLocal)
            );
            // Only the sideways and vertical offset is used, scaled by 25; a target 1 unit right
            // and 2 ahead gives (25, 0), and depth does not shrink it.
            var dir = tdBodySpace.XY() * 25;
            // A target level with or behind the head gets 100 added on the side of its x sign;
            // Mathf.Sign(0) is 1, so a target straight behind goes to the positive-x side.
            if (tdBodySpace.z <= 0)
                dir = new Vector2(dir.x + Mathf.Sign(dir.x) * 100, dir.y);
            // Length is capped at 100 keeping direction: (125, 0) becomes (100, 0).
            return dir.normalized * Mathf.Clamp(dir.magnitude, 0, 100);
        }
    }

    public bool RunInput => runInput;
    #endregion

    void OnEnable()
    {
        // Passing false makes FindAction return null instead of throwing when the name is absent.
        lookAction = InputSystem.actions.FindAction("Look", false);
        moveAction = InputSystem.actions.FindAction("Move", false);
        runAction = InputSystem.actions.FindAction("Sprint", false);
        riseAction = InputSystem.actions.FindAction("Rise", false);
        interactAction = InputSystem.actions.FindAction("Interact", false);
        GetComponentsInChildren(brains);
        brains.Sort((a, b) => a.priority.CompareTo(b.priority));
        foreach (var item in brains)
        {
            item.brain = this;
            item.mgr = mgr;
        }
    }

    #region Drive Statements
    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        // A non-owner clears me only if it is the stored instance, so another object's reference
        // is kept.
        if (IsOwner)
            me = this;
        else if (me == this)
            me = null;
    }

    /// <summary>
    /// Each SetLook overload clears the other sources, so the latest call decides the look source.
    /// </summary>
    public void SetLook(Vector2 input)
    {
        lookInput = input;
        lookTargetTransform = null;
        lookTargetPosition = null;
    }

    public void SetLook(Transform trans)
    {
        lookInput = null;
        lookTargetTransform = trans;
        lookTargetPosition = null;
    }

    public void SetLook(Vector3 wp)
    {
        lookInput = null;
        lookTargetTransform = null;
        lookTargetPosition = wp;
    }

    /// <summary>
    /// Stores a fixed world point at dir from the head's current position; once the head moves, it
    /// no longer looks along dir.
    /// </summary>
    public void SetLookDir(Vector3 dir)
    {
        lookInput = null;
        lookTargetTransform = null;
        lookTargetPosition = mgr.headCameraPoint.transform.position + dir;
    }

    /// <summary>
    /// Packs the stick as (x, rise, y) so its y becomes forward z; returns false because a direct
    /// input has no destination.
    /// </summary>
    public bool SetMove(Vector2 xzInput, float yInput)
    {
        moveInput = new Vector3(xzInput.x, yInput, xzInput.y);
        moveTargetTransform = null;
        moveTargetPosition = null;
        return false;
    }

    /// <summary>
    /// Returns true once the straight-line distance, height included, is under maxGap; at the
    /// default 0.15 with distSlop 0.1, MoveInput still gives half speed there.
    /// </summary>
    public bool SetMove(Transform trans, float maxGap = 0.15f)
    {
        moveInput = null;
        moveTargetTransform = trans;
        moveTargetPosition = null;
        return (transform.position - trans.position).magnitude < maxGap;
    }

    public bool SetMove(Vector3 wp, float maxGap = 0.15f)
    {
        moveInput = null;
        moveTargetTransform = null;
        moveTargetPosition = wp;
        return (transform.position - wp).magnitude < maxGap;
    }

    public override bool ShouldRun()
    {
        return mgr.NotNetOrIsController;
    }

    public override void EarlyPerform()
    {
        // Only the owner reads devices; every other instance, including one without a
        // NetworkObject, gets zero look and move and both buttons released.
        if (NetworkObject != null && IsOwner)
        {
            SetLook(lookAction.ReadValue<Vector2>());
            // Rise is read as a 2D value and only its y drives vertical movement.
            SetMove(moveAction.ReadValue<Vector2>(), riseAction.ReadValue<Vector2>().y);
            runInput = runAction.IsPressed();
            attackInput = interactAction.IsPressed();
        }
        else
        {
            SetLook(Vector2.zero);
            SetMove(Vector2.zero, 0);
            runInput = false;
            attackInput = false;
        }
    }
    #endregion

    public override void Perform()
    {
        // Only the first enabled brain that claims control runs; later brains are skipped for this
        // frame.
        foreach (var item in brains)
            if (item.enabled && item.ShouldControlBehavior())
            {
                item.Do();
                break;
            }
    }
}
